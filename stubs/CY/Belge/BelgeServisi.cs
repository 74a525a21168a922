// Stand-in for the maker's CY framework (not the real CY): making documents (BelgeServisi).
using CY.Veri;

namespace CY.Belge;

public static class BelgeServisi
{
    /// <summary>A new document; with <paramref name="firma"/> the firm's name (setting firma_adi) heads it.</summary>
    public static BelgeYazici Yazici(Uygulama app, string baslik, string? altBaslik = null, string? no = null, DateTime? tarih = null, bool firma = true)
        => new(baslik, altBaslik, no, tarih, firma ? app.Ayar("firma_adi") : null);

    /// <summary>Writes the registered document <paramref name="belge"/> for a record (title and table from cy_belge).</summary>
    public static BelgeYazici Yaz(Uygulama app, string belge, Kayit kayit)
    {
        if (!app.Davranis.BelgeYazicilar.TryGetValue(belge, out var yazici))
            throw new Hata("Belge tanımlı değil: " + belge);
        if (app.Davranis.BelgeKosullari.TryGetValue(belge, out var kosul) && !kosul(kayit, app))
            throw new Hata("Bu kayıt için bu belge yazılamaz: " + belge);
        string? ad = null, tablo = null;
        if (app.TabloVar("cy_belge"))
        {
            var satir = app.Db.Satir("SELECT `tablo`, `ad` FROM `cy_belge` WHERE `kod` = ? LIMIT 1", belge);
            ad = satir?.MetinVeyaNull("ad");
            tablo = satir?.MetinVeyaNull("tablo");
        }
        var no = tablo != null && kayit.Id != 0 ? app.GorunumAdi(tablo, kayit.Id) : null;
        var b = Yazici(app, ad ?? belge, null, no, Cevir.Tarih(kayit["tarih"]) ?? Saat.Bugun);
        yazici(b, kayit, app);
        return b;
    }
}
