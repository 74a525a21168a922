/*
 * Draws the quick-sale page and computes the sale it shows, with the buyer, parcel, recipe,
 * payment, scanned codes and typed product rows all held in the page parameters. Every button
 * writes the controls back into those parameters through Gonder and redraws the page, so each draw
 * starts again from the parameters alone. When the "odeme" parameter is "kontrol", the draw builds
 * the header with Ust and the lines and preview with Hazirla, then shows the errors and warnings.
 * The save button appears only after such a check, and it hands the same header and lines to
 * Kaydet.
 */
using System.Globalization;
using System.Windows;

using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace TarlaBayi;

/// <summary>Hızlı satış · tezgâhta karekod okutarak ya da ürün satırı yazarak satış fişi.
///  Kontrol adımı reçete, lot, doz ve risk sonuçlarını gösterir; hata yoksa satış kaydedilir ve fiş basılır.</summary>
public static class HizliSatisSayfasi
{
  /// <summary>
  /// Invariant culture keeps ids and the "_1", "_2" suffixes the same whatever the machine's locale
  /// is.
  /// </summary>
  static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

  /// <summary>Satış başlığı; satışı yapan oturumdaki kullanıcıdır. Doz gerekçesi önerilen miktarı aşan parsel satışında istenir.</summary>
  public static Kayit Ust(Uygulama app, long cariId, long? parselId, long? receteId, string odemeTipi, string? dozGerekce = null) => new()
  {
    ["tarih"] = Tr.Bugun(), ["tur"] = "satis", ["cari_id"] = cariId, ["parsel_id"] = parselId, ["recete_id"] = receteId,
    ["odeme_tipi"] = odemeTipi, ["satici_id"] = app.Kimlik.KullaniciId, ["doz_gerekce"] = dozGerekce,
  };

  /// <summary>Yazılan satırlar (ürün, miktar, iskonto %): ilki urun_id / miktar / iskonto_yuzde, sonrakiler _1, _2… ekiyle sayfa parametrelerindedir.</summary>
  public static List<Kayit> YazilanSatirlar(SayfaBaglami b)
  {
    var satirlar = new List<Kayit>();
    // Reading stops at the first index with no urun_id, so rows must be numbered without gaps.
    // With urun_id and urun_id_1 set but no urun_id_2, a miktar_3 is never read. Gonder always
    // renumbers from 0, so it keeps this rule.
    for (var i = 0; b.Al(Ad("urun_id", i)) is { } urun; i++)
      satirlar.Add(new Kayit { ["urun_id"] = urun, ["miktar"] = b.Al(Ad("miktar", i)), ["iskonto_yuzde"] = b.Al(Ad("iskonto_yuzde", i)) });
    return satirlar;
  }

  /// <summary>
  /// Row 0 has no suffix: Ad("miktar", 0) is "miktar" and Ad("miktar", 2) is "miktar_2".
  /// </summary>
  static string Ad(string alan, int i) => i == 0 ? alan : alan + "_" + i.ToString(Inv);

  /// <summary>Okutulan kodlar ve yazılan satırlar satış kalemlerine çevrilir; fiş önizlemesi (toplam, vade, kontrol) birlikte döner.</summary>
  public static (List<Kayit> Kalemler, List<string> Uyarilar, Tb.SatisOnizleme Onizleme) Hazirla(Uygulama app, Kayit ust, string kodMetni, IEnumerable<Kayit> satirlar)
  {
    // The code text is split into lines by Tb.Satirlar, one code per line. The sale date is taken
    // from the header's tarih.
    var (kalemler, uyarilar) = Tb.HizliKalemler(app, Tb.Satirlar(kodMetni), satirlar, Tb.Gun(ust["tarih"]));
    return (kalemler, uyarilar, Tb.SatisOnizle(app, ust.Kopya(), kalemler));
  }

  /// <summary>Satışı kaydeder; kurala uymayan satışta Hata fırlar ve hiçbir şey yazılmaz.</summary>
  public static long Kaydet(Uygulama app, Kayit ust, List<Kayit> kalemler) => app.Kaydet("satis", ust.Kopya(), null, kalemler);

