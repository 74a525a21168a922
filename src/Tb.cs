/*
 * Implements dealer ledger rules over the database behind app.Db: customer balances, open debts
 * ordered by due date, spreading credits over those debts, harvest due dates and late-payment
 * charges, save and delete hooks for ledger entries and customers, and a monthly fertilizer stock
 * summary. AcikBorclar feeds VadesiGecmis, EnEskiGecikme and GecikmeHesapla, and GecikmeHesapla
 * feeds TopluGecikmeTahakkuk, which writes vade_farki entries through app.Kaydet. HareketOnce and
 * HareketSonra share the thread-static _bellek: on an update, HareketOnce leaves the old customer
 * id under "hareket:{id}", and HareketSonra takes it out and runs CariDagit for both customers. So
 * the two hooks must run in that order on the same thread. HareketToplam feeds GubreIcmal, which
 * feeds IcmalKuyrugaEkle.
 */
using CY.Veri;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using static CY.Veri.Cevir;
using static CY.Veri.Tr;

namespace TarlaBayi
{
  /// <summary>
  /// Tarım Bayi iş kuralları — cari bakiyesi, borç yaşlandırma, hasat vadeli satış, gecikmeli
  /// tahsilat (gecikme vade farkı), ödeme dağıtımı ve aylık gübre icmali.
  /// </summary>
  public static partial class Tb
  {
    /// <summary>
    /// Yazı iş parçacığına özel geçici bellek. Hareket güncellenirken eski cari bilgisini
    /// kayıt öncesinden kayıt sonrasına taşır.
    /// </summary>
    [ThreadStatic] private static Dictionary<string, object> _bellek;

    // ----------------------------------------------------------------- CARİ BAKİYESİ ------

    /// <summary>
    /// Cari bakiyesi: satış toplamı − alış toplamı + tahsilat/ödeme/devir/vade farkı dekontları.
    /// Pozitif = cari bize borçlu, negatif = avans, 0 = hesap kapalı. Her çağrı tüm defteri yeniden toplar.
    /// </summary>
    public static decimal CariBakiye(Uygulama app, long id)
    {
      // The balance is rebuilt from three sums each time. Returns count negative and cancelled
      // sales are left out. For example, sales 1000, a return of 200, purchases 300, and ledger
      // debits 50 with credits 400 give 800 − 300 + (−350) = 150.
      var d = app.Db;
      var satis = d.DegerOndalik(
        "SELECT COALESCE(SUM(CASE WHEN `tur` = 'iade' THEN -`genel_toplam` ELSE `genel_toplam` END), 0)" +
        " FROM `satis` WHERE `cari_id` = ? AND COALESCE(`iptal`, 0) = 0", id);
      var alis = d.DegerOndalik(
        "SELECT COALESCE(SUM(`genel_toplam`), 0) FROM `alis` WHERE `tedarikci_id` = ?", id);
      var hareket = d.DegerOndalik(
        "SELECT COALESCE(SUM(COALESCE(`borc`, 0) - COALESCE(`alacak`, 0)), 0)" +
        " FROM `cari_hareket` WHERE `cari_id` = ?", id);
      return Yuvarla(satis - alis + hareket, 2);
    }

    /// <summary>
    /// Açık borçlar (vadeli satışlar + vade farkı/devir dekontları), vadeye göre.
    /// </summary>
    public static List<AcikBorc> AcikBorclar(Uygulama app, long cariId)
    {
      // Rows at or below 0.005 are left out, so rounding leftovers never show as open debt. A row
      // with no due date uses its own date as the due date.
      var liste = new List<AcikBorc>();
      foreach (var s in app.Db.Satirlar(
        "SELECT `id`, `satis_no`, `tarih`, `vade_tarihi`, `genel_toplam`, `kalan` FROM `satis`" +
        " WHERE `cari_id` = ? AND `tur` = 'satis' AND COALESCE(`iptal`, 0) = 0 AND `kalan` > 0.005", cariId))
      {
        liste.Add(new AcikBorc("satis", s.Id, s.Metin("satis_no"), Gun(s["tarih"]),
          Gun(s.Bos("vade_tarihi") ? s["tarih"] : s["vade_tarihi"]), s.Ondalik("genel_toplam"), s.Ondalik("kalan")));
      }
      // Only late-charge and carried-over debit entries count as debts here. Their open part is
      // the kalan column that CariDagit rewrites.
      foreach (var h in app.Db.Satirlar(
        "SELECT `id`, `belge_no`, `tur`, `tarih`, `vade_tarihi`, `borc`, `kalan` FROM `cari_hareket`" +
        " WHERE `cari_id` = ? AND `tur` IN ('vade_farki', 'devir_borc') AND `kalan` > 0.005", cariId))
      {
        liste.Add(new AcikBorc(h.Metin("tur"), h.Id, h.Metin("belge_no"), Gun(h["tarih"]),
          Gun(h.Bos("vade_tarihi") ? h["tarih"] : h["vade_tarihi"]), h.Ondalik("borc"), h.Ondalik("kalan")));
      }
      // Yaşlandırma için kararlı sıra: eşit vadeli borçlar id sırasıyla ayrışsın
      return liste.OrderBy(x => x.Vade, StringComparer.Ordinal).ThenBy(x => x.Id).ToList();
    }

