// Stand-in for the maker's CY framework (not the real CY): the document writer (BelgeYazici, Imza, BelgeBicim); a renderer is not rebuilt, the document is plain text.
using System.Globalization;
using System.Text;

namespace CY.Belge;

/// <summary>A signature box: its title and the signer's name (or a note).</summary>
public record Imza(string Baslik, string? Ad);

/// <summary>The document markup: <c>**bold**</c>; <see cref="Kacis"/> escapes it in users' text.</summary>
public static class BelgeBicim
{
    /// <summary>Escapes <c>\</c> and <c>*</c> so users' text never turns into markup.</summary>
    public static string Kacis(string s) => (s ?? string.Empty).Replace("\\", "\\\\").Replace("*", "\\*");
}

/// <summary>
/// Builds a plain-text document: "# title", "## section" and "### box" headings, <c>label: value</c>
/// lines, tables with columns separated by " | ", notes and signature lines; <c>**bold**</c> is kept as written.
/// </summary>
public class BelgeYazici
{
    readonly StringBuilder _sb = new();

    public string Baslik { get; }
    public string? AltBaslik { get; }
    public string? No { get; }
    public DateTime? Tarih { get; }
    public string? Firma { get; }

    /// <summary>The document's text.</summary>
    public string Metin => _sb.ToString();

    public BelgeYazici(string baslik, string? altBaslik = null, string? no = null, DateTime? tarih = null, string? firma = null)
    {
        Baslik = baslik;
        AltBaslik = altBaslik;
        No = no;
        Tarih = tarih;
        Firma = firma;
        if (!string.IsNullOrWhiteSpace(firma)) Satir(firma);
        Satir("# " + baslik);
        if (!string.IsNullOrWhiteSpace(altBaslik)) Satir(altBaslik);
        var bilgi = new List<string>();
        if (!string.IsNullOrWhiteSpace(no)) bilgi.Add("No: " + no);
        if (tarih != null) bilgi.Add("Tarih: " + tarih.Value.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture));
        if (bilgi.Count > 0) Satir(string.Join(" · ", bilgi));
        Satir(string.Empty);
    }

    void Satir(string s) => _sb.Append(s).Append('\n');

    /// <summary>Writes a value; its further lines are indented by <paramref name="girinti"/> spaces.</summary>
    void Cok(string bas, string? deger, int girinti)
    {
        var satirlar = (deger ?? string.Empty).Replace("\r\n", "\n").Split('\n');
        Satir(bas + satirlar[0]);
        var bosluk = new string(' ', girinti);
        foreach (var s in satirlar.Skip(1)) Satir(bosluk + s);
    }

    /// <summary>A titled box and its content.</summary>
    public void Kutu(string baslik, Action<BelgeYazici> icerik)
    {
        Satir("### " + baslik);
        icerik(this);
        Satir(string.Empty);
    }

    /// <summary>Two columns; in plain text the left one is written before the right one.</summary>
    public void IkiSutun(Action<BelgeYazici> sol, Action<BelgeYazici> sag)
    {
        sol(this);
        sag(this);
    }

    /// <summary><c>label: value</c> lines.</summary>
    public void TanimTablosu(IEnumerable<(string, string)> ciftler)
    {
        foreach (var (etiket, deger) in ciftler)
            Cok(etiket + ": ", deger, etiket.Length + 2);
    }

    /// <summary>A table: header, rows and an optional total row; columns separated by " | ",
    /// the columns in <paramref name="sagaYasli"/> aligned right; a line break in a cell becomes " / ".</summary>
    public void Tablo(IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<string>> satirlar, int[]? sagaYasli = null,
        IReadOnlyList<string>? toplam = null)
    {
        static string Hucre(IReadOnlyList<string> r, int i) =>
            i < r.Count ? (r[i] ?? string.Empty).Replace("\r\n", "\n").Replace("\n", " / ") : string.Empty;

        var govde = satirlar.ToList();
        var n = basliklar.Count;
        var genislik = new int[n];
        foreach (var r in govde.Prepend(basliklar).Concat(toplam == null ? Enumerable.Empty<IReadOnlyList<string>>() : new[] { toplam }))
            for (var i = 0; i < n; i++)
                genislik[i] = Math.Max(genislik[i], Hucre(r, i).Length);
        var sag = new HashSet<int>(sagaYasli ?? Array.Empty<int>());

        string Yaz(IReadOnlyList<string> r) => string.Join(" | ", Enumerable.Range(0, n).Select(i =>
            sag.Contains(i) ? Hucre(r, i).PadLeft(genislik[i]) : Hucre(r, i).PadRight(genislik[i]))).TrimEnd();

        var cizgi = string.Join("-+-", genislik.Select(g => new string('-', g)));
        Satir(Yaz(basliklar));
        Satir(cizgi);
        foreach (var r in govde) Satir(Yaz(r));
        if (toplam != null)
        {
            Satir(cizgi);
            Satir(Yaz(toplam));
        }
        Satir(string.Empty);
    }

    /// <summary>Total lines, <c>label: value</c>.</summary>
    public void Toplamlar(IEnumerable<(string, string)> ciftler)
    {
        TanimTablosu(ciftler);
        Satir(string.Empty);
    }

    public void Paragraf(string metin)
    {
        Cok(string.Empty, metin, 0);
        Satir(string.Empty);
    }

    /// <summary>A note, "Not: …".</summary>
    public void Not(string metin)
    {
        Cok("Not: ", metin, 5);
        Satir(string.Empty);
    }

    /// <summary>A section heading, "## …".</summary>
    public void Bolum(string baslik)
    {
        Satir("## " + baslik);
    }

    /// <summary>Signature lines: each box's title, name and a line to sign on.</summary>
    public void Imzalar(params Imza[] imzalar)
    {
        foreach (var i in imzalar)
        {
            Satir(i.Baslik + ": " + (i.Ad ?? string.Empty));
            Satir("İmza: ______________________");
            Satir(string.Empty);
        }
    }

    public void Imzalar(params string[] basliklar) => Imzalar(basliklar.Select(b => new Imza(b, null)).ToArray());
}
