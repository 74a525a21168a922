/*
 * Static helpers that keep lot stock and notification records consistent. LotKalanHesapla derives
 * a lot's remainder from its entry quantity, its sales, its stock movements and the transfers into
 * it, and LotYenile writes that remainder back with a status, refusing negative stock. The FEFO
 * helpers rank lots by nearest expiry date, with undated lots last, and either pick one lot or
 * split a quantity across several. LotSilOnce, LotOnce and BildirimOnce take a record (and for the
 * last two its previous version), throw Hata to reject it, and otherwise adjust it or related
 * rows. BildirimYaz reuses, updates or opens one notification per system, operation and source;
 * KaynakBildirimDurumu rolls those notifications up onto the source row, and BildirimCsv expands
 * them into export rows.
 */
using System.Collections.Frozen;
using System.Globalization;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace TarlaBayi;

public static partial class Tb
{
    /// <summary>
    /// Save options passed to every app.Kaydet call in BildirimYaz, so notifications written from
    /// there are saved the same way.
    /// </summary>
    private static readonly KaydetSecenek SistemYazimi = new() { Sessiz = true, Denetim = false };
    internal static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Payment codes are split into immediate and deferred groups, and every code in Pesin and
    /// Vadeli is also a key of Odeme.
    /// </summary>
    public static readonly string[] Pesin = ["nakit", "kredi_karti", "tarim_karti", "havale"];
    public static readonly string[] Vadeli = ["hasat_vadeli", "senet"];
    public static readonly Dictionary<string, string> Odeme = new()
    {
        ["nakit"] = "Nakit", ["kredi_karti"] = "Kredi kartı", ["tarim_karti"] = "Tarım kartı",
        ["havale"] = "Havale / EFT", ["hasat_vadeli"] = "Hasat vadeli (veresiye)", ["senet"] = "Senetli vadeli"
    };
    public static readonly Dictionary<string, string> Bitki = new()
    {
        ["bugday"] = "Buğday", ["arpa"] = "Arpa", ["misir"] = "Mısır", ["pamuk"] = "Pamuk", ["aycicegi"] = "Ayçiçeği",
        ["soya"] = "Soya", ["seker_pancari"] = "Şeker pancarı", ["narenciye"] = "Narenciye", ["uzum"] = "Üzüm", ["zeytin"] = "Zeytin",
        ["findik"] = "Fındık", ["domates"] = "Domates", ["biber"] = "Biber", ["hiyar"] = "Hıyar", ["karpuz"] = "Karpuz", ["meyve"] = "Diğer meyve", ["diger"] = "Diğer"
    };
    /// <summary>
    /// Keys are calendar month numbers 1 to 12.
    /// </summary>
    public static readonly Dictionary<int, string> Aylar = new()
    {
        [1] = "Ocak", [2] = "Şubat", [3] = "Mart", [4] = "Nisan", [5] = "Mayıs", [6] = "Haziran",
        [7] = "Temmuz", [8] = "Ağustos", [9] = "Eylül", [10] = "Ekim", [11] = "Kasım", [12] = "Aralık"
    };

    // ================================================================== Depo ve bildirim odakları (GTS + BKÜTS beyanları)

    public static readonly Dictionary<string, string> Depo = new()
    {
        ["merkez"] = "Merkez depo", ["sube"] = "Şube deposu", ["dis_depo"] = "Dış depo"
    };

    /// <summary>
    /// Keys are the codes stored in bildirim.sistem. BildirimCsv shows the raw code when a key is
    /// missing, and KaynakKarekodlar filters by product only for BKUTS and GTS.
    /// </summary>
    public static readonly Dictionary<string, string> Sistem = new()
    {
        ["BKUTS"] = "BKÜTS", ["GTS"] = "GTS (gübre)", ["B_RECETE"] = "B-Reçete", ["TOBIS"] = "TOBİS (tohum)", ["GUBRE_ICMAL"] = "Gübre icmali"
    };

    /// <summary>
    /// Keys are the codes stored in bildirim.islem. BildirimGitti ignores satis_iptal, so a sale
    /// cancellation notice never counts as sent.
    /// </summary>
    public static readonly Dictionary<string, string> Islem = new()
    {
        ["mal_alim"] = "Mal alım", ["satis"] = "Satış", ["satis_iptal"] = "Satış iptali", ["iade"] = "İade",
        ["fire_deaktivasyon"] = "Fire / deaktivasyon", ["transfer"] = "Depolar arası transfer", ["recete_karsilama"] = "Reçete karşılama",
        ["aylik_icmal"] = "Aylık icmal", ["beyan"] = "Beyan"
    };

