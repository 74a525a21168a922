// Stand-in for the maker's CY framework (not the real CY): input fields (SecimAlani, MetinAlani, TarihAlani), table columns and page content.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CY.Arayuz;

/// <summary>One option of a SecimAlani: the stored value and the label shown.</summary>
public sealed record SecimOgesi(string Deger, string Etiket);

/// <summary>A drop-down (ComboBox) with an optional label above it.</summary>
public class SecimAlani : ContentControl
{
    public ComboBox Kutu { get; } = new() { DisplayMemberPath = nameof(SecimOgesi.Etiket), MinWidth = 120 };

    /// <summary>Raised when the user picks another option.</summary>
    public event EventHandler? Degisti;

    public SecimAlani(string? etiket, IEnumerable<SecimOgesi> ogeler, string? secili, string? bos)
    {
        // The empty option (bos) carries the value "", read back as null.
        if (bos != null) Kutu.Items.Add(new SecimOgesi("", bos));
        foreach (var o in ogeler) Kutu.Items.Add(o);
        SeciliDeger = secili;
        Focusable = false;
        IsTabStop = false;
        Content = AlanYardimi.Etiketli(etiket, Kutu);
        Kutu.SelectionChanged += (_, _) => Degisti?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The chosen option's value; null when nothing or the empty option is chosen.</summary>
    public string? SeciliDeger
    {
        get => Kutu.SelectedItem is SecimOgesi { Deger.Length: > 0 } o ? o.Deger : null;
        set
        {
            var v = value ?? "";
            Kutu.SelectedItem = Kutu.Items.Cast<SecimOgesi>().FirstOrDefault(o => o.Deger == v);
        }
    }
}

/// <summary>A text box (one line, or several for UzunMetin) with an optional label, a placeholder and a note.</summary>
public class MetinAlani : ContentControl
{
    public TextBox Kutu { get; } = new() { Padding = new Thickness(4, 3, 4, 3) };

    public MetinAlani(string? etiket, string? deger, string? ipucu, bool uzun = false, string? aciklama = null)
    {
        Kutu.Text = deger ?? "";
        if (uzun)
        {
            Kutu.AcceptsReturn = true;
            Kutu.TextWrapping = TextWrapping.Wrap;
            Kutu.MinHeight = 70;
            Kutu.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            Kutu.VerticalContentAlignment = VerticalAlignment.Top;
        }
        UIElement kutu = Kutu;
        if (!string.IsNullOrEmpty(ipucu))
        {
            // Placeholder: a grey text over the box while it is empty.
            var yer = new TextBlock
            {
                Text = ipucu, Foreground = Renkler.Soluk, IsHitTestVisible = false, Margin = new Thickness(7, 4, 4, 4),
                VerticalAlignment = uzun ? VerticalAlignment.Top : VerticalAlignment.Center,
            };
            void Guncelle() => yer.Visibility = Kutu.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            Kutu.TextChanged += (_, _) => Guncelle();
            Guncelle();
            var g = new Grid();
            g.Children.Add(Kutu);
            g.Children.Add(yer);
            kutu = g;
        }
        var ic = AlanYardimi.Etiketli(etiket, kutu);
        if (!string.IsNullOrEmpty(aciklama))
        {
            var sp = new StackPanel();
            sp.Children.Add(ic);
            sp.Children.Add(new TextBlock { Text = aciklama, Foreground = Renkler.Soluk, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
            ic = sp;
        }
        Focusable = false;
        IsTabStop = false;
        Content = ic;
    }

    public string Deger { get => Kutu.Text; set => Kutu.Text = value ?? ""; }

    public void Odaklan()
    {
        Kutu.Focus();
        Keyboard.Focus(Kutu);
    }
}

/// <summary>A date picker with an optional label.</summary>
public class TarihAlani : ContentControl
{
    public DatePicker Kutu { get; } = new();

    public TarihAlani(string? etiket, DateTime? deger)
    {
        Kutu.SelectedDate = deger;
        Focusable = false;
        IsTabStop = false;
        Content = AlanYardimi.Etiketli(etiket, Kutu);
    }

    public DateTime? Deger { get => Kutu.SelectedDate; set => Kutu.SelectedDate = value; }
}

/// <summary>
/// A column of Ui.Tablo: heading, right-aligned (sag), width ("1.4*", "Auto", "34"; null = Auto),
/// minimum width and whether text cells wrap (sar).
/// </summary>
public sealed class TabloSutunu
{
    public TabloSutunu(string baslik, bool sag = false, string? width = null, double min = 0, bool sar = false)
    {
        Baslik = baslik;
        Sag = sag;
        Genislik = width;
        Min = min;
        Sar = sar;
    }

    public string Baslik { get; }
    public bool Sag { get; }
    public string? Genislik { get; }
    public double Min { get; }
    public bool Sar { get; }
}

/// <summary>What a page may return instead of a bare element: the content plus a subtitle for the window's heading.</summary>
public sealed class SayfaIcerigi
{
    public SayfaIcerigi(UIElement icerik) => Icerik = icerik;

    public UIElement Icerik { get; }
    public string? AltBaslik { get; set; }
}

internal static class AlanYardimi
{
    /// <summary>The control with its label above it, or the control alone without a label.</summary>
    public static UIElement Etiketli(string? etiket, UIElement kontrol)
    {
        if (string.IsNullOrEmpty(etiket)) return kontrol;
        var sp = new StackPanel();
        sp.Children.Add(new TextBlock { Text = etiket, FontSize = 12, Foreground = Renkler.Soluk, Margin = new Thickness(0, 0, 0, 3) });
        sp.Children.Add(kontrol);
        return sp;
    }
}