    /// <summary>Vadesi geçmiş borçların toplamı — "cari şu kadar vadesi geçmiş borçlu" özeti.</summary>
    public static decimal VadesiGecmis(Uygulama app, long cariId, string tarih = null)
    {
      // When no date is given, the check runs against today.
      var t = string.IsNullOrEmpty(tarih) ? Bugun() : tarih;
      // A debt counts only when Kars of its due date against t is negative, so a debt due on t
      // itself adds 0.
      return Yuvarla(AcikBorclar(app, cariId).Sum(b => Kars(b.Vade, t) < 0 ? b.Kalan : 0m), 2);
    }

    /// <summary>En eski geciken borcun kaç gün gecikmiş olduğu. Gecikme yoksa 0.</summary>
    public static int EnEskiGecikme(Uygulama app, long cariId)
    {
      var t = Bugun();
      foreach (var b in AcikBorclar(app, cariId))
      {
        // AcikBorclar is sorted by ascending due date, so the first overdue debt found is the
        // oldest one, and its day count is returned at once.
        if (Kars(b.Vade, t) < 0) return GunFarki(b.Vade, t);
      }
      return 0;
    }

    // --------------------------------------------------------- ÖDEMELERİ BORÇLARA DAĞIT --------

    /// <summary>
    /// Tahsilat/devir-alacak/indirim dekontlarını ve iadeleri borçlara dağıtır: önce dekontun bağlı
    /// olduğu satışa, fazlası FIFO (en eski vade önce) diğer borçlara, kalanı avans (açıkta).
    /// Dekont kaydının <c>kapatilan</c> alanına "SAT-…: 150,00 ₺, VDF-…: 40,00 ₺ · Avans (açıkta): 30,00 ₺"
    /// şeklinde kalem bazlı kapatma özeti yazılır. Ödemeler tarih sırasıyla, eskiden yeniye dağıtılır.
    /// </summary>
    public static void CariDagit(Uygulama app, long cariId)
    {
      // A zero or negative id has no ledger, so nothing is distributed or rewritten.
      if (cariId <= 0) return;
      var d = app.Db;
      // Keys carry an "s" or "h" prefix, so a sale and a ledger entry with the same numeric id do
      // not overwrite each other.
      var borclar = new Dictionary<string, DagitBorc>();
      // Every non-cancelled sale is loaded, fully paid ones too. The paid amounts are rebuilt from
      // zero, so an earlier result is never trusted.
      foreach (var s in d.Satirlar(
        "SELECT `id`, `satis_no`, `tarih`, `vade_tarihi`, `genel_toplam` FROM `satis`" +
        " WHERE `cari_id` = ? AND `tur` = 'satis' AND COALESCE(`iptal`, 0) = 0", cariId))
      {
        borclar["s" + s.Id.ToString(Inv)] = new DagitBorc { Tablo = "satis", Id = s.Id,
          No = s.Metin("satis_no"), Vade = Gun(s.Bos("vade_tarihi") ? s["tarih"] : s["vade_tarihi"]), Tutar = s.Ondalik("genel_toplam") };
      }
      foreach (var h in d.Satirlar(
        "SELECT `id`, `belge_no`, `tarih`, `vade_tarihi`, `borc` FROM `cari_hareket` WHERE `cari_id` = ?" +
        " AND `tur` IN ('vade_farki', 'devir_borc')", cariId))
      {
        borclar["h" + h.Id.ToString(Inv)] = new DagitBorc { Tablo = "cari_hareket", Id = h.Id,
          No = h.Metin("belge_no"), Vade = Gun(h.Bos("vade_tarihi") ? h["tarih"] : h["vade_tarihi"]), Tutar = h.Ondalik("borc") };
      }
      // FIFO sırası: vade, tablo, kayıt — deterministik
      var sira = borclar.OrderBy(kv => kv.Value.Vade, StringComparer.Ordinal)
        .ThenBy(kv => kv.Value.Tablo, StringComparer.Ordinal).ThenBy(kv => kv.Value.Id)
        .Select(kv => kv.Key).ToList();

      // Credits come from collection, carried-over credit and discount entries. The satis_id of
      // each may point at one sale to settle first.
      var odemeler = new List<DagitAlacak>();
      foreach (var h in d.Satirlar(
        "SELECT `id`, `tarih`, `alacak`, `satis_id` FROM `cari_hareket` WHERE `cari_id` = ? AND `tur`" +
        " IN ('tahsilat', 'devir_alacak', 'indirim')", cariId))
      {
        odemeler.Add(new DagitAlacak("cari_hareket", h.Id, Gun(h["tarih"]), h.Ondalik("alacak"), h.Tam("satis_id")));
      }
      foreach (var s in d.Satirlar(
        "SELECT `id`, `tarih`, `genel_toplam` FROM `satis` WHERE `cari_id` = ? AND `tur` = 'iade'" +
        " AND COALESCE(`iptal`, 0) = 0", cariId)) // iade alacağı = borcu düşürür
      {
        // Returns carry SatisId 0, so they skip the linked-sale step and go straight into FIFO.
        odemeler.Add(new DagitAlacak("satis", s.Id, Gun(s["tarih"]), s.Ondalik("genel_toplam"), 0));
      }
      // Credits are spent oldest first. Ties are broken by table name and then id, so repeated
      // runs close the same debts in the same order.
      odemeler = odemeler.OrderBy(a => a.Tarih, StringComparer.Ordinal)
        .ThenBy(a => a.Tablo, StringComparer.Ordinal).ThenBy(a => a.Id).ToList();

      foreach (var odeme in odemeler)
      {
        var kalan = odeme.Tutar;
        var not = new List<string>();
        // The local function changes the outer kalan and not. Each call closes as much of one debt
        // as the credit still covers.
        void Uygula(string anahtar)
        {
          var b = borclar[anahtar];
          var borAcik = Yuvarla(b.Tutar - b.Odenen, 2);
          if (borAcik <= 0 || kalan <= 0) return;
          // Example: a debt with 150 open and a credit with 190 left closes 150. kalan becomes 40,
          // which moves on to the next debt.
          var kapat = Math.Min(borAcik, kalan);
          b.Odenen += kapat;
          kalan = Yuvarla(kalan - kapat, 2);
          not.Add(b.No + ": " + ParaBicim(kapat, "₺"));
        }
        var anaAnahtar = "s" + odeme.SatisId.ToString(Inv);
        // The linked sale must still be a debt of this customer. If it was already closed, Uygula
        // returns without using any credit.
        if (odeme.SatisId != 0 && borclar.ContainsKey(anaAnahtar)) Uygula(anaAnahtar); // bağlı satış önce
        foreach (var anahtar in sira)
        {
          // The FIFO loop also visits the linked sale again. By then that sale is either closed or
          // the credit is used up, so nothing is counted twice.
          if (kalan <= 0) break;
          Uygula(anahtar);
        }
        // Only ledger entries get the kapatilan summary. A return has no such column written.
        if (odeme.Tablo == "cari_hareket")
        {
          // Any credit still left above 0.005 is reported as advance after the list of closed
          // debts. With no closed debts, it appears alone.
          var dokum = (not.Count > 0 ? string.Join(", ", not) : string.Empty) +
            (kalan > 0.005m ? (not.Count > 0 ? " · " : string.Empty) + "Avans (açıkta): " + ParaBicim(kalan, "₺") : string.Empty);
          d.Guncelle("cari_hareket", new Kayit { ["kapatilan"] = dokum }, odeme.Id);
        }
      }
      // Every debt is written back, including ones no credit reached. Those get odenen 0 and kalan
      // equal to their full amount.
      foreach (var b in borclar.Values) // ödenen/kalan dağıtım sonucundan baştan yazılır
      {
        var odenen = Yuvarla(b.Odenen, 2);
        d.Guncelle(b.Tablo, new Kayit { ["odenen"] = odenen, ["kalan"] = Yuvarla(b.Tutar - odenen, 2) }, b.Id);
      }
    }

