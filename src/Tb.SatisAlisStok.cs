/*
 * Holds the before-save, after-save and before-delete hooks for sales, purchases and stock
 * movements, plus the warehouse acceptance of scanned package codes (karekod). Sale edits take two
 * steps. SatisOnce checks and recomputes the row and stores the old sale's lots, recipe and cari
 * under the key "satis:{id}" with BellekYaz. SatisSonra reads that back with BellekAl after the
 * items are written. Package codes move between the statuses stokta, satildi and iade_alindi, and
 * each sale or return first undoes its own earlier changes before applying the current ones. Every
 * path ends by refreshing derived data (lots, recipes, cari balances) and the ministry
 * notification rows through BildirimYaz and KaynakBildirimDurumu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CY.Veri;

namespace TarlaBayi;

public static partial class Tb
{
    #region Satış

    /// <summary>Gönderilmeden hemen önce. Düzenlemede eski satırla gelir; iptal Yetkili ile denetlenir.</summary>
    public static Kayit SatisOnce(Kayit s, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        var db = app.Db;

        // An empty date becomes today, so the due-date checks and the month count below always
        // have a sale date to work from.
        if (s.Bos("tarih")) s["tarih"] = Tr.Bugun();

        // The cari is loaded only when an id is set; a null cari still passes into SatisVade and
        // leaves the village and district columns null.
        var cari = s.Bos("cari_id") ? null : app.Bul("cari", s.Tam("cari_id"));

        // Eski lotlar, reçete ve cari SatisSonra için not edilir
        if (eski != null)
        {
            // The old lots, recipe and cari are saved before anything changes, so SatisSonra can
            // also refresh the ones an edit moved away from.
            BellekYaz($"satis:{eski.Id}", new SatisBellegi { Lotlar = db.KolonTam("SELECT DISTINCT `lot_id` FROM `satis_kalem` WHERE `satis_id` = ? AND `lot_id` IS NOT NULL", eski.Id), Recete = eski.Tam("recete_id"), Cari = eski.Tam("cari_id") });

            // A sale that is already cancelled can only be saved again with iptal still set and no
            // new items; it then returns early, with no recomputation.
            if (!eski.Bos("iptal"))
            {
                if (s.Bos("iptal")) throw new Hata("İptal edilmiş satış geri alınamaz; gerekirse yeni satış girin.");
                if (kalemler != null) throw new Hata("İptal edilmiş satış değiştirilemez.");
                return s;
            }

            // Going from active to cancelled needs Yetkili and a non-empty reason, and returns
            // before totals and SatisKontrol. SatisSonra then skips its item loop, so its opening
            // updates leave the packages released.
            if (!s.Bos("iptal"))
            {
                if (!Yetkili(app)) throw new Hata("Satış iptali yönetici onayı gerektirir.");
                if (Metin(s["iptal_nedeni"]).Length == 0) throw new Hata("İptal nedenini yazın.");
                s["iptal_tarihi"] = Tr.Simdi();
                return s; // karekodları SatisSonra geri alır
            }

            // Bildirim gittiyse kalemler değiştirilemez
            if (kalemler != null && BildirimGitti(app, "satis", eski.Id))
                throw new Hata("Bakanlığa bildirilmiş satışın kalemleri değiştirilemez; gerekirse satışı iptal edin.");
        }
        else if (!s.Bos("iptal")) s["iptal"] = 0; // yeni kayıt iptalden başlamaz

        // Vade satıra yazılır
        var (satVade, satOran) = SatisVade(app, s, cari);
        // The due date and monthly rate are written onto the row so the totals below and any later
        // reader use the same values.
        s["vade_tarihi"] = satVade;
        s["aylik_vade_orani"] = satOran;

        // Both range checks apply only to payment types in Vadeli. A due date 366 days after the
        // sale date passes, and 367 days fails.
        if (Icinde(s.Metin("odeme_tipi"), Vadeli) && Kars(satVade, Gun(s["tarih"])) < 0) throw new Hata("Vade tarihi satış tarihinden önce olamaz.");
        if (Icinde(s.Metin("odeme_tipi"), Vadeli) && Tr.GunFarki(s["tarih"], satVade) > 366) throw new Hata("Vade en fazla 12 ay olabilir.");
        // Village and district are copied from the cari at save time; without a cari both are set
        // to null.
        s["koy"] = cari?["koy_mahalle"];
        s["ilce"] = cari?["ilce"];

        // When no new items are sent, an edit recomputes totals from the stored items of the old
        // sale, and a new sale with no items totals an empty list.
        var tumKalemler = kalemler ?? (eski != null ? app.Kalemler("satis", eski.Id) : new List<Kayit>());
        var vadeAy = VadeAy(Gun(s["tarih"]), satVade);
        var top = SatisToplam(tumKalemler, satOran, vadeAy);
        s["genel_toplam"] = top.Genel;
        s["vade_ay"] = vadeAy;
        s["vade_farki_toplam"] = top.VadeFarki;
        // The VAT part of the due-date surcharge is the VAT with rate and months minus the VAT of
        // the same items at rate 0 and 0 months. For example, 120 and 100 give 20.
        s["vade_farki_kdv"] = top.Kdv - SatisToplam(tumKalemler, 0, 0).Kdv;

        // SatisKontrol gets the old id (null for a new sale). All its errors are joined into one
        // exception with duplicates removed, and a risk flag records the current user as approver.
        var dk = SatisKontrol(app, s, tumKalemler, eski?.Id);
        if (dk.Hatalar.Count > 0) throw new Hata(string.Join(" ", dk.Hatalar.Distinct()));
        s["risk_onay"] = dk.Risk ? 1 : 0;
        if (dk.Risk) s["risk_onaylayan"] = app.Kimlik.KullaniciId;
        return s;
    }

    /// <summary>Gönderildikten sonra. Eski kalemler gitmiş, yeniler yazılmış olur.</summary>
    public static void SatisSonra(Kayit s, Kayit? eski, Uygulama app)
    {
        var db = app.Db;
        var id = s.Id;
        // This reads the memo written by SatisOnce. A new sale has none, so a fresh SatisBellegi
        // stands in for it.
        var b = BellekAl<SatisBellegi>($"satis:{id}") ?? new SatisBellegi();

        // These two updates undo this sale's earlier package changes: sold packages go back to
        // stock, and packages it took back as a return go back to sold. The loop below then
        // applies the current state, so the hook can run again after each edit.
        db.Sorgu("UPDATE `karekod` SET `durum` = 'stokta', `satis_id` = NULL WHERE `satis_id` = ? AND `durum` = 'satildi'", id);
        db.Sorgu("UPDATE `karekod` SET `durum` = 'satildi', `iade_satis_id` = NULL WHERE `iade_satis_id` = ? AND `durum` = 'iade_alindi'", id);

        var parsel = s.Bos("parsel_id") ? null : app.Bul("parsel", s.Tam("parsel_id"));
        var iadeMi = s.Metin("tur") == "iade";
        // Items are processed only for a sale that is not cancelled; for a cancelled one, the two
        // updates above are the whole package effect.
        if (s.Bos("iptal"))
            foreach (var k in app.Kalemler("satis", id))
            {
                var urun = k.Bos("urun_id") ? null : app.Bul("urun", k.Tam("urun_id"));
                // Items without a product are skipped and are not written back.
                if (urun == null) continue;

                // Lot: önce kalemdeki, yoksa karekodun lotu, o da yoksa iade için cariden, satış için FEFO
                long? lotId = k.Bos("lot_id") ? null : k.Tam("lot_id");
                List<string> kod = new();
                foreach (var kodSatiri in Satirlar(k["karekodlar"]))
                {
                    // One unknown code aborts the hook with an exception, before the item is
                    // updated.
                    var kr = KarekodBul(app, kodSatiri) ?? throw new Hata($"Karekod bulunamadı: {kodSatiri}");
                    kod.Add(kr.Metin("karekod"));
                    // If the item had no lot, the first scanned code that carries a non-zero lot
                    // supplies it.
                    lotId ??= kr.Tam("lot_id") != 0 ? kr.Tam("lot_id") : null;
                    if (iadeMi)
                    {
                        // A return accepts only a package that is currently sold, and links it to
                        // this return.
                        if (kr.Metin("durum") != "satildi") throw new Hata($"İade alınacak ambalaj satılmış görünmüyor: {kodSatiri}");
                        db.Sorgu("UPDATE `karekod` SET `durum` = 'iade_alindi', `iade_satis_id` = ? WHERE `id` = ?", id, kr.Id);
                    }
                    else
                    {
                        // A package a later return took back from this sale stays returned.
                        if (kr.Metin("durum") == "iade_alindi" && kr.Tam("satis_id") == id) continue;
                        // A sale accepts a package in stock or one returned earlier, and links it
                        // to this sale.
                        if (kr.Metin("durum") is not ("stokta" or "iade_alindi")) throw new Hata($"Ambalaj satılamaz: {kodSatiri}"); // iade edilip tekrar stoğa alınan ambalaj yeniden satılabilir
                        db.Sorgu("UPDATE `karekod` SET `durum` = 'satildi', `satis_id` = ? WHERE `id` = ?", id, kr.Id);
                    }
                }

                // The lot fallback for a return is the newest lot sold to this cari for this
                // product, ordered by sale date and then item id. If there is none, it is the
                // product's highest lot id. A sale uses FefoLot with the quantity and date.
                if (lotId == null)
                {
                    if (iadeMi) // Satıştan dönen malın lotu carinin son satışından alınır (en yeni önce)
                    {
                        var sonLot = db.DegerTam("SELECT k.`lot_id` FROM `satis_kalem` k JOIN `satis` s ON s.`id` = k.`satis_id` WHERE s.`cari_id` = ? AND k.`urun_id` = ? AND s.`tur` = 'satis' AND k.`lot_id` IS NOT NULL ORDER BY s.`tarih` DESC, k.`id` DESC LIMIT 1",
                            s.Tam("cari_id"), urun.Id);
                        if (sonLot == 0) sonLot = db.DegerTam("SELECT `id` FROM `lot` WHERE `urun_id` = ? ORDER BY `id` DESC LIMIT 1", urun.Id);
                        lotId = sonLot != 0 ? sonLot : null;
                    }
                    else lotId = FefoLot(app, urun.Id, k.Ondalik("miktar"), s.Metin("tarih"));
                    // If no lot is found by any route, the save fails and the user is told to
                    // split the item across lots.
                    if (lotId == null) throw new Hata($"{urun.Metin("ad")}: {Tr.SayiKisa(k["miktar"], 4)} ambalajı karşılayacak satılabilir lot yok (SKT'si geçmemiş, blokesiz). Satırı lotlara bölün.");
                }

                // Reçete: parseldeki ekili ürüne göre doz kuralı
                var dozKurali = parsel != null ? UrunDoz(app, urun.Id, parsel.Metin("ekili_urun")) : null;

                // The resolved lot and normalised codes are written back, with codes joined by
                // newlines and null when none. The waiting days and suggested amount come from the
                // dose rule and stay null without a parcel or a rule.
                db.Guncelle("satis_kalem", new Kayit { ["lot_id"] = lotId, ["karekodlar"] = kod.Count > 0 ? string.Join("\n", kod) : null, ["bekleme_suresi_gun"] = dozKurali?.Tam("bekleme_suresi_gun"), ["onerilen"] = dozKurali != null ? DozOnerisi(parsel!, urun, dozKurali).Ambalaj : null }, k.Id);
            }

        // Etkilenen lotlar (eski ∪ yeni) ve reçete (eski ∪ yeni) yeniden dağıtılır
        foreach (var lotId in b.Lotlar.Concat(db.KolonTam("SELECT DISTINCT `lot_id` FROM `satis_kalem` WHERE `satis_id` = ? AND `lot_id` IS NOT NULL", id)).Distinct().ToList())
            LotYenile(app, lotId);
        // Recipes from before and after the edit are refreshed once each; a zero id, meaning none,
        // is dropped.
        foreach (var rid in new[] { s.Tam("recete_id"), b.Recete }.Where(x => x != 0).Distinct())
            ReceteYenile(app, rid);

        // Cash collection runs first, then both the old and the new cari are redistributed, so
        // moving a sale to another cari corrects both balances.
        PesinTahsilat(app, s);
        foreach (var cid in new[] { s.Tam("cari_id"), b.Cari }.Where(x => x != 0).Distinct())
            CariDagit(app, cid);
        // The row is reloaded so notifications see the stored values; the passed row is used only
        // if the reload finds nothing.
        SatisBildirim(app, app.Bul("satis", id) ?? s); // güncel satır
    }

    /// <summary>Kayıt zaten gönderildi; satışı (ve iadeyi) Bakanlık bildirimlerine yansıtır.</summary>
    public static void SatisBildirim(Uygulama app, Kayit s)
    {
        var id = s.Id;
        // Bildirim sistemi başına karekod adedi ve miktar
        var toplam = new Dictionary<string, (long adet, decimal ton)>();
        // receteli adds up the quantity of prescription-only products and is used only for the
        // recipe-fulfilment notification.
        decimal receteli = 0;
        foreach (var k in app.Kalemler("satis", id))
        {
            var urun = k.Bos("urun_id") ? null : app.Bul("urun", k.Tam("urun_id"));
            if (urun == null) continue;
            var sistem = BildirimSistemi(urun);
            if (sistem != null)
            {
                // The first item of a system starts from (0, 0). Two items with 3 and 2 codes and
                // quantities 3 and 2 give (5, 5).
                var e = toplam.GetValueOrDefault(sistem);
                toplam[sistem] = (e.adet + Satirlar(k["karekodlar"]).Count, e.ton + k.Ondalik("miktar"));
            }
            if (Receteli(app, urun)) receteli += k.Ondalik("miktar");
        }
        // Any type other than "iade" is notified as a sale.
        var yon = s.Metin("tur") == "iade" ? "iade" : "satis";
        var zaman = Zaman(s["tarih"]);
        // Both systems are written on every call, including one with no items in this sale, which
        // then gets zero counts.
        foreach (var sistem in new[] { "BKUTS", "GTS" })
        {
            // On cancellation, only the latest notification for this system and direction matters.
            // If it is pending or failed it is set to iptal. If it is in any other state except
            // iptal, a satis_iptal notification repeats its count and quantity with the reason.
            // With no earlier notification, nothing happens.
            if (!s.Bos("iptal"))
            {
                // İptal: bekleyen/hatalı bildirim iptal edilir, gitmiş olan için iptal bildirimi yazılır
                var onceki = app.Db.Satir("SELECT * FROM `bildirim` WHERE `sistem` = ? AND `islem` = ? AND `kaynak_tur` = ? AND `kaynak_id` = ? ORDER BY `id` DESC LIMIT 1",
                    sistem, yon, "satis", id);
                if (onceki != null)
                {
                    if (onceki.Metin("durum") is "bekliyor" or "hata")
                        app.Kaydet("bildirim", new Kayit { ["durum"] = "iptal" }, onceki.Id, null, SistemYazimi);
                    else if (onceki.Metin("durum") != "iptal")
                        BildirimYaz(app, sistem, "satis_iptal", "satis", id, s.Tam("cari_id"), onceki.Tam("karekod_sayisi"), onceki.Ondalik("miktar"), $"İptal nedeni: {Metin(s["iptal_nedeni"])}");
                }
            }
            else
            {
                var adetler = toplam.GetValueOrDefault(sistem);
                BildirimYaz(app, sistem, yon, "satis", id, s.Tam("cari_id"), adetler.adet, adetler.ton, miladZaman: zaman);
            }
        }
        // The recipe-fulfilment notification is written only for type "satis". Its quantity is
        // zero when the sale is cancelled or has no recipe.
        if (s.Metin("tur") == "satis") // Reçete karşılama: reçeteli satışta reçeteli ürün miktarı
            BildirimYaz(app, "B_RECETE", "recete_karsilama", "satis", id, s.Tam("cari_id"), 0, s.Bos("iptal") && !s.Bos("recete_id") ? receteli : 0, miladZaman: zaman);
        // The source's summary notification status is updated after all writes.
        KaynakBildirimDurumu(app, "satis", id);
    }

    /// <summary>Satış silinirken: kalemleri silmeden ÖNCE çağrılır. Bildirim gitmişse engeller; gönderilmemiş bildirimler iptal edilir.</summary>
    public static void SatisSilOnce(Kayit s, Uygulama app)
    {
        var db = app.Db; var id = s.Id;
        // A sent notification blocks deletion first, then a cancelled sale is blocked, because it
        // is kept as a record.
        if (BildirimGitti(app, "satis", id)) throw new Hata("Bakanlığa bildirimi yapılmış satış silinemez; iptal edin (iptal bildirimi oluşur).");
        if (!s.Bos("iptal")) throw new Hata("İptal edilmiş satış iz kaydı olarak saklanır; silinemez.");
        // Lots are read before the items are deleted, because afterwards this query would find
        // none to refresh.
        var lotlar = db.KolonTam("SELECT DISTINCT `lot_id` FROM `satis_kalem` WHERE `satis_id` = ? AND `lot_id` IS NOT NULL", id);
        // The same undo of package changes that SatisSonra does, so the codes are free before the
        // items disappear.
        db.Sorgu("UPDATE `karekod` SET `durum` = 'stokta', `satis_id` = NULL WHERE `satis_id` = ? AND `durum` = 'satildi'", id);
        db.Sorgu("UPDATE `karekod` SET `durum` = 'satildi', `iade_satis_id` = NULL WHERE `iade_satis_id` = ? AND `durum` = 'iade_alindi'", id);
        db.Sorgu("DELETE FROM `satis_kalem` WHERE `satis_id` = ?", id);
        // Automatic cari movements of this sale are deleted; manual ones are kept but unlinked.
        db.Sorgu("DELETE FROM `cari_hareket` WHERE `satis_id` = ? AND `otomatik` = 1", id);
        db.Sorgu("UPDATE `cari_hareket` SET `satis_id` = NULL WHERE `satis_id` = ?", id);
        // Only pending or failed notifications are cancelled; sent ones cannot reach this point.
        db.Sorgu("UPDATE `bildirim` SET `durum` = 'iptal' WHERE `kaynak_tur` = 'satis' AND `kaynak_id` = ? AND `durum` IN ('bekliyor', 'hata')", id);
        db.Sorgu("UPDATE `uygulama_kaydi` SET `satis_id` = NULL WHERE `satis_id` = ?", id);
        // Lots and the recipe are refreshed after the deletes so their figures no longer count
        // this sale.
        foreach (var lotId in lotlar) LotYenile(app, lotId);
        if (!s.Bos("recete_id")) ReceteYenile(app, s.Tam("recete_id"));
    }

    #endregion
    #region Alış

    /// <summary>Gönderilmeden hemen önce. Alış faturası çiftçi ya da muhafaza deposu cariden yapılamaz.</summary>
    public static Kayit AlisOnce(Kayit a, Uygulama app)
    {
        var tedarikci = a.Bos("tedarikci_id") ? null : app.Bul("cari", a.Tam("tedarikci_id"));
        // The check runs only when a supplier is set; farmer and storage-depot caris are rejected.
        if (tedarikci != null && (tedarikci.Metin("tur") is "ciftci" or "muhafaza_deposu"))
            throw new Hata("Alış faturası tedarikçi ya da toptancı cariden yapılır.");
        return a;
    }

    /// <summary>Gönderildikten sonra: kalemlerin lotları yazılır ya da açılır, artık kullanılmayan hareketsiz lotlar silinir.</summary>
    public static void AlisSonra(Kayit a, Uygulama app)
    {
        var db = app.Db; var id = a.Id;
        var kalemLotlari = new List<long>();
        foreach (var k in app.Kalemler("alis", id))
        {
            var urun = k.Bos("urun_id") ? null : app.Bul("urun", k.Tam("urun_id"));
            if (urun == null) continue;
            // The net unit price after discount is rounded to 4 places. Price 100 with 15 percent
            // gives 85. It becomes the lot cost, and rounded to 2 places, the product's last
            // purchase price.
            var net = Yuvarla(k.Ondalik("birim_fiyat") * (1 - k.Ondalik("iskonto_yuzde") / 100m), 4);
            var lotNo = Metin(k["lot_no"]);
            // Without a lot number one is made as ALS{purchase id}-{item id}, for example
            // ALS12-40. An empty depot becomes "merkez".
            var veri = new Kayit { ["urun_id"] = urun.Id, ["lot_no"] = lotNo.Length > 0 ? lotNo : $"ALS{id}-{k.Id}", ["skt"] = k.Bos("skt") ? null : k["skt"], ["depo"] = a.Bos("depo") ? "merkez" : a.Metin("depo"), ["giris_miktar"] = k.Ondalik("miktar"), ["alis_birim_maliyet"] = net, ["sertifika_no"] = k.Bos("sertifika_no") ? null : k["sertifika_no"], ["alis_id"] = id, ["giris_tarihi"] = a["fatura_tarihi"] };
            // The item's lot is reused only if that lot row still exists. Otherwise a new lot is
            // created and its id is stored on the item.
            var lotId = !k.Bos("lot_id") && db.DegerTam("SELECT `id` FROM `lot` WHERE `id` = ?", k.Tam("lot_id")) != 0 ? k.Tam("lot_id") : 0;
            if (lotId != 0)
                app.Kaydet("lot", veri, lotId, null, SistemYazimi);
            else
            {
                lotId = app.Kaydet("lot", veri, null, null, SistemYazimi);
                db.Guncelle("alis_kalem", new Kayit { ["lot_id"] = lotId }, k.Id); // düzenlemede aynı lot kalır
            }
            // The kept lots are collected so the cleanup below deletes only lots of this purchase
            // that no item uses and no movement targets.
            kalemLotlari.Add(lotId);
            db.Guncelle("urun", new Kayit { ["son_alis_fiyati"] = Yuvarla(net, 2) }, urun.Id);
        }
        // Artık bu alışın kaleminde olmayan ve hedef lot olarak harekette geçmeyen lotlar silinir
        foreach (var lid in db.KolonTam("SELECT `id` FROM `lot` WHERE `alis_id` = ? AND `id` NOT IN (SELECT `hedef_lot_id` FROM `stok_hareket` WHERE `hedef_lot_id` IS NOT NULL)", id))
            if (!kalemLotlari.Contains(lid)) app.Sil("lot", lid);

        // Expected and scanned code counts and purchase notifications are updated after the lots
        // settle.
        AlisKarekodGuncelle(app, id);
    }

    /// <summary>Alış silinirken: alışın girişli lotları silinir. Bildirimi gitmiş alış silinemez; bekleyen bildirimler iptal edilir.</summary>
    public static void AlisSilOnce(Kayit a, Uygulama app)
    {
        if (BildirimGitti(app, "alis", a.Id)) throw new Hata("Mal alım bildirimi yapılmış alış silinemez.");
        // Only lots of this purchase with a positive entry quantity are deleted here.
        foreach (var lotId in app.Db.KolonTam("SELECT `id` FROM `lot` WHERE `alis_id` = ? AND `giris_miktar` > 0", a.Id))
            app.Sil("lot", lotId);
        app.Db.Sorgu("UPDATE `bildirim` SET `durum` = 'iptal' WHERE `kaynak_tur` = 'alis' AND `kaynak_id` = ? AND `durum` IN ('bekliyor', 'hata')", a.Id);
    }

    /// <summary>Alışın beklenen/okutulan karekod sayılarını ve mal alım bildirimlerini günceller.</summary>
    public static void AlisKarekodGuncelle(Uygulama app, long alisId)
    {
        var db = app.Db;
        var alis = db.Satir("SELECT * FROM `alis` WHERE `id` = ?", alisId);
        // A missing purchase returns quietly, with no counts or notifications written.
        if (alis == null) return;

        long okutulacak = 0; var sistemToplam = new Dictionary<string, decimal>();
        foreach (var k in app.Kalemler("alis", alisId))
        {
            var urun = k.Bos("urun_id") ? null : app.Bul("urun", k.Tam("urun_id"));
            // Products without code tracking add nothing to the expected scans or to the system
            // quantities.
            if (urun == null || urun.Bos("karekod_takibi")) continue;
            // Expected scans are the line quantity rounded to whole packages; e.g. 2.5 counts as 3,
            // since Yuvarla rounds halves away from zero.
            okutulacak += (long)Yuvarla(k.Ondalik("miktar"), 0);                     // ambalaj adedi
            var sistem = BildirimSistemi(urun);
            // The quantity is summed per notification system; products with no system add only to
            // the scan count.
            if (sistem != null) sistemToplam[sistem] = sistemToplam.GetValueOrDefault(sistem) + k.Ondalik("miktar");
        }
        // Scanned codes are counted from the karekod table, whatever their current status.
        var okutulan = db.DegerTam("SELECT COUNT(*) FROM `karekod` WHERE `alis_id` = ?", alisId);
        db.Guncelle("alis", new Kayit { ["beklenen_karekod"] = okutulacak, ["okutulan_karekod"] = okutulan }, alisId);

        var tedarikciId = alis.Tam("tedarikci_id");
        // For each system, codes are counted by product type (bku or gubre), and the quantity
        // comes from the line sums; the invoice date gives the time.
        foreach (var (sistem, urunTur) in new[] { ("BKUTS", "bku"), ("GTS", "gubre") })
        {
            var adet = db.DegerTam("SELECT COUNT(*) FROM `karekod` kr JOIN `urun` u ON u.`id` = kr.`urun_id` WHERE kr.`alis_id` = ? AND u.`tur` = ?", alisId, urunTur);
            BildirimYaz(app, sistem, "mal_alim", "alis", alisId, tedarikciId, adet, sistemToplam.GetValueOrDefault(sistem), miladZaman: Zaman(alis["fatura_tarihi"]));
        }
        KaynakBildirimDurumu(app, "alis", alisId);
    }

    /// <summary>Depo kabulü: okutulan karekodlar alış kalemlerine (GTIN ve lot eşleşmesiyle, kalem miktarı kadar) 'stokta' olarak yazılır. Çözülemeyen, mükerrer ya da fazla kodlar hata olarak döner.</summary>
    public static KabulSonucu KarekodKabul(Uygulama app, long alisId, IReadOnlyList<string> kodlar)
    {
        var db = app.Db;
        var sonuc = new KabulSonucu();
        // An unknown purchase returns a single error and adds nothing.
        if (app.Bul("alis", alisId) == null) { sonuc.Hatalar.Add("Alış bulunamadı."); return sonuc; }
        var kap = new List<KabulKapasitesi>();
        foreach (var k in app.Kalemler("alis", alisId))
        {
            var urun = k.Bos("urun_id") ? null : app.Bul("urun", k.Tam("urun_id"));
            if (urun == null || urun.Bos("karekod_takibi") || k.Bos("lot_id")) continue;
            // Free capacity is the rounded line quantity minus codes already stored for that lot
            // and purchase; 10 packages with 7 scanned leave 3. Lines without a lot are left out,
            // so their codes read as not on the invoice.
            kap.Add(new KabulKapasitesi { Kalem = k, Urun = urun, Bos = (long)Yuvarla(k.Ondalik("miktar"), 0) - db.DegerTam("SELECT COUNT(*) FROM `karekod` WHERE `lot_id` = ? AND `alis_id` = ?", k.Tam("lot_id"), alisId) });
        }
        // The code loop and the final count refresh both run inside db.Islem.
        db.Islem(() =>
        {
            foreach (var metin in kodlar)
            {
                var c = KarekodCoz(metin);
                // A code must decode with a GTIN to be accepted.
                if (c == null || !c.Karekod || c.Gtin == null) { sonuc.Hatalar.Add($"{metin}: karekod çözülemedi (GTIN ve seri numarası gerekli)."); continue; }
                var anahtar = KarekodAnahtar(metin);
                // A code already stored in the karekod table is reported as a duplicate and
                // skipped.
                if (db.DegerTam("SELECT `id` FROM `karekod` WHERE `karekod` = ?", anahtar) != 0) { sonuc.Hatalar.Add($"{metin}: mükerrer — bu ambalaj daha önce okutulmuş."); continue; }
                KabulKapasitesi? hedef = null; var dolu = false;
                // A line matches on equal GTIN, and on lot as well unless the code has no lot. The
                // lot is compared case-insensitively with the trimmed line value, and the first
                // match with space left wins.
                foreach (var c2 in kap)
                    if (Gtin(c2.Urun.Metin("barkod_gtin")) == c.Gtin && (string.IsNullOrEmpty(c.Lot) || string.Equals(c2.Kalem.Metin("lot_no").Trim(), c.Lot, StringComparison.OrdinalIgnoreCase)))
                    {
                        if (c2.Bos <= 0) dolu = true; else { hedef = c2; break; }
                    }
                // A full matching line reports overflow; no match at all reports a product or lot
                // not on the invoice.
                if (hedef == null) { sonuc.Hatalar.Add(dolu ? $"{metin}: fazla — faturadaki adet doldu." : $"{metin}: bu faturada olmayan ürün ya da lot."); continue; }
                // A different expiry date only adds a warning; the code is still accepted.
                if (c.Skt != null && !hedef.Kalem.Bos("skt") && c.Skt != Gun(hedef.Kalem["skt"])) sonuc.Uyarilar.Add($"{metin}: karekoddaki SKT ({Tr.TarihBicim(c.Skt)}) faturadaki SKT ile farklı.");
                app.Kaydet("karekod", new Kayit { ["karekod"] = anahtar, ["gtin"] = c.Gtin, ["seri_no"] = c.Seri, ["urun_id"] = hedef.Urun.Id, ["lot_id"] = hedef.Kalem.Tam("lot_id"), ["alis_id"] = alisId, ["durum"] = "stokta", ["okutma_zamani"] = Tr.Simdi() }, null, null, SistemYazimi);
                // Capacity drops with each accepted code, so later codes in the same batch fill
                // the next line.
                hedef.Bos--; sonuc.Eklenen++;
            }
            AlisKarekodGuncelle(app, alisId); // okutulan sayısı + bildirimler
        });
        return sonuc;
    }

    #endregion
    #region Stok hareketi

    /// <summary>Kaydetten hemen önce: lot, miktar, hedef depo ve karekod denetimi.</summary>
    public static Kayit StokOnce(Kayit h, Kayit? eski, Uygulama app)
    {
        var lot = h.Bos("lot_id") ? null : app.Bul("lot", h.Tam("lot_id"));
        if (lot == null) throw new Hata("Lot seçin.");
        // A movement already reported to the ministry cannot be edited.
        if (eski != null && BildirimGitti(app, "stok_hareket", eski.Id)) throw new Hata("Bakanlığa bildirilmiş stok hareketi değiştirilemez.");
        // The product is always taken from the lot, whatever the caller sent.
        h["urun_id"] = lot.Tam("urun_id");
        var m = h.Ondalik("miktar"); var tur = h.Metin("tur"); h["tur"] = tur;
        // Only a count difference may be negative, and one whose size is below 0.0001 is rejected
        // as zero.
        if (tur != "sayim_farki" && m <= 0) throw new Hata("Miktar sıfırdan büyük olmalı (yalnızca sayım farkı eksi olabilir).");
        if (tur == "sayim_farki" && Math.Abs(m) < 0.0001m) throw new Hata("Sayım farkı sıfır olamaz.");
        if (tur == "depo_transfer" && (h.Bos("hedef_depo") || h.Metin("hedef_depo") == lot.Metin("depo")))
            throw new Hata("Transferde lotun bulunduğu depodan farklı bir hedef depo seçin.");
        // For a return to supplier without a supplier, the supplier of the purchase that created
        // the lot is used, or null.
        if (tur == "tedarikciye_iade" && h.Bos("tedarikci_id")) h["tedarikci_id"] = lot.Bos("alis_id") ? null : app.Bul("alis", lot.Tam("alis_id"))?["tedarikci_id"];

        // Karekod takipli üründe çıkış miktarı okutulan adetin kendisidir
        var urunK = app.Bul("urun", lot.Tam("urun_id"));
        var kodlar = Satirlar(h["karekodlar"]);
        // For tracked products and exit types, the code count must equal the rounded quantity; a
        // quantity of 4 needs 4 codes.
        if (urunK != null && !urunK.Bos("karekod_takibi") && Icinde(tur, CikisTurleri) && kodlar.Count != Yuvarla(m, 0))
            throw new Hata($"{urunK.Metin("ad")} karekod takipli: {Tr.SayiKisa(m, 4)} ambalaj için {Tr.SayiKisa(m, 4)} karekod girin (girilen {kodlar.Count}).");
        foreach (var k in kodlar)
        {
            // Each code must exist and sit on the expected lot; the next lines pick that lot.
            var kayit = KarekodBul(app, k);
            // Düzenlemede bu hareketin kendi karekodu eski lotta (transferde eski hedef lotta) kayıtlı olabilir
            var esKayit = eski != null && kayit != null && kayit.Tam("hareket_id") == eski.Id;
            // When editing, the movement's own codes are checked against the old lot (for a transfer,
            // its old target lot) and accepted whatever their status, since they were already moved by it.
            if (kayit == null || kayit.Tam("lot_id") != (esKayit ? eski!.Tam(eski.Metin("tur") == "depo_transfer" ? "hedef_lot_id" : "lot_id") : lot.Id)) throw new Hata($"Karekod bu lotta kayıtlı değil: {k}");
            var d = kayit.Metin("durum");
            // Codes that are not this movement's own must be in stock or returned; the error shows
            // the status label from KarekodDurum when one exists.
            if (d is not ("stokta" or "iade_alindi") && !esKayit)
                throw new Hata($"Karekod stokta değil ({(KarekodDurum.TryGetValue(d, out var dt) ? dt : d)}): {k}");
        }

        // The approver is set to the current user only when none was given.
        h["onaylayan_id"] ??= app.Kimlik.KullaniciId;
        // The old lot and target lot are stored under "stok:{id}" for the step that runs after
        // saving.
        if (eski != null) BellekYaz($"stok:{eski.Id}", new StokBellegi { Lot = eski.Tam("lot_id"), Hedef = eski.Tam("hedef_lot_id") }); // eski hareketin lotları sonraki adım için not edilir
        return h;
    }

    #endregion
}
