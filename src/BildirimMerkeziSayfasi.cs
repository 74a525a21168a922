/*
 * Renders the notification centre page and handles its two bulk actions. Ciz reads the tab, status
 * filter and month from the page parameters, then builds tabs with queue counts, four status
 * counters, an optional monthly fertilizer summary card for the GUBRE_ICMAL tab, and a filtered
 * table of notification records. While the rows are built, their checkboxes and approval-code
 * boxes are collected into local lists that the two button handlers read later. Export runs
 * DisaAktarHazirla, then DisaAktar.Tablo, then Isaretle, and stops at the first step that returns
 * nothing or fails. Every control change writes new parameters through Yenile and calls b.Yenile.
 */
using System.Globalization;
using System.Windows;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
namespace TarlaBayi;
/// <summary>Bildirim merkezi: BKÜTS, GTS, B-Reçete ve TOBİS bildirimlerini toplu dışa aktarma ve onay kodlarını izleme.</summary>
public static class BildirimMerkeziSayfasi
{
    /// <summary>
    /// Used so counts and the export file timestamp are formatted the same whatever the user's
    /// culture is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// The keys are the accepted values of the "durum" parameter; "acik" and "tumu" are filters,
    /// not record statuses, and are expanded in Ciz.
    /// </summary>
    private static readonly Dictionary<string, string> Durumlar = new()
    {
        ["acik"] = "Açık (bekleyen, aktarılan, hatalı)", ["bekliyor"] = "Bekliyor", ["disa_aktarildi"] = "Dışa aktarıldı",
        ["hata"] = "Hatalı", ["onaylandi"] = "Onaylandı", ["iptal"] = "İptal", ["tumu"] = "Tümü",
    };

    /// <summary>Seçilen bildirimlerden bekleyen, hatalı ya da dışa aktarılmış olanları CSV satırlarına çevirir. Liste,
    /// çağrı yapanın <see cref="Isaretle"/> ile güncellemesi için döndürülür.</summary>
    public static List<IReadOnlyList<object>>? DisaAktarHazirla(Uygulama app, IReadOnlyCollection<long> ids, out List<Kayit> liste)
    {
        // An empty selection returns an empty list without a query; the status condition drops
        // selected records that are already approved or cancelled, and at most 1000 rows are read,
        // oldest first.
        liste = ids.Count == 0 ? [] : app.Listele("bildirim", new Kosul
        {
            ["id"] = ids.ToArray(), ["durum"] = new[] { "bekliyor", "hata", "disa_aktarildi" },
        }, "olusma_zamani ASC", 1000);
        // Null tells the caller nothing is exportable; the out list holds exactly the rows written
        // to the CSV, so only those get marked.
        return liste.Count == 0 ? null : Tb.BildirimCsv(app, liste);
    }

    /// <summary>Dışa aktarılanları tek işlemde işaretler; gönderim zamanı ve gönderen kullanıcı yazılır.</summary>
    public static void Isaretle(Uygulama app, IEnumerable<Kayit> liste)
    {
        // The loop runs inside a single app.Db.Islem call, as the summary describes.
        app.Db.Islem(() =>
        {
            foreach (var kayit in liste)
            {
                // Already exported records are skipped, so a re-export keeps their first send time
                // and sender; the status is taken from the loaded list, not re-read.
                if (kayit.Metin("durum") == "disa_aktarildi") continue;
                app.Kaydet("bildirim", new Kayit
                {
                    ["durum"] = "disa_aktarildi", ["gonderim_zamani"] = Tr.Simdi(), ["gonderen_id"] = app.Kimlik.KullaniciId,
                }, kayit.Id, null, KaydetSecenek.SessizSecenek);
            }
        });
    }

