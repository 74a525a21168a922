// Stand-in for the maker's CY framework (not the real CY): the window's IPencere (Yonlendirici): opens records, forms, pages and reports, redraws views, opens links.
using System.Diagnostics;
using System.Windows;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz.Pencere;

/// <summary>What Gezgin, Ileti and KayitIslemleri.Duyur hand to the window: one main window, record windows, the modal form.</summary>
internal sealed class Yonlendirici : IPencere
{
    readonly Uygulama _app;
    readonly Davranis _d;
    readonly List<KayitPenceresi> _kayitlar = new();

    public Yonlendirici(ArayuzSektoru sektor, Uygulama app, Davranis d)
    {
        _app = app;
        _d = d;
        Ana = new AnaPencere(sektor, app, d, this);
    }

    public AnaPencere Ana { get; }

    /// <summary>Opens the record in a record window (brings it forward when it is already open).</summary>
    public void Ac(string tablo, long id)
    {
        var acik = _kayitlar.FirstOrDefault(w => w.Tablo == tablo && w.Id == id);
        if (acik != null)
        {
            acik.YenilemeIste();
            acik.Activate();
            return;
        }
        if (!_app.TabloVar(tablo) || _app.Bul(tablo, id) == null)
        {
            _app.Bildir("uyari", "Kayıt bulunamadı.");
            return;
        }
        var w = new KayitPenceresi(_app, _d, this, tablo, id); // not owned: a page opened from it comes in front with the main window
        _kayitlar.Add(w);
        w.Closed += (_, _) => _kayitlar.Remove(w);
        w.Show();
    }

    public long? YeniKayit(string tablo, object? degerler) => Form(tablo, null, degerler);

    public void Duzenle(string tablo, long id) => Form(tablo, id, null);

    /// <summary>The modal form; after a save the open views redraw. The id, or null when cancelled.</summary>
    long? Form(string tablo, long? id, object? degerler)
    {
        if (!_app.TabloVar(tablo))
        {
            _app.Bildir("hata", "Tablo yok: " + tablo);
            return null;
        }
        var f = new FormPenceresi(_app, _d, tablo, id, degerler) { Owner = EtkinPencere() };
        if (f.ShowDialog() != true || f.KayitId is not { } yeniId) return null;
        Duyur(tablo, yeniId);
        return yeniId;
    }

    Window EtkinPencere() => Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w.IsVisible) ?? Ana;

    /// <summary>Deletes after a confirmation; a Hata is shown through Bildir.</summary>
    public void Sil(string tablo, long id)
    {
        var soru = _app.Baslik("tablo", tablo) + " · " + _app.GorunumAdi(tablo, id) + " silinsin mi?";
        if (MessageBox.Show(EtkinPencere(), soru, "Sil", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        if (KayitIslemleri.Dene(_app, () => _app.Sil(tablo, id))) Duyur(tablo, id);
    }

    /// <summary>Writes the document with its registered writer and saves it (DisaAktar.Pdf); the file is opened through DisaAktar.Yazildi.</summary>
    public void Belge(string tablo, long id, string kod, string ad)
    {
        KayitIslemleri.Dene(_app, () =>
        {
            var k = _app.Bul(tablo, id) ?? throw new Hata("Kayıt bulunamadı.");
            var b = BelgeServisi.Yaz(_app, kod, k);
            DisaAktar.Pdf(_app, b, ad + " " + _app.GorunumAdi(tablo, id));
        });
    }

    public void Sayfa(string ad, object? p)
    {
        Ana.Goster("sayfa", ad, SayfaBaglami.Nesneden(p));
        Ana.Activate();
    }

    public void Rapor(string ad, object? p)
    {
        Ana.Goster("rapor", ad, SayfaBaglami.Nesneden(p));
        Ana.Activate();
    }

    /// <summary>Every open view redraws (once, after the current event).</summary>
    public void Duyur(string tablo, long? id)
    {
        Ana.YenilemeIste();
        foreach (var w in _kayitlar.ToList()) w.YenilemeIste();
    }

    /// <summary>Opens a link or a file with the system's program.</summary>
    public void Baglanti(string adres)
    {
        try
        {
            Process.Start(new ProcessStartInfo(adres) { UseShellExecute = true });
        }
        catch (Exception e)
        {
            _app.Bildir("hata", "Açılamadı: " + adres + " (" + e.Message + ")");
        }
    }

    /// <summary>A file written by DisaAktar is opened after the current event.</summary>
    public void DosyaYazildi(string yol) => Ana.Dispatcher.BeginInvoke(() => Baglanti(yol));
}