    /// <summary>Karekod durumu.</summary>
    public static readonly Dictionary<string, string> KarekodDurum = new()
    {
        ["stokta"] = "Stokta", ["satildi"] = "Satıldı", ["iade_alindi"] = "İade alındı (satılabilir)",
        ["fire"] = "Fire / deaktive", ["tedarikciye_iade"] = "Tedarikçiye iade"
    };

    /// <summary>Stok çıkış türleri.</summary>
    public static readonly string[] CikisTurleri = ["fire_deaktivasyon", "imha", "tedarikciye_iade", "depo_transfer"];

    /// <summary>Gübre tipi.</summary>
    public static readonly Dictionary<string, string> GubreTipi = new()
    {
        ["azotlu"] = "Azotlu", ["fosforlu"] = "Fosforlu", ["potasli"] = "Potaslı", ["kompoze"] = "Kompoze",
        ["organik"] = "Organik", ["sivi"] = "Sıvı", ["mikro_element"] = "Mikro element"
    };

    /// <summary>Ürün türleri.</summary>
    public static readonly Dictionary<string, string> UrunTur = new()
    {
        ["bku"] = "Bitki koruma ürünü", ["gubre"] = "Gübre", ["tohum"] = "Tohum",
        ["yaprak_gubresi"] = "Yaprak gübresi / biyostimülan", ["diger"] = "Ekipman / diğer"
    };

    private static readonly Dictionary<string, string> DozBirimMetni = new()
    {
        ["ml_da"] = "ml/da", ["g_da"] = "g/da", ["kg_da"] = "kg/da", ["ml_100lt"] = "ml/100 lt", ["g_100lt"] = "g/100 lt"
    };

    /// <summary>
    /// These are the only kaynak_tur values KaynakBildirimDurumu acts on. That check matters
    /// because the value is used as a table name in its SQL.
    /// </summary>
    private static readonly string[] KaynakTablolari = ["satis", "alis", "stok_hareket"];
    /// <summary>
    /// There are fourteen columns, and every row built by BildirimCsv has fourteen values: six
    /// shared notification fields plus eight per-code fields.
    /// </summary>
    public static readonly string[] BildirimCsvBasliklari =
        ["Bildirim no", "Sistem", "İşlem", "Oluşma", "Karşı taraf", "TCKN / VKN", "Karekod", "GTIN", "Seri no", "Lot", "SKT", "Ürün", "Ruhsat no", "Miktar (ambalaj)"];

    // ================================================================== Lot

