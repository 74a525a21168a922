// Stand-in for the maker's CY framework (not the real CY): the start (Baslat): --test, --demo, --veri, --ekran and the window; the test database set-up.
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

public static class Baslat
{
    /// <summary>
    /// Registers the behaviours, then: <c>--test</c> runs every registered test on its own fresh
    /// database; <c>--demo [file]</c> writes a fresh database with the demo and prints its path;
    /// otherwise the database (<c>--veri file</c>, default in the application-data folder) is opened
    /// and the window shown (<c>--ekran folder</c>: one PNG per preview scenario).
    /// </summary>
    public static int Calistir(ArayuzSektoru sektor, string[] args)
    {
        bool test = false, demo = false;
        string? veri = null, demoDosya = null, ekran = null;
        for (var i = 0; i < args.Length; i++)
        {
            string? Sonraki() => i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal) ? args[++i] : null;
            switch (args[i])
            {
                case "--test": test = true; break;
                case "--demo": demo = true; demoDosya = Sonraki(); break;
                case "--veri": veri = Sonraki(); break;
                case "--ekran": ekran = Sonraki() ?? Path.Combine(Environment.CurrentDirectory, "ekran"); break;
            }
        }
        if (test || demo || ekran != null) KonsolaBaglan();

        Davranis d;
        try
        {
            d = Kaydet(sektor);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("Davranışlar kaydedilemedi: " + e);
            return 1;
        }

        if (test) return TestleriCalistir(sektor, d);

        if (demo)
        {
            var dosya = Path.GetFullPath(demoDosya ?? veri ?? Path.Combine(Path.GetTempPath(), DosyaKoku(sektor) + "-demo.db"));
            try
            {
                foreach (var ek in new[] { "", "-journal", "-wal", "-shm" })
                    if (File.Exists(dosya + ek)) File.Delete(dosya + ek);
                using var app = Ac(sektor, d, dosya);
                Hazirla(app, d);
                Console.WriteLine(dosya);
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Demo yüklenemedi: " + Mesaj(e));
                return 1;
            }
        }

