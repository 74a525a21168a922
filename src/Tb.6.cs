#nullable enable
namespace TarlaBayi;

public static partial class Tb
{
    // ---- bakiye ozeti --------------------------------------------------
    public sealed record HareketToplami(decimal Giris, decimal Satis, decimal Fire, decimal Sayim);

    /// <summary>
    /// One row of a period summary for a single product: carry-over, movements and closing balance.
    /// Uyum is nullable, so a row can carry no match result at all.
    /// </summary>
    public sealed record IcmalSatiri(ALMERO.Veri.Kayit Urun, decimal Devir, decimal Giris, decimal Satis,
        decimal Fire, decimal Sayim, decimal Kalan, decimal Kg, bool? Uyum);

    public sealed record GubreIcmali(string Bas, string Bit, List<IcmalSatiri> Satirlar);

    // ---- gecikme -------------------------------------------------------
    public sealed record AcikBorc(string Tur, long Id, string No, string Tarih, string Vade,
        decimal Tutar, decimal Kalan);

    /// <summary>
    /// Mutable so Odenen can grow while payments are spread over this debt; the other fields are
    /// fixed once set.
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

    /// <summary>
    /// A payment to spread over DagitBorc entries; it keeps the SatisId it came with.
    /// </summary>
    private sealed record DagitAlacak(string Tablo, long Id, string Tarih, decimal Tutar, long SatisId);

    public sealed record GecikmeSatiri(string No, decimal Kalan, string Vade, string Bas, int Gun, decimal Tutar);
    /// <summary>
    /// Oran is the interest rate, Tutar the interest total, with one line per overdue debt.
    /// </summary>
    public sealed record Gecikme(decimal Oran, decimal Tutar, List<GecikmeSatiri> Satirlar);
}
