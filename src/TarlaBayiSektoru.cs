/*
 * Defines a sector profile for an agricultural dealer: fixed login texts, a brand record, and a
 * long series of per-table registrations made on a Davranis object inside Davranislar. Most
 * registrations pass static lambdas that hand the record and application to helpers in Tb,
 * TbArayuz, TbRaporlar and TbBelgeler. The inline lambdas compare day strings from Tb.Gun through
 * Tb.Kars against Tr.Bugun to choose a row colour, where the first matching check wins.
 * EkranSenaryolari yields screen scenarios built from whatever rows the database currently holds,
 * and it skips any scenario whose lookup finds nothing.
 */
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace TarlaBayi;

public sealed class TarlaBayiSektoru : ArayuzSektoru
{
	public override string GirisBasligi => "Tezgâh satışı, B-Reçete, karekod ve hasat vadeli cari tek ekranda.";

	public override string FirmaEtiketi => "Bayi";

	public override string FirmaOrnegi => "Örn. Kozan Bereket Tarım Ürünleri Ltd. Şti.";

	public override string DemoFirmaAdi => "Kozan Bereket Tarım Ürünleri Ltd. Şti.";

	/// <summary>
	/// Built once per instance. Each GirisMaddeleri entry is a short token, a vertical bar, then
	/// its text.
	/// </summary>
	public override Marka Marka { get; } = new()
	{
		Ad = "TarlaBayi",
		AsciiAd = "TarlaBayi",
		UrunKodu = "TB",
		Sektor = "Zirai İlaç, Gübre ve Tohum Bayileri",
		Slogan = "Tezgâh satışı, B-Reçete, karekod ve hasat vadeli cari tek ekranda",
		Renk = "#3f6212",
		Ikon = "bugday",
		Surum = "1.0.0",
		GirisMaddeleri = new[]
		{
			"sepet|Tek okutmayla satış fişi, reçete bakiyesi, lot stoğu ve bildirim kaydı",
			"belge|B-Reçete kalan miktarı; reçetesiz ve fazla satış engeli",
			"izgara|Karekodlu mal kabul, FEFO lot seçimi ve SKT takibi",
			"kalkan|BKÜTS, GTS, B-Reçete ve TOBİS bildirim kuyruğu, gübre icmali",
			"takvim|Hasat vadeli çiftçi carisi, FIFO tahsilat ve gecikme vade farkı",
		},
	};