  /// <summary>Hızlı satış sayfası.</summary>
  public static object Ciz(Uygulama app, SayfaBaglami b)
  {
    // A missing or non-numeric cari_id gives null, and the page then shows only the buyer picker.
    var cariId = MalKabulSayfasi.SayiyaCevir(Tb.Metin(b.Al("cari_id")));
    var cari = cariId is { } c ? app.Bul("cari", c) : null;

    // Lists active accounts that are not suppliers, at most 2000, labelled "unvan · koy_mahalle".
    // The part after the dot is dropped when koy_mahalle is empty.
    var cariSecim = Ui.Secim(null, app.Listele("cari", new Kosul { ["tur !="] = "tedarikci", ["aktif"] = 1 }, "unvan ASC", 2000).Select(k => new SecimOgesi(k.Id.ToString(Inv), k.Metin("unvan") + (k.Bos("koy_mahalle") ? string.Empty : " · " + k.Metin("koy_mahalle")))).ToList(), cari?.Id.ToString(Inv), "Çiftçi / cari seçin…");
    cariSecim.Width = 420;
    // A new buyer starts a new slip, so nothing from the previous buyer carries over.
    cariSecim.Degisti += (_, _) => { if (cariSecim.SeciliDeger is { } yeni && yeni != cari?.Id.ToString(Inv)) { b.Parametreler.Clear(); b.Parametreler["cari_id"] = yeni; b.Yenile(); } };

    var icerik = Ui.Dikey(16, Ui.Kart(Ui.Yatay(10, cariSecim)));
    // Without a buyer, the bare layout is returned with no subtitle.
    if (cari is null) return icerik;

    var parselSecim = Ui.Secim(null, app.Listele("parsel", new Kosul { ["cari_id"] = cari.Id }, "parsel_adi ASC", 50).Select(p => new SecimOgesi(p.Id.ToString(Inv), p.Metin("parsel_adi"))).ToList(), Tb.Metin(b.Al("parsel_id")), "Parsel (kullanım alanı)…");
    parselSecim.Width = 260;
    // Only recipes whose durum is acik or kismi are offered, newest first. The empty option
    // "B-Reçete yok" reads back as null.
    var receteSecim = Ui.Secim(null, app.Listele("recete", new Kosul { ["cari_id"] = cari.Id, ["durum"] = new[] { "acik", "kismi" } }, "tarih DESC", 50).Select(r => new SecimOgesi(r.Id.ToString(Inv), r.Metin("recete_no") + " · " + Tr.TarihBicim(r["tarih"]))).ToList(), Tb.Metin(b.Al("recete_id")), "B-Reçete yok");
    receteSecim.Width = 260;
    // The payment type travels in the "takip" parameter, because "odeme" holds the step. It
    // defaults to the buyer's varsayilan_odeme, or "nakit" when that is empty.
    var odemeSecim = Ui.Secim(null, Tb.Odeme, Tb.Metin(b.Al("takip", cari.Bos("varsayilan_odeme") ? "nakit" : cari.Metin("varsayilan_odeme"))));
    odemeSecim.Width = 220;
    var kodKutusu = Ui.UzunMetin("Ambalaj karekodlarını okutun (her satıra bir)", b.Al("karekod"), "(01)GTIN(21)SERİ(17)YYAAGG(10)LOT", false, "Karekod takipli ürünlerde her ambalaj okutulur; karekodsuz ürünler aşağıdan ürün ve miktarla eklenir.");
    ((FrameworkElement)kodKutusu.Kutu).MinHeight = 110;
    // Each line of this box is read as one code.
    kodKutusu.Kutu.AcceptsReturn = true;
    // Karekodsuz ürünler satır satır yazılır; yazılan satırların altında hep bir boş satır kalır.
    var urunler = app.Listele("urun", new Kosul { ["aktif"] = 1 }, "ad ASC", 2000).Select(u => new SecimOgesi(u.Id.ToString(Inv), u.Metin("ad"))).ToList();
    var satirKutulari = new List<(SecimAlani Urun, MetinAlani Miktar, MetinAlani Iskonto)>();
    var satirPaneli = Ui.Dikey(8);
    // The appended empty Kayit always leaves one blank row to fill in. Gonder drops it again while
    // no product is chosen in it.
    foreach (var s in YazilanSatirlar(b).Append(new Kayit()))
    {
      var urunSecim = Ui.Secim(null, urunler, Tb.Metin(s["urun_id"]), "Ürün (karekodsuz)…");
      urunSecim.Width = 320;
      var miktarKutusu = Ui.Metin(null, Tb.Metin(s["miktar"]), "Miktar");
      miktarKutusu.Width = 100;
      var iskontoKutusu = Ui.Metin(null, Tb.Metin(s["iskonto_yuzde"]), "İskonto %");
      iskontoKutusu.Width = 100;
      satirKutulari.Add((urunSecim, miktarKutusu, iskontoKutusu));
      satirPaneli.Children.Add(Ui.Yatay(10, urunSecim, miktarKutusu, iskontoKutusu));
    }
    var gerekceKutusu = Ui.Metin(null, b.Al("doz_gerekce"), "Doz gerekçesi (önerilen miktarı aşan satışta, ör. ikinci parsel)");
    gerekceKutusu.Width = 540;

