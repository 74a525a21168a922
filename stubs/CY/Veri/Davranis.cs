// Stand-in for the maker's CY framework (not the real CY): the registrations of a sector (Davranis), readable by the window and the runner.
using CY.Arayuz;
using CY.Belge;

namespace CY.Veri;

/// <summary>
/// What the sector registers. The UI callbacks are typed <c>object</c> so that no WPF type appears here.
/// Hooks, defaults and virtual fields keep every registration in order; the single-valued ones
/// (list filter, detail, row colour, document condition and writer, operation condition, report, page)
/// keep the last registration per key.
/// </summary>
public class Davranis
{
    public Dictionary<string, List<(string Alan, Func<Uygulama, object?> F)>> Varsayilanlar { get; } = new();
    public Dictionary<string, List<(string Alan, Func<Kayit, Uygulama, object?> F)>> Sanallar { get; } = new();
    public Dictionary<string, Func<Uygulama, Kosul?>> ListeKosullari { get; } = new();
    public Dictionary<string, Func<Kayit, Uygulama, object?>> DetayEkleri { get; } = new();
    public Dictionary<string, List<Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit>>> KaydetOnceler { get; } = new();
    public Dictionary<string, List<Action<Kayit, Kayit?, Uygulama, List<Kayit>?>>> KaydetSonralar { get; } = new();
    public Dictionary<string, List<Action<Kayit, Uygulama>>> SilOnceler { get; } = new();
    public Dictionary<string, List<Action<Kayit, Uygulama>>> SilSonralar { get; } = new();
    public Dictionary<(string Tablo, int No), Func<Kayit, Uygulama, bool>> IslemKosullari { get; } = new();
    public Dictionary<string, Func<Kayit, Uygulama, string?>> SatirRenkleri { get; } = new();
    public List<(int Sira, Func<Uygulama, object> F)> Panolar { get; } = new();
    public Dictionary<string, Func<Uygulama, SayfaBaglami, object>> Raporlar { get; } = new();
    public Dictionary<string, Func<Uygulama, SayfaBaglami, object>> Sayfalar { get; } = new();
    public Dictionary<string, Func<Kayit, Uygulama, bool>> BelgeKosullari { get; } = new();
    public Dictionary<string, Action<BelgeYazici, Kayit, Uygulama>> BelgeYazicilar { get; } = new();
    public Action<Uygulama>? DemoYukleyici { get; private set; }
    public List<(string Ad, Action<Uygulama> F)> Testler { get; } = new();

    static void Ekle<T>(Dictionary<string, List<T>> d, string anahtar, T deger)
    {
        if (!d.TryGetValue(anahtar, out var liste)) d[anahtar] = liste = new List<T>();
        liste.Add(deger);
    }

    /// <summary>A default for a field of a new record, used when the field is missing, null or blank.</summary>
    public void Varsayilan(string tablo, string alan, Func<Uygulama, object?> f) => Ekle(Varsayilanlar, tablo, (alan, f));

    /// <summary>A computed field (not a column) shown in lists and views.</summary>
    public void Sanal(string tablo, string alan, Func<Kayit, Uygulama, object?> f) => Ekle(Sanallar, tablo, (alan, f));

    /// <summary>The list screen's filter (not applied by Uygulama.Listele).</summary>
    public void ListeKosul(string tablo, Func<Uygulama, Kosul?> f) => ListeKosullari[tablo] = f;

    /// <summary>An extra panel under a record's view (a UI element, typed object).</summary>
    public void DetayEk(string tablo, Func<Kayit, Uygulama, object?> f) => DetayEkleri[tablo] = f;

    public void KaydetOnce(string tablo, Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit> f) => Ekle(KaydetOnceler, tablo, f);

    public void KaydetSonra(string tablo, Action<Kayit, Kayit?, Uygulama, List<Kayit>?> f) => Ekle(KaydetSonralar, tablo, f);

    public void SilOnce(string tablo, Action<Kayit, Uygulama> f) => Ekle(SilOnceler, tablo, f);

    public void SilSonra(string tablo, Action<Kayit, Uygulama> f) => Ekle(SilSonralar, tablo, f);

    /// <summary>Whether a record offers its operation <paramref name="no"/> (cy_islem).</summary>
    public void IslemKosulu(string tablo, int no, Func<Kayit, Uygulama, bool> f) => IslemKosullari[(tablo, no)] = f;

    /// <summary>A list row's colour name ("gri", "sari", "kirmizi", "mavi" …) or null.</summary>
    public void SatirRengi(string tablo, Func<Kayit, Uygulama, string?> f) => SatirRenkleri[tablo] = f;

    /// <summary>A dashboard panel (a UI element, typed object) at position <paramref name="sira"/>.</summary>
    public void PanoOzel(int sira, Func<Uygulama, object> f) => Panolar.Add((sira, f));

    public void Rapor(string ad, Func<Uygulama, SayfaBaglami, object> f) => Raporlar[ad] = f;

    public void Sayfa(string ad, Func<Uygulama, SayfaBaglami, object> f) => Sayfalar[ad] = f;

    /// <summary>Whether a record offers the document (default: yes).</summary>
    public void BelgeKosulu(string belge, Func<Kayit, Uygulama, bool> f) => BelgeKosullari[belge] = f;

    public void BelgeYaz(string belge, Action<BelgeYazici, Kayit, Uygulama> f) => BelgeYazicilar[belge] = f;

    public void Demo(Action<Uygulama> f) => DemoYukleyici = f;

    public void Test(string ad, Action<Uygulama> f) => Testler.Add((ad, f));
}
