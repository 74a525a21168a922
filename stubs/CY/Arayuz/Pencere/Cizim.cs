// Stand-in for the maker's CY framework (not the real CY): drawing of the window's views (page or report result, dashboard, record list, record view, notifications), shared by the window and --ekran.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz.Pencere;

internal static class Cizim
{
    /// <summary>
    /// Runs a page, report, panel or detail callback and turns its result into an element: a SayfaIcerigi gives its
    /// content and subtitle, a UIElement itself, null nothing, anything else its text; an exception is shown in red.
    /// </summary>
    public static (UIElement? Icerik, string? AltBaslik) Sonuc(Func<object?> ciz)
    {
        try
        {
            return ciz() switch
            {
                null => (null, null),
                SayfaIcerigi si => (si.Icerik, si.AltBaslik),
                UIElement u => (u, null),
                var o => (Ui.Yazi(Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture) ?? "", false, 13, false, true), null),
            };
        }
        catch (Exception e)
        {
            return (HataKutusu(e), null);
        }
    }

    /// <summary>An exception as a red notice: the message of a Hata or a failed check, else its type, message and stack.</summary>
    public static UIElement HataKutusu(Exception e)
    {
        while (e is System.Reflection.TargetInvocationException { InnerException: { } ic }) e = ic;
        return Ui.Uyari(e is Hata or DogrulamaHatasi ? e.Message : e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace, "hata");
    }

    /// <summary>The heading of a view: its title and, when given, its subtitle.</summary>
    public static StackPanel Baslik(string baslik, string? altBaslik)
    {
        var sp = Ui.Dikey(2, Ui.Yazi(baslik, false, 20, true, true));
        if (!string.IsNullOrEmpty(altBaslik)) sp.Children.Add(Ui.Yazi(altBaslik, true, 13, false, true));
        return sp;
    }

    /// <summary>The dashboard: the PanoOzel panels in their order, each in a card.</summary>
    public static UIElement Pano(Uygulama app, Davranis d)
    {
        var yigin = Ui.Dikey(16);
        foreach (var f in Ekran.PanoSirasi(d))
        {
            var (icerik, _) = Sonuc(() => f(app));
            if (icerik != null) yigin.Children.Add(Ui.Kart(icerik));
        }
        if (yigin.Children.Count == 0) yigin.Children.Add(Ui.Bos("Pano boş."));
        return yigin;
    }

    /// <summary>A page or report by name, with its parameters.</summary>
    public static (UIElement Icerik, string? AltBaslik) Sayfa(Uygulama app, Davranis d, string tur, string ad, SayfaBaglami b)
    {
        var kayitli = tur == "rapor" ? d.Raporlar : d.Sayfalar;
        if (!kayitli.TryGetValue(ad, out var f)) return (Ui.Uyari((tur == "rapor" ? "Rapor" : "Sayfa") + " bulunamadı: " + ad, "hata"), null);
        var (icerik, alt) = Sonuc(() => f(app, b));
        return (icerik ?? Ui.Bos("Boş sayfa."), alt);
    }

    /// <summary>A table's list: the rows under its ListeKosul with their Sanal values, tinted by SatirRengi; a click opens the record.</summary>
    public static UIElement Liste(Uygulama app, Davranis d, string tablo, Action<string, long> ac, Action? yeni)
    {
        List<ListeSatiri> satirlar;
        try
        {
            satirlar = Ekran.Liste(app, d, tablo);
        }
        catch (Exception e)
        {
            return HataKutusu(e);
        }
        var sutunlar = Ekran.ListeSutunlari(app, d, tablo);
        var tablo1 = Ui.Tablo(
            sutunlar.Select(a => new TabloSutunu(Ekran.Etiket(app, tablo, a), false, null, 60, true)),
            satirlar.Select(s => sutunlar.Select(a => (object?)Ekran.DegerMetni(app, tablo, a, s.Kayit[a]))),
            null, i => ac(tablo, satirlar[i].Kayit.Id), "Kayıt yok.", true, i => satirlar[i].Renk, true);
        var ust = Ui.Yatay(10, Ui.Yazi(satirlar.Count + " kayıt", true, 13));
        if (yeni != null) ust.Children.Add(Ui.Buton("Yeni kayıt", "ana", "ekle", yeni));
        return Ui.Dikey(12, ust, Ui.Kart(new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = tablo1 }));
    }

    /// <summary>
    /// A record's view: its fields (Goster labels, Sanal values), its lines, the buttons (edit, delete, the allowed
    /// operations and documents) and its DetayEk panel. Without a router (--ekran) the buttons do nothing.
    /// </summary>
    public static UIElement KayitGorunumu(Uygulama app, Davranis d, string tablo, long id, Yonlendirici? y)
    {
        Kayit? k;
        try
        {
            k = app.Bul(tablo, id);
        }
        catch (Exception e)
        {
            return HataKutusu(e);
        }
        if (k == null) return Ui.Uyari("Kayıt bulunamadı.", "hata");
        var yigin = Ui.Dikey(16, Baslik(app.Baslik("tablo", tablo) + " · " + app.GorunumAdi(tablo, id), null));
        try
        {
            var tam = Ekran.SanallarlaDoldur(app, d, tablo, k);

            var dugmeler = Ui.Yatay(8,
                Ui.Buton("Düzenle", "ikincil", "duzenle", () => y?.Duzenle(tablo, id)),
                Ui.Buton("Sil", "hayalet", "sil", () => y?.Sil(tablo, id)));
            foreach (var (_, ad, sayfa) in Ekran.Islemler(app, d, tablo, tam))
                dugmeler.Children.Add(Ui.Buton(ad, "ana", null, () => Gezgin.Sayfa(sayfa, Ekran.IslemParametreleri(tablo, id))));
            foreach (var (kod, ad) in Ekran.Belgeler(app, d, tablo, tam))
                dugmeler.Children.Add(Ui.Buton(ad, "ikincil", "yazdir", () => y?.Belge(tablo, id, kod, ad)));
            yigin.Children.Add(dugmeler);

            var alanlar = Ekran.Alanlar(app, d, tablo, tam).Select(a =>
            {
                object deger = a.Deger;
                if (Ekran.Referans(app, tablo, a.Alan) is { } refTablo && !tam.Bos(a.Alan))
                {
                    var refId = tam.Tam(a.Alan);
                    deger = Ui.Baglanti(a.Deger, () => Gezgin.Ac(refTablo, refId));
                }
                return new object?[] { a.Etiket, deger };
            }).ToList();
            yigin.Children.Add(Ui.Kart(Ui.Tablo([new("Alan", false, "Auto", 140), new("Değer", false, "*", 0, true)], alanlar, null, null, null, true, null, true)));

            if (app.TabloVar(tablo + "_kalem"))
            {
                var kalemTablo = tablo + "_kalem";
                var sutunlar = Ekran.KalemSutunlari(app, tablo);
                var kalemler = app.Kalemler(tablo, id);
                var kt = Ui.Tablo(sutunlar.Select(a => new TabloSutunu(Ekran.Etiket(app, kalemTablo, a), false, null, 50, true)),
                    kalemler.Select(kl => sutunlar.Select(a => (object?)Ekran.DegerMetni(app, kalemTablo, a, kl[a]))),
                    null, null, "Kalem yok.", true, null, true);
                yigin.Children.Add(Ui.Kart(new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = kt },
                    app.Baslik("tablo", kalemTablo)));
            }

            if (d.DetayEkleri.TryGetValue(tablo, out var detay))
            {
                var (ek, _) = Sonuc(() => detay(tam, app));
                if (ek != null) yigin.Children.Add(ek);
            }
        }
        catch (Exception e)
        {
            yigin.Children.Add(HataKutusu(e));
        }
        return yigin;
    }
}

/// <summary>The latest notifications (app.Bildir) of a window, newest first, each with a close button.</summary>
internal sealed class BildirimCubugu : StackPanel
{
    readonly Uygulama _app;

    public BildirimCubugu(Uygulama app)
    {
        _app = app;
        Margin = new Thickness(0, 0, 0, 8);
        app.Bildirildi += Ekle;
    }

    /// <summary>Stops listening (when the window closes).</summary>
    public void Birak() => _app.Bildirildi -= Ekle;

    void Ekle(string tur, string mesaj)
    {
        var kutu = Ui.Uyari(mesaj, tur);
        kutu.Margin = new Thickness(0, 0, 0, 4);
        kutu.Cursor = System.Windows.Input.Cursors.Hand;
        kutu.ToolTip = "Kapatmak için tıklayın";
        kutu.MouseLeftButtonUp += (_, _) => Children.Remove(kutu);
        Children.Insert(0, kutu);
        while (Children.Count > 4) Children.RemoveAt(Children.Count - 1);
    }
}
