/*
 * Covers stock movements and the notification queue. A transfer opens a target lot that is removed
 * again when the transfer is changed or deleted. Waste, count differences and destruction change
 * lot quantities, and the last is refused when stock is short. A sale notification can only be
 * approved through its approval code. The tests run on seeded lots, and the Kodlar helper supplies
 * real in-stock codes for coded movements.
 */
using CY.Veri;
using Xunit;

namespace TarlaBayi.Tests;

/// <summary>Stock movements and the notification queue.</summary>
public class StokBildirimTest : Ortak
{
    /// <summary>
    /// Returns the first adet codes still in stock in the lot, by id order. adet is appended to the
    /// LIMIT clause as text, while the lot is passed as a parameter.
    /// </summary>
    List<string> Kodlar(long lot, int adet) => App.Db.Kolon("SELECT `karekod` FROM `karekod` WHERE `lot_id` = ? AND `durum` = 'stokta' ORDER BY `id` LIMIT " + adet, lot).Select(Cevir.Metin).ToList();

    [Fact]
    public void TransferHedefLotAcarSilinceKaldirir()
    {
        var lot = Id("lot", "lot_no", "AB2507");
        var kodlar = Kodlar(lot, 2);
        // A depot transfer of 2 coded packages to "sube". The codes go newline-joined in one
        // field, and the target lot id is read back from the saved movement.
        var id = App.Kaydet("stok_hareket", new Kayit { ["tur"] = "depo_transfer", ["lot_id"] = lot, ["miktar"] = 2, ["hedef_depo"] = "sube", ["karekodlar"] = string.Join("\n", kodlar) });
        var hedef = App.Bul("stok_hareket", id)!.Tam("hedef_lot_id");
        Assert.Equal("sube", App.Bul("lot", hedef)!.Metin("depo"));
        Assert.Equal(2m, App.Bul("lot", hedef)!.Ondalik("kalan_miktar"));
        // Each transferred code now resolves to the target lot rather than the source.
        Assert.All(kodlar, k => Assert.Equal(hedef, Tb.KarekodBul(App, k)!.Tam("lot_id")));
        // An edit of the coded transfer finds its own codes in the target lot and leaves them there.
        App.Kaydet("stok_hareket", new Kayit { ["aciklama"] = "Şubeye" }, id);
        Assert.Equal("Şubeye", App.Bul("stok_hareket", id)!.Metin("aciklama"));
        Assert.All(kodlar, k => Assert.Equal(hedef, Tb.KarekodBul(App, k)!.Tam("lot_id")));
        // Turned into another movement type, the transfer's own target lot is removed.
        App.Kaydet("stok_hareket", new Kayit { ["tur"] = "tedarikciye_iade" }, id);
        Assert.Null(App.Bul("lot", hedef));
        // Deleting the movement removes no further lot, and each code is back in its source lot.
        App.Sil("stok_hareket", id);
        Assert.Null(App.Bul("lot", hedef));
        Assert.All(kodlar, k => Assert.Equal(lot, Tb.KarekodBul(App, k)!.Tam("lot_id")));
    }

    [Fact]
    public void FireSayimVeEksiStok()
    {
        var lot = Id("lot", "lot_no", "AB2507");
        var kod = Kodlar(lot, 1)[0];
        // Writing off one coded package marks that code as "fire".
        var fire = App.Kaydet("stok_hareket", new Kayit { ["tur"] = "fire_deaktivasyon", ["lot_id"] = lot, ["miktar"] = 1, ["karekodlar"] = kod });
        Assert.Equal("fire", Tb.KarekodBul(App, kod)!.Metin("durum"));
        // Exactly one BKUTS notification is queued for this waste movement.
        Assert.Equal(1, App.Say("bildirim", new Kosul { ["sistem"] = "BKUTS", ["islem"] = "fire_deaktivasyon", ["kaynak_tur"] = "stok_hareket", ["kaynak_id"] = fire }));

        var ure = Id("lot", "lot_no", "UR-2501");
        var once = App.Bul("lot", ure)!.Ondalik("kalan_miktar");
        // A count difference of -1 lowers the lot's remaining quantity by one.
        App.Kaydet("stok_hareket", new Kayit { ["tur"] = "sayim_farki", ["lot_id"] = ure, ["miktar"] = -1 });
        Assert.Equal(once - 1, App.Bul("lot", ure)!.Ondalik("kalan_miktar"));
        // Only once - 1 remains, so destroying once units is refused with "stok yetersiz".
        Assert.Contains("stok yetersiz", Assert.Throws<Hata>(() => App.Kaydet("stok_hareket", new Kayit { ["tur"] = "imha", ["lot_id"] = ure, ["miktar"] = once })).Message);
        // The refused save leaves the lot quantity unchanged.
        Assert.Equal(once - 1, App.Bul("lot", ure)!.Ondalik("kalan_miktar"));
    }

    [Fact]
    public void BildirimOnayi()
    {
        // A quick sale of one scanned code is saved, and the notification it queues is found by
        // source type and id.
        var satis = App.Kaydet("satis", new Kayit { ["cari_id"] = Cari(), ["odeme_tipi"] = "nakit" },
            kalemler: Tb.HizliKalemler(App, [Kod("Tebuzol")], [], Tr.Bugun()).Kalemler);
        var bildirim = App.Db.DegerTam("SELECT `id` FROM `bildirim` WHERE `kaynak_tur` = 'satis' AND `kaynak_id` = ?", satis);
        // Setting the status to approved without an approval code is refused.
        Assert.Contains("onay kodunu", Assert.Throws<Hata>(() => App.Kaydet("bildirim", new Kayit { ["durum"] = "onaylandi" }, bildirim)).Message);
        // Saving only the approval code is enough: the notification becomes "onaylandi" and the
        // sale's notification status becomes "tamam".
        App.Kaydet("bildirim", new Kayit { ["onay_kodu"] = "BKU-1" }, bildirim);
        Assert.Equal("onaylandi", App.Bul("bildirim", bildirim)!.Metin("durum"));
        Assert.Equal("tamam", App.Bul("satis", satis)!.Metin("bildirim_durumu"));
        // Once approved, the notification can no longer be deleted.
        Assert.Contains("Onaylanmış bildirim", Assert.Throws<Hata>(() => App.Sil("bildirim", bildirim)).Message);
    }
}
