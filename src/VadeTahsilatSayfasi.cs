/*
 * Builds a receivables page for customers other than suppliers. Hazirla sums each customer's open
 * debts against a chosen day into total, overdue and upcoming amounts, filters them by scope, and
 * groups the rows by village. Ciz reads the page parameters, draws the filter bar, calls Hazirla
 * and renders the totals plus one table per village. The Listele button rewrites the parameters
 * and reloads the page, so Ciz runs again. The checkboxes collected during rendering feed the bulk
 * late-fee accrual button, which uses the same day as the list.
 */
using System.Globalization;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace TarlaBayi;

/// <summary>Vade ve tahsilat denetimi; vadesi geçene köyüyle listeler, çekimli
/// WhatsApp mesajı ve gecikme vade farkı tahakkuku içerir.</summary>
public static class VadeTahsilatSayfasi
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// The keys are the only scope values Ciz accepts; any other value falls back to "gecmis". In
    /// Hazirla, "tumu" and any unknown key apply no amount filter.
    /// </summary>
    public static readonly Dictionary<string, string> Kapsamlar = new()
    {
        ["gecmis"] = "Vadesi geçenler", ["yakin"] = "Vadesi geçen + 30 gün içinde gelen",
        ["hasat15"] = "Hasattan önce hatırlatılacaklar (15 gün içinde vade)", ["tumu"] = "Tüm açık borçlular",
    };

    public static List<(string Grup, List<Satir> Liste)> Hazirla(Uygulama app, string tarih, string kapsam, string koy, int hasat)
    {
        // The conditions are combined: suppliers are always excluded, and village, harvest month
        // and collector are added only when given.
        var kisit = new Kosul { ["tur !="] = "tedarikci" };
        if (koy.Length > 0) kisit["koy_mahalle"] = koy;
        if (hasat != 0) kisit["hasat_ayi"] = hasat;
        // A field collector sees only customers assigned to them; a missing user id becomes 0.
        if (Tb.Rol(app) == "saha_tahsilatci") kisit["tahsilatci_id"] = app.Kimlik.KullaniciId ?? 0;
        var firma = TbArayuz.FirmaAdi(app, "bayimiz");
        var otuz = Tr.TarihEkle(tarih, 30, "day");
        var onBes = Tr.TarihEkle(tarih, 15, "day");
        var cikti = new List<(string Grup, List<Satir> Liste)>();
        // At most 2000 customers are read, ordered by village and then name.
        foreach (var cari in app.Listele("cari", kisit, "koy_mahalle ASC, unvan ASC", 2000))
        {
            var borclar = Tb.AcikBorclar(app, cari.Id);
            if (borclar.Count == 0) continue;
            var acik = borclar.Sum(x => x.Kalan);
            // A debt counts as overdue when Kars(Vade, tarih) is negative. The 30- and 15-day sums
            // need a non-negative result, so no debt is counted twice. Example: 100 overdue and 50
            // due in 20 days gives acik 150, gecmis 100 and yakin 50.
            var gecmis = borclar.Sum(x => Tb.Kars(x.Vade, tarih) < 0 ? x.Kalan : 0m);
            var yakin = borclar.Sum(x => Tb.Kars(x.Vade, tarih) >= 0 && Tb.Kars(x.Vade, otuz) <= 0 ? x.Kalan : 0m);
            var hasatYakin = borclar.Sum(x => Tb.Kars(x.Vade, tarih) >= 0 && Tb.Kars(x.Vade, onBes) <= 0 ? x.Kalan : 0m);
            // Only Hazirla applies these scope checks; a customer with no open debt has already
            // been skipped above.
            if (kapsam == "gecmis" && gecmis <= 0) continue;
            if (kapsam == "yakin" && gecmis + yakin <= 0) continue;
            if (kapsam == "hasat15" && hasatYakin <= 0) continue;
            // This takes the first overdue entry in the order AcikBorclar returns it. Its day gap
            // to tarih becomes the age badge, and the value stays null when nothing is overdue.
            var enEskiKayit = borclar.FirstOrDefault(x => Tb.Kars(x.Vade, tarih) < 0);
            int? enEski = enEskiKayit is null ? null : Tr.GunFarki(enEskiKayit.Vade, tarih);
            // This is the first entry in that same order that is not yet due. It is used in the
            // message and in the due-date cell.
            var sonraki = borclar.FirstOrDefault(x => Tb.Kars(x.Vade, tarih) >= 0)?.Vade;
            var vf = Tb.GecikmeHesapla(app, cari, tarih);
            // This holds the latest collection date, or null when none has been recorded.
            var sonTahsilat = app.Db.DegerMetin(
                "SELECT MAX(`tarih`) FROM `cari_hareket` WHERE `cari_id` = ? AND `tur` = 'tahsilat'", cari.Id);
            // The message mentions the overdue part if there is one, otherwise the nearest due
            // date, otherwise neither.
            var mesaj = $"Sayın {cari.Metin("unvan")}, {firma} hesabınızda {Tr.TarihBicim(tarih)} itibarıyla " +
                $"{Tr.ParaBicim(acik)} açık bakiye bulunmaktadır" +
                (gecmis > 0 ? $"; bunun {Tr.ParaBicim(gecmis)} tutarındaki kısmının vadesi geçmiştir" : sonraki is null ? "" : $"; en yakın vade {Tr.TarihBicim(sonraki)}") +
                ". Hasat sonrası ödemeniz için şimdiden teşekkür ederiz.";
            var grup = cari.Bos("koy_mahalle") ? "Köy belirtilmemiş" : cari.Metin("koy_mahalle");
            // Groups are searched linearly and new villages are appended, so group order follows
            // first appearance in query order.
            var mevcut = cikti.FindIndex(x => x.Grup == grup);
            if (mevcut < 0) { cikti.Add((grup, [])); mevcut = cikti.Count - 1; }
            cikti[mevcut].Liste.Add(new Satir(cari, acik, gecmis, enEski, sonraki, vf, sonTahsilat, mesaj));
        }
        return cikti;
    }

    public sealed record Satir(CY.Veri.Kayit Cari, decimal Acik, decimal Gecmis, int? EnEski,
        string? SonrakiVade, Tb.Gecikme Vf, string? SonTahsilat, string Mesaj);

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // A missing or unparseable date falls back to today.
        var tarih = Alan.TarihCoz(Tb.Metin(b.Al("tarih"))) ?? Tr.Bugun();
        var koy = Tb.Metin(b.Al("koy"));
        // A non-numeric harvest value becomes 0, which means no harvest-month filter.
        var hasat = Cevir.SayisalMi(Tb.Metin(b.Al("hasat"))) ? (int)Cevir.Tam(Tb.Metin(b.Al("hasat"))) : 0;
        var kapsam = Tb.Metin(b.Al("kapsam", "gecmis"));
        if (!Kapsamlar.ContainsKey(kapsam)) kapsam = "gecmis";
        // Only authorised users or the muhasebe role get selection checkboxes and the bulk accrual
        // button.
        var yetkili = Tb.Yetkili(app) || Tb.Rol(app) == "muhasebe";
        var sahaTahsilatci = Tb.Rol(app) == "saha_tahsilatci";
        // ParseExact requires tarih in yyyy-MM-dd form; any other form throws here.
        var tarihGirdi = Ui.Tarih(null, DateTime.ParseExact(tarih, "yyyy-MM-dd", Inv)); tarihGirdi.Width = 150;
        var kapsamSecim = Ui.Secim(null, Kapsamlar, kapsam); kapsamSecim.Width = 330;
        var koyler = app.Db.Kolon("SELECT DISTINCT `koy_mahalle` FROM `cari` WHERE `koy_mahalle` IS NOT NULL AND `koy_mahalle` <> '' ORDER BY `koy_mahalle`").Select(Cevir.Metin).ToList();
        var koySecim = Ui.Secim(null, koyler.Select(k => new SecimOgesi(k, k)), koy.Length > 0 ? koy : null, "Tüm köyler");
        koySecim.Width = 190;
        var hasatSecim = Ui.Secim(null, Tb.Aylar.Select(kv => new SecimOgesi(kv.Key.ToString(Inv), kv.Value)),
            hasat == 0 ? null : hasat.ToString(Inv), "Tüm hasat ayları");
        hasatSecim.Width = 180;
        var listele = Ui.Buton("Listele", "ikincil", "filtre", () =>
        {
            // All parameters are cleared and only the current control values are written back. An
            // empty village or harvest choice therefore drops that filter, and Yenile re-renders
            // with the new values.
            b.Parametreler.Clear();
            b.Parametreler["tarih"] = tarihGirdi.Deger?.ToString("yyyy-MM-dd", Inv) ?? tarih;
            b.Parametreler["kapsam"] = kapsamSecim.SeciliDeger ?? "gecmis";
            if (koySecim.SeciliDeger is { Length: > 0 } yeniKoy) b.Parametreler["koy"] = yeniKoy;
            if (hasatSecim.SeciliDeger is { Length: > 0 } yeniHasat) b.Parametreler["hasat"] = yeniHasat;
            b.Yenile();
        });
        var etiket = Ui.Yazi("Hesap günü", false, 13, true);
        etiket.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        var filtre = new System.Windows.Controls.WrapPanel();
        foreach (var oge in new System.Windows.UIElement[] { etiket, tarihGirdi, kapsamSecim, koySecim, hasatSecim, listele })
        { if (oge is System.Windows.FrameworkElement f) f.Margin = new System.Windows.Thickness(0, 4, 10, 4); filtre.Children.Add(oge); }
        // The list uses the parameters read above, not the unsaved control values.
        var grup = Hazirla(app, tarih, kapsam, koy, hasat);
        var liste = grup.SelectMany(g => g.Liste).ToList();
        var govde = Ui.Dikey(16, Ui.Kart(filtre),
            Ui.DengeliIzgara(new System.Windows.UIElement[]
            {
                Ui.Istatistik("Çiftçi", liste.Count.ToString(Inv), "kullanicilar", "mavi", sahaTahsilatci ? "size atanmış" : null),
                Ui.Istatistik("Açık borç", Tr.ParaBicim(liste.Sum(s => s.Acik)), "para", "turuncu"),
                Ui.Istatistik("Vadesi geçmiş", Tr.ParaBicim(liste.Sum(s => s.Gecmis)), "uyari", "kirmizi"),
                Ui.Istatistik("Hesaplanan gecikme vade farkı", Tr.ParaBicim(liste.Sum(s => s.Vf.Tutar)), "hesap", "mor", "KDV hariç"),
            }, 4, 16, 220));
        // With no groups the page returns early, so neither tables nor the bulk button are built.
        if (grup.Count == 0) { govde.Children.Add(Ui.Kart(Ui.Bos("Bu süzgece uyan açık borç yok.", "takvim"))); return govde; }
        var secimler = new List<System.Windows.Controls.CheckBox>();
        var yaz = app.Kimlik.Izin("cari_hareket", "yaz");
        var koyListesi = Ui.Dikey(12);
        foreach (var (grupAdi, ciftciler) in grup)
        {
            koyListesi.Children.Add(Ui.ZenginYazi((grupAdi, true), $" ({ciftciler.Count} çiftçi)"));
            var satirlar = new List<object?[]>();
            foreach (var satir in ciftciler)
            {
                var cariId = satir.Cari.Id;
                System.Windows.UIElement? secim = null;
                if (yetkili)
                {
                    // The box is checked and enabled only when a positive late fee was computed.
                    // Tag carries the customer id for the bulk action.
                    var kutu = new System.Windows.Controls.CheckBox
                    {
                        IsChecked = satir.Vf.Tutar > 0,
                        IsEnabled = satir.Vf.Tutar > 0,
                        Tag = cariId,
                        ToolTip = "Seç",
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    };
                    secimler.Add(kutu);
                    secim = kutu;
                }
                var ad = new System.Windows.Controls.StackPanel();
                ad.Children.Add(Ui.Baglanti(satir.Cari.Metin("unvan"), () => Gezgin.Ac("cari", cariId)));
                var telefon = Tr.TelefonBicim(satir.Cari.Metin("telefon"));
                ad.Children.Add(TbArayuz.Kucuk((telefon.Length > 0 ? telefon : "—") + " · hasat " + (Tb.Aylar.TryGetValue((int)satir.Cari.Tam("hasat_ayi"), out var hm) ? hm : "—")));
                // The overdue age shows red above 90 days, orange from 31 to 90 and yellow
                // otherwise. With nothing overdue, the cell shows the next due date or a dash.
                System.Windows.UIElement gecikmeHucresi = satir.EnEski is { } gun
                    ? Ui.Rozet(gun + " gün", gun > 90 ? "kirmizi" : gun > 30 ? "turuncu" : "sari", true)
                    : Ui.Yazi(satir.SonrakiVade is null ? "—" : Tr.TarihBicim(satir.SonrakiVade), false, 13);
                var islem = Ui.Yatay(6);
                if (!satir.Cari.Bos("telefon"))
                {
                    var adres = TbArayuz.WhatsApp(satir.Cari.Metin("telefon"), satir.Mesaj);
                    // The WhatsApp link is built once per row from that row's prepared message.
                    islem.Children.Add(Ui.Buton("WhatsApp", "hayalet", "whatsapp", () => Ileti.Baglanti(adres), "Borç bilgilendirmesi (İYS onayı gerektirmez)"));
                }
                // This opens a new collection record prefilled for the customer. The page reloads
                // only when a record is actually returned.
                if (yaz) islem.Children.Add(Ui.Buton("Tahsilat", "ikincil", "para", () => { if (Gezgin.YeniKayit("cari_hareket", new { cari_id = cariId, tur = "tahsilat" }) is not null) b.Yenile(); }));
                satirlar.Add(new object?[]
                {
                    secim, ad,
                    Tr.ParaBicim(satir.Acik),
                    satir.Gecmis > 0 ? Ui.Kalin(Tr.ParaBicim(satir.Gecmis)) : TbArayuz.Yok(),
                    gecikmeHucresi,
                    satir.Vf.Tutar > 0 ? Tr.ParaBicim(satir.Vf.Tutar) : TbArayuz.Yok(),
                    satir.SonTahsilat is null ? "—" : Tr.TarihBicim(satir.SonTahsilat),
                    islem,
                });
            }
            // These eight columns match the eight cells added per row, with the checkbox cell
            // first.
            koyListesi.Children.Add(Ui.Tablo(new[]
            {
                new TabloSutunu("", false, "34"), new TabloSutunu("Çiftçi", false, "2*", 180),
                new TabloSutunu("Açık borç", true), new TabloSutunu("Vadesi geçmiş", true),
                new TabloSutunu("Gecikme / vade"), new TabloSutunu("Gecikme vade farkı", true),
                new TabloSutunu("Son tahsilat"), new TabloSutunu(""),
            }, satirlar, null, null, "Kayıt bulunamadı.", true, null, true));
        }
        if (yetkili) koyListesi.Children.Add(TbArayuz.Dugmeler(Ui.Buton("Seçilenlere gecikme vade farkı dekontu yaz", "ana", "hesap", () =>
        {
            // Boxes that are checked but disabled are ignored. Tag is cast back to the long id
            // stored on it.
            var cariler = secimler.Where(c => c.IsChecked == true && c.IsEnabled).Select(c => (long)c.Tag!).ToList();
            var (uretilen, toplam, hatalar) = Tb.TopluGecikmeTahakkuk(app, cariler, tarih);
            // Success is reported when at least one accrual was produced; otherwise a warning says
            // nothing was due.
            app.Bildir(uretilen != 0 ? "basari" : "uyari", uretilen != 0
                ? $"{uretilen} çiftçiye toplam {Tr.ParaBicim(toplam)} (KDV hariç) gecikme vade farkı dekontu yazıldı."
                : "Tahakkuk edilecek gecikme bulunamadı.");
            // Only the first six error messages are shown, joined on one line.
            if (hatalar.Count > 0) app.Bildir("hata", string.Join(" · ", hatalar.Take(6)));
            // Other views of cari_hareket are notified before this page reloads with the new
            // accruals.
            KayitIslemleri.Duyur("cari_hareket");
            b.Yenile();
        })));
        govde.Children.Add(Ui.Kart(koyListesi, "Köy köy tahsilat listesi"));
        govde.Children.Add(Ui.Ipucu("Gecikme vade farkı = kalan borç × aylık gecikme oranı × gecikme günü / 30 (vade farkı dekontlarına yeniden işletilmez). Dekont KDV'li yazılır; aynı çiftçi için bir önceki tahakkuk gününe kadar olan dönem tekrar tahakkuk edilmez."));
        return govde;
    }
}