    // ----------------------------------------- HASAT VADELİ SATIŞ + GECİKMELİ TAHSİLAT --------

    public static string HasatVadesi(string tarih, object hasatAyi)
    {
      tarih = Gun(tarih);
      // A month outside 1–12, or a missing month, falls back to a due date 180 days after the
      // sale.
      var ay = (int)Cevir.Tam(hasatAyi);
      if (ay < 1 || ay > 12) return TarihEkle(tarih, 180, "day");
      var yil = int.Parse(tarih.Substring(0, 4), Inv);
      // A harvest month at or after the sale month falls in the same year, and an earlier one in
      // the next year. A sale in month 9 with harvest month 7 gets month 7 of the following year.
      var hasatYili = ay >= int.Parse(tarih.Substring(5, 2), Inv) ? yil : yil + 1;
      var vade = AySonu(hasatYili, ay);
      // If that month end is less than 30 days away, the due date moves one year on. It is capped
      // at 12 months after the sale by taking the smaller of the two date strings.
      if (GunFarki(tarih, vade) < 30) vade = MinMetin(AySonu(hasatYili + 1, ay), TarihEkle(tarih, 12, "month"));
      return vade;
    }

    public static int VadeAy(string tarih, string vade)
    {
      // Returns 0 when there is no due date or it is not after the sale. Otherwise the day count
      // is rounded up to 30-day months, so 61 days gives 3.
      return string.IsNullOrEmpty(vade) || Kars(vade, Gun(tarih)) <= 0 ? 0 : (int)Math.Ceiling((decimal)GunFarki(tarih, vade) / 30m);
    }