	public override void Davranislar(Davranis d)
	{
		// The setting names differ from the column names: vade_orani feeds aylik_vade_orani and
		// gecikme_orani feeds aylik_gecikme_orani, with 3 and 4 passed as the third argument.
		d.Varsayilan("cari", "aylik_vade_orani", static app => Tb.Ayar(app, "vade_orani", 3));
		d.Varsayilan("cari", "aylik_gecikme_orani", static app => Tb.Ayar(app, "gecikme_orani", 4));
		// The depo role gets null instead of a computed balance.
		d.Sanal("cari", "bakiye", static (k, app) => Tb.Rol(app) == "depo" ? null : Tb.CariBakiye(app, k.Id));
		// Null for the depo role and also for tedarikci rows, so suppliers never get an overdue
		// figure.
		d.Sanal("cari", "vadesi_gecmis", static (k, app) => Tb.Rol(app) == "depo" || k.Metin("tur") == "tedarikci" ? null : Tb.VadesiGecmis(app, k.Id));
		// Only saha_tahsilatci users get an extra condition, tying the list to the ":kullanici"
		// placeholder. Every other role gets null.
		d.ListeKosul("cari", static app => Tb.Rol(app) == "saha_tahsilatci" ? new Kosul { ["tahsilatci_id"] = ":kullanici" } : null);
		d.DetayEk("cari", static (k, app) => TbArayuz.CariDetay(k, app));
		d.SilOnce("cari", static (k, app) => Tb.CariSilOnce(k, app));
		// Action 0 is allowed only for non-supplier rows whose aktif field is not empty.
		d.IslemKosulu("cari", 0, static (k, app) => k.Metin("tur") != "tedarikci" && !k.Bos("aktif"));
		// Inactive rows turn grey before the overdue check runs, so an inactive overdue customer
		// shows grey, not yellow.
		d.SatirRengi("cari", static (k, app) => k.Bos("aktif") ? "gri" : k.Ondalik("vadesi_gecmis") > 0 ? "sari" : null);

		// Defaults the season to the current year, cast to long.
		d.Varsayilan("parsel", "sezon", static _ => (long)Saat.Simdi.Year);
		d.Sanal("parsel", "guvenli_hasat", static (k, app) => Tb.ParselGuvenliHasat(app, k.Id));
		d.KaydetOnce("parsel", static (p, eski, app, kalemler) => Tb.ParselOnce(p));
		d.DetayEk("parsel", static (p, app) => TbArayuz.ParselDetay(p, app));
		d.SilOnce("parsel", static (p, app) => Tb.ParselSilOnce(p, app));

		d.Sanal("urun", "stok", static (k, app) => Tb.UrunStok(app, k.Id));
		d.Sanal("urun", "receteli", static (k, app) => Tb.Receteli(app, k) ? 1 : 0);
		d.KaydetOnce("urun", static (u, eski, app, kalemler) => Tb.UrunOnce(u, eski, app));
		d.SilOnce("urun", static (u, app) => Tb.UrunSilOnce(u, app));
		// The low-stock check comes first, so an inactive product below its kritik_stok still
		// shows red. A kritik_stok of zero or less disables the red check.
		d.SatirRengi("urun", static (k, app) => k.Ondalik("kritik_stok") > 0 && Tb.UrunStok(app, k.Id) < k.Ondalik("kritik_stok") ? "kirmizi" : k.Bos("aktif") ? "gri" : null);

		// Counts the lot's codes whose status is stokta or iade_alindi.
		d.Sanal("lot", "karekod_stokta", static (k, app) => app.Db.DegerTam("SELECT COUNT(*) FROM `karekod` WHERE `lot_id` = ? AND `durum` IN ('stokta', 'iade_alindi')", k.Id));
		d.KaydetOnce("lot", static (l, eski, app, kalemler) => Tb.LotOnce(l, eski, app));
		d.KaydetSonra("lot", static (l, eski, app, kalemler) => Tb.LotYenile(app, l.Id));
		d.SilOnce("lot", static (l, app) => Tb.LotSilOnce(l, app));
		d.SatirRengi("lot", static (k, app) =>
		{
			// An exhausted lot is grey whatever its expiry. A lot without an skt gets no colour.
			if (k.Ondalik("kalan_miktar") <= 0) return "gri";
			var skt = Tb.Gun(k["skt"]);
			if (skt.Length == 0) return null;
			if (Tb.Kars(skt, Tr.Bugun()) < 0) return "kirmizi";
			// A lot expiring in 30 days is not before today but is on or before today plus 90, so
			// it shows yellow. A lot expiring in 120 days returns null.
			return Tb.Kars(skt, Tr.TarihEkle(Tr.Bugun(), 90)) <= 0 ? "sari" : null;
		});

		d.KaydetOnce("alis", static (a, eski, app, kalemler) => Tb.AlisOnce(a, app));
		d.KaydetSonra("alis", static (a, eski, app, _) => Tb.AlisSonra(a, app));
		d.SilOnce("alis", static (a, app) => Tb.AlisSilOnce(a, app));
		// A notification error outranks missing codes. For example, 10 expected against 7 scanned
		// shows yellow.
		d.SatirRengi("alis", static (k, app) => k.Metin("bildirim_durumu") == "hata" ? "kirmizi"
			: k.Tam("beklenen_karekod") > k.Tam("okutulan_karekod") ? "sari" : null);

		d.KaydetOnce("recete", static (r, eski, app, kalemler) => Tb.ReceteOnce(r, app));
		d.KaydetSonra("recete", static (r, eski, app, _) => Tb.ReceteYenile(app, r.Id));
		d.SilOnce("recete", static (r, app) =>
		{
			// Deletion is refused while any satis row still points at this recete.
			if (app.Say("satis", new Kosul { ["recete_id"] = r.Id }) != 0)
				throw new Hata("Satışta kullanılan reçete silinemez; iptal olarak işaretleyin.");
		});
		d.SatirRengi("recete", static (k, app) =>
		{
			var durum = k.Metin("durum");
			// suresi_doldu and iptal show grey and kismi shows yellow. Every other status gets no
			// colour.
			if (durum == "suresi_doldu" || durum == "iptal") return "gri";
			return k.Metin("durum") == "kismi" ? "sari" : null;
		});

		d.KaydetOnce("satis", static (s, eski, app, kalemler) => Tb.SatisOnce(s, eski, app, kalemler));
		d.KaydetSonra("satis", static (s, eski, app, kalemler) => Tb.SatisSonra(s, eski, app));
		d.SilOnce("satis", static (s, app) => Tb.SatisSilOnce(s, app));
		// After a sale is deleted, CariDagit runs again for that sale's cari_id.
		d.SilSonra("satis", static (s, app) => Tb.CariDagit(app, s.Tam("cari_id")));
		d.DetayEk("satis", static (s, app) => TbArayuz.SatisDetay(s, app));
		d.SatirRengi("satis", static (k, app) =>
		{
			// Cancelled sales turn grey before any other check. Notification errors then outrank
			// the iade and overdue colours.
			if (!k.Bos("iptal")) return "gri";
			if (k.Metin("bildirim_durumu") == "hata") return "kirmizi";
			if (k.Metin("tur") == "iade") return "mavi";
			// Any kalan of 0.0005 or less counts as settled. A kalan of 0.0004 past its
			// vade_tarihi gets no colour, while 0.01 gets yellow.
			return k.Ondalik("kalan") > 0.0005m && !k.Bos("vade_tarihi") && Tb.Kars(Tb.Gun(k["vade_tarihi"]), Tr.Bugun()) < 0 ? "sari" : null;
		});

		d.KaydetOnce("cari_hareket", static (h, eski, app, _) => Tb.HareketOnce(h, eski, app));
		d.KaydetSonra("cari_hareket", static (h, eski, app, _) => Tb.HareketSonra(h, app));
		d.SilOnce("cari_hareket", static (h, app) => Tb.HareketSilOnce(h, app));
		d.SilSonra("cari_hareket", static (h, app) => Tb.CariDagit(app, h.Tam("cari_id")));
		d.ListeKosul("cari_hareket", static app => Tb.Rol(app) == "saha_tahsilatci" ? new Kosul { ["tahsil_eden_id"] = ":kullanici" } : null);
		d.SatirRengi("cari_hareket", static (k, app) => k.Ondalik("borc") > 0 ? "sari" : null);

		d.KaydetOnce("stok_hareket", static (h, eski, app, _) => Tb.StokOnce(h, eski, app));
		d.KaydetSonra("stok_hareket", static (h, eski, app, _) => Tb.StokSonra(h, eski, app));
		d.SilOnce("stok_hareket", static (h, app) => Tb.StokSilOnce(h, app));
		d.SilSonra("stok_hareket", static (h, app) => Tb.StokSilSonra(h, app));

		d.KaydetOnce("bildirim", static (bl, eski, app, _) => Tb.BildirimOnce(bl, eski, app));
		// The same status recomputation runs after a save and after a delete, both keyed by
		// kaynak_tur and kaynak_id.
		d.KaydetSonra("bildirim", static (bl, eski, app, _) => Tb.KaynakBildirimDurumu(app, bl.MetinVeyaNull("kaynak_tur"), bl["kaynak_id"]));
		d.SilOnce("bildirim", static (bl, app) => { if (bl.Metin("durum") == "onaylandi") throw new Hata("Onaylanmış bildirim silinemez."); });
		d.SilSonra("bildirim", static (bl, app) => Tb.KaynakBildirimDurumu(app, bl.MetinVeyaNull("kaynak_tur"), bl["kaynak_id"]));
		// Because && binds tighter than ||, the row is red for hata, or for bekliyor with a
		// non-empty limit earlier than Tr.Simdi. Otherwise iptal shows grey.
		d.SatirRengi("bildirim", static (k, app) => k.Metin("durum") == "hata" || k.Metin("durum") == "bekliyor" && !k.Bos("son_gonderim_siniri") && Tb.Kars(k.Metin("son_gonderim_siniri"), Tr.Simdi()) < 0 ? "kirmizi" : k.Metin("durum") == "iptal" ? "gri" : null);

		d.KaydetOnce("saha_ziyaret", static (z, eski, app, _) => Tb.SahaZiyaretOnce(z, app));
		d.KaydetOnce("uygulama_kaydi", static (u, eski, app, _) => Tb.UygulamaKaydiOnce(u, app));
		d.DetayEk("uygulama_kaydi", static (u, app) => TbArayuz.UygulamaDetay(u, app));
		d.SatirRengi("uygulama_kaydi", static (k, app) =>
		{
			// A safe-harvest date later than the parcel's estimated harvest shows red. Otherwise
			// the row is yellow while that date is today or later.
			var parsel = !k.Bos("parsel_id") ? app.Bul("parsel", k.Tam("parsel_id")) : null;
			var guvenli = Tb.Gun(k["guvenli_hasat_tarihi"]);
			if (parsel != null && !parsel.Bos("tahmini_hasat_tarihi") && guvenli.Length > 0 && Tb.Kars(guvenli, Tb.Gun(parsel["tahmini_hasat_tarihi"])) > 0) return "kirmizi";
			return guvenli.Length > 0 && Tb.Kars(guvenli, Tr.Bugun()) >= 0 ? "sari" : null;
		});

		d.SatirRengi("izin_belge", static (k, app) =>
		{
			var bitis = Tb.Gun(k["bitis"]);
			if (bitis.Length == 0) return null;
			// Red needs the document to be expired and still aktif. An expired inactive document
			// falls through to the 60-day check, which also holds, so it shows yellow.
			if (Tb.Kars(bitis, Tr.Bugun()) < 0 && !k.Bos("aktif")) return "kirmizi";
			return Tb.Kars(bitis, Tr.TarihEkle(Tr.Bugun(), 60)) <= 0 ? "sari" : null;
		});

		d.PanoOzel(7, static app => TbArayuz.PanoBeklenti(app));
		d.Rapor("alacak-yaslandirma", TbRaporlar.Yaslandirma);
		d.Rapor("gubre-icmal", TbRaporlar.GubreIcmal);
		d.Rapor("skt-lot", TbRaporlar.Skt);
		d.Rapor("urun-karlilik", TbRaporlar.Karlilik);

		// Makbuz is offered only for rows whose tur is tahsilat.
		d.BelgeKosulu("makbuz", static (k, app) => k.Metin("tur") == "tahsilat");
		d.BelgeYaz("makbuz", TbBelgeler.Makbuz);
		d.BelgeYaz("satis-fisi", TbBelgeler.SatisFisi);
		d.BelgeYaz("cari-ekstre", TbBelgeler.CariEkstre);

		d.Sayfa("hizli-satis", HizliSatisSayfasi.Ciz);
		d.Sayfa("mal-kabul", MalKabulSayfasi.Ciz);
		d.Sayfa("bildirim-merkezi", BildirimMerkeziSayfasi.Ciz);
		d.Sayfa("vade-tahsilat", VadeTahsilatSayfasi.Ciz);
		d.Demo(TbDemo.Yukle);
		// Tests are registered last, on the same Davranis object.
		TbTestler.Kaydet(d);
	}

