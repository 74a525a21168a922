using CY.Arayuz;
using CY.Veri;
using Xunit;

namespace TarlaBayi.Tests;

/// <summary>The window's decisions through the program's registrations: lists, operations, documents, scenarios.</summary>
public class EkranTest : Ortak
{
    void OturumAc(string rol) => App.Kimlik.OturumAc(App.Bul("kullanici", App.Db.DegerTam("SELECT `id` FROM `kullanici` WHERE `rol` = ?", rol))!);

    [Fact]
    public void CariListesi()
    {
        var gecikmeli = Ekran.Liste(App, D, "cari").Single(s => s.Kayit.Metin("unvan") == "Hüseyin Aksoy");
        Assert.True(gecikmeli.Kayit.Ondalik("vadesi_gecmis") > 0);
        Assert.Equal("sari", gecikmeli.Renk);

        OturumAc("saha_tahsilatci");
        var satirlar = Ekran.Liste(App, D, "cari");
        Assert.Equal(App.Say("cari", new Kosul { ["tahsilatci_id"] = App.Kimlik.KullaniciId }), satirlar.Count);
        Assert.All(satirlar, s => Assert.Equal(App.Kimlik.KullaniciId, s.Kayit.Tam("tahsilatci_id")));

        OturumAc("depo");
        Assert.All(Ekran.Liste(App, D, "cari"), s => Assert.Null(s.Kayit["bakiye"]));
    }

    [Fact]
    public void IslemVeBelgeler()
    {
        Assert.Contains(Ekran.Islemler(App, D, "cari", App.Bul("cari", Id("cari", "unvan", "Hüseyin Aksoy"))!), i => i.No == 0 && i.Sayfa == "hizli-satis");
        Assert.Empty(Ekran.Islemler(App, D, "cari", App.Bul("cari", Id("cari", "tur", "tedarikci"))!));
        Assert.Contains(Ekran.Belgeler(App, D, "cari_hareket", App.Bul("cari_hareket", Id("cari_hareket", "tur", "tahsilat"))!), b => b.Kod == "makbuz");
        Assert.Empty(Ekran.Belgeler(App, D, "cari_hareket", App.Bul("cari_hareket", Id("cari_hareket", "tur", "odeme"))!));
    }

    [Fact]
    public void SenaryolarCozulur()
    {
        var senaryolar = Sektor.EkranSenaryolari(App).ToList();
        Assert.Equal(8, senaryolar.Count);
        var hedefler = senaryolar.Select(s => Ekran.HedefCoz(App, D, s)).ToList();
        Assert.All(hedefler, Assert.NotNull);
        // Each page gets its parameters under the names it reads.
        Assert.Contains(hedefler, h => h!.Ad == "mal-kabul" && long.TryParse(h.Baglam!.Al("alis"), out _));
        Assert.Contains(hedefler, h => h!.Ad == "vade-tahsilat" && h.Baglam!.Al("kapsam") == "tumu");
        Assert.Contains(hedefler, h => h!.Ad == "hizli-satis" && h.Baglam!.Al("odeme") == "kontrol" && h.Baglam.Al("cari_id") != null);
    }
}
