// Stand-in for the maker's CY framework (not the real CY): navigation (Gezgin, IPencere), links (Ileti) and record actions (KayitIslemleri), handed to the window; no WPF types.
using CY.Veri;

namespace CY.Arayuz;

/// <summary>What the window does for pages: open records, forms, pages and reports, redraw views, open links.</summary>
public interface IPencere
{
    void Ac(string tablo, long id);
    long? YeniKayit(string tablo, object? degerler);
    void Sayfa(string ad, object? p);
    void Rapor(string ad, object? p);
    void Duyur(string tablo, long? id);
    void Baglanti(string adres);
}

/// <summary>Navigation; without a window (tests, --test) nothing happens and YeniKayit gives null.</summary>
public static class Gezgin
{
    /// <summary>Set by the window while it is open.</summary>
    public static IPencere? Pencere { get; set; }

    public static void Ac(string tablo, long id) => Pencere?.Ac(tablo, id);

    /// <summary>Opens the form for a new record, filled with the given values (an anonymous object or a dictionary); the new id, or null when cancelled.</summary>
    public static long? YeniKayit(string tablo, object? degerler = null) => Pencere?.YeniKayit(tablo, degerler);

    public static void Sayfa(string ad, object? p = null) => Pencere?.Sayfa(ad, p);

    public static void Rapor(string ad, object? p = null) => Pencere?.Rapor(ad, p);
}

public static class Ileti
{
    /// <summary>Opens a link (https://wa.me/…, a file) through the window.</summary>
    public static void Baglanti(string adres) => Gezgin.Pencere?.Baglanti(adres);
}

public static class KayitIslemleri
{
    /// <summary>Runs the action; a Hata is shown through app.Bildir("hata", …) and gives false. Other exceptions pass.</summary>
    public static bool Dene(Uygulama app, Action a)
    {
        try
        {
            a();
            return true;
        }
        catch (Hata h)
        {
            app.Bildir("hata", h.Message);
            return false;
        }
    }

    /// <summary>Tells the open views that records of the table (or the one record) changed, so they redraw.</summary>
    public static void Duyur(string tablo, long? id = null) => Gezgin.Pencere?.Duyur(tablo, id);
}
