// Stand-in for the maker's CY framework (not the real CY): seeded random demo data (Demo).
namespace CY.Veri;

/// <summary>Random values for demo data from one source that <see cref="Tohum"/> seeds.</summary>
public static class Demo
{
    static Random _rastgele = new(1);
    static readonly object Kilit = new();

    public static void Tohum(int tohum)
    {
        lock (Kilit) _rastgele = new Random(tohum);
    }

    /// <summary>A whole number from a to b, both included.</summary>
    public static long Sayi(long a, long b)
    {
        if (b < a) (a, b) = (b, a);
        lock (Kilit) return _rastgele.NextInt64(a, b + 1);
    }

    /// <summary>A whole number from a to b, both included.</summary>
    public static int MtRand(int a, int b) => (int)Sayi(a, b);

    /// <summary>True with the given percent chance.</summary>
    public static bool Olasilik(int yuzde) => Sayi(0, 99) < yuzde;

    /// <summary>An 11-digit T.C. identity number with valid check digits.</summary>
    public static string Tckn()
    {
        var d = new int[11];
        d[0] = (int)Sayi(1, 9);
        for (var i = 1; i < 9; i++) d[i] = (int)Sayi(0, 9);
        var tek = d[0] + d[2] + d[4] + d[6] + d[8];
        var cift = d[1] + d[3] + d[5] + d[7];
        d[9] = ((tek * 7 - cift) % 10 + 10) % 10;
        var toplam = 0;
        for (var i = 0; i < 10; i++) toplam += d[i];
        d[10] = toplam % 10;
        return string.Concat(d);
    }

    /// <summary>A 10-digit tax number (last digit a check digit).</summary>
    public static string Vkn()
    {
        var d = new int[10];
        d[0] = (int)Sayi(1, 9);
        for (var i = 1; i < 9; i++) d[i] = (int)Sayi(0, 9);
        var toplam = 0;
        for (var i = 0; i < 9; i++)
        {
            var t = (d[i] + 9 - i) % 10;
            var v = t * (1 << (9 - i)) % 9;
            if (t != 0 && v == 0) v = 9;
            toplam += v;
        }
        d[9] = (10 - toplam % 10) % 10;
        return string.Concat(d);
    }

    /// <summary>A mobile number, "05xx…" (11 digits).</summary>
    public static string Telefon() => "05" + Sayi(30, 55).ToString("00", System.Globalization.CultureInfo.InvariantCulture) + Rakam(7);

    /// <summary>A land-line number in the given area, e.g. "0322…" (11 digits for a 3-digit area).</summary>
    public static string SabitTelefon(string alan) => "0" + (alan ?? string.Empty).TrimStart('0') + Sayi(2, 9).ToString(System.Globalization.CultureInfo.InvariantCulture) + Rakam(6);

    static string Rakam(int adet)
    {
        var c = new char[adet];
        for (var i = 0; i < adet; i++) c[i] = (char)('0' + Sayi(0, 9));
        return new string(c);
    }
}