        var veriDosyasi = veri ?? VarsayilanDosya(sektor);
        Uygulama uygulama;
        try
        {
            uygulama = Ac(sektor, d, veriDosyasi);
            Yonetici(uygulama);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("Veritabanı açılamadı (" + veriDosyasi + "): " + Mesaj(e));
            return 1;
        }
        return Pencere(sektor, d, uygulama, ekran);
    }

    /// <summary>The window path, in its own method so that no WPF type is loaded on the headless paths.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static int Pencere(ArayuzSektoru sektor, Davranis d, Uygulama app, string? ekranKlasoru)
    {
        return CY.Arayuz.Pencere.PencereAc.Calistir(sektor, d, app, ekranKlasoru);
    }

    /// <summary>A new <see cref="Davranis"/> with the sector's registrations.</summary>
    public static Davranis Kaydet(ArayuzSektoru s)
    {
        var d = new Davranis();
        s.Davranislar(d);
        return d;
    }

    /// <summary>Opens (or creates) the database file; a new database gets the sector's sema.sql.</summary>
    public static Uygulama Ac(ArayuzSektoru s, Davranis d, string dosya)
    {
        if (dosya != ":memory:")
        {
            var klasor = Path.GetDirectoryName(Path.GetFullPath(dosya));
            if (!string.IsNullOrEmpty(klasor)) Directory.CreateDirectory(klasor);
        }
        var app = new Uygulama(dosya, d);
        try
        {
            var yeni = app.Db.DegerTam("SELECT COUNT(*) FROM `sqlite_master` WHERE `type` = 'table' AND `name` NOT LIKE 'sqlite_%'") == 0;
            if (yeni) SemaKur(s, app);
            return app;
        }
        catch
        {
            app.Dispose();
            throw;
        }
    }

    /// <summary>Runs the first resource of the sector's assembly whose name ends in "sema.sql".</summary>
    static void SemaKur(ArayuzSektoru s, Uygulama app)
    {
        var derleme = s.GetType().Assembly;
        var ad = derleme.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("sema.sql", StringComparison.OrdinalIgnoreCase));
        if (ad == null) return;
        using var akis = derleme.GetManifestResourceStream(ad)!;
        using var okuyucu = new StreamReader(akis);
        var sql = okuyucu.ReadToEnd();
        if (sql.Trim().Length == 0) return;
        // A script with its own BEGIN/COMMIT runs as it is; otherwise in one transaction.
        if (Regex.IsMatch(sql, @"(?im)^\s*BEGIN(\s+(DEFERRED|IMMEDIATE|EXCLUSIVE))?(\s+TRANSACTION)?\s*;"))
            app.Db.Sorgu(sql);
        else
            app.Db.Islem(() => app.Db.Sorgu(sql));
    }

    /// <summary>Signs in the first active user of role yonetici, creating one when there is none.</summary>
    public static Kayit Yonetici(Uygulama app)
    {
        var k = app.Db.Satir("SELECT * FROM `kullanici` WHERE `rol` = 'yonetici' ORDER BY `id` LIMIT 1");
        if (k == null)
        {
            var id = app.KullaniciOlustur("Yönetici", "yonetici@tarlabayi.local", "yonetici", "yonetici");
            k = app.Bul("kullanici", id)!;
        }
        app.Kimlik.OturumAc(k);
        return k;
    }

    /// <summary>An administrator signed in and the demo loaded (in one transaction).</summary>
    static void Hazirla(Uygulama app, Davranis d)
    {
        Yonetici(app);
        if (d.DemoYukleyici != null)
            app.Db.Islem(() => d.DemoYukleyici(app));
    }

    /// <summary>A fresh database in memory with sema.sql, an administrator (role yonetici) signed in and the demo loaded.</summary>
    public static Uygulama TestUygulamasi(ArayuzSektoru s, Davranis d)
    {
        var app = Ac(s, d, ":memory:");
        try
        {
            Hazirla(app, d);
            return app;
        }
        catch
        {
            app.Dispose();
            throw;
        }
    }

    /// <summary>Runs one registered test on its own fresh database: null when it passed, else the message.</summary>
    public static string? TestCalistir(ArayuzSektoru s, Davranis d, string ad)
    {
        var test = d.Testler.FirstOrDefault(t => t.Ad == ad);
        if (test.F == null) return "Test bulunamadı: " + ad;
        try
        {
            using var app = TestUygulamasi(s, d);
            test.F(app);
            return null;
        }
        catch (Exception e)
        {
            return Mesaj(e);
        }
    }

    static int TestleriCalistir(ArayuzSektoru s, Davranis d)
    {
        // Files the tests export go to a temporary folder, not the user's documents.
        DisaAktar.Klasor = Path.Combine(Path.GetTempPath(), DosyaKoku(s) + "-test-" + Environment.ProcessId);
        int gecen = 0, kalan = 0;
        foreach (var (ad, _) in d.Testler)
        {
            var sonuc = TestCalistir(s, d, ad);
            if (sonuc == null)
            {
                gecen++;
                Console.WriteLine("ok " + ad);
            }
            else
            {
                kalan++;
                Console.WriteLine("FAIL " + ad + ": " + sonuc);
            }
        }
        Console.WriteLine(gecen + " passed, " + kalan + " failed");
        Console.Out.Flush();
        return kalan == 0 ? 0 : 1;
    }

    /// <summary>An exception's message; unexpected types are named.</summary>
    static string Mesaj(Exception e)
    {
        while (e is System.Reflection.TargetInvocationException { InnerException: { } ic }) e = ic;
        return e is Hata or DogrulamaHatasi ? e.Message : e.GetType().Name + ": " + e.Message;
    }

    static string DosyaKoku(ArayuzSektoru s)
    {
        var ad = string.IsNullOrWhiteSpace(s.Marka.AsciiAd) ? "TarlaBayi" : s.Marka.AsciiAd;
        return ad.ToLowerInvariant();
    }

    /// <summary>%APPDATA%/&lt;AsciiAd&gt;/&lt;asciiad&gt;.db (TarlaBayi/tarlabayi.db).</summary>
    static string VarsayilanDosya(ArayuzSektoru s)
    {
        var ad = string.IsNullOrWhiteSpace(s.Marka.AsciiAd) ? "TarlaBayi" : s.Marka.AsciiAd;
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ad, DosyaKoku(s) + ".db");
    }

    [DllImport("kernel32.dll")]
    static extern bool AttachConsole(int islemId);

    /// <summary>A WinExe has no console of its own: on Windows the output goes to the console it was started from.</summary>
    static void KonsolaBaglan()
    {
        if (OperatingSystem.IsWindows())
        {
            try { AttachConsole(-1); }
            catch (Exception) { /* no console to attach to */ }
        }
    }
}
