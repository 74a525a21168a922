/*
 * Builds the goods-receipt page where package codes scanned against a purchase invoice are
 * accepted, and reports how many codes each invoice line still needs. Ciz takes the invoice id
 * from the page parameters. Without an invoice it shows a picker and a list of incomplete
 * invoices. With one it shows totals, a per-line table, a scan box and the latest scanned codes.
 * Kalemler computes the expected and scanned counts per line, and both the page and FarkTutanagi
 * rely on it. The picker, buttons and scan action all clear the parameters, set "alis" and call
 * b.Yenile to redraw the page.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

using CY.Arayuz;
using CY.Belge;
using CY.Veri;

using static CY.Veri.Cevir;

namespace TarlaBayi;

/// <summary>Mal kabul · alış faturasındaki ürünlerin ambalaj karekodlarının okutulması.
///  Kabul edilen her ambalaj lot stoğuna bağlanır ve mal alım bildirimi kuyruğuna düşer.</summary>
public static class MalKabulSayfasi
{
  /// <summary>
  /// Ids are written with invariant formatting so the values placed in parameters and picker items
  /// parse back through SayiyaCevir.
  /// </summary>
  static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

  /// <summary>Okutulan karekodları alış faturasına kabul eder ve sonucu bildirir.</summary>
  public static Tb.KabulSonucu Kabul(Uygulama app, long alisId, string kodMetni)
  {
    var kodlar = Tb.Satirlar(kodMetni);

    // Blank input returns a fresh empty result and never reaches KarekodKabul.
    if (kodlar.Count == 0)
    {
      app.Bildir("uyari", "Okutulan karekod yok.");
      return new Tb.KabulSonucu();
    }

    var sonuc = Tb.KarekodKabul(app, alisId, kodlar);

    if (sonuc.Eklenen > 0) app.Bildir("basari", sonuc.Eklenen.ToString() + " ambalaj karekodu kabul edildi; lot stoğu ve mal alım bildirimi güncellendi.");

    // At most eight rejection messages are joined; with more, the count still shows the total. For
    // example, 11 errors show "11", eight messages, then " …".
    if (sonuc.Hatalar.Count > 0) app.Bildir("hata", sonuc.Hatalar.Count.ToString() + " kod reddedildi: " + string.Join(" · ", sonuc.Hatalar.Take(8)) + (sonuc.Hatalar.Count > 8 ? " …" : string.Empty));

    // Warnings are capped at five, with no marker for any that are omitted.
    if (sonuc.Uyarilar.Count > 0) app.Bildir("uyari", string.Join(" · ", sonuc.Uyarilar.Take(5)));

    return sonuc;
  }

  /// <summary>Kalemlere göre beklenen ve okutulan karekod adedi.</summary>
  public sealed record KalemDurumu(Kayit Kalem, Kayit Urun, long Beklenen, long Okunan);

  /// <summary>Alış kalemlerinin karekod durumu. Karekod takibi olmayan ürün karekod beklemez.</summary>
  public static List<KalemDurumu> Kalemler(Uygulama app, long alisId)
  {
    var liste = new List<KalemDurumu>();

    foreach (var kalem in app.Kalemler("alis", alisId))
    {
      var urun = app.Bul("urun", kalem.Tam("urun_id"));

      // Lines whose product record is missing are skipped, so they count in neither the table nor
      // the totals.
      if (urun is null) continue;

      // For products whose karekod_takibi is not empty, the quantity is rounded to a whole number:
      // 12.0 gives 12. Any other product expects 0, so it shows as "Karekodsuz" and is never
      // counted as short.
      var beklenen = !urun.Bos("karekod_takibi") ? (long)Tb.Yuvarla(kalem.Ondalik("miktar"), 0) : 0L;

      // Counts codes matching both the line's lot and this invoice; a line with no lot counts 0.
      var okunan = kalem.Bos("lot_id") ? 0L : app.Db.DegerTam("SELECT COUNT(*) FROM `karekod` WHERE `lot_id` = ? AND `alis_id` = ?", kalem.Tam("lot_id"), alisId);

      liste.Add(new KalemDurumu(kalem, urun, beklenen, okunan));
    }

    return liste;
  }

  /// <summary>Eksik karekod tutanağı (çıktı alınıp imzalattırılır).</summary>
  public static BelgeYazici FarkTutanagi(Uygulama app, Kayit alis) => TbBelgeler.FarkTutanagi(app, alis, Kalemler(app, alis.Id).Where(x => x.Beklenen > x.Okunan).Select(x => (x.Urun.Metin("ad"), x.Kalem.Metin("lot_no"), x.Beklenen, x.Okunan)).ToList());

  /// <summary>Sayısal ve sıfırdan farklı bir kimlik değilse null döner.</summary>
  internal static long? SayiyaCevir(string? s) => !SayisalMi(s) || Tam(s) == 0L ? null : Tam(s);

  /// <summary>Mal kabul (karekod okutma) sayfası.</summary>
  public static object Ciz(Uygulama app, SayfaBaglami b)
  {
    // The "alis" parameter wins; otherwise "id" is used only when v is "alis". For example, v=alis
    // with id=42 gives 42, while id="0" gives null.
    var alisId = SayiyaCevir(Tb.Metin(b.Al("alis"))) ?? (Tb.Metin(b.Al("v")) == "alis" ? SayiyaCevir(Tb.Metin(b.Al("id"))) : null);

    var alis = alisId is { } s ? app.Bul("alis", s) : null;

    // Lists the 60 most recent invoices by date; the code count suffix appears only when
    // beklenen_karekod is above 0.
    var secim = Ui.Secim(null, app.Listele("alis", new Kosul(), "fatura_tarihi DESC", 60).Select(a => new SecimOgesi(a.Id.ToString(Inv), a.Metin("alis_no") + " · " + app.GorunumAdi("cari", a.Tam("tedarikci_id")) + " · " + Tr.TarihBicim(a["fatura_tarihi"]) + (a.Tam("beklenen_karekod") > 0 ? " · " + a.Tam("okutulan_karekod") + "/" + a.Tam("beklenen_karekod") + " karekod" : string.Empty))).ToList(), alis?.Id.ToString(Inv), "Alış faturası seçin…");

    secim.Width = 460;

    secim.Degisti += (_, _) =>
    {
      var sid = SayiyaCevir(secim.SeciliDeger);

      // Picking the invoice already shown does nothing, and so does clearing the picker while no
      // invoice is shown, since null equals null.
      if (sid == alis?.Id) return;

      // Clearing first drops stale v and id values; an empty selection leaves no id, which redraws
      // the list view.
      b.Parametreler.Clear(); if (sid is { } yeniId) b.Parametreler["alis"] = yeniId.ToString(Inv); b.Yenile();
    };

    var ust = Ui.Yatay(10, secim);

    // The page is redrawn only when YeniKayit returns an id.
    if (app.Kimlik.Izin("alis", "yaz")) ust.Children.Add(Ui.Buton("Yeni alış faturası", "hayalet", "ekle", () => { if (Gezgin.YeniKayit("alis") is { } yeni) { b.Parametreler.Clear(); b.Parametreler["alis"] = yeni.ToString(Inv); b.Yenile(); } }));

    var icerik = Ui.Dikey(16, Ui.Kart(ust));

    // Clicking a row in this list sets "alis" and redraws the page for that invoice.
    if (alis is null)
    {
      // Karekodu eksik faturalar
      var eksik = app.Db.Satirlar("SELECT * FROM `alis` WHERE `beklenen_karekod` > `okutulan_karekod` ORDER BY `fatura_tarihi` DESC LIMIT 20");

      // Uses the counters stored on the alis row rather than recounting through Kalemler.
      var eksikSatirlar = eksik.Select(a => (object[])[a.Metin("alis_no"), app.GorunumAdi("cari", a.Tam("tedarikci_id")), Tr.TarihBicim(a["fatura_tarihi"]), a.Tam("okutulan_karekod").ToString(Inv), a.Tam("beklenen_karekod").ToString(Inv)]).ToList();

      icerik.Children.Add(Ui.Kart(Ui.Tablo([new("Alış", false), new("Tedarikçi", false, "2*"), new("Fatura tarihi", false), new("Okutulan", true), new("Beklenen", true)], eksikSatirlar, null, i => b.Parametre("alis", eksik[i].Id).Yenile(), "Karekodu eksik alış faturası yok.", true, null, false), "Karekod okutması tamamlanmamış faturalar"));

      return icerik;
    }

    var aid = alis.Id;

    var kalemler = Kalemler(app, aid);

    var beklenen = kalemler.Sum(x => x.Beklenen); var okunan = kalemler.Sum(x => x.Okunan);

    // The badge reads Karekodsuz when 0 are expected, Tamam when scanned is at least expected, and
    // otherwise the shortfall: 10 expected and 7 scanned gives "3 eksik".
    var satirlar = kalemler.Select(x => (object[])[x.Urun.Metin("ad"), x.Urun.Bos("barkod_gtin") ? "—" : x.Urun.Metin("barkod_gtin"), x.Kalem.Metin("lot_no"), x.Kalem.Bos("skt") ? "—" : Tr.TarihBicim(x.Kalem["skt"]), Tr.SayiKisa(x.Kalem["miktar"], 4), x.Beklenen.ToString(Inv), Ui.Kalin(x.Okunan.ToString(Inv)), x.Beklenen == 0 ? Ui.Rozet("Karekodsuz", "gri") : x.Okunan >= x.Beklenen ? Ui.Rozet("Tamam", "yesil") : Ui.Rozet(x.Beklenen - x.Okunan + " eksik", "kirmizi")]).ToList();

    var bildirimDurumu = app.Goster("alis", "bildirim_durumu", alis["bildirim_durumu"]);

    // The shortfall is clamped at zero, so 5 expected and 6 scanned shows 0.
    icerik.Children.Add(Ui.DengeliIzgara([Ui.Istatistik("Beklenen karekod", beklenen.ToString(Inv), "izgara", "mavi"), Ui.Istatistik("Okutulan", okunan.ToString(Inv), "tik", okunan >= beklenen ? "yesil" : "turuncu"), Ui.Istatistik("Eksik", Math.Max(0, beklenen - okunan).ToString(Inv), "uyari", beklenen > okunan ? "kirmizi" : "gri"), Ui.Istatistik("Mal alım bildirimi", string.IsNullOrEmpty(bildirimDurumu) ? "—" : bildirimDurumu, "kalkan", "mor")], 4, 16, 220));

    var islem = Ui.Yatay(6, Ui.Buton("Faturayı aç", "hayalet", "belge", () => Gezgin.Ac("alis", aid)));

    // The invoice is fetched again at click time, so the report uses current line data.
    if (kalemler.Any(x => x.Beklenen > x.Okunan))
      islem.Children.Add(Ui.Buton("Fark tutanağı", "hayalet", "yazdir", () => DisaAktar.Pdf(app, FarkTutanagi(app, app.Bul("alis", aid)!), "Mal kabul fark tutanağı " + alis.Metin("alis_no"))));

    icerik.Children.Add(Ui.Kart(Ui.Tablo([new("Ürün", false, "2*", 160), new("GTIN", false), new("Lot", false), new("SKT", false), new("Faturada", true), new("Beklenen karekod", true), new("Okutulan", true), new("Durum", false)], satirlar, null, null, "Kayıt bulunamadı.", true, null, true), alis.Metin("alis_no") + " · " + app.GorunumAdi("cari", alis.Tam("tedarikci_id")), islem));

    // Karekod okutma
    if (beklenen > okunan && app.Kimlik.Izin("alis", "yaz"))
    {
      // This input appears only while codes are missing and the user has write permission.
      var kodKutusu = Ui.UzunMetin("Koli / ambalaj karekodlarını okutun (her satıra bir)", null, "(01)GTIN(21)SERİ(17)YYAAGG(10)LOT", false, "Kod faturadaki ürünün GTIN'i ve (varsa) lot numarasıyla eşleşmelidir. Kabul edilen her ambalaj lot stoğuna bağlanır; BKÜTS/GTS mal alım bildirimi kuyruğa düşer.");

      ((FrameworkElement)kodKutusu.Kutu).MinHeight = 150;
      // Lets Enter start a new line, so each scanned code lands on its own line.
      kodKutusu.Kutu.AcceptsReturn = true;

      // Permission is checked again at click time. The code announcements and the redraw happen
      // only when KayitIslemleri.Dene returns true.
      var kaydet = Ui.Buton("Karekodları kabul et", "ana", "onay", () => { if (!app.Kimlik.Izin("alis", "yaz")) return; if (!KayitIslemleri.Dene(app, () => { Kabul(app, aid, kodKutusu.Deger); })) return; KayitIslemleri.Duyur("karekod"); KayitIslemleri.Duyur("alis", aid); b.Yenile(); });

      icerik.Children.Add(Ui.Kart(Ui.Dikey(12, kodKutusu, TbArayuz.Dugmeler(kaydet)), "Okutma"));

      // Focus is set once the page has loaded, so scanner input goes straight into the box.
      icerik.Loaded += (_, _) => kodKutusu.Odaklan();
    }

    // Son okutulanlar
    var son = app.Db.Satirlar("SELECT * FROM `karekod` WHERE `alis_id` = ? ORDER BY `id` DESC LIMIT 15", aid);

    // Shows the 15 newest codes for this invoice by id; clicking a row opens that code's record.
    icerik.Children.Add(Ui.Kart(Ui.Tablo([new("Karekod", false, "2.4*", 220), new("Ürün", false, "1.6*", 140), new("Lot", false, "1.2*", 120), new("Durum", false), new("Okutma", false)], son.Select(kr => (object[])[kr.Metin("karekod"), app.GorunumAdi("urun", kr.Tam("urun_id")), app.GorunumAdi("lot", kr.Tam("lot_id")), Ui.SecimRozeti(app, "karekod", "durum", kr["durum"]), Tr.TarihSaatBicim(kr["okutma_zamani"])]).ToList(), null, i => Gezgin.Ac("karekod", son[i].Id), "Henüz karekod okutulmadı.", true, null, true), "Son okutulanlar"));

    // The subtitle pairs the invoice number with its invoice date.
    return new SayfaIcerigi(icerik) { AltBaslik = alis.Metin("alis_no") + " · " + Tr.TarihBicim(alis["fatura_tarihi"]) };
  }
}
