// Stand-in for the maker's CY framework (not the real CY): writing documents and tables to files in the export folder (DisaAktar).
using System.Globalization;
using System.IO;
using System.Text;
using CY.Veri;

namespace CY.Belge;

public static class DisaAktar
{
    /// <summary>The export folder (default: "TarlaBayi" under the user's documents); tests may set it.</summary>
    public static string Klasor { get; set; } = VarsayilanKlasor();

    /// <summary>Raised with the path of every file written (the window opens it).</summary>
    public static event Action<string>? Yazildi;

    static string VarsayilanKlasor()
    {
        var belgeler = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (string.IsNullOrEmpty(belgeler)) belgeler = Path.GetTempPath();
        return Path.Combine(belgeler, "TarlaBayi");
    }

    static string DosyaAdi(string ad, string uzanti)
    {
        var gecersiz = new HashSet<char>(Path.GetInvalidFileNameChars()) { '/', '\\', ':', '*', '?', '"', '<', '>', '|' };
        var temiz = new string((ad ?? string.Empty).Select(c => gecersiz.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        if (temiz.Length == 0) temiz = "belge";
        return temiz.EndsWith(uzanti, StringComparison.OrdinalIgnoreCase) ? temiz : temiz + uzanti;
    }

    static string? Yaz(Uygulama app, string dosya, string metin, bool bom)
    {
        try
        {
            Directory.CreateDirectory(Klasor);
            var yol = Path.Combine(Klasor, dosya);
            File.WriteAllText(yol, metin, new UTF8Encoding(bom));
            Yazildi?.Invoke(yol);
            return yol;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            app.Bildir("hata", "Dosya yazılamadı: " + e.Message);
            return null;
        }
    }

    /// <summary>Writes the document's text to "&lt;ad&gt;.txt" in the export folder; returns the path (null when it could not be written).</summary>
    public static string? Pdf(Uygulama app, BelgeYazici b, string ad) => Yaz(app, DosyaAdi(ad, ".txt"), b.Metin, false);

    /// <summary>Writes a CSV (UTF-8 with BOM, ';', Turkish decimal comma) to "&lt;dosya&gt;.csv" in the export folder; returns the path.</summary>
    public static string? Tablo(Uygulama app, string dosya, string baslik, IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<object>> satirlar)
    {
        var sb = new StringBuilder();
        sb.Append(string.Join(";", basliklar.Select(Alan))).Append("\r\n");
        foreach (var r in satirlar)
            sb.Append(string.Join(";", r.Select(Alan))).Append("\r\n");
        var yol = Yaz(app, DosyaAdi(dosya, ".csv"), sb.ToString(), true);
        if (yol != null) app.Bildir("basari", baslik + " dışa aktarıldı: " + yol);
        return yol;
    }

    static string Alan(object? v)
    {
        var s = v switch
        {
            null or DBNull => string.Empty,
            string x => x,
            decimal or double or float => Cevir.Ondalik(v).ToString(CultureInfo.InvariantCulture).Replace('.', ','),
            DateTime t => t.TimeOfDay == TimeSpan.Zero ? Tr.TarihBicim(t) : Tr.TarihSaatBicim(t),
            _ => Cevir.Metin(v),
        };
        return s.IndexOfAny(new[] { ';', '"', '\r', '\n' }) >= 0 || s != s.Trim()
            ? "\"" + s.Replace("\"", "\"\"") + "\""
            : s;
    }
}
