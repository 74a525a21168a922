/*
 * Builds the report pages of a WPF screen. There is a receivables aging page, a monthly fertilizer
 * sales-and-stock summary with two buyer lists and a printable version, an expiring-lot page and a
 * product profitability page. Each page method reads records through `app.Listele`, `app.Bul` or
 * raw SQL via `app.Db`, adds up totals in local dictionaries and returns summary tiles stacked
 * above a table whose row click opens the record. Filter controls write into `b.Parametreler` and
 * call `b.Yenile`, so the page is rebuilt from scratch with the new values. The fertilizer screen
 * and its PDF each call `Tb.GubreIcmal` and `IcmalAlicilari` themselves, so printing queries the
 * month again.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace TarlaBayi;

/// <summary>Finansal ve stok raporları.</summary>
public static class TbRaporlar
{
    /// <summary>
    /// Invariant culture keeps the `yyyy-MM` month keys and the default year strings independent of
    /// the machine's regional settings.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Bucket keys and their column headings. The order of this array sets the order of the per-row
    /// cells, the headers and the totals row, so a new bucket also needs a matching branch in the
    /// classification inside `Yaslandirma`.
    /// </summary>
    private static readonly (string k, string ad)[] Kovalar =
    {
        ("gelmemis", "Vadesi gelmemiş"), ("g30", "0–30 gün"), ("g60", "31–60 gün"),
        ("g90", "61–90 gün"), ("g90p", "90+ gün"),
    };

    /// <summary>
    /// Amounts of zero or below show the placeholder from `TbArayuz.Yok` instead of a formatted 0,
    /// so empty buckets stay visually blank.
    /// </summary>
    private static UIElement Hucre(decimal v) => v > 0 ? Ui.Yazi(Tr.ParaBicim(v), false, 12.8) : TbArayuz.Yok();

    /// <summary>
    /// Builds the aging page: one row per non-supplier account with open debt, splitting each
    /// remaining amount into buckets by how many days past due it is.
    /// </summary>
    public static object Yaslandirma(Uygulama app, SayfaBaglami b)
    {
        var bugun = Tr.Bugun();
        // Grand totals per bucket across all accounts, feeding both the totals row and the summary
        // tiles.
        var top = Kovalar.ToDictionary(k => k.k, _ => 0m);
        decimal toplam = 0, gecikme = 0;
        // Supplier accounts are excluded. For the field-collector role the list is narrowed to
        // that user's own accounts, with 0 used when the user id is null.
        var kosul = new Kosul { ["tur !="] = "tedarikci" };
        if (Tb.Rol(app) == "saha_tahsilatci")
        {
            kosul["tahsilatci_id"] = app.Kimlik.KullaniciId ?? 0;
        }

        var satirlar = new List<(decimal kalan, long id, object[] hucre)>();
        // At most 2000 accounts are read, ordered by title. The rows are re-sorted by balance
        // later.
        foreach (var cari in app.Listele("cari", kosul, "unvan ASC", 2000))
        {
            var borclar = Tb.AcikBorclar(app, cari.Id);
            // Accounts without open debt produce no row and add nothing to any total, including
            // the late-charge total.
            if (borclar.Count == 0) continue;
            var kova = Kovalar.ToDictionary(k => k.k, _ => 0m);
            foreach (var r in borclar)
            {
                // A positive value means the due date has passed, which is why zero or below
                // counts as not yet due. Example: due 45 days ago gives 45, which is over 30 and
                // at most 60, so it lands in g60. Exactly 30 stays in g30 and 31 moves to g60.
                int gun = Tr.GunFarki(r.Vade, bugun);
                var kovaAdi = gun <= 0 ? "gelmemis" : gun <= 30 ? "g30" : gun <= 60 ? "g60" : gun <= 90 ? "g90" : "g90p";
                kova[kovaAdi] += r.Kalan;
            }

            // The late charge is computed separately for the account and shown in its own column.
            // It is not added to the open balance `ck`.
            var gk = Tb.GecikmeHesapla(app, cari, bugun).Tutar;
            // The sum of the buckets equals the sum of all remaining amounts for this account.
            var ck = kova.Values.Sum();
            foreach (var (k, v) in kova)
            {
                top[k] += v;
            }

            gecikme += gk;
            toplam += ck;
            // Joins village and "/ district". `Trim` on the next lines removes the stray space
            // when either part is empty.
            var koy = (cari.Bos("koy_mahalle") ? "" : cari.Metin("koy_mahalle")) + " " +
                      (cari.Bos("ilce") ? "" : "/ " + cari.Metin("ilce"));
            // The harvest month is looked up in `Tb.Aylar` by its integer value. A missing entry
            // shows a dash.
            var hucre = new List<object>
            {
                cari.Metin("unvan"), koy.Trim(),
                Tb.Aylar.TryGetValue((int)cari.Tam("hasat_ayi"), out var hasatAyi) ? hasatAyi : "—",
            };
            hucre.AddRange(Kovalar.Select(k => (object)Hucre(kova[k.k])));
            hucre.Add(Tr.ParaBicim(gk));
            hucre.Add(Ui.Kalin(Tr.ParaBicim(ck)));
            // The balance is kept for sorting and the id for row-click navigation next to the
            // prepared cells.
            satirlar.Add((ck, cari.Id, hucre.ToArray()));
        }

        // Sorting must happen before the table is built, because the click handler indexes
        // `satirlar` by displayed row position.
        satirlar = satirlar.OrderByDescending(s => s.kalan).ToList();
        var sutun = new List<TabloSutunu>
        {
            new("Çiftçi", false, "1.6*", 150),
            new("Köy / ilçe", false, "1.2*", 110),
            new("Hasat ayı"),
        };
        sutun.AddRange(Kovalar.Select(k => new TabloSutunu(k.ad, true)));
        sutun.Add(new("Gecikme vade farkı", true));
        sutun.Add(new("Açık borç", true));
        // The two nulls leave the location and harvest-month cells empty, so the totals row lines
        // up with the same column count as `sutun`.
        var toplamSatir = new List<object?> { Ui.Kalin("Toplam"), null, null };
        toplamSatir.AddRange(Kovalar.Select(k => (object?)Ui.Kalin(Tr.ParaBicim(top[k.k]))));
        toplamSatir.Add(Ui.Kalin(Tr.ParaBicim(gecikme)));
        toplamSatir.Add(Ui.Kalin(Tr.ParaBicim(toplam)));
        var tablo = Ui.Tablo(sutun,
            satirlar.Select(s => s.hucre),
            toplamSatir, i => Gezgin.Ac("cari", satirlar[i].id), "Açık alacak yok.");
        // "Past due" is the total minus the not-yet-due bucket. Example: a total of 10,000 with
        // 2,500 not yet due shows 7,500.
        var ozet = Ui.DengeliIzgara(new UIElement[]
        {
            Ui.Istatistik("Açık alacak", Tr.ParaBicim(toplam), "para", "mavi"),
            Ui.Istatistik("Vadesi geçmiş", Tr.ParaBicim(toplam - top["gelmemis"]), "uyari", "kirmizi"),
            Ui.Istatistik("90+ gün", Tr.ParaBicim(top["g90p"]), "saat", "turuncu"),
            Ui.Istatistik("Hesaplanan gecikme vade farkı", Tr.ParaBicim(gecikme), "hesap", "mor",
                "KDV hariç, tahakkuk edilmemiş"),
        }, 4);
        // The card title carries today's date, because the bucket boundaries are measured from it.
        return Ui.Dikey(16, ozet, Ui.Kart(tablo, "Çiftçi bazında yaşlandırma (" + Tr.TarihBicim(bugun) + ")"));
    }

    /// <summary>
    /// Builds the on-screen summary for one `yyyy-MM` month: a per-product movement table with
    /// running column totals, followed by the two buyer tables.
    /// </summary>
    public static UIElement GubreIcmalGovde(Uygulama app, string ay)
    {
        var ic = Tb.GubreIcmal(app, ay);
        decimal tDevir = 0, tGiris = 0, tSatis = 0, tFire = 0, tKalan = 0, tKg = 0;
        var satirlar = new List<object[]>();
        foreach (var s in ic.Satirlar)
        {
            tDevir += s.Devir;
            tGiris += s.Giris;
            tSatis += s.Satis;
            tFire += s.Fire;
            tKalan += s.Kalan;
            tKg += s.Kg;
            // The type label comes from `Tb.GubreTipi` keyed by the product's `gubre_tipi`.
            // Unknown codes show a dash.
            var ad = Tb.GubreTipi.TryGetValue(s.Urun.Metin("gubre_tipi"), out var t) ? t : "—";
            var ustSatir = Ui.Yatay(6, Ui.Yazi(ad, false, 13.0));
            // A non-empty `nitratli_kontrollu` value adds an orange badge next to the type.
            if (!s.Urun.Bos("nitratli_kontrollu"))
            {
                ustSatir.Children.Add(Ui.Rozet("Nitratlı", "turuncu"));
            }

            // The ten cells must stay in the same order as the ten `sutunlar` headers. A null
            // `Uyum` shows the placeholder instead of a green or red badge.
            satirlar.Add(new object[]
            {
                s.Urun.Metin("ad"), ustSatir,
                Tr.SayiKisa(s.Devir), Tr.SayiKisa(s.Giris), Tr.SayiKisa(s.Satis), Tr.SayiKisa(s.Fire),
                Tr.SayiKisa(s.Sayim), Ui.Kalin(Tr.SayiKisa(s.Kalan)), Tr.SayiBicim(s.Kg, 0),
                s.Uyum.HasValue ? (object)Ui.Rozet(s.Uyum.Value ? "Uyumlu" : "Uyumsuz",
                       s.Uyum.Value ? "yesil" : "kirmizi") : TbArayuz.Yok(),
            });
        }

        var sutunlar = new List<TabloSutunu>
        {
            new("Gübre", false, "2*", 170), new("Tip", false, "1.2*", 120),
            new("Devir", true), new("Giriş", true), new("Satış", true), new("Fire", true), new("Sayım ±", true),
            new("Kalan", true), new("Kalan kg", true),
            new("Stok uyumu"),
        };
        // In the totals row, the type, count-difference and stock-match cells are left null, and
        // the count difference is not summed. Rows have no click action.
        var tablo = Ui.Tablo(sutunlar, satirlar,
            new object?[]
            {
                Ui.Kalin("Toplam"), null, Tr.SayiKisa(tDevir), Tr.SayiKisa(tGiris), Tr.SayiKisa(tSatis),
                Tr.SayiKisa(tFire), null, Ui.Kalin(Tr.SayiKisa(tKalan)), Tr.SayiBicim(tKg, 0), null,
            }, null, "Bu ayda gübre hareketi yok.");
        // Both buyer lists cover the same date range as the summary `ic`.
        var (cksAlicilar, nitratAlicilar) = IcmalAlicilari(app, ic);
        // Each string array is recast to an object sequence, the row shape `Ui.Tablo` takes.
        var cks = Ui.Tablo(new[]
        {
            new TabloSutunu("Tarih"), new TabloSutunu("Fiş"), new("Alıcı"), new("Gübre"), new TabloSutunu("Miktar", true),
        }, cksAlicilar.Select(r => (IEnumerable<object>)r.Cast<object>().ToArray()), null, null, "Yok.", true, null, false);
        var nit = Ui.Tablo(new[]
        {
            new TabloSutunu("Tarih"), new("Alıcı", false, "1.4*", 120), new("TCKN / VKN"), new("Telefon"),
            new("Kullanım alanı (parsel)", false, "1.6*", 140), new("Gübre", false, "1.6*", 140),
            new TabloSutunu("Miktar", true),
        }, nitratAlicilar.Select(r => (IEnumerable<object>)r.Cast<object>().ToArray()), null, null, "Yok.");
        return Ui.Dikey(14, tablo, Ui.UstBaslik("ÇKS kaydı olmayan alıcılara satış"), cks,
            Ui.UstBaslik("Nitrat azotlu gübre alıcı listesi"), nit);
    }

    /// <summary>
    /// Runs one query over fertilizer lines on non-cancelled documents of type `satis` whose date
    /// falls between `ic.Bas` and `ic.Bit`, both inclusive, ordered by date and then sale id. A
    /// single line can appear in both returned lists.
    /// </summary>
    private static (List<string[]> cks, List<string[]> nitrat) IcmalAlicilari(Uygulama app, Tb.GubreIcmali ic)
    {
        var cks = new List<string[]>();
        var nitrat = new List<string[]>();
        const string sql = @"
            SELECT s.`id`, s.`satis_no`, s.`tarih`, s.`cari_id`, s.`parsel_id`, k.`urun_id`, k.`miktar`
            FROM `satis_kalem` k JOIN `satis` s ON s.`id` = k.`satis_id`
            JOIN `urun` u ON u.`id` = k.`urun_id`
            WHERE u.`tur` = 'gubre' AND s.`tur` = 'satis' AND COALESCE(s.`iptal`, 0) = 0
              AND s.`tarih` >= ? AND s.`tarih` <= ?
            ORDER BY s.`tarih`, s.`id`";
        foreach (var r in app.Db.Satirlar(sql, ic.Bas, ic.Bit))
        {
            // Account and product are looked up once per result row. Either may come back null.
            var cari = app.Bul("cari", r.Tam("cari_id"));
            var urun = app.Bul("urun", r.Tam("urun_id"));
            // A row goes to the first list only when the account exists and its `cks_kayitli`
            // field is empty. Lines whose account is not found are left out of this list.
            if (cari is not null && cari.Bos("cks_kayitli"))
            {
                cks.Add(new[]
                {
                    Tr.TarihBicim(r["tarih"]), r.Metin("satis_no"), cari.Metin("unvan"),
                    urun?.Metin("ad") ?? string.Empty, Tr.SayiKisa(r["miktar"], 4),
                });
            }

            // A row goes to the nitrate list whenever the product is flagged, even if the account
            // is missing. In that case the name, id and phone fall back to empty strings.
            if (urun is not null && !urun.Bos("nitratli_kontrollu"))
            {
                nitrat.Add(new[]
                {
                    Tr.TarihBicim(r["tarih"]), cari?.Metin("unvan") ?? string.Empty, cari?.Metin("tckn_vkn") ?? string.Empty,
                    Tr.TelefonBicim(cari?.Metin("telefon")), r.Bos("parsel_id") ? "—" : app.GorunumAdi("parsel", r.Tam("parsel_id")),
                    urun.Metin("ad"), Tr.SayiKisa(r["miktar"], 4),
                });
            }
        }

        return (cks, nitrat);
    }

    /// <summary>
    /// Builds a month picker with the current month and the 23 before it, newest first, as
    /// `yyyy-MM` keys labelled by `Tb.AyAdiUzun`.
    /// </summary>
    public static SecimAlani AySecimi(string secili)
    {
        var simdi = Saat.Bugun;
        // Moves back to the first of the month: on the 17th, `AddDays(-16)` gives the 1st. Each
        // `AddMonths(-i)` then steps whole months from there.
        var ilk = simdi.AddDays(1 - Saat.Bugun.Day);
        var aylar = Enumerable.Range(0, 24)
            .Select(i => ilk.AddMonths(-i).ToString("yyyy-MM", Inv)).ToList();
        // A selected month outside the 24-month window is appended at the end so the picker can
        // still show it as selected.
        if (!aylar.Contains(secili))
        {
            aylar.Add(secili);
        }

        var girdi = Ui.Secim(null, aylar.Select(a => new SecimOgesi(a, Tb.AyAdiUzun(a))), secili);
        girdi.Width = 200;
        return girdi;
    }

    /// <summary>
    /// Builds the fertilizer summary page. A missing or invalid `ay` parameter falls back to
    /// `Tb.GecenAy`.
    /// </summary>
    public static object GubreIcmal(Uygulama app, SayfaBaglami b)
    {
        var ay = Tb.Metin(b.Al("ay"));
        if (!Tb.AyGecerli(ay))
        {
            ay = Tb.GecenAy();
        }

        var secim = AySecimi(ay);
        // The page only reloads when the picked month differs from the one currently shown. It
        // stores the new month in the parameters before calling `Yenile`, so the rebuild reads it.
        secim.Degisti += (_, _) =>
        {
            if (secim.SeciliDeger is { } d && d != ay)
            {
                b.Parametreler["ay"] = d;
                b.Yenile();
            }
        };
        var ayYazi = Ui.Yazi("Ay", false, 13, true);
        ayYazi.VerticalAlignment = VerticalAlignment.Center;
        // The print button builds the document only when clicked, using the month this page was
        // built with.
        var satir = Ui.Yatay(10,
            ayYazi,
            secim,
            Ui.Buton("Yazdır (PDF)", "hayalet", "yazdir",
                () => DisaAktar.Pdf(app, IcmalBelgesi(app, ay), "Gübre icmali " + ay)));
        return Ui.Dikey(16,
            Ui.Kart(satir),
            Ui.Kart(GubreIcmalGovde(app, ay), Tb.AyAdiUzun(ay) + " gübre satış-stok icmali (ambalaj adedi)"),
            Ui.Ipucu("İl/ilçe müdürlüğüne verilecek icmal için veri hazırlığıdır; teslim süresi ve biçimi il "
            + "uygulamasına göre teyit edilmelidir. Kuyruğa eklemek için Bakanlık bildirim merkezi › Gübre icmali."));
    }

    /// <summary>
    /// Builds the printable form of the same summary. Product names and every buyer-list cell go
    /// through `BelgeBicim.Kacis`. The nitrate flag is shown as text appended to the type, and the
    /// stock-match column is not included.
    /// </summary>
    public static BelgeYazici IcmalBelgesi(Uygulama app, string ay)
    {
        var ic = Tb.GubreIcmal(app, ay);
        var y = BelgeServisi.Yazici(app, "Gübre satış-stok icmali", Tb.AyAdiUzun(ay) + " · ambalaj adedi", null, DateTime.Today);
        // The remaining amount is wrapped in `**`, in the spot where the screen uses a bold cell.
        // `{ 2, 3, 4, 5, 6, 7, 8 }` are the zero-based indexes of the numeric columns, from Devir
        // through Kalan kg. Column totals are recomputed with `Sum` over `ic.Satirlar`.
        y.Tablo(new[] { "Gübre", "Tip", "Devir", "Giriş", "Satış", "Fire", "Sayım ±", "Kalan", "Kalan kg" },
            ic.Satirlar.Select(s =>
                (IReadOnlyList<string>)new[]
                {
                    BelgeBicim.Kacis(s.Urun.Metin("ad")),
                    (Tb.GubreTipi.TryGetValue(s.Urun.Metin("gubre_tipi"), out var t) ? t : "—")
                        + (s.Urun.Bos("nitratli_kontrollu") ? "" : " (nitratlı)"),
                    Tr.SayiKisa(s.Devir), Tr.SayiKisa(s.Giris), Tr.SayiKisa(s.Satis), Tr.SayiKisa(s.Fire),
                    Tr.SayiKisa(s.Sayim), "**" + Tr.SayiKisa(s.Kalan) + "**", Tr.SayiBicim(s.Kg, 0),
                }).ToList(), new[] { 2, 3, 4, 5, 6, 7, 8 },
            new[] { "Toplam", string.Empty, Tr.SayiKisa(ic.Satirlar.Sum(s => s.Devir)),
                Tr.SayiKisa(ic.Satirlar.Sum(s => s.Giris)), Tr.SayiKisa(ic.Satirlar.Sum(s => s.Satis)),
                Tr.SayiKisa(ic.Satirlar.Sum(s => s.Fire)), string.Empty, Tr.SayiKisa(ic.Satirlar.Sum(s => s.Kalan)),
                Tr.SayiBicim(ic.Satirlar.Sum(s => s.Kg), 0) });
        // Reuses the same buyer query as the screen, so printed and displayed lists follow the
        // same inclusion rules.
        var (cks, nitrat) = IcmalAlicilari(app, ic);
        y.Bolum("ÇKS kaydı olmayan alıcılara satış");
        // An empty list prints the text "Yok." instead of an empty table.
        if (cks.Count == 0)
        {
            y.Paragraf("Yok.");
        }
        else
        {
            // Index 4 marks the quantity column as numeric.
            y.Tablo(new[] { "Tarih", "Fiş", "Alıcı", "Gübre", "Miktar" },
                cks.Select(r => (IReadOnlyList<string>)r.Select(BelgeBicim.Kacis).ToArray()).ToList(), new[] { 4 });
        }

        y.Bolum("Nitrat azotlu gübre alıcı listesi");
        if (nitrat.Count == 0)
        {
            y.Paragraf("Yok.");
        }
        else
        {
            y.Tablo(new[] { "Tarih", "Alıcı", "TCKN / VKN", "Telefon", "Kullanım alanı (parsel)", "Gübre", "Miktar" },
                nitrat.Select(r => (IReadOnlyList<string>)r.Select(BelgeBicim.Kacis).ToArray()).ToList(), new[] { 6 });
        }

        y.Not("İl/ilçe müdürlüğüne verilecek icmal için veri hazırlığıdır; teslim süresi ve biçimi il "
            + "uygulamasına göre teyit edilmelidir.");
        return y;
    }

    /// <summary>
    /// Lists lots that still have stock and an expiry date no later than 180 days from today,
    /// including lots already expired, in expiry order.
    /// </summary>
    public static object Skt(Uygulama app, SayfaBaglami b)
    {
        var bugun = Tr.Bugun();
        var toplamlar = new Dictionary<string, decimal>
        {
            ["gecti"] = 0, ["g30"] = 0, ["g90"] = 0, ["g180"] = 0,
        };
        var lotlar = app.Db.Satirlar("SELECT * FROM `lot` WHERE `kalan_miktar` > 0 AND `skt` IS NOT NULL "
                                     + "AND `skt` <= ? ORDER BY `skt` ASC", Tr.TarihEkle(bugun, 180));
        // For the `satis` role, the cost-value column shows a dash.
        bool maliyetGizle = Tb.Rol(app) == "satis";
        var satirlar = new List<object[]>();
        foreach (var l in lotlar)
        {
            // Days from today until expiry; negative means expired. Example: 45 days left gives
            // over 30 and at most 90, so it goes to bucket g90 with a yellow badge and the "sell
            // first" advice. A lot expiring today (0) counts as g30, not expired.
            int gun = Tr.GunFarki(bugun, l["skt"]);
            var kova = gun < 0 ? "gecti" : gun <= 30 ? "g30" : gun <= 90 ? "g90" : "g180";
            // Stock value is the remaining quantity times the lot's unit purchase cost. For
            // example, 12 packs at 150 give 1,800.
            decimal deger = l.Ondalik("kalan_miktar") * l.Ondalik("alis_birim_maliyet");
            toplamlar[kova] += deger;
            var oneri = gun < 0 ? "Satışa kapalı — fire/deaktivasyon ya da tedarikçiye iade"
                : gun <= 90 ? "Öncelikli sat / tedarikçiyle iade görüş" : "İzle, kampanyalı satış planla";
            // The depot name comes from `Tb.Depo`, falling back to the raw stored code.
            satirlar.Add(new object[]
            {
                app.GorunumAdi("urun", l.Tam("urun_id")), l.Metin("lot_no"),
                Tb.Depo.TryGetValue(l.Metin("depo"), out var depo) ? depo : l.Metin("depo"),
                Ui.Rozet(Tr.TarihBicim(l["skt"]), gun < 0 ? "kirmizi" : gun <= 30 ? "turuncu" : gun <= 90 ? "sari" : "gri"),
                gun < 0 ? Math.Abs(gun) + " gün geçti" : gun + " gün",
                Tr.SayiKisa(l["kalan_miktar"], 4), maliyetGizle ? "—" : Tr.ParaBicim(deger), oneri,
            });
        }

        var ozet = Ui.DengeliIzgara(new UIElement[]
        {
            Ui.Istatistik("SKT geçmiş stok", Tr.ParaBicim(toplamlar["gecti"]), "uyari", "kirmizi", "maliyet değeri"),
            Ui.Istatistik("30 gün içinde", Tr.ParaBicim(toplamlar["g30"]), "saat", "turuncu"),
            Ui.Istatistik("31–90 gün", Tr.ParaBicim(toplamlar["g90"]), "saat", "sari"),
            Ui.Istatistik("91–180 gün", Tr.ParaBicim(toplamlar["g180"]), "takvim", "gri"),
        }, 4);
        // The click handler indexes `lotlar` by row position. This matches because every lot adds
        // exactly one row, in query order.
        var tablo = Ui.Tablo(new[]
        {
            new TabloSutunu("Ürün", false, "1.6*", 150), new TabloSutunu("Lot"), new("Depo"), new("SKT"),
            new("Kalan süre"), new TabloSutunu("Kalan (ambalaj)", true), new TabloSutunu("Maliyet değeri", true),
            new TabloSutunu("Öneri", false, "2*", 180, true),
        }, satirlar, null, i => Gezgin.Ac("lot", lotlar[i].Id), "180 gün içinde SKT'si dolacak stok yok.");
        return Ui.Dikey(16, ozet, Ui.Kart(tablo, "SKT'si geçmiş ve yaklaşan lotlar"));
    }

    /// <summary>
    /// Builds the per-product gross-profit page for a date range. Users without authorisation only
    /// get a warning message.
    /// </summary>
    public static object Karlilik(Uygulama app, SayfaBaglami b)
    {
        if (!Tb.Yetkili(app))
        {
            return Ui.Uyari("Alış maliyeti ve kâr bilgisi yalnızca yöneticiye açıktır.");
        }

        // The default range is the current calendar year. Both values are later parsed with
        // `ParseExact` as `yyyy-MM-dd`, so `Alan.TarihCoz` results must be in that form.
        var bas = Alan.TarihCoz(Tb.Metin(b.Al("bas"))) ?? Saat.Simdi.Year.ToString(Inv) + "-01-01";
        var bit = Alan.TarihCoz(Tb.Metin(b.Al("bit"))) ?? Saat.Simdi.Year.ToString(Inv) + "-12-31";
        // Groups by product. Lines on `iade` documents are subtracted from revenue, quantity and
        // cost, and every other non-cancelled type adds. Cost uses the linked lot's unit cost, so
        // lines without a lot count as zero cost.
        const string sql = @"
            SELECT k.`urun_id`,
                   SUM(CASE WHEN s.`tur` = 'iade' THEN -k.`tutar` ELSE k.`tutar` END) AS `ciro`,
                   SUM(CASE WHEN s.`tur` = 'iade' THEN -k.`miktar` ELSE k.`miktar` END) AS `miktar`,
                   SUM(CASE WHEN s.`tur` = 'iade' THEN -1 ELSE 1 END * k.`miktar`
                       * COALESCE(l.`alis_birim_maliyet`, 0)) AS `maliyet`
            FROM `satis_kalem` k JOIN `satis` s ON s.`id` = k.`satis_id`
            LEFT JOIN `lot` l ON l.`id` = k.`lot_id`
            WHERE COALESCE(s.`iptal`, 0) = 0 AND s.`tarih` >= ? AND s.`tarih` <= ?
            GROUP BY k.`urun_id`";
        var kategori = new Dictionary<string, (decimal ciro, decimal kar)>();
        var satirlar = new List<(decimal kar, long id, object[] hucre)>();
        foreach (var r in app.Db.Satirlar(sql, bas, bit))
        {
            var urun = app.Bul("urun", r.Tam("urun_id"));
            // Products with no type, or that were not found, are grouped under "diger".
            var tur = urun?.Metin("tur") is { Length: > 0 } t ? t : "diger";
            decimal ciro = r.Ondalik("ciro");
            // Gross profit is revenue minus lot cost. Example: 1,000 revenue and 750 cost give 250
            // profit, shown as %25.0.
            decimal kar = ciro - r.Ondalik("maliyet");
            // `GetValueOrDefault` yields (0, 0) the first time a category is seen, so it starts a
            // new running total.
            var ac = kategori.GetValueOrDefault(tur);
            kategori[tur] = (ac.ciro + ciro, ac.kar + kar);
            satirlar.Add((kar, r.Tam("urun_id"), new object[]
            {
                urun?.Metin("ad") ?? "—",
                Tb.UrunTur.TryGetValue(tur, out var turAdi) ? turAdi : tur,
                Tr.SayiKisa(r["miktar"], 4), Tr.ParaBicim(ciro), Tr.ParaBicim(r["maliyet"]), Ui.Kalin(Tr.ParaBicim(kar)),
                ciro > 0 ? "%" + Tr.SayiKisa(kar / ciro * 100, 1) : "—",
            }));
        }

        // Sorted by profit, highest first, before the table is built, since the click handler uses
        // row position.
        satirlar = satirlar.OrderByDescending(s => s.kar).ToList();
        // Finance income adds the `vade_farki_toplam` of non-cancelled sales to the `vade_farki`
        // account movements in the same range. It is shown separately and not folded into product
        // profit.
        var vadeFarki = app.Db.DegerOndalik("SELECT COALESCE(SUM(`vade_farki_toplam`), 0) FROM `satis` WHERE `tur` = 'satis' "
                                            + "AND COALESCE(`iptal`, 0) = 0 AND `tarih` >= ? AND `tarih` <= ?", bas, bit)
                        + app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`), 0) FROM `cari_hareket` WHERE `tur` = 'vade_farki' AND `tarih` >= ? AND `tarih` <= ?", bas, bit);
        // One tile per product category, each with revenue and margin. The margin is omitted when
        // revenue is zero to avoid dividing by zero.
        var ozet = kategori.Select(kv => (UIElement)Ui.Istatistik(Tb.UrunTur.TryGetValue(kv.Key, out var tAd) ? tAd : kv.Key,
            Tr.ParaBicim(kv.Value.kar), "grafik", "yesil",
            "ciro " + Tr.ParaBicim(kv.Value.ciro) + (kv.Value.ciro > 0 ? " · %" + Tr.SayiKisa(kv.Value.kar / kv.Value.ciro * 100, 1) : string.Empty))).ToList();
        ozet.Add(Ui.Istatistik("Finansman geliri (vade farkı)", Tr.ParaBicim(vadeFarki), "yuzde", "mor", "KDV hariç"));
        var basGirdi = Ui.Tarih(null, DateTime.ParseExact(bas, "yyyy-MM-dd", Inv));
        basGirdi.Width = 150;
        var bitGirdi = Ui.Tarih(null, DateTime.ParseExact(bit, "yyyy-MM-dd", Inv));
        bitGirdi.Width = 150;
        var donemYazi = Ui.Yazi("Dönem", false, 13, true);
        donemYazi.VerticalAlignment = VerticalAlignment.Center;
        var tireYazi = Ui.Yazi("–", true, 13);
        tireYazi.VerticalAlignment = VerticalAlignment.Center;
        var filtre = Ui.Yatay(10,
            donemYazi,
            basGirdi, tireYazi, bitGirdi,
            Ui.Buton("Göster", "ikincil", "filtre", () =>
            {
                // An empty date box keeps the range currently shown, so clearing one picker does
                // not drop that end of the filter.
                b.Parametreler["bas"] = basGirdi.Deger?.ToString("yyyy-MM-dd", Inv) ?? bas;
                b.Parametreler["bit"] = bitGirdi.Deger?.ToString("yyyy-MM-dd", Inv) ?? bit;
                b.Yenile();
            }));
        var tablo = Ui.Tablo(new[]
        {
            new TabloSutunu("Ürün", false, "2*", 170), new TabloSutunu("Tür", false, "1.3*", 120),
            new TabloSutunu("Net miktar", true), new TabloSutunu("Satış (KDV ve vade farkı hariç)", true),
            new TabloSutunu("Lot maliyeti", true), new TabloSutunu("Brüt kâr", true), new TabloSutunu("Kâr oranı", true),
        }, satirlar.Select(s => s.hucre), null, i => Gezgin.Ac("urun", satirlar[i].id), "Dönemde satış yok.");
        // The grid gets at most four columns. `ozet` always holds at least the finance tile, so
        // the count is never zero.
        return Ui.Dikey(16, Ui.Kart(filtre),
            Ui.Izgara(ozet, Math.Min(4, ozet.Count)),
            Ui.Kart(tablo, "Ürün bazında brüt kâr (" + Tr.TarihBicim(bas) + " – " + Tr.TarihBicim(bit) + ")"));
    }
}