    public static Gecikme GecikmeHesapla(Uygulama app, Kayit cari, string tarih)
    {
      // A rate set on the customer wins. Otherwise the gecikme_orani setting is used, with a
      // default of 4 percent per month.
      var oran = !Cevir.NullVeyaBos(cari["aylik_gecikme_orani"]) ? cari.Ondalik("aylik_gecikme_orani") : AyarOndalik(app, "gecikme_orani", 4m);
      var son = !cari.Bos("son_gecikme_tahakkuk") ? Gun(cari["son_gecikme_tahakkuk"]) : null;
      var satirlar = new List<GecikmeSatiri>();
      decimal toplam = 0;
      foreach (var b in AcikBorclar(app, cari.Id))
      {
        // Gecikme faizi kalemlerinden ve vadesi gelmemiş borçlardan yeni faiz doğmaz.
        if (b.Tur == "vade_farki" || Kars(b.Vade, tarih) >= 0) continue;
        // Interest starts at the later of the last accrual date and the due date, so a period
        // already charged is not charged again.
        var bas = son != null && Kars(son, b.Vade) > 0 ? son : b.Vade;
        var gun = GunFarki(bas, tarih);
        if (gun <= 0) continue;
        // Simple interest over 30-day months. An open 1000 at 4 percent for 45 days gives 1000 × 4
        // / 100 × 45 / 30 = 60.
        var tutar = Yuvarla(b.Kalan * oran / 100m * gun / 30m, 2);
        toplam += tutar;
        satirlar.Add(new GecikmeSatiri(b.No, b.Kalan, b.Vade, bas, gun, tutar));
      }
      return new Gecikme(oran, Yuvarla(toplam, 2), satirlar);
    }

    // ------------------------------------------------------------ PEŞİN SATIŞ TAHSİLATI ---------

    /// <summary>Peşin satışın tahsilat dekontu satışla birlikte otomatik oluşur/güncellenir; peşin değilse silinir.</summary>
    public static void PesinTahsilat(Uygulama app, Kayit s)
    {
      var satisId = s.Id;
      // Only the automatic entry tied to this sale is looked up. Its id decides between an update
      // and a new record.
      var tahsilat = app.Db.Satir("SELECT `id` FROM `cari_hareket` WHERE `satis_id` = ? AND `otomatik` = 1", satisId);
      // Only a non-cancelled sale with a cash-type payment from the Pesin set and a positive total
      // keeps an automatic collection.
      if (s.Metin("tur") == "satis" && s.Bos("iptal") && Icinde(s.Metin("odeme_tipi"), Pesin) &&
          s.Ondalik("genel_toplam") > 0)
      {
        // A commission rate is set only for credit and farm card payments, from the kart_komisyon
        // setting. All other types get 0.
        var k = new Kayit { ["tarih"] = Gun(s["tarih"]), ["cari_id"] = s["cari_id"], ["tur"] = "tahsilat",
          ["tip"] = s.Metin("odeme_tipi"),
          ["tutar"] = s.Ondalik("genel_toplam"),
          ["banka_komisyon_orani"] = (s.Metin("odeme_tipi") == "kredi_karti" || s.Metin("odeme_tipi") == "tarim_karti")
            ? AyarOndalik(app, "kart_komisyon", 0m) : 0m,
          ["satis_id"] = satisId, ["otomatik"] = 1, ["aciklama"] = s.Metin("satis_no") + " peşin satış tahsilatı",
          ["tahsil_eden_id"] = s.Bos("satici_id") ? (object)null : s["satici_id"] };
        // Passing the existing id updates the single automatic entry, so saving the sale again
        // does not create a second one.
        app.Kaydet("cari_hareket", k, tahsilat?.Id, null, SistemYazimi);
      }
      else if (tahsilat != null) app.Db.SilId("cari_hareket", tahsilat.Id);
    }

