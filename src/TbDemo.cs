/*
 * Fills an application with a complete demo data set for a farm-input dealer, in an order that
 * later steps depend on. Yukle first writes settings and users, then products and dose rules,
 * farmers with parcels, suppliers and permits. It then replays purchases, prescriptions, sales, a
 * return, collections, supplier payments, stock movements, visits and application records on day
 * offsets counted from today, with every purchase placed before the sales that draw on its
 * products. Local functions at the end of Yukle share the maps u, alisFiyat, c and p and the
 * sessiz option with the main body. Last, it ages the pending notification queue and adds a few
 * queue entries by hand.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Linq;
using System.Text.RegularExpressions;
using CY.Arayuz; using CY.Veri;
namespace TarlaBayi;

/// <summary>
/// Tarla Bayi demo verisi: ürünler ve doz kuralları, çiftçiler ve parseller, alış/satış geçmişi,
/// tahsilatlar ve tedarikçi ödemeleri, karekodlar, stok hareketleri, saha ziyaretleri,
/// uygulama kayıtları ve bildirim durumları.
/// </summary>
public static class TbDemo
{
    /// <summary>
    /// Invariant culture keeps the generated codes, numbers and "yyyy-MM-dd" or "yyMMdd" date
    /// strings the same on any machine locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Seed row for one product. Anahtar is the short key that the rest of Yukle uses to find the
    /// saved id in u and the price in alisFiyat. Alanlar holds the record fields, and Alis is the
    /// purchase unit price that AlisKaydet writes on invoice lines.
    /// </summary>
    sealed record UrunVeri(string Anahtar, Kayit Alanlar, decimal Alis);

    /// <summary>
    /// Builds a Kayit from name/value pairs in the order given. Null values are passed to the
    /// indexer unchanged, so optional fields such as skt or sertifika_no can be set to null
    /// explicitly.
    /// </summary>
    static Kayit K(params (string ad, object? deger)[] alanlar)
    { var k = new Kayit(); foreach (var (ad, deger) in alanlar) k[ad] = deger; return k; }

    /// <summary>
    /// Steps run top to bottom and refer back to earlier ids. Sales need the products, farmers,
    /// parcels and received stock created above them, and the lookups by lot number need the
    /// purchases that created those lots.
    /// </summary>
    public static void Yukle(Uygulama app)
    {
        // suMiktari is written into su_miktari_lt_da for the dose rules whose unit is per 100
        // litres. The per-decare rules pass null there instead.
        int suMiktari = 150; Demo.Tohum(42);
        // bugun is read once, and every Tarih(offset) below counts from it, so the whole timeline
        // shifts with the day the demo is loaded. For example, Tarih(-200) is 200 days before that
        // day.
        var bugun = Tr.Bugun(); var sessiz = KaydetSecenek.SessizSecenek;
        app.AyarYaz("firma_adi", "Kozan Bereket Tarım Ürünleri Ltd. Şti.");
        // The engineer, salesperson and field-collector ids are kept because prescriptions, sales,
        // visits and collections refer to them. The accounting and depot users are created without
        // keeping their ids.
        long muhendis = app.KullaniciOlustur("Zir. Müh. Elif Kaya", "muhendis@demo.local", "Demo1234", "muhendis");
        long satici = app.KullaniciOlustur("Murat Demir", "satis@demo.local", "Demo1234", "satis");
        app.KullaniciOlustur("Selin Arslan", "muhasebe@demo.local", "Demo1234", "muhasebe");
        app.KullaniciOlustur("Hakan Öztürk", "depo@demo.local", "Demo1234", "depo");
        // tahsilatci is also placed in the ciftciler table as the assigned collector of several
        // farmers. Collections near the end of the timeline pass it as the collecting user.
        long tahsilatci = app.KullaniciOlustur("Yusuf Çelik", "tahsilat@demo.local", "Demo1234", "saha_tahsilatci");

        // ---- Ürünler ----
        var urunVeri = new[]
        {
            new UrunVeri("abamex", K(("ad","Abamex 18 EC"),("tur","bku"),("etken_madde","Abamectin 18 g/l"),("formulasyon","EC"),("ambalaj_miktar",1),("birim","lt"),("pesin_satis_fiyati",890),("karekod_takibi",1),("ruhsat_no","R-0451"),("ruhsat_sahibi","Agrokim Bitki Koruma A.Ş."),("kritik_stok",10)),640),
            new UrunVeri("asetaprid", K(("ad","Asetaprid 20 SP"),("tur","bku"),("etken_madde","Acetamiprid %20"),("formulasyon","SP"),("ambalaj_miktar",0.25m),("birim","kg"),("pesin_satis_fiyati",420),("karekod_takibi",1),("ruhsat_no","R-0877"),("ruhsat_sahibi","Agrokim Bitki Koruma A.Ş."),("kritik_stok",8)),300),
            new UrunVeri("pyriprox", K(("ad","Pyriprox 10 EC"),("tur","bku"),("etken_madde","Pyriproxyfen 100 g/l"),("formulasyon","EC"),("ambalaj_miktar",1),("birim","lt"),("pesin_satis_fiyati",1150),("karekod_takibi",1),("ruhsat_no","R-1123"),("ruhsat_sahibi","Toprakkim Tarım İlaçları San."),("kritik_stok",4)),850),
            new UrunVeri("tebuzol", K(("ad","Tebuzol 250 EW"),("tur","bku"),("etken_madde","Tebuconazole 250 g/l"),("formulasyon","EW"),("ambalaj_miktar",1),("birim","lt"),("pesin_satis_fiyati",640),("karekod_takibi",1),("ruhsat_no","R-0612"),("ruhsat_sahibi","Toprakkim Tarım İlaçları San."),("kritik_stok",6)),460),
            new UrunVeri("klorantra", K(("ad","Klorantra 200 SC"),("tur","bku"),("etken_madde","Chlorantraniliprole 200 g/l"),("formulasyon","SC"),("ambalaj_miktar",0.5m),("birim","lt"),("pesin_satis_fiyati",980),("karekod_takibi",1),("ruhsat_no","R-1390"),("ruhsat_sahibi","Agrokim Bitki Koruma A.Ş."),("kritik_stok",5)),720),
            new UrunVeri("bakir", K(("ad","Bakır Oksiklorür 50 WP"),("tur","bku"),("etken_madde","Copper oxychloride %50"),("formulasyon","WP"),("ambalaj_miktar",1),("birim","kg"),("pesin_satis_fiyati",260),("karekod_takibi",1),("ruhsat_no","R-0098"),("ruhsat_sahibi","Çukurova Kimya Ltd."),("kritik_stok",10)),180),
            new UrunVeri("glifoz", K(("ad","Glifoz 480 SL"),("tur","bku"),("etken_madde","Glyphosate IPA 480 g/l"),("formulasyon","SL"),("ambalaj_miktar",5),("birim","lt"),("pesin_satis_fiyati",1450),("karekod_takibi",1),("ruhsat_no","R-0233"),("ruhsat_sahibi","Çukurova Kimya Ltd."),("kritik_stok",4)),1050),
            new UrunVeri("ure", K(("ad","Üre %46 N (50 kg)"),("tur","gubre"),("gubre_tipi","azotlu"),("ambalaj_miktar",50),("birim","kg"),("pesin_satis_fiyati",1250),("karekod_takibi",0),("ruhsat_sahibi","Ova Gübre"),("kritik_stok",30)),1020),
            new UrunVeri("an", K(("ad","Amonyum Nitrat %33 N (50 kg)"),("tur","gubre"),("gubre_tipi","azotlu"),("nitratli_kontrollu",1),("ambalaj_miktar",50),("birim","kg"),("pesin_satis_fiyati",1150),("karekod_takibi",1),("ruhsat_sahibi","Ova Gübre"),("kritik_stok",10)),930),
            new UrunVeri("dap", K(("ad","DAP 18-46-0 (50 kg)"),("tur","gubre"),("gubre_tipi","kompoze"),("ambalaj_miktar",50),("birim","kg"),("pesin_satis_fiyati",1650),("karekod_takibi",0),("ruhsat_sahibi","Ova Gübre"),("kritik_stok",20)),1380),
            new UrunVeri("kompoze", K(("ad","Kompoze 20-20-0 (50 kg)"),("tur","gubre"),("gubre_tipi","kompoze"),("ambalaj_miktar",50),("birim","kg"),("pesin_satis_fiyati",1400),("karekod_takibi",0),("ruhsat_sahibi","Ova Gübre"),("kritik_stok",20)),1160),
            new UrunVeri("potas", K(("ad","Potasyum Sülfat %50 K2O (25 kg)"),("tur","gubre"),("gubre_tipi","potasli"),("ambalaj_miktar",25),("birim","kg"),("pesin_satis_fiyati",1350),("karekod_takibi",0),("ruhsat_sahibi","Ova Gübre"),("kritik_stok",10)),1090),
            new UrunVeri("bugday", K(("ad","Ekmeklik Buğday Tohumu Adana-99 (50 kg)"),("tur","tohum"),("tohum_cesit","Adana-99"),("sertifika_sinifi","Sertifikalı (1. döl)"),("ambalaj_miktar",50),("birim","kg"),("pesin_satis_fiyati",1500),("karekod_takibi",0),("kdv_orani",1),("ruhsat_sahibi","Bereketli Toprak Tohumculuk"),("kritik_stok",10)),1250),
            new UrunVeri("misir", K(("ad","Hibrit Mısır Tohumu FAO 650 (50.000 tane)"),("tur","tohum"),("tohum_cesit","FAO 650 hibrit"),("sertifika_sinifi","Sertifikalı"),("ambalaj_miktar",1),("birim","adet"),("pesin_satis_fiyati",3400),("karekod_takibi",0),("kdv_orani",1),("ruhsat_sahibi","Bereketli Toprak Tohumculuk"),("kritik_stok",8)),2800),
        };
        // u maps each product key to its saved id, and alisFiyat maps the same key to its purchase
        // price. A key missing from either map makes the dose rules, purchases, prescriptions or
        // sales that use it throw KeyNotFoundException.
        var u = new Dictionary<string, long>(); var alisFiyat = new Dictionary<string, decimal>();
        // kod counts products in array order, starting at 1. It drives both the product code and
        // the barcode suffix.
        int kod = 0;
        foreach (var veri in urunVeri)
        {
            // The purchase price is stored before saving, so AlisKaydet can price invoice lines
            // without reading the product back.
            kod++; alisFiyat[veri.Anahtar] = veri.Alis;
            // The extra fields go onto the record returned by Kopya, not onto the Alanlar record
            // in the array. The product code is U plus three digits: the first product gets U001
            // and the fourteenth gets U014.
            var kayit = veri.Alanlar.Kopya(); kayit["urun_kodu"] = "U" + kod.ToString("000", Inv);
            // The barcode is a fixed prefix followed by 10000 + kod × 37 written in five digits.
            // For kod = 1 this gives 10037, and for kod = 14 it gives 10518, so each product gets
            // a different barcode. KarekodGir later embeds this value in every code it generates.
            kayit["barkod_gtin"] = "86900417" + (10000 + kod * 37).ToString("00000", Inv);
            // Products that bring their own rate keep it; the two seed products set 1. All others
            // default to 20. AlisKaydet copies this saved rate onto purchase lines.
            if (!kayit.ContainsKey("kdv_orani")) kayit["kdv_orani"] = 20;
            // Products are looked up later only through u, so the id returned here is the only
            // link between a key and its record.
            kayit["aktif"] = 1; u[veri.Anahtar] = app.Kaydet("urun", kayit, null, null, sessiz);
        }
        // ---- BKÜ doz politikası: bitki × zararlı çiftler + BEKLEME SÜRESİ ----
        // (ürün, bitki, zararlı, doz, birim, su lt/da, uygulama sayısı, bekleme gün)
        foreach (var (urun, bitki, zararli, doz, birim, suda, sayi, bekleme) in new (string, string, string, decimal, string, decimal?, int, int)[]
        {
            ("abamex","narenciye","Turunçgil kırmızı örümceği",50,"ml_100lt",suMiktari,2,7),
            ("abamex","pamuk","Kırmızı örümcek",40,"ml_da",null,2,14),
            ("asetaprid","pamuk","Pamuk yaprakbiti",15,"g_da",null,2,14),
            ("asetaprid","narenciye","Turunçgil unlu biti",25,"g_100lt",suMiktari,2,14),
            ("pyriprox","narenciye","Kabuklu bit (kırmızı kabuklu)",50,"ml_100lt",suMiktari,1,21),
            ("tebuzol","bugday","Sarı pas",50,"ml_da",null,1,35),
            ("klorantra","misir","Mısır koçan kurdu",15,"ml_da",null,2,14),
            ("klorantra","pamuk","Pamuk yeşil kurdu",15,"ml_da",null,2,14),
            ("bakir","narenciye","Uçkurutan / kahverengi çürüklük",300,"g_100lt",suMiktari,2,14),
            ("glifoz","narenciye","Bahçe içi tek ve çok yıllık yabancı otlar",300,"ml_da",null,1,14),
            ("ure","bugday","Üst gübreleme (azot)",20,"kg_da",null,1,0),
            ("ure","misir","Üst gübreleme (azot)",25,"kg_da",null,1,0),
            ("an","pamuk","Üst gübreleme (azot)",25,"kg_da",null,1,0),
            ("dap","bugday","Taban gübresi",20,"kg_da",null,1,0),
            ("kompoze","misir","Taban gübresi",30,"kg_da",null,1,0),
            ("bugday","bugday","Ekim normu",22,"kg_da",null,1,0),
        }) app.Kaydet("urun_doz", K(("urun_id", u[urun]), ("bitki", bitki), ("etmen_zararli", zararli),
            ("doz", doz), ("doz_birim", birim), ("su_miktari_lt_da", suda), ("uygulama_sayisi_max", sayi), ("bekleme_suresi_gun", bekleme)), null, null, sessiz);

        // ---- Çiftçiler + parseller ----
        var ciftciler = new (string ad, string mah, string ana, int ay, decimal limit, int cks, long? tahsilatciId, (string ad, decimal dekar, string cesit)[] parseller)[]
        {
            ("Mehmet Karaca","Turunçlu","narenciye",12, 150000, 1, null, new[]{ ("Turunçlu bahçe", 20m, "Washington Navel"), ("Dere kenarı mandalina", 12m, "Okitsu") }),
            ("Ali Rıza Doğan","Kuyuluk","pamuk",10, 120000, 1, tahsilatci, new[]{ ("Kuyuluk ova tarlası", 60m, "Carmen") }),
            ("Hüseyin Aksoy","Akdam","bugday",6, 40000, 1, null, new[]{ ("Akdam yol üstü", 40m, "Adana-99") }),
            ("Fatma Yıldız","Gaffaruşağı","narenciye",12, 80000, 1, null, new[]{ ("Gaffaruşağı limonluk", 15m, "Interdonato") }),
            ("Mustafa Şahin","Yassıçalı","misir",10, 100000, 1, tahsilatci, new[]{ ("Yassıçalı ikinci ürün", 60m, "FAO 650") }),
            ("Ramazan Koç","Zerdali","pamuk",10, 90000, 1, tahsilatci, new[]{ ("Zerdali pamuk", 60m, "Gloria") }),
            ("İbrahim Kurt","Hacıuşağı","bugday",6, 60000, 1, null, new[]{ ("Hacıuşağı büyük tarla", 50m, "Adana-99") }),
            ("Halil Özdemir","Turunçlu","narenciye",12, 0, 1, null, new[]{ ("Halil bahçe", 15m, "Valencia") }),
            ("Osman Çakır","Akdam","bugday",6, 50000, 1, null, new[]{ ("Akdam tepe tarla", 40m, "Ceyhan-99") }),
            ("Hasan Aydın","Kuyuluk","misir",10, 70000, 1, tahsilatci, new[]{ ("Kuyuluk kanal boyu", 50m, "FAO 650") }),
            ("Ayşe Polat","Örendere","pamuk",10, 60000, 1, null, new[]{ ("Örendere pamuk", 50m, "Carmen") }),
            ("Kemal Erdem","Gaffaruşağı","narenciye",12, 0, 1, null, new[]{ ("Kemal mandalina bahçesi", 18m, "Okitsu") }),
            ("Abdullah Arslan","Yassıçalı","misir",10, 100000, 1, tahsilatci, new[]{ ("Yassıçalı sulu tarla", 60m, "FAO 650") }),
            ("Cemil Kılıç","Zerdali","bugday",6, 20000, 0, null, new[]{ ("Zerdali kıraç tarla", 30m, "Adana-99") }),
        };
        // c and p are keyed by the index into ciftciler, and p[i][j] by the parcel index. The sales,
        // prescriptions and visits below refer to farmers by these indexes, so reordering ciftciler
        // changes who buys what.
        var c = new Dictionary<int, Kayit>(); var p = new Dictionary<int, Dictionary<int, Kayit>>();
        // For each farmer, the account record is saved and read back into c[i]. Each parcel is
        // then saved and read back into p[i][j].
        for (int i = 0; i < ciftciler.Length; i++)
        {
            // tahsilatciId is null for farmers with no assigned collector. That null is stored as
            // tahsilatci_id.
            var (ad, mah, ana, ay, limit, cks, tahsilatciId, parseller) = ciftciler[i];
            // aylik_vade_orani is 2.5 for indexes 0, 4, 8 and 12 and 3 for the rest. The default
            // payment is cash only for indexes 2 and 13. cks_belge_tarihi is set only when cks is
            // non-zero, to a Demo.Sayi(30,300) number of days back. The collection route follows
            // from the neighbourhood name.
            var cari = new Kayit { ["tur"]="ciftci", ["unvan"]=ad, ["tckn_vkn"]=Demo.Tckn(), ["telefon"]=Demo.Telefon(),
                ["il"]="Adana", ["ilce"]="Kozan", ["koy_mahalle"]=mah, ["adres"]=mah + " Mah. No:" + Demo.Sayi(2,90).ToString(Inv) + " Kozan / Adana",
                ["cks_kayitli"]=cks, ["cks_belge_tarihi"]= cks != 0 ? Tarih(-(int)Demo.Sayi(30,300)) : null, ["ana_urun"]=ana, ["hasat_ayi"]=ay, ["risk_limiti"]=limit,
                ["aylik_vade_orani"]= i % 4 == 0 ? 2.5m : 3m, ["aylik_gecikme_orani"]=4, ["varsayilan_odeme"]= i==2 || i==13 ? "nakit" : "hasat_vadeli",
                ["tahsilat_bolgesi"] = mah is "Kuyuluk" or "Yassıçalı" or "Zerdali" ? "Güney rota" : "Kuzey rota",
                ["tahsilatci_id"]=tahsilatciId, ["iys_izni"]= Demo.Olasilik(60)?1:0, ["kvkk_onay_tarihi"]= Tarih(-(int)Demo.Sayi(60,400)), ["aktif"]=1 };
            // c keeps the record read back with app.Bul rather than the Kayit built here. Later
            // code takes the stored Id from it.
            long id = app.Kaydet("cari", cari, null, null, sessiz); c[i] = app.Bul("cari", id);
            p[i] = new Dictionary<int, Kayit>();
            // Every farmer in the table has exactly one parcel except index 0, which has two. The
            // code below only ever uses p[i][0].
            for (int j = 0; j < parseller.Length; j++)
            {
                var (pad, dekar, cesit) = parseller[j];
                // The harvest date is the 20th of the farmer's harvest month, moved to next year
                // once the current month has reached that month. With harvest month 6 and current
                // month 10, it falls in June of next year. With month 12 and current month 10, it
                // stays in this year.
                string hasat = new DateTime(Saat.Simdi.Year + (Saat.Simdi.Month >= ay ? 1 : 0), ay, 20).ToString("yyyy-MM-dd", Inv);
                // Farmer index 3 instead gets a harvest date 12 days ahead. The bakir sale to this
                // farmer on day 0 then sits inside the 14-day waiting period that the bakir dose
                // rule sets.
                if (i == 3) hasat = Tarih(12); // hasat gününde: uygulama kilidi demosu
                // Irrigation follows the main crop: narenciye gets damla, bugday gets kuru, and
                // every other crop gets yagmurlama.
                var parsel = new Kayit { ["cari_id"]=id, ["parsel_adi"]=pad, ["il"]="Adana", ["ilce"]="Kozan", ["mahalle"]=mah,
                    ["ada"]=Demo.Sayi(101,260).ToString(Inv), ["parsel_no"]=Demo.Sayi(1,48).ToString(Inv), ["alan_dekar"]=dekar,
                    ["sulama"]= ana=="narenciye"?"damla":ana=="bugday"?"kuru":"yagmurlama", ["sezon"]=Saat.Simdi.Year,
                    ["ekili_urun"]=ana, ["cesit"]=cesit, ["ekim_tarihi"]= Tarih(-(int)Demo.Sayi(120,260)),
                    ["tahmini_hasat_tarihi"]= hasat,
                    ["aktif"]=1 };
                // As with farmers, p holds the parcel read back after saving. ReceteYaz reads
                // alan_dekar from it, and sales and visits read its Id.
                long pid = app.Kaydet("parsel", parsel, null, null, sessiz); p[i][j] = app.Bul("parsel", pid);
            }
        }

        // ---- Muhafaza deposu + tedarikçiler ----
        var muhafaza = app.Bul("cari", app.Kaydet("cari", new Kayit { ["tur"]="muhafaza_deposu", ["unvan"]="Çukurova Narenciye Muhafaza ve Paketleme Tesisi",
            ["tckn_vkn"]=Demo.Vkn(), ["telefon"]=Demo.SabitTelefon("322"), ["il"]="Adana", ["ilce"]="Kozan", ["koy_mahalle"]="Organize Sanayi",
            ["varsayilan_odeme"]="havale", ["cks_kayitli"]=0, ["aktif"]=1 }, null, null, sessiz));
        // Supplier ids are keyed by the short names that the AlisKaydet and TedarikciOdeme calls
        // below use.
        var tedarikciler = new Dictionary<string, long>();
        foreach (var (a, unv, ilce) in new (string, string, string)[]
            {("akdeniz","Akdeniz Bitki Koruma Toptan A.Ş.","Seyhan"),("ova","Ova Gübre Dağıtım Ltd. Şti.","Yüreğir"),("bereketli","Bereketli Toprak Tohumculuk A.Ş.","Ceyhan")})
            tedarikciler[a] = app.Kaydet("cari", new Kayit { ["tur"]="tedarikci", ["unvan"]=unv, ["tckn_vkn"]=Demo.Vkn(), ["telefon"]=Demo.SabitTelefon("322"), ["il"]="Adana", ["ilce"]=ilce, ["aktif"]=1, ["cks_kayitli"]=0 }, null, null, sessiz);
        // Geçen sezondan devreden borçlar
        foreach (var (ci, tutar, gun) in new[] { (2, 18500m, -120), (6, 9200m, -75), (9, 6750m, -40) })
            app.Kaydet("cari_hareket", K(("tarih", Tarih(-200)), ("cari_id", c[ci].Id), ("tur","devir_borc"), ("tutar", tutar), ("vade_tarihi", Tarih(gun)), ("aciklama","Geçen sezondan devreden hasat borcu")), null, null, sessiz);

        // ---- İzin, sözleşme, depo uygunluk ----
        foreach (var (bt, bno, kurum, kisi, bas, bit) in new (string, string, string, string, int, int?)[] {
            ("bku_bayi_izin","ADN-BKÜ-2024-118","Adana İl Tarım ve Orman Müdürlüğü","Kozan Bereket Tarım",-600,900),
            ("sorumlu_yonetici_sozlesmesi","SY-2025-07","Ziraat Mühendisleri Odası Adana Şubesi","Zir. Müh. Elif Kaya",-320,45),
            ("gubre_bayi_kaydi","GB-01-0342","Kozan İlçe Tarım ve Orman Müdürlüğü","Kozan Bereket Tarım",-400,300),
            ("tohumluk_bayi_belgesi","TB-01-2023-55","Adana İl Tarım ve Orman Müdürlüğü","Kozan Bereket Tarım",-700,20),
            ("depo_uygunluk","İTF-2026-14","Kozan Belediyesi İtfaiye Müdürlüğü","Hakan Öztürk",-150,215),
            ("denetim","DN-2026-031","Kozan İlçe Tarım ve Orman Müdürlüğü","Zir. Müh. Elif Kaya",-90,null) })
            app.Kaydet("izin_belge", K(("belge_tur",bt), ("belge_no",bno), ("veren_kurum",kurum), ("ilgili_kisi",kisi),
                ("baslangic", Tarih(bas)), ("bitis", bit is null ? null : Tarih(bit.Value)), ("son_denetim_tarihi", Tarih(-90)),
                ("denetim_sonucu", bt=="denetim"? "Yerinde kontrol: stok-karekod uyumlu, SKT'si geçen ürünler ayrılmış. Eksik bulunmadı." : null), ("aktif",1)), null, null, sessiz);

        // ---- Alışlar + karekod girişi ----
        long alAkd = AlisKaydet(-200, tedarikciler["akdeniz"], new (string, string, string?, decimal, string?)[]{("abamex","AB2501",Tarih(300),30,null),("asetaprid","AS2502",Tarih(200),30,null),("pyriprox","PY2411",Tarih(25),12,null),("tebuzol","TB2412",Tarih(-15),20,null),("klorantra","KL2503",Tarih(400),20,null),("bakir","BK2501",Tarih(500),40,null),("glifoz","GL2502",Tarih(600),15,null)}, "kismi", -110);
        // null as the limit means every tracked line of this purchase gets one code per unit of
        // its rounded quantity. The tebuzol lot here, TB2412, was given an expiry 15 days before
        // today; it is written off further down.
        KarekodGir(alAkd, null);
        // Of the fertiliser lines, only the an product has karekod_takibi set to 1. The KarekodGir
        // call after it therefore generates codes for that line alone.
        long alOva = AlisKaydet(-190, tedarikciler["ova"], new (string, string, string?, decimal, string?)[]{("ure","UR-2501",null,120,null),("an","AN-2502",Tarih(900),30,null),("dap","DP-2501",null,80,null),("kompoze","KP-2501",null,60,null),("potas","PS-2501",null,40,null)}, "kismi", -100);
        KarekodGir(alOva, null);
        // The seed purchase carries certificate numbers and is marked as paid. Both of its
        // products have code tracking off, so no KarekodGir call follows it.
        AlisKaydet(-185, tedarikciler["bereketli"], new (string, string, string?, decimal, string?)[]{("bugday","BT-25-118",Tarih(160),60,"TR-01-25-001234"),("misir","MS-25-07",Tarih(240),40,"TR-01-25-004321")}, "odendi", -95);

        // ---- Reçeteler (ürün, reçete miktarı, doz/da) ----
        long r1 = ReceteYaz("BRC-01-2026-004512", 0, -150, -120, new[]{("abamex",4m,75m),("pyriprox",2m,75m)}, "Kırmızı örümcek, kabuklu bit");
        // Arguments are the prescription number, the farmer index into ciftciler, the issue-day
        // offset, the validity-end offset, and then (product key, prescribed amount, dose per
        // decare) lines. r2 is for farmer 5, issued 100 days ago, and expired 70 days ago.
        long r2 = ReceteYaz("BRC-01-2026-006130", 5, -100, -70, new[]{("asetaprid",6m,15m),("abamex",3m,40m)}, "Yaprakbiti, kırmızı örümcek");
        long r3 = ReceteYaz("BRC-01-2026-007788", 10, -64, -34, new[]{("abamex",3m,40m)}, "Kırmızı örümcek");
        // r4 runs from 20 days ago to 10 days ahead, so it is still valid on the day it is used
        // for the sale on day -18.
        long r4 = ReceteYaz("BRC-01-2026-010245", 7, -20, 10, new[]{("asetaprid",4m,37.5m)}, "Turunçgil unlu biti");
        // r5 for farmer 3 is used only by that farmer's field visit below; no sale cites it.
        long r5 = ReceteYaz("BRC-01-2026-010911", 3, -5, 2, new[]{("pyriprox",2m,75m),("abamex",2m,75m)}, "Kabuklu bit, kırmızı örümcek");
        // r6 stays valid for 28 more days and is cited by the cash sale to farmer 11 on day 0.
        long r6 = ReceteYaz("BRC-01-2026-011034", 11, -2, 28, new[]{("asetaprid",3m,37.5m)}, "Turunçgil unlu biti");

        // ---- Satışlar, tahsilatlar, tedarikçi ödemeleri ----
        Satis(-168, c[2], p[2][0], null, "nakit", new[]{("dap",10m),("bugday",8m)}, satici);
        // Sales, collections and supplier payments follow in non-decreasing day order, from day
        // -168 up to day 0. Each Satis call throws if Tb.HizliKalemler reports an error, so a sale
        // that cannot be built stops the whole load.
        Satis(-160, c[6], p[6][0], null, "hasat_vadeli", new[]{("ure",15m),("kompoze",10m)}, satici);
        Satis(-155, c[8], p[8][0], null, "kredi_karti", new[]{("tebuzol",4m),("ure",8m)}, satici);
        TedarikciOdeme(-150, tedarikciler["akdeniz"], 25000);
        // Pesticide sales that cite a prescription are credited to the engineer rather than the
        // salesperson. Farmer 0 buys abamex under r1 here and again on day -140.
        Satis(-148, c[0], p[0][0], r1, "hasat_vadeli", new[]{("abamex",2m),("pyriprox",2m)}, muhendis);
        Satis(-145, c[4], p[4][0], null, "tarim_karti", new[]{("misir",6m),("kompoze",12m)}, satici);
        Satis(-140, c[0], p[0][0], r1, "nakit", new[]{("abamex",2m)}, muhendis);
        Satis(-135, c[1], p[1][0], null, "hasat_vadeli", new[]{("an",6m),("potas",5m)}, satici);
        // Farmer 13 is the only farmer created with cks_kayitli 0. It also defaults to cash
        // payment.
        Satis(-128, c[13], p[13][0], null, "nakit", new[]{("tebuzol",5m),("ure",4m)}, satici);
        // Farmer 7 has a risk limit of 0 and buys on a note, with senet as the payment type.
        Satis(-120, c[7], p[7][0], null, "senet", new[]{("bakir",8m),("glifoz",3m)}, satici);
        Satis(-112, c[9], p[9][0], null, "nakit", new[]{("dap",8m),("ure",10m)}, satici);
        Satis(-105, c[12], p[12][0], null, "hasat_vadeli", new[]{("klorantra",4m),("an",5m)}, satici);
        // Collections without a collector argument leave tahsil_eden_id null. The description also
        // stays null here.
        Tahsilat(-100, c[6], 5000, "nakit");
        TedarikciOdeme(-100, tedarikciler["ova"], 40000);
        Satis(-98, c[5], p[5][0], r2, "hasat_vadeli", new[]{("asetaprid",4m)}, muhendis);
        // The id is kept because the return below looks up the first bakir code sold in this sale.
        long kaynakSatis = Satis(-92, c[3], p[3][0], null, "kredi_karti", new[]{("bakir",6m),("potas",4m)}, satici); // iade kaynağı
        Satis(-85, c[4], p[4][0], null, "hasat_vadeli", new[]{("misir",8m),("kompoze",10m),("ure",10m)}, satici);
        // ---- İade faturası: çiftçi açılmamış ambalajı iade ediyor ----
        string bakirKarekod = app.Db.DegerMetin("SELECT `karekod` FROM `karekod` WHERE `satis_id` = ? AND `urun_id` = ? ORDER BY `id` LIMIT 1", kaynakSatis, u["bakir"]) ?? "";
        // The return invoice takes back one bakir unit, using the code read from the kaynakSatis
        // sale. It is priced at 260 with 20% VAT, which matches bakir's cash price and default
        // rate. Its lines are passed directly as the fourth argument instead of going through
        // Tb.HizliKalemler.
        app.Kaydet("satis", K(("tarih",Tarih(-80)), ("tur","iade"), ("cari_id",c[3].Id), ("odeme_tipi","nakit"),
            ("notlar","Fazla alınan, açılmamış ambalaj iadesi")), null, new[]{K(("urun_id",u["bakir"]),("miktar",1),
            ("karekodlar",bakirKarekod),("birim_fiyat",260),("kdv_orani",20),("iskonto_yuzde",0))}, sessiz);
        // Farmer 2 buys again here; this farmer also carries the largest debt brought over from
        // last season.
        Satis(-78, c[2], p[2][0], null, "nakit", new[]{("ure",4m)}, satici);
        Satis(-70, c[6], p[6][0], null, "hasat_vadeli", new[]{("tebuzol",3m),("dap",10m)}, satici);
        Satis(-62, c[10], p[10][0], r3, "hasat_vadeli", new[]{("abamex",3m)}, muhendis);
        Tahsilat(-60, c[1], 10000, "havale");
        // The cold-storage account buys without a parcel, so parsel_id stays null for this sale.
        Satis(-55, muhafaza, null, null, "havale", new[]{("bakir",6m),("glifoz",2m)}, satici);
        // This 8000 payment from farmer 2 feeds the late-charge calculation made for that farmer
        // further down.
        Tahsilat(-50, c[2], 8000, "nakit", null, "Geçen sezon borcuna");
        // Şubeye transfer
        long lotBk = app.Db.DegerTam("SELECT `id` FROM `lot` WHERE `lot_no` = 'BK2501' ORDER BY `id` LIMIT 1");
        // Takes the five most recently created in-stock codes of lot BK2501 (ORDER BY id DESC).
        // They are joined one per line onto a five-unit transfer to the branch depot.
        var sevk = app.Db.Kolon("SELECT `karekod` FROM `karekod` WHERE `lot_id` = ? AND `durum` = 'stokta' ORDER BY `id` DESC LIMIT 5", lotBk).Select(Cevir.Metin);
        app.Kaydet("stok_hareket", K(("tarih", Tarih(-50)), ("tur","depo_transfer"), ("lot_id",lotBk), ("miktar", 5),
            ("hedef_depo","sube"), ("neden","sevkiyat"), ("karekodlar", string.Join("\n", sevk)),
            ("aciklama","Kozan çarşı şubesine sevk")), null, null, sessiz);
        // This second klorantra sale to farmer 9 comes after the farmer's collection-free period.
        // Farmer 9 pays 3000 on day -5.
        Satis(-48, c[9], p[9][0], null, "hasat_vadeli", new[]{("klorantra",5m),("an",6m)}, satici);
        // Ödenmemiş yeni alış; tebuzol karekodlarının yalnızca bir kısmı okutuldu
        long alYeni = AlisKaydet(-40, tedarikciler["akdeniz"], new (string, string, string?, decimal, string?)[]{("abamex","AB2507",Tarih(700),20,null),("tebuzol","TB2506",Tarih(650),20,null)}, "odenmedi", 3);
        // Only 12 of the 20 tebuzol units get codes, because the limit dictionary caps that
        // product at 12. The abamex line has no entry and gets all 20. The purchase is unpaid and
        // due three days from today.
        KarekodGir(alYeni, new Dictionary<long, long> { [u["tebuzol"]] = 12 });
        // Farmer 12 is assigned to the collector, who collects 15000 from this farmer on day -3.
        Satis(-35, c[12], p[12][0], null, "hasat_vadeli", new[]{("misir",6m),("potas",6m)}, satici);
        // The payment to the seed supplier matches the purchase that was marked as paid.
        Tahsilat(-30, c[0], 5000, "havale"); TedarikciOdeme(-30, tedarikciler["bereketli"], 20000);
        // The id is kept so this sale can be cancelled near the end of Yukle, after the
        // notification queue has been aged.
        long iptalSatis = Satis(-28, c[11], p[11][0], null, "nakit", new[]{("glifoz",2m),("ure",6m)}, satici);
        Tahsilat(-20, c[1], 6000, "tarim_karti");
        // This sale cites r4 and is credited to the engineer. It is later linked to the
        // application record on day -16 through SonSatis.
        Satis(-18, c[7], p[7][0], r4, "hasat_vadeli", new[]{("asetaprid",2m),("bakir",4m)}, muhendis);
        // The mahsul_mahsup type records a payment settled against produce. Its note is stored as
        // the description.
        Tahsilat(-12, c[7], 4000, "mahsul_mahsup", null, "Narenciye teslimi karşılığı mahsup");
        Satis(-10, c[8], p[8][0], null, "tarim_karti", new[]{("tebuzol",3m),("dap",6m)}, satici);
        Satis(-6, c[1], p[1][0], null, "hasat_vadeli", new[]{("klorantra",3m),("ure",8m)}, satici);
        // Passing tahsilatci records who collected the payment in tahsil_eden_id.
        Tahsilat(-5, c[9], 3000, "nakit", tahsilatci);
        // SKT aşmış ambalajlar (Tebuzol/TB2412) ayrılıp deaktive edilir
        long lotTb = app.Db.DegerTam("SELECT `id` FROM `lot` WHERE `lot_no` = 'TB2412' ORDER BY `id` LIMIT 1");
        // Takes up to three of the oldest in-stock codes of lot TB2412, which expired 15 days
        // before today. The write-off quantity is the number of codes actually found, so it is 0
        // to 3.
        var sktGecti = app.Db.Kolon("SELECT `karekod` FROM `karekod` WHERE `lot_id` = ? AND `durum` = 'stokta' ORDER BY `id` LIMIT 3", lotTb).Select(Cevir.Metin).ToList();
        app.Kaydet("stok_hareket", K(("tarih", Tarih(-5)), ("tur","fire_deaktivasyon"), ("lot_id",lotTb), ("miktar",sktGecti.Count),
            ("neden","skt_gecti"), ("karekodlar", string.Join("\n", sktGecti)), ("aciklama","SKT'si geçen ambalajlar ayrıldı, deaktive edildi")), null, null, sessiz);
        // Sayım farkı (eksik: 1 torba)
        long lotUr = app.Db.DegerTam("SELECT `id` FROM `lot` WHERE `lot_no` = 'UR-2501' ORDER BY `id` LIMIT 1");
        // A count difference of -1 on lot UR-2501. The urea product has code tracking off, so no
        // code list is attached.
        app.Kaydet("stok_hareket", K(("tarih", Tarih(-3)), ("tur","sayim_farki"), ("lot_id",lotUr), ("miktar",-1),
            ("neden","sayim"), ("aciklama","Ekim sayımı: 1 torba yırtık çıktı")), null, null, sessiz);
        Tahsilat(-3, c[12], 15000, "havale", tahsilatci);
        Satis(-2, c[2], p[2][0], null, "nakit", new[]{("kompoze",6m),("potas",3m)}, satici);
        Tahsilat(-1, c[4], 2000, "nakit", tahsilatci);
        // Bakir sold to farmer 3 on day 0, while that farmer's harvest is only 12 days away.
        Satis(0, c[3], p[3][0], null, "hasat_vadeli", new[]{("bakir",4m)}, satici);
        // The last prescription sale cites r6 and is credited to the engineer.
        Satis(0, c[11], p[11][0], r6, "nakit", new[]{("asetaprid",1m)}, muhendis);
        Tahsilat(0, c[5], 1500, "nakit", tahsilatci);

        // ---- Vade farkı (devreden borcun gecikmesi) ----
        var gec = Tb.GecikmeHesapla(app, app.Bul("cari", c[2].Id), Tarih(-10));
        // Computes the late charge for farmer 2 as of ten days ago, using a freshly read account
        // record, and books it only when the amount is positive. Farmer 2 carried over 18500 due
        // 120 days ago and paid 8000 on day -50.
        if (gec.Tutar > 0) app.Kaydet("cari_hareket", K(("tarih",Tarih(-10)), ("cari_id",c[2].Id), ("tur","vade_farki"), ("tutar",gec.Tutar),
            ("gecikme_bit", Tarih(-10)), ("vade_tarihi", Tarih(-10)), ("aciklama","Gecikme vade farkı (aylık %4)")), null, null, sessiz);

        // ---- Saha ziyaretleri ----
        foreach (var (g, ci, donem, etmen, yogunluk, gozlem, oneri, recete, sonraki) in new (int, int, string, string, string, string, string, long?, string?)[]
        {   // (offset, cari-index, dönem, etmen, yoğunluk, gözlem, öneri, reçete, sonraki)
            (-150, 0, "meyve_tutumu", "Kırmızı örümcek", "yuksek", "Yaprak altlarında yoğun kırmızı örümcek ve kabuklu bit başlangıcı.", "Akarisit + kabuklu bit ilacı; 7 gün sonra kontrol.", r1, null),
            (-100, 5, "vejetatif", "Pamuk yaprakbiti", "orta", "Tarla kenarlarında yaprakbiti kolonileri, faydalı böcek az.", "Kenar şeritlere öncelikli ilaçlama.", r2, null),
            (-64, 10, "ciceklenme", "Kırmızı örümcek", "orta", "Sıcak hava ile örümcek popülasyonu artıyor.", "Akarisit uygulaması, sulama aralığını kısalt.", r3, null),
            (-20, 7, "meyve_tutumu", "Unlu bit", "orta", "Meyve sapında unlu bit, karınca hareketi var.", "Unlu bite karşı ilaçlama; karınca bariyeri.", r4, Tarih(4)),
            (-12, 8, "olgunlasma", "Sarı pas", "dusuk", "Alt yapraklarda sarı pas lekeleri, yayılma yavaş.", "Fungisit uygulaması önerildi.", null, Tarih(1)),
            (-5, 3, "olgunlasma", "Kabuklu bit", "orta", "Limon dallarında kırmızı kabuklu bit.", "Reçete yazıldı; hasat tarihine dikkat — bekleme süresi uzun ürünlerden kaçının.", r5, Tarih(2)),
            (-8, 12, "olgunlasma", "Mısır koçan kurdu", "dusuk", "Koçanlarda az sayıda larva, eşik altı.", "Şimdilik ilaçlama gerekmiyor, izlemeye devam.", null, Tarih(-3)),
            (-1, 1, "hasat_oncesi", "Azot eksikliği", "dusuk", "Hasat öncesi genel kontrol, kozalar açık.", "Defoliant zamanlaması için hafta sonu tekrar bakılacak.", null, Tarih(5)),
        })
            app.Kaydet("saha_ziyaret", K(("tarih",Tarih(g)),("muhendis_id",muhendis),("cari_id",c[ci].Id),("parsel_id",p[ci][0].Id),
                ("bitki_donemi",donem),("tespit_etmen",etmen),("yogunluk",yogunluk),("gozlem",gozlem),("oneri",oneri),("recete_id",recete),("sonraki_kontrol",sonraki)),
                null, null, sessiz);

        // ---- Uygulama kayıtları ----
        foreach (var (g,ci,uad,uygulayan) in new[]{(-146,0,"abamex","Çiftçi (sırt pülverizatörü)"),(-146,0,"pyriprox","Çiftçi"),(-96,5,"asetaprid","Traktör pülverizatörü"),(-60,10,"abamex","Traktör pülverizatörü"),(-16,7,"asetaprid","Çiftçi"),(-8,8,"tebuzol","Traktör pülverizatörü"),(0,3,"bakir","Çiftçi")})
            app.Kaydet("uygulama_kaydi", K(("cari_id",c[ci].Id),("parsel_id",p[ci][0].Id),("urun_id",u[uad]),("satis_id",SonSatis(c[ci].Id,u[uad])),
                ("uygulama_tarihi",Tarih(g)),("uygulayan",uygulayan),("hava_notu","Rüzgârsız, sabah serinliği"),("ciftciye_bildirildi", g < -30 ? 1 : 0)), null, null, sessiz);

        // ---- Bildirim kuyruğu: eski kayıtlar onaylanmış ya da dışa aktarılmış sayılır ----
        int sayac = 0;
        // Walks up to 2000 pending notifications, oldest first, and ages them by creation time.
        // Entries older than 8 days become confirmed with a generated code. Entries over 3 and up
        // to 8 days old become exported. Entries 3 days old or newer stay pending.
        foreach (var b in app.Listele("bildirim", new Kosul { ["durum"] = "bekliyor" }, "olusma_zamani ASC, id ASC", 2000))
        {
            // A missing creation time falls back to now, which gives 0 days, so such an entry
            // stays pending.
            double gecenGun = (Saat.Simdi - (Cevir.Tarih(b["olusma_zamani"]) ?? Saat.Simdi)).TotalDays;
            if (gecenGun > 8) {
                // sayac counts only confirmed entries, so each confirmation code is different. The
                // first gets 31007 and the second 31014, written as six digits (031007). The
                // prefix is GTS, BR for B_RECETE, or BKU for any other system, followed by the
                // two-digit year.
                sayac++; var tur = b.Metin("sistem")=="GTS"?"GTS":b.Metin("sistem")=="B_RECETE"?"BR":"BKU";
                // Here the notification's own id is passed where new records pass null, together
                // with just the changed fields.
                app.Kaydet("bildirim", K(("onay_kodu", $"{tur}-{Saat.Simdi.ToString("yy", Inv)}-{(31000+sayac*7).ToString("000000", Inv)}"), ("durum","onaylandi")), b.Id, null, sessiz);
            }
            else if (gecenGun > 3)
                app.Kaydet("bildirim", K(("durum","disa_aktarildi")), b.Id, null, sessiz);
        }
        // Alıcı kimliği eşleşmeyen bir BKÜ satış bildirimi — düzeltilip yeniden gönderilecek
        var satisBildirim = app.Listele("bildirim", new Kosul { ["durum"]="disa_aktarildi", ["sistem"]="BKUTS", ["kaynak_tur"]="satis" }, "id ASC", 1).FirstOrDefault();
        // Only the oldest exported BKUTS notification from a sale is picked. If the aging loop
        // exported none, nothing is changed.
        if (satisBildirim is not null)
            app.Kaydet("bildirim", K(("durum","hata"), ("hata_mesaji","Karekod alıcı TCKN ile eşleşmedi (örnek hata). Alıcı kimliğini düzeltip yeniden aktarın.")), satisBildirim.Id, null, sessiz);
        // İptal edilen satış
        app.Kaydet("satis", K(("iptal",1), ("iptal_nedeni","Yanlış ürün okutuldu; çiftçi ilacı almadan ayrıldı")), iptalSatis, null, sessiz);
        // Geçen ayın icmali kuyruğa eklenir
        Tb.IcmalKuyrugaEkle(app, Tb.GecenAy());
        // Sertifikalı tohum beyanı
        app.Kaydet("bildirim", K(("sistem","TOBIS"), ("islem","beyan"), ("kaynak_tur","elle"), ("miktar",20),
            ("durum","bekliyor"), ("aciklama","Sertifikalı tohum satış/stok beyanı (dönem sonu)")), null, null, sessiz);

        // Turns a day offset into a date string counted from bugun. Negative offsets are past days
        // and Tarih(0) is today.
        string Tarih(int gun) => Tr.TarihEkle(bugun, gun, "day");

        // Builds and saves a purchase invoice. Each line takes the product id from u, the price
        // from alisFiyat and the VAT rate from the saved product, so every product must already
        // exist. gun and vadeGun are day offsets for the invoice date and the due date. The
        // returned id is what KarekodGir expects.
        long AlisKaydet(int gun, long tedarikci, (string urun, string lot, string? skt, decimal miktar, string? sertifika)[] kalemler, string odeme, int vadeGun)
        {
            var satirlar = new List<Kayit>();
            foreach (var k in kalemler)
            {
                // The saved product is read so each line gets its stored kdv_orani, including the
                // default 20 filled in when the product was saved.
                var urunKayit = app.Bul("urun", u[k.urun]);
                satirlar.Add(K(("urun_id", u[k.urun]), ("lot_no", k.lot), ("skt", k.skt), ("sertifika_no", k.sertifika), ("miktar", k.miktar),
                    ("birim_fiyat", alisFiyat[k.urun]), ("iskonto_yuzde", 0), ("kdv_orani", urunKayit["kdv_orani"])));
            }
            var fatura = new Kayit { ["tedarikci_id"] = tedarikci };
            // The invoice number is a prefix, the current year, and a Demo.Sayi value padded to
            // nine digits; for example, 1234 becomes 000001234.
            fatura["fatura_no"] = "ADB" + Saat.Simdi.Year.ToString(Inv) + Demo.Sayi(1000, 99999).ToString(Inv).PadLeft(9, '0');
            fatura["fatura_tarihi"] = Tarih(gun);
            fatura["irsaliye_no"] = "İRS-" + Demo.Sayi(1000, 9999).ToString(Inv);
            fatura["depo"] = "merkez";
            // vadeGun can be positive. The unpaid purchase uses 3, a due date three days ahead.
            fatura["vade_tarihi"] = Tarih(vadeGun);
            fatura["odeme_durumu"] = odeme;
            return app.Kaydet("alis", fatura, null, satirlar, sessiz);
        }

        // Generates one code per unit for each line of the purchase whose product tracks codes,
        // then submits them all in a single Tb.KarekodKabul call. sinir, when given, caps the
        // count per product id.
        void KarekodGir(long alisId, Dictionary<long, long>? sinir)
        {
            var karekodlar = new List<string>();
            // Lines are read back from the saved purchase, so lot_no and skt are taken as stored
            // rather than from the AlisKaydet arguments.
            foreach (var kalem in app.Kalemler("alis", alisId))
            {
                var urunKayit = app.Bul("urun", kalem.Tam("urun_id"));
                // Products with karekod_takibi 0, such as the untracked fertilisers and seeds, are
                // skipped.
                if (!urunKayit.Bos("karekod_takibi"))
                {
                    // The quantity is rounded to whole units and capped by sinir when it has an
                    // entry for the product. For example, 20 with a cap of 12 gives 12, and 30
                    // with no cap gives 30.
                    long adet = Math.Min((long)Tb.Yuvarla(kalem.Ondalik("miktar"), 0), sinir != null && sinir.TryGetValue(urunKayit.Id, out var ust) ? ust : long.MaxValue);
                    for (int sira = 1; sira <= adet; sira++)
                    {
                        string lot = kalem.Metin("lot_no");
                        // Uses GS1 application identifiers: (01) barcode, (21) serial, optional
                        // (17) expiry as yyMMdd, and (10) lot. The serial is the lot without
                        // non-word characters plus a five-digit sequence, so lot AN-2502 unit 1
                        // gives AN250200001. With the ECMAScript option, \W also strips any
                        // non-ASCII letters.
                        karekodlar.Add("(01)" + urunKayit.Metin("barkod_gtin") + "(21)" + Regex.Replace(lot, @"\W", "", RegexOptions.ECMAScript) + sira.ToString("00000", Inv)
                            + (!kalem.Bos("skt") ? "(17)" + DateTime.ParseExact(Tb.Gun(kalem["skt"]), "yyyy-MM-dd", Inv).ToString("yyMMdd", Inv) : "")
                            + "(10)" + lot);
                    }
                }
            }
            // If any code is rejected, Yukle aborts with up to three of the error messages joined
            // together.
            var sonuc = Tb.KarekodKabul(app, alisId, karekodlar);
            if (sonuc.Hatalar.Count > 0)
                throw new InvalidOperationException("Demo mal kabul: " + string.Join(" ", sonuc.Hatalar.Take(3)));
        }

        // i is the farmer index, and tarih and gecerlilik are day offsets for the issue and
        // validity end. Each line copies the active ingredient from the saved product and uses the
        // area of the farmer's first parcel as the application area.
        long ReceteYaz(string no, int i, int tarih, int gecerlilik, (string urun, decimal miktar, decimal doz)[] kalemler, string etmen)
        {
            var satirlar = kalemler.Select(x => K(("urun_id", u[x.urun]), ("etken_madde", app.Bul("urun", u[x.urun])["etken_madde"]),
                ("doz_dekar", x.doz), ("uygulama_alani_dekar", p[i][0]["alan_dekar"]), ("recete_miktar", x.miktar))).ToList();
            // The engineer name and authority number are fixed for every prescription, and kaynak
            // is always bayi_muhendisi.
            return app.Kaydet("recete", K(("recete_no", no), ("tarih", Tarih(tarih)), ("gecerlilik_bitis", Tarih(gecerlilik)),
                ("cari_id", c[i].Id), ("parsel_id", p[i][0].Id), ("etmen", etmen), ("muhendis_adi", "Zir. Müh. Elif Kaya"),
                ("muhendis_yetki_no", "ADN-ZM-0412"), ("kaynak", "bayi_muhendisi")), null, satirlar, sessiz);
        }

        // Builds and saves one sale dated gun days from today. urunler holds product keys and
        // quantities, and satisYapan is the selling user. The new sale's id is returned.
        long Satis(int gun, Kayit cari, Kayit? parsel, long? receteId, string odeme, (string urun, decimal miktar)[] urunler, long? satisYapan = null)
        {
            string tarih = Tarih(gun);
            var satirlar = urunler.Select(x => new Kayit { ["urun_id"] = u[x.urun], ["miktar"] = x.miktar }).ToList();
            // Tb.HizliKalemler turns the bare product/quantity rows into full sale lines for that
            // date. Any error aborts the load with all messages joined.
            var (kalemler, hatalar) = Tb.HizliKalemler(app, Array.Empty<string>(), satirlar, tarih, true);
            if (hatalar.Count > 0)
                throw new InvalidOperationException("Demo satış: " + string.Join(" ", hatalar));
            var satis = new Kayit { ["tarih"] = tarih, ["tur"] = "satis", ["cari_id"] = cari.Id, ["parsel_id"] = parsel?.Id,
                ["recete_id"] = receteId, ["odeme_tipi"] = odeme, ["satici_id"] = satisYapan };
            // The preview runs on a copy of satis. Only when a preview error mentions "gerekçe" is
            // a dose justification added to the real record before it is saved.
            if (Tb.SatisOnizle(app, satis.Kopya(), kalemler, null).Kontrol.Hatalar.Any(h => h.Contains("gerekçe", StringComparison.Ordinal)))
                satis["doz_gerekce"] = "İkinci uygulama ve komşu parsel için; mühendis onaylı";
            return app.Kaydet("satis", satis, null, kalemler, sessiz);
        }

        // Card payments, both kredi_karti and tarim_karti, carry a 2% bank commission; all other
        // types carry 0. An empty description is stored as null.
        void Tahsilat(int gun, Kayit cari, decimal tutar, string tip, long? eden = null, string aciklama = "")
        {
            app.Kaydet("cari_hareket", K(("tarih", Tarih(gun)), ("cari_id", cari.Id), ("tur", "tahsilat"), ("tip", tip), ("tutar", tutar),
                ("banka_komisyon_orani", tip is "kredi_karti" or "tarim_karti" ? 2 : 0), ("tahsil_eden_id", eden),
                ("aciklama", aciklama.Length > 0 ? aciklama : null)), null, null, sessiz);
        }

        // Supplier payments are always booked as havale, with a fixed description.
        void TedarikciOdeme(int gun, long tedarikci, decimal tutar)
        {
            app.Kaydet("cari_hareket", K(("tarih", Tarih(gun)), ("cari_id", tedarikci), ("tur", "odeme"), ("tip", "havale"),
                ("tutar", tutar), ("aciklama", "Tedarikçi ödemesi")), null, null, sessiz);
        }

        // Finds the latest sale (not a return) of a product to a farmer by sale date; it is used
        // to link application records to satis_id. Farmer 0's abamex record on day -146 links to
        // the day -140 sale, the later of the two r1 sales.
        long? SonSatis(long cariId, long urunId)
        {
            long satisId = app.Db.DegerTam("SELECT s.`id` FROM `satis` s JOIN `satis_kalem` k ON k.`satis_id` = s.`id` WHERE s.`cari_id` = ? AND k.`urun_id` = ? AND s.`tur` = 'satis' ORDER BY s.`tarih` DESC LIMIT 1", cariId, urunId);
            // A result of 0 from DegerTam is read as no matching sale, so satis_id stays null.
            return satisId != 0 ? satisId : null;
        }
    }
}
