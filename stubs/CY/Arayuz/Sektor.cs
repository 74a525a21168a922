// Stand-in for the maker's CY framework (not the real CY): the sector a program registers (ArayuzSektoru), its brand (Marka) and preview scenarios (EkranSenaryosu).
using CY.Veri;

namespace CY.Arayuz;

/// <summary>A program on the framework: its brand, its registrations and its preview screens.</summary>
public abstract class ArayuzSektoru
{
    public virtual string GirisBasligi => string.Empty;

    public virtual string FirmaEtiketi => "Firma";

    public virtual string FirmaOrnegi => string.Empty;

    public virtual string DemoFirmaAdi => "Demo";

    public abstract Marka Marka { get; }

    /// <summary>Registers the rules, pages, reports, documents, demo and tests.</summary>
    public abstract void Davranislar(Davranis d);

    /// <summary>Preview screens for <c>--ekran</c>, found from the data.</summary>
    public virtual IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app) => Enumerable.Empty<EkranSenaryosu>();
}

/// <summary>The program's brand.</summary>
public class Marka
{
    public string Ad { get; init; } = string.Empty;
    public string AsciiAd { get; init; } = string.Empty;
    public string UrunKodu { get; init; } = string.Empty;
    public string Sektor { get; init; } = string.Empty;
    public string Slogan { get; init; } = string.Empty;
    /// <summary>The main colour, "#rrggbb".</summary>
    public string Renk { get; init; } = "#3f6212";
    public string Ikon { get; init; } = string.Empty;
    public string Surum { get; init; } = string.Empty;
    /// <summary>Sign-in screen bullets, "icon|text".</summary>
    public string[] GirisMaddeleri { get; init; } = Array.Empty<string>();
}

/// <summary>A preview screen: Hedef "s:page" (Parametre an object of page parameters) or "v:table" (Parametre the record id).</summary>
public record EkranSenaryosu(string Ad, string Hedef, object? Parametre);
