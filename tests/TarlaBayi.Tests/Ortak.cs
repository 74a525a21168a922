using CY.Arayuz;
using CY.Veri;
using TarlaBayi;
using Xunit;

// Tb._bellek is thread-static and Demo seeds one random source: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TarlaBayi.Tests;

/// <summary>The program's registrations, and a fresh database with the demo loaded for each test.</summary>
public abstract class Ortak
{
    protected static readonly TarlaBayiSektoru Sektor = new();
    protected static readonly Davranis D = Baslat.Kaydet(Sektor);
    protected readonly Uygulama App = Baslat.TestUygulamasi(Sektor, D);

    protected string Gun(int fark) => Tr.TarihEkle(Tr.Bugun(), fark, "day");

    /// <summary>The first in-stock code of a product (by name prefix) whose lot has not expired.</summary>
    protected string Kod(string urun) => App.Db.DegerMetin(
        "SELECT kr.`karekod` FROM `karekod` kr JOIN `urun` u ON u.`id` = kr.`urun_id` JOIN `lot` l ON l.`id` = kr.`lot_id`" +
        " WHERE u.`ad` LIKE ? AND kr.`durum` = 'stokta' AND l.`skt` >= ? ORDER BY kr.`id` LIMIT 1", urun + "%", Tr.Bugun())!;

    protected long Cari(Kayit? ek = null)
    {
        var k = new Kayit { ["tur"] = "ciftci", ["unvan"] = "Test " + Guid.NewGuid().ToString("N")[..6], ["tckn_vkn"] = "10000000146", ["telefon"] = "05321112233", ["cks_kayitli"] = 1, ["aktif"] = 1 };
        foreach (var (a, v) in ek ?? new Kayit()) k[a] = v;
        return App.Kaydet("cari", k);
    }

    /// <summary>An untracked fertiliser bought from the first supplier: (product, purchase, lot).</summary>
    protected (long Urun, long Alis, long Lot) Gubre(decimal miktar, Kayit? ek = null, string? tarih = null)
    {
        var u = new Kayit { ["ad"] = "Test Gübre " + Guid.NewGuid().ToString("N")[..6], ["tur"] = "gubre", ["karekod_takibi"] = 0, ["ambalaj_miktar"] = 50, ["birim"] = "kg", ["pesin_satis_fiyati"] = 1000, ["kdv_orani"] = 20, ["aktif"] = 1 };
        foreach (var (a, v) in ek ?? new Kayit()) u[a] = v;
        var urun = App.Kaydet("urun", u);
        var alis = App.Kaydet("alis", new Kayit { ["tedarikci_id"] = Id("cari", "tur", "tedarikci"), ["fatura_tarihi"] = tarih ?? Gun(-1) },
            kalemler: [new Kayit { ["urun_id"] = urun, ["lot_no"] = "T1", ["miktar"] = miktar, ["birim_fiyat"] = 600, ["kdv_orani"] = 20 }]);
        return (urun, alis, App.Kalemler("alis", alis)[0].Tam("lot_id"));
    }

    /// <summary>A sale through the registered hooks; lines are (product, quantity) at 1000 + 20% VAT.</summary>
    protected long Satis(long cari, string odeme, params (long Urun, decimal Miktar)[] satirlar) => App.Kaydet("satis",
        new Kayit { ["cari_id"] = cari, ["odeme_tipi"] = odeme, ["tur"] = "satis", ["aylik_vade_orani"] = 0 },
        kalemler: satirlar.Select(s => new Kayit { ["urun_id"] = s.Urun, ["miktar"] = s.Miktar, ["birim_fiyat"] = 1000, ["kdv_orani"] = 20 }).ToList());

    protected long Id(string tablo, string kolon, string deger) => App.Db.DegerTam($"SELECT `id` FROM `{tablo}` WHERE `{kolon}` LIKE ? ORDER BY `id` LIMIT 1", deger);
}
