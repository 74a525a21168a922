// Stand-in for the maker's CY framework (not the real CY): the window's entry (PencereAc): the start screen and main window, or --ekran's PNGs of the preview scenarios.
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz.Pencere;

public static class PencereAc
{
    const int EkranGenisligi = 1280;
    const int EnFazlaYukseklik = 12000;

    /// <summary>
    /// Called by Baslat on the window path (on the STA main thread). With <paramref name="ekranKlasoru"/> one PNG per
    /// EkranSenaryolari scenario is written there (exit code 1 when a scenario fails); otherwise the start screen,
    /// then the main window until it closes.
    /// </summary>
    public static int Calistir(ArayuzSektoru sektor, Davranis d, Uygulama app, string? ekranKlasoru)
    {
        var uygulama = Application.Current ?? new Application();
        uygulama.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        try
        {
            Renkler.Ana = Renkler.Firca(sektor.Marka.Renk);
        }
        catch (FormatException)
        {
            // the default main colour stays
        }
        // Brush keys that pages set by resource reference.
        uygulama.Resources["DangerBrush"] = Renkler.Kirmizi;
        uygulama.Resources["WarningBrush"] = Renkler.Sari;
        uygulama.Resources["SuccessBrush"] = Renkler.Yesil;
        uygulama.Resources["InfoBrush"] = Renkler.Mavi;
        uygulama.Resources["MutedBrush"] = Renkler.Soluk;

        if (ekranKlasoru != null) return Ekranlar(sektor, d, app, ekranKlasoru);

        // A Hata or another error escaping an event handler is shown, not fatal.
        uygulama.DispatcherUnhandledException += (_, e) =>
        {
            var hata = e.Exception;
            while (hata is System.Reflection.TargetInvocationException { InnerException: { } ic }) hata = ic;
            app.Bildir("hata", hata is Hata or DogrulamaHatasi ? hata.Message : hata.GetType().Name + ": " + hata.Message);
            e.Handled = true;
        };

        if (new GirisPenceresi(sektor, d, app).ShowDialog() != true) return 0;

        var y = new Yonlendirici(sektor, app, d);
        Gezgin.Pencere = y;
        DisaAktar.Yazildi += y.DosyaYazildi;
        try
        {
            uygulama.ShutdownMode = ShutdownMode.OnMainWindowClose;
            uygulama.MainWindow = y.Ana;
            return uygulama.Run(y.Ana);
        }
        finally
        {
            DisaAktar.Yazildi -= y.DosyaYazildi;
            Gezgin.Pencere = null;
        }
    }

    /// <summary>--ekran: each scenario drawn off screen at 1280 px wide and saved as "&lt;Ad&gt;.png"; a line per scenario.</summary>
    static int Ekranlar(ArayuzSektoru sektor, Davranis d, Uygulama app, string klasor)
    {
        Directory.CreateDirectory(klasor);
        int tamam = 0, hatali = 0;
        List<EkranSenaryosu> senaryolar;
        try
        {
            senaryolar = sektor.EkranSenaryolari(app).ToList();
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("Senaryolar okunamadı: " + e.Message);
            return 1;
        }
        foreach (var s in senaryolar)
        {
            try
            {
                var h = Ekran.HedefCoz(app, d, s);
                if (h == null)
                {
                    hatali++;
                    Console.WriteLine("FAIL " + s.Ad + ": hedef yok (" + s.Hedef + ")");
                    continue;
                }
                UIElement icerik;
                if (h.Tur == "kayit")
                {
                    icerik = Cizim.KayitGorunumu(app, d, h.Ad, h.Id!.Value, null);
                }
                else
                {
                    var (govde, alt) = Cizim.Sayfa(app, d, h.Tur, h.Ad, h.Baglam ?? new SayfaBaglami());
                    icerik = Ui.Dikey(12, Cizim.Baslik(app.Baslik(h.Tur, h.Ad), alt), govde);
                }
                var yol = Path.Combine(klasor, DosyaAdi(s.Ad) + ".png");
                PngYaz(icerik, yol);
                tamam++;
                Console.WriteLine("ok " + s.Ad + " " + yol);
            }
            catch (Exception e)
            {
                hatali++;
                Console.WriteLine("FAIL " + s.Ad + ": " + e.GetType().Name + ": " + e.Message);
            }
        }
        Console.WriteLine(tamam + " ekran, " + hatali + " hatalı");
        Console.Out.Flush();
        return hatali == 0 ? 0 : 1;
    }

    static string DosyaAdi(string ad)
    {
        var gecersiz = Path.GetInvalidFileNameChars();
        var temiz = new string(ad.Select(c => gecersiz.Contains(c) || c is '/' or '\\' or ':' ? '_' : c).ToArray()).Trim();
        return temiz.Length == 0 ? "ekran" : temiz;
    }

    /// <summary>Lays the element out at the screen width and writes it as a PNG.</summary>
    static void PngYaz(UIElement icerik, string yol)
    {
        var kok = new System.Windows.Controls.Border
        {
            Background = Renkler.Zemin,
            Padding = new Thickness(20),
            Width = EkranGenisligi,
            Child = icerik,
        };
        kok.Measure(new Size(EkranGenisligi, double.PositiveInfinity));
        kok.Arrange(new Rect(new Size(EkranGenisligi, kok.DesiredSize.Height)));
        kok.UpdateLayout();
        var yukseklik = (int)Math.Clamp(Math.Ceiling(kok.ActualHeight), 1, EnFazlaYukseklik);
        var bmp = new RenderTargetBitmap(EkranGenisligi, yukseklik, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(kok);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bmp));
        using var dosya = File.Create(yol);
        png.Save(dosya);
    }
}
