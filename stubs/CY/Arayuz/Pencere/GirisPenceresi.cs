// Stand-in for the maker's CY framework (not the real CY): the start screen (GirisPenceresi): the brand; on a new database the firm name or the demo; otherwise the user to work as.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace CY.Arayuz.Pencere;

/// <summary>
/// Modal; DialogResult true when the program may go on. Sign-in is not rebuilt: an existing database offers its
/// active users to choose from (no password).
/// </summary>
internal sealed class GirisPenceresi : Window
{
    public GirisPenceresi(ArayuzSektoru sektor, Davranis d, Uygulama app)
    {
        var m = sektor.Marka;
        Title = m.Ad;
        Width = 720;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.CanMinimize;

        var ad = Ui.Yazi(m.Ad, false, 30, true);
        ad.Foreground = Renkler.Ana;
        var yigin = Ui.Dikey(10, ad, Ui.Yazi(m.Slogan, false, 15, false, true));
        if (sektor.GirisBasligi.Length > 0) yigin.Children.Add(Ui.Yazi(sektor.GirisBasligi, true, 13, false, true));
        if (m.Sektor.Length > 0) yigin.Children.Add(Ui.Yazi(m.Sektor, true, 12, false, true));
        var maddeler = Ui.Dikey(4);
        foreach (var madde in m.GirisMaddeleri)
        {
            var metin = madde.Contains('|') ? madde[(madde.IndexOf('|') + 1)..] : madde;
            maddeler.Children.Add(Ui.Yazi("• " + metin, false, 13, false, true));
        }
        yigin.Children.Add(maddeler);

        var hata = new TextBlock { Foreground = Renkler.Kirmizi, TextWrapping = TextWrapping.Wrap };
        if (string.IsNullOrWhiteSpace(app.Ayar("firma_adi")))
        {
            // A new database: the firm's name, or the demo.
            var firma = Ui.Metin(sektor.FirmaEtiketi, null, sektor.FirmaOrnegi);
            var dugmeler = Ui.Yatay(8, Ui.Buton("Başla", "ana", "onay", () =>
            {
                var firmaAdi = firma.Deger.Trim();
                if (firmaAdi.Length == 0)
                {
                    hata.Text = sektor.FirmaEtiketi + " adını yazın.";
                    return;
                }
                app.AyarYaz("firma_adi", firmaAdi);
                DialogResult = true;
            }));
            if (d.DemoYukleyici is { } demo)
                dugmeler.Children.Add(Ui.Buton("Demo verisiyle başla", "ikincil", null, () =>
                {
                    try
                    {
                        Baslat.Yonetici(app);
                        app.Db.Islem(() => demo(app));
                        app.AyarYaz("firma_adi", sektor.DemoFirmaAdi);
                        DialogResult = true;
                    }
                    catch (Exception e)
                    {
                        hata.Text = "Demo yüklenemedi: " + e.Message;
                    }
                }));
            yigin.Children.Add(Ui.Kart(Ui.Dikey(10, firma, dugmeler, hata)));
        }
        else
        {
            // An existing database: the user to work as.
            var kullanicilar = app.Listele("kullanici", null, "id ASC", 500).Where(k => !k.ContainsKey("aktif") || !k.Bos("aktif")).ToList();
            var secim = Ui.Secim("Kullanıcı",
                kullanicilar.Select(k => new SecimOgesi(k.Id.ToString(CultureInfo.InvariantCulture), k.Metin("ad") + " · " + k.Metin("rol"))),
                app.Kimlik.KullaniciId?.ToString(CultureInfo.InvariantCulture));
            secim.Width = 360;
            secim.HorizontalAlignment = HorizontalAlignment.Left;
            var giris = Ui.Buton("Giriş", "ana", "onay", () =>
            {
                var k = kullanicilar.FirstOrDefault(x => x.Id.ToString(CultureInfo.InvariantCulture) == secim.SeciliDeger);
                if (k == null)
                {
                    hata.Text = "Kullanıcı seçin.";
                    return;
                }
                app.Kimlik.OturumAc(k);
                DialogResult = true;
            });
            yigin.Children.Add(Ui.Kart(Ui.Dikey(10, Ui.Yazi(app.Ayar("firma_adi") ?? "", false, 14, true, true), secim, giris, hata)));
        }
        if (m.Surum.Length > 0) yigin.Children.Add(Ui.Yazi("Sürüm " + m.Surum, true, 11.5));
        Content = new Border { Padding = new Thickness(28), Child = yigin };
    }
}
