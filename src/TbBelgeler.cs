/*
 * Builds printable documents for a farm-input dealer: a sale or return slip, a customer account
 * statement, a payment receipt and a goods-receipt discrepancy report. The first three methods
 * write into a BelgeYazici passed in by the caller, while FarkTutanagi creates its own writer
 * through BelgeServisi.Yazici and returns it. Each method reads records through Uygulama (Bul,
 * Kalemler, Db queries) and formats values with Tr helpers, passing most user text through K
 * first. Each one builds its row and key-value lists first, then writes them in a fixed order:
 * header boxes, table, totals, notes and signatures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CY.Veri;
using CY.Belge;
using CY.Arayuz;

namespace TarlaBayi;

/// <summary>Baskı / PDF belgeleri — fiş, ekstre, makbuz, fark tutanağı.</summary>
public static class TbBelgeler
{
    /// <summary>Kullanıcı metnindeki belge biçim karakterleri kaçışlanır.</summary>
    static string K(string s) => BelgeBicim.Kacis(s ?? "");

    // Satış fişi (bayinin tarım ilacı satışı — perakende satış fişi + alıcının teslim aldığına dair imza).
    public static void SatisFisi(BelgeYazici b, Kayit s, Uygulama app)
    {
        // The customer, parcel and prescription lookups may each be null, so the code below reads
        // them with null-conditional access or explicit null checks.
        var cariK = app.Bul("cari", s.Tam("cari_id"));
        var parsel = s.Bos("parsel_id") ? null : app.Bul("parsel", s.Tam("parsel_id"));
        var recete = s.Bos("recete_id") ? null : app.Bul("recete", s.Tam("recete_id"));
        // Vade farkı: kalem tutarı ve birim fiyatı aylık vade oranı ile vade ayına göre bu fişte yükseltilir.
        var ayOran = 1 + s.Ondalik("aylik_vade_orani") / 100 * s.Tam("vade_ay");
        // True only for sales, not returns, whose payment type is in Tb.Vadeli. It controls the
        // price column header, the due-date row, the subtotal labels and the late-fee sentence,
        // but not ayOran, which is applied to every slip.
        var vadeli = Tb.Icinde(s.Metin("odeme_tipi"), Tb.Vadeli) && s.Metin("tur") == "satis";
        var satirlar = new List<IReadOnlyList<string>>();
        var dikkat = new List<string>(); // güvenli hasat notları
        // Each line item becomes one seven-cell row, in the same order as the table header written
        // further down.
        foreach (var k in app.Kalemler("satis", s.Id))
        {
            var urun = app.Bul("urun", k.Tam("urun_id"));
            var lot = k.Bos("lot_id") ? null : app.Bul("lot", k.Tam("lot_id"));
            // The lot cell is the lot number or a dash, followed by expiry and certificate lines
            // only when those fields are filled.
            var lotD = K(lot?.Metin("lot_no") ?? "—") + (lot != null && !lot.Bos("skt") ? "\nSKT " + Tr.TarihBicim(lot["skt"]) : "")
                           + (lot != null && !lot.Bos("sertifika_no") ? "\nSertifika " + K(lot.Metin("sertifika_no")) : "");
            var kk = Tb.Satirlar(k["karekodlar"]).Count;
            // The licence number is shown only for products whose type is "bku", and the QR-code
            // count is shown only when at least one code was scanned.
            var urunD = K(urun?.Metin("ad") ?? "—") + (urun != null && urun.Metin("tur") == "bku" && !urun.Bos("ruhsat_no") ? "\nRuhsat " + K(urun.Metin("ruhsat_no")) : "")
                            + (kk > 0 ? $"\n{kk} karekod" : "");
            // Unit price and line amount are scaled by ayOran. For example, a monthly rate of 2
            // and 3 months give 1 + 2/100*3 = 1.06, so a unit price of 100 prints as 106; with
            // vade_ay 0 the factor is 1.
            satirlar.Add(new[] { urunD, lotD, Tr.SayiKisa(k["miktar"], 4),
                Tr.ParaBicim(k.Ondalik("birim_fiyat") * ayOran, "₺"), Tr.SayiKisa(k["iskonto_yuzde"], 4),
                "%" + Tr.SayiKisa(k["kdv_orani"], 4), Tr.ParaBicim(k.Ondalik("tutar") * ayOran, "₺") });
            // Güvenli hasat: kalemde bekleme süresi varsa — parseldeki bitki ile birlikte
            if (!Cevir.NullVeyaBos(k["bekleme_suresi_gun"]) && urun != null)
            {
                // With a waiting period of 14 days, the note names the crop if the parcel's crop
                // code is found in Tb.Bitki and gives today + 14 days as the earliest harvest
                // date. A value of 0 leaves out that date clause.
                var beklemeGun = k.Tam("bekleme_suresi_gun");
                dikkat.Add(K(urun.Metin("ad")) + ": " + (parsel != null ? (Tb.Bitki.TryGetValue(parsel.Metin("ekili_urun"), out var bitkiAd) ? bitkiAd : "") + " için " : "")
                           + $"hasat öncesi bekleme süresi **{beklemeGun} gün** — son uygulamadan {beklemeGun} gün geçmeden hasat etmeyin"
                           + (beklemeGun != 0 ? " (bugün uygulanırsa en erken " + Tr.TarihBicim(Tr.TarihEkle(Tr.Bugun(), (int)beklemeGun, "day"))! + ")" : "") + ".");
            }
        }
        var sol = new List<(string, string)> { ("Fiş no", K(s.Metin("satis_no"))), ("Tarih", Tr.TarihBicim(s["tarih"])),

        };

        // Payment codes missing from Tb.Odeme are shown as the raw stored code.
        sol.Add(("Ödeme", Tb.Odeme.TryGetValue(s.Metin("odeme_tipi"), out var odeme) ? odeme : s.Metin("odeme_tipi")));
        if (vadeli) sol.Add(("Vade", $"**{Tr.TarihBicim(s["vade_tarihi"])}** ({s.Tam("vade_ay")} ay, aylık %{Tr.SayiKisa(s["aylik_vade_orani"], 4)})"));
        if (recete != null) sol.Add(("B-Reçete", K(recete.Metin("recete_no")) + (recete.Bos("muhendis_adi") ? "" : " · " + K(recete.Metin("muhendis_adi")))));
        // Cancelled slips still print, marked in bold together with the stored reason.
        if (!s.Bos("iptal")) sol.Add(("Durum", "**İPTAL** — " + K(s.Metin("iptal_nedeni"))));
        // The buyer box still renders when the customer record is missing, showing blanks and
        // dashes instead.
        var sag = new List<(string, string)>
        {
            ("Ad soyad / ünvan", K(cariK?.Metin("unvan"))),
            ("TCKN / VKN", cariK == null || cariK.Bos("tckn_vkn") ? "—" : cariK.Metin("tckn_vkn")),
            ("Adres", K(((cariK?.Metin("koy_mahalle") ?? "") + " " + (cariK?.Metin("ilce") ?? "") + " / " + (cariK?.Metin("il") ?? "")).Trim()))
        };
        // The usage-area line appears only when a parcel is linked; the block and parcel numbers
        // are added only when "ada" is filled.
        if (parsel != null) sag.Add(("Kullanım alanı", K(parsel.Metin("parsel_adi")) + " · " + (Tb.Bitki.TryGetValue(parsel.Metin("ekili_urun"), out var bitki) ? bitki : "") + " · " + Tr.SayiKisa(parsel["alan_dekar"], 1) + " da"
                                                     + (parsel.Bos("ada") ? "" : $" · Ada {K(parsel.Metin("ada"))} / Parsel {K(parsel.Metin("parsel_no"))}")));
        var fisBaslik = s.Metin("tur") == "iade" ? "İade fişi" : "Satış fişi";

        b.IkiSutun(x => x.Kutu(fisBaslik, k => k.TanimTablosu(sol)), x => x.Kutu("Alıcı", k => k.TanimTablosu(sag)));
        b.Tablo(new[] { "Ürün", "Lot / SKT", "Ambalaj", vadeli ? "Vadeli birim fiyat" : "Birim fiyat", "İsk. %", "KDV", "Tutar" }, satirlar, new[] { 2, 3, 4, 5, 6 });
        // The stored pre-interest subtotal and VAT are added to their deferral parts, but the
        // grand total is printed as stored and not recomputed from these figures.
        var toplam = new List<(string, string)> { ("Ara toplam" + (vadeli ? " (vade farkı dahil)" : ""), Tr.ParaBicim(s.Ondalik("ara_toplam") + s.Ondalik("vade_farki_toplam"), "₺")) };
        if (vadeli) toplam.Add(("— içindeki vade farkı", Tr.ParaBicim(s["vade_farki_toplam"], "₺")));
        toplam.Add(("KDV", Tr.ParaBicim(s.Ondalik("kdv_toplam") + s.Ondalik("vade_farki_kdv"), "₺")));
        toplam.Add(("Genel toplam", Tr.ParaBicim(s["genel_toplam"], "₺")));
        b.Toplamlar(toplam);
        b.Paragraf("Yalnız: " + Tr.Yaziyla(s.Ondalik("genel_toplam")));
        if (dikkat.Count > 0) b.Not("**Güvenli hasat için:**\n" + string.Join("\n", dikkat));
        // The late-fee rate comes from the customer's own rate when set, otherwise from the
        // "gecikme_orani" setting, with 4 as the default.
        var gecOran = cariK != null && !Cevir.NullVeyaBos(cariK["aylik_gecikme_orani"]) ? cariK.Ondalik("aylik_gecikme_orani") : Tb.AyarOndalik(app, "gecikme_orani", 4m);
        b.Not("Bitki koruma ürünlerini etiketindeki doz ve talimata uygun kullanınız; boş ambalajları atık toplama noktasına teslim ediniz." + (vadeli ? $" Vade tarihinde ödenmeyen borca aylık %{Tr.SayiKisa(gecOran, 4)} gecikme vade farkı uygulanır." : ""));
        // The seller signature name is null when the slip has no seller id.
        b.Imzalar(new Imza("Teslim alan", cariK?.Metin("unvan")), new Imza("Satışı yapan", s.Bos("satici_id") ? null : app.KullaniciAdi(s.Tam("satici_id"))));
    }

    /// <summary>Cari hesap ekstresi — tüm hareketler + yürüyen bakiye + açık borç özeti.</summary>
    public static void CariEkstre(BelgeYazici b, Kayit c, Uygulama app)
    {
        long cari = c.Id;
        var db = app.Db;
        // Sira orders entries that fall on the same day, putting sales and purchases (1) before
        // account movements (2).
        var hamHareketler = new List<(string Tarih, int Sira, string Belge, string Tur, decimal Borc, decimal Alacak)>();
        // Cancelled slips are skipped. A sale posts its grand total as debit, and a return posts
        // it as credit.
        foreach (var s in db.Satirlar("SELECT * FROM `satis` WHERE `cari_id` = ? AND COALESCE(`iptal`, 0) = 0", cari))
        {
            var iade = s.Metin("tur") == "iade";
            hamHareketler.Add((Tb.Gun(s["tarih"]), 1, s.Metin("satis_no"),
                (iade ? "İade fişi" : "Satış · " + (Tb.Odeme.TryGetValue(s.Metin("odeme_tipi"), out var bicim) ? bicim : "")) + (!iade && Tb.Icinde(s.Metin("odeme_tipi"), Tb.Vadeli) ? $" · vade {Tr.TarihBicim(s["vade_tarihi"])}" : ""),
                iade ? 0m : s.Ondalik("genel_toplam"), iade ? s.Ondalik("genel_toplam") : 0m));
        }
        // Purchases where this account is the supplier post their total as credit.
        foreach (var al in db.Satirlar("SELECT * FROM `alis` WHERE `tedarikci_id` = ?", cari))
            hamHareketler.Add((Tb.Gun(al["fatura_tarihi"]), 1, al.Metin("alis_no"), ("Alış faturası " + al.Metin("fatura_no")).Trim(), 0m, al.Ondalik("genel_toplam")));
        // Movement types missing from this map are shown under their raw code.
        var turAd = new Dictionary<string, string> { ["tahsilat"] = "Tahsilat", ["odeme"] = "Ödeme", ["vade_farki"] = "Gecikme vade farkı dekontu", ["devir_borc"] = "Devir (borç)", ["devir_alacak"] = "Devir (alacak)", ["indirim"] = "İndirim / mahsup" };
        foreach (var h in db.Satirlar("SELECT * FROM `cari_hareket` WHERE `cari_id` = ?", cari))
            hamHareketler.Add((Tb.Gun(h["tarih"]), 2, h.Metin("belge_no"), (turAd.TryGetValue(h.Metin("tur"), out var tAd) ? tAd : h.Metin("tur")) + (h.Bos("aciklama") ? "" : " · " + h.Metin("aciklama")), h.Ondalik("borc"), h.Ondalik("alacak")));
        // Date order is only as correct as the strings from Tb.Gun sort under ordinal comparison.
        // The document number is the final tie-breaker, so the running balance comes out the same
        // on every print.
        var hareketler = hamHareketler.OrderBy(h => h.Tarih, StringComparer.Ordinal).ThenBy(h => h.Sira).ThenBy(h => h.Belge, StringComparer.Ordinal).ToList();
        decimal bakiye = 0, borcTop = 0, alacakTop = 0;
        var satirlar = new List<IReadOnlyList<string>>();
        foreach (var h in hareketler)
        {
            // The balance is debit minus credit, so a positive value means the customer owes. For
            // example, a sale of 1000 followed by a collection of 400 leaves 600.
            bakiye += h.Borc - h.Alacak; borcTop += h.Borc; alacakTop += h.Alacak;
            satirlar.Add(new[] { Tr.TarihBicim(h.Tarih), K(h.Belge), K(Tr.Kisalt(h.Tur, 70)),
                h.Borc != 0 ? Tr.ParaBicim(h.Borc, "₺") : "", h.Alacak != 0 ? Tr.ParaBicim(h.Alacak, "₺") : "", Tr.ParaBicim(bakiye, "₺") });
        }
        b.Kutu("Cari hesap ekstresi", k => k.TanimTablosu(new[] { ("Cari", K(c.Metin("unvan")) + " (" + c.Metin("cari_no") + ")"),
            ("TCKN / VKN", c.Bos("tckn_vkn") ? "—" : c.Metin("tckn_vkn")),
            ("Adres", K((c.Metin("koy_mahalle") + " " + c.Metin("ilce") + " / " + c.Metin("il")).Trim())),
            ("Ekstre tarihi", Tr.TarihBicim(Tr.Bugun()))}));
        // An empty statement still prints one placeholder row above the zero totals.
        if (satirlar.Count == 0) satirlar.Add(new[] { "Hareket yok.", "", "", "", "", "" });
        b.Tablo(new[] { "Tarih", "Belge", "Açıklama", "Borç", "Alacak", "Bakiye" }, satirlar, new[] { 3, 4, 5 },
            new[] { "Toplam", "", "", Tr.ParaBicim(borcTop, "₺"), Tr.ParaBicim(alacakTop, "₺"), Tr.ParaBicim(bakiye, "₺") });
        // Open items come from Tb.AcikBorclar. A due date is marked overdue when Tb.Kars against
        // today is negative.
        var acik = Tb.AcikBorclar(app, cari);
        if (acik.Count > 0)
        {
            b.Bolum("Açık borç kalemleri");
            b.Tablo(new[] { "Belge", "Tarih", "Vade", "Tutar", "Kalan" }, acik.Select(x => (IReadOnlyList<string>)new[] { K(x.No), Tr.TarihBicim(x.Tarih), Tr.TarihBicim(x.Vade) + (Tb.Kars(x.Vade, Tr.Bugun()) < 0 ? " (gecikmede)" : ""), Tr.ParaBicim(x.Tutar, "₺"), Tr.ParaBicim(x.Kalan, "₺") }).ToList(), new[] { 3, 4 });
        }
        // Mutabakat cümlesi: bakiyenin yönüne göre
        var yon = bakiye > 0.005m ? "tarafınızın borçlu" : bakiye < -0.005m ? "tarafınızın alacaklı" : "hesabın kapalı";
        // The ±0.005 band treats sub-kuruş remainders as a closed account. The amount is printed
        // as an absolute value because yon already carries the direction.
        b.Not($"**Mutabakat:** Kayıtlarımıza göre {Tr.TarihBicim(Tr.Bugun())} itibarıyla hesabınızda {Tr.ParaBicim(Math.Abs(bakiye), "₺")} tutarında {yon} olduğu görülmektedir. Mutabık olduğunuz takdirde bu ekstrenin imzalı bir örneğini bize iletmenizi; mutabık değilseniz hesap ekstrenizle birlikte bildirmenizi rica ederiz.");
        b.Imzalar(new Imza(TbArayuz.FirmaAdi(app, "Bayi"), "Kaşe / imza"), new Imza(c.Metin("unvan"), "Mutabıkız / değiliz — imza"));
    }

    /// <summary>Tahsilat / ödeme makbuzu.</summary>
    public static void Makbuz(BelgeYazici b, Kayit k, Uygulama app)
    {
        var cariK = app.Bul("cari", k.Tam("cari_id"));
        // The remaining balance is computed when the receipt is printed, not as of the receipt
        // date, so a later reprint can show a different figure.
        var sonBakiye = Tb.CariBakiye(app, k.Tam("cari_id"));
        var ciftler = new List<(string, string)>
        {
            ("Makbuz no", K(k.Metin("belge_no"))), ("Tarih", Tr.TarihBicim(k["tarih"])),
            ("Ödeyen", K(cariK?.Metin("unvan")) + (cariK != null && !cariK.Bos("koy_mahalle") ? " · " + K(cariK.Metin("koy_mahalle") + " / " + cariK.Metin("ilce")) : "")),
            ("Ödeme şekli", app.Goster("cari_hareket", "tip", k["tip"])),
            ("Tutar", "**" + Tr.ParaBicim(k["tutar"], "₺") + "** (" + Tr.Yaziyla(k.Ondalik("tutar")) + ")"),
            ("Kapatılan borçlar", k.Bos("kapatilan") ? "—" : K(k.Metin("kapatilan"))),
            ("Kalan bakiye", Tr.ParaBicim(sonBakiye, "₺"))
        };
        if (!k.Bos("aciklama")) ciftler.Add(("Açıklama", K(k.Metin("aciklama"))));
        b.Kutu("Tahsilat makbuzu", x => x.TanimTablosu(ciftler));
        b.Imzalar(new Imza("Teslim eden", cariK?.Metin("unvan")), new Imza("Teslim alan", k.Bos("tahsil_eden_id") ? null : app.KullaniciAdi(k.Tam("tahsil_eden_id"))));
    }

    // ----- Mal kabul fark tutanağı -----

    /// <summary>Faturadaki miktar ile karekodu okutularak teslim alınan miktar arasındaki farklar için tedarikçiyle fark tutanağı çıkarır.</summary>
    public static BelgeYazici FarkTutanagi(Uygulama app, Kayit alis, IReadOnlyList<(string UrunAd, string LotNo, long Fatura, long Teslim)> eksikler)
    {
        // Creates a writer titled with the purchase number and today's date, and returns it to the
        // caller instead of writing into one.
        var b = BelgeServisi.Yazici(app, "Mal kabul fark tutanağı", alis.Metin("alis_no"), null, DateTime.Today, false);
        b.Kutu("Mal kabul fark tutanağı", x => x.TanimTablosu(new[] { ("Alış", K(alis.Metin("alis_no"))), ("Tedarikçi", K(app.GorunumAdi("cari", alis.Tam("tedarikci_id")))),
            ("Fatura / irsaliye", K((alis.Bos("fatura_no") ? "—" : alis.Metin("fatura_no")) + " / " + (alis.Bos("irsaliye_no") ? "—" : alis.Metin("irsaliye_no")))), ("Fatura tarihi", Tr.TarihBicim(alis["fatura_tarihi"])) }));
        // Eksik is invoiced minus scanned, for example 10 − 8 = 2, and it goes negative when more
        // items were scanned than invoiced. Numbers are formatted with Tb.Inv.
        var satirlar = eksikler.Select(e => (IReadOnlyList<string>)new[] { K(e.UrunAd), K(e.LotNo), e.Fatura.ToString(Tb.Inv), e.Teslim.ToString(Tb.Inv), (e.Fatura - e.Teslim).ToString(Tb.Inv) }).ToList();
        // With no differences, the table still prints a single "no shortage" row.
        if (satirlar.Count == 0) satirlar.Add(new[] { "Eksik yok.", "", "", "", "" });
        b.Tablo(new[] { "Ürün", "Lot", "Faturada", "Teslim alınan (okutulan)", "Eksik" }, satirlar, new[] { 2, 3, 4 });
        b.Not("Yukarıdaki fark, faturalı malın teslim alınması sırasında ambalaj karekodları okutularak tespit edilmiştir.");
        // Both signature slots carry role labels only, with no names.
        b.Imzalar("Teslim eden (tedarikçi / nakliye)", "Teslim alan (depo sorumlusu)");
        return b;
    }
}
