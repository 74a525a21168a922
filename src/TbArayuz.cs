/*
 * Builds the WPF sections shown on the customer, parcel, sale and pesticide application detail
 * pages, plus a receivables chart for the dashboard. Each builder reads its record and related
 * rows through the Uygulama object and the Tb helpers, then assembles statistics, badges, tables
 * and buttons with the Ui factory. Buttons that open records or pages are added only when the
 * current identity has write permission on the target table. WhatsApp buttons carry a wa.me link
 * whose message text is fixed at build time, so it reflects balances and dates as they were when
 * the section was created.
 */
using System.Windows;
using System.Windows.Controls;
using CY.Veri;
using CY.Arayuz;
using CY.Belge;

namespace TarlaBayi;

/// <summary>TarlaBayi arayüz yardımcıları — 360 blokları, durum rozetleri, pano ve WhatsApp kısayolları.</summary>
public static class TbArayuz
{
    /// <summary>
    /// Uses the stored "firma_adi" setting when it has text; a null or empty setting both give the
    /// fallback, because a null Length comparison is false.
    /// </summary>
    public static string FirmaAdi(Uygulama app, string yedek) { var a = app.Ayar("firma_adi"); return a?.Length > 0 ? a : yedek; }
    /// <summary>
    /// The phone goes through Tr.TelefonUluslararasi and the message is percent-encoded, so spaces,
    /// line breaks and Turkish letters survive inside the query string.
    /// </summary>
    public static string WhatsApp(string telefon, string metin) => "https://wa.me/" + Tr.TelefonUluslararasi(telefon) + "?text=" + Uri.EscapeDataString(metin);
    public static TextBlock Yok() => Ui.Yazi("—", true, 13, false, false);
    /// <summary>
    /// When a brush key is given, the foreground is bound with SetResourceReference, so the colour
    /// follows the resource and changes with the theme.
    /// </summary>
    public static TextBlock Kucuk(string metin, string? renk = null) { var t = Ui.Yazi(metin, renk == null, 11.5, false, true); if (renk != null) t.SetResourceReference(TextBlock.ForegroundProperty, renk); return t; }
    /// <summary>
    /// Sets a right and bottom margin of 8 on each FrameworkElement, overwriting any margin it had,
    /// so wrapped rows keep even gaps.
    /// </summary>
    public static WrapPanel Dugmeler(params IEnumerable<UIElement> dugmeler) { var wp = new WrapPanel(); foreach (var b in dugmeler) { if (b is FrameworkElement fe) fe.Margin = new Thickness(0, 0, 8, 8); wp.Children.Add(b); } return wp; }
    public static UIElement CariDetay(Kayit k, Uygulama app)
    {
        // The "depo" role hides every money figure; a "tedarikci" type switches the page to the
        // shorter supplier layout.
        var id = k.Id; var paraGorunur = Tb.Rol(app) != "depo"; var tedarikci = k.Metin("tur") == "tedarikci";
        var icerik = new List<UIElement>();
        if (paraGorunur)
        {
            var bakiye = Tb.CariBakiye(app, id); var rl = k.Ondalik("risk_limiti");
            // The absolute balance is shown and a positive balance is red. The available amount is
            // clamped at zero: with a limit of 10,000 and a balance of 12,500 it shows 0, not
            // -2,500.
            icerik.Add(Ui.Istatistik(tedarikci ? "Tedarikçiye borcumuz" : "Bakiye", Tr.ParaBicim(Math.Abs(bakiye)), "para", bakiye > 0 ? "kirmizi" : "yesil",
                rl > 0 ? "Risk limiti " + Tr.ParaBicim(rl) + " · kullanılabilir " + Tr.ParaBicim(Math.Max(0, rl - bakiye)) : null));
            if (!tedarikci)
            {
                var gecmis = Tb.VadesiGecmis(app, id); var gun = Tb.EnEskiGecikme(app, id);
                // The oldest-delay subtitle appears only when the day count is non-zero.
                icerik.Add(Ui.Istatistik("Vadesi geçmiş", Tr.ParaBicim(gecmis), "uyari", gecmis > 0 ? "turuncu" : "gri", gun != 0 ? "en eski " + gun + " gün" : null));
                var g = Tb.GecikmeHesapla(app, k, Tr.Bugun());
                icerik.Add(Ui.Istatistik("Hesaplanan gecikme vade farkı", Tr.ParaBicim(g.Tutar), "hesap", "mor", "aylık %" + Tr.SayiKisa(g.Oran, 4) + ", KDV hariç"));
            }
        }
        // Suppliers get only the summary block; when the role hides money that list is empty and
        // null is returned instead of a section.
        if (tedarikci)
            return icerik.Count > 0 ? Ui.Bolum("Özet", Ui.Izgara(icerik, 2)) : null!;
        // The array value lists both the open and the partly filled recipe statuses for the count.
        icerik.Add(Ui.Istatistik("Açık reçete", app.Say("recete", new Kosul { ["cari_id"] = id, ["durum"] = new[] { "acik", "kismi" } }).ToString(Bicim.Kultur), "belge", "mavi"));
        var bolum = Ui.Dikey(12, Ui.Izgara(icerik, 2));
        var dugme = new List<UIElement>();
        // Each action lambda captures the customer id and opens its page or new-record form
        // prefilled with it.
        if (app.Kimlik.Izin("satis", "yaz")) dugme.Add(Ui.Buton("Hızlı satış", "ana", "sepet", () => Gezgin.Sayfa("hizli-satis", new { cari_id = id })));
        if (app.Kimlik.Izin("cari_hareket", "yaz")) dugme.Add(Ui.Buton("Tahsilat al", "ikincil", "para", () => Gezgin.YeniKayit("cari_hareket", new { cari_id = id, tur = "tahsilat" })));
        if (app.Kimlik.Izin("saha_ziyaret", "yaz")) dugme.Add(Ui.Buton("Saha notu", "ikincil", "yaprak", () => Gezgin.YeniKayit("saha_ziyaret", new { cari_id = id })));
        if (app.Kimlik.Izin("recete", "yaz")) dugme.Add(Ui.Buton("Reçete gir", "ikincil", "belge", () => Gezgin.YeniKayit("recete", new { cari_id = id })));
        // The reminder is offered only when money is visible, a phone exists and the recomputed
        // balance is positive; zero or credit balances get no button.
        if (paraGorunur && !k.Bos("telefon"))
        {
            var bakiye = Tb.CariBakiye(app, id);
            if (bakiye > 0)
            {
                var metin = "Sayın " + k.Metin("unvan") + ", " + FirmaAdi(app, "bayimiz") + " hesabınızda " + Tr.TarihBicim(Tr.Bugun()) + " itibarıyla "
                    + Tr.ParaBicim(bakiye) + " bakiye bulunmaktadır. Bilgilerinize sunarız.";
                var adres = WhatsApp(k.Metin("telefon"), metin);
                dugme.Add(Ui.Buton("WhatsApp borç bilgisi", "hayalet", "whatsapp", () => Ileti.Baglanti(adres)));
            }
        }
        if (dugme.Count > 0) bolum.Children.Add(Dugmeler(dugme));
        // At most 50 parcels, ordered by name; the row-click handler indexes this same list.
        var parseller = app.Listele("parsel", new Kosul { ["cari_id"] = id }, "parsel_adi ASC", 50);
        var satirlar = new List<object[]>();
        foreach (var p in parseller)
        {
            var pid = p.Id;
            // Sums the remaining quantity of lines on the parcel's open or partial recipes;
            // COALESCE makes a parcel with none report 0 rather than null.
            var acikReceteMiktar = app.Db.DegerOndalik(
                "SELECT COALESCE(SUM(rk.`kalan_miktar`), 0) FROM `recete_kalem` rk JOIN `recete` r ON r.`id` = rk.`recete_id` WHERE r.`parsel_id` = ? AND r.`durum` IN ('acik', 'kismi')", pid);
            // Latest application by date, with id breaking ties between records on the same day.
            var uygulama = app.Db.Satir("SELECT `uygulama_tarihi`, `urun_id` FROM `uygulama_kaydi` WHERE `parsel_id` = ? ORDER BY `uygulama_tarihi` DESC, `id` DESC LIMIT 1", pid);
            var hasat = Tb.ParselGuvenliHasat(app, pid);
            // Risk means the safe-harvest date falls after the parcel's estimated harvest date;
            // without either date there is no risk flag.
            var hasatRisk = hasat != null && !p.Bos("tahmini_hasat_tarihi") && Tb.Kars(hasat, Tb.Gun(p["tahmini_hasat_tarihi"])) > 0;
            var saha = app.Db.Satir("SELECT `tarih`, `tespit_etmen`, `yogunluk` FROM `saha_ziyaret` WHERE `parsel_id` = ? ORDER BY `tarih` DESC, `id` DESC LIMIT 1", pid);
            var parselBas = new StackPanel();
            parselBas.Children.Add(Ui.Baglanti(p.Metin("parsel_adi"), () => Gezgin.Ac("parsel", pid)));
            // Joins neighbourhood, block and parcel number; Trim below drops the padding. With
            // only parcel number 12 the text "  / 12" becomes "/ 12".
            var konum = (p.Bos("mahalle") ? string.Empty : p.Metin("mahalle")) + " " + (p.Bos("ada") ? string.Empty : "Ada " + p.Metin("ada"))
                + (p.Bos("parsel_no") ? string.Empty : " / " + p.Metin("parsel_no"));
            if (konum.Trim().Length > 0) parselBas.Children.Add(Kucuk(konum.Trim()));
            var ekiliRaw = p.Metin("ekili_urun");
            // Known crop codes are replaced by their display name from Tb.Bitki; an unknown code
            // is shown as stored.
            var ekili = Tb.Bitki.TryGetValue(ekiliRaw, out var ekiliAd) ? ekiliAd : ekiliRaw;
            parselBas.Children.Add(Kucuk(ekili + (p.Bos("cesit") ? string.Empty : " · " + p.Metin("cesit")) + " · " + Tr.SayiKisa(p["alan_dekar"], 1) + " da"));
            var durum = new StackPanel();
            var rozetPanel = Ui.Yatay(6);
            rozetPanel.Children.Add(acikReceteMiktar > 0 ? Ui.Rozet("Reçete " + Tr.SayiKisa(acikReceteMiktar, 4) + " ambalaj", "mavi") : Ui.Rozet("Açık reçete yok", "gri"));
            // Badge colour: red on harvest risk, yellow while the safe date is today or later,
            // green once it has passed.
            if (hasat != null) rozetPanel.Children.Add(Ui.Rozet("Güvenli hasat " + Tr.TarihBicim(hasat), hasatRisk ? "kirmizi" : Tb.Kars(hasat, Tr.Bugun()) >= 0 ? "sari" : "yesil"));
            durum.Children.Add(rozetPanel);
            if (hasatRisk) durum.Children.Add(Kucuk("Tahmini hasattan sonra!", "DangerBrush"));
            durum.Children.Add(Kucuk("Son uygulama: " + (uygulama == null ? "—" : Tr.TarihBicim(uygulama["uygulama_tarihi"]) + " · " + app.GorunumAdi("urun", uygulama.Tam("urun_id")))));
            durum.Children.Add(Kucuk("Son saha notu: " + (saha == null ? "—" : Tr.TarihBicim(saha["tarih"]) + " · " + (saha.Bos("tespit_etmen") ? "gözlem" : saha.Metin("tespit_etmen")))));
            satirlar.Add(new object[] { parselBas, durum });
        }
        // Rows were added in parcel order, so the clicked row index maps straight back to
        // parseller.
        bolum.Children.Add(Ui.Tablo([new("Parsel", false, "1*"), new("Reçete, uygulama ve hasat", false, "1.4*", 0, true)], satirlar, null, i => Gezgin.Ac("parsel", parseller[i].Id), "Parsel kaydı yok."));
        return Ui.Bolum("Çiftçi 360", bolum);
    }
    public static UIElement? ParselDetay(Kayit p, Uygulama app)
    {
        // Parcels without a computed safe-harvest date get no section at all.
        var hasat = Tb.ParselGuvenliHasat(app, p.Id); if (hasat == null) return null;
        var tahmini = p.Bos("tahmini_hasat_tarihi") ? null : Tb.Gun(p["tahmini_hasat_tarihi"]);
        var risk = tahmini != null && Tb.Kars(hasat, tahmini) > 0;
        return Ui.Uyari("En geç güvenli hasat tarihi: " + Tr.TarihBicim(hasat) + (risk ? " — tahmini hasat tarihinden (" + Tr.TarihBicim(tahmini) + ") sonra, kalıntı riski!" : "."),
            risk ? "hata" : "bilgi");
    }
    public static UIElement SatisDetay(Kayit s, Uygulama app)
    {
        var id = s.Id; var cari = app.Bul("cari", s.Tam("cari_id"));
        var icerik = Ui.Dikey(10);
        if (!s.Bos("iptal")) icerik.Children.Add(Ui.Uyari("Bu satış iptal edildi: " + Tb.Metin(s["iptal_nedeni"]), "uyari"));
        var satirlar = new List<object[]>(); var ozetSatirlar = new List<string>();
        foreach (var k in app.Kalemler("satis", id))
        {
            var urun = app.Bul("urun", k.Tam("urun_id")); var lot = k.Bos("lot_id") ? null : app.Bul("lot", k.Tam("lot_id"));
            // An empty waiting period stays null so it prints as a dash instead of 0 days.
            var bekleme = Cevir.NullVeyaBos(k["bekleme_suresi_gun"]) ? (int?)null : (int)k.Tam("bekleme_suresi_gun");
            UIElement? islem = null;
            // The application-record shortcut needs a product of type "bku", write permission on
            // applications, a sale of type "satis" and no cancellation.
            if (urun != null && urun.Metin("tur") == "bku" && app.Kimlik.Izin("uygulama_kaydi", "yaz") && s.Metin("tur") == "satis" && s.Bos("iptal"))
            {
                // Values are copied into locals so each row's lambda keeps its own ids; a sale
                // without a parcel passes a null parcel id.
                var cariSira = s.Tam("cari_id"); var parselSira = s.Bos("parsel_id") ? (long?)null : s.Tam("parsel_id"); var urunSira = k.Tam("urun_id");
                islem = Ui.Buton("Uygulama kaydı", "hayalet", "ekle", () => Gezgin.YeniKayit("uygulama_kaydi", new { cari_id = cariSira, parsel_id = parselSira, urun_id = urunSira, satis_id = id }));
            }
            var urunBas = new StackPanel();
            urunBas.Children.Add(Ui.Yazi(urun?.Metin("ad") ?? "—", false, 12.8, false, true));
            var kod = "Lot " + (lot?.Metin("lot_no") ?? "—") + (lot != null && !lot.Bos("skt") ? " · SKT " + Tr.TarihBicim(lot["skt"]) : string.Empty)
                + (lot != null && !lot.Bos("sertifika_no") ? " · Sertifika " + lot.Metin("sertifika_no") : string.Empty);
            urunBas.Children.Add(Kucuk(kod));
            var kareKodSayi = Tb.Satirlar(k["karekodlar"]).Count;
            urunBas.Children.Add(Kucuk(kareKodSayi + " karekod · öneri " + (Cevir.NullVeyaBos(k["onerilen"]) ? "—" : Tr.SayiKisa(k["onerilen"], 4)) + " · bekleme " + (bekleme != null ? bekleme + " gün" : "—")));
            // Gives the button a 4-pixel gap above it, under the text lines.
            if (islem != null) { if (islem is FrameworkElement fe) fe.Margin = new Thickness(0, 4, 0, 0); urunBas.Children.Add(islem); }
            satirlar.Add(new object[] { urunBas, Tr.SayiKisa(k["miktar"], 4) });
            // Products that could not be found are left out of the message; the waiting note is
            // added only for a positive period.
            if (urun != null) ozetSatirlar.Add(Tr.SayiKisa(k["miktar"], 4) + " × " + urun.Metin("ad") + (bekleme == null || bekleme <= 0 ? string.Empty : " (bekleme " + bekleme + " gün: son uygulamadan " + bekleme + " gün sonra hasat)"));
        }
        icerik.Children.Add(Ui.Tablo([new("Ürün, lot, karekod ve bekleme süresi", false, "*", 0, true), new("Miktar", true, "Auto")], satirlar, null, null, "Kalem yok."));
        // Instalment handling applies when the payment type appears in Tb.Vadeli.
        var vadeli = Tb.Icinde(s.Metin("odeme_tipi"), Tb.Vadeli);
        if (vadeli && s.Metin("tur") == "satis")
        {
            // The displayed difference adds the stored amount and its VAT, hence the VAT-included
            // label.
            var vf = Ui.Dikey(6, Ui.Yazi("Vade: " + Tr.TarihBicim(s["vade_tarihi"]) + " · " + s.Tam("vade_ay") + " ay × aylık %" + Tr.SayiKisa(s["aylik_vade_orani"], 4)
                + " vade farkı = " + Tr.ParaBicim(s.Ondalik("vade_farki_toplam") + s.Ondalik("vade_farki_kdv")) + " (KDV dahil)", false, 13, false, true));
            if (!s.Bos("risk_onay")) vf.Children.Add(Ui.Rozet("Risk limiti yönetici onaylı", "mor"));
            icerik.Children.Add(vf);
        }
        // The receipt message needs a customer phone and at least one summarised line.
        if (cari != null && !cari.Bos("telefon") && ozetSatirlar.Count > 0)
        {
            var metin = FirmaAdi(app, "Bayimiz") + " satış fişi " + s.Metin("satis_no") + " (" + Tr.TarihBicim(s["tarih"]) + "):\n"
                + string.Join("\n", ozetSatirlar) + "\nToplam: " + Tr.ParaBicim(s["genel_toplam"])
                + (vadeli ? " · Vade: " + Tr.TarihBicim(s["vade_tarihi"]) : string.Empty)
                + "\nİlaçlamada etiket dozuna ve hasat öncesi bekleme süresine uyunuz.";
            var adres = WhatsApp(cari.Metin("telefon"), metin);
            icerik.Children.Add(Dugmeler([Ui.Buton("Fiş özetini WhatsApp ile gönder", "ikincil", "whatsapp", () => Ileti.Baglanti(adres))]));
        }
        return Ui.Bolum("Lot, karekod ve bekleme süreleri", icerik);
    }
    public static UIElement? UygulamaDetay(Kayit k, Uygulama app)
    {
        var cari = k.Bos("cari_id") ? null : app.Bul("cari", k.Tam("cari_id"));
        var parsel = k.Bos("parsel_id") ? null : app.Bul("parsel", k.Tam("parsel_id"));
        var b = Ui.Dikey(10);
        if (!k.Bos("guvenli_hasat_tarihi"))
        {
            var gtTarih = Tb.Gun(k["guvenli_hasat_tarihi"]);
            // Days from today to the safe date: a positive count shows orange with "N days later";
            // zero or negative means harvestable.
            var kalan = Tr.GunFarki(Tr.Bugun(), gtTarih);
            b.Children.Add(Ui.Istatistik("Güvenli hasat tarihi", Tr.TarihBicim(gtTarih), "takvim", kalan > 0 ? "turuncu" : "yesil",
                kalan > 0 ? kalan + " gün sonra" : "hasat edilebilir"));
            if (parsel != null && !parsel.Bos("tahmini_hasat_tarihi") && Tb.Kars(gtTarih, Tb.Gun(parsel["tahmini_hasat_tarihi"])) > 0)
                b.Children.Add(Ui.Uyari("Kalıntı riski: güvenli hasat tarihi parselin tahmini hasat tarihinden (" + Tr.TarihBicim(parsel["tahmini_hasat_tarihi"]) + ") sonra. Hasat öncesi bekleme süresine uyulmalıdır.", "hata"));
            if (cari != null && !cari.Bos("telefon"))
            {
                // Without a parcel the generic word is used; the company name falls back to empty,
                // and the Trim below removes the space left behind.
                var metin = "Sayın " + cari.Metin("unvan") + ", " + (parsel?.Metin("parsel_adi") ?? "parselinize") + " için "
                    + Tr.TarihBicim(k["uygulama_tarihi"]) + " tarihinde uygulanan " + app.GorunumAdi("urun", k.Tam("urun_id"))
                    + " sonrası en erken güvenli hasat tarihi " + Tr.TarihBicim(gtTarih) + ". Bu tarihten önce hasat yapmayınız. " + FirmaAdi(app, string.Empty);
                var adres = WhatsApp(cari.Metin("telefon"), metin.Trim());
                b.Children.Add(Dugmeler([Ui.Buton("Güvenli hasat tarihini WhatsApp ile gönder", "ikincil", "whatsapp", () => Ileti.Baglanti(adres))]));
            }
        }
        // The advisory hint is always added, so the section is returned even when no safe-harvest
        // date is stored.
        b.Children.Add(Ui.Ipucu("Doz ve güvenli hasat tarihi ruhsatlı kullanım tablosundan hesaplanan öneridir; son karar yetkili ziraat mühendisinindir."));
        return Ui.Bolum("Güvenli hasat", b);
    }
    public static UIElement PanoBeklenti(Uygulama app)
    {
        // Bucket 0 collects overdue amounts; the loop below adds six month buckets keyed
        // "yyyy-MM".
        var bugun = Tr.Bugun(); var vadeler = new List<(string, decimal)> { ("Gecikmiş", 0) };
        // Starts from the first day of the current month; in month 11 the keys cover months 11 and
        // 12, then 01 to 04 of the next year.
        for (var i = 0; i < 6; i++) { var ay = new DateTime(Saat.Bugun.Year, Saat.Bugun.Month, 1).AddMonths(i); vadeler.Add((ay.ToString("yyyy-MM", Tb.Inv), 0)); }
        // Unpaid non-cancelled sales and open instalment-difference or carried-over debit
        // movements; remainders of 0.005 or less are treated as settled.
        var kalanlar = app.Db.Satirlar("SELECT `vade_tarihi`, `kalan` FROM `satis` WHERE `tur` = 'satis' AND COALESCE(`iptal`, 0) = 0 AND `kalan` > 0.005").Concat(app.Db.Satirlar("SELECT `vade_tarihi`, `kalan` FROM `cari_hareket` WHERE `tur` IN ('vade_farki', 'devir_borc') AND `kalan` > 0.005"));
        foreach (var k in kalanlar)
        {
            var d = Tb.Gun(k["vade_tarihi"]);
            // Later amounts are matched by their first seven characters; i > 0 keeps them out of
            // the overdue bucket, and dates beyond six months or shorter than seven characters are
            // dropped.
            if (Tb.Kars(d, bugun) < 0) vadeler[0] = (vadeler[0].Item1, vadeler[0].Item2 + k.Ondalik("kalan"));
            else { var i = d.Length >= 7 ? vadeler.FindIndex(x => x.Item1 == d[..7]) : -1; if (i > 0) vadeler[i] = (vadeler[i].Item1, vadeler[i].Item2 + k.Ondalik("kalan")); }
        }
        // Month labels come from characters 5–6 as the month number and characters 2–3 as a
        // two-digit year; sums are rounded to two decimals for the chart.
        var veri = vadeler.Select(x => (x.Item1 == "Gecikmiş" ? x.Item1 : Tr.AyAdi(int.Parse(x.Item1.Substring(5, 2), Tb.Inv)) + " " + x.Item1[2..4], (double)Tb.Yuvarla(x.Item2, 2)));
        return Ui.Dikey(10, Ui.CubukGrafik(veri, "para"), Dugmeler([Ui.Buton("Hasat vadesi ve tahsilat planı", "hayalet", "takvim", () => Gezgin.Sayfa("vade-tahsilat"))]));
    }
}
