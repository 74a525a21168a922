/*
 * Prices, dates and checks a sales slip, and builds slip lines from scanned codes. SatisOnizle is
 * the entry point for a preview. It fixes the slip date, gets the due date and monthly rate from
 * SatisVade, and counts months with VadeAy. It then computes totals with SatisToplam and writes
 * the date, due date, rate and grand total back onto the header record, so that SatisKontrol reads
 * those values. SatisKontrol collects errors and warnings in one SatisKontrolu object instead of
 * throwing. HizliKalemler turns scanned codes and typed rows into line records in the shape the
 * other methods read (urun_id, lot_id, karekodlar, miktar, prices).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CY.Veri;
using static CY.Veri.Cevir;

namespace TarlaBayi;

/// <summary>Tarla Bayi'nin iş mantığı: satış (kalem/lot/karekod/reçete doğrulama + vade + risk).</summary>
public static partial class Tb
{
    // ================================================================= Satış

    /// <summary>Kalemlerden ara toplamlar: iskontolu satır = miktar×fiyat×(1−iskonto);
    /// KDV satır üzerinden; vade KDV dahil genel toplama bindirilir.</summary>
    public static SatisToplami SatisToplam(IEnumerable<Kayit> kalemler, decimal oran, int vadeAy)
    {
        // Each line is rounded to two decimals before it is added, so the totals are sums of
        // rounded line amounts, not a rounding of the exact sum.
        decimal brut = 0, kdv = 0;
        foreach (var k in kalemler)
        {
            // Example: miktar 3, birim_fiyat 100, iskonto_yuzde 10 gives 3 × 100 × 0.9 = 270.00. A
            // missing discount reads as 0 here only if Ondalik returns 0 for empty fields.
            var s = Yuvarla(k.Ondalik("miktar") * k.Ondalik("birim_fiyat") * (1 - k.Ondalik("iskonto_yuzde") / 100m), 2);
            brut += s;
            // VAT is taken from the already discounted line. With kdv_orani 20, 270 × 20 / 100 =
            // 54.00.
            kdv += Yuvarla(s * k.Ondalik("kdv_orani") / 100m, 2);
        }
        // Simple interest, not compound. A monthly rate of 2 over 3 months gives 0.06.
        var faiz = oran / 100m * vadeAy;
        // Interest is charged on the net and on the VAT separately. With the example, fi = 270 ×
        // 0.06 = 16.20 and fk = 54 × 0.06 = 3.24.
        var fi = Yuvarla(brut * faiz, 2);
        var fk = Yuvarla(kdv * faiz, 2);
        // VAT is returned with its interest included (57.24), and the grand total is 270 + 16.20 +
        // 54 + 3.24 = 343.44. The last argument is the price multiplier 1 + faiz, here 1.06.
        return new SatisToplami(Yuvarla(brut, 2), fi, Yuvarla(kdv + fk, 2), Yuvarla(brut + fi + kdv + fk, 2), 1 + faiz);
    }

    /// <summary>Fişten vade tarihi + faiz oranı: gönderilen varsa o; yoksa cari sabiti →
    /// vadesiz/peşin değilse hasat vadesi → genel ayarlar.</summary>
    public static (string Vade, decimal Oran) SatisVade(Uygulama app, Kayit s, Kayit cari)
    {
        // An empty slip date means today. Gun normalises the value so later comparisons use one
        // date form.
        var tarih = Gun(s.Bos("tarih") ? Tr.Bugun() : s["tarih"]);
        // A slip without a type counts as a sale. SatisKontrol applies the same rule.
        var tur = s["tur"] == null ? "satis" : s.Metin("tur");
        // Returns, and payment types outside Vadeli, fall due on the slip date at rate zero, so
        // SatisToplam adds no interest.
        if (tur == "iade" || !Icinde(s.Metin("odeme_tipi"), Vadeli))
            return (tarih, 0m);
        // An explicit due date wins. Otherwise the date comes from the customer's harvest month,
        // and a null customer passes null to HasatVadesi.
        var vade = Metin(s["vade_tarihi"]).Length > 0 ? Gun(s["vade_tarihi"]) : HasatVadesi(tarih, cari?["hasat_ayi"]);
        // Rate precedence: the value on the slip, then the customer's own rate, then the
        // vade_orani setting with 3 as the fallback.
        var oran = !NullVeyaBos(s["aylik_vade_orani"]) ? s.Ondalik("aylik_vade_orani")
            : cari != null && !NullVeyaBos(cari["aylik_vade_orani"]) ? cari.Ondalik("aylik_vade_orani")
            : AyarOndalik(app, "vade_orani", 3);
        return (vade, oran);
    }

    /// <summary>Doğrulama + uyarı (fişten bağımsız). haricId: düzenlemede kendi satırları.</summary>
    public static SatisKontrolu SatisKontrol(Uygulama app, Kayit s, IEnumerable<Kayit> kalemler, long? haricId = null)
    {
        // Nothing is thrown. Callers decide from Hatalar whether to save, and Uyarilar only
        // informs.
        var db = app.Db;
        var k = new SatisKontrolu();
        var hatalar = k.Hatalar;
        var uyarilar = k.Uyarilar;

        var cari = !s.Bos("cari_id") ? app.Bul("cari", s.Tam("cari_id")) : null;
        // Without a customer, no other check can run, so the result holds this single error.
        if (cari == null)
        {
            hatalar.Add("Çiftçi / cari seçin.");
            return k;
        }
        var iade = (s["tur"] == null ? "satis" : s.Metin("tur")) == "iade";
        var tarih = Gun(s.Bos("tarih") ? Tr.Bugun() : s["tarih"]);

        Kayit parsel = !s.Bos("parsel_id") ? app.Bul("parsel", s.Tam("parsel_id")) : null;
        // A parcel that belongs to someone else is reported and then dropped. The dose, residue
        // and nitrate checks below then treat the sale as having no parcel.
        if (parsel != null && parsel.Tam("cari_id") != cari.Id)
        {
            hatalar.Add("Seçilen parsel bu çiftçiye ait değil.");
            parsel = null;
        }
        Kayit recete = !s.Bos("recete_id") ? app.Bul("recete", s.Tam("recete_id")) : null;
        // Prescription validity matters only for sales. The else-if chain reports only the first
        // problem (wrong owner, cancelled, then expired).
        if (recete != null && !iade)
        {
            if (recete.Tam("cari_id") != cari.Id)
                hatalar.Add("Reçete " + recete.Metin("recete_no") + " başka bir çiftçiye yazılmış.");
            else if (!recete.Bos("iptal"))
                hatalar.Add("Reçete " + recete.Metin("recete_no") + " iptal edilmiş.");
            else if (!recete.Bos("gecerlilik_bitis") && Kars(Gun(recete["gecerlilik_bitis"]), tarih) < 0)
                hatalar.Add("Reçete " + recete.Metin("recete_no") + " geçerlilik süresi " + Tr.TarihBicim(recete["gecerlilik_bitis"]) + " tarihinde dolmuş.");
            // A parcel mismatch only warns, and it is checked even when one of the errors above
            // was added.
            if (parsel != null && !recete.Bos("parsel_id") && recete.Tam("parsel_id") != parsel.Id)
                uyarilar.Add("Reçete farklı bir parsel için yazılmış.");
        }
        // Window in days for the near-expiry warning, 30 unless the setting says otherwise.
        var skt = AyarTam(app, "skt_uyari_gun", 30);
        var receteliMiktar = new Dictionary<long, decimal>();   // reçeteli ürün → bu satıştaki miktar
        var urunMiktar = new Dictionary<long, decimal>();   // ürüne göre bu satıştaki toplam miktar
        // Aynı ambalaj (karekod) aynı satışa tek kez girer:
        var karekodlar = new HashSet<string>();

        // Lines with no product or an unknown product are skipped silently.
        foreach (var kalem in kalemler)
        {
            var urun = !kalem.Bos("urun_id") ? app.Bul("urun", kalem.Tam("urun_id")) : null;
            if (urun == null) continue;
            var ad = urun.Metin("ad");
            var miktar = kalem.Ondalik("miktar");
            // A quantity of zero or less ends the checks for that line, so no later error repeats
            // for it.
            if (miktar <= 0) { hatalar.Add(ad + ": miktar sıfırdan büyük olmalı."); continue; }
            var lotId = kalem.Bos("lot_id") ? (long?)null : kalem.Tam("lot_id");
            var barkodlar = Satirlar(kalem["karekodlar"]);

            // For tracked products, the number of scanned codes must equal the quantity rounded to
            // a whole number.
            if (!urun.Bos("karekod_takibi") && barkodlar.Count != (long)Yuvarla(miktar, 0))
                hatalar.Add(ad + ": " + Tr.SayiKisa(miktar) + " ambalaj için " + Tr.SayiKisa(miktar) +
                            " karekod okutulmalı (okutulan " + barkodlar.Count + ").");

            foreach (var b in barkodlar)
            {
                // Codes are compared and looked up by their normalised key, so two scans of one
                // package in different forms still collide.
                var anahtar = KarekodAnahtar(b);
                // The set spans the whole slip, so a duplicate across two lines is also caught.
                if (!karekodlar.Add(anahtar)) { hatalar.Add("Aynı karekod iki kez okutuldu: " + b); continue; }
                var kr = db.Satir("SELECT * FROM `karekod` WHERE `karekod` = ?", anahtar);
                if (kr == null)
                {
                    hatalar.Add("Karekod stokta kayıtlı değil (mal kabulde okutulmamış): " + b);
                }
                else if (kr.Tam("urun_id") != urun.Id)
                {
                    hatalar.Add("Karekod başka bir ürüne ait: " + b);
                }
                else
                {
                    // A code from a lot other than the chosen one is rejected, and its status is
                    // not checked.
                    if (lotId != null && kr.Tam("lot_id") != lotId) { hatalar.Add("Karekod seçilen lota ait değil: " + b); continue; }
                    // With no lot chosen, the first valid code fixes the lot and later codes must
                    // match it. Lot 0 counts as no lot, so the next code may set the lot again.
                    lotId ??= kr.Tam("lot_id");
                    if (lotId == 0) lotId = null;
                    var durum = kr.Metin("durum");
                    if (iade)
                    {
                        // Codes returned on this slip pass only if they are marked sold, or, when
                        // editing, already carry this slip as their return.
                        if (durum != "satildi" && !(haricId != null && kr.Tam("iade_satis_id") == haricId))
                            hatalar.Add("İade alınacak ambalaj satılmış görünmüyor: " + b);
                    }
                    else
                    {
                        // Sales accept packages in stock or returned. When editing, packages this
                        // same slip already sold also pass.
                        var ok = durum == "stokta" || durum == "iade_alindi";
                        if (!ok && !(haricId != null && kr.Tam("satis_id") == haricId && durum == "satildi"))
                            hatalar.Add("Ambalaj satılamaz (" + (KarekodDurum.TryGetValue(durum, out var da) ? da : durum) + "): " + b);
                    }
                }
            }
            // Returns stop here: customer type, lot, fertiliser, discount, prescription and dose
            // rules apply to sales only.
            if (iade) continue;

            // Bitki koruma ürünü yalnızca kullanıcılara (üretici, muhafaza deposu) satılır;
            // toptancı bayiye yalnızca ayarlarda izin varsa.
            var alan = cari.Metin("tur");
            if (urun.Metin("tur") == "bku" && alan != "ciftci" && alan != "muhafaza_deposu"
                && !(alan == "toptanci_bayi" && AyarBool(app, "toptanci_izni")))
                hatalar.Add(ad + ": bitki koruma ürünü yalnızca kullanıcılara (üretici, ürün muhafaza deposu) satılabilir.");
            var lot = lotId != null ? app.Bul("lot", lotId.Value) : null;
            // A lot that is missing or belongs to another product is reported and cleared. Control
            // then drops to the single-lot FEFO check below when there are no codes and this is a
            // new slip.
            if (lotId != null && (lot == null || lot.Tam("urun_id") != urun.Id))
            {
                hatalar.Add(ad + ": seçilen lot bu ürüne ait değil.");
                lot = null;
            }
            if (lot != null)
            {
                if (!lot.Bos("bloke")) hatalar.Add(ad + ": " + lot.Metin("lot_no") + " lotu satışa blokeli.");
                // An expired lot is an error. Otherwise a lot within the skt window only warns.
                if (!lot.Bos("skt") && Kars(Gun(lot["skt"]), tarih) < 0)
                    hatalar.Add(ad + ": " + lot.Metin("lot_no") + " lotunun son kullanma tarihi (" + Tr.TarihBicim(lot["skt"]) + ") geçmiş; satış yapılamaz.");
                else if (!lot.Bos("skt") && Tr.GunFarki(tarih, lot["skt"]) <= skt)
                    uyarilar.Add(ad + ": " + lot.Metin("lot_no") + " lotunun SKT'sine " + Tr.GunFarki(tarih, lot["skt"]) + " gün kaldı.");
                // Runs only for scanned packages from a lot with an expiry date. It looks for
                // another unblocked lot in stock whose expiry falls between the sale date and this
                // lot's expiry, earliest first.
                if (barkodlar.Count > 0 && !lot.Bos("skt"))
                {
                    var onceki = db.DegerMetin("SELECT l.`lot_no` FROM `lot` l WHERE l.`urun_id` = ? AND l.`id` <> ? " +
                        "AND COALESCE(l.`bloke`, 0) = 0 AND l.`skt` IS NOT NULL AND l.`skt` >= ? AND l.`skt` < ? AND l.`kalan_miktar` > 0 " +
                        "ORDER BY l.`skt` LIMIT 1", urun.Id, lot.Id, tarih, lot.Metin("skt"));
                    if (!string.IsNullOrEmpty(onceki))
                        uyarilar.Add(ad + ": daha erken SKT'li " + onceki + " lotu stokta (ilk biten ilk çıkar).");
                }
            }
            else if (barkodlar.Count == 0 && haricId == null)
            {
                // Satırdaki miktarın tamamı tek bir satılabilir lottan (FEFO) karşılanabiliyor mu?
                var fefo = FefoLot(app, urun.Id, miktar, tarih);
                // With no lot and no codes, the whole quantity must fit in one sellable lot. A
                // line that needs two lots is refused with the sellable total shown.
                if (fefo == null)
                    hatalar.Add(ad + ": tek bir satılabilir lotta " + Tr.SayiKisa(miktar) + " ambalaj yok (satılabilir toplam " +
                                Tr.SayiKisa(SatilabilirStok(app, urun.Id)) + "). Satırı lotlara bölün ya da hızlı satış ekranını kullanın.");
            }

            if (urun.Metin("tur") == "gubre")
            {
                // A buyer without a ÇKS record is either blocked or only warned, depending on the
                // gubre_ckssiz_engel setting.
                if (cari.Bos("cks_kayitli"))
                {
                    if (AyarBool(app, "gubre_ckssiz_engel"))
                        hatalar.Add(ad + ": ÇKS kaydı olmayan alıcıya gübre satışı ayarlarda kapalı.");
                    else
                        uyarilar.Add(ad + ": alıcının ÇKS kaydı yok (gübre icmalinde ÇKS'siz satış olarak görünür).");
                }
                // Nitrate-controlled fertiliser needs a tax/identity number, a phone and a valid
                // parcel.
                if (!urun.Bos("nitratli_kontrollu") &&
                    (Metin(cari["tckn_vkn"]).Length == 0 || Metin(cari["telefon"]).Length == 0 || parsel == null))
                    hatalar.Add(ad + ": nitrat azotlu gübrede alıcının TCKN/VKN'si, telefonu ve kullanım alanı (parsel) zorunludur.");
            }

            // Staff may give up to 5 percent discount by default. Authorised users skip the limit.
            var maxIsk = AyarOndalik(app, "max_iskonto", 5);
            if (kalem.Ondalik("iskonto_yuzde") > maxIsk && !Yetkili(app))
                hatalar.Add(ad + ": %" + Tr.SayiKisa(kalem["iskonto_yuzde"]) + " iskonto, satış personeli sınırını (%" +
                            Tr.SayiKisa(maxIsk) + ") aşıyor; yönetici onayı gerekir.");

            // Quantities are summed per product, so two lines of one product draw on the
            // prescription together.
            if (Receteli(app, urun))
                receteliMiktar[urun.Id] = receteliMiktar.GetValueOrDefault(urun.Id) + miktar;
            urunMiktar[urun.Id] = urunMiktar.GetValueOrDefault(urun.Id) + miktar;
        }
        // Returns end here, after the per-line checks only.
        if (iade) return k;

        // The prescription balance is checked against each product's total across all lines, not
        // line by line.
        foreach (var (urunId, istenen) in receteliMiktar)
        {
            var urun = app.Bul("urun", urunId);
            if (recete == null)
            {
                hatalar.Add(urun.Metin("ad") + ": reçeteli ürün — B-Reçete numarasını seçin (" + Metin(urun["etken_madde"]) + ").");
                continue;
            }
            var rk = db.Satir("SELECT * FROM `recete_kalem` WHERE `recete_id` = ? AND `urun_id` = ? LIMIT 1", recete.Id, urunId);
            if (rk == null) { hatalar.Add(urun.Metin("ad") + ": " + recete.Metin("recete_no") + " numaralı reçetede bu ürün yok."); continue; }
            // The remaining balance leaves out the slip being edited (id 0 for a new slip), so its
            // own earlier quantities are not counted twice.
            var kalan = Yuvarla(rk.Ondalik("recete_miktar") - ReceteSatilan(app, recete.Id, urunId, haricId ?? 0), 3);
            if (istenen > kalan + 0.0001m)
                hatalar.Add(urun.Metin("ad") + ": reçete bakiyesi yetersiz — reçetede kalan " +
                            Tr.SayiKisa(kalan, 3) + ", istenen " + Tr.SayiKisa(istenen, 3) + " ambalaj.");
        }

        // Dose and residue checks need a parcel that belongs to the customer.
        if (parsel != null)
        {
            foreach (var (urunId, miktar) in urunMiktar)
            {
                var urun = app.Bul("urun", urunId);
                var doz = UrunDoz(app, urunId, parsel.Metin("ekili_urun"));
                if (doz == null) continue;
                var oneri = DozOnerisi(parsel, urun, doz);
                k.Oneriler[urunId] = oneri;
                // Up to 110 percent of the suggested packages passes. A suggestion of 10 allows
                // 11, and 12 warns.
                if (miktar > oneri.Ambalaj * 1.1m + 0.0001m)
                {
                    uyarilar.Add(urun.Metin("ad") + ": parsel ihtiyacı " + oneri.Ambalaj + " ambalaj (" + oneri.Aciklama + "); " +
                                 Tr.SayiKisa(miktar) + " ambalaj öneriyi aşıyor.");
                    // Going over the suggestion is an error only when no reason is written in
                    // doz_gerekce.
                    if (Metin(s["doz_gerekce"]).Length == 0)
                        hatalar.Add(urun.Metin("ad") + ": önerilen miktarı aşan satışta gerekçe yazın (ör. ikinci parsel, gelecek uygulama).");
                }
            }
            var guvenliHasat = ParselGuvenliHasat(app, parsel.Id);
            // Warns when the parcel's safe harvest date falls after its estimated harvest date.
            if (guvenliHasat != null && !parsel.Bos("tahmini_hasat_tarihi") && Kars(guvenliHasat, Gun(parsel["tahmini_hasat_tarihi"])) > 0)
                uyarilar.Add("Kalıntı riski: parselin güvenli hasat tarihi (" + Tr.TarihBicim(guvenliHasat) +
                             ") tahmini hasattan (" + Tr.TarihBicim(parsel["tahmini_hasat_tarihi"]) + ") sonra.");
        }

        // The risk check reads genel_toplam from the slip, so SatisOnizle must set it first.
        if (Icinde(s.Metin("odeme_tipi"), Vadeli))
        {
            var bakiye = CariBakiye(app, cari.Id);
            if (haricId != null)
            {
                // When editing, the old total of this slip is removed from the balance so it is
                // not counted twice. Cancelled slips and returns add nothing.
                var eski = db.Satir("SELECT `genel_toplam` FROM `satis` WHERE `id` = ? AND `tur` = 'satis' AND COALESCE(`iptal`, 0) = 0", haricId.Value);
                bakiye -= eski?.Ondalik("genel_toplam") ?? 0;
            }
            var limit = cari.Ondalik("risk_limiti");
            var nedenler = new List<string>();
            // A limit of zero or less means no limit. The 0.005 margin absorbs rounding.
            if (limit > 0 && bakiye + s.Ondalik("genel_toplam") > limit + 0.005m)
                nedenler.Add("bakiye " + Tr.ParaBicim(bakiye) + " + bu satış " + Tr.ParaBicim(s.Ondalik("genel_toplam")) + ", risk limitini (" + Tr.ParaBicim(limit) + ") aşıyor");
            var gecikme = EnEskiGecikme(app, cari.Id);
            // Overdue days are compared with risk_gecikme_gun, 90 by default.
            if (gecikme > AyarTam(app, "risk_gecikme_gun", 90))
                nedenler.Add("en eski borç " + gecikme + " gündür gecikmede");
            if (nedenler.Count > 0)
            {
                // Authorised users get a flagged warning and may save. Everyone else gets a
                // blocking error.
                if (Yetkili(app))
                {
                    k.Risk = true;
                    uyarilar.Add("Risk: " + string.Join("; ", nedenler) + ". Yönetici onayıyla kaydedilir.");
                }
                else
                {
                    hatalar.Add("Vadeli satış durdu: " + string.Join("; ", nedenler) + ". Yönetici onayı gerekir.");
                }
            }
        }
        return k;
    }

    /// <summary>Önizleme: fişten vade/faiz, toplam ve kontrol (doz önerisi + risk) birlikte.</summary>
    public static SatisOnizleme SatisOnizle(Uygulama app, Kayit ust, IReadOnlyList<Kayit> kalemler, long? haricId = null)
    {
        // A missing customer passes null. SatisVade then falls back to the general settings.
        var cari = !ust.Bos("cari_id") ? app.Bul("cari", ust.Tam("cari_id")) : null;
        // The date is normalised in place because SatisVade, VadeAy and SatisKontrol all read it
        // from the header.
        ust["tarih"] = Gun(ust.Bos("tarih") ? Tr.Bugun() : ust["tarih"]);
        var (vade, oran) = SatisVade(app, ust, cari);
        // The resolved due date and rate are written onto the header, so SatisKontrol and a later
        // save see the same values used for pricing.
        ust["vade_tarihi"] = vade;
        ust["aylik_vade_orani"] = oran;
        var ay = VadeAy(ust.Metin("tarih"), vade);
        var toplam = SatisToplam(kalemler, oran, ay);
        // Must come before SatisKontrol, whose risk limit check reads genel_toplam.
        ust["genel_toplam"] = toplam.Genel;
        return new SatisOnizleme(toplam, vade, oran, ay, SatisKontrol(app, ust, kalemler, haricId));
    }

    // ============================================================ Hızlı satış

    /// <summary>Hızlı satış: okutulan kodlar ve elle girilen satırlar (ürün, lot) satırlarına indirgenir;
    /// okutulan karekodlu ambalaj kendi lotundan satılır, aynı ambalaj iki kez girmez.
    /// <paramref name="otoKarekod"/>: karekod takipli ürünün barkodu/satırı da kabul edilir,
    /// ambalajlar stoktan SKT sırasıyla seçilir.</summary>
    public static (List<Kayit> Kalemler, List<string> Uyarilar) HizliKalemler(Uygulama app,
        IEnumerable<string> kodlar, IEnumerable<Kayit> satirlar, string tarih, bool otoKarekod = false)
    {
        var db = app.Db;
        var kalemler = new List<Kayit>();
        var uyarilar = new List<string>();
        // Groups are keyed as product:lot, for example "12:5". All packages of one product and lot
        // merge into one line.
        var gruplar = new Dictionary<string, HizliGrup>();            // (urun,lot) = aynı ambalajlar tek satır
        void grubaEkle(long urunId, long lotId, decimal miktar, string karekod)
        {
            var anahtar = urunId + ":" + lotId;
            if (!gruplar.TryGetValue(anahtar, out var g)) gruplar[anahtar] = g = new HizliGrup(urunId, lotId);
            g.Miktar += miktar;
            if (karekod != null) g.Karekodlar.Add(karekod);
        }
        // Barcode scans and typed rows add up per product here and are spread over lots later. For
        // discounts, the last typed row per product wins.
        var miktarlar = new Dictionary<long, decimal>();
        var iskontolar = new Dictionary<long, decimal>();
        // Holds both scanned codes and codes picked automatically, so no package enters twice.
        var gorulen = new HashSet<string>();                          // aynı satışta iki kez okutulan ambalaj
        foreach (var kod in kodlar)
        {
            var bilgi = KarekodCoz(kod);
            // Codes KarekodCoz cannot parse are dropped without a warning.
            if (bilgi == null) continue;
            if (bilgi.Karekod)
            {
                var kr = KarekodBul(app, kod);
                if (kr == null) { uyarilar.Add(kod + ": karekod stokta kayıtlı değil (mal kabulde okutulmamış)."); continue; }
                // Deduplication uses the stored code from the database, not the raw scan text.
                if (!gorulen.Add(kr.Metin("karekod"))) { uyarilar.Add(kod + ": aynı ambalaj iki kez okutuldu."); continue; }
                var durum = kr.Metin("durum");
                if (durum != "stokta" && durum != "iade_alindi")
                    uyarilar.Add(kod + ": ambalaj " + Tr.TrKucuk(KarekodDurum.TryGetValue(durum, out var da) ? da : durum) + " durumunda; tekrar satılamaz.");
                else
                    grubaEkle(kr.Tam("urun_id"), kr.Tam("lot_id"), 1, kr.Metin("karekod"));
            }
            else
            {
                // A plain barcode is matched by GTIN among active products, and each scan adds one
                // package.
                var urun = bilgi.Gtin == null ? null : db.Satir("SELECT `id`, `ad`, `karekod_takibi` FROM `urun` WHERE `barkod_gtin` = ? AND `aktif` = 1", bilgi.Gtin);
                if (urun == null)
                    uyarilar.Add(kod + ": barkod hiçbir ürüne tanımlı değil.");
                else if (!urun.Bos("karekod_takibi") && !otoKarekod)
                    uyarilar.Add(urun.Metin("ad") + ": karekod takipli ürün — barkodu değil, ambalajın karekodunu okutun.");
                else
                    miktarlar[urun.Id] = miktarlar.GetValueOrDefault(urun.Id) + 1;
            }
        }
        foreach (var s in satirlar)
        {
            // Rows with a non-numeric product id, a non-positive quantity or an unknown product
            // are skipped silently.
            var uid = SayisalMi(s["urun_id"]) ? Tam(s["urun_id"]) : 0L;
            var m = SayiOku(s["miktar"]);
            if (uid == 0 || m <= 0) continue;
            var urun = app.Bul("urun", uid);
            if (urun == null) continue;
            if (!urun.Bos("karekod_takibi") && !otoKarekod)
            { uyarilar.Add(urun.Metin("ad") + ": karekod takipli ürün — ambalaj karekodlarını okutun."); continue; }
            miktarlar[uid] = miktarlar.GetValueOrDefault(uid) + m;
            if (!NullVeyaBos(s["iskonto_yuzde"])) iskontolar[uid] = SayiOku(s["iskonto_yuzde"]);
        }
        // Ürün bazında toplanan miktarlar lotlara dağıtılır: karekod takipli üründe stoktaki
        // ambalajlardan, diğerlerinde lotlar arasında SKT sırasıyla.
        foreach (var (urunId, toplam) in miktarlar)
        {
            var urun = app.Bul("urun", urunId);
            if (!urun.Bos("karekod_takibi"))           // otoKarekod: aynı ürüne ait ambalajlar FEFO ile dağılır
            {
                // Fractions round up to whole packages: 2.5 becomes 3.
                var gerekli = (long)Math.Ceiling(toplam);
                // Earliest expiry first, with undated lots last, then by lot and code id. The
                // limit is raised by the number of codes already seen so that removing them still
                // leaves enough. For example, needing 3 with 2 seen fetches 5.
                var stok = db.Satirlar("SELECT kr.`karekod`, kr.`lot_id` FROM `karekod` kr JOIN `lot` l ON l.`id` = kr.`lot_id` " +
                                       "WHERE kr.`urun_id` = ? AND kr.`durum` IN ('stokta', 'iade_alindi') AND COALESCE(l.`bloke`, 0) = 0 " +
                                       "AND (l.`skt` IS NULL OR l.`skt` >= ?) ORDER BY CASE WHEN l.`skt` IS NULL THEN 1 ELSE 0 END, l.`skt`, l.`id`, kr.`id` " +
                                       "LIMIT " + (gerekli + gorulen.Count).ToString(Inv), urunId, tarih).Where(k => !gorulen.Contains(k.Metin("karekod"))).Take((int)gerekli).ToList();
                // On a shortfall nothing is added for the product. It is left out entirely with a
                // warning.
                if (stok.Count < gerekli) { uyarilar.Add(urun.Metin("ad") + ": stokta yeterli karekodlu ambalaj yok."); continue; }
                foreach (var k in stok)
                {
                    gorulen.Add(k.Metin("karekod"));
                    grubaEkle(urunId, k.Tam("lot_id"), 1, k.Metin("karekod"));
                }
            }
            else
            {
                // FefoDagit gives lot and quantity pairs, or null when sellable stock is short.
                var dag = FefoDagit(app, urunId, toplam, tarih);
                if (dag == null)
                    uyarilar.Add(urun.Metin("ad") + ": satılabilir stok yetersiz (SKT'si geçmemiş stok " + Tr.SayiKisa(SatilabilirStok(app, urunId)) + " ambalaj).");
                else
                    foreach (var (lot, miktar) in dag)
                        grubaEkle(urunId, lot, miktar, null);
            }
        }
        // Each group becomes one line at the cash price, with discount 0 unless a typed row gave
        // one. Codes are joined one per line.
        foreach (var g in gruplar.Values)
        {
            var urun = app.Bul("urun", g.UrunId);
            kalemler.Add(new Kayit
            {
                ["urun_id"] = g.UrunId,
                ["lot_id"] = g.LotId,
                ["karekodlar"] = g.Karekodlar.Count > 0 ? string.Join("\n", g.Karekodlar) : null,
                ["miktar"] = g.Miktar,
                ["birim_fiyat"] = urun.Ondalik("pesin_satis_fiyati"),
                ["iskonto_yuzde"] = iskontolar.TryGetValue(g.UrunId, out var isk) ? isk : 0,
                ["kdv_orani"] = urun.Ondalik("kdv_orani"),
            });
        }
        // Problems never throw. Affected products are simply missing from the lines and explained
        // in the warnings.
        return (kalemler, uyarilar);
    }
}