	public override IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app)
	{
		// Takes the single newest recete with status acik or kismi. Both sales scenarios depend on
		// it.
		var recete = app.Listele("recete", new Kosul { ["durum"] = new[] { "acik", "kismi" } }, "tarih DESC", 1).FirstOrDefault();
		if (recete != null)
		{
			yield return new EkranSenaryosu("sayfa-hizli-satis-cari", "s:hizli-satis", new { cari_id = recete.Tam("cari_id") });
			// The preview uses the first line with quantity left and the lowest-id in-stock code
			// for that line's product. A missing code becomes an empty string.
			var kalem = app.Kalemler("recete", recete.Id).FirstOrDefault(k => k.Ondalik("kalan_miktar") > 0);
			var karekod = kalem == null ? null : app.Db.DegerMetin("SELECT `karekod` FROM `karekod` WHERE `urun_id` = ? AND `durum` = 'stokta' ORDER BY `id` LIMIT 1", kalem.Tam("urun_id"));
			// Picks an active fertilizer product without code tracking. When none exists, urun_id
			// and miktar are both empty, and miktar is "2" only when a product is found.
			var urunId = app.Db.DegerTam("SELECT `id` FROM `urun` WHERE `tur` = 'gubre' AND `karekod_takibi` = 0 AND `aktif` = 1 ORDER BY `id` LIMIT 1");
			yield return new EkranSenaryosu("sayfa-hizli-satis-onizleme", "s:hizli-satis", new
			{
				cari_id = recete.Tam("cari_id"),
				odeme = "kontrol",
				parsel_id = recete.Bos("parsel_id") ? string.Empty : recete.Tam("parsel_id").ToString(Tb.Inv),
				recete_id = recete.Id.ToString(Tb.Inv),
				takip = "hasat_vadeli",
				karekod = karekod ?? string.Empty,
				urun_id = urunId == 0 ? string.Empty : urunId.ToString(Tb.Inv),
				miktar = urunId == 0 ? string.Empty : "2",
			});
		}
		// Picks the newest purchase that still has more expected codes than scanned ones.
		var alis = app.Db.DegerTam("SELECT `id` FROM `alis` WHERE `beklenen_karekod` > `okutulan_karekod` ORDER BY `id` DESC LIMIT 1");
		if (alis != 0) yield return new EkranSenaryosu("sayfa-mal-kabul-alis", "s:mal-kabul", new { alis = alis });
		yield return new EkranSenaryosu("sayfa-bildirim-merkezi-gubre", "s:bildirim-merkezi", new { sistem = "GUBRE_ICMAL" });
		yield return new EkranSenaryosu("sayfa-bildirim-merkezi-gts", "s:bildirim-merkezi", new { sistem = "GTS", durum = "tumu" });
		yield return new EkranSenaryosu("sayfa-vade-tahsilat-tumu", "s:vade-tahsilat", new { kapsam = "tumu" });
		// Picks the customer with the most sales rows, cancelled ones included.
		var cari = app.Db.DegerTam("SELECT `cari_id` FROM `satis` GROUP BY `cari_id` ORDER BY COUNT(*) DESC LIMIT 1");
		if (cari != 0) yield return new EkranSenaryosu("liste-cari-ciftci360", "v:cari", cari);
		// Picks the newest non-cancelled sale linked to a recete, treating a null iptal as 0.
		var receteli = app.Db.DegerTam("SELECT `id` FROM `satis` WHERE `recete_id` IS NOT NULL AND COALESCE(`iptal`, 0) = 0 ORDER BY `id` DESC LIMIT 1");
		if (receteli != 0) yield return new EkranSenaryosu("liste-satis-receteli", "v:satis", receteli);
	}
}
