/*
 * Drives the screens' business steps through the pages' own public methods, in one test whose
 * sections share state. The second code received at the start is sold in the sale section, and the
 * sale id sid and the purchase alis select the notifications that are exported and confirmed. The
 * sections must therefore run in this order. The last section runs on its own account and tests
 * the bulk late-fee accrual.
 */
using CY.Veri;

namespace TarlaBayi;

public static partial class TbTestler
{
    /// <summary>Ekranların iş adımları, sayfaların kendi yöntemleri üzerinden.</summary>
    static void EkranTesti(Uygulama app)
    {
        // Mal kabul: iki ambalajlık faturada önce bir kod, sonra ikisi birden; tekrar okutulan kod reddedilir.
        var (uid, _, alis) = Hazirla(app, new Kayit
        {
            ["ad"] = "Test Ekran Fungisit", ["tur"] = "bku", ["etken_madde"] = "Tebuconazole",
            ["karekod_takibi"] = 1, ["barkod_gtin"] = "8690000888882"
        }, ("EKR1", 2m, Gun(200)));
        // The two codes share GTIN and lot (10) and differ only in serial (21).
        var kodlar = new[] { "(01)08690000888882(21)EKR1S1(10)EKR1", "(01)08690000888882(21)EKR1S2(10)EKR1" };
        var ilk = MalKabulSayfasi.Kabul(app, alis, kodlar[0]);
        var durum = MalKabulSayfasi.Kalemler(app, alis).Single();
        app.Dogrula(ilk.Eklenen == 1 && durum.Beklenen == 2 && durum.Okunan == 1, "Mal kabulde ilk kod kabul edilip kalem 1/2 görünmeli.");
        // Both codes are sent again, joined by a newline. The first was already accepted, so it
        // gives exactly one error, while the second is added and the line reaches 2 of 2.
        var ikinci = MalKabulSayfasi.Kabul(app, alis, string.Join("\n", kodlar));
        app.Dogrula(ikinci.Eklenen == 1 && ikinci.Hatalar.Count == 1 && MalKabulSayfasi.Kalemler(app, alis).Single().Okunan == 2,
            "Tekrar okutulan kod reddedilip ikinci kod kabul edilmeli: " + string.Join(" | ", ikinci.Hatalar));

        // Hızlı satış: tek okutma satışı, kalemini, otomatik tahsilatı ve BKÜTS satış bildirimini yazar.
        long Sayac() => app.Say("satis") + app.Say("satis_kalem") + app.Say("cari_hareket") + app.Say("bildirim");
        // The counter sums four tables, so a difference of 4 means one new row in each: sale,
        // line, collection and notification.
        var once = Sayac();
        var ust = HizliSatisSayfasi.Ust(app, Cari(app), null, null, "nakit");
        // No typed rows are given, so the line comes only from the scanned code.
        var (kalemler, uyarilar, onizleme) = HizliSatisSayfasi.Hazirla(app, ust, kodlar[0], []);
        app.Dogrula(kalemler.Count == 1 && uyarilar.Count == 0 && onizleme.Kontrol.Hatalar.Count == 0, "Okutulan kod tek kalem olmalı: " + string.Join(" | ", uyarilar.Concat(onizleme.Kontrol.Hatalar)));
        var sid = HizliSatisSayfasi.Kaydet(app, ust, kalemler);
        app.Dogrula(Sayac() - once == 4, "Tek okutma dört kayıt yazmalı (satış, kalem, tahsilat, bildirim), yazılan: " + (Sayac() - once));
        app.Dogrula(app.Say("cari_hareket", new Kosul { ["satis_id"] = sid, ["otomatik"] = 1 }) == 1
            && app.Say("bildirim", new Kosul { ["sistem"] = "BKUTS", ["islem"] = "satis", ["kaynak_id"] = sid }) == 1, "Otomatik tahsilat ve BKÜTS satış bildirimi yazılmalı.");
        app.Dogrula(Tb.KarekodBul(app, kodlar[0])?.Metin("durum") == "satildi", "Okutulan ambalaj satıldı olmalı.");

        // Bildirim aktarımı: bekleyenler CSV satırı olur, işaretlenir; onay kodu onaylar.
        var bekleyen = app.Listele("bildirim", new Kosul { ["durum"] = "bekliyor", ["kaynak_tur"] = new[] { "satis", "alis" }, ["kaynak_id"] = new[] { sid, alis } }).Select(x => x.Id).ToList();
        // Builds the CSV rows for the pending ids; liste returns the notifications that were
        // exported.
        var csv = BildirimMerkeziSayfasi.DisaAktarHazirla(app, bekleyen, out var liste);
        app.Dogrula(csv is { Count: > 0 } && liste.Count == bekleyen.Count, "Bekleyen bildirimler CSV satırı olmalı.");
        BildirimMerkeziSayfasi.Isaretle(app, liste);
        app.Dogrula(bekleyen.All(id => app.Bul("bildirim", id)!.Metin("durum") == "disa_aktarildi"), "Aktarılan bildirimler dışa aktarıldı olmalı.");
        // Only the first notification gets a confirmation code, and one confirmed with no problems
        // is expected.
        var (onaylanan, sorunlar) = BildirimMerkeziSayfasi.OnayKaydet(app, new Dictionary<long, string> { [bekleyen[0]] = "BKU-TEST-1" });
        app.Dogrula(onaylanan == 1 && sorunlar.Count == 0 && app.Bul("bildirim", bekleyen[0])!.Metin("durum") == "onaylandi", "Onay kodu bildirimi onaylamalı.");

        // Toplu gecikme tahakkuku: vadesi geçen cari listelenir, bir dekont yazılır; aynı gün ikinci çalıştırma yazmaz.
        var cid = Cari(app);
        // An opening debit of 1000 with vade_tarihi Gun(-60) gives the new account a past-due
        // balance.
        app.Kaydet("cari_hareket", new Kayit { ["cari_id"] = cid, ["tarih"] = Gun(-90), ["tur"] = "devir_borc", ["tutar"] = 1000, ["vade_tarihi"] = Gun(-60) }, sessiz: Sessiz);
        app.Dogrula(VadeTahsilatSayfasi.Hazirla(app, Bugun, "gecmis", "", 0).SelectMany(g => g.Liste).Any(s => s.Cari.Id == cid), "Vadesi geçen cari tahsilat listesinde olmalı.");
        var birinci = Tb.TopluGecikmeTahakkuk(app, new[] { cid }, Bugun);
        // A second run on the same day for the same account must write nothing, leaving exactly
        // one vade_farki movement.
        var tekrar = Tb.TopluGecikmeTahakkuk(app, new[] { cid }, Bugun);
        app.Dogrula(birinci.Adet == 1 && tekrar.Adet == 0 && app.Say("cari_hareket", new Kosul { ["cari_id"] = cid, ["tur"] = "vade_farki" }) == 1,
            "Toplu tahakkuk bir dekont yazmalı, aynı gün ikinci çalıştırma yazmamalı.");
    }
}
