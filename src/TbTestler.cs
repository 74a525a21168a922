/*
 * Registers automated tests that drive the application through app.Kaydet and check results with
 * app.Dogrula. The helpers build fixtures: Hazirla saves a product and books a purchase whose
 * lines create lots, Cari saves a test customer, and Kalem builds sale lines. HataBekle turns an
 * expected Hata into its message so tests can check the wording. The tests cover prescription
 * balance, harvest-term pricing, FEFO lot choice with QR codes, FIFO collection with cancellation,
 * and risk limit with late-payment accrual. Hazirla needs an existing supplier cari in the
 * database.
 */
using System.Globalization;
using CY.Veri;

namespace TarlaBayi;

/// <summary>Otomatik testler.</summary>
public static partial class TbTestler
{
    /// <summary>
    /// Invariant culture keeps the random numbers put into names and the decimals put into messages
    /// free of the machine's culture settings.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Shared save option passed as sessiz to every Kaydet call in these tests.
    /// </summary>
    static readonly KaydetSecenek Sessiz = KaydetSecenek.SessizSecenek;

    static string Bugun => Tr.Bugun();

    /// <summary>
    /// Date shifted from today by fark days: Gun(-1) is yesterday and Gun(200) is 200 days ahead.
    /// The FEFO test parses this string as yyyy-MM-dd.
    /// </summary>
    static string Gun(int fark) => Tr.TarihEkle(Tr.Bugun(), fark, "day");

    /// <summary>Ürün + lotlar kurar ve bunlarla bir alış kaydeder.</summary>
    static (long UrunId, Dictionary<string, long> Lotlar, long AlisId) Hazirla(Uygulama app, Kayit urun,
        params (string LotNo, decimal Miktar, string? Skt)[] lotlar)
    {
        // The caller's record is copied, so the defaults added below do not change it.
        var veri = urun.Kopya();
        foreach (var (alan, varsayilan) in new (string Alan, object Deger)[]
        {
            ("ambalaj_miktar", 1), ("birim", "lt"), ("pesin_satis_fiyati", 1000),
            ("kdv_orani", 20), ("aktif", 1)
        })
        {
            // Only missing fields get a default, so caller values such as birim "kg" or
            // ambalaj_miktar 50 win over "lt" and 1.
            if (!veri.ContainsKey(alan))
                veri[alan] = varsayilan;
        }
        var uid = app.Kaydet("urun", veri, sessiz: Sessiz);
        // The purchase is booked against the lowest-id cari of type tedarikci.
        var tid = app.Db.DegerTam("SELECT `id` FROM `cari` WHERE `tur` = 'tedarikci' ORDER BY `id` LIMIT 1");
        // One purchase line per lot tuple, at a fixed unit price of 600 with no discount and 20%
        // VAT. Skt may be null for lots without an expiry date.
        var kalemler = lotlar.Select(l => new Kayit
        {
            ["urun_id"] = uid, ["lot_no"] = l.LotNo, ["skt"] = l.Skt, ["miktar"] = l.Miktar,
            ["birim_fiyat"] = 600, ["iskonto_yuzde"] = 0, ["kdv_orani"] = 20
        }).ToList();
        // The purchase is dated yesterday into depo "merkez". The lot rows read back below are
        // linked to it through alis_id.
        var alis = app.Kaydet("alis", new Kayit
        {
            ["tedarikci_id"] = tid, ["fatura_tarihi"] = Gun(-1), ["depo"] = "merkez"
        }, kalemler: kalemler, sessiz: Sessiz);
        // Maps each lot_no to its lot id. ToDictionary throws on a repeated key, so each lot tuple
        // needs its own LotNo.
        Dictionary<string, long> harita = app.Db.Satirlar("SELECT `id`, `lot_no` FROM `lot` WHERE `alis_id` = ?", alis)
            .ToDictionary(l => l.Metin("lot_no"), l => l.Id);
        return (uid, harita, alis);
    }

