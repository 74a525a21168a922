// Stand-in for the maker's CY framework (not the real CY): the window's decisions without WPF types (Ekran): list rows, a record's fields, operations and documents, form values, navigation, preview targets.
using System.Globalization;
using System.Text.RegularExpressions;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>A list row: the record with its Sanal fields filled in, and its SatirRengi colour name (or null).</summary>
public sealed record ListeSatiri(Kayit Kayit, string? Renk);

/// <summary>A navigation entry: Tur "pano" | "sayfa" | "rapor" | "tablo", its code and its title.</summary>
public sealed record Gezinti(string Tur, string Kod, string Ad);

/// <summary>
/// A preview scenario's resolved target: Tur "sayfa" or "rapor" (Ad the registered name, Baglam its parameters)
/// or "kayit" (Ad the table, Id an existing record).
/// </summary>
public sealed record EkranHedefi(string Tur, string Ad, long? Id, SayfaBaglami? Baglam);

/// <summary>What the window shows, decided without WPF so that the tests run it.</summary>
public static class Ekran
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // ------------------------------------------------------------------ lists

    /// <summary>The list screen's filter of the table (its ListeKosul), or null.</summary>
    public static Kosul? ListeKosulu(Uygulama app, Davranis d, string tablo) =>
        d.ListeKosullari.TryGetValue(tablo, out var f) ? f(app) : null;

    /// <summary>The rows of the table's list: under its ListeKosul, newest first, each with its Sanal values and row colour.</summary>
    public static List<ListeSatiri> Liste(Uygulama app, Davranis d, string tablo, string? sira = null, int limit = 1000) =>
        app.Listele(tablo, ListeKosulu(app, d, tablo), sira, limit)
            .Select(k =>
            {
                var tam = SanallarlaDoldur(app, d, tablo, k);
                return new ListeSatiri(tam, SatirRengi(app, d, tablo, tam));
            })
            .ToList();

    /// <summary>A copy of the record with the table's Sanal fields computed into it.</summary>
    public static Kayit SanallarlaDoldur(Uygulama app, Davranis d, string tablo, Kayit k)
    {
        var tam = k.Kopya();
        if (d.Sanallar.TryGetValue(tablo, out var sanallar))
            foreach (var (alan, f) in sanallar) tam[alan] = f(tam, app);
        return tam;
    }

    /// <summary>The row's colour name from the table's SatirRengi, or null (pass the record with its Sanal fields).</summary>
    public static string? SatirRengi(Uygulama app, Davranis d, string tablo, Kayit k) =>
        d.SatirRenkleri.TryGetValue(tablo, out var f) ? f(k, app) : null;

    /// <summary>The names of the table's Sanal fields, in registration order.</summary>
    public static List<string> SanalAlanlar(Davranis d, string tablo) =>
        d.Sanallar.TryGetValue(tablo, out var s) ? s.Select(x => x.Alan).ToList() : new List<string>();

    /// <summary>A list's columns: the table's first eight columns other than id, then its Sanal fields.</summary>
    public static List<string> ListeSutunlari(Uygulama app, Davranis d, string tablo) =>
        app.Kolonlar(tablo).Where(Gosterilir).Take(8).Concat(SanalAlanlar(d, tablo)).ToList();

    // ------------------------------------------------------------------ a record

    /// <summary>A field's title: cy_baslik ('alan', 'tablo.alan'), else the field name.</summary>
    public static string Etiket(Uygulama app, string tablo, string alan)
    {
        var kod = tablo + "." + alan;
        var ad = app.Baslik("alan", kod);
        return ad == kod ? alan : ad;
    }

    /// <summary>The table a field refers to: its REFERENCES in the schema, else "x" for a field "x_id" when that table exists; else null.</summary>
    public static string? Referans(Uygulama app, string tablo, string alan)
    {
        var sema = app.Db.DegerMetin("SELECT `table` FROM pragma_foreign_key_list(?) WHERE `from` = ?", tablo, alan);
        if (!string.IsNullOrEmpty(sema)) return sema;
        if (!alan.EndsWith("_id", StringComparison.Ordinal) || alan.Length <= 3) return null;
        var ad = alan[..^3];
        return app.TabloVar(ad) ? ad : null;
    }

    /// <summary>
    /// A value as shown: "—" when empty; a referred record's display name; an option's label; a date as dd.MM.yyyy;
    /// a number in Turkish format.
    /// </summary>
    public static string DegerMetni(Uygulama app, string tablo, string alan, object? deger)
    {
        if (Cevir.NullVeyaBos(deger)) return "—";
        if (Cevir.SayisalMi(deger) && Referans(app, tablo, alan) is { } refTablo)
        {
            var ad = app.GorunumAdi(refTablo, Cevir.Tam(deger));
            return ad.Length > 0 ? ad : Cevir.Metin(deger);
        }
        if (deger is decimal or double or float) return Tr.SayiKisa(deger, 4);
        if (Cevir.SayiTuruMu(deger)) return Cevir.Metin(deger);
        var metin = app.Goster(tablo, alan, deger);
        if (Regex.IsMatch(metin, @"^\d{4}-\d{2}-\d{2}$")) return Tr.TarihBicim(metin);
        if (Regex.IsMatch(metin, @"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}(:\d{2})?$")) return Tr.TarihSaatBicim(metin);
        return metin;
    }

    /// <summary>A record's fields for its view: every column other than id, then the Sanal fields (pass the record with them).</summary>
    public static List<(string Alan, string Etiket, string Deger)> Alanlar(Uygulama app, Davranis d, string tablo, Kayit k) =>
        app.Kolonlar(tablo).Where(Gosterilir).Concat(SanalAlanlar(d, tablo))
            .Select(a => (a, Etiket(app, tablo, a), DegerMetni(app, tablo, a, k[a])))
            .ToList();

    /// <summary>The columns shown for a record's lines (&lt;tablo&gt;_kalem without id and &lt;tablo&gt;_id).</summary>
    public static List<string> KalemSutunlari(Uygulama app, string tablo) =>
        app.Kolonlar(tablo + "_kalem").Where(a => a != "id" && a != tablo + "_id").ToList();

    /// <summary>The record's operations (cy_islem) that its IslemKosulu allows (no condition: allowed).</summary>
    public static List<(int No, string Ad, string Sayfa)> Islemler(Uygulama app, Davranis d, string tablo, Kayit k) =>
        app.Islemler(tablo)
            .Where(i => !d.IslemKosullari.TryGetValue((tablo, i.No), out var f) || f(k, app))
            .ToList();

    /// <summary>The parameters an operation's page gets: v (the table), id and &lt;tablo&gt;_id.</summary>
    public static Dictionary<string, string> IslemParametreleri(string tablo, long id) => new()
    {
        ["v"] = tablo,
        ["id"] = id.ToString(Inv),
        [tablo + "_id"] = id.ToString(Inv),
    };

    /// <summary>The record's documents (cy_belge) that have a writer and that their BelgeKosulu allows (no condition: allowed).</summary>
    public static List<(string Kod, string Ad)> Belgeler(Uygulama app, Davranis d, string tablo, Kayit k) =>
        app.Belgeler(tablo)
            .Where(b => d.BelgeYazicilar.ContainsKey(b.Kod))
            .Where(b => !d.BelgeKosullari.TryGetValue(b.Kod, out var f) || f(k, app))
            .ToList();

    // ------------------------------------------------------------------ the form

    /// <summary>The form's fields: the table's columns other than id (and parola).</summary>
    public static List<string> FormAlanlari(Uygulama app, string tablo) => app.Kolonlar(tablo).Where(Gosterilir).ToList();

    /// <summary>A column that lists, views and forms show: not the id, not a user's password hash.</summary>
    static bool Gosterilir(string alan) => alan is not ("id" or "parola");

    /// <summary>
    /// The form's starting texts (invariant): the stored record's when editing; for a new record the schema's column
    /// defaults (evaluated: a date default is today), then the Varsayilan defaults, then the values passed (an anonymous
    /// object or a dictionary).
    /// </summary>
    public static Dictionary<string, string> FormDegerleri(Uygulama app, Davranis d, string tablo, long? id, object? degerler)
    {
        var sonuc = new Dictionary<string, string>(StringComparer.Ordinal);
        if (id is { } kayitId)
        {
            var k = app.Bul(tablo, kayitId);
            if (k != null)
                foreach (var (a, v) in k) sonuc[a] = Cevir.Metin(v);
            return sonuc;
        }
        foreach (var s in app.Db.Satirlar("SELECT `name`, `dflt_value` FROM pragma_table_info(?) WHERE `dflt_value` IS NOT NULL", tablo))
            sonuc[s.Metin("name")] = app.Db.DegerMetin("SELECT " + s.Metin("dflt_value")) ?? "";
        if (d.Varsayilanlar.TryGetValue(tablo, out var varsayilanlar))
            foreach (var (alan, f) in varsayilanlar) sonuc[alan] = Cevir.Metin(f(app));
        foreach (var (a, v) in SayfaBaglami.Nesneden(degerler).Parametreler) sonuc[a] = v;
        return sonuc;
    }

    /// <summary>
    /// The record a form saves: for a new record every filled field, when editing only the fields whose text changed;
    /// each text through <see cref="GirdiCevir"/>.
    /// </summary>
    public static Kayit FormKaydi(IReadOnlyDictionary<string, string> ilk, IReadOnlyDictionary<string, string> girilen, bool yeni)
    {
        var k = new Kayit();
        foreach (var (alan, metin) in girilen)
        {
            var once = ilk.TryGetValue(alan, out var o) ? o : "";
            if (yeni ? metin.Trim().Length == 0 : metin == once) continue;
            k[alan] = GirdiCevir(metin);
        }
        return k;
    }

    /// <summary>The form's starting line texts (invariant, with each line's id): the stored lines when editing, none for a new record.</summary>
    public static List<Dictionary<string, string>> FormKalemleri(Uygulama app, string tablo, long? id) =>
        (id is { } kayitId ? app.Kalemler(tablo, kayitId) : new List<Kayit>())
            .Select(k => k.ToDictionary(kv => kv.Key, kv => Cevir.Metin(kv.Value), StringComparer.Ordinal))
            .ToList();

    /// <summary>The lines a form saves: each row with a filled field other than id, its texts through <see cref="GirdiCevir"/>.</summary>
    public static List<Kayit> KalemKayitlari(IEnumerable<IReadOnlyDictionary<string, string>> satirlar)
    {
        var kalemler = new List<Kayit>();
        foreach (var satir in satirlar)
        {
            if (satir.All(kv => kv.Key == "id" || kv.Value.Trim().Length == 0)) continue;
            var k = new Kayit();
            foreach (var (alan, metin) in satir) k[alan] = GirdiCevir(metin);
            kalemler.Add(k);
        }
        return kalemler;
    }

    /// <summary>
    /// A typed text as a value: blank → null; an integer (without a leading zero, up to 15 digits) → long;
    /// a decimal ("12.5", "1.234,5", "12,5") → decimal; a date dd.MM.yyyy → yyyy-MM-dd; else the text.
    /// </summary>
    public static object? GirdiCevir(string metin)
    {
        var s = metin.Trim();
        if (s.Length == 0) return null;
        if (Regex.IsMatch(s, @"^-?(0|[1-9]\d{0,14})$")) return long.Parse(s, Inv);
        if (Regex.IsMatch(s, @"^-?(0|[1-9]\d*)\.\d+$")) return decimal.Parse(s, Inv);
        if (Regex.IsMatch(s, @"^-?(0|[1-9]\d{0,2}(\.\d{3})*|[1-9]\d*),\d+$")) return decimal.Parse(s.Replace(".", "").Replace(',', '.'), Inv);
        var t = Regex.Match(s, @"^(\d{1,2})\.(\d{1,2})\.(\d{4})$");
        if (t.Success && DateTime.TryParseExact(s, new[] { "d.M.yyyy", "dd.MM.yyyy" }, Inv, DateTimeStyles.None, out var tarih))
            return tarih.ToString("yyyy-MM-dd", Inv);
        return s;
    }

    // ------------------------------------------------------------------ navigation

    /// <summary>The tables that get a list: the database's tables in creation order, without meta and line tables; settings and users last.</summary>
    public static List<string> Tablolar(Uygulama app) =>
        app.Db.Kolon("SELECT `name` FROM `sqlite_master` WHERE `type` = 'table' AND `name` NOT LIKE 'sqlite_%' ORDER BY rowid")
            .Select(Cevir.Metin)
            .Where(t => !t.StartsWith("cy_", StringComparison.Ordinal) && !t.EndsWith("_kalem", StringComparison.Ordinal))
            .OrderBy(t => t is "ayar" or "kullanici")
            .ToList();

    /// <summary>The main window's navigation: the dashboard, the pages, the reports, the tables' lists, with titles from cy_baslik.</summary>
    public static List<Gezinti> Menu(Uygulama app, Davranis d)
    {
        var m = new List<Gezinti> { new("pano", "pano", "Pano") };
        m.AddRange(d.Sayfalar.Keys.Select(s => new Gezinti("sayfa", s, app.Baslik("sayfa", s))));
        m.AddRange(d.Raporlar.Keys.Select(r => new Gezinti("rapor", r, app.Baslik("rapor", r))));
        m.AddRange(Tablolar(app).Select(t => new Gezinti("tablo", t, app.Baslik("tablo", t))));
        return m;
    }

    /// <summary>The dashboard's panels in their order.</summary>
    public static List<Func<Uygulama, object>> PanoSirasi(Davranis d) => d.Panolar.OrderBy(p => p.Sira).Select(p => p.F).ToList();

    /// <summary>
    /// A preview scenario's target: "s:page" a registered page with the scenario's parameters, "r:report" a registered
    /// report, "v:table" an existing record of the table (Parametre its id); null when it resolves to nothing.
    /// </summary>
    public static EkranHedefi? HedefCoz(Uygulama app, Davranis d, EkranSenaryosu s)
    {
        var i = s.Hedef.IndexOf(':');
        if (i <= 0) return null;
        var tur = s.Hedef[..i];
        var ad = s.Hedef[(i + 1)..];
        switch (tur)
        {
            case "s" when d.Sayfalar.ContainsKey(ad):
                return new EkranHedefi("sayfa", ad, null, SayfaBaglami.Nesneden(s.Parametre));
            case "r" when d.Raporlar.ContainsKey(ad):
                return new EkranHedefi("rapor", ad, null, SayfaBaglami.Nesneden(s.Parametre));
            case "v" when app.TabloVar(ad) && Cevir.SayisalMi(s.Parametre):
                var id = Cevir.Tam(s.Parametre);
                return id != 0 && app.Bul(ad, id) != null ? new EkranHedefi("kayit", ad, id, null) : null;
            default:
                return null;
        }
    }
}
