// Stand-in for the maker's CY framework (not the real CY): Turkish formats and date arithmetic (Tr, Saat, Alan, Bicim), independent of the machine's culture.
using System.Globalization;
using System.Text;

namespace CY.Veri;

/// <summary>The clock.</summary>
public static class Saat
{
    public static DateTime Simdi => DateTime.Now;

    public static DateTime Bugun => DateTime.Today;
}

/// <summary>Field input helpers.</summary>
public static class Alan
{
    /// <summary>A date typed or passed as text (yyyy-MM-dd, dd.MM.yyyy …) as "yyyy-MM-dd"; blank or invalid gives null.</summary>
    public static string? TarihCoz(string? metin)
    {
        if (string.IsNullOrWhiteSpace(metin)) return null;
        var t = Cevir.Tarih(metin.Trim());
        return t?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}

/// <summary>A Turkish culture built from the invariant one, so it is the same on every machine.</summary>
public static class Bicim
{
    public static CultureInfo Kultur { get; } = Olustur();

    static CultureInfo Olustur()
    {
        var c = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        var n = c.NumberFormat;
        n.NumberDecimalSeparator = ",";
        n.NumberGroupSeparator = ".";
        n.CurrencyDecimalSeparator = ",";
        n.CurrencyGroupSeparator = ".";
        n.CurrencySymbol = "₺";
        n.PercentDecimalSeparator = ",";
        n.PercentGroupSeparator = ".";
        n.NegativeSign = "-";
        var d = c.DateTimeFormat;
        d.ShortDatePattern = "dd.MM.yyyy";
        d.LongDatePattern = "d MMMM yyyy dddd";
        d.ShortTimePattern = "HH:mm";
        d.LongTimePattern = "HH:mm:ss";
        d.DateSeparator = ".";
        d.AMDesignator = string.Empty;
        d.PMDesignator = string.Empty;
        d.FirstDayOfWeek = DayOfWeek.Monday;
        var aylar = new[] { "Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran", "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık", "" };
        d.MonthNames = aylar;
        d.MonthGenitiveNames = aylar;
        var kisa = new[] { "Oca", "Şub", "Mar", "Nis", "May", "Haz", "Tem", "Ağu", "Eyl", "Eki", "Kas", "Ara", "" };
        d.AbbreviatedMonthNames = kisa;
        d.AbbreviatedMonthGenitiveNames = kisa;
        d.DayNames = new[] { "Pazar", "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi" };
        d.AbbreviatedDayNames = new[] { "Paz", "Pzt", "Sal", "Çar", "Per", "Cum", "Cmt" };
        d.ShortestDayNames = new[] { "Pz", "Pt", "Sa", "Ça", "Pe", "Cu", "Ct" };
        return CultureInfo.ReadOnly(c);
    }
}

/// <summary>Turkish formats (1.234,56; dd.MM.yyyy) and date arithmetic on yyyy-MM-dd text.</summary>
public static class Tr
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    static readonly string[] Aylar = { "Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran", "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık" };

    public static string Bugun() => Saat.Bugun.ToString("yyyy-MM-dd", Inv);

    public static string Simdi() => Saat.Simdi.ToString("yyyy-MM-dd HH:mm:ss", Inv);

