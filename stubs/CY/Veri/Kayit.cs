// Stand-in for the maker's CY framework (not the real CY): the record (Kayit) and the filter (Kosul).
namespace CY.Veri;

/// <summary>A string-keyed record; a missing key reads as null.</summary>
public class Kayit : Dictionary<string, object?>
{
    public Kayit() : base(StringComparer.Ordinal) { }

    public Kayit(IDictionary<string, object?> kaynak) : base(kaynak, StringComparer.Ordinal) { }

    public new object? this[string k]
    {
        get => TryGetValue(k, out var v) ? v : null;
        set => base[k] = value;
    }

    public long Id => Tam("id");

    /// <summary>True for null, DBNull, blank text, "0", numeric 0 and false.</summary>
    public bool Bos(string k)
    {
        var v = this[k];
        return v switch
        {
            null or DBNull => true,
            string s => s.Trim().Length == 0 || s.Trim() == "0",
            bool b => !b,
            _ when Cevir.SayiTuruMu(v) => Cevir.Ondalik(v) == 0m,
            _ => false,
        };
    }

    public string Metin(string k) => Cevir.Metin(this[k]);

    public long Tam(string k) => Cevir.Tam(this[k]);

    public decimal Ondalik(string k) => Cevir.Ondalik(this[k]);

    /// <summary>The value as text, or null when it is null, DBNull or blank.</summary>
    public string? MetinVeyaNull(string k) => Cevir.NullVeyaBos(this[k]) ? null : Cevir.Metin(this[k]);

    public Kayit Kopya() => new(this);
}

/// <summary>
/// Field → value filter: an array or other non-string sequence gives IN, a key ending in
/// <c>!=</c>, <c>&lt;</c>, <c>&gt;</c>, <c>&lt;=</c>, <c>&gt;=</c> that operator, null IS NULL,
/// and the value <c>":kullanici"</c> the signed-in user's id.
/// </summary>
public class Kosul : Dictionary<string, object?>
{
    public Kosul() : base(StringComparer.Ordinal) { }
}
