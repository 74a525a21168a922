// Stand-in for the maker's CY framework (not the real CY): Ui, the helpers that build plain WPF controls for pages.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// Builders of plain WPF controls. Colour names: kirmizi, sari, yesil, mavi, mor, turuncu, gri, ana and the kinds
/// hata, uyari, bilgi, basari. Icon names are accepted and not drawn.
/// </summary>
public static class Ui
{
    // ---- text ----

    public static TextBlock Yazi(string metin, bool soluk = false, double boyut = 13, bool kalin = false, bool sar = false)
    {
        var t = new TextBlock { Text = metin, FontSize = boyut, TextWrapping = sar ? TextWrapping.Wrap : TextWrapping.NoWrap };
        if (soluk) t.Foreground = Renkler.Soluk;
        if (kalin) t.FontWeight = FontWeights.SemiBold;
        return t;
    }

    public static TextBlock Kalin(string metin) => Yazi(metin, false, 13, true);

    public static TextBlock UstBaslik(string metin)
    {
        var t = Yazi(metin, false, 14.5, true, true);
        t.Margin = new Thickness(0, 6, 0, 0);
        return t;
    }

    /// <summary>Text in parts: a string, or a (string, bool) pair whose bool makes the part bold.</summary>
    public static TextBlock ZenginYazi(params object[] parcalar)
    {
        var t = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap };
        foreach (var p in parcalar)
        {
            if (p is ValueTuple<string, bool> (var metin, var kalin))
                t.Inlines.Add(new Run(metin) { FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal });
            else
                t.Inlines.Add(new Run(Convert.ToString(p, CultureInfo.InvariantCulture) ?? ""));
        }
        return t;
    }

    public static TextBlock Baglanti(string metin, Action tikla)
    {
        var h = new Hyperlink(new Run(metin));
        h.Click += (_, _) => tikla();
        return new TextBlock(h) { FontSize = 13 };
    }

    // ---- buttons and badges ----

    /// <summary>A button; tur is "ana" (filled), "ikincil" (plain) or "hayalet" (no frame).</summary>
    public static Button Buton(string metin, string tur = "ikincil", string? ikon = null, Action? tikla = null, string? ipucu = null)
    {
        var b = new Button { Content = metin, Padding = new Thickness(12, 5, 12, 5), HorizontalAlignment = HorizontalAlignment.Left };
        switch (tur)
        {
            case "ana":
                b.Background = Renkler.Ana;
                b.Foreground = Brushes.White;
                b.BorderBrush = Renkler.Ana;
                break;
            case "hayalet":
                b.Background = Brushes.Transparent;
                b.BorderBrush = Renkler.Cizgi;
                b.Foreground = Renkler.Ana;
                break;
        }
        if (ipucu != null) b.ToolTip = ipucu;
        if (tikla != null) b.Click += (_, _) => tikla();
        return b;
    }

    /// <summary>A small coloured label; dolu fills it with the colour itself.</summary>
    public static Border Rozet(string metin, string renk = "gri", bool dolu = false)
    {
        var (on, arka) = Renkler.Ton(renk);
        return new Border
        {
            Background = dolu ? on : arka,
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(8, 1, 8, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = metin, FontSize = 11.5, Foreground = dolu ? Brushes.White : on },
        };
    }

    /// <summary>A badge with the option label (app.Goster) of a field's value.</summary>
    public static Border SecimRozeti(Uygulama app, string tablo, string alan, object? deger)
    {
        var metin = app.Goster(tablo, alan, deger);
        return Rozet(string.IsNullOrEmpty(metin) ? "—" : metin, "gri");
    }

    /// <summary>A figure card: heading, value in the colour, optional line under it.</summary>
    public static Border Istatistik(string baslik, string deger, string? ikon = null, string? renk = null, string? alt = null)
    {
        var (on, arka) = Renkler.Ton(renk);
        var sp = new StackPanel();
        sp.Children.Add(Yazi(baslik, true, 12, false, true));
        sp.Children.Add(new TextBlock { Text = deger, FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = on, Margin = new Thickness(0, 2, 0, 0) });
        if (!string.IsNullOrEmpty(alt)) sp.Children.Add(Yazi(alt, true, 11.5, false, true));
        return new Border
        {
            Background = Brushes.White,
            BorderBrush = on,
            BorderThickness = new Thickness(4, 0, 0, 0),
            Padding = new Thickness(12, 8, 12, 8),
            Child = sp,
        };
    }

    // ---- layout ----

    /// <summary>A vertical stack; children (also those added later) get a gap of aralik above them.</summary>
    public static StackPanel Dikey(double aralik, params UIElement?[] ogeler)
    {
        var p = new AralikliYigin(aralik);
        foreach (var o in ogeler) if (o != null) p.Children.Add(o);
        return p;
    }

    /// <summary>A row that wraps; children (also those added later) get a gap of aralik on their right.</summary>
    public static WrapPanel Yatay(double aralik, params UIElement?[] ogeler)
    {
        var p = new AralikliSira(aralik);
        foreach (var o in ogeler) if (o != null) p.Children.Add(o);
        return p;
    }

    /// <summary>A grid of equal cells, sutun to a row.</summary>
    public static UniformGrid Izgara(IEnumerable<UIElement> ogeler, int sutun) => Hucreler(ogeler, sutun, 12);

    /// <summary>Like Izgara, with the gap given; minGenislik is accepted and not used.</summary>
    public static UniformGrid DengeliIzgara(IEnumerable<UIElement> ogeler, int sutun, double aralik = 16, double minGenislik = 220)
        => Hucreler(ogeler, sutun, aralik);

    private static UniformGrid Hucreler(IEnumerable<UIElement> ogeler, int sutun, double aralik)
    {
        var liste = ogeler.Where(o => o != null).ToList();
        var g = new UniformGrid { Columns = Math.Max(1, Math.Min(sutun, Math.Max(1, liste.Count))) };
        foreach (var o in liste)
        {
            if (o is FrameworkElement fe && fe.Margin == default) fe.Margin = new Thickness(0, 0, aralik, aralik);
            g.Children.Add(o);
        }
        return g;
    }

    /// <summary>A framed card with an optional heading and an element at the heading's right.</summary>
    public static Border Kart(UIElement icerik, string? baslik = null, UIElement? sag = null)
    {
        var sp = new StackPanel();
        if (baslik != null || sag != null)
        {
            var ust = new DockPanel { Margin = new Thickness(0, 0, 0, 10), LastChildFill = true };
            if (sag != null)
            {
                DockPanel.SetDock(sag, Dock.Right);
                ust.Children.Add(sag);
            }
            ust.Children.Add(Yazi(baslik ?? "", false, 15, true, true));
            sp.Children.Add(ust);
        }
        sp.Children.Add(icerik);
        return new Border
        {
            Background = Brushes.White,
            BorderBrush = Renkler.Cizgi,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(14),
            Child = sp,
        };
    }

    /// <summary>A titled section (of a record view).</summary>
    public static Border Bolum(string baslik, UIElement icerik) => Kart(icerik, baslik);

    /// <summary>A coloured notice; tur is "hata", "uyari", "bilgi" or "basari".</summary>
    public static Border Uyari(string metin, string tur = "uyari")
    {
        var (on, arka) = Renkler.Ton(tur);
        return new Border
        {
            Background = arka,
            BorderBrush = on,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10, 7, 10, 7),
            Child = new TextBlock { Text = metin, Foreground = on, FontSize = 13, TextWrapping = TextWrapping.Wrap },
        };
    }

    public static Border Ipucu(string metin) => new()
    {
        Background = Renkler.Zemin,
        CornerRadius = new CornerRadius(4),
        Padding = new Thickness(10, 6, 10, 6),
        Child = Yazi(metin, true, 12, false, true),
    };

    /// <summary>The empty-state text.</summary>
    public static TextBlock Bos(string metin, string? ikon = null)
    {
        var t = Yazi(metin, true, 13, false, true);
        t.Margin = new Thickness(8, 16, 8, 16);
        t.HorizontalAlignment = HorizontalAlignment.Center;
        return t;
    }

    /// <summary>A row of buttons of which the selected one is filled.</summary>
    public static WrapPanel Segment(IEnumerable<(string Etiket, bool Secili, Action Tikla)> secenekler)
    {
        var p = Yatay(4);
        foreach (var (etiket, secili, tikla) in secenekler) p.Children.Add(Buton(etiket, secili ? "ana" : "ikincil", null, tikla));
        return p;
    }

    // ---- table ----

    /// <summary>
    /// A table on a Grid. Cells: a UIElement as it is, null empty, anything else as text. toplam is a last row set
    /// apart; tikla(i) is called for a click on row i (not on a button, link or box in it); bos is shown when there
    /// are no rows; cizgili draws a line under each row; satirRengi(i) tints row i; sikisik makes rows lower.
    /// </summary>
    public static Grid Tablo(IEnumerable<TabloSutunu> sutunlar, IEnumerable<IEnumerable<object?>> satirlar,
        IEnumerable<object?>? toplam = null, Action<int>? tikla = null, string? bos = null, bool cizgili = true,
        Func<int, string?>? satirRengi = null, bool sikisik = false)
    {
        var sut = sutunlar.ToList();
        var g = new Grid();
        foreach (var s in sut) g.ColumnDefinitions.Add(new ColumnDefinition { Width = Genislik(s.Genislik), MinWidth = s.Min });
        if (sut.Count == 0) g.ColumnDefinitions.Add(new ColumnDefinition());
        var dikey = sikisik ? 3.0 : 6.0;

        // heading
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var c = 0; c < sut.Count; c++)
        {
            var t = Yazi(sut[c].Baslik, true, 12, true, sut[c].Sar);
            if (sut[c].Sag) t.TextAlignment = TextAlignment.Right;
            Yerlestir(g, new Border { Child = t, Padding = new Thickness(6, 4, 6, 4), BorderBrush = Renkler.Cizgi, BorderThickness = new Thickness(0, 0, 0, 1) }, 0, c);
        }

        var i = 0;
        foreach (var satir in satirlar)
        {
            var satirNo = i;
            var r = g.RowDefinitions.Count;
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var arka = satirRengi?.Invoke(satirNo) is { } renk ? Renkler.Ton(renk).Arka : (Brush)Brushes.Transparent;
            var hucreler = satir.ToList();
            for (var c = 0; c < sut.Count; c++)
            {
                var hucre = new Border
                {
                    Background = arka,
                    Padding = new Thickness(6, dikey, 6, dikey),
                    BorderBrush = Renkler.Cizgi,
                    BorderThickness = cizgili ? new Thickness(0, 0, 0, 1) : new Thickness(0),
                    Child = c < hucreler.Count ? Hucre(hucreler[c], sut[c]) : null,
                };
                if (tikla != null)
                {
                    hucre.Cursor = Cursors.Hand;
                    hucre.MouseLeftButtonUp += (_, e) =>
                    {
                        if (KontrolIcinde(e.OriginalSource as DependencyObject, hucre)) return;
                        e.Handled = true;
                        tikla(satirNo);
                    };
                }
                Yerlestir(g, hucre, r, c);
            }
            i++;
        }

        if (i == 0 && bos != null)
        {
            var r = g.RowDefinitions.Count;
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var t = Bos(bos);
            Grid.SetColumnSpan(t, Math.Max(1, sut.Count));
            Yerlestir(g, t, r, 0);
        }

        if (toplam != null)
        {
            var r = g.RowDefinitions.Count;
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var hucreler = toplam.ToList();
            for (var c = 0; c < sut.Count; c++)
            {
                Yerlestir(g, new Border
                {
                    Background = Renkler.Zemin,
                    Padding = new Thickness(6, dikey, 6, dikey),
                    BorderBrush = Renkler.Cizgi,
                    BorderThickness = new Thickness(0, 1, 0, 0),
                    Child = c < hucreler.Count ? Hucre(hucreler[c], sut[c]) : null,
                }, r, c);
            }
        }
        return g;
    }

    private static void Yerlestir(Grid g, UIElement e, int satir, int sutun)
    {
        Grid.SetRow(e, satir);
        Grid.SetColumn(e, sutun);
        g.Children.Add(e);
    }

    private static GridLength Genislik(string? w)
    {
        if (string.IsNullOrWhiteSpace(w) || w.Equals("Auto", StringComparison.OrdinalIgnoreCase)) return GridLength.Auto;
        if (w.EndsWith('*'))
        {
            var sayi = w[..^1];
            return new GridLength(sayi.Length == 0 ? 1 : double.Parse(sayi, CultureInfo.InvariantCulture), GridUnitType.Star);
        }
        return new GridLength(double.Parse(w, CultureInfo.InvariantCulture), GridUnitType.Pixel);
    }

    private static UIElement? Hucre(object? deger, TabloSutunu s)
    {
        switch (deger)
        {
            case null:
                return null;
            case UIElement u:
                if (s.Sag && u is FrameworkElement fe) fe.HorizontalAlignment = HorizontalAlignment.Right;
                return u;
            default:
                var metin = deger is IFormattable f ? f.ToString(null, Bicim.Kultur) : deger.ToString() ?? "";
                var t = Yazi(metin, false, 13, false, s.Sar);
                if (s.Sag) t.TextAlignment = TextAlignment.Right;
                return t;
        }
    }

    /// <summary>Whether the click came from a control inside the cell (button, link, box), which handles it itself.</summary>
    private static bool KontrolIcinde(DependencyObject? kaynak, DependencyObject hucre)
    {
        for (var d = kaynak; d != null && d != hucre; d = d is Visual || d is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
        {
            if (d is ButtonBase or TextBoxBase or ComboBox or Hyperlink or DatePicker) return true;
        }
        return false;
    }

    // ---- inputs ----

    public static SecimAlani Secim(string? etiket, IEnumerable<SecimOgesi> ogeler, string? secili = null, string? bos = null)
        => new(etiket, ogeler, secili, bos);

    /// <summary>Options from value → label pairs, in their order.</summary>
    public static SecimAlani Secim(string? etiket, IDictionary<string, string> ogeler, string? secili = null, string? bos = null)
        => new(etiket, ogeler.Select(kv => new SecimOgesi(kv.Key, kv.Value)), secili, bos);

    public static TarihAlani Tarih(string? etiket, DateTime? deger = null) => new(etiket, deger);

    public static MetinAlani Metin(string? etiket, string? deger = null, string? ipucu = null) => new(etiket, deger, ipucu);

    /// <summary>A box of several lines; zorunlu marks the label with an asterisk; aciklama is shown under the box.</summary>
    public static MetinAlani UzunMetin(string? etiket, string? deger = null, string? ipucu = null, bool zorunlu = false, string? aciklama = null)
        => new(etiket != null && zorunlu ? etiket + " *" : etiket, deger, ipucu, true, aciklama);

    // ---- chart ----

    /// <summary>A bar chart: one bar per (label, value); bicim "para" writes the values as money.</summary>
    public static Grid CubukGrafik(IEnumerable<(string Etiket, double Deger)> veri, string? bicim = null)
    {
        const double yukseklik = 150;
        var liste = veri.ToList();
        var enBuyuk = liste.Count == 0 ? 0 : liste.Max(x => x.Deger);
        var g = new Grid();
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(yukseklik) });
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var c = 0; c < liste.Count; c++)
        {
            g.ColumnDefinitions.Add(new ColumnDefinition());
            var (etiket, deger) = liste[c];
            var yazi = bicim == "para" ? Tr.ParaBicim((decimal)deger) : Tr.SayiKisa(deger);
            var ust = Yazi(yazi, true, 11, false, false);
            ust.HorizontalAlignment = HorizontalAlignment.Center;
            Yerlestir(g, ust, 0, c);
            var cubuk = new Rectangle
            {
                Fill = Renkler.Ana,
                Height = enBuyuk > 0 && deger > 0 ? deger / enBuyuk * yukseklik : 0,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(6, 0, 6, 0),
            };
            Yerlestir(g, cubuk, 1, c);
            var alt = Yazi(etiket, false, 11.5, false, false);
            alt.HorizontalAlignment = HorizontalAlignment.Center;
            Yerlestir(g, alt, 2, c);
        }
        return g;
    }
}