    // ------------------------------------------------ HAREKET: TUTAR + GECİKME DÖNEM DENETİMİ ----

    public static Kayit HareketOnce(Kayit h, Kayit eski, Uygulama app)
    {
      // Both sides are zeroed first, so changing the type of an existing entry leaves no stale
      // amount on the old side.
      var tutar = Yuvarla(h.Ondalik("tutar"), 2);
      h["borc"] = 0m;
      h["alacak"] = 0m;
      var tur = h.Metin("tur");
      switch (tur)
      {
        // Payments to suppliers and carried-over debits are debits. Every other type, such as
        // collections and discounts, falls to the credit side.
        case "odeme": case "devir_borc": h["borc"] = tutar; break;
        case "vade_farki":
          var oran = Cevir.NullVeyaBos(h["kdv_orani"]) ? AyarOndalik(app, "vade_farki_kdv", 20m) : h.Ondalik("kdv_orani");
          h["kdv_orani"] = oran;
          // The charge is booked with VAT included. An amount of 100 at the default 20 percent
          // gives a debit of 120.
          h["borc"] = Yuvarla(tutar * (1 + oran / 100m), 2);
          break;
        default: h["alacak"] = tutar; break;
      }
      // Debit entries without a due date fall due on their own date, or today if they have no
      // date. This lets AcikBorclar order them.
      if ((tur == "vade_farki" || tur == "devir_borc") && h.Bos("vade_tarihi")) h["vade_tarihi"] = h.Bos("tarih") ? Bugun() : h["tarih"];
      if ((tur == "tahsilat" || tur == "odeme") && h.Bos("tip")) h["tip"] = "nakit";
      var cari = !h.Bos("cari_id") ? app.Bul("cari", h.Tam("cari_id")) : null;
      if (!h.Bos("satis_id"))
      {
        var s = app.Bul("satis", h.Tam("satis_id"));
        // A linked sale must exist and belong to the same customer. Otherwise CariDagit would
        // settle another customer's sale.
        if (s == null || s.Tam("cari_id") != h.Tam("cari_id")) throw new Hata("Seçilen satış bu cariye ait değil.");
      }
      if (tur == "vade_farki")
      {
        if (h.Bos("gecikme_bit")) h["gecikme_bit"] = h.Bos("tarih") ? Bugun() : h["tarih"];
        if (eski == null)
        {
          var son = cari != null && !cari.Bos("son_gecikme_tahakkuk") ? Gun(cari["son_gecikme_tahakkuk"]) : null;
          // A new charge period must end after the last accrued date. gecikme_bas stores the
          // previous end so that deleting the entry can restore it.
          if (son != null && Kars(Gun(h["gecikme_bit"]), son) <= 0)
            throw new Hata("Bu cari için " + TarihBicim(son) + " tarihine kadar gecikme vade farkı zaten tahakkuk edildi; aynı dönem iki kez tahakkuk edilemez.");
          h["gecikme_bas"] = son;
        }
        else if (eski.Metin("tur") == "vade_farki" && Gun(eski["gecikme_bit"]) != Gun(h["gecikme_bit"]))
          throw new Hata("Vade farkı dekontunun dönemi değiştirilemez; silip yeniden oluşturun.");
      }
      else if (eski != null && eski.Metin("tur") == "vade_farki")
        throw new Hata("Vade farkı dekontunun türü değiştirilemez; silip yeniden oluşturun.");
      // Only an entry linked to a sale keeps its otomatik flag. This blocks hand-made entries from
      // the delete guard.
      if (h.Bos("satis_id")) h["otomatik"] = 0;
      // New entries start unpaid and default the collector to the current user. On an update, the
      // old customer id goes under "hareket:{id}" for HareketSonra to read.
      if (eski == null) { h["odenen"] = 0m; if (h["tahsil_eden_id"] == null) h["tahsil_eden_id"] = app.Kimlik.KullaniciId; }
      else BellekYaz("hareket:" + eski.Id.ToString(Inv), eski.Tam("cari_id"));
      return h;
    }

