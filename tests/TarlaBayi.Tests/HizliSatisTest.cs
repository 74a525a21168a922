using CY.Veri;
using Xunit;

namespace TarlaBayi.Tests;

public class HizliSatisTest : Ortak
{
    [Fact]
    public void OkutulanKodVeYazilanSatirKaydedilir()
    {
        var kod = Kod("Tebuzol");
        var dap = Id("urun", "ad", "DAP%");
        var ust = HizliSatisSayfasi.Ust(App, Id("cari", "unvan", "Hüseyin Aksoy"), null, null, "nakit");
        var (kalemler, uyarilar, onizleme) = HizliSatisSayfasi.Hazirla(App, ust, kod, [new Kayit { ["urun_id"] = dap.ToString(), ["miktar"] = "2" }]);
        Assert.Empty(uyarilar);
        Assert.Empty(onizleme.Kontrol.Hatalar);
        var id = HizliSatisSayfasi.Kaydet(App, ust, kalemler);
        var satirlar = App.Kalemler("satis", id);
        Assert.Equal(2, satirlar.Count);
        Assert.Contains(satirlar, k => k.Metin("karekodlar") == Tb.KarekodAnahtar(kod) && k.Tam("lot_id") == Tb.KarekodBul(App, kod)!.Tam("lot_id"));
        Assert.Contains(satirlar, k => k.Tam("urun_id") == dap && k.Ondalik("miktar") == 2 && !k.Bos("lot_id"));
        Assert.Equal("satildi", Tb.KarekodBul(App, kod)!.Metin("durum"));
    }

    [Fact]
    public void HataliSatisKaydedilmez()
    {
        var ust = HizliSatisSayfasi.Ust(App, Id("cari", "unvan", "Hüseyin Aksoy"), null, null, "nakit");
        var (kalemler, _, onizleme) = HizliSatisSayfasi.Hazirla(App, ust, Kod("Abamex"), []);
        Assert.Contains(onizleme.Kontrol.Hatalar, h => h.Contains("B-Reçete"));
        var once = App.Say("satis");
        var hata = Assert.Throws<Hata>(() => HizliSatisSayfasi.Kaydet(App, ust, kalemler));
        Assert.Contains("B-Reçete", hata.Message);
        Assert.Equal(once, App.Say("satis"));
    }
}
