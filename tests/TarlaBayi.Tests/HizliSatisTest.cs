/*
 * Tests the quick-sale helpers: Ust builds the sale header, Hazirla turns scanned codes and typed
 * rows into lines with warnings and a preview check, and Kaydet stores the sale. The cases cover a
 * scanned package plus a typed row, a dose overrun that needs a reason, automatic package picking
 * that skips an already scanned package, and a sale that is refused with nothing stored.
 */
using CY.Arayuz;
using CY.Veri;
using Xunit;

namespace TarlaBayi.Tests;

public class HizliSatisTest : Ortak
{
    [Fact]
    public void OkutulanKodVeYazilanSatirKaydedilir()
    {
        // Kod gives the first in-stock, unexpired code of a product whose name starts with
        // Tebuzol; DAP is likewise matched by name prefix.
        var kod = Kod("Tebuzol");
        var dap = Id("urun", "ad", "DAP%");
        var ust = HizliSatisSayfasi.Ust(App, Id("cari", "unvan", "Hüseyin Aksoy"), null, null, "nakit");
        // The scanned code plus a typed row of 2 DAP must give two lines: one tied to the code's
        // lot, and one for DAP with a lot filled in. There must be no warnings or preview errors.
        var (kalemler, uyarilar, onizleme) = HizliSatisSayfasi.Hazirla(App, ust, kod, [new Kayit { ["urun_id"] = dap.ToString(), ["miktar"] = "2" }]);
        Assert.Empty(uyarilar);
        Assert.Empty(onizleme.Kontrol.Hatalar);
        var id = HizliSatisSayfasi.Kaydet(App, ust, kalemler);
        var satirlar = App.Kalemler("satis", id);
        Assert.Equal(2, satirlar.Count);
        Assert.Contains(satirlar, k => k.Metin("karekodlar") == Tb.KarekodAnahtar(kod) && k.Tam("lot_id") == Tb.KarekodBul(App, kod)!.Tam("lot_id"));
        Assert.Contains(satirlar, k => k.Tam("urun_id") == dap && k.Ondalik("miktar") == 2 && !k.Bos("lot_id"));
        // After saving, the scanned package's status must be satildi.
        Assert.Equal("satildi", Tb.KarekodBul(App, kod)!.Metin("durum"));
    }

    [Fact]
    public void DozGerekcesiVeYazilanSatirlar()
    {
        // 10 da × 20 kg/da = 200 kg → 4 bags of 50 kg; 6 bags go over the suggestion.
        var cari = Cari();
        // Only the first product gets a dose row for Buğday; the second has none.
        var parsel = App.Kaydet("parsel", new Kayit { ["cari_id"] = cari, ["parsel_adi"] = "Test tarla", ["alan_dekar"] = 10, ["ekili_urun"] = "Buğday" });
        var (urun, _, _) = Gubre(20);
        var (urun2, _, _) = Gubre(20);
        App.Kaydet("urun_doz", new Kayit { ["urun_id"] = urun, ["bitki"] = "Buğday", ["doz"] = 20, ["doz_birim"] = "kg_da" });
        var b = new SayfaBaglami();
        // Typed rows arrive as page parameters: the first row uses bare names and the second uses
        // the _1 suffix, which is how YazilanSatirlar reads them.
        foreach (var (ad, deger) in new[] { ("urun_id", urun.ToString()), ("miktar", "6"), ("iskonto_yuzde", "3"), ("urun_id_1", urun2.ToString()), ("miktar_1", "2"), ("iskonto_yuzde_1", "3") })
            b.Parametreler[ad] = deger;

        // doz_gerekce is not yet among the parameters, so the header carries no reason. The
        // preview must then list a gerekçe error, and Kaydet must throw Hata.
        var ust = HizliSatisSayfasi.Ust(App, cari, parsel, null, "nakit", b.Al("doz_gerekce"));
        var (kalemler, _, onizleme) = HizliSatisSayfasi.Hazirla(App, ust, "", HizliSatisSayfasi.YazilanSatirlar(b));
        Assert.Contains(onizleme.Kontrol.Hatalar, h => h.Contains("gerekçe"));
        Assert.Throws<Hata>(() => HizliSatisSayfasi.Kaydet(App, ust, kalemler));

        // Once a reason is set, the same rows save. The reason is stored on the sale, and both
        // lines keep their 3 percent discount.
        b.Parametreler["doz_gerekce"] = "İkinci parsel";
        ust = HizliSatisSayfasi.Ust(App, cari, parsel, null, "nakit", b.Al("doz_gerekce"));
        var id = HizliSatisSayfasi.Kaydet(App, ust, HizliSatisSayfasi.Hazirla(App, ust, "", HizliSatisSayfasi.YazilanSatirlar(b)).Kalemler);
        Assert.Equal("İkinci parsel", App.Bul("satis", id)!.Metin("doz_gerekce"));
        var satirlar = App.Kalemler("satis", id);
        Assert.Equal(new[] { urun, urun2 }, satirlar.Select(k => k.Tam("urun_id")).Order());
        Assert.All(satirlar, k => Assert.Equal(3m, k.Ondalik("iskonto_yuzde")));
    }

    [Fact]
    public void OtomatikKarekodOkutulaniAtlar()
    {
        // The package first in FEFO order is scanned; a row of one more takes the next package.
        var urun = Id("urun", "ad", "Tebuzol%");
        // The query picks the first package in FEFO order: in-stock codes of unblocked, unexpired
        // lots, ordered by expiry, then lot id, then code id.
        var ilk = App.Db.DegerMetin("SELECT kr.`karekod` FROM `karekod` kr JOIN `lot` l ON l.`id` = kr.`lot_id` WHERE kr.`urun_id` = ? AND kr.`durum` = 'stokta' AND COALESCE(l.`bloke`, 0) = 0 AND l.`skt` >= ? ORDER BY l.`skt`, l.`id`, kr.`id` LIMIT 1", urun, Tr.Bugun())!;
        // The first code is passed as scanned, along with a typed row of 1. The result must hold
        // two codes in total, so the typed row cannot reuse the scanned package.
        var (kalemler, uyarilar) = Tb.HizliKalemler(App, [ilk], [new Kayit { ["urun_id"] = urun, ["miktar"] = 1 }], Tr.Bugun(), true);
        Assert.Empty(uyarilar);
        Assert.Equal(2, kalemler.Sum(k => Tb.Satirlar(k["karekodlar"]).Count));
    }

    [Fact]
    public void HataliSatisKaydedilmez()
    {
        var ust = HizliSatisSayfasi.Ust(App, Id("cari", "unvan", "Hüseyin Aksoy"), null, null, "nakit");
        // The Abamex code is expected to need a B-Reçete, and the preview must report this.
        var (kalemler, _, onizleme) = HizliSatisSayfasi.Hazirla(App, ust, Kod("Abamex"), []);
        Assert.Contains(onizleme.Kontrol.Hatalar, h => h.Contains("B-Reçete"));
        // Kaydet must throw with the same message and leave the number of sales unchanged.
        var once = App.Say("satis");
        var hata = Assert.Throws<Hata>(() => HizliSatisSayfasi.Kaydet(App, ust, kalemler));
        Assert.Contains("B-Reçete", hata.Message);
        Assert.Equal(once, App.Say("satis"));
    }
}