    public static void HareketSonra(Kayit h, Uygulama app)
    {
      // HareketOnce'nin bellekte bıraktığı eski cari: cari değiştiyse her iki cari de yeniden dağıtılır.
      object eskiCariRaw;
      // The value is removed as it is read, so a later save of the same id on this thread does not
      // see a stale customer. New entries find nothing here.
      var eskiCari = _bellek != null && _bellek.Remove("hareket:" + h.Id.ToString(Inv), out eskiCariRaw) ? eskiCariRaw : null;
      var kaynak = Cevir.Tam(eskiCari);
      if (h.Metin("tur") == "vade_farki" && !h.Bos("gecikme_bit"))
      {
        var cari = app.Bul("cari", h.Tam("cari_id"));
        // The last accrual date only moves forward. Saving an older charge leaves a later date in
        // place.
        if (cari != null && (cari.Bos("son_gecikme_tahakkuk") || Kars(Gun(cari["son_gecikme_tahakkuk"]), Gun(h["gecikme_bit"])) < 0))
          app.Db.Guncelle("cari", new Kayit { ["son_gecikme_tahakkuk"] = Gun(h["gecikme_bit"]) }, cari.Id);
      }
      // Distinct keeps the same customer from being distributed twice. Zero ids are dropped.
      foreach (var c in new[] { h.Tam("cari_id"), kaynak }.Where(x => x != 0).Distinct()) CariDagit(app, c);
    }

    public static void HareketSilOnce(Kayit h, Uygulama app)
    {
      // Automatic collections follow their sale through PesinTahsilat and cannot be deleted on
      // their own.
      if (!h.Bos("otomatik")) throw new Hata("Peşin satıştan otomatik oluşan tahsilat silinemez; satışı iptal edin.");
      if (h.Metin("tur") == "vade_farki")
      {
        var cari = app.Bul("cari", h.Tam("cari_id"));
        // Only the latest charge may be deleted. One that ends before the customer's last accrual
        // date is refused, so the period chain has no gaps.
        if (cari != null && !cari.Bos("son_gecikme_tahakkuk") && !h.Bos("gecikme_bit")
            && Kars(Gun(h["gecikme_bit"]), Gun(cari["son_gecikme_tahakkuk"])) < 0)
          throw new Hata("Önce daha sonraki vade farkı dekontunu silin.");
        // The last accrual date goes back to where this charge began. For a first charge it
        // becomes null.
        if (cari != null)
          app.Db.Guncelle("cari", new Kayit { ["son_gecikme_tahakkuk"] = h.Bos("gecikme_bas") ? (object)null : Gun(h["gecikme_bas"]) }, cari.Id);
      }
    }

    /// <summary>Hareketi olan cari silinemez (pasife alınır); silinen carinin parselleri de silinir.</summary>
    public static void CariSilOnce(Kayit k, Uygulama app)
    {
      var id = k.Id;
      // A customer found in any of sales, purchases, ledger entries or prescriptions is refused.
      // Only a customer with none of these reaches the parcel delete.
      if (app.Say("satis", new Kosul { ["cari_id"] = id }) != 0 || app.Say("alis", new Kosul { ["tedarikci_id"] = id }) != 0 ||
          app.Say("cari_hareket", new Kosul { ["cari_id"] = id }) != 0 || app.Say("recete", new Kosul { ["cari_id"] = id }) != 0)
        throw new Hata("Hareketi olan cari silinemez; pasife alın.");
      app.Db.Sorgu("DELETE FROM `parsel` WHERE `cari_id` = ?", id);
    }