    /// <summary>Girilmiş onay kodlarını <c>bildirim</c> kayıtlarına yazar ve kaydı onaylandı durumuna alır; boş bırakılan kodlar atlanır.</summary>
    public static (int Onaylanan, List<string> Sorunlar) OnayKaydet(Uygulama app, IReadOnlyDictionary<long, string> kodlar)
    {
        int onaylanan = 0;
        var sorunlar = new List<string>();
        foreach (var (id, girilen) in kodlar)
        {
            var kod = Tb.Metin(girilen);
            // Codes that are empty after Tb.Metin, and id 0, are ignored without being reported.
            if (kod.Length == 0 || id == 0) continue;
            // Each code is saved on its own, not inside an Islem call, so a Hata on one record is
            // collected and the loop carries on with the next.
            try
            {
                app.Kaydet("bildirim", new Kayit { ["onay_kodu"] = kod, ["durum"] = "onaylandi" }, id, null, KaydetSecenek.SessizSecenek);
                onaylanan++;
            }
            catch (Hata hata) { sorunlar.Add(hata.Message); }
        }
        // Example: codes {5:"A1", 7:"", 9:"B2"} where saving record 9 throws gives (1, [that
        // error's message]).
        return (onaylanan, sorunlar);
    }

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // Unknown or missing tab and status values fall back to defaults, so every later lookup on
        // Tb.Sistem[sekme] and Durumlar stays valid.
        var sekme = Tb.Metin(b.Al("sistem", "BKUTS"));
        if (!Tb.Sistem.ContainsKey(sekme)) sekme = "BKUTS";
        var durumF = Tb.Metin(b.Al("durum", "acik"));
        if (!Durumlar.ContainsKey(durumF)) durumF = "acik";
        var ay = Tb.Metin(b.Al("ay", null));
        if (!Tb.AyGecerli(ay)) ay = Tb.GecenAy();   // geçersiz ya da boş ay: geçen ay
        // Without this permission the page shows only the table: no checkboxes, code boxes or
        // action buttons.
        var yetki = app.Kimlik.Izin("bildirim", "yaz");

        // Clearing first stops stale values from carrying over. With no durum the filter falls
        // back to "acik"; ay is kept only for GUBRE_ICMAL, defaulting to the month shown now.
        void Yenile(string sistem, string? durum = null, string? yeniAy = null)
        {
            b.Parametreler.Clear();
            b.Parametreler["sistem"] = sistem;
            if (durum != null) b.Parametreler["durum"] = durum;
            if (sistem == "GUBRE_ICMAL") b.Parametreler["ay"] = yeniAy ?? ay;
            b.Yenile();
        }

        // Each tab shows its bekliyor plus hata count, e.g. "GTS (3)"; a zero count shows the name
        // alone. This runs one Say query per system on every render.
        var sekmeler = Ui.Segment(Tb.Sistem.Select(kv =>
        {
            var kuyrukta = app.Say("bildirim", new Kosul { ["sistem"] = kv.Key, ["durum"] = new[] { "bekliyor", "hata" } });
            // Switching tabs passes no status, so the filter resets to "acik".
            var anahtar = kv.Key;
            return (kv.Value + (kuyrukta != 0 ? " (" + kuyrukta + ")" : ""), kv.Key == sekme, (System.Action)(() => Yenile(anahtar)));
        }));
        // Taken once so the overdue counter compares son_gonderim_siniri against a single moment.
        var simdi = Tr.Simdi();
        var ust = Ui.DengeliIzgara(new[]
        {
            Ui.Istatistik("Bekleyen", app.Say("bildirim", new Kosul { ["sistem"] = sekme, ["durum"] = "bekliyor" }).ToString(Inv), "saat", "sari"),
            Ui.Istatistik("Süresi aşılan", app.Say("bildirim", new Kosul { ["sistem"] = sekme, ["durum"] = "bekliyor", ["son_gonderim_siniri <"] = simdi }).ToString(Inv), "uyari", "kirmizi"),
            Ui.Istatistik("Dışa aktarıldı, onay bekliyor", app.Say("bildirim", new Kosul { ["sistem"] = sekme, ["durum"] = "disa_aktarildi" }).ToString(Inv), "gonder", "mavi"),
            Ui.Istatistik("Hatalı", app.Say("bildirim", new Kosul { ["sistem"] = sekme, ["durum"] = "hata" }).ToString(Inv), "kapat", "kirmizi"),
        }, 4, 16, 220);
        var yigin = Ui.Dikey(16, sekmeler, ust);
        if (sekme == "GUBRE_ICMAL")
        {
            var aySecim = TbRaporlar.AySecimi(ay);
            // The page reloads only when a different month is picked, keeping the current status
            // filter.
            aySecim.Degisti += (_, _) => { if (aySecim.SeciliDeger is { } yeni && yeni != ay) Yenile("GUBRE_ICMAL", durumF, yeni); };
            var ayYazi = Ui.Yazi("Ay", false, 13, true, false);
            ayYazi.VerticalAlignment = VerticalAlignment.Center;
            var araclar = Ui.Yatay(6, Ui.Buton("Yazdırılabilir rapor", "hayalet", "yazdir", () => Gezgin.Rapor("gubre-icmal", new { ay })));
            if (yetki) araclar.Children.Add(Ui.Buton("İcmali kuyruğa ekle", "ana", "ekle", () =>
            {
                // If Dene reports failure, the handler returns without a success message or
                // refresh.
                if (!KayitIslemleri.Dene(app, () => Tb.IcmalKuyrugaEkle(app, ay))) return;
                app.Bildir("basari", Tb.AyAdiUzun(ay) + " gübre icmali kuyruğa eklendi; il/ilçe müdürlüğüne teslim edince onay/evrak numarasını girin.");
                KayitIslemleri.Duyur("bildirim");
                b.Yenile();
            }));
            yigin.Children.Add(Ui.Kart(Ui.Dikey(14,
                Ui.Yatay(10, ayYazi, aySecim),
                TbRaporlar.GubreIcmalGovde(app, ay)),
                Tb.AyAdiUzun(ay) + " gübre satış-stok icmali", araclar));
        }
        // "acik" becomes three statuses, "tumu" adds no status condition, and any other key is
        // matched exactly.
        var kosul = new Kosul { ["sistem"] = sekme };
        if (durumF == "acik") kosul["durum"] = new[] { "bekliyor", "disa_aktarildi", "hata" };
        else if (durumF != "tumu") kosul["durum"] = durumF;
        var durumSecim = Ui.Secim(null, Durumlar, durumF);
        durumSecim.Width = 280;
        // A status change keeps the current tab.
        durumSecim.Degisti += (_, _) => { if (durumSecim.SeciliDeger is { } d && d != durumF) Yenile(sekme, d); };