    /// <summary>Test carisi (risk limiti vb. alanlar ek ile değiştirilebilir).</summary>
    static long Cari(Uygulama app, Kayit? ek = null)
    {
        // Starts from a copy of ek, or from an empty record when ek is null.
        var h = ek?.Kopya() ?? new Kayit();
        // aylik_vade_orani 3 and aylik_gecikme_orani 4 are the rates the harvest-term and late-fee
        // tests compute with. The random unvan suffix (100–999) varies the names between test
        // customers.
        foreach (var (alan, varsayilan) in new (string Alan, object Deger)[]
        {
            ("tur", "ciftci"), ("unvan", "Test Çiftçi " + Demo.MtRand(100, 999).ToString(Inv)),
            ("tckn_vkn", Demo.Tckn()), ("telefon", "05321112233"), ("cks_kayitli", 1),
            ("aktif", 1), ("aylik_vade_orani", 3), ("aylik_gecikme_orani", 4)
        })
        {
            if (!h.ContainsKey(alan))
                h[alan] = varsayilan;
        }
        return app.Kaydet("cari", h, sessiz: Sessiz);
    }

    /// <summary>
    /// Runs fn and returns the message of a thrown Hata. If nothing is thrown, it records a failed
    /// check with mesaj and returns "". Other exception types are not caught and pass up to the
    /// caller, so a caller that tests the result with Contains also fails on "".
    /// </summary>
    static string HataBekle(Uygulama app, Action fn, string mesaj)
    {
        try
        {
            fn();
        }
        catch (Hata ex)
        {
            return ex.Message;
        }
        app.Dogrula(false, mesaj);
        return "";
    }

    /// <summary>
    /// Builds one sale line with a default price of 1000 and 20% VAT. The discount, QR code and lot
    /// keys are added only when a value is given, so an omitted argument leaves the key out instead
    /// of storing null.
    /// </summary>
    static Kayit Kalem(long urun, decimal miktar, decimal fiyat = 1000, decimal? iskonto = null,
        string? karekod = null, long? lot = null)
    {
        var k = new Kayit { ["urun_id"] = urun, ["miktar"] = miktar, ["birim_fiyat"] = fiyat, ["kdv_orani"] = 20 };
        if (iskonto is not null)
            k["iskonto_yuzde"] = iskonto;
        if (karekod is not null)
            k["karekodlar"] = karekod;
        if (lot is not null)
            k["lot_id"] = lot;
        return k;
    }

