/*
 * Drives the Ekran helpers against the demo database that Ortak loads for each test. The cases
 * cover list rows and colours for each role, the operations and documents offered for a record,
 * form defaults and saving through FormKaydi and KalemKayitlari, and the targets resolved for the
 * sector's screen scenarios. OturumAc signs in as the first user of a role, so later calls in the
 * same test see that user's view.
 */
using CY.Arayuz;
using CY.Veri;
using Xunit;

namespace TarlaBayi.Tests;

/// <summary>The window's decisions through the program's registrations: lists, operations, documents, scenarios.</summary>
public class EkranTest : Ortak
{
    /// <summary>
    /// DegerTam gives 0 when no user has the role, so the test depends on the demo holding a user
    /// for each role it asks for.
    /// </summary>
    void OturumAc(string rol) => App.Kimlik.OturumAc(App.Bul("kullanici", App.Db.DegerTam("SELECT `id` FROM `kullanici` WHERE `rol` = ?", rol))!);

    [Fact]
    public void CariListesi()
    {
        // Single fails the test if the demo holds no row, or more than one row, for this name.
        var gecikmeli = Ekran.Liste(App, D, "cari").Single(s => s.Kayit.Metin("unvan") == "Hüseyin Aksoy");
        Assert.True(gecikmeli.Kayit.Ondalik("vadesi_gecmis") > 0);
        Assert.Equal("sari", gecikmeli.Renk);

        // A field collector must see exactly the accounts assigned to them: the row count matches
        // Say with the same filter, and every row carries the user's id.
        OturumAc("saha_tahsilatci");
        var satirlar = Ekran.Liste(App, D, "cari");
        Assert.Equal(App.Say("cari", new Kosul { ["tahsilatci_id"] = App.Kimlik.KullaniciId }), satirlar.Count);
        Assert.All(satirlar, s => Assert.Equal(App.Kimlik.KullaniciId, s.Kayit.Tam("tahsilatci_id")));

        // Under the depo role, the balance column comes back null on every row.
        OturumAc("depo");
        Assert.All(Ekran.Liste(App, D, "cari"), s => Assert.Null(s.Kayit["bakiye"]));
    }

    [Fact]
    public void IslemVeBelgeler()
    {
        // A customer offers the quick-sale page as operation 0 and a supplier offers none. A
        // collection movement offers the receipt document and a payment movement offers none.
        Assert.Contains(Ekran.Islemler(App, D, "cari", App.Bul("cari", Id("cari", "unvan", "Hüseyin Aksoy"))!), i => i.No == 0 && i.Sayfa == "hizli-satis");
        Assert.Empty(Ekran.Islemler(App, D, "cari", App.Bul("cari", Id("cari", "tur", "tedarikci"))!));
        Assert.Contains(Ekran.Belgeler(App, D, "cari_hareket", App.Bul("cari_hareket", Id("cari_hareket", "tur", "tahsilat"))!), b => b.Kod == "makbuz");
        Assert.Empty(Ekran.Belgeler(App, D, "cari_hareket", App.Bul("cari_hareket", Id("cari_hareket", "tur", "odeme"))!));
    }

    [Fact]
    public void FormlarKalemlerVeVarsayilanlar()
    {
        // A purchase as the form saves it: a supplier from cari, its lines from the grid (a blank row left out).
        Assert.Equal("cari", Ekran.Referans(App, "alis", "tedarikci_id"));
        Assert.Equal("kullanici", Ekran.Referans(App, "satis", "satici_id"));
        // These are the starting values for a new purchase; the entered set is a copy of them with
        // only the supplier changed.
        var ilk = Ekran.FormDegerleri(App, D, "alis", null, null);
        var girilen = new Dictionary<string, string>(ilk) { ["tedarikci_id"] = Id("cari", "tur", "tedarikci").ToString() };
        var urun = Id("urun", "tur", "gubre").ToString();
        // The second grid row has an empty product and id and must not become a line, since the
        // purchase is expected to end with exactly one line.
        var satirlar = new[] { new Dictionary<string, string> { ["urun_id"] = urun, ["miktar"] = "10", ["birim_fiyat"] = "600", ["kdv_orani"] = "20" }, new() { ["urun_id"] = "", ["id"] = "" } };
        var alis = App.Kaydet("alis", Ekran.FormKaydi(ilk, girilen, true), null, Ekran.KalemKayitlari(satirlar));
        // Saving is expected to open a lot for the line holding its 10 units, and to default the
        // invoice date to today.
        var lot = App.Bul("lot", App.Kalemler("alis", alis).Single().Tam("lot_id"))!;
        Assert.Equal(10m, lot.Ondalik("giris_miktar"));
        Assert.Equal(Tr.Bugun(), App.Bul("alis", alis)!.Metin("fatura_tarihi"));
        // Editing starts with the stored lines and keeps their lot.
        App.Kaydet("alis", new Kayit(), alis, Ekran.KalemKayitlari(Ekran.FormKalemleri(App, "alis", alis)));
        // Resaving with the lines read back from the form must keep the same lot rather than open
        // another.
        Assert.Equal(lot.Id, App.Kalemler("alis", alis).Single().Tam("lot_id"));

        // A new application record starts with today's date, so the hook computes its safe-harvest date.
        var p = App.Db.Satir("SELECT p.`id`, p.`cari_id`, d.`urun_id`, d.`bekleme_suresi_gun` FROM `parsel` p JOIN `urun_doz` d ON d.`bitki` = p.`ekili_urun` WHERE d.`bekleme_suresi_gun` > 0 LIMIT 1")!;
        // p is a parcel whose crop has a dose row with a positive waiting period; its account,
        // parcel and product are passed as the form's starting values.
        ilk = Ekran.FormDegerleri(App, D, "uygulama_kaydi", null, new { cari_id = p.Tam("cari_id"), parsel_id = p.Id, urun_id = p.Tam("urun_id") });
        Assert.Equal(Tr.Bugun(), ilk["uygulama_tarihi"]);
        var uk = App.Bul("uygulama_kaydi", App.Kaydet("uygulama_kaydi", Ekran.FormKaydi(ilk, ilk, true)))!;
        // For example, with bekleme_suresi_gun 14 the stored safe-harvest date must equal today
        // plus 14 days.
        Assert.Equal(Tr.TarihEkle(Tr.Bugun(), (int)p.Tam("bekleme_suresi_gun"), "day"), uk.Metin("guvenli_hasat_tarihi"));

        var menu = Ekran.Menu(App, D);
        Assert.Contains(menu, g => g.Tur == "tablo" && g.Kod == "kullanici");
        Assert.Contains(menu, g => g.Tur == "tablo" && g.Kod == "ayar");
        var ayar = Ekran.Liste(App, D, "ayar").Single(s => s.Kayit.Metin("anahtar") == "max_iskonto").Kayit;
        // The form's start value is 5 and the entered value is 7,5; the comma decimal must come
        // back from App.Ayar as 7.5.
        App.Kaydet("ayar", Ekran.FormKaydi(new Dictionary<string, string> { ["deger"] = "5" }, new Dictionary<string, string> { ["deger"] = "7,5" }, false), ayar.Id);
        Assert.Equal("7.5", App.Ayar("max_iskonto"));
    }

    [Fact]
    public void SenaryolarCozulur()
    {
        // Eight scenarios are expected and each must resolve to a target; three targets are then
        // checked for the parameter names their pages read.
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
