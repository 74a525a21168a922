/*
 * Declares the data shapes nested in the static partial class Tb. Public positional records carry
 * results, and private classes are visible only inside Tb. Records compare by value and have
 * init-only members. The classes expose settable numbers and get-only lists that callers fill in
 * place. No behaviour is defined here.
 */
#nullable enable
namespace TarlaBayi;

public static partial class Tb
{
    // ---- bakiye ozeti --------------------------------------------------
    public sealed record HareketToplami(decimal Giris, decimal Satis, decimal Fire, decimal Sayim);

    /// <summary>
    /// Uyum is a nullable bool, so each row has three states: true, false or no value.
    /// </summary>
    public sealed record IcmalSatiri(CY.Veri.Kayit Urun, decimal Devir, decimal Giris, decimal Satis,
        decimal Fire, decimal Sayim, decimal Kalan, decimal Kg, bool? Uyum);

    public sealed record GubreIcmali(string Bas, string Bit, List<IcmalSatiri> Satirlar);

    // ---- gecikme -------------------------------------------------------
    public sealed record AcikBorc(string Tur, long Id, string No, string Tarih, string Vade,
        decimal Tutar, decimal Kalan);

    /// <summary>
    /// Every member except Odenen is required and init-only, so only Odenen can change after
    /// creation.
    /// </summary>
    private sealed class DagitBorc
    {
        public required string Tablo { get; init; }
        public required long Id { get; init; }
        public required string No { get; init; }
        public required string Vade { get; init; }
        public required decimal Tutar { get; init; }
        public decimal Odenen { get; set; }
    }

    private sealed record DagitAlacak(string Tablo, long Id, string Tarih, decimal Tutar, long SatisId);

    public sealed record GecikmeSatiri(string No, decimal Kalan, string Vade, string Bas, int Gun, decimal Tutar);
    public sealed record Gecikme(decimal Oran, decimal Tutar, List<GecikmeSatiri> Satirlar);

    // ---- satış ---------------------------------------------------------
    public sealed record SatisToplami(decimal Ara, decimal VadeFarki, decimal Kdv, decimal Genel, decimal Carpan);

    /// <summary>
    /// The three collections are get-only and start empty, so callers add to them rather than
    /// replace them. Oneriler holds at most one DozOneri per long key.
    /// </summary>
    public sealed class SatisKontrolu
    {
        public List<string> Hatalar { get; } = new();
        public List<string> Uyarilar { get; } = new();
        public Dictionary<long, DozOneri> Oneriler { get; } = new();
        public bool Risk { get; set; }
    }

    public sealed record SatisOnizleme(SatisToplami Toplam, string Vade, decimal Oran, int Ay, SatisKontrolu Kontrol);

    /// <summary>
    /// UrunId and LotId are fixed by the primary constructor, while Miktar and Karekodlar are
    /// filled in afterwards.
    /// </summary>
    private sealed class HizliGrup(long urunId, long lotId)
    {
        public long UrunId { get; } = urunId;
        public long LotId { get; } = lotId;
        public decimal Miktar { get; set; }
        public List<string> Karekodlar { get; } = new();
    }

    /// <summary>
    /// Lotlar defaults to an empty list when no value is given at initialization.
    /// </summary>
    private sealed class SatisBellegi
    {
        public List<long> Lotlar { get; init; } = new();
        public long Recete { get; init; }
        public long Cari { get; init; }
    }

    private sealed class StokBellegi
    {
        public long Lot { get; init; }
        public long Hedef { get; init; }
    }

    // ---- karekod / mal kabul -------------------------------------------
    public sealed class KabulSonucu
    {
        public List<string> Hatalar { get; } = new();
        public List<string> Uyarilar { get; } = new();
        public int Eklenen { get; set; }
    }

    /// <summary>
    /// Kalem and Urun must be set at creation. Bos is the one settable value and starts at zero.
    /// </summary>
    private sealed class KabulKapasitesi
    {
        public required CY.Veri.Kayit Kalem { get; init; }
        public required CY.Veri.Kayit Urun { get; init; }
        public long Bos { get; set; }
    }

    /// <summary>
    /// Each text part may be null on its own, apart from the Karekod flag.
    /// </summary>
    public sealed record KarekodBilgi(string? Gtin, string? Seri, string? Lot, string? Skt, bool Karekod);

    public sealed record DozOneri(decimal Toplam, string Birim, long Ambalaj, string Aciklama);

    public sealed record KaynakKarekod(string Kod, long UrunId, long LotId);
}
