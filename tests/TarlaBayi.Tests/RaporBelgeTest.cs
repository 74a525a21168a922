/*
 * Builds reports and documents from demo data and freshly made records, then checks their figures
 * and text. The cases are the due-date collection list grouped by village and narrowed to a
 * harvest window, and the monthly fertiliser summary with its document and queued notification.
 * They also cover the sale slip, account statement, receipt and goods-receipt difference report.
 */
using CY.Belge;
using CY.Veri;
using Xunit;

namespace TarlaBayi.Tests;

/// <summary>Due-date collection list, the fertiliser summary and the registered documents.</summary>
public class RaporBelgeTest : Ortak
{
    [Fact]
    public void VadeTahsilatKoyeGoreVeHasat15()
    {
        // Borclu makes a farmer in Test Köyü with a 500 opening debt entered 90 days ago and due
        // vade days from today.
        long Borclu(int vade)
        {
            var c = Cari(new Kayit { ["koy_mahalle"] = "Test Köyü" });
            App.Kaydet("cari_hareket", new Kayit { ["cari_id"] = c, ["tarih"] = Gun(-90), ["tur"] = "devir_borc", ["tutar"] = 500, ["vade_tarihi"] = Gun(vade) });
            return c;
        }
        var yakin = Borclu(10);
        var gecmis = Borclu(-10);
        // Under tumu, both debtors appear in the village group. Under hasat15, only the debt due
        // in 10 days remains and the overdue one is left out.
        var grup = VadeTahsilatSayfasi.Hazirla(App, Tr.Bugun(), "tumu", "", 0).Single(g => g.Grup == "Test Köyü");
        Assert.Equal([yakin, gecmis], grup.Liste.Select(s => s.Cari.Id).Order());
        var hasat = VadeTahsilatSayfasi.Hazirla(App, Tr.Bugun(), "hasat15", "Test Köyü", 0);
        Assert.Equal([yakin], hasat.SelectMany(g => g.Liste).Select(s => s.Cari.Id));
    }

    [Fact]
    public void GubreIcmali()
    {
        // The first seven characters of today's date give the month, and the purchase is dated on
        // its first day.
        var ay = Tr.Bugun()[..7];
        var (urun, _, _) = Gubre(10, new Kayit { ["nitratli_kontrollu"] = 1 }, ay + "-01");
        // A lot entered with no purchase supplies the 5 units counted as carried over.
        App.Kaydet("lot", new Kayit { ["urun_id"] = urun, ["lot_no"] = "DEVIR", ["giris_miktar"] = 5 });
        var cari = Cari();
        App.Kaydet("satis", new Kayit { ["cari_id"] = cari, ["parsel_id"] = App.Kaydet("parsel", new Kayit { ["cari_id"] = cari, ["parsel_adi"] = "Nitrat tarlası" }), ["odeme_tipi"] = "nakit" },
            kalemler: [new Kayit { ["urun_id"] = urun, ["miktar"] = 3, ["birim_fiyat"] = 1000, ["kdv_orani"] = 20 }]);
        var satir = Tb.GubreIcmal(App, ay).Satirlar.Single(s => s.Urun.Id == urun);
        // Worked figures: 5 carried over plus 10 bought, minus 3 sold, leaves 12.
        Assert.Equal((5m, 10m, 3m, 12m, true), (satir.Devir, satir.Giris, satir.Satis, satir.Kalan, satir.Uyum));
        var belge = TbRaporlar.IcmalBelgesi(App, ay).Metin;
        Assert.Contains(App.Bul("urun", urun)!.Metin("ad"), belge);
        // The parcel name must appear after the nitrate heading in the document text.
        Assert.Contains("Nitrat tarlası", belge[belge.IndexOf("Nitrat azotlu")..]);
        Tb.IcmalKuyrugaEkle(App, ay);
        // Queueing the summary adds one GUBRE_ICMAL notification, keyed by the month with its
        // hyphen removed, read as a number.
        Assert.Equal(1, App.Say("bildirim", new Kosul { ["sistem"] = "GUBRE_ICMAL", ["kaynak_id"] = long.Parse(ay.Replace("-", "")) }));
    }

    [Fact]
    public void Belgeler()
    {
        var (urun, _, _) = Gubre(10);
        // A harvest-term sale at a 2 percent monthly rate must carry a due date and a positive
        // term difference. The slip must print both, along with the grand total in words.
        var cari = Cari(new Kayit { ["hasat_ayi"] = 10 });
        var satis = App.Kaydet("satis", new Kayit { ["cari_id"] = cari, ["odeme_tipi"] = "hasat_vadeli", ["aylik_vade_orani"] = 2 },
            kalemler: [new Kayit { ["urun_id"] = urun, ["miktar"] = 1, ["birim_fiyat"] = 1000, ["kdv_orani"] = 20 }]);
        var s = App.Bul("satis", satis)!;
        var fis = BelgeServisi.Yaz(App, "satis-fisi", s).Metin;
        Assert.Contains(Tr.TarihBicim(s["vade_tarihi"]), fis);
        Assert.Contains("içindeki vade farkı", fis);
        Assert.True(s.Ondalik("vade_farki_toplam") > 0);
        Assert.Contains(Tr.ParaBicim(s["vade_farki_toplam"], "₺"), fis);
        Assert.Contains(Tr.Yaziyla(s.Ondalik("genel_toplam")), fis);

        // After a 200 collection, the statement and the receipt must both show the balance from
        // Tb.CariBakiye. The receipt must also name the sale number with 200,00 ₺.
        var tahsilat = App.Kaydet("cari_hareket", new Kayit { ["cari_id"] = cari, ["tur"] = "tahsilat", ["tutar"] = 200 });
        var bakiye = Tb.CariBakiye(App, cari);
        var ekstre = BelgeServisi.Yaz(App, "cari-ekstre", App.Bul("cari", cari)!).Metin;
        Assert.Contains(Tr.ParaBicim(s.Ondalik("genel_toplam"), "₺"), ekstre);
        Assert.Contains(Tr.ParaBicim(bakiye, "₺") + " tutarında tarafınızın borçlu", ekstre);
        var makbuz = BelgeServisi.Yaz(App, "makbuz", App.Bul("cari_hareket", tahsilat)!).Metin;
        Assert.Contains(s.Metin("satis_no") + ": 200,00 ₺", makbuz);
        Assert.Contains(Tr.ParaBicim(bakiye, "₺"), makbuz);

        // This picks a purchase with fewer scanned codes than expected. Its report must show
        // Tebuzol with 20 expected and 12 scanned, a difference of 8.
        var eksik = App.Db.DegerTam("SELECT `id` FROM `alis` WHERE `beklenen_karekod` > `okutulan_karekod` LIMIT 1");
        var tutanak = MalKabulSayfasi.FarkTutanagi(App, App.Bul("alis", eksik)!).Metin;
        Assert.Matches(@"Tebuzol.*\|\s*20\s*\|\s*12\s*\|\s*8", tutanak);
    }
}
