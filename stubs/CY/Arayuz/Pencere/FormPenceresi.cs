// Stand-in for the maker's CY framework (not the real CY): the record form (FormPenceresi): one box per column, saved through app.Kaydet.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace CY.Arayuz.Pencere;

/// <summary>
/// A modal form for a new record (Varsayilan defaults and the values passed) or an existing one: an option field is a
/// drop-down of its cy_secenek labels, a field x_id a drop-down of table x's records, any other field a text box.
/// </summary>
internal sealed class FormPenceresi : Window
{
    readonly Uygulama _app;
    readonly string _tablo;
    readonly long? _id;
    readonly Dictionary<string, string> _ilk;
    readonly Dictionary<string, Func<string>> _okuyucular = new(StringComparer.Ordinal);
    readonly TextBlock _hata = new() { Foreground = Renkler.Kirmizi, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

    public FormPenceresi(Uygulama app, Davranis d, string tablo, long? id, object? degerler)
    {
        _app = app;
        _tablo = tablo;
        _id = id;
        _ilk = Ekran.FormDegerleri(app, d, tablo, id, degerler);
        Title = app.Baslik("tablo", tablo) + (id is { } v ? " · " + app.GorunumAdi(tablo, v) : " · yeni kayıt");
        Width = 640;
        Height = 760;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var izgara = new Grid();
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        foreach (var alan in Ekran.FormAlanlari(app, tablo))
        {
            var satir = izgara.RowDefinitions.Count;
            izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var etiket = Ui.Yazi(Ekran.Etiket(app, tablo, alan), false, 13, false, true);
            etiket.Margin = new Thickness(0, 4, 12, 4);
            etiket.MaxWidth = 200;
            etiket.VerticalAlignment = VerticalAlignment.Center;
            var kontrol = Kontrol(alan, _ilk.GetValueOrDefault(alan, ""));
            kontrol.Margin = new Thickness(0, 3, 0, 3);
            Grid.SetRow(etiket, satir);
            Grid.SetRow(kontrol, satir);
            Grid.SetColumn(kontrol, 1);
            izgara.Children.Add(etiket);
            izgara.Children.Add(kontrol);
        }

        var dugmeler = Ui.Yatay(8, Ui.Buton("Kaydet", "ana", "onay", Kaydet), Ui.Buton("Vazgeç", "ikincil", null, () => DialogResult = false));
        dugmeler.Margin = new Thickness(0, 10, 0, 0);
        var alt = Ui.Dikey(0, _hata, dugmeler);
        DockPanel.SetDock(alt, Dock.Bottom);
        var dp = new DockPanel { Margin = new Thickness(16) };
        dp.Children.Add(alt);
        dp.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = izgara });
        Content = dp;
    }

    /// <summary>The saved record's id (after DialogResult true).</summary>
    public long? KayitId { get; private set; }

    FrameworkElement Kontrol(string alan, string baslangic)
    {
        var secenekler = _app.Secenekler(_tablo, alan);
        if (secenekler.Count > 0)
        {
            var ogeler = secenekler.Select(s => new SecimOgesi(s.Deger, s.Etiket)).ToList();
            if (baslangic.Length > 0 && ogeler.All(o => o.Deger != baslangic)) ogeler.Add(new SecimOgesi(baslangic, baslangic));
            var s = Ui.Secim(null, ogeler, baslangic, "—");
            _okuyucular[alan] = () => s.SeciliDeger ?? "";
            return s;
        }
        if (Ekran.Referans(_app, alan) is { } refTablo)
        {
            var ogeler = _app.Listele(refTablo, null, null, 500)
                .Select(r => new SecimOgesi(r.Id.ToString(CultureInfo.InvariantCulture), _app.GorunumAdi(refTablo, r.Id)))
                .ToList();
            if (baslangic.Length > 0 && ogeler.All(o => o.Deger != baslangic))
            {
                var ad = Cevir.SayisalMi(baslangic) ? _app.GorunumAdi(refTablo, Cevir.Tam(baslangic)) : "";
                ogeler.Add(new SecimOgesi(baslangic, ad.Length > 0 ? ad : baslangic));
            }
            var s = Ui.Secim(null, ogeler, baslangic, "—");
            _okuyucular[alan] = () => s.SeciliDeger ?? "";
            return s;
        }
        var m = Ui.Metin(null, baslangic);
        _okuyucular[alan] = () => m.Deger;
        return m;
    }

    void Kaydet()
    {
        var girilen = _okuyucular.ToDictionary(kv => kv.Key, kv => kv.Value());
        var veri = Ekran.FormKaydi(_ilk, girilen, _id == null);
        try
        {
            KayitId = _app.Kaydet(_tablo, veri, _id);
            DialogResult = true;
        }
        catch (Exception e) when (e is Hata or DogrulamaHatasi)
        {
            _hata.Text = e.Message;
        }
    }
}