    /// <summary>
    /// Gecikme vade farkı toplu tahakkuku: hesaplanan tutar 0'dan büyükse <c>vade_farki</c> dekontu
    /// yazılır. Aynı dönemi ikinci kez tahakkuk etmeye <see cref="HareketOnce"/> izin vermez; reddedilen
    /// cariler atlanır. Döner: (tahakkuk edilen cari sayısı, toplam tutar, atlanan cariler ve nedenleri).
    /// </summary>
    public static (int Adet, decimal Toplam, List<string> Atlananlar) TopluGecikmeTahakkuk(
      Uygulama app, IEnumerable<long> cariler, string tarih)
    {
      var adet = 0;
      decimal toplam = 0;
      var atlanan = new List<string>();
      foreach (var id in cariler)
      {
        var c = app.Bul("cari", id);
        // Unknown ids are skipped without being listed as skipped.
        if (c == null) continue;
        var g = GecikmeHesapla(app, c, tarih);
        // Customers with nothing to charge are not counted and not listed.
        if (g.Tutar <= 0) continue;
        try
        {
          // The period end and due date are both set to the run date, so the next run's interest
          // starts from this date.
          app.Kaydet("cari_hareket", new Kayit
          {
            ["tarih"] = tarih, ["cari_id"] = id, ["tur"] = "vade_farki", ["tutar"] = g.Tutar,
            ["gecikme_bit"] = tarih, ["vade_tarihi"] = tarih,
            ["aciklama"] = "Gecikme vade farkı (aylık %" + SayiKisa(g.Oran, 4) + ", " + g.Satirlar.Count.ToString(Inv) + " borç kalemi)",
          }, null, null, KaydetSecenek.SessizSecenek);
          adet++;
          toplam += g.Tutar;
        }
        catch (Hata e)
        {
          // A refused save is kept as customer name plus reason, and the loop goes on with the
          // next customer.
          atlanan.Add(c.Metin("unvan") + ": " + e.Message);
        }
      }
      return (adet, toplam, atlanan);
    }

    // ------------------------------------------------------------------ HAREKET TOPLAMI --------

    public static HareketToplami HareketToplam(Uygulama app, long urunId, string bas, string bit)
    {
      (string, object[]) tarihKosulu(string kolon)
      {
        // The product id goes first in the list because it fills the first placeholder. Each bound
        // that is given adds an inclusive condition and its own parameter.
        var ek = string.Empty;
        var parametreler = new List<object> { urunId };
        if (!string.IsNullOrEmpty(bas)) { ek += " AND " + kolon + " >= ?"; parametreler.Add(bas); }
        if (!string.IsNullOrEmpty(bit)) { ek += " AND " + kolon + " <= ?"; parametreler.Add(bit); }
        return (ek, parametreler.ToArray());
      }

      var d = app.Db;
      // Purchases are dated by invoice date. Sales and stock moves use their own tarih column.
      var (ea, pa) = tarihKosulu("a.`fatura_tarihi`");
      var giris = d.DegerOndalik(
        "SELECT COALESCE(SUM(k.`miktar`), 0) FROM `alis_kalem` k JOIN `alis` a ON a.`id` = k.`alis_id`" +
        " WHERE k.`urun_id` = ?" + ea, pa);
      var (es, ps) = tarihKosulu("s.`tarih`");
      // Returned sale quantities subtract, so Satis is net of returns.
      var satis = d.DegerOndalik(
        "SELECT COALESCE(SUM(CASE WHEN s.`tur` = 'iade' THEN -k.`miktar` ELSE k.`miktar` END), 0) FROM `satis_kalem` k" +
        " JOIN `satis` s ON s.`id` = k.`satis_id` WHERE k.`urun_id` = ? AND COALESCE(s.`iptal`, 0) = 0" + es, ps);
      var (ef, pf) = tarihKosulu("`tarih`");
      // Write-offs, disposals and returns to suppliers are all summed as outgoing quantity.
      var fire = d.DegerOndalik(
        "SELECT COALESCE(SUM(`miktar`), 0) FROM `stok_hareket` WHERE `urun_id` = ? AND `tur`" +
        " IN ('fire_deaktivasyon', 'imha', 'tedarikciye_iade')" + ef, pf);
      // Count differences keep their sign and are added, so they can raise or lower stock.
      var sayim = d.DegerOndalik(
        "SELECT COALESCE(SUM(`miktar`), 0) FROM `stok_hareket` WHERE `urun_id` = ? AND `tur` = 'sayim_farki'" + ef, pf);
      return new HareketToplami(giris, satis, fire, sayim);
    }

    // --------------------------------------------------------------- GÜBRE SATIŞ-STOK İCMALİ --------

