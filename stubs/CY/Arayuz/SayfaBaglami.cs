// Stand-in for the maker's CY framework (not the real CY): a page's or report's parameters (SayfaBaglami); no WPF types.
using System.Collections;
using CY.Veri;

namespace CY.Arayuz;

public class SayfaBaglami
{
    /// <summary>The parameters as invariant text.</summary>
    public Dictionary<string, string> Parametreler { get; } = new(StringComparer.Ordinal);

    /// <summary>Set by the window: redraws the page with the current parameters.</summary>
    public Action? Yenileyici { get; set; }

    /// <summary>The parameter, or <paramref name="varsayilan"/> when it is missing or blank.</summary>
    public string? Al(string ad, string? varsayilan = null) =>
        Parametreler.TryGetValue(ad, out var v) && !string.IsNullOrWhiteSpace(v) ? v : varsayilan;

    /// <summary>Sets a parameter (null removes it); returns this context.</summary>
    public SayfaBaglami Parametre(string ad, object? deger)
    {
        if (deger is null or DBNull) Parametreler.Remove(ad);
        else Parametreler[ad] = Cevir.Metin(deger);
        return this;
    }

    public void Yenile() => Yenileyici?.Invoke();

    /// <summary>From an anonymous object, a dictionary or another context; null values are left out.</summary>
    public static SayfaBaglami Nesneden(object? p)
    {
        var b = new SayfaBaglami();
        switch (p)
        {
            case null:
                break;
            case SayfaBaglami diger:
                foreach (var (k, v) in diger.Parametreler) b.Parametreler[k] = v;
                break;
            case IDictionary sozluk:
                foreach (DictionaryEntry e in sozluk)
                    b.Parametre(Convert.ToString(e.Key, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty, e.Value);
                break;
            case IEnumerable<KeyValuePair<string, object?>> ciftler:
                foreach (var (k, v) in ciftler) b.Parametre(k, v);
                break;
            case IEnumerable<KeyValuePair<string, string>> metinler:
                foreach (var (k, v) in metinler) b.Parametre(k, v);
                break;
            default:
                foreach (var ozellik in p.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                    if (ozellik.GetIndexParameters().Length == 0)
                        b.Parametre(ozellik.Name, ozellik.GetValue(p));
                break;
        }
        return b;
    }
}
