// Stand-in for the maker's CY framework (not the real CY): the two exception types (expected error, failed check).
namespace CY.Veri;

/// <summary>An expected error of a rule (shown to the user); a save that throws it is rolled back.</summary>
public class Hata : Exception
{
    public Hata(string mesaj) : base(mesaj) { }
}

/// <summary>Thrown by <see cref="Uygulama.Dogrula"/>: a failed check, never taken for an expected <see cref="Hata"/>.</summary>
public class DogrulamaHatasi : Exception
{
    public DogrulamaHatasi(string mesaj) : base(mesaj) { }
}