    // The form is carried in the page parameters, so the check step and the slip are drawn from one set of values.
    void Gonder(string? adim)
    {
      // The parameters are cleared and rebuilt from the controls. A blank control leaves its
      // parameter out, so b.Al falls back to its default, for example "nakit" for takip.
      b.Parametreler.Clear();
      b.Parametreler["cari_id"] = cari.Id.ToString(Inv);
      foreach (var (ad, deger) in new[] { ("parsel_id", parselSecim.SeciliDeger), ("recete_id", receteSecim.SeciliDeger), ("takip", odemeSecim.SeciliDeger), ("karekod", kodKutusu.Deger), ("doz_gerekce", gerekceKutusu.Deger) })
        if (!string.IsNullOrWhiteSpace(deger)) b.Parametreler[ad] = deger;
      var i = 0;
      // Only rows with a product chosen are written, and they are renumbered from 0. With rows A,
      // blank, B, the result is urun_id=A and urun_id_1=B. A quantity typed without a product is
      // lost.
      foreach (var (urun, miktar, iskonto) in satirKutulari.Where(x => !string.IsNullOrWhiteSpace(x.Urun.SeciliDeger)))
      {
        foreach (var (ad, deger) in new[] { ("urun_id", urun.SeciliDeger), ("miktar", miktar.Deger), ("iskonto_yuzde", iskonto.Deger) })
          if (!string.IsNullOrWhiteSpace(deger)) b.Parametreler[Ad(ad, i)] = deger;
        i++;
      }
      // With adim null, the step parameter is left out, so the redraw shows only the form. "Satır
      // ekle" passes the current step, so an open check stays open and is recomputed.
      if (adim != null) b.Parametreler["odeme"] = adim;
      b.Yenile();
    }

    // Temizle keeps only the buyer, so every other field starts empty.
    icerik.Children.Add(Ui.Kart(Ui.Dikey(12, Ui.Yatay(10, parselSecim, receteSecim, odemeSecim), kodKutusu, satirPaneli, gerekceKutusu,
      TbArayuz.Dugmeler(Ui.Buton("Kontrol et", "ana", "onay", () => Gonder("kontrol")), Ui.Buton("Satır ekle", "hayalet", "ekle", () => Gonder(b.Al("odeme"))), Ui.Buton("Temizle", "hayalet", "kapat", () => { b.Parametreler.Clear(); b.Parametreler["cari_id"] = cari.Id.ToString(Inv); b.Yenile(); }))),
      cari.Metin("unvan")));
    // The check section is built only when the submitted step is "kontrol".
    if (Tb.Metin(b.Al("odeme")) != "kontrol") return icerik;

    // The header is built from the parameters, not from the controls. Edits made after the last
    // submit are therefore not checked or saved.
    var ust = Ust(app, cari.Id, MalKabulSayfasi.SayiyaCevir(Tb.Metin(b.Al("parsel_id"))), MalKabulSayfasi.SayiyaCevir(Tb.Metin(b.Al("recete_id"))), Tb.Metin(b.Al("takip", "nakit")), b.Al("doz_gerekce"));
    var (kalemler, uyarilar, on) = Hazirla(app, ust, Tb.Metin(b.Al("karekod")), YazilanSatirlar(b));
    var kontrol = on.Kontrol;

