/*
 * Covers two field behaviours: saving an application record derives its customer, dose per decare
 * and safe-harvest date, and a visit's next check cannot come before the visit itself. It also
 * covers the colour rule a permit row gets from how near its end date is.
 */
using CY.Veri;
using Xunit;

namespace TarlaBayi.Tests;

/// <summary>Field visits, application records and permits.</summary>
public class SahaTest : Ortak
{
    [Fact]
    public void UygulamaKaydiVeZiyaret()
    {
        // Abamex on citrus: 50 ml/100 lt at 150 lt/da, 7 days' wait.
        var parsel = App.Db.Satir("SELECT * FROM `parsel` WHERE `ekili_urun` = 'narenciye' ORDER BY `id` LIMIT 1")!;
        // Saving only the parcel, product and date is enough; the asserts below show the customer,
        // dose link, per-decare dose and safe-harvest date are filled in on save.
        var id = App.Kaydet("uygulama_kaydi", new Kayit { ["parsel_id"] = parsel.Id, ["urun_id"] = Id("urun", "ad", "Abamex%"), ["uygulama_tarihi"] = Gun(0) });
        var k = App.Bul("uygulama_kaydi", id)!;
        Assert.Equal(parsel.Tam("cari_id"), k.Tam("cari_id"));
        Assert.NotEqual(0, k.Tam("urun_doz_id"));
        // 50 ml per 100 lt of water at 150 lt/da is 1.5 × 50 = 75 ml per decare.
        Assert.Equal(75m, k.Ondalik("doz_dekar"));
        Assert.Equal(Gun(7), k.Metin("guvenli_hasat_tarihi"));
        // The next check falls a day before the visit, so the save is refused with a "Sonraki
        // kontrol" message.
        Assert.Contains("Sonraki kontrol", Assert.Throws<Hata>(() => App.Kaydet("saha_ziyaret", new Kayit { ["cari_id"] = parsel["cari_id"], ["tarih"] = Gun(0), ["sonraki_kontrol"] = Gun(-1) })).Message);
    }

    [Fact]
    public void IzinRengi()
    {
        // The row-colour function is looked up by table name and called on an active permit whose
        // end date lies the given number of days away.
        string? Renk(int bitis) => D.SatirRenkleri["izin_belge"](new Kayit { ["bitis"] = Gun(bitis), ["aktif"] = 1 }, App);
        Assert.Equal("kirmizi", Renk(-1));
        Assert.Equal("sari", Renk(30));
        // An expired permit gets "kirmizi", one ending in 30 days "sari", and one 90 days away no
        // colour.
        Assert.Null(Renk(90));
    }
}
