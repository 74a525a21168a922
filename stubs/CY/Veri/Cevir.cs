// Stand-in for the maker's CY framework (not the real CY): value conversions (Cevir), independent of the machine's culture.
using System.Globalization;

namespace CY.Veri;

public static class Cevir
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    static readonly string[] TarihBicimleri =
    {
        "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm",
        "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "dd.MM.yyyy", "d.M.yyyy",
        "dd.MM.yyyy HH:mm", "dd.MM.yyyy HH:mm:ss", "d.M.yyyy HH:mm",
    };

    /// <summary>True only for null, DBNull and blank text (0 is a value).</summary>
    public static bool NullVeyaBos(object? x) => x is null or DBNull || x is string s && string.IsNullOrWhiteSpace(s);

    /// <summary>The value as invariant text; null gives "".</summary>
    public static string Metin(object? x) => x switch
    {
        null or DBNull => string.Empty,
        string s => s,
        bool b => b ? "1" : "0",
        DateTime t => t.TimeOfDay == TimeSpan.Zero ? t.ToString("yyyy-MM-dd", Inv) : t.ToString("yyyy-MM-dd HH:mm:ss", Inv),
        DateOnly g => g.ToString("yyyy-MM-dd", Inv),
        IFormattable f => f.ToString(null, Inv),
        _ => x.ToString() ?? string.Empty,
    };

    /// <summary>Whole number (truncated); blank or not a number gives 0.</summary>
    public static long Tam(object? x)
    {
        switch (x)
        {
            case null or DBNull: return 0;
            case long l: return l;
            case int i: return i;
            case bool b: return b ? 1 : 0;
            case double d: return double.IsFinite(d) && Math.Abs(d) < 9e18 ? (long)Math.Truncate(d) : 0;
            case float f: return float.IsFinite(f) && Math.Abs(f) < 9e18f ? (long)Math.Truncate(f) : 0;
            case decimal m: return m > long.MaxValue || m < long.MinValue ? 0 : (long)decimal.Truncate(m);
        }
        if (SayiTuruMu(x)) return Convert.ToInt64(x, Inv);
        var s = Metin(x).Trim();
        if (long.TryParse(s, NumberStyles.Integer, Inv, out var sonuc)) return sonuc;
        var o = Ondalik(s);
        return o > long.MaxValue || o < long.MinValue ? 0 : (long)decimal.Truncate(o);
    }

    /// <summary>Decimal number; text may use '.' or ',' as the decimal mark; not a number gives 0.</summary>
    public static decimal Ondalik(object? x)
    {
        switch (x)
        {
            case null or DBNull: return 0m;
            case decimal m: return m;
            case long l: return l;
            case int i: return i;
            case bool b: return b ? 1m : 0m;
            case double d:
                if (!double.IsFinite(d) || Math.Abs(d) > 7.9e27) return 0m;
                return Convert.ToDecimal(d);
            case float f:
                if (!float.IsFinite(f) || Math.Abs(f) > 7.9e27f) return 0m;
                return Convert.ToDecimal(f);
        }
        if (SayiTuruMu(x)) return Convert.ToDecimal(x, Inv);
        return MetinSayi(Metin(x), out var v) ? v : 0m;
    }

    /// <summary>Parses "1234.5", "1234,5", "1.234,5" and "1,234.5".</summary>
    static bool MetinSayi(string metin, out decimal v)
    {
        var s = metin.Trim().Replace(" ", string.Empty);
        v = 0m;
        if (s.Length == 0) return false;
        var virgul = s.LastIndexOf(',');
        var nokta = s.LastIndexOf('.');
        if (virgul >= 0 && nokta >= 0)
            s = virgul > nokta ? s.Replace(".", string.Empty).Replace(',', '.') : s.Replace(",", string.Empty);
        else if (virgul >= 0)
            s = s.Replace(',', '.');
        return decimal.TryParse(s, NumberStyles.Float, Inv, out v);
    }

    /// <summary>Date/time from a DateTime or from text (yyyy-MM-dd[ HH:mm[:ss]], dd.MM.yyyy …); otherwise null.</summary>
    public static DateTime? Tarih(object? x)
    {
        switch (x)
        {
            case null or DBNull: return null;
            case DateTime t: return t;
            case DateOnly g: return g.ToDateTime(TimeOnly.MinValue);
            case DateTimeOffset o: return o.DateTime;
        }
        var s = Metin(x).Trim();
        if (s.Length == 0) return null;
        return DateTime.TryParseExact(s, TarihBicimleri, Inv, DateTimeStyles.None, out var d) ? d : null;
    }

    /// <summary>A number, or text that is a number ("12", "-3.5", "2,5").</summary>
    public static bool SayisalMi(object? x)
    {
        if (x is null or DBNull) return false;
        if (SayiTuruMu(x)) return true;
        if (x is not string s) return false;
        return System.Text.RegularExpressions.Regex.IsMatch(s.Trim(), @"^[+-]?(\d+([.,]\d*)?|[.,]\d+)$");
    }

    /// <summary>True when the value is of a numeric type (not text).</summary>
    public static bool SayiTuruMu(object? x) =>
        x is byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal;

    /// <summary>1/0, true/false, evet/hayır; a number is true when not 0; blank is false.</summary>
    public static bool Bool(object? x)
    {
        switch (x)
        {
            case null or DBNull: return false;
            case bool b: return b;
        }
        if (SayiTuruMu(x)) return Ondalik(x) != 0m;
        var s = Tr.TrKucuk(Metin(x).Trim());
        if (s is "" or "0" or "false" or "hayır" or "hayir" or "no" or "off" or "yok") return false;
        if (MetinSayi(s, out var v)) return v != 0m;
        return true;
    }
}