    /// <summary>Adds n days (birim "day"), months ("month") or years ("year"); an unreadable date counts from today.
    /// A date stays a date; a date with a time keeps its time.</summary>
    public static string TarihEkle(string t, int n, string birim = "day")
    {
        var d = Cevir.Tarih(t) ?? Saat.Bugun;
        d = TrKucuk(birim ?? "day").Trim() switch
        {
            "month" or "months" or "ay" => d.AddMonths(n),
            "year" or "years" or "yil" or "yıl" => d.AddYears(n),
            "week" or "weeks" or "hafta" => d.AddDays(7.0 * n),
            "hour" or "hours" or "saat" => d.AddHours(n),
            _ => d.AddDays(n),
        };
        var saatli = t != null && t.Trim().Length > 10;
        return d.ToString(saatli ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd", Inv);
    }

    /// <summary>Days from a to b (b − a, by calendar day); 0 when either is not a date.</summary>
    public static int GunFarki(object a, object b)
    {
        var x = Cevir.Tarih(a);
        var y = Cevir.Tarih(b);
        if (x == null || y == null) return 0;
        return (int)(y.Value.Date - x.Value.Date).TotalDays;
    }

    /// <summary>dd.MM.yyyy; empty gives "", text that is not a date is returned as it is.</summary>
    public static string TarihBicim(object? x)
    {
        if (Cevir.NullVeyaBos(x)) return string.Empty;
        var t = Cevir.Tarih(x);
        return t == null ? Cevir.Metin(x) : t.Value.ToString("dd.MM.yyyy", Inv);
    }

    /// <summary>dd.MM.yyyy HH:mm (a bare date without the time); empty gives "".</summary>
    public static string TarihSaatBicim(object? x)
    {
        if (Cevir.NullVeyaBos(x)) return string.Empty;
        var t = Cevir.Tarih(x);
        if (t == null) return Cevir.Metin(x);
        var tarihSadece = x is string s && s.Trim().Length <= 10;
        return t.Value.ToString(tarihSadece ? "dd.MM.yyyy" : "dd.MM.yyyy HH:mm", Inv);
    }

    /// <summary>Turkish number rounded to <paramref name="basamak"/> places, trailing zeros dropped: 1.234,5.</summary>
    public static string SayiKisa(object? x, int basamak = 2)
    {
        var v = Math.Round(Cevir.Ondalik(x), Math.Clamp(basamak, 0, 20), MidpointRounding.AwayFromZero);
        var metin = v.ToString("N" + Math.Clamp(basamak, 0, 20).ToString(Inv), Bicim.Kultur);
        if (metin.Contains(','))
            metin = metin.TrimEnd('0').TrimEnd(',');
        return metin == "-0" ? "0" : metin;
    }

    /// <summary>Turkish number with exactly <paramref name="basamak"/> places: 1.234,50.</summary>
    public static string SayiBicim(decimal x, int basamak)
    {
        var b = Math.Clamp(basamak, 0, 20);
        var metin = Math.Round(x, b, MidpointRounding.AwayFromZero).ToString("N" + b.ToString(Inv), Bicim.Kultur);
        return metin.StartsWith('-') && metin.Trim('-', '0', ',', '.').Length == 0 ? metin[1..] : metin;
    }

    /// <summary>Money: 1.234,56, followed by the symbol when given (1.234,56 ₺).</summary>
    public static string ParaBicim(object? x, string? sembol = null)
    {
        var metin = SayiBicim(Cevir.Ondalik(x), 2);
        return string.IsNullOrEmpty(sembol) ? metin : metin + " " + sembol;
    }

    static readonly string[] Birler = { "", "bir", "iki", "üç", "dört", "beş", "altı", "yedi", "sekiz", "dokuz" };
    static readonly string[] Onlar = { "", "on", "yirmi", "otuz", "kırk", "elli", "altmış", "yetmiş", "seksen", "doksan" };
    static readonly string[] Buyukler = { "", "bin", "milyon", "milyar", "trilyon", "katrilyon" };

    /// <summary>An amount in Turkish words: 1250,50 → "Bin iki yüz elli Türk lirası elli kuruş".</summary>
    public static string Yaziyla(decimal tutar)
    {
        var eksi = tutar < 0;
        var v = Math.Round(Math.Abs(tutar), 2, MidpointRounding.AwayFromZero);
        var lira = decimal.Truncate(v);
        var kurus = (int)((v - lira) * 100);
        var sb = new StringBuilder();
        if (eksi) sb.Append("eksi ");
        sb.Append(lira == 0 ? "sıfır" : SayiYazi(lira)).Append(" Türk lirası");
        if (kurus > 0) sb.Append(' ').Append(SayiYazi(kurus)).Append(" kuruş");
        var metin = sb.ToString();
        // Only a leading 'i' (iki …) needs the Turkish capital İ.
        return (metin[0] == 'i' ? "İ" : char.ToUpperInvariant(metin[0]).ToString()) + metin[1..];
    }

    static string SayiYazi(decimal sayi)
    {
        var parcalar = new List<string>();
        var grup = 0;
        while (sayi > 0 && grup < Buyukler.Length)
        {
            var uc = (int)(sayi % 1000);
            sayi = decimal.Truncate(sayi / 1000);
            if (uc > 0)
            {
                // "bir bin" is said "bin".
                var yazi = grup == 1 && uc == 1 ? string.Empty : UcBasamak(uc);
                parcalar.Insert(0, (yazi + " " + Buyukler[grup]).Trim());
            }
            grup++;
        }
        return string.Join(" ", parcalar);
    }

    static string UcBasamak(int n)
    {
        var y = n / 100;
        var o = n / 10 % 10;
        var b = n % 10;
        var parca = new List<string>();
        if (y > 0) parca.Add(y == 1 ? "yüz" : Birler[y] + " yüz");
        if (o > 0) parca.Add(Onlar[o]);
        if (b > 0) parca.Add(Birler[b]);
        return string.Join(" ", parca);
    }

    /// <summary>Turkish lower case (I → ı, İ → i).</summary>
    public static string TrKucuk(string s)
    {
        if (string.IsNullOrEmpty(s)) return s ?? string.Empty;
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
            sb.Append(c switch { 'I' => 'ı', 'İ' => 'i', _ => char.ToLowerInvariant(c) });
        return sb.ToString();
    }

    static string Rakamlar(string? s) => new((s ?? string.Empty).Where(char.IsAsciiDigit).ToArray());

    /// <summary>A Turkish phone number as "0532 111 22 33"; anything else is returned trimmed; null gives "".</summary>
    public static string TelefonBicim(string? tel)
    {
        var r = Rakamlar(tel);
        if (r.Length == 12 && r.StartsWith("90", StringComparison.Ordinal)) r = "0" + r[2..];
        else if (r.Length == 10 && r[0] != '0') r = "0" + r;
        if (r.Length == 11 && r[0] == '0')
            return r[..4] + " " + r[4..7] + " " + r[7..9] + " " + r[9..];
        return (tel ?? string.Empty).Trim();
    }

    /// <summary>A Turkish phone number in international digits, "90…" (for links such as WhatsApp).</summary>
    public static string TelefonUluslararasi(string tel)
    {
        var r = Rakamlar(tel);
        if (r.StartsWith("00", StringComparison.Ordinal)) r = r[2..];
        if (r.Length == 11 && r[0] == '0') return "90" + r[1..];
        if (r.Length == 10) return "90" + r;
        return r;
    }

    /// <summary>Cuts the text to at most n characters, ending with "…" when cut.</summary>
    public static string Kisalt(string s, int n)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        if (n <= 0) return string.Empty;
        return s.Length <= n ? s : s[..Math.Max(0, n - 1)].TrimEnd() + "…";
    }

    /// <summary>1 → "Ocak" … 12 → "Aralık"; anything else "".</summary>
    public static string AyAdi(int ay) => ay is >= 1 and <= 12 ? Aylar[ay - 1] : string.Empty;
}