    // Tutar is miktar × birim_fiyat × (1 − iskonto_yuzde / 100), rounded to 2. For example, 3 ×
    // 120.00 × 0.90 gives 324.00. The Karekod column shows how many codes the line carries.
    var tablo = Ui.Tablo([new("Ürün", false, "2*", 160), new("Lot", false), new("Karekod", true), new("Miktar", true), new("Birim fiyat", true), new("Tutar", true)],
      kalemler.Select(k => (object[])[app.GorunumAdi("urun", k.Tam("urun_id")), app.GorunumAdi("lot", k.Tam("lot_id")), Tb.Satirlar(k["karekodlar"]).Count.ToString(Inv), Tr.SayiKisa(k["miktar"], 4), Tr.ParaBicim(k["birim_fiyat"]), Tr.ParaBicim(Tb.Yuvarla(k.Ondalik("miktar") * k.Ondalik("birim_fiyat") * (1 - k.Ondalik("iskonto_yuzde") / 100m), 2))]).ToList(),
      null, null, "Okutulan ya da yazılan kalem yok.");
    // The vade farkı hint appears only when on.Ay is above zero, as "months × monthly %rate".
    var ozet = Ui.DengeliIzgara([Ui.Istatistik("Ara toplam", Tr.ParaBicim(on.Toplam.Ara), "para", "mavi"), Ui.Istatistik("Vade farkı", Tr.ParaBicim(on.Toplam.VadeFarki), "yuzde", "mor", on.Ay > 0 ? on.Ay + " ay × aylık %" + Tr.SayiKisa(on.Oran, 4) : null), Ui.Istatistik("KDV", Tr.ParaBicim(on.Toplam.Kdv), "hesap", "gri"), Ui.Istatistik("Genel toplam", Tr.ParaBicim(on.Toplam.Genel), "sepet", "yesil", "Vade " + Tr.TarihBicim(on.Vade))], 4, 16, 180);
    var sonuc = Ui.Dikey(12, tablo, ozet);
    // Distinct stops a message repeated by several lines from showing more than once.
    foreach (var h in kontrol.Hatalar.Distinct()) sonuc.Children.Add(Ui.Uyari(h, "hata"));
    // Warnings from building the lines and from the check are shown together, with repeats
    // removed.
    foreach (var u in uyarilar.Concat(kontrol.Uyarilar).Distinct()) sonuc.Children.Add(Ui.Uyari(u, "uyari"));
    foreach (var (urunId, oneri) in kontrol.Oneriler) sonuc.Children.Add(Ui.Ipucu(app.GorunumAdi("urun", urunId) + ": " + oneri.Aciklama));
    if (kontrol.Risk) sonuc.Children.Add(Ui.Rozet("Risk limiti: yönetici onayıyla kaydedilir", "mor"));

    // Saving is offered only when the check found no error; the save runs the same check again.
    if (kontrol.Hatalar.Count == 0 && kalemler.Count > 0 && app.Kimlik.Izin("satis", "yaz"))
      sonuc.Children.Add(TbArayuz.Dugmeler(Ui.Buton("Satışı kaydet ve fişi yazdır", "ana", "yazdir", () =>
      {
        long id = 0;
        // When Dene returns false, the handler stops, and nothing is read back or printed.
        if (!KayitIslemleri.Dene(app, () => id = Kaydet(app, ust, kalemler))) return;
        // The stored sale is read back so that the slip gets the satis_no given on saving.
        var satis = app.Bul("satis", id)!;
        DisaAktar.Pdf(app, BelgeServisi.Yaz(app, "satis-fisi", satis), "Satış fişi " + satis.Metin("satis_no"));
        KayitIslemleri.Duyur("satis", id);
        // Clearing every parameter, cari_id included, returns the page to the empty buyer picker
        // for the next sale.
        b.Parametreler.Clear();
        b.Yenile();
      })));
    icerik.Children.Add(Ui.Kart(sonuc, "Kontrol"));
    return new SayfaIcerigi(icerik) { AltBaslik = cari.Metin("unvan") };
  }
}
