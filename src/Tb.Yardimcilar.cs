/*
 * Static helpers hold the save and delete hooks for stock movements, parcels, products,
 * prescriptions, field visits and application records, along with the text, date, setting, barcode
 * and dose utilities those hooks share. The stock movement hooks first return karekod rows to the
 * source lot, then reassign them by movement type. For transfers they create or reuse a target
 * lot, then recompute every affected lot and queue or cancel notification rows. StokSilOnce hands
 * the lot and target lot to StokSilSonra through a keyed memory that BellekYaz writes and BellekAl
 * consumes once, so the before-delete hook must run first for the same record. The before-save
 * hooks check parcel ownership and date order, fill defaults, and throw Hata to reject a save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CY.Veri;

namespace TarlaBayi
{
    /// <summary>Uygulamaya özel yardımcılar.</summary>
    public static partial class Tb
    {
        /// <summary>Stok hareketi kaydı bakanlık bildirimi ve karekod akışına bağlanır.</summary>
        public static void StokSonra(Kayit h, Kayit eski, Uygulama app)
        {
            var db = app.Db;
            var id = h.Id;
            // A value stored under "stok:"+id holds the movement's earlier lot and target lot.
            // BellekAl removes it as it reads it, and an empty StokBellegi (zeros) is used when no
            // value was stored.
            var bellek = BellekAl<StokBellegi>("stok:" + id.ToString(Inv)) ?? new StokBellegi();
            var lot = app.Bul("lot", h.Tam("lot_id"));
            // The earlier lot is preferred, so codes return to the lot they came from when an edit
            // changes lot_id.
            var kaynakLot = bellek.Lot != 0 ? bellek.Lot : h.Tam("lot_id");

            // Every karekod tied to this movement first goes back to 'stokta' on the source lot.
            // The loop below then reapplies only the codes still listed, so codes removed in an
            // edit are released.
            db.Sorgu("UPDATE `karekod` SET `durum` = 'stokta', `lot_id` = ?, `hareket_id` = NULL WHERE `hareket_id` = ?",
                kaynakLot, id);

            var hedef = h.Tam("hedef_lot_id");
            var tur = h.Metin("tur");
            if (tur == "depo_transfer")
            {
                // An existing target lot is reused and moved to the new depot; otherwise a new lot
                // is opened below.
                if (hedef != 0 && db.DegerTam("SELECT `id` FROM `lot` WHERE `id` = ?", hedef) != 0)
                {
                    db.Guncelle("lot", new Kayit
                    {
                        ["depo"] = h["hedef_depo"],
                        ["urun_id"] = lot["urun_id"]
                    }, hedef);
                }
                else
                {
                    // The new lot copies the source lot's product, batch, dates, cost and
                    // certificate, but starts with a giris_miktar of 0. Its id is then written
                    // back to hedef_lot_id so later edits reuse it.
                    hedef = app.Kaydet("lot", new Kayit
                    {
                        ["urun_id"] = lot["urun_id"],
                        ["lot_no"] = lot["lot_no"],
                        ["uretim_tarihi"] = lot["uretim_tarihi"],
                        ["skt"] = lot["skt"],
                        ["depo"] = h["hedef_depo"],
                        ["giris_miktar"] = 0,
                        ["alis_birim_maliyet"] = lot["alis_birim_maliyet"],
                        ["sertifika_no"] = lot["sertifika_no"],
                        ["alis_id"] = lot["alis_id"],
                        ["giris_tarihi"] = h["tarih"],
                        ["aciklama"] = h.Metin("hareket_no") + " transferiyle açıldı"
                    }, null, null, SistemYazimi);
                    db.Guncelle("stok_hareket", new Kayit { ["hedef_lot_id"] = hedef }, id);
                }
            }
            else if (hedef != 0)
            {
                // Movement types other than transfers must not keep a target lot. Clearing it here
                // (and in hedef) lets an edit from a transfer to another type drop the old link.
                db.Guncelle("stok_hareket", new Kayit { ["hedef_lot_id"] = null }, id);
                hedef = 0;
            }

            // Disposal types map to 'fire', supplier returns to 'tedarikciye_iade' and transfers
            // to 'stokta'. Any other type leaves the codes as released at the reset step.
            string durum = tur == "fire_deaktivasyon" || tur == "imha" ? "fire"
                : tur == "tedarikciye_iade" ? "tedarikciye_iade"
                : tur == "depo_transfer" ? "stokta" : null;
            if (durum != null)
            {
                // Codes are read from the karekodlar text, split on new lines, commas and
                // semicolons. Codes with no matching karekod row are skipped without error.
                foreach (var kod in Satirlar(h["karekodlar"]))
                {
                    var satir = KarekodBul(app, kod);
                    if (satir == null)
                    {
                        continue;
                    }
                    // A transfer moves each code onto the target lot; the other types keep the
                    // code's own lot and only change its status and movement link.
                    db.Sorgu("UPDATE `karekod` SET `durum` = ?, `lot_id` = ?, `hareket_id` = ? WHERE `id` = ?",
                        durum, tur == "depo_transfer" ? hedef : satir.Tam("lot_id"), id, satir.Id);
                }
            }

            // Each lot touched before or after the edit is recomputed once, with zeros and
            // duplicates dropped. For example, an edit from lot 5 to lot 7 with target 9 and an
            // old target of 9 recomputes 7, 5 and 9.
            foreach (var lotId in new[] { h.Tam("lot_id"), bellek.Lot, hedef, bellek.Hedef }
                .Where(x => x != 0).Distinct())
            {
                LotYenile(app, lotId);
            }
            // A target lot that this movement no longer uses is deleted only if BosTransferLotuSil
            // finds it empty and unreferenced.
            if (bellek.Hedef != 0 && bellek.Hedef != hedef)
            {
                BosTransferLotuSil(app, bellek.Hedef);
            }

            var urun = app.Bul("urun", lot.Tam("urun_id"));
            // Only products with karekod tracking get a notification system; see BildirimSistemi.
            var bildirimSistemi = urun != null ? BildirimSistemi(urun) : null;
            string bildirimTuru = tur == "fire_deaktivasyon" || tur == "imha" ? "fire_deaktivasyon"
                : tur == "tedarikciye_iade" ? "iade"
                : tur == "depo_transfer" ? "transfer" : null;
            // On an edit, pending or failed notifications for a different operation are cancelled.
            // When the new type needs no notification, the comparison is with an empty string, so
            // every pending or failed one for this movement is cancelled.
            if (eski != null)
            {
                db.Sorgu("UPDATE `bildirim` SET `durum` = 'iptal' WHERE `kaynak_tur` = 'stok_hareket' AND `kaynak_id` = ? AND `islem` <> ? AND `durum` IN ('bekliyor', 'hata')",
                    id, bildirimTuru ?? "");
            }
            if (bildirimSistemi != null && bildirimTuru != null)
            {
                // The supplier is passed only when set. The count is the number of listed codes,
                // the quantity is sent as an absolute value, and the time comes from Zaman.
                BildirimYaz(app, bildirimSistemi, bildirimTuru, "stok_hareket", id,
                    h.Bos("tedarikci_id") ? null : h.Tam("tedarikci_id"),
                    Satirlar(h["karekodlar"]).Count, Math.Abs(h.Ondalik("miktar")), "", Zaman(h["tarih"]));
            }
            KaynakBildirimDurumu(app, "stok_hareket", id);
        }

        /// <summary>Transfer hedef lotunda hareket yoksa boş lot temizliği.</summary>
        public static void BosTransferLotuSil(Uygulama app, long lotId)
        {
            var db = app.Db;
            var l = db.Satir("SELECT * FROM `lot` WHERE `id` = ?", lotId);
            // The lot is removed only when it has no entry quantity and no sale line, movement (as
            // source or target) or karekod row refers to it.
            if (l != null && l.Ondalik("giris_miktar") == 0m
                && db.DegerTam("SELECT COUNT(*) FROM `satis_kalem` WHERE `lot_id` = ?", lotId) == 0
                && db.DegerTam("SELECT COUNT(*) FROM `stok_hareket` WHERE `lot_id` = ? OR `hedef_lot_id` = ?", lotId, lotId) == 0
                && db.DegerTam("SELECT COUNT(*) FROM `karekod` WHERE `lot_id` = ?", lotId) == 0)
            {
                db.SilId("lot", lotId);
            }
        }

        /// <summary>Bakanlığa gitmiş stok hareketi silinmez; transfer hedef lotu kullanılmışsa geri açılamaz.</summary>
        public static void StokSilOnce(Kayit h, Uygulama app)
        {
            var db = app.Db;
            long id = h.Id;
            // A movement whose notification has already been sent cannot be deleted.
            if (BildirimGitti(app, "stok_hareket", id))
            {
                throw new Hata("Bakanlığa bildirilmiş stok hareketi silinemez.");
            }
            // If sales were made from the lot the transfer opened, deleting the transfer is
            // refused.
            if (!h.Bos("hedef_lot_id") && db.DegerTam("SELECT COUNT(*) FROM `satis_kalem` WHERE `lot_id` = ?",
                    h.Tam("hedef_lot_id")) != 0)
            {
                throw new Hata("Transferle açılan lottan satış yapılmış; transfer silinemez. Ters yönde yeni transfer girin.");
            }

            // Codes are released to the movement's lot and pending notifications are cancelled
            // before the row is deleted. The lot and target are then saved for StokSilSonra, which
            // runs after the row is gone.
            db.Sorgu("UPDATE `karekod` SET `durum` = 'stokta', `lot_id` = ?, `hareket_id` = NULL WHERE `hareket_id` = ?",
                h.Tam("lot_id"), id);
            db.Sorgu("UPDATE `bildirim` SET `durum` = 'iptal' WHERE `kaynak_tur` = 'stok_hareket' AND `kaynak_id` = ? AND `durum` IN ('bekliyor', 'hata')", id);
            BellekYaz("stok_sil:" + id.ToString(Inv), new StokBellegi { Lot = h.Tam("lot_id"), Hedef = h.Tam("hedef_lot_id") });
        }

        public static void StokSilSonra(Kayit h, Uygulama app)
        {
            // If no value was saved by StokSilOnce, the deleted record's own fields are used
            // instead.
            var sil = BellekAl<StokBellegi>("stok_sil:" + h.Id.ToString(Inv))
                ?? new StokBellegi { Lot = h.Tam("lot_id"), Hedef = h.Tam("hedef_lot_id") };
            if (sil.Lot != 0)
            {
                LotYenile(app, sil.Lot);
            }
            if (sil.Hedef != 0)
            {
                // The target lot is recomputed before the emptiness check, so its state reflects
                // the deleted movement.
                LotYenile(app, sil.Hedef);
                BosTransferLotuSil(app, sil.Hedef);
            }
        }

        #region Parsel
        /// <summary>Parsel adı boşsa ada / parsel bilgisinden otomatik üretilir.</summary>
        public static Kayit ParselOnce(Kayit p)
        {
            // The name is built only when the user left it blank. For example, mahalle "Merkez",
            // ada 12 and parsel 3 give "Merkez Ada 12 / Parsel 3"; with every part empty the name
            // is "Parsel".
            if (Metin(p["parsel_adi"]).Length == 0)
            {
                string ad = ((p.Bos("mahalle") ? string.Empty : p.Metin("mahalle") + " ")
                    + (p.Bos("ada") ? string.Empty : "Ada " + p.Metin("ada"))
                    + (p.Bos("parsel_no") ? string.Empty : " / Parsel " + p.Metin("parsel_no"))).Trim();
                p["parsel_adi"] = ad.Length > 0 ? ad : "Parsel";
            }
            return p;
        }

        public static void ParselSilOnce(Kayit p, Uygulama app)
        {
            var kosul = new Kosul { ["parsel_id"] = p.Id };
            // Any sale, application record or prescription pointing at the parcel blocks deletion.
            if (app.Say("satis", kosul) != 0 || app.Say("uygulama_kaydi", kosul) != 0
                || app.Say("recete", kosul) != 0)
            {
                throw new Hata("Satış, reçete ya da uygulama kaydı olan parsel silinemez; pasife alın.");
            }
        }
        #endregion

        #region Ürün / Reçete / Uygulama
        /// <summary>Barkod GTIN-14'e çevrilir; başka üründe tanımlıysa hata verilir.</summary>
        public static Kayit UrunOnce(Kayit u, Kayit eski, Uygulama app)
        {
            string barkod = Metin(u["barkod_gtin"]);
            // A blank barcode is stored as null; otherwise it is normalised by Gtin, so "12345678"
            // becomes "00000012345678" before the uniqueness check.
            u["barkod_gtin"] = barkod.Length > 0 ? Gtin(barkod) : null;
            // The record's own id is excluded, so re-saving a product with an unchanged barcode is
            // allowed. For a new product, eski is null and id 0 is used.
            if (!u.Bos("barkod_gtin") && app.Db.DegerTam(
                    "SELECT `id` FROM `urun` WHERE `barkod_gtin` = ? AND `id` <> ?",
                    u.Metin("barkod_gtin"), eski == null ? 0 : eski.Id) != 0)
            {
                throw new Hata("Bu barkod / GTIN başka bir ürün kartında tanımlı.");
            }
            if (u.Metin("tur") != "gubre")
            {
                // The nitrate-controlled flag is kept only for products whose tur is "gubre".
                u["nitratli_kontrollu"] = 0;
            }
            return u;
        }

        public static void UrunSilOnce(Kayit u, Uygulama app)
        {
            var kosul = new Kosul { ["urun_id"] = u.Id };
            // Lots, sale lines or purchase lines referring to the product block deletion;
            // otherwise its dose rows are deleted first.
            if (app.Say("lot", kosul) != 0 || app.Say("satis_kalem", kosul) != 0 || app.Say("alis_kalem", kosul) != 0)
            {
                throw new Hata("Stok ya da satış hareketi olan ürün silinemez; pasife alın.");
            }
            app.Db.Sorgu("DELETE FROM `urun_doz` WHERE `urun_id` = ?", u.Id);
        }

        public static Kayit ReceteOnce(Kayit r, Uygulama app)
        {
            var p = r.Bos("parsel_id") ? null : app.Bul("parsel", r.Tam("parsel_id"));
            // The chosen parcel must belong to the same cari as the prescription.
            if (p != null && p.Tam("cari_id") != r.Tam("cari_id"))
            {
                throw new Hata("Seçilen parsel bu çiftçiye ait değil.");
            }
            if (p != null && r.Bos("bitki"))
            {
                r["bitki"] = p["ekili_urun"];
            }
            // Dates are compared as Y-m-d text with Kars, so the end date may equal the
            // prescription date but not precede it.
            if (!r.Bos("gecerlilik_bitis") && !r.Bos("tarih") && Kars(Gun(r["gecerlilik_bitis"]), Gun(r["tarih"])) < 0)
            {
                throw new Hata("Geçerlilik bitişi reçete tarihinden önce olamaz.");
            }
            return r;
        }

        public static Kayit SahaZiyaretOnce(Kayit z, Uygulama app)
        {
            var p = z.Bos("parsel_id") ? null : app.Bul("parsel", z.Tam("parsel_id"));
            if (p != null && p.Tam("cari_id") != z.Tam("cari_id"))
            {
                throw new Hata("Seçilen parsel bu çiftçiye ait değil.");
            }
            if (!z.Bos("sonraki_kontrol") && !z.Bos("tarih")
                && Kars(Gun(z["sonraki_kontrol"]), Gun(z["tarih"])) < 0)
            {
                throw new Hata("Sonraki kontrol ziyaret tarihinden önce olamaz.");
            }
            return z;
        }

        /// <summary>Çiftçi eksikliği, doz tablosu ve güvenli hasat tarihi tek yerde.</summary>
        public static Kayit UygulamaKaydiOnce(Kayit u, Uygulama app)
        {
            var p = u.Bos("parsel_id") ? null : app.Bul("parsel", u.Tam("parsel_id"));
            // A parcel conflicts only when both a cari and a parcel are given; a missing cari is
            // filled in from the parcel below.
            if (p != null && !u.Bos("cari_id") && p.Tam("cari_id") != u.Tam("cari_id"))
            {
                throw new Hata("Seçilen parsel bu çiftçiye ait değil.");
            }
            if (p != null && u.Bos("cari_id"))
            {
                u["cari_id"] = p["cari_id"];
            }

            if (u.Bos("urun_doz_id") && p != null && !u.Bos("urun_id"))
            {
                // With no dose row chosen, the first dose row for this product and the parcel's
                // planted crop is used, if one exists.
                u["urun_doz_id"] = UrunDoz(app, u.Tam("urun_id"), p.Metin("ekili_urun"))?.Id;
            }
            var doz = u.Bos("urun_doz_id") ? null : app.Bul("urun_doz", u.Tam("urun_doz_id"));
            if (doz != null && doz.Tam("urun_id") != u.Tam("urun_id"))
            {
                throw new Hata("Seçilen doz satırı bu ürüne ait değil.");
            }
            if (doz != null)
            {
                if (Cevir.NullVeyaBos(u["bekleme_suresi_gun"]))
                {
                    u["bekleme_suresi_gun"] = doz.Tam("bekleme_suresi_gun");
                }
                if (Cevir.NullVeyaBos(u["doz_dekar"]))
                {
                    // Per-100-litre doses are converted to per-dekar doses using the dose's water
                    // amount, defaulting to 100 litres. For example, 50 ml per 100 lt with 40
                    // lt/da gives 20 ml/da, rounded to 3 decimals; with no water value the dose is
                    // unchanged.
                    decimal suMiktari = doz.Ondalik("su_miktari_lt_da");
                    var suMik = suMiktari != 0 ? suMiktari : 100m;
                    var birim = doz.Metin("doz_birim");
                    u["doz_dekar"] = (birim == "ml_100lt" || birim == "g_100lt")
                        ? Yuvarla(doz.Ondalik("doz") * suMik / 100m, 3)
                        : doz.Ondalik("doz");
                }
            }
            if (Cevir.NullVeyaBos(u["uygulanan_alan_dekar"]) && p != null)
            {
                u["uygulanan_alan_dekar"] = p.Ondalik("alan_dekar");
            }
            // The safe harvest date is the application date advanced by the waiting days through
            // Tr.TarihEkle. It is cleared when either value is missing.
            u["guvenli_hasat_tarihi"] = (!u.Bos("uygulama_tarihi") && !Cevir.NullVeyaBos(u["bekleme_suresi_gun"]))
                ? Tr.TarihEkle(Gun(u["uygulama_tarihi"]), (int)u.Tam("bekleme_suresi_gun"), "day") : null;
            return u;
        }
        #endregion

        #region Yardımcı
        /// <summary>
        /// Null and DBNull become an empty string; other values are converted and trimmed.
        /// </summary>
        public static string Metin(object x) => x == null || x is DBNull ? string.Empty : Cevir.Metin(x).Trim();

        /// <summary>
        /// Allowed for administrators, and also when no user is set on the identity.
        /// </summary>
        public static bool Yetkili(Uygulama app) => app.Kimlik.Yonetici || app.Kimlik.Kullanici == null;

        public static string Rol(Uygulama app) => app.Kimlik.Rol;

        public static decimal Yuvarla(decimal x, int basamak) => Math.Round(x, basamak, MidpointRounding.AwayFromZero);

        /// <summary>Tarih / tarih-saat değerinden gün (Y-m-d) kısmı.</summary>
        public static string Gun(object s)
        {
            string metin = s == null || s is DBNull ? string.Empty : Cevir.Metin(s);
            // Date-time text is cut to its first ten characters; shorter text is returned as is.
            return metin.Length < 10 ? metin : metin.Substring(0, 10);
        }

        public static bool Icinde(string x, IEnumerable<string> liste) => x != null && liste.Contains(x);

        /// <summary>Tarih gibi dizge karşılaştırması.</summary>
        public static int Kars(string a, string b) => string.CompareOrdinal(a ?? string.Empty, b ?? string.Empty);

        /// <summary>
        /// Returns the earlier of two Y-m-d strings.
        /// </summary>
        public static string MinMetin(string a, string b) => Kars(a, b) > 0 ? b : a;

        /// <summary>Yılın verilen ayının son günü.</summary>
        public static string AySonu(int yil, int ay) => new DateTime(yil, ay, DateTime.DaysInMonth(yil, ay)).ToString("yyyy-MM-dd", Inv);

        /// <summary>Tarihe saniye ekler.</summary>
        public static string SaniyeEkle(string zaman, long saniye) =>
            (Cevir.Tarih(zaman) ?? Saat.Simdi).AddSeconds(saniye).ToString("yyyy-MM-dd HH:mm:ss", Inv);

        /// <summary>Metnin başındaki sayıyı okur (ör. "5 kg" → 5.0); sayı değilse 0.</summary>
        public static decimal SayiOku(object x)
        {
            if (x == null || x is DBNull)
            {
                return 0m;
            }
            if (Cevir.SayiTuruMu(x))
            {
                return Cevir.Ondalik(x);
            }
            // A comma is treated as a decimal point and only a leading number is read. For
            // example, "5,5 kg" gives 5.5, while "kg 5" gives 0.
            var s = Cevir.Metin(x).Trim().Replace(',', '.');
            var m = Regex.Match(s, @"^[+-]?(\d+(\.\d*)?|\.\d+)");
            return m.Success && decimal.TryParse(m.Value, System.Globalization.NumberStyles.Float, Inv, out var v) ? v : 0m;
        }
        #endregion

        #region Sınıf belleği / ayar
        /// <summary>Bellek iş parçacığına özeldir; yazan ve okuyan aynı iş parçacığında kalır.</summary>
        public static void BellekYaz(string anahtar, object deger) =>
            (_bellek ?? (_bellek = new Dictionary<string, object>()))[anahtar] = deger;

        /// <summary>
        /// Reading removes the entry, so a value written by BellekYaz is returned once and later
        /// reads get null. A stored value of another type also yields null.
        /// </summary>
        public static T BellekAl<T>(string anahtar) where T : class =>
            _bellek != null && _bellek.Remove(anahtar, out var d) ? d as T : null;

        /// <summary>
        /// Splits on runs of new lines, semicolons and commas and drops blanks, so "a, b;;c" gives
        /// a, b and c.
        /// </summary>
        public static List<string> Satirlar(object metin) =>
            Regex.Split(Metin(metin), @"[\r\n;,]+")
            .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

        public static object Ayar(Uygulama app, string k, object v = null)
        {
            var d = app.SektorAyar(k, v);
            // A null or empty-string setting falls back to the given default.
            return d == null || (d as string)?.Length == 0 ? v : d;
        }

        public static decimal AyarOndalik(Uygulama app, string k, decimal v) => Cevir.Ondalik(Ayar(app, k, v));

        public static long AyarTam(Uygulama app, string k, long v) => Cevir.Tam(Ayar(app, k, v));

        public static bool AyarBool(Uygulama app, string k) => Cevir.Bool(Ayar(app, k, 0));

        /// <summary>Tarih boş ya da bugünse "şimdi", değilse o günün saat 17:00:00'ı.</summary>
        public static string Zaman(object tarih)
        {
            var g = Gun(tarih);
            // Today's or an empty date gives the current time from Tr.Simdi; any other day is
            // fixed at 17:00:00.
            return g.Length == 0 || g == Tr.Bugun() ? Tr.Simdi() : g + " 17:00:00";
        }
        #endregion

        #region Barkod
        /// <summary>Ürün barkodunu GTIN-14 biçimine çevirir.</summary>
        public static string Gtin(string g)
        {
            // All non-digits are dropped. An empty result gives null, and more than 14 digits are
            // returned unpadded.
            string ham = Regex.Replace(g ?? string.Empty, @"\D", string.Empty);
            if (ham.Length == 0 || ham.Length > 14)
            {
                return ham.Length == 0 ? null : ham;
            }
            // Leading zeros are stripped and the number is padded to 14 digits; all zeros give
            // fourteen zeros.
            string temiz = ham.TrimStart('0');
            return (temiz.Length == 0 ? "0" : temiz).PadLeft(14, '0');
        }

        /// <summary>
        /// Returns empty text when the start is past the end and clips the length to what remains.
        /// </summary>
        static string Sub(string s, int bas, int? uzunluk = null) =>
            bas >= s.Length ? string.Empty : (uzunluk == null ? s.Substring(bas) : s.Substring(bas, Math.Min(uzunluk.Value, s.Length - bas)));

        /// <summary>GS1 karekodunu çözümler; parantezli ve ham AI anahtarları kabul edilir.</summary>
        public static KarekodBilgi KarekodCoz(string kod)
        {
            kod = kod.Trim();
            if (kod.Length == 0)
            {
                return null;
            }
            var tespitler = new Dictionary<string, string>();
            if (kod.Contains('('))
            {
                // In bracketed form, each "(AI)value" pair is read up to the next "(". A repeated
                // AI keeps its last value.
                foreach (Match m in Regex.Matches(kod, @"\((\d{2,4})\)([^(]*)"))
                {
                    tespitler[m.Groups[1].Value] = m.Groups[2].Value.Trim();
                }
            }
            else if (Regex.IsMatch(kod, @"^01\d{14}"))
            {
                // The raw form must start with AI 01 and 14 digits. AIs 01 and 17 have fixed
                // lengths, while 21 and 10 run to the next \x1D separator or the end. An unknown
                // AI stops parsing, and at most 8 fields are read.
                string geri = kod;
                int emniyet = 0;
                while (geri.Length > 0 && emniyet++ < 8)
                {
                    string ai = Sub(geri, 0, 2);
                    if (ai == "01") { tespitler["01"] = Sub(geri, 2, 14); geri = Sub(geri, 16); }
                    else if (ai == "17") { tespitler["17"] = Sub(geri, 2, 6); geri = Sub(geri, 8); }
                    else if (ai == "21" || ai == "10")
                    {
                        int fn1 = geri.Length > 2 ? geri.IndexOf('\x1D', 2) : -1;
                        tespitler[ai] = fn1 < 0 ? Sub(geri, 2) : Sub(geri, 2, fn1 - 2);
                        geri = fn1 < 0 ? string.Empty : Sub(geri, fn1 + 1);
                    }
                    else break;
                }
            }
            else if (Regex.IsMatch(kod, @"^\d{8,14}$"))
            {
                // A string of 8 to 14 digits alone is taken as a plain GTIN with no serial.
                return new KarekodBilgi(Gtin(kod), null, null, null, false);
            }
            else
            {
                // Other text is kept whole in the second field with the final flag true;
                // KarekodAnahtar then falls back to the trimmed text.
                return new KarekodBilgi(null, kod, null, null, true);
            }

            string son = null;
            if (tespitler.TryGetValue("17", out var tarih) && tarih.Length > 0)
            {
                var m = Regex.Match(tarih, @"^(\d{2})(\d{2})(\d{2})$");
                if (m.Success)
                {
                    // The YYMMDD expiry is read in the 2000s. Day "00" means the month's last day
                    // and gives null for a month outside 1–12; other days are copied into Y-m-d
                    // text without checks.
                    int yil = 2000 + int.Parse(m.Groups[1].Value, Inv), ay = int.Parse(m.Groups[2].Value, Inv);
                    son = m.Groups[3].Value == "00" ? (ay >= 1 && ay <= 12 ? AySonu(yil, ay) : null)
                        : "20" + m.Groups[1].Value + "-" + m.Groups[2].Value + "-" + m.Groups[3].Value;
                }
            }
            tespitler.TryGetValue("01", out var gtin);
            tespitler.TryGetValue("21", out var seri);
            tespitler.TryGetValue("10", out var parti);
            // The final flag is true only when a serial (AI 21) was found.
            return new KarekodBilgi(gtin?.Length > 0 ? Gtin(gtin) : null, seri, parti, son, seri?.Length > 0);
        }

        /// <summary>Eşsizlik ve bildirim eşlemesi için karekod GTIN+seri biçimine indirgenir.</summary>
        public static string KarekodAnahtar(string kod)
        {
            var c = KarekodCoz(kod);
            // Bracketed and raw forms of the same code reduce to "(01)gtin(21)serial", so they
            // match one stored row; codes without both parts are kept as trimmed text.
            return c != null && !string.IsNullOrEmpty(c.Gtin) && !string.IsNullOrEmpty(c.Seri)
                ? "(01)" + c.Gtin + "(21)" + c.Seri : kod.Trim();
        }

        public static Kayit KarekodBul(Uygulama app, string kod) =>
            app.Db.Satir("SELECT * FROM `karekod` WHERE `karekod` = ?", KarekodAnahtar(kod));
        #endregion

        #region Bildirim sistemi / reçete ve doz
        /// <summary>
        /// Requires karekod_takibi to be set; tur "bku" and "gubre" map to separate systems, and
        /// every other tur gets none.
        /// </summary>
        public static string BildirimSistemi(Kayit urun) => urun.Bos("karekod_takibi") ? null
            : urun.Metin("tur") == "bku" ? "BKUTS" : urun.Metin("tur") == "gubre" ? "GTS" : null;

        public static List<string> ReceteliEtkenler(Uygulama app) =>
            Regex.Split(Cevir.Metin(Ayar(app, "recete_etkenler", string.Empty)), "[\r\n,;]+")
            .Select(e => Tr.TrKucuk(e.Trim())).Where(e => e.Length > 0).ToList();

        /// <summary>
        /// An explicit prescription flag wins. Otherwise only "bku" products with an active
        /// ingredient are checked, and a configured entry matches when it occurs inside the
        /// normalised ingredient text.
        /// </summary>
        public static bool Receteli(Uygulama app, Kayit urun)
        {
            if (!urun.Bos("recete_zorunlu"))
            {
                return true;
            }
            if (urun.Metin("tur") != "bku" || Metin(urun["etken_madde"]).Length == 0)
            {
                return false;
            }
            var etken = Tr.TrKucuk(urun.Metin("etken_madde"));
            return ReceteliEtkenler(app).Any(e => e.Length > 0 && etken.Contains(e, StringComparison.Ordinal));
        }

        /// <summary>
        /// Net sold quantity: return sales subtract and cancelled sales are ignored. haricSatis
        /// excludes one sale, such as the one being edited.
        /// </summary>
        public static decimal ReceteSatilan(Uygulama app, long receteId, long urunId, long haricSatis = 0) =>
            app.Db.DegerOndalik(@"SELECT COALESCE(SUM(CASE WHEN s.`tur` = 'iade' THEN -k.`miktar` ELSE k.`miktar` END), 0)
FROM `satis_kalem` k JOIN `satis` s ON s.`id` = k.`satis_id`
WHERE s.`recete_id` = ? AND k.`urun_id` = ? AND COALESCE(s.`iptal`, 0) = 0 AND s.`id` <> ?",
                receteId, urunId, haricSatis);

        public static void ReceteYenile(Uygulama app, long receteId)
        {
            var r = app.Db.Satir("SELECT * FROM `recete` WHERE `id` = ?", receteId);
            if (r == null)
            {
                return;
            }

            decimal kalanToplam = 0, satilanToplam = 0;
            foreach (var k in app.Db.Satirlar("SELECT * FROM `recete_kalem` WHERE `recete_id` = ?", receteId))
            {
                decimal satilan = k.Bos("urun_id") ? 0 : ReceteSatilan(app, receteId, k.Tam("urun_id"));
                // A line's remaining quantity may go negative, for example 10 prescribed and 12
                // sold gives -2. It is stored as is, but counted as 0 in the total.
                decimal kalan = Yuvarla(k.Ondalik("recete_miktar") - satilan, 3);
                app.Db.Guncelle("recete_kalem", new Kayit { ["satilan_miktar"] = satilan, ["kalan_miktar"] = kalan }, k.Id);
                kalanToplam += Math.Max(0, kalan);
                satilanToplam += satilan;
            }

            // Cancellation comes first. Next is completed, when something was sold and the
            // remaining total is within 0.0001 of zero, then expired by the validity date, then
            // partial, then open.
            string durum = !r.Bos("iptal") ? "iptal"
                : satilanToplam > 0 && kalanToplam <= 0.0001m ? "tamamlandi"
                : !r.Bos("gecerlilik_bitis") && Kars(Gun(r["gecerlilik_bitis"]), Tr.Bugun()) < 0 ? "suresi_doldu"
                : satilanToplam > 0 ? "kismi" : "acik";
            app.Db.Guncelle("recete", new Kayit { ["durum"] = durum }, receteId);
        }

        /// <summary>
        /// Picks the lowest-id dose row for the product and crop; an empty crop gives null without
        /// a query.
        /// </summary>
        public static Kayit UrunDoz(Uygulama app, long urunId, string bitki) =>
            string.IsNullOrEmpty(bitki) ? null
            : app.Db.Satir("SELECT * FROM `urun_doz` WHERE `urun_id` = ? AND `bitki` = ? ORDER BY `id` LIMIT 1", urunId, bitki);

        /// <summary>Dönüm rakamıyla ürün dozu yan yana; ambalaj üst değere kadar yukarı yuvarlanır.</summary>
        public static DozOneri DozOnerisi(Kayit parsel, Kayit urun, Kayit doz)
        {
            decimal alan = parsel.Ondalik("alan_dekar"), dozDegeri = doz.Ondalik("doz");
            long uygSayi = Math.Max(1, doz.Tam("uygulama_sayisi_max"));
            string birim = doz.Bos("doz_birim") ? "ml_da" : doz.Metin("doz_birim");
            decimal suMiktari = doz.Ondalik("su_miktari_lt_da");
            decimal suda100 = suMiktari != 0 ? suMiktari : 100m;
            // The total is worked out in ml or g. Per-100-litre units are scaled by water per
            // dekar (default 100) and kg_da is multiplied by 1000. For example, 10 da × 50 ml_da ×
            // 2 applications gives 1000 ml.
            decimal topluMl = (birim == "ml_100lt" || birim == "g_100lt") ? alan * suda100 / 100m * dozDegeri * uygSayi
                : birim == "kg_da" ? alan * dozDegeri * uygSayi * 1000m : alan * dozDegeri * uygSayi;
            string temelBirim = birim == "ml_da" || birim == "ml_100lt" ? "ml" : "g";
            string urunBirim = urun.Bos("birim") ? "lt" : urun.Metin("birim");
            // The total is divided by 1000 unless the product unit is ml or g. For example, 1000
            // ml becomes 1 lt, which in 0.5 lt packages gives 2 packs.
            decimal topluDeger = (urunBirim == "ml" || urunBirim == "g") ? topluMl : topluMl / 1000m;
            string hedefBirim = (urunBirim == "ml" || urunBirim == "g" || urunBirim == "lt" || urunBirim == "kg") ? urunBirim : temelBirim == "ml" ? "lt" : "kg";

            decimal amb = urun.Ondalik("ambalaj_miktar");
            decimal ambMik = amb != 0 ? amb : 1m;
            // Rounding to 6 decimals before the ceiling keeps tiny decimal residue from adding an
            // extra package.
            long ambOneri = (long)Math.Ceiling(Yuvarla(topluDeger / ambMik, 6));

            string dozGoster = DozBirimMetni.TryGetValue(birim, out var birimMetni) ? birimMetni : birim;
            string aciklama = Tr.SayiKisa(alan, 2) + " da × " + Tr.SayiKisa(dozDegeri, 3) + " " + dozGoster
                + (birim == "ml_100lt" || birim == "g_100lt" ? " (" + Tr.SayiKisa(suda100, 0) + " lt su/da)" : string.Empty)
                + " × " + uygSayi.ToString(Inv) + " uygulama = "
                + Tr.SayiKisa(topluDeger, 3) + " " + hedefBirim + " → " + ambOneri.ToString(Inv) + " ambalaj";
            return new DozOneri(topluDeger, hedefBirim, ambOneri, aciklama);
        }

        public static string ParselGuvenliHasat(Uygulama app, long parselId)
        {
            // Takes the latest safe harvest date over all of the parcel's application records;
            // null when there is none.
            var s = app.Db.DegerMetin("SELECT MAX(`guvenli_hasat_tarihi`) FROM `uygulama_kaydi` WHERE `parsel_id` = ?", parselId);
            return string.IsNullOrEmpty(s) ? null : Gun(s);
        }
        #endregion
    }
}
