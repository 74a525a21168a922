/*
 * Covers sales and account entries, mostly against rows already in the test database, found by SQL
 * and then changed through App.Kaydet and App.Sil. Each test checks a stored value the save
 * derived or the Hata message of a refused save or delete. These cover returns of coded packages,
 * cancel and delete rights, a dose ceiling on sales, the order in which late-interest entries may
 * be deleted, and how a collection is split over open sales.
 */
using CY.Veri;
using Xunit;

namespace TarlaBayi.Tests;

/// <summary>Sales and account entries: returns, cancel authority, delete rules, dose, FIFO and the late-interest chain.</summary>
public class SatisTest : Ortak
{
    [Fact]
    public void IadeKoduStokaVeCaridenDuser()
    {
        // The code must be sold on a sale that is not cancelled, so the return has a real package,
        // lot and customer to reverse.
        var kr = App.Db.Satir("SELECT kr.*, s.`cari_id` FROM `karekod` kr JOIN `satis` s ON s.`id` = kr.`satis_id` WHERE kr.`durum` = 'satildi' AND COALESCE(s.`iptal`, 0) = 0 LIMIT 1")!;
        var lotOnce = App.Bul("lot", kr.Tam("lot_id"))!.Ondalik("kalan_miktar");
        var bakiyeOnce = Tb.CariBakiye(App, kr.Tam("cari_id"));
        // One unit at 100 plus 20 % VAT is 120, which is the amount the balance must drop by and
        // the return's grand total.
        var iade = App.Kaydet("satis", new Kayit { ["tur"] = "iade", ["cari_id"] = kr["cari_id"], ["odeme_tipi"] = "nakit" },
            kalemler: [new Kayit { ["urun_id"] = kr["urun_id"], ["miktar"] = 1, ["karekodlar"] = kr["karekod"], ["birim_fiyat"] = 100, ["kdv_orani"] = 20 }]);
        Assert.Equal("iade_alindi", App.Bul("karekod", kr.Id)!.Metin("durum"));
        Assert.Equal(lotOnce + 1, App.Bul("lot", kr.Tam("lot_id"))!.Ondalik("kalan_miktar"));
        Assert.Equal(bakiyeOnce - 120, Tb.CariBakiye(App, kr.Tam("cari_id")));
        Assert.Equal(120m, App.Bul("satis", iade)!.Ondalik("genel_toplam"));
        // An edit of the original sale leaves the package it lost to the return taken back.
        App.Kaydet("satis", new Kayit { ["notlar"] = "Düzeltme" }, kr.Tam("satis_id"));
        Assert.Equal("iade_alindi", App.Bul("karekod", kr.Id)!.Metin("durum"));
    }

    [Fact]
    public void IptalVeSilmeKurallari()
    {
        // This is the newest sale not yet cancelled, taken before the login changes.
        var satis = App.Db.DegerTam("SELECT `id` FROM `satis` WHERE COALESCE(`iptal`, 0) = 0 ORDER BY `id` DESC LIMIT 1");
        // The admin is kept so that the finally block can log back in as admin. Without it, the
        // rest of the test would run under the sales role.
        var yonetici = App.Kimlik.Kullanici!;
        App.Kimlik.OturumAc(App.Bul("kullanici", App.Db.DegerTam("SELECT `id` FROM `kullanici` WHERE `rol` = 'satis'"))!);
        // A user with the "satis" role who sets the cancel flag is refused with a "yönetici onayı"
        // message.
        try { Assert.Contains("yönetici onayı", Assert.Throws<Hata>(() => App.Kaydet("satis", new Kayit { ["iptal"] = 1, ["iptal_nedeni"] = "x" }, satis)).Message); }
        finally { App.Kimlik.OturumAc(yonetici); }
        // The sale behind a pending sale notification is taken. Once that notification is marked
        // as reported, deleting the sale is refused.
        var bildirim = App.Db.Satir("SELECT `id`, `kaynak_id` FROM `bildirim` WHERE `kaynak_tur` = 'satis' AND `durum` = 'bekliyor' AND `islem` = 'satis' LIMIT 1")!;
        BildirimMerkeziSayfasi.Isaretle(App, [App.Bul("bildirim", bildirim.Id)!]);
        Assert.Contains("Bakanlığa bildirimi yapılmış", Assert.Throws<Hata>(() => App.Sil("satis", bildirim.Tam("kaynak_id"))).Message);
    }