/// <summary>StackPanel whose children are spaced: each but the first gets a top margin, unless it has its own.</summary>
internal sealed class AralikliYigin(double aralik) : StackPanel
{
    protected override void OnVisualChildrenChanged(DependencyObject? eklenen, DependencyObject? cikarilan)
    {
        base.OnVisualChildrenChanged(eklenen, cikarilan);
        if (eklenen is FrameworkElement fe && fe.Margin == default && Children.IndexOf(fe) > 0) fe.Margin = new Thickness(0, aralik, 0, 0);
    }
}

/// <summary>WrapPanel whose children are spaced: each gets a right margin (and a small bottom one), unless it has its own.</summary>
internal sealed class AralikliSira(double aralik) : WrapPanel
{
    protected override void OnVisualChildrenChanged(DependencyObject? eklenen, DependencyObject? cikarilan)
    {
        base.OnVisualChildrenChanged(eklenen, cikarilan);
        if (eklenen is FrameworkElement fe && fe.Margin == default) fe.Margin = new Thickness(0, 0, aralik, 4);
    }
}

/// <summary>The colours behind Ui's colour names, and a few shared brushes.</summary>
internal static class Renkler
{
    public static readonly Brush Soluk = Firca("#6B7280");
    public static readonly Brush Cizgi = Firca("#E5E7EB");
    public static readonly Brush Zemin = Firca("#F3F4F6");
    public static readonly Brush Yazi = Firca("#1F2937");

