// Stand-in for the maker's CY framework (not the real CY): options of Uygulama.Kaydet.
namespace CY.Veri;

public class KaydetSecenek
{
    /// <summary>No "basari" notification after the save.</summary>
    public bool Sessiz { get; init; }

    /// <summary>Kept for the callers; the stand-in has no check to switch off.</summary>
    public bool Denetim { get; init; } = true;

    public static readonly KaydetSecenek SessizSecenek = new() { Sessiz = true };
}