    [Fact]
    public void DozOnerisiniAsanSatisGerekceIster()
    {
        // Üre on a 40-decare wheat parcel at 20 kg/da: 800 kg = 16 bags; 18 bags pass 110 %.
        var cari = Id("cari", "unvan", "Hüseyin Aksoy");
        var satis = new Kayit { ["cari_id"] = cari, ["parsel_id"] = App.Db.DegerTam("SELECT `id` FROM `parsel` WHERE `cari_id` = ?", cari), ["odeme_tipi"] = "nakit" };
        var kalemler = new[] { new Kayit { ["urun_id"] = Id("urun", "ad", "Üre%"), ["miktar"] = 18, ["birim_fiyat"] = 1250, ["kdv_orani"] = 20 } };
        // A copy is passed to the failing save, so that whatever that attempt does to its record
        // does not reach satis, which is saved again below with a reason added.
        Assert.Contains("gerekçe", Assert.Throws<Hata>(() => App.Kaydet("satis", satis.Kopya(), kalemler: kalemler)).Message);
        satis["doz_gerekce"] = "İkinci parsel";
        var id = App.Kaydet("satis", satis, kalemler: kalemler);
        // The suggested quantity stored on the line is the 16 bags from the 40 da × 20 kg/da
        // calculation.
        Assert.Equal(16m, App.Kalemler("satis", id)[0].Ondalik("onerilen"));
    }

    [Fact]
    public void CariHareketleri()
    {
        // Entries flagged otomatik cannot be deleted by hand.
        var otomatik = App.Db.DegerTam("SELECT `id` FROM `cari_hareket` WHERE `otomatik` = 1 LIMIT 1");
        Assert.Contains("otomatik", Assert.Throws<Hata>(() => App.Sil("cari_hareket", otomatik)).Message);

        var cari = Cari();
        // This carry-over debt of 1000 fell due 60 days ago and is the base for the two
        // late-interest entries below.
        App.Kaydet("cari_hareket", new Kayit { ["cari_id"] = cari, ["tarih"] = Gun(-90), ["tur"] = "devir_borc", ["tutar"] = 1000, ["vade_tarihi"] = Gun(-60) });
        var eski = App.Kaydet("cari_hareket", new Kayit { ["cari_id"] = cari, ["tur"] = "vade_farki", ["tutar"] = 10, ["gecikme_bit"] = Gun(-30) });
        var yeni = App.Kaydet("cari_hareket", new Kayit { ["cari_id"] = cari, ["tur"] = "vade_farki", ["tutar"] = 10, ["gecikme_bit"] = Gun(0) });
        // Late-interest entries can only be deleted newest first, so the one ending 30 days ago
        // stays locked while a later one exists.
        Assert.Contains("Önce daha sonraki", Assert.Throws<Hata>(() => App.Sil("cari_hareket", eski)).Message);
        App.Sil("cari_hareket", yeni);
        // Once the newer entry is deleted, the customer's last interest date falls back to the
        // older entry's end date.
        Assert.Equal(Gun(-30), App.Bul("cari", cari)!.Metin("son_gecikme_tahakkuk"));

        var (urun, _, _) = Gubre(5);
        var cari2 = Cari();
        var satis = Satis(cari2, "hasat_vadeli", (urun, 1));
        // A collection of 1500 against this customer is checked below.
        var tahsilat = App.Kaydet("cari_hareket", new Kayit { ["cari_id"] = cari2, ["tur"] = "tahsilat", ["tutar"] = 1500 });
        // 1500 closes the 1,200 sale and leaves 300 as an open advance, and the entry's kapatilan
        // text lists both.
        Assert.Equal(App.Bul("satis", satis)!.Metin("satis_no") + ": 1.200,00 ₺ · Avans (açıkta): 300,00 ₺", App.Bul("cari_hareket", tahsilat)!.Metin("kapatilan"));
    }
}