    public static void Kaydet(Davranis d)
    {
        // The receipt allows 2 units. One unit is sold, selling 2 against the remaining 1 must
        // fail, and the last unit then completes the receipt.
        d.Test("Reçete bakiyesi: kısmi alım düşer, reçetesiz ve fazla satış engellenir", app =>
        {
            var (uid, lotlar, _) = Hazirla(app, new Kayit
            {
                ["ad"] = "Test Abamectin 18 EC", ["tur"] = "bku", ["etken_madde"] = "Abamectin 18 g/l",
                ["karekod_takibi"] = 0
            }, ("TR1", 10m, Gun(200)));
            // Checked before any sale, so a later failure points at the sales rules rather than at
            // the product setup.
            app.Dogrula(Tb.Receteli(app, app.Bul("urun", uid)!), "Abamectin içeren ürün reçeteli sayılmalı (ayardaki etken listesi).");
            var cid = Cari(app);
            var pid = app.Kaydet("parsel", new Kayit { ["cari_id"] = cid, ["parsel_adi"] = "Test bahçe", ["alan_dekar"] = 100, ["ekili_urun"] = "narenciye" }, sessiz: Sessiz);
            var rid = app.Kaydet("recete", new Kayit
            {
                ["recete_no"] = "BRC-TEST-" + Demo.MtRand(1000, 9999).ToString(Inv), ["tarih"] = Bugun, ["gecerlilik_bitis"] = Gun(10), ["cari_id"] = cid, ["parsel_id"] = pid
            }, kalemler: new[] { new Kayit { ["urun_id"] = uid, ["recete_miktar"] = 2 } }, sessiz: Sessiz);
            // Shares cid and pid with the enclosing test. recete_id is set only when given, so
            // Satis() alone is the sale without a prescription.
            Kayit Satis(long? recete = null)
            {
                var h = new Kayit { ["cari_id"] = cid, ["parsel_id"] = pid, ["odeme_tipi"] = "nakit", ["tur"] = "satis" };
                if (recete is not null)
                    h["recete_id"] = recete;
                return h;
            }
            // The final lot check expects 8, which counts only the two successful 1-unit sales.
            // This rejected sale and the over-limit one are therefore expected not to touch stock.
            HataBekle(app, () => app.Kaydet("satis", Satis(), kalemler: new[] { Kalem(uid, 1m) }, sessiz: Sessiz), "Reçetesiz satış engellenmeliydi.");
            app.Kaydet("satis", Satis(rid), kalemler: new[] { Kalem(uid, 1m) }, sessiz: Sessiz);
            // First receipt line: 2 prescribed − 1 sold = 1, compared within 0.001.
            var kalem = app.Kalemler("recete", rid)[0];
            app.Dogrula(Math.Abs(kalem.Ondalik("kalan_miktar") - 1m) < 0.001m, "Reçete kalanı 1 olmalı, bulunan: " + kalem.Metin("kalan_miktar"));
            app.Dogrula(app.Bul("recete", rid)!.Metin("durum") == "kismi", "Reçete durumu kısmi olmalı.");
            // Son 1 lt'den fazla satış engellenmeli.
            var hata = HataBekle(app, () => app.Kaydet("satis", Satis(rid), kalemler: new[] { Kalem(uid, 2m) }, sessiz: Sessiz), "Reçete miktarını aşan satış engellenmeliydi.");
            // Ordinal Contains matches the exact Turkish phrase in the error text.
            app.Dogrula(hata.Contains("bakiyesi yetersiz", StringComparison.Ordinal), "Hata mesajı reçete bakiyesini anlatmalı: " + hata);
            // Son 1 lt bitince reçete tamamlanır.
            app.Kaydet("satis", Satis(rid), kalemler: new[] { Kalem(uid, 1m) }, sessiz: Sessiz);
            app.Dogrula(app.Bul("recete", rid)!.Metin("durum") == "tamamlandi", "İkinci kısmi alımdan sonra reçete tamamlanmalı.");
            // FEFO: 2 lt satış lotun kalanını düşürür; 10 - 2 = 8 kalmalı.
            app.Dogrula(Math.Abs(Tb.LotKalanHesapla(app, lotlar["TR1"]) - 8) < 0.001m && Math.Abs(app.Bul("lot", lotlar["TR1"])!.Ondalik("kalan_miktar") - 8) < 0.001m, "Lot kalanı 8 olmalı.");
        });

        // Pure date checks come first, then one harvest-term sale and one cash sale for the same
        // customer.
        d.Test("Hasat vadesi önerisi ve vadeli fiyat (basit vade farkı) cariye yazılır", app =>
        {
            // A March sale with harvest month 10 falls due on the last day of October of the same
            // year.
            app.Dogrula(Tb.HasatVadesi("2026-03-10", 10) == "2026-10-31", "Mart satışında Ekim hasadı vadesi 31.10.2026 olmalı.");
            // 15 October is under 30 days before 31 October, so the due date moves a year ahead to
            // the same day of the next year.
            app.Dogrula(Tb.HasatVadesi("2026-10-15", 10) == "2027-10-15", "Hasada 30 günden az kalan satışta vade bir sonraki hasada (en fazla 12 ay) atılmalı.");
            // November is past June, so the due date is 30 June of the next year.
            app.Dogrula(Tb.HasatVadesi("2026-11-05", 6) == "2027-06-30", "Kasım satışında Haziran hasadı vadesi 30.06.2027 olmalı.");
            var (uid, _, _) = Hazirla(app, new Kayit
            {
                ["ad"] = "Test Kompoze", ["tur"] = "gubre", ["karekod_takibi"] = 0, ["birim"] = "kg", ["ambalaj_miktar"] = 50
            }, ("TV1", 20m, null));
            // hasat_ayi 10 matches the month passed to HasatVadesi when the expected due date is
            // computed below.
            var cid = Cari(app, new Kayit { ["hasat_ayi"] = 10 });
            // The balance is taken before the sale, so the later check measures only this sale's
            // debt.
            var once = Tb.CariBakiye(app, cid);
            var sid = app.Kaydet("satis", new Kayit
            {
                ["cari_id"] = cid, ["odeme_tipi"] = "hasat_vadeli", ["tur"] = "satis"
            }, kalemler: new[] { Kalem(uid, 2m, 1000) }, sessiz: Sessiz);
            var satis = app.Bul("satis", sid)!;
            var vade = Tb.HasatVadesi(Bugun, 10);
            // Months to the due date, rounded up: 45 days gives ceil(1.5) = 2.
            var ay = (int)Math.Ceiling((decimal)Tr.GunFarki(Bugun, vade) / 30);
            // Cari's default rate of 3% per month times ay, so ay 2 gives 0.06. The expected total
            // is then 2000 + 120 + 400 VAT + 24 VAT on the term fee = 2544.
            var oran = 3 * ay / 100m;
            // Fiyat yazılı: 2.000 ₺ + KDV; vade farkı üzerinden yine KDV.
            var beklenen = Tb.Yuvarla(2000 + Tb.Yuvarla(2000 * oran, 2) + 2000 * 20 / 100m
                + Tb.Yuvarla(2000 * 20 / 100m * oran, 2), 2);
            // Tb.Gun normalises the stored date so it can be compared with the yyyy-MM-dd string.
            app.Dogrula(Tb.Gun(satis["vade_tarihi"]) == vade, "Vade " + vade + " olmalı, bulunan: " + satis.Metin("vade_tarihi"));
            app.Dogrula(satis.Tam("vade_ay") == ay, "Vade ayı " + ay + " olmalı, bulunan: " + satis.Metin("vade_ay"));
            app.Dogrula(Math.Abs(satis.Ondalik("genel_toplam") - beklenen) < 0.01m, "Genel toplam " + beklenen.ToString(Inv) + " olmalı, bulunan: " + satis.Metin("genel_toplam"));
            app.Dogrula(Math.Abs(Tb.CariBakiye(app, cid) - once - beklenen) < 0.01m, "Vadeli satış cariye borç yazılmalı.");
            // Nothing was collected on the harvest-term sale, so the open amount equals the whole
            // total.
            app.Dogrula(Math.Abs(satis.Ondalik("kalan") - beklenen) < 0.01m, "Ödenmemiş vadeli satışın kalanı genel toplam olmalı.");
            // Peşin satış: aylık oran verilse de vade farkı yok; otomatik tahsilatla kapanır.
            var sid2 = app.Kaydet("satis", new Kayit
            {
                ["cari_id"] = cid, ["odeme_tipi"] = "nakit", ["tur"] = "satis", ["aylik_vade_orani"] = 5
            }, kalemler: new[] { Kalem(uid, 1m, 1000) }, sessiz: Sessiz);
            var s2 = app.Bul("satis", sid2)!;
            // 1 × 1000 + 20% VAT = 1200. The 5% rate on the header must not apply to a nakit sale,
            // and the automatic collection must leave kalan at 0.
            app.Dogrula(Math.Abs(s2.Ondalik("genel_toplam") - 1200m) < 0.01m && Math.Abs(s2.Ondalik("kalan")) < 0.01m, "Peşin satışta vade farkı olmamalı ve otomatik tahsilatla kapanmalı.");
        });

        d.Test("FEFO en erken SKT'li lotu seçer; SKT'si geçmiş lot ve satılmış karekod satılamaz", app =>
        {
            // ERK1 expires in 40 days and GEC1 in 300. ERK1 is listed second, so choosing it has
            // to come from the expiry date.
            var (uid, lotlar, alis) = Hazirla(app, new Kayit
            {
                ["ad"] = "Test Karekodlu İlaç", ["tur"] = "bku", ["etken_madde"] = "Tebuconazole",
                ["karekod_takibi"] = 1, ["barkod_gtin"] = "8690000999991"
            }, ("GEC1", 2m, Gun(300)), ("ERK1", 2m, Gun(40)));
            // Mal kabul: her lotun iki karekodu + bir mükerrer.
            var liste = new List<string>();
            // Builds GS1-style strings: (01) the product's GTIN, (21) a serial such as GEC1S1,
            // (17) the lot expiry as yyMMdd, and (10) the lot number. This gives two codes per
            // lot.
            foreach (var (lt, gun) in new[] { ("GEC1", 300), ("ERK1", 40) })
            {
                for (var i = 1; i <= 2; i++)
                    liste.Add("(01)08690000999991(21)" + lt + "S" + i + "(17)" +
                        DateTime.ParseExact(Gun(gun), "yyyy-MM-dd", Inv).ToString("yyMMdd", Inv) + "(10)" + lt);
            }
            // Repeats the first code, so 5 inputs should give 4 added and 1 error.
            liste.Add(liste[0]);
            var sonuc = Tb.KarekodKabul(app, alis, liste);
            app.Dogrula(sonuc.Eklenen == 4 && sonuc.Hatalar.Count == 1, "Mal kabulde 4 karekod kabul edilip mükerrer olan reddedilmeli: eklenen " + sonuc.Eklenen + ", hata " + string.Join(" | ", sonuc.Hatalar));
            app.Dogrula(app.Bul("alis", alis)!.Tam("okutulan_karekod") == 4, "Alışta okutulan karekod 4 olmalı.");
            // FEFO: önce en erken SKT'li lot (ERK1 = 40 gün) seçilir.
            var (fefo, hatalar) = Tb.HizliKalemler(app, Array.Empty<string>(), new[] { new Kayit { ["urun_id"] = uid, ["miktar"] = 1 } }, Bugun, true);
            app.Dogrula(hatalar.Count == 0 && fefo.Count > 0 && fefo[0].Tam("lot_id") == lotlar["ERK1"], "FEFO en erken SKT'li ERK1 lotunu seçmeli.");
            // Kayıt: karekod satılınca "satıldı" olur; tekrar satılamaz.
            var cid = Cari(app);
            var sid = app.Kaydet("satis", new Kayit { ["cari_id"] = cid, ["odeme_tipi"] = "nakit", ["tur"] = "satis" }, kalemler: fefo, sessiz: Sessiz);
            // The QR code that the FEFO lines carry is reused below to try a second sale of the
            // same unit.
            var kod = fefo[0].Metin("karekodlar").Trim();
            var tek = Tb.KarekodBul(app, kod);
            app.Dogrula(tek is not null && tek.Metin("durum") == "satildi" && tek.Tam("satis_id") == sid, "Satılan karekod \"satıldı\" olmalı.");
            // Karekodlu BKÜ satışı BKÜTS bildirim kuyruğuna düşer.
            var bkuts = app.Db.DegerTam("SELECT COUNT(*) FROM `bildirim` WHERE `sistem` = 'BKUTS' AND `islem` = 'satis' AND `kaynak_tur` = 'satis' AND `kaynak_id` = ?", sid);
            app.Dogrula(bkuts == 1, "Karekodlu BKÜ satışında BKÜTS satış bildirimi kuyruğa düşmeli.");
            HataBekle(app, () => app.Kaydet("satis", new Kayit { ["cari_id"] = cid, ["odeme_tipi"] = "nakit", ["tur"] = "satis" }, kalemler: new[] { Kalem(uid, 1m, 1000, karekod: kod) }, sessiz: Sessiz), "Satılmış karekod tekrar satılamamalı.");
            // SKT'si geçmiş lot: satılamaz, FEFO'da da seçilmez.
            var u2 = app.Kaydet("urun", new Kayit { ["ad"] = "Test Eski Fungisit", ["tur"] = "bku", ["karekod_takibi"] = 0, ["ambalaj_miktar"] = 1, ["birim"] = "lt", ["pesin_satis_fiyati"] = 500, ["aktif"] = 1 }, sessiz: Sessiz);
            var eski = app.Kaydet("lot", new Kayit { ["urun_id"] = u2, ["lot_no"] = "ESK1", ["skt"] = Gun(-1), ["giris_miktar"] = 5 }, sessiz: Sessiz);
            var hataSkt = HataBekle(app, () => app.Kaydet("satis", new Kayit { ["cari_id"] = cid, ["odeme_tipi"] = "nakit", ["tur"] = "satis" }, kalemler: new[] { Kalem(u2, 1, 500, lot: eski) }, sessiz: Sessiz), "SKT'si geçmiş lottan satış engellenmeliydi.");
            app.Dogrula(hataSkt.Contains("son kullanma", StringComparison.Ordinal), "Hata SKT'yi anlatmalı: " + hataSkt);
            // No lot of this product can be sold, so FEFO distribution of 1 unit is expected to
            // return null.
            app.Dogrula(Tb.FefoDagit(app, u2, 1m, Bugun) is null, "SKT'si geçmiş lot FEFO'da satılabilir sayılmamalı.");
        });

        // Two harvest-term sales with no term fee, then two collections of 1000, then cancellation
        // of the first sale.
        d.Test("Tahsilat en eski vadeli borcu kapatır (FIFO); iptal stoğu ve cariyi geri alır", app =>
        {
            var (uid, lotlar, _) = Hazirla(app, new Kayit
            {
                ["ad"] = "Test DAP", ["tur"] = "gubre", ["karekod_takibi"] = 0, ["birim"] = "kg", ["ambalaj_miktar"] = 50
            }, ("TF1", 10m, null));
            var cid = Cari(app);
            // İki vadeli satış: biri 60, diğeri 30 gün vadeli.
            var s1 = app.Kaydet("satis", new Kayit
            {
                ["cari_id"] = cid, ["odeme_tipi"] = "hasat_vadeli", ["vade_tarihi"] = Gun(60),
                ["aylik_vade_orani"] = 0, ["tur"] = "satis"
            }, kalemler: new[] { Kalem(uid, 2m, 1000) }, sessiz: Sessiz);
            // aylik_vade_orani 0 keeps the totals at 2400 for s1 and 1200 for s2, so the payment
            // arithmetic stays round.
            var s2 = app.Kaydet("satis", new Kayit
            {
                ["cari_id"] = cid, ["odeme_tipi"] = "hasat_vadeli", ["vade_tarihi"] = Gun(30),
                ["aylik_vade_orani"] = 0, ["tur"] = "satis"
            }, kalemler: new[] { Kalem(uid, 1m, 1000) }, sessiz: Sessiz);
            // s1 was saved first, but s2 falls due sooner (30 days against 60), so this 1000
            // should go to s2.
            app.Kaydet("cari_hareket", new Kayit { ["cari_id"] = cid, ["tur"] = "tahsilat", ["tip"] = "nakit", ["tutar"] = 1000 }, sessiz: Sessiz);
            var k2 = app.Bul("satis", s2)!;
            var k1 = app.Bul("satis", s1)!;
            // FIFO: tahsilat önce vadesi erken olan s2'ye yazılır.
            app.Dogrula(Math.Abs(k2.Ondalik("odenen") - 1000) < 0.01m && Math.Abs(k1.Ondalik("odenen")) < 0.01m,
                "İlk tahsilat önce vadesi en erken satışa gitmeli.");
            // 200 of this 1000 closes s2 (1200 − 1000), and the remaining 800 goes to s1.
            app.Kaydet("cari_hareket", new Kayit { ["cari_id"] = cid, ["tur"] = "tahsilat", ["tip"] = "havale", ["tutar"] = 1000 }, sessiz: Sessiz);
            k2 = app.Bul("satis", s2)!;
            k1 = app.Bul("satis", s1)!;
            app.Dogrula(Math.Abs(k2.Ondalik("kalan")) < 0.01m && Math.Abs(k1.Ondalik("odenen") - 800) < 0.01m, "İkinci tahsilat ilk satışı kapatıp kalanı sonrakine aktarmalı (ilk: " + k2.Metin("kalan") + ", ikinci ödenen: " + k1.Metin("odenen") + ").");
            // 2400 + 1200 of sales − 2000 collected = 1600.
            app.Dogrula(Math.Abs(Tb.CariBakiye(app, cid) - 1600) < 0.01m, "Bakiye 1.600 olmalı, bulunan: " + Tb.CariBakiye(app, cid).ToString(Inv));
            // 10 units in − 2 − 1 sold = 7.
            app.Dogrula(Math.Abs(app.Bul("lot", lotlar["TF1"])!.Ondalik("kalan_miktar") - 7) < 0.001m, "Satışlardan sonra lot kalanı 7 olmalı.");
            // İptal: stok ve cari geri alınır; ödenen tutar avansa döner (bakiye -800).
            app.Kaydet("satis", new Kayit { ["iptal"] = 1, ["iptal_nedeni"] = "Test iptali" }, s1, sessiz: Sessiz);
            // Passing s1 as the record id updates that sale. Its 2 units return, giving 7 + 2 = 9.
            app.Dogrula(Math.Abs(app.Bul("lot", lotlar["TF1"])!.Ondalik("kalan_miktar") - 9) < 0.001m, "İptal edilen satışın miktarı lota geri dönmeli.");
            // The balance of 1600 minus the cancelled 2400 leaves −800, the part of the payments
            // that had been applied to s1.
            app.Dogrula(Math.Abs(Tb.CariBakiye(app, cid) - (-800)) < 0.01m, "İptal sonrası bakiye -800 (avans) olmalı, bulunan: " + Tb.CariBakiye(app, cid).ToString(Inv));
        });

        d.Test("Risk limiti satış personelini durdurur; gecikme vade farkı aynı dönem iki kez tahakkuk edilmez", app =>
        {
            var (uid, _, _) = Hazirla(app, new Kayit
            {
                ["ad"] = "Test Üre", ["tur"] = "gubre", ["karekod_takibi"] = 0, ["birim"] = "kg", ["ambalaj_miktar"] = 50
            }, ("TK1", 10m, null));
            // With risk_limiti 1000, a 2 × 1000 harvest-term sale (2400 with VAT) is over the
            // limit.
            var cid = Cari(app, new Kayit { ["risk_limiti"] = 1000, ["hasat_ayi"] = 6 });
            // The current user is kept so the finally block can sign them back in even when a
            // check throws.
            var yonetici = app.Kimlik.Kullanici;
            Kayit Satis() => new() { ["cari_id"] = cid, ["odeme_tipi"] = "hasat_vadeli", ["tur"] = "satis" };
            try
            {
                // A copy of the current user with rol "satis", or a record holding only that role
                // when no user is signed in.
                var kul = yonetici?.Kopya() ?? new Kayit();
                kul["rol"] = "satis";
                app.Kimlik.OturumAc(kul);
                // Risk: limitin üzerindeki vadeli satış satış personelinde durur.
                var riskHata = HataBekle(app, () => app.Kaydet("satis", Satis(), kalemler: new[] { Kalem(uid, 2m, 1000) }, sessiz: Sessiz), "Risk limitini aşan vadeli satış satış personelinde durmalıydı.");
                app.Dogrula(riskHata.Contains("risk limitini", StringComparison.Ordinal), "Hata risk limitini anlatmalı: " + riskHata);
                // İskonto: sınır üstü iskonto satış personelinde durur.
                HataBekle(app, () => app.Kaydet("satis", new Kayit { ["cari_id"] = cid, ["odeme_tipi"] = "nakit", ["tur"] = "satis" }, kalemler: new[] { Kalem(uid, 1m, 1000, iskonto: 15) }, sessiz: Sessiz), "Satış personelinin sınır üstü iskontosu engellenmeliydi.");
            }
            finally
            {
                // If no user was signed in before, the session is closed again.
                app.Kimlik.OturumAc(yonetici);
            }
            // Yönetici aynı satışı girebilir; kayıt risk onayı işaretini taşır.
            var rSat = app.Kaydet("satis", Satis(), kalemler: new[] { Kalem(uid, 2m, 1000) }, sessiz: Sessiz);
            // The same over-limit sale is accepted for the restored user and is stored with
            // risk_onay 1.
            app.Dogrula(app.Bul("satis", rSat)!.Tam("risk_onay") == 1, "Yönetici kaydında risk onayı işaretlenmeli.");
            // Gecikme vade farkı: 1.000 × %4 × (60 gün/30) = 80 ₺; aynı gün için tekrar tahakkuk yok.
            var c2 = Cari(app);
            // A carried-over debt of 1000 booked 90 days ago and due 60 days ago. c2 has the
            // default late rate of 4%.
            app.Kaydet("cari_hareket", new Kayit { ["cari_id"] = c2, ["tarih"] = Gun(-90), ["tur"] = "devir_borc", ["tutar"] = 1000, ["vade_tarihi"] = Gun(-60) }, sessiz: Sessiz);
            // A preview of the late fee for today; nothing is saved by this call.
            var onizle = Tb.GecikmeHesapla(app, app.Bul("cari", c2)!, Bugun);
            app.Dogrula(Math.Abs(onizle.Tutar - 80) < 0.01m, "Gecikme vade farkı 1.000 × %4 × 60/30 = 80 olmalı, bulunan: " + onizle.Tutar.ToString(Inv));
            // gecikme_bit set to today marks the end of the accrued period, which the next two
            // checks rely on.
            var hId = app.Kaydet("cari_hareket", new Kayit { ["cari_id"] = c2, ["tur"] = "vade_farki", ["tutar"] = onizle.Tutar, ["kdv_orani"] = 20, ["gecikme_bit"] = Bugun }, sessiz: Sessiz);
            // 80 + 20% VAT = 96 debit.
            app.Dogrula(Math.Abs(app.Bul("cari_hareket", hId)!.Ondalik("borc") - 96) < 0.01m, "Dekont KDV dahil 96 borç yazmalı.");
            app.Dogrula(Math.Abs(Tb.GecikmeHesapla(app, app.Bul("cari", c2)!, Bugun).Tutar) < 0.01m, "Tahakkuk sonrası aynı gün için yeni gecikme hesaplanmamalı.");
            // The same period accrued a second time must be refused.
            HataBekle(app, () => app.Kaydet("cari_hareket", new Kayit { ["cari_id"] = c2, ["tur"] = "vade_farki", ["tutar"] = 80, ["gecikme_bit"] = Bugun }, sessiz: Sessiz), "Aynı dönem ikinci kez tahakkuk edilememeli.");
        });

        // Uses EkranTesti as the body of the screen test.
        d.Test("Ekranlar: mal kabul, hızlı satışta tek okutma dört kayıt, bildirim aktarımı ve toplu gecikme tahakkuku", EkranTesti);
    }
}