        // Ordered by deadline, then by id, and capped at 300 rows; records beyond that are not
        // shown.
        var kayitlar = app.Listele("bildirim", kosul, "son_gonderim_siniri ASC, id ASC", 300);
        var secimler = new List<System.Windows.Controls.CheckBox>();
        var onayKutulari = new Dictionary<long, MetinAlani>();
        var satirlar = new List<object[]>();
        foreach (var kayit in kayitlar)
        {
            var id = kayit.Id;
            var kaynakTur = kayit.Metin("kaynak_tur");
            // Kaynak: satış/alış/stok hareketinin kendi sayfasına bağlantı; diğerlerinde açıklama metni.
            UIElement kaynak = kaynakTur is "satis" or "alis" or "stok_hareket" && !kayit.Bos("kaynak_id")
                ? Ui.Baglanti(app.GorunumAdi(kaynakTur, kayit.Tam("kaynak_id")), () => Gezgin.Ac(kaynakTur, kayit.Tam("kaynak_id")))
                : Ui.Yazi(kayit.Bos("aciklama") ? "—" : kayit.Metin("aciklama"), false, 12.8, false, true);
            // Only these statuses get a checkbox and a code box, and only when the user has write
            // permission.
            var disa = kayit.Metin("durum") is "bekliyor" or "hata" or "disa_aktarildi";
            UIElement? secimKutu = null;
            if (disa && yetki)
            {
                // Pending and failed rows start checked; already exported rows start unchecked, so
                // they are re-exported only if picked by hand. Tag carries the id that the export
                // handler reads back.
                var secim = new System.Windows.Controls.CheckBox { IsChecked = kayit.Metin("durum") != "disa_aktarildi", Tag = id, ToolTip = "Seç", VerticalAlignment = VerticalAlignment.Center };
                secimler.Add(secim);
                secimKutu = secim;
            }
            var sure = Tb.SureRozet(kayit);
            // Durum hücresi: rozet ve varsa hata nedeni.
            var durum = new System.Windows.Controls.StackPanel();
            durum.Children.Add(Ui.SecimRozeti(app, "bildirim", "durum", kayit["durum"]));
            if (kayit.Metin("durum") == "hata" && !kayit.Bos("hata_mesaji"))
                durum.Children.Add(TbArayuz.Kucuk(Tr.Kisalt(kayit.Metin("hata_mesaji"), 60), "DangerBrush"));
            // Approved rows show their stored code; other exportable rows get an input box keyed
            // by id for OnayKaydet, and the rest leave the cell null.
            UIElement? onay = null;
            if (kayit.Metin("durum") == "onaylandi") onay = Ui.Yazi(kayit.Metin("onay_kodu"), false, 13, false, false);
            else if (yetki && disa)
            {
                var kod = Ui.Metin(null, null, "Onay kodu");
                kod.Width = 120;
                onayKutulari[id] = kod;
                onay = kod;
            }
            // The eleven cells follow the column order of the table below. Unknown islem codes
            // show as stored, and a row with no SureRozet result shows TbArayuz.Yok.
            satirlar.Add([secimKutu!, Ui.Baglanti(kayit.Metin("bildirim_no"), () => Gezgin.Ac("bildirim", id)), Tb.Islem.TryGetValue(kayit.Metin("islem"), out var i) ? i : kayit.Metin("islem"),
                kaynak, kayit.Bos("cari_id") ? "—" : app.GorunumAdi("cari", kayit.Tam("cari_id")), kayit.Tam("karekod_sayisi").ToString(Inv),
                Tr.SayiKisa(kayit["miktar"]), Tr.TarihSaatBicim(kayit["olusma_zamani"]), sure is (var ad, var tur) ? Ui.Rozet(ad, tur) : TbArayuz.Yok(), durum, onay!]);
        }
        // Column order must stay in step with the cells built per row.
        var tablo = Ui.Tablo([
            new TabloSutunu("", width: "34"), new TabloSutunu("No"), new TabloSutunu("İşlem"), new TabloSutunu("Kaynak", width: "1.2*", min: 120),
            new TabloSutunu("Karşı taraf", width: "1.2*", min: 120), new TabloSutunu("Karekod", true), new TabloSutunu("Miktar", true), new TabloSutunu("Oluşma"),
            new TabloSutunu("Kalan süre"), new TabloSutunu("Durum", false, "1.3*", 150, true), new TabloSutunu("Onay kodu"),
        ], satirlar, bos: "Bu süzgece uyan bildirim yok.");
        var govde = Ui.Dikey(12, Ui.Yatay(10, durumSecim), tablo);
        if (yetki && satirlar.Count > 0)
        {
            var aktar = Ui.Buton("Seçilenleri dışa aktar (Excel / CSV)", "ikincil", "indir", () =>
            {
                // The ids come from the checkbox Tags set when the rows were built.
                var secili = secimler.Where(c => c.IsChecked == true).Select(c => (long)c.Tag!).ToList();
                // Records are re-queried by status, so selected rows that are no longer exportable
                // are dropped.
                var disa = DisaAktarHazirla(app, secili, out var liste);
                if (disa == null) { app.Bildir("uyari", "Dışa aktarmak için bekleyen bildirim seçin."); return; }
                // The file name is the lowercased tab key plus "-bildirim-" and a
                // yyyy-MM-dd-HHmmss timestamp. A null result stops the handler before any record
                // is marked as exported.
                if (DisaAktar.Tablo(app, sekme.ToLowerInvariant() + "-bildirim-" + Saat.Simdi.ToString("yyyy-MM-dd-HHmmss", Inv), Tb.Sistem[sekme], Tb.BildirimCsvBasliklari, disa) is null) return;
                if (!KayitIslemleri.Dene(app, () => Isaretle(app, liste))) return;
                KayitIslemleri.Duyur("bildirim");
                b.Yenile();
            });
            var onayla = Ui.Buton("Girilen onay kodlarını kaydet", "ana", "onay", () =>
            {
                // Every code box is passed; empty ones are skipped inside OnayKaydet.
                var (onaylanan, sorunlar) = OnayKaydet(app, onayKutulari.ToDictionary(kv => kv.Key, kv => kv.Value.Deger));
                // Zero approvals show "Onay kodu girilmedi." even when the cause was failed saves,
                // which are listed separately below.
                app.Bildir(onaylanan != 0 ? "basari" : "uyari", onaylanan != 0 ? onaylanan + " bildirim onaylandı." : "Onay kodu girilmedi.");
                if (sorunlar.Count > 0) app.Bildir("hata", string.Join(" · ", sorunlar));
                KayitIslemleri.Duyur("bildirim");
                b.Yenile();
            });
            govde.Children.Add(TbArayuz.Dugmeler(aktar, onayla));
        }
        yigin.Children.Add(Ui.Kart(govde, Tb.Sistem[sekme] + " bildirimleri"));
        yigin.Children.Add(Ui.Ipucu("TarlaBayi bakanlık sistemlerine (BKÜTS, B-Reçete, GTS, TOBİS) doğrudan bağlanmaz: kuyruk Excel/CSV olarak dışa aktarılır, ilgili sistemde işlenir ve alınan onay kodu buraya girilir. Son gönderim süresi Ayarlar › Program ayarları › Bildirim son gönderim süresi ile belirlenir."));
        return yigin;
    }
}