    /// <summary>Giriş miktarından satılanlar ile sayım ve depo hareketi düşülerek kalan; üç ondalığa yuvarlanır.</summary>
    public static decimal LotKalanHesapla(Uygulama app, long lotId)
    {
        var db = app.Db;
        // Worked example: entry 100, sales 30, a return of 5, a sayim_farki of 2, a fire of 3 and
        // a transfer in of 10. Sales give satilan 25, movements give fark -2+3 = 1, and the result
        // is 100 - 25 - 1 + 10 = 84. A depo_transfer row whose lot_id is this lot counts in fark
        // and lowers stock, while one whose hedef_lot_id is this lot raises it.
        var giris = db.DegerOndalik("SELECT `giris_miktar` FROM `lot` WHERE `id` = ?", lotId);
        // Aynı satışın hem normal kalemi hem iade kalemi olabilir: iptal edilmiş satışlar hesaba
        // girmez, iptal edilince lot stoğu geri gelir.
        var satilan = db.DegerOndalik(@"
            SELECT COALESCE(SUM(CASE WHEN s.`tur` = 'iade' THEN -k.`miktar` ELSE k.`miktar` END), 0)
            FROM `satis_kalem` k JOIN `satis` s ON s.`id` = k.`satis_id`
            WHERE k.`lot_id` = ? AND COALESCE(s.`iptal`, 0) = 0", lotId);
        // Sayım farkı: fazlaysa artar, eksikse azalır (tur 'sayim_farki').
        var fark = db.DegerOndalik(
            "SELECT COALESCE(SUM(CASE WHEN `tur` = 'sayim_farki' THEN -`miktar` ELSE `miktar` END), 0) FROM `stok_hareket` WHERE `lot_id` = ?", lotId);
        // Depo transferiyle bu lota gelen miktar eklenir.
        var depoTransfer = db.DegerOndalik(
            "SELECT COALESCE(SUM(`miktar`), 0) FROM `stok_hareket` WHERE `hedef_lot_id` = ? AND `tur` = 'depo_transfer'", lotId);
        // Rounding to three places keeps small decimal drift from tripping the -0.0001 and 0.0001
        // checks in LotYenile and FefoLot.
        return Yuvarla(giris - satilan - fark + depoTransfer, 3);
    }

    public static void LotYenile(Uygulama app, long lotId)
    {
        // An unknown lot id is ignored silently rather than raising an error.
        var lot = app.Db.Satir("SELECT * FROM `lot` WHERE `id` = ?", lotId);
        if (lot is null) return;
        var kalan = LotKalanHesapla(app, lotId);
        // The small tolerance lets rounding noise pass, but a real shortfall aborts the whole
        // operation with Hata before anything is written.
        if (kalan < -0.0001m)
            throw new Hata($"{lot.Metin("lot_no")} lotunda stok yetersiz: bu işlemle kalan {Tr.SayiKisa(kalan, 3)} olur. Negatif stoğa izin verilmez.");
        // Bloke edilmiş lot, kalanından bağımsız olarak blokeli kalır.
        var durum = lot.Bos("bloke") ? (kalan <= 0.0001m ? "tukendi" : "aktif") : "blokeli";
        // The cached kalan_miktar stored here is what SatilabilirLotlar, FefoDagit and the stock
        // totals read, so it must be refreshed after every change that affects LotKalanHesapla.
        app.Db.Guncelle("lot", new Kayit { ["kalan_miktar"] = kalan, ["durum"] = durum }, lotId);
    }

    /// <summary>FEFO satış mantığı: ürünün SKT'si geçmemiş, blokesiz ve kalanı olan lotları, en yakın SKT olanlardan başlayarak.</summary>
    public static List<Kayit> SatilabilirLotlar(Uygulama app, long urunId, string tarih)
        => app.Db.Satirlar(@"SELECT * FROM `lot`
            WHERE `urun_id` = ? AND COALESCE(`bloke`, 0) = 0 AND `kalan_miktar` > 0 AND (`skt` IS NULL OR `skt` >= ?)
            ORDER BY CASE WHEN `skt` IS NULL THEN 1 ELSE 0 END, `skt` ASC, `id` ASC", urunId, Gun(tarih))!;

    /// <summary>Miktarı tek başına karşılayan, SKT'si en yakın blokesiz lot; yoksa null döner.</summary>
    public static long? FefoLot(Uygulama app, long urunId, decimal miktar, string tarih)
    {
        // This query does not filter on the cached kalan_miktar. Each candidate's remainder is
        // recomputed live, and the first lot in expiry order (undated last, ties by id) that
        // covers the whole quantity within 0.0001 is returned.
        foreach (var l in app.Db.Satirlar(@"SELECT `id` FROM `lot`
            WHERE `urun_id` = ? AND COALESCE(`bloke`, 0) = 0 AND (`skt` IS NULL OR `skt` >= ?)
            ORDER BY CASE WHEN `skt` IS NULL THEN 1 ELSE 0 END, `skt` ASC, `id` ASC", urunId, Gun(tarih))!)
        {
            if (LotKalanHesapla(app, l.Id) >= miktar - 0.0001m) return l.Id;
        }
        return null;
    }

    /// <summary>Tek lotla karşılanamayan miktarda en yakın SKT'leri sırayla tüketir; yetersizse null döner.</summary>
    public static List<(long LotId, decimal Miktar)>? FefoDagit(Uygulama app, long urunId, decimal miktar, string tarih)
    {
        // Unlike FefoLot, this uses the cached kalan_miktar from SatilabilirLotlar. Example: a
        // need of 15 against lots holding 10 and 8 gives [(first, 10), (second, 5)].
        decimal kalan = miktar;
        var dagit = new List<(long LotId, decimal Miktar)>();
        foreach (var l in SatilabilirLotlar(app, urunId, tarih))
        {
            var t = Math.Min(l.Ondalik("kalan_miktar"), kalan);
            // With a zero or negative request, every t is zero or less, so the loop skips all lots
            // and the method returns null.
            if (t <= 0) continue;
            dagit.Add((l.Id, t));
            kalan -= t;
            // The list is returned only once the need is met. If all lots together fall short, the
            // partial split is discarded and the method returns null.
            if (kalan <= 0.0001m) return dagit;
        }
        return null;
    }

    // ================================================================== Stok sorguları

    public static decimal UrunStok(Uygulama app, long urunId)
        => app.Db.DegerOndalik("SELECT COALESCE(SUM(`kalan_miktar`), 0) FROM `lot` WHERE `urun_id` = ?", urunId);

    /// <summary>Satılabilir stok: blokesiz ve SKT'si geçmemiş lotların toplamı. SKT geçenler stok sayılır ama satılamaz.</summary>
    public static decimal SatilabilirStok(Uygulama app, long urunId)
        => app.Db.DegerOndalik(@"SELECT COALESCE(SUM(`kalan_miktar`), 0) FROM `lot`
            WHERE `urun_id` = ? AND COALESCE(`bloke`, 0) = 0 AND (`skt` IS NULL OR `skt` >= ?)", urunId, Tr.Bugun());

    // ================================================================== Lot dokunulmazlık

    /// <summary>Üzerinde satış ya da stok hareketi olan lot silinemez; boş lotlara bağlı karekodlar da silinir, açık alış kalemlerinin lot bağı kopar.</summary>
    public static void LotSilOnce(Kayit lot, Uygulama app)
    {
        var db = app.Db;
        var id = lot.Id;
        // Movements count whether the lot is the source (lot_id) or the target (hedef_lot_id).
        if (db.DegerTam("SELECT COUNT(*) FROM `satis_kalem` WHERE `lot_id` = ?", id) > 0
            || db.DegerTam("SELECT COUNT(*) FROM `stok_hareket` WHERE `lot_id` = ? OR `hedef_lot_id` = ?", id, id) > 0)
            throw new Hata($"{lot.Metin("lot_no")} lotunda satış ya da stok hareketi var; silinemez.");
        // Every check runs before any delete, so a refusal leaves the karekod and alis_kalem rows
        // untouched.
        if (db.DegerTam("SELECT COUNT(*) FROM `karekod` WHERE `lot_id` = ? AND `durum` <> 'stokta'", id) > 0)
            throw new Hata($"{lot.Metin("lot_no")} lotunun satılmış ya da fire edilmiş karekodları var; silinemez.");
        // Only karekod rows still in stokta remain at this point, and they go with the lot.
        // Purchase lines keep their rows but lose the link.
        db.Sorgu("DELETE FROM `karekod` WHERE `lot_id` = ?", id);
        db.Sorgu("UPDATE `alis_kalem` SET `lot_id` = NULL WHERE `lot_id` = ?", id);
    }

    // ================================================================== Lot kaydı

    /// <summary>Lotun ürünü değiştirilemez (hareketliyse); yeni lot tam giriş miktarıyla açılır; üretim tarihi SKT'den sonra olamaz.</summary>
    public static Kayit LotOnce(Kayit l, Kayit? eski, Uygulama app)
    {
        // Changing the product is refused only when the old id has sale lines or karekod rows; an
        // unchanged product, or a new lot, skips both counts.
        if (eski is not null && eski.Tam("urun_id") != l.Tam("urun_id")
            && (app.Db.DegerTam("SELECT COUNT(*) FROM `satis_kalem` WHERE `lot_id` = ?", eski.Id) > 0
                || app.Db.DegerTam("SELECT COUNT(*) FROM `karekod` WHERE `lot_id` = ?", eski.Id) > 0))
            throw new Hata("Hareketi olan lotun ürünü değiştirilemez.");

        // Only a new lot gets its remainder seeded from giris_miktar. For an edited lot,
        // kalan_miktar is left as supplied and is corrected by LotYenile.
        if (eski is null) l["kalan_miktar"] = l.Ondalik("giris_miktar");
        // This is checked only when both dates are filled.
        if (!l.Bos("uretim_tarihi") && !l.Bos("skt") && Kars(Gun(l["skt"]), Gun(l["uretim_tarihi"])) < 0)
            throw new Hata("Son kullanma tarihi üretim tarihinden önce olamaz.");
        return l;
    }

    // ================================================================== Bildirim sistemi

    /// <summary>
    /// Aynı sistem, işlem ve kaynak için son bildirim bekliyor ya da hata durumundaysa güncellenir (miktar ve karekod yoksa iptal edilir);
    /// iptal olmayan son bildirim aynı miktar ve karekod sayısını taşıyorsa o döner; aksi halde yeni bildirim açılır.
    /// </summary>
    public static long? BildirimYaz(Uygulama app, string sistem, string islem, string kaynakTur, long kaynakId,
        long? cariId, long karekod, decimal miktar, string aciklama = "", string? miladZaman = null)
    {
        // The newest row by id for the same system, operation, source type and source id decides
        // reuse.
        var son = app.Db.Satir(@"SELECT * FROM `bildirim`
            WHERE `sistem` = ? AND `islem` = ? AND `kaynak_tur` = ? AND `kaynak_id` = ? ORDER BY `id` DESC LIMIT 1",
            sistem, islem, kaynakTur, kaynakId);
        // The record is unnecessary only when both the quantity and the code count are zero or
        // less. For example, miktar 0 with karekod 3 still needs a notification.
        var gerekmez = miktar <= 0m && karekod <= 0;
        // A notification that has not been sent yet is edited in place. Its id is returned even
        // when it was just cancelled, so callers get an id rather than null in that case.
        if (son is not null && son.Metin("durum") is "bekliyor" or "hata")
        {
            app.Kaydet("bildirim",
                gerekmez ? new Kayit { ["durum"] = "iptal" }
                     : new Kayit { ["karekod_sayisi"] = karekod, ["miktar"] = miktar, ["cari_id"] = cariId },
                son.Id, null, SistemYazimi);
            return son.Id;
        }
        // Example: the last notification was exported with miktar 5 and 2 codes, and the call
        // brings 5.0004 and 2. The difference is below 0.001, so no duplicate is opened. Any other
        // change on an exported or approved notification opens a new one.
        if (son is not null && son.Metin("durum") != "iptal"
            && Math.Abs(son.Ondalik("miktar") - miktar) < 0.001m && son.Tam("karekod_sayisi") == karekod)
            return son.Id;
        // When there is nothing to report and no live notification to reuse, no row is written.
        if (gerekmez) return null;
        var d = string.IsNullOrEmpty(miladZaman) ? Tr.Simdi() : miladZaman!;
        // Besides the creation time, the row gets no deadline here. That is set in BildirimOnce
        // from the creation time, assuming Kaydet runs that hook; an empty description is stored
        // as null.
        return app.Kaydet("bildirim", new Kayit
        {
            ["sistem"] = sistem, ["islem"] = islem, ["kaynak_tur"] = kaynakTur, ["kaynak_id"] = kaynakId,
            ["cari_id"] = cariId, ["karekod_sayisi"] = karekod, ["miktar"] = miktar,
            ["olusma_zamani"] = d, ["durum"] = "bekliyor", ["aciklama"] = aciklama.Length > 0 ? aciklama : null
        }, null, null, SistemYazimi);
    }

    /// <summary>
    /// Kaynak kaydın genel bildirim durumu iptal olmayan bildirimlerinden türetilir: bildirim yoksa "gerekmez", biri hata durumundaysa "hata",
    /// onaylanmamış kalan varsa "bekliyor", hepsi onaylanmışsa "tamam". Kaynak kaydı yoksa çağrı sessizce atlanır.
    /// </summary>
    public static void KaynakBildirimDurumu(Uygulama app, string kaynakTur, object? kaynakId)
    {
        var id = Cevir.Tam(kaynakId);
        // Unknown source types and ids that convert to 0 are ignored, so callers can pass raw
        // field values.
        if (kaynakTur is null || !KaynakTablolari.Contains(kaynakTur) || id == 0) return;
        var durumlar = app.Db.Kolon("SELECT `durum` FROM `bildirim` WHERE `kaynak_tur` = ? AND `kaynak_id` = ? AND `durum` <> 'iptal'", kaynakTur, id)
            .Select(Cevir.Metin).ToList();
        // Precedence is hata, then bekliyor, then tamam. For example, [onaylandi, disa_aktarildi]
        // gives bekliyor, and [onaylandi, hata] gives hata.
        var genel = durumlar.Count == 0 ? "gerekmez"
            : durumlar.Contains("hata") ? "hata"
            : durumlar.Any(x => x != "onaylandi") ? "bekliyor" : "tamam";
        // The source row is updated only if it exists. The table name is quoted with Q and limited
        // by the KaynakTablolari check above.
        if (app.Db.DegerTam($"SELECT `id` FROM {app.Db.Q(kaynakTur)} WHERE `id` = ?", id) > 0)
            app.Db.Guncelle(kaynakTur, new Kayit { ["bildirim_durumu"] = genel }, id);
    }

    /// <summary>Kaynak için dışa aktarılmış ya da onaylanmış, satış iptali dışında bir bildirim var mı.</summary>
    public static bool BildirimGitti(Uygulama app, string kaynakTur, long id)
        => app.Db.DegerTam(@"SELECT COUNT(*) FROM `bildirim` WHERE `kaynak_tur` = ? AND `kaynak_id` = ?
            AND `durum` IN ('disa_aktarildi', 'onaylandi') AND `islem` NOT IN ('satis_iptal')", kaynakTur, id) > 0;

    // ================================================================== Bildirim ortak çekirdeği

    /// <summary>Bekliyor ya da hata durumundaki bildirimin gönderim sınırına kalan ya da aşılan saat ve rengi (12 saat ve altı sarı).</summary>
    public static (string Etiket, string Renk)? SureRozet(Kayit b)
    {
        // Only pending or failed notifications with a deadline get a badge; all others get null.
        if (b.Metin("durum") is not ("bekliyor" or "hata") || b.Bos("son_gonderim_siniri")) return null;
        var sinir = Cevir.Tarih(b["son_gonderim_siniri"]);
        if (sinir is null) return null;
        // Example: a deadline 8 hours away gives "8 sa kaldı" in yellow, 12 hours is still yellow,
        // 20 hours is green, and 30 hours past gives "Süre aşıldı (30 sa)" in red.
        var saat = (decimal)(sinir.Value - Saat.Simdi).TotalHours;
        return saat < 0
            ? ($"Süre aşıldı ({Tr.SayiBicim(Math.Abs(saat), 0)} sa)", "kirmizi")
            : ($"{Tr.SayiBicim(saat, 0)} sa kaldı", saat <= 12 ? "sari" : "yesil");
    }

    /// <summary>
    /// Bir bildirimin kaynak hareketindeki karekodlar. BKÜTS ve GTS bildirimlerinde yalnız bildirim sistemi aynı olan ürünlerin karekodları alınır.
    /// </summary>
    public static List<KaynakKarekod> KaynakKarekodlar(Uygulama app, Kayit b)
    {
        var db = app.Db;
        var liste = new List<KaynakKarekod>();
        var kaynakId = b.Tam("kaynak_id");
        // Any other kaynak_tur leaves the list empty, and the CSV then shows the single summary
        // row.
        switch (b.Metin("kaynak_tur"))
        {
            case "alis":
                foreach (var k in db.Satirlar("SELECT `karekod`, `urun_id`, `lot_id` FROM `karekod` WHERE `alis_id` = ? ORDER BY `id`", kaynakId)!)
                    liste.Add(new KaynakKarekod(k.Metin("karekod"), k.Tam("urun_id"), k.Tam("lot_id")));
                break;
            // A sale line stores its codes as text in karekodlar, which Satirlar splits into
            // separate entries that share the line's product and lot.
            case "satis":
                foreach (var k in db.Satirlar("SELECT `karekodlar`, `urun_id`, `lot_id` FROM `satis_kalem` WHERE `satis_id` = ?", kaynakId)!)
                    foreach (var s in Satirlar(k["karekodlar"])) liste.Add(new KaynakKarekod(s, k.Tam("urun_id"), k.Tam("lot_id")));
                break;
            case "stok_hareket":
                if (db.Satir("SELECT `karekodlar`, `urun_id`, `lot_id` FROM `stok_hareket` WHERE `id` = ?", kaynakId) is { } stk)
                    foreach (var s in Satirlar(stk["karekodlar"])) liste.Add(new KaynakKarekod(s, stk.Tam("urun_id"), stk.Tam("lot_id")));
                break;
        }
        var sistem = b.Metin("sistem");
        // A code is kept only if its product row exists. For BKUTS and GTS the product's own
        // system must also match; for any other system, all codes whose product exists are kept.
        return liste.Where(s =>
        {
            var urun = app.Bul("urun", s.UrunId);
            return urun is not null && (BildirimSistemi(urun) == sistem || sistem is not ("BKUTS" or "GTS"));
        }).ToList();
    }

    /// <summary>Bildirimlerin CSV satırları: karekod başına bir satır, karekodsuz bildirimde tek satır.</summary>
    public static List<IReadOnlyList<object>> BildirimCsv(Uygulama app, IEnumerable<Kayit> bildirimler)
    {
        var satirlar = new List<IReadOnlyList<object>>();
        foreach (var b in bildirimler)
        {
            // The counterparty is looked up only when cari_id is filled; otherwise its two columns
            // stay empty.
            var cari = !b.Bos("cari_id") ? app.Bul("cari", b.Tam("cari_id")) : null;
            var baslik = new object[] { b.Metin("bildirim_no"), Sistem.GetValueOrDefault(b.Metin("sistem"), b.Metin("sistem")),
                Islem.GetValueOrDefault(b.Metin("islem"), b.Metin("islem")), Tr.TarihSaatBicim(b["olusma_zamani"]),
                cari?.Metin("unvan") ?? string.Empty, cari?.Metin("tckn_vkn") ?? string.Empty };
            var kodlar = KaynakKarekodlar(app, b);
            // Without codes, the Ürün column carries the description and Miktar carries the
            // notification's total quantity.
            if (kodlar.Count == 0)
            {
                satirlar.Add([.. baslik, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, b.Metin("aciklama"), string.Empty, Tr.SayiKisa(b["miktar"], 3)]);
                continue;
            }
            foreach (var k in kodlar)
            {
                // GTIN comes from the parsed code first and falls back to the product's
                // barkod_gtin. Each code row reports a quantity of "1".
                var x = KarekodCoz(k.Kod);
                var urun = app.Bul("urun", k.UrunId);
                var lot = k.LotId != 0 ? app.Bul("lot", k.LotId) : null;
                satirlar.Add([.. baslik, k.Kod, x?.Gtin ?? urun?.Metin("barkod_gtin") ?? string.Empty, x?.Seri ?? string.Empty, lot?.Metin("lot_no") ?? string.Empty,
                    lot is not null && !lot.Bos("skt") ? Tr.TarihBicim(lot["skt"]) : string.Empty, urun?.Metin("ad") ?? string.Empty, urun?.Metin("ruhsat_no") ?? string.Empty, "1"]);
            }
        }
        return satirlar;
    }

    /// <summary>
    /// Oluşma zamanı ve gönderim sınırı (oluşmadan + ayar bildirim_suresi_saat saat) yoksa atanır; onay kodu girilince durum onaylandı olur, onaylandı durumunda
    /// onay kodu şarttır; dışa aktarınca gönderim zamanı girilir; onaylandı durumu değiştirilemez.
    /// </summary>
    public static Kayit BildirimOnce(Kayit b, Kayit? eski, Uygulama app)
    {
        // This runs for a new record, or for an edit whose deadline is empty. Example: creation at
        // 10:00 with the setting missing (default 24) gives a deadline of 10:00 the next day, via
        // 24 * 3600 seconds.
        if (eski is null || b.Bos("son_gonderim_siniri"))
        {
            b["olusma_zamani"] = b.Bos("olusma_zamani") ? Tr.Simdi() : b.Metin("olusma_zamani");
            b["son_gonderim_siniri"] = SaniyeEkle(b.Metin("olusma_zamani"), AyarTam(app, "bildirim_suresi_saat", 24L) * 3600L);
        }
        // A missing status starts as bekliyor.
        b["durum"] ??= "bekliyor";
        var durum = b.Metin("durum");
        // Entering an approval code promotes bekliyor, disa_aktarildi and hata to onaylandi, but
        // an iptal record keeps its status.
        if (Metin(b["onay_kodu"]).Length > 0 && durum is "bekliyor" or "disa_aktarildi" or "hata") b["durum"] = durum = "onaylandi";
        if (durum == "onaylandi" && Metin(b["onay_kodu"]).Length == 0)
            throw new Hata("Onaylandı durumu için bakanlık onay kodunu girin.");
        // The send time and sender are stamped only on the first export, and later saves keep
        // them.
        if (durum == "disa_aktarildi" && b.Bos("gonderim_zamani"))
        {
            b["gonderim_zamani"] = Tr.Simdi();
            b["gonderen_id"] = app.Kimlik.KullaniciId;       // dışa aktaran oturum kullanıcısı
        }
        // Approval is final: once the stored status is onaylandi, any save that would change it
        // throws.
        if (eski is not null && eski.Metin("durum") == "onaylandi" && durum != "onaylandi")
            throw new Hata("Onaylanmış bildirimin durumu değiştirilemez.");
        return b;
    }
}