    /// <summary>The main colour; the window sets it from Marka.Renk.</summary>
    public static Brush Ana { get; set; } = Firca("#3F6212");

    /// <summary>(text/frame colour, light background) of a colour name; unknown names and null give grey.</summary>
    public static (Brush On, Brush Arka) Ton(string? ad) => ad switch
    {
        "kirmizi" or "hata" or "DangerBrush" => (Kirmizi, KirmiziAcik),
        "sari" or "uyari" or "WarningBrush" => (Sari, SariAcik),
        "yesil" or "basari" or "SuccessBrush" => (Yesil, YesilAcik),
        "mavi" or "bilgi" or "InfoBrush" => (Mavi, MaviAcik),
        "mor" => (Mor, MorAcik),
        "turuncu" => (Turuncu, TuruncuAcik),
        "ana" => (Ana, Zemin),
        _ => (Gri, Zemin),
    };

    public static readonly Brush Kirmizi = Firca("#B91C1C"), KirmiziAcik = Firca("#FEE2E2");
    public static readonly Brush Sari = Firca("#92400E"), SariAcik = Firca("#FEF3C7");
    public static readonly Brush Yesil = Firca("#15803D"), YesilAcik = Firca("#DCFCE7");
    public static readonly Brush Mavi = Firca("#1D4ED8"), MaviAcik = Firca("#DBEAFE");
    public static readonly Brush Mor = Firca("#7E22CE"), MorAcik = Firca("#F3E8FF");
    public static readonly Brush Turuncu = Firca("#C2410C"), TuruncuAcik = Firca("#FFEDD5");
    public static readonly Brush Gri = Firca("#4B5563");

    public static SolidColorBrush Firca(string renk)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(renk));
        b.Freeze();
        return b;
    }
}
