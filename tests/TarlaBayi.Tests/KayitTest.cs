/*
 * Checks the save and delete rules behind App.Kaydet and App.Sil by asserting on the Hata messages
 * they throw. Records already in use are taken from the demo data with DegerTam, which gives 0
 * when no row matches. Those cases therefore need the demo to contain a matching sale,
 * notification or lot. Fresh accounts and products come from Ortak's Cari and Gubre, so each of
 * them starts without movements.
 */
using CY.Veri;
using Xunit;

namespace TarlaBayi.Tests;

/// <summary>Accounts, parcels, products, lots, purchases and prescriptions: the save and delete rules.</summary>
public class KayitTest : Ortak
{
    [Fact]
    public void CariSilinmesi()
    {
        // An account with movements cannot be deleted. A new account with only an empty parcel can
        // be, and the parcel must go with it.
        Assert.Contains("Hareketi olan cari", Assert.Throws<Hata>(() => App.Sil("cari", Id("cari", "unvan", "Hüseyin Aksoy"))).Message);
        var cari = Cari();
        var parsel = App.Kaydet("parsel", new Kayit { ["cari_id"] = cari, ["parsel_adi"] = "Boş tarla" });
        App.Sil("cari", cari);
        Assert.Null(App.Bul("cari", cari));
        Assert.Null(App.Bul("parsel", parsel));
    }

    [Fact]
    public void ParselKurallari()
    {
        // No parcel name is given, so one must be built from neighbourhood, block and parcel
        // number, as the expected text shows.
        var id = App.Kaydet("parsel", new Kayit { ["cari_id"] = Cari(), ["mahalle"] = "Merkez", ["ada"] = "12", ["parsel_no"] = "5" });
        Assert.Equal("Merkez Ada 12 / Parsel 5", App.Bul("parsel", id)!.Metin("parsel_adi"));
        // A parcel referenced by a sale cannot be deleted.
        var kullanilan = App.Db.DegerTam("SELECT `parsel_id` FROM `satis` WHERE `parsel_id` IS NOT NULL LIMIT 1");
        Assert.Contains("parsel silinemez", Assert.Throws<Hata>(() => App.Sil("parsel", kullanilan)).Message);
    }

    [Fact]
    public void UrunKurallari()
    {
        // A 13-digit barcode is stored with a leading zero to make 14 digits. A second product
        // given the same 13 digits must be refused as a duplicate.
        var id = App.Kaydet("urun", new Kayit { ["ad"] = "Barkodlu", ["tur"] = "diger", ["barkod_gtin"] = "8691234567890" });
        Assert.Equal("08691234567890", App.Bul("urun", id)!.Metin("barkod_gtin"));
        Assert.Contains("başka bir ürün", Assert.Throws<Hata>(() => App.Kaydet("urun", new Kayit { ["ad"] = "İkinci", ["barkod_gtin"] = "8691234567890" })).Message);
        // The demo's Abamex product must be refused for deletion.
        Assert.Contains("ürün silinemez", Assert.Throws<Hata>(() => App.Sil("urun", Id("urun", "ad", "Abamex%"))).Message);
    }

    [Fact]
    public void LotKurallari()
    {
        var urun = Id("urun", "ad", "DAP%");
        // A lot whose expiry falls 10 days before its production date is refused.
        Assert.Contains("Son kullanma", Assert.Throws<Hata>(() => App.Kaydet("lot", new Kayit { ["urun_id"] = urun, ["lot_no"] = "X", ["uretim_tarihi"] = Gun(0), ["skt"] = Gun(-10), ["giris_miktar"] = 1 })).Message);
        // A lot that has already been sold from cannot be moved to another product.
        var satilan = App.Db.DegerTam("SELECT `lot_id` FROM `satis_kalem` WHERE `urun_id` = ? LIMIT 1", urun);
        Assert.Contains("ürünü değiştirilemez", Assert.Throws<Hata>(() => App.Kaydet("lot", new Kayit { ["urun_id"] = Id("urun", "ad", "Üre%") }, satilan)).Message);
    }

    [Fact]
    public void AlisKurallari()
    {
        Assert.Contains("tedarikçi", Assert.Throws<Hata>(() => App.Kaydet("alis", new Kayit { ["tedarikci_id"] = Cari() })).Message);
        // Gubre(5) gives a purchase with one line and its lot T1.
        var (urun, alis, lot) = Gubre(5);
        var ikinci = new Kayit { ["urun_id"] = urun, ["lot_no"] = "T2", ["miktar"] = 3, ["birim_fiyat"] = 600, ["kdv_orani"] = 20 };
        // The first line is copied without its id and sent together with a T2 line, which must
        // create a second lot for this purchase.
        var ilk = App.Kalemler("alis", alis)[0].Kopya();
        ilk.Remove("id");
        App.Kaydet("alis", new Kayit(), alis, [ilk, ikinci]);
        var lot2 = App.Db.DegerTam("SELECT `id` FROM `lot` WHERE `alis_id` = ? AND `lot_no` = 'T2'", alis);
        // DegerTam gives 0 when no row matches, so a non-zero value shows that the T2 lot exists.
        Assert.NotEqual(0, lot2);
        // Saving again with only the first line must delete the T2 lot and keep the original lot.
        App.Kaydet("alis", new Kayit(), alis, [ilk]);
        Assert.Null(App.Bul("lot", lot2));
        Assert.NotNull(App.Bul("lot", lot));
        // A purchase whose notification is approved cannot be deleted.
        var onayli = App.Db.DegerTam("SELECT `kaynak_id` FROM `bildirim` WHERE `kaynak_tur` = 'alis' AND `durum` = 'onaylandi' LIMIT 1");
        Assert.Contains("Mal alım bildirimi", Assert.Throws<Hata>(() => App.Sil("alis", onayli)).Message);
    }

    [Fact]
    public void ReceteKurallari()
    {
        // The lowest-id parcel belongs to a demo account, not to the new one, so the prescription
        // must be refused.
        var baska = App.Db.DegerTam("SELECT `id` FROM `parsel` ORDER BY `id` LIMIT 1");
        Assert.Contains("bu çiftçiye ait değil", Assert.Throws<Hata>(() => App.Kaydet("recete", new Kayit { ["cari_id"] = Cari(), ["parsel_id"] = baska })).Message);
        // A validity end before the prescription date is refused.
        Assert.Contains("Geçerlilik", Assert.Throws<Hata>(() => App.Kaydet("recete", new Kayit { ["cari_id"] = Cari(), ["tarih"] = Gun(0), ["gecerlilik_bitis"] = Gun(-1) })).Message);
        // A prescription used by a sale cannot be deleted.
        var kullanilan = App.Db.DegerTam("SELECT `recete_id` FROM `satis` WHERE `recete_id` IS NOT NULL LIMIT 1");
        Assert.Contains("reçete silinemez", Assert.Throws<Hata>(() => App.Sil("recete", kullanilan)).Message);
    }
}