    /// <summary>Aylık gübre satış-stok icmali: devir, giriş, satış, fire, sayım farkı ve ay sonu stok.</summary>
    public static GubreIcmali GubreIcmal(Uygulama app, string ay)
    {
      // The month must be "YYYY-MM". ParseExact throws on any other form before any query runs.
      var bas = ay + "-01";
      var dt = DateTime.ParseExact(bas, "yyyy-MM-dd", Inv);
      var ayson = AySonu(dt.Year, dt.Month);
      // The prior totals run up to the day before the month starts, so the month's own moves are
      // not counted twice.
      var ayonce = TarihEkle(bas, -1, "day");
      var satirlar = new List<IcmalSatiri>();
      // At most 500 fertilizer products are read, in name order.
      foreach (var u in app.Listele("urun", new Kosul { ["tur"] = "gubre" }, "ad ASC", 500))
      {
        long id = u.Id;
        // Opening stock comes from lots with no purchase. Purchased lots are already counted as
        // purchase entries.
        var acilis = app.Db.DegerOndalik("SELECT COALESCE(SUM(`giris_miktar`), 0) FROM `lot` WHERE `urun_id` = ? AND `alis_id` IS NULL", id);
        var onceki = HareketToplam(app, id, null, ayonce);
        var buAy = HareketToplam(app, id, bas, ayson);
        // Example: opening 10, earlier inflow 50, sales 30, loss 2 and count −1 give a carry-over
        // of 27. Inflow 20 and sales 15 this month then give a month-end stock of 32.
        var d = acilis + onceki.Giris - onceki.Satis - onceki.Fire + onceki.Sayim;
        var s = d + buAy.Giris - buAy.Satis - buAy.Fire + buAy.Sayim;
        bool? mutabik = null;
        // The book figure is only compared with live stock while the month has not yet ended, since
        // live stock is today's. For earlier months it stays null.
        if (Kars(ayson, Bugun()) >= 0)
        {
          var tum = HareketToplam(app, id, null, null);
          mutabik = Math.Abs(acilis + tum.Giris - tum.Satis - tum.Fire + tum.Sayim - UrunStok(app, id)) < 0.001m;
        }
        // Products with no carry-over and no movement this month are left out. Their month-end
        // figure would be 0 anyway.
        if (Math.Abs(d) < 0.0001m && Math.Abs(buAy.Giris) + Math.Abs(buAy.Satis) + Math.Abs(buAy.Fire) + Math.Abs(buAy.Sayim) < 0.0001m) continue;
        // The last value multiplies month-end stock by the product's ambalaj_miktar.
        satirlar.Add(new IcmalSatiri(u, d, buAy.Giris, buAy.Satis, buAy.Fire, buAy.Sayim, s, s * u.Ondalik("ambalaj_miktar"), mutabik));
      }
      return new GubreIcmali(bas, ayson, satirlar);
    }

    // ------------------------------------------------- GÜBRE AYLIK İCMAL ÖZETİ — BİLDİRİMLER ------

    /// <summary>Bir önceki ay, "YYYY-AA" biçiminde.</summary>
    public static string GecenAy()
    {
      var bugun = Saat.Bugun;
      // Stepping back to day 1 before subtracting a month keeps the result in the previous month,
      // even at month ends.
      var birinci = bugun.AddDays(1 - bugun.Day).AddMonths(-1);
      return birinci.ToString("yyyy-MM", Inv);
    }

    /// <summary>"YYYY-AA" biçiminde ve AA 01-12 aralığında mı.</summary>
    public static bool AyGecerli(string ay)
    {
      // Both the length check and the pattern must pass before the month digits are read.
      if (ay == null || ay.Length != 7 || !Regex.IsMatch(ay, @"^\d{4}-\d{2}$")) return false;
      var aa = int.Parse(ay.Substring(5, 2), Inv);
      return aa >= 1 && aa <= 12;
    }

    /// <summary>"2026-05" → "Mayıs 2026".</summary>
    public static string AyAdiUzun(string ay)
    {
      // No checks are made here, so callers should pass a month that AyGecerli accepts.
      var aa = int.Parse(ay.Substring(5, 2), Inv);
      return AyAdi(aa) + " " + ay.Substring(0, 4);
    }

    /// <summary>
    /// Verilen ayın gübre icmali için bildirim yazar; tutar, icmaldeki satış miktarlarının toplamıdır
    /// (en az 0,01).
    /// </summary>
    public static void IcmalKuyrugaEkle(Uygulama app, string ay)
    {
      // The sum covers only the rows GubreIcmal kept, and returns are already netted.
      var satis = GubreIcmal(app, ay).Satirlar.Sum(s => s.Satis);
      // The period id is the month's digits without the dash, read as a number.
      BildirimYaz(app, "GUBRE_ICMAL", "aylik_icmal", "donem", long.Parse(ay.Replace("-", ""), Inv),
        null, 0, Math.Max(0.01m, satis), "Gübre satış-stok icmali " + ay, null);
    }
  }
}
