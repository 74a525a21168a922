-- TarlaBayi database schema (SQLite), embedded in the program and run once on every new database:
-- the tables and columns src/ reads and writes, column defaults, document-number triggers,
-- the default settings (ayar) and the stand-in's meta rows (option labels, titles, operations, documents).
-- Dates are TEXT yyyy-MM-dd, times yyyy-MM-dd HH:mm:ss. Money and quantities REAL. Flags INTEGER 0/1.

-- ---------------------------------------------------------------- stand-in tables
CREATE TABLE IF NOT EXISTS ayar (id INTEGER PRIMARY KEY, anahtar TEXT UNIQUE, deger TEXT);

CREATE TABLE IF NOT EXISTS kullanici (
  id INTEGER PRIMARY KEY,
  ad TEXT, eposta TEXT, parola TEXT, rol TEXT,
  aktif INTEGER DEFAULT 1
);

CREATE TABLE IF NOT EXISTS cy_baslik (tur TEXT, kod TEXT, ad TEXT, PRIMARY KEY (tur, kod));
CREATE TABLE IF NOT EXISTS cy_secenek (tablo TEXT, alan TEXT, deger TEXT, etiket TEXT, sira INTEGER, PRIMARY KEY (tablo, alan, deger));
CREATE TABLE IF NOT EXISTS cy_islem (tablo TEXT, no INTEGER, ad TEXT, sayfa TEXT, PRIMARY KEY (tablo, no));
CREATE TABLE IF NOT EXISTS cy_belge (kod TEXT PRIMARY KEY, tablo TEXT, ad TEXT);

-- ---------------------------------------------------------------- accounts, parcels
CREATE TABLE IF NOT EXISTS cari (
  id INTEGER PRIMARY KEY,
  cari_no TEXT,
  tur TEXT DEFAULT 'ciftci',
  unvan TEXT, tckn_vkn TEXT, telefon TEXT,
  il TEXT, ilce TEXT, koy_mahalle TEXT, adres TEXT,
  cks_kayitli INTEGER DEFAULT 0, cks_belge_tarihi TEXT,
  ana_urun TEXT, hasat_ayi INTEGER,
  risk_limiti REAL DEFAULT 0,
  aylik_vade_orani REAL, aylik_gecikme_orani REAL,
  son_gecikme_tahakkuk TEXT,
  varsayilan_odeme TEXT,
  tahsilat_bolgesi TEXT, tahsilatci_id INTEGER REFERENCES kullanici(id),
  iys_izni INTEGER DEFAULT 0, kvkk_onay_tarihi TEXT,
  aktif INTEGER DEFAULT 1
);

CREATE TABLE IF NOT EXISTS parsel (
  id INTEGER PRIMARY KEY,
  cari_id INTEGER,
  parsel_adi TEXT,
  il TEXT, ilce TEXT, mahalle TEXT, ada TEXT, parsel_no TEXT,
  alan_dekar REAL,
  sulama TEXT, sezon INTEGER,
  ekili_urun TEXT, cesit TEXT, ekim_tarihi TEXT, tahmini_hasat_tarihi TEXT,
  aktif INTEGER DEFAULT 1
);

-- ---------------------------------------------------------------- products, doses, lots, codes
CREATE TABLE IF NOT EXISTS urun (
  id INTEGER PRIMARY KEY,
  urun_kodu TEXT, ad TEXT,
  tur TEXT,
  barkod_gtin TEXT,
  etken_madde TEXT, formulasyon TEXT,
  gubre_tipi TEXT, nitratli_kontrollu INTEGER DEFAULT 0,
  tohum_cesit TEXT, sertifika_sinifi TEXT,
  ambalaj_miktar REAL, birim TEXT,
  pesin_satis_fiyati REAL, son_alis_fiyati REAL,
  kdv_orani REAL DEFAULT 20,
  karekod_takibi INTEGER DEFAULT 0,
  recete_zorunlu INTEGER DEFAULT 0,
  ruhsat_no TEXT, ruhsat_sahibi TEXT,
  kritik_stok REAL DEFAULT 0,
  aktif INTEGER DEFAULT 1
);

CREATE TABLE IF NOT EXISTS urun_doz (
  id INTEGER PRIMARY KEY,
  urun_id INTEGER,
  bitki TEXT, etmen_zararli TEXT,
  doz REAL, doz_birim TEXT,
  su_miktari_lt_da REAL,
  uygulama_sayisi_max INTEGER,
  bekleme_suresi_gun INTEGER
);

CREATE TABLE IF NOT EXISTS lot (
  id INTEGER PRIMARY KEY,
  urun_id INTEGER,
  lot_no TEXT,
  uretim_tarihi TEXT, skt TEXT,
  depo TEXT DEFAULT 'merkez',
  giris_miktar REAL DEFAULT 0, kalan_miktar REAL DEFAULT 0,
  alis_birim_maliyet REAL,
  sertifika_no TEXT,
  alis_id INTEGER, giris_tarihi TEXT,
  bloke INTEGER DEFAULT 0,
  durum TEXT DEFAULT 'aktif',
  aciklama TEXT
);

CREATE TABLE IF NOT EXISTS karekod (
  id INTEGER PRIMARY KEY,
  karekod TEXT, gtin TEXT, seri_no TEXT,
  urun_id INTEGER, lot_id INTEGER, alis_id INTEGER,
  durum TEXT DEFAULT 'stokta',
  satis_id INTEGER, iade_satis_id INTEGER REFERENCES satis(id), hareket_id INTEGER,
  okutma_zamani TEXT DEFAULT (datetime('now','localtime'))
);

-- ---------------------------------------------------------------- purchases
CREATE TABLE IF NOT EXISTS alis (
  id INTEGER PRIMARY KEY,
  alis_no TEXT,
  tedarikci_id INTEGER REFERENCES cari(id),
  fatura_no TEXT, fatura_tarihi TEXT DEFAULT (date('now','localtime')), irsaliye_no TEXT,
  depo TEXT DEFAULT 'merkez',
  vade_tarihi TEXT, odeme_durumu TEXT DEFAULT 'odenmedi',
  ara_toplam REAL DEFAULT 0, kdv_toplam REAL DEFAULT 0, genel_toplam REAL DEFAULT 0,
  beklenen_karekod INTEGER DEFAULT 0, okutulan_karekod INTEGER DEFAULT 0,
  bildirim_durumu TEXT DEFAULT 'gerekmez'
);

CREATE TABLE IF NOT EXISTS alis_kalem (
  id INTEGER PRIMARY KEY,
  alis_id INTEGER,
  urun_id INTEGER,
  lot_no TEXT, skt TEXT, sertifika_no TEXT, lot_id INTEGER,
  miktar REAL, birim_fiyat REAL, iskonto_yuzde REAL DEFAULT 0, kdv_orani REAL,
  tutar REAL
);

-- ---------------------------------------------------------------- prescriptions
CREATE TABLE IF NOT EXISTS recete (
  id INTEGER PRIMARY KEY,
  recete_no TEXT,
  tarih TEXT DEFAULT (date('now','localtime')),
  gecerlilik_bitis TEXT,
  cari_id INTEGER, parsel_id INTEGER,
  bitki TEXT, etmen TEXT,
  muhendis_adi TEXT, muhendis_yetki_no TEXT, kaynak TEXT,
  durum TEXT DEFAULT 'acik',
  iptal INTEGER DEFAULT 0
);

CREATE TABLE IF NOT EXISTS recete_kalem (
  id INTEGER PRIMARY KEY,
  recete_id INTEGER,
  urun_id INTEGER, etken_madde TEXT,
  doz_dekar REAL, uygulama_alani_dekar REAL,
  recete_miktar REAL, satilan_miktar REAL DEFAULT 0, kalan_miktar REAL
);

-- ---------------------------------------------------------------- sales
CREATE TABLE IF NOT EXISTS satis (
  id INTEGER PRIMARY KEY,
  satis_no TEXT,
  tarih TEXT DEFAULT (date('now','localtime')),
  tur TEXT DEFAULT 'satis',
  cari_id INTEGER, parsel_id INTEGER, recete_id INTEGER,
  koy TEXT, ilce TEXT,
  odeme_tipi TEXT,
  vade_tarihi TEXT, aylik_vade_orani REAL, vade_ay INTEGER DEFAULT 0,
  ara_toplam REAL DEFAULT 0, kdv_toplam REAL DEFAULT 0,
  vade_farki_toplam REAL DEFAULT 0, vade_farki_kdv REAL DEFAULT 0,
  genel_toplam REAL DEFAULT 0,
  odenen REAL DEFAULT 0, kalan REAL DEFAULT 0,
  doz_gerekce TEXT,
  risk_onay INTEGER DEFAULT 0, risk_onaylayan INTEGER REFERENCES kullanici(id),
  satici_id INTEGER REFERENCES kullanici(id),
  iptal INTEGER DEFAULT 0, iptal_nedeni TEXT, iptal_tarihi TEXT,
  bildirim_durumu TEXT DEFAULT 'gerekmez',
  notlar TEXT
);

CREATE TABLE IF NOT EXISTS satis_kalem (
  id INTEGER PRIMARY KEY,
  satis_id INTEGER,
  urun_id INTEGER, lot_id INTEGER,
  karekodlar TEXT,
  miktar REAL, birim_fiyat REAL, iskonto_yuzde REAL DEFAULT 0, kdv_orani REAL,
  tutar REAL,
  bekleme_suresi_gun INTEGER, onerilen REAL
);

-- ---------------------------------------------------------------- account entries, stock movements
CREATE TABLE IF NOT EXISTS cari_hareket (
  id INTEGER PRIMARY KEY,
  belge_no TEXT,
  tarih TEXT DEFAULT (date('now','localtime')),
  cari_id INTEGER,
  tur TEXT, tip TEXT,
  tutar REAL DEFAULT 0, kdv_orani REAL,
  borc REAL DEFAULT 0, alacak REAL DEFAULT 0,
  odenen REAL DEFAULT 0, kalan REAL DEFAULT 0,
  vade_tarihi TEXT,
  gecikme_bas TEXT, gecikme_bit TEXT,
  banka_komisyon_orani REAL DEFAULT 0,
  satis_id INTEGER,
  otomatik INTEGER DEFAULT 0,
  tahsil_eden_id INTEGER REFERENCES kullanici(id),
  kapatilan TEXT,
  aciklama TEXT
);

CREATE TABLE IF NOT EXISTS stok_hareket (
  id INTEGER PRIMARY KEY,
  hareket_no TEXT,
  tarih TEXT DEFAULT (date('now','localtime')),
  tur TEXT,
  urun_id INTEGER, lot_id INTEGER,
  miktar REAL,
  hedef_depo TEXT, hedef_lot_id INTEGER REFERENCES lot(id),
  tedarikci_id INTEGER REFERENCES cari(id),
  neden TEXT,
  karekodlar TEXT,
  onaylayan_id INTEGER REFERENCES kullanici(id),
  bildirim_durumu TEXT DEFAULT 'gerekmez',
  aciklama TEXT
);

-- ---------------------------------------------------------------- ministry notifications
CREATE TABLE IF NOT EXISTS bildirim (
  id INTEGER PRIMARY KEY,
  bildirim_no TEXT,
  sistem TEXT, islem TEXT,
  kaynak_tur TEXT, kaynak_id INTEGER,
  cari_id INTEGER,
  karekod_sayisi INTEGER DEFAULT 0, miktar REAL DEFAULT 0,
  olusma_zamani TEXT DEFAULT (datetime('now','localtime')),
  son_gonderim_siniri TEXT,
  durum TEXT DEFAULT 'bekliyor',
  gonderim_zamani TEXT, gonderen_id INTEGER REFERENCES kullanici(id),
  onay_kodu TEXT, hata_mesaji TEXT,
  aciklama TEXT
);

-- ---------------------------------------------------------------- field work, permits
CREATE TABLE IF NOT EXISTS saha_ziyaret (
  id INTEGER PRIMARY KEY,
  tarih TEXT DEFAULT (date('now','localtime')),
  muhendis_id INTEGER REFERENCES kullanici(id),
  cari_id INTEGER, parsel_id INTEGER,
  bitki_donemi TEXT, tespit_etmen TEXT, yogunluk TEXT,
  gozlem TEXT, oneri TEXT,
  recete_id INTEGER,
  sonraki_kontrol TEXT
);

CREATE TABLE IF NOT EXISTS uygulama_kaydi (
  id INTEGER PRIMARY KEY,
  cari_id INTEGER, parsel_id INTEGER, urun_id INTEGER, satis_id INTEGER,
  urun_doz_id INTEGER,
  uygulama_tarihi TEXT DEFAULT (date('now','localtime')),
  doz_dekar REAL, uygulanan_alan_dekar REAL,
  bekleme_suresi_gun INTEGER, guvenli_hasat_tarihi TEXT,
  uygulayan TEXT, hava_notu TEXT,
  ciftciye_bildirildi INTEGER DEFAULT 0
);

CREATE TABLE IF NOT EXISTS izin_belge (
  id INTEGER PRIMARY KEY,
  belge_tur TEXT, belge_no TEXT,
  veren_kurum TEXT, ilgili_kisi TEXT,
  baslangic TEXT, bitis TEXT,
  son_denetim_tarihi TEXT, denetim_sonucu TEXT,
  aktif INTEGER DEFAULT 1
);

-- ---------------------------------------------------------------- indexes for the frequent lookups
CREATE INDEX IF NOT EXISTS ix_parsel_cari ON parsel (cari_id);
CREATE INDEX IF NOT EXISTS ix_lot_urun ON lot (urun_id);
CREATE INDEX IF NOT EXISTS ix_karekod_kod ON karekod (karekod);
CREATE INDEX IF NOT EXISTS ix_karekod_lot ON karekod (lot_id);
CREATE INDEX IF NOT EXISTS ix_alis_kalem ON alis_kalem (alis_id);
CREATE INDEX IF NOT EXISTS ix_satis_cari ON satis (cari_id);
CREATE INDEX IF NOT EXISTS ix_satis_kalem ON satis_kalem (satis_id);
CREATE INDEX IF NOT EXISTS ix_satis_kalem_lot ON satis_kalem (lot_id);
CREATE INDEX IF NOT EXISTS ix_recete_kalem ON recete_kalem (recete_id);
CREATE INDEX IF NOT EXISTS ix_cari_hareket_cari ON cari_hareket (cari_id);
CREATE INDEX IF NOT EXISTS ix_stok_hareket_lot ON stok_hareket (lot_id);
CREATE INDEX IF NOT EXISTS ix_bildirim_kaynak ON bildirim (kaynak_tur, kaynak_id);

-- ---------------------------------------------------------------- document numbers (set only when left empty)
CREATE TRIGGER IF NOT EXISTS tr_cari_no AFTER INSERT ON cari WHEN COALESCE(NEW.cari_no, '') = ''
BEGIN UPDATE cari SET cari_no = 'C-' || printf('%06d', NEW.id) WHERE id = NEW.id; END;

CREATE TRIGGER IF NOT EXISTS tr_alis_no AFTER INSERT ON alis WHEN COALESCE(NEW.alis_no, '') = ''
BEGIN UPDATE alis SET alis_no = 'ALS-' || printf('%06d', NEW.id) WHERE id = NEW.id; END;

CREATE TRIGGER IF NOT EXISTS tr_satis_no AFTER INSERT ON satis WHEN COALESCE(NEW.satis_no, '') = ''
BEGIN UPDATE satis SET satis_no = (CASE WHEN NEW.tur = 'iade' THEN 'IAD-' ELSE 'SAT-' END) || printf('%06d', NEW.id) WHERE id = NEW.id; END;

CREATE TRIGGER IF NOT EXISTS tr_cari_hareket_no AFTER INSERT ON cari_hareket WHEN COALESCE(NEW.belge_no, '') = ''
BEGIN UPDATE cari_hareket SET belge_no = (CASE NEW.tur WHEN 'vade_farki' THEN 'VDF-' WHEN 'tahsilat' THEN 'THS-' WHEN 'odeme' THEN 'ODM-'
  WHEN 'devir_borc' THEN 'DVR-' WHEN 'devir_alacak' THEN 'DVR-' ELSE 'CH-' END) || printf('%06d', NEW.id) WHERE id = NEW.id; END;

CREATE TRIGGER IF NOT EXISTS tr_stok_hareket_no AFTER INSERT ON stok_hareket WHEN COALESCE(NEW.hareket_no, '') = ''
BEGIN UPDATE stok_hareket SET hareket_no = 'STH-' || printf('%06d', NEW.id) WHERE id = NEW.id; END;

CREATE TRIGGER IF NOT EXISTS tr_bildirim_no AFTER INSERT ON bildirim WHEN COALESCE(NEW.bildirim_no, '') = ''
BEGIN UPDATE bildirim SET bildirim_no = 'BLD-' || printf('%06d', NEW.id) WHERE id = NEW.id; END;

-- ---------------------------------------------------------------- settings
INSERT OR IGNORE INTO ayar (anahtar, deger) VALUES
 ('firma_adi', ''),
 ('vade_orani', '3'),
 ('gecikme_orani', '4'),
 ('vade_farki_kdv', '20'),
 ('kart_komisyon', '2'),
 ('skt_uyari_gun', '30'),
 ('max_iskonto', '5'),
 ('risk_gecikme_gun', '90'),
 ('toptanci_izni', '0'),
 ('gubre_ckssiz_engel', '0'),
 ('bildirim_suresi_saat', '24'),
 ('recete_etkenler', 'abamectin,acetamiprid,pyriproxyfen');

-- ---------------------------------------------------------------- record operations and documents
INSERT OR IGNORE INTO cy_islem (tablo, no, ad, sayfa) VALUES ('cari', 0, 'Hızlı satış', 'hizli-satis');

INSERT OR IGNORE INTO cy_belge (kod, tablo, ad) VALUES
 ('makbuz', 'cari_hareket', 'Tahsilat makbuzu'),
 ('satis-fisi', 'satis', 'Satış fişi'),
 ('cari-ekstre', 'cari', 'Cari hesap ekstresi');

-- ---------------------------------------------------------------- titles
INSERT OR IGNORE INTO cy_baslik (tur, kod, ad) VALUES
 ('tablo', 'cari', 'Çiftçiler ve cariler'),
 ('tablo', 'parsel', 'Parseller'),
 ('tablo', 'urun', 'Ürünler'),
 ('tablo', 'urun_doz', 'Ürün dozları'),
 ('tablo', 'lot', 'Lotlar'),
 ('tablo', 'karekod', 'Karekodlar'),
 ('tablo', 'alis', 'Alış faturaları'),
 ('tablo', 'alis_kalem', 'Alış kalemleri'),
 ('tablo', 'satis', 'Satışlar'),
 ('tablo', 'satis_kalem', 'Satış kalemleri'),
 ('tablo', 'recete', 'B-Reçeteler'),
 ('tablo', 'recete_kalem', 'Reçete kalemleri'),
 ('tablo', 'cari_hareket', 'Cari hareketler'),
 ('tablo', 'stok_hareket', 'Stok hareketleri'),
 ('tablo', 'bildirim', 'Bakanlık bildirimleri'),
 ('tablo', 'saha_ziyaret', 'Saha ziyaretleri'),
 ('tablo', 'uygulama_kaydi', 'Uygulama kayıtları'),
 ('tablo', 'izin_belge', 'İzin ve belgeler'),
 ('tablo', 'kullanici', 'Kullanıcılar'),
 ('tablo', 'ayar', 'Ayarlar'),
 ('sayfa', 'hizli-satis', 'Hızlı satış'),
 ('sayfa', 'mal-kabul', 'Mal kabul (karekod okutma)'),
 ('sayfa', 'bildirim-merkezi', 'Bakanlık bildirim merkezi'),
 ('sayfa', 'vade-tahsilat', 'Vade ve tahsilat'),
 ('rapor', 'alacak-yaslandirma', 'Alacak yaşlandırma'),
 ('rapor', 'gubre-icmal', 'Gübre satış-stok icmali'),
 ('rapor', 'skt-lot', 'SKT yaklaşan lotlar'),
 ('rapor', 'urun-karlilik', 'Ürün kârlılığı');

-- ---------------------------------------------------------------- option labels
INSERT OR IGNORE INTO cy_secenek (tablo, alan, deger, etiket, sira) VALUES
 ('cari', 'tur', 'ciftci', 'Çiftçi', 1),
 ('cari', 'tur', 'muhafaza_deposu', 'Ürün muhafaza deposu', 2),
 ('cari', 'tur', 'toptanci_bayi', 'Toptancı bayi', 3),
 ('cari', 'tur', 'tedarikci', 'Tedarikçi', 4),

 ('cari', 'varsayilan_odeme', 'nakit', 'Nakit', 1),
 ('cari', 'varsayilan_odeme', 'kredi_karti', 'Kredi kartı', 2),
 ('cari', 'varsayilan_odeme', 'tarim_karti', 'Tarım kartı', 3),
 ('cari', 'varsayilan_odeme', 'havale', 'Havale / EFT', 4),
 ('cari', 'varsayilan_odeme', 'hasat_vadeli', 'Hasat vadeli (veresiye)', 5),
 ('cari', 'varsayilan_odeme', 'senet', 'Senetli vadeli', 6),

 ('satis', 'odeme_tipi', 'nakit', 'Nakit', 1),
 ('satis', 'odeme_tipi', 'kredi_karti', 'Kredi kartı', 2),
 ('satis', 'odeme_tipi', 'tarim_karti', 'Tarım kartı', 3),
 ('satis', 'odeme_tipi', 'havale', 'Havale / EFT', 4),
 ('satis', 'odeme_tipi', 'hasat_vadeli', 'Hasat vadeli (veresiye)', 5),
 ('satis', 'odeme_tipi', 'senet', 'Senetli vadeli', 6),

 ('cari', 'hasat_ayi', '1', 'Ocak', 1),
 ('cari', 'hasat_ayi', '2', 'Şubat', 2),
 ('cari', 'hasat_ayi', '3', 'Mart', 3),
 ('cari', 'hasat_ayi', '4', 'Nisan', 4),
 ('cari', 'hasat_ayi', '5', 'Mayıs', 5),
 ('cari', 'hasat_ayi', '6', 'Haziran', 6),
 ('cari', 'hasat_ayi', '7', 'Temmuz', 7),
 ('cari', 'hasat_ayi', '8', 'Ağustos', 8),
 ('cari', 'hasat_ayi', '9', 'Eylül', 9),
 ('cari', 'hasat_ayi', '10', 'Ekim', 10),
 ('cari', 'hasat_ayi', '11', 'Kasım', 11),
 ('cari', 'hasat_ayi', '12', 'Aralık', 12),

 ('cari', 'ana_urun', 'bugday', 'Buğday', 1),
 ('cari', 'ana_urun', 'arpa', 'Arpa', 2),
 ('cari', 'ana_urun', 'misir', 'Mısır', 3),
 ('cari', 'ana_urun', 'pamuk', 'Pamuk', 4),
 ('cari', 'ana_urun', 'aycicegi', 'Ayçiçeği', 5),
 ('cari', 'ana_urun', 'soya', 'Soya', 6),
 ('cari', 'ana_urun', 'seker_pancari', 'Şeker pancarı', 7),
 ('cari', 'ana_urun', 'narenciye', 'Narenciye', 8),
 ('cari', 'ana_urun', 'uzum', 'Üzüm', 9),
 ('cari', 'ana_urun', 'zeytin', 'Zeytin', 10),
 ('cari', 'ana_urun', 'findik', 'Fındık', 11),
 ('cari', 'ana_urun', 'domates', 'Domates', 12),
 ('cari', 'ana_urun', 'biber', 'Biber', 13),
 ('cari', 'ana_urun', 'hiyar', 'Hıyar', 14),
 ('cari', 'ana_urun', 'karpuz', 'Karpuz', 15),
 ('cari', 'ana_urun', 'meyve', 'Diğer meyve', 16),
 ('cari', 'ana_urun', 'diger', 'Diğer', 17),

 ('parsel', 'ekili_urun', 'bugday', 'Buğday', 1),
 ('parsel', 'ekili_urun', 'arpa', 'Arpa', 2),
 ('parsel', 'ekili_urun', 'misir', 'Mısır', 3),
 ('parsel', 'ekili_urun', 'pamuk', 'Pamuk', 4),
 ('parsel', 'ekili_urun', 'aycicegi', 'Ayçiçeği', 5),
 ('parsel', 'ekili_urun', 'soya', 'Soya', 6),
 ('parsel', 'ekili_urun', 'seker_pancari', 'Şeker pancarı', 7),
 ('parsel', 'ekili_urun', 'narenciye', 'Narenciye', 8),
 ('parsel', 'ekili_urun', 'uzum', 'Üzüm', 9),
 ('parsel', 'ekili_urun', 'zeytin', 'Zeytin', 10),
 ('parsel', 'ekili_urun', 'findik', 'Fındık', 11),
 ('parsel', 'ekili_urun', 'domates', 'Domates', 12),
 ('parsel', 'ekili_urun', 'biber', 'Biber', 13),
 ('parsel', 'ekili_urun', 'hiyar', 'Hıyar', 14),
 ('parsel', 'ekili_urun', 'karpuz', 'Karpuz', 15),
 ('parsel', 'ekili_urun', 'meyve', 'Diğer meyve', 16),
 ('parsel', 'ekili_urun', 'diger', 'Diğer', 17),

 ('urun_doz', 'bitki', 'bugday', 'Buğday', 1),
 ('urun_doz', 'bitki', 'arpa', 'Arpa', 2),
 ('urun_doz', 'bitki', 'misir', 'Mısır', 3),
 ('urun_doz', 'bitki', 'pamuk', 'Pamuk', 4),
 ('urun_doz', 'bitki', 'aycicegi', 'Ayçiçeği', 5),
 ('urun_doz', 'bitki', 'soya', 'Soya', 6),
 ('urun_doz', 'bitki', 'seker_pancari', 'Şeker pancarı', 7),
 ('urun_doz', 'bitki', 'narenciye', 'Narenciye', 8),
 ('urun_doz', 'bitki', 'uzum', 'Üzüm', 9),
 ('urun_doz', 'bitki', 'zeytin', 'Zeytin', 10),
 ('urun_doz', 'bitki', 'findik', 'Fındık', 11),
 ('urun_doz', 'bitki', 'domates', 'Domates', 12),
 ('urun_doz', 'bitki', 'biber', 'Biber', 13),
 ('urun_doz', 'bitki', 'hiyar', 'Hıyar', 14),
 ('urun_doz', 'bitki', 'karpuz', 'Karpuz', 15),
 ('urun_doz', 'bitki', 'meyve', 'Diğer meyve', 16),
 ('urun_doz', 'bitki', 'diger', 'Diğer', 17),

 ('recete', 'bitki', 'bugday', 'Buğday', 1),
 ('recete', 'bitki', 'arpa', 'Arpa', 2),
 ('recete', 'bitki', 'misir', 'Mısır', 3),
 ('recete', 'bitki', 'pamuk', 'Pamuk', 4),
 ('recete', 'bitki', 'aycicegi', 'Ayçiçeği', 5),
 ('recete', 'bitki', 'soya', 'Soya', 6),
 ('recete', 'bitki', 'seker_pancari', 'Şeker pancarı', 7),
 ('recete', 'bitki', 'narenciye', 'Narenciye', 8),
 ('recete', 'bitki', 'uzum', 'Üzüm', 9),
 ('recete', 'bitki', 'zeytin', 'Zeytin', 10),
 ('recete', 'bitki', 'findik', 'Fındık', 11),
 ('recete', 'bitki', 'domates', 'Domates', 12),
 ('recete', 'bitki', 'biber', 'Biber', 13),
 ('recete', 'bitki', 'hiyar', 'Hıyar', 14),
 ('recete', 'bitki', 'karpuz', 'Karpuz', 15),
 ('recete', 'bitki', 'meyve', 'Diğer meyve', 16),
 ('recete', 'bitki', 'diger', 'Diğer', 17),

 ('parsel', 'sulama', 'damla', 'Damla sulama', 1),
 ('parsel', 'sulama', 'yagmurlama', 'Yağmurlama', 2),
 ('parsel', 'sulama', 'salma', 'Salma / karık', 3),
 ('parsel', 'sulama', 'kuru', 'Kuru (sulamasız)', 4),

 ('cari_hareket', 'tur', 'tahsilat', 'Tahsilat', 1),
 ('cari_hareket', 'tur', 'odeme', 'Ödeme', 2),
 ('cari_hareket', 'tur', 'vade_farki', 'Gecikme vade farkı', 3),
 ('cari_hareket', 'tur', 'devir_borc', 'Devir (borç)', 4),
 ('cari_hareket', 'tur', 'devir_alacak', 'Devir (alacak)', 5),
 ('cari_hareket', 'tur', 'indirim', 'İndirim / mahsup', 6),

 ('cari_hareket', 'tip', 'nakit', 'Nakit', 1),
 ('cari_hareket', 'tip', 'kredi_karti', 'Kredi kartı', 2),
 ('cari_hareket', 'tip', 'tarim_karti', 'Tarım kartı', 3),
 ('cari_hareket', 'tip', 'havale', 'Havale / EFT', 4),
 ('cari_hareket', 'tip', 'mahsul_mahsup', 'Mahsul mahsubu', 5),
 ('cari_hareket', 'tip', 'senet', 'Senet', 6),
 ('cari_hareket', 'tip', 'cek', 'Çek', 7),

 ('urun', 'tur', 'bku', 'Bitki koruma ürünü', 1),
 ('urun', 'tur', 'gubre', 'Gübre', 2),
 ('urun', 'tur', 'tohum', 'Tohum', 3),
 ('urun', 'tur', 'yaprak_gubresi', 'Yaprak gübresi / biyostimülan', 4),
 ('urun', 'tur', 'diger', 'Ekipman / diğer', 5),

 ('urun', 'gubre_tipi', 'azotlu', 'Azotlu', 1),
 ('urun', 'gubre_tipi', 'fosforlu', 'Fosforlu', 2),
 ('urun', 'gubre_tipi', 'potasli', 'Potaslı', 3),
 ('urun', 'gubre_tipi', 'kompoze', 'Kompoze', 4),
 ('urun', 'gubre_tipi', 'organik', 'Organik', 5),
 ('urun', 'gubre_tipi', 'sivi', 'Sıvı', 6),
 ('urun', 'gubre_tipi', 'mikro_element', 'Mikro element', 7),

 ('urun', 'birim', 'lt', 'Litre', 1),
 ('urun', 'birim', 'ml', 'Mililitre', 2),
 ('urun', 'birim', 'kg', 'Kilogram', 3),
 ('urun', 'birim', 'g', 'Gram', 4),
 ('urun', 'birim', 'adet', 'Adet', 5),

 ('urun_doz', 'doz_birim', 'ml_da', 'ml/da', 1),
 ('urun_doz', 'doz_birim', 'g_da', 'g/da', 2),
 ('urun_doz', 'doz_birim', 'kg_da', 'kg/da', 3),
 ('urun_doz', 'doz_birim', 'ml_100lt', 'ml/100 lt', 4),
 ('urun_doz', 'doz_birim', 'g_100lt', 'g/100 lt', 5),

 ('lot', 'depo', 'merkez', 'Merkez depo', 1),
 ('lot', 'depo', 'sube', 'Şube deposu', 2),
 ('lot', 'depo', 'dis_depo', 'Dış depo', 3),
 ('alis', 'depo', 'merkez', 'Merkez depo', 1),
 ('alis', 'depo', 'sube', 'Şube deposu', 2),
 ('alis', 'depo', 'dis_depo', 'Dış depo', 3),
 ('stok_hareket', 'hedef_depo', 'merkez', 'Merkez depo', 1),
 ('stok_hareket', 'hedef_depo', 'sube', 'Şube deposu', 2),
 ('stok_hareket', 'hedef_depo', 'dis_depo', 'Dış depo', 3),

 ('lot', 'durum', 'aktif', 'Aktif', 1),
 ('lot', 'durum', 'tukendi', 'Tükendi', 2),
 ('lot', 'durum', 'blokeli', 'Blokeli', 3),

 ('karekod', 'durum', 'stokta', 'Stokta', 1),
 ('karekod', 'durum', 'satildi', 'Satıldı', 2),
 ('karekod', 'durum', 'iade_alindi', 'İade alındı (satılabilir)', 3),
 ('karekod', 'durum', 'fire', 'Fire / deaktive', 4),
 ('karekod', 'durum', 'tedarikciye_iade', 'Tedarikçiye iade', 5),

 ('alis', 'odeme_durumu', 'odenmedi', 'Ödenmedi', 1),
 ('alis', 'odeme_durumu', 'kismi', 'Kısmen ödendi', 2),
 ('alis', 'odeme_durumu', 'odendi', 'Ödendi', 3),

 ('alis', 'bildirim_durumu', 'gerekmez', 'Bildirim gerekmez', 1),
 ('alis', 'bildirim_durumu', 'bekliyor', 'Bekliyor', 2),
 ('alis', 'bildirim_durumu', 'hata', 'Hatalı', 3),
 ('alis', 'bildirim_durumu', 'tamam', 'Tamam', 4),
 ('satis', 'bildirim_durumu', 'gerekmez', 'Bildirim gerekmez', 1),
 ('satis', 'bildirim_durumu', 'bekliyor', 'Bekliyor', 2),
 ('satis', 'bildirim_durumu', 'hata', 'Hatalı', 3),
 ('satis', 'bildirim_durumu', 'tamam', 'Tamam', 4),
 ('stok_hareket', 'bildirim_durumu', 'gerekmez', 'Bildirim gerekmez', 1),
 ('stok_hareket', 'bildirim_durumu', 'bekliyor', 'Bekliyor', 2),
 ('stok_hareket', 'bildirim_durumu', 'hata', 'Hatalı', 3),
 ('stok_hareket', 'bildirim_durumu', 'tamam', 'Tamam', 4),

 ('satis', 'tur', 'satis', 'Satış', 1),
 ('satis', 'tur', 'iade', 'İade', 2),

 ('recete', 'durum', 'acik', 'Açık', 1),
 ('recete', 'durum', 'kismi', 'Kısmi karşılandı', 2),
 ('recete', 'durum', 'tamamlandi', 'Tamamlandı', 3),
 ('recete', 'durum', 'suresi_doldu', 'Süresi doldu', 4),
 ('recete', 'durum', 'iptal', 'İptal', 5),

 ('recete', 'kaynak', 'bayi_muhendisi', 'Bayi ziraat mühendisi', 1),
 ('recete', 'kaynak', 'serbest_muhendis', 'Serbest ziraat mühendisi', 2),

 ('stok_hareket', 'tur', 'fire_deaktivasyon', 'Fire / deaktivasyon', 1),
 ('stok_hareket', 'tur', 'imha', 'İmha', 2),
 ('stok_hareket', 'tur', 'tedarikciye_iade', 'Tedarikçiye iade', 3),
 ('stok_hareket', 'tur', 'depo_transfer', 'Depolar arası transfer', 4),
 ('stok_hareket', 'tur', 'sayim_farki', 'Sayım farkı', 5),

 ('stok_hareket', 'neden', 'skt_gecti', 'SKT geçti', 1),
 ('stok_hareket', 'neden', 'hasarli', 'Hasarlı ambalaj', 2),
 ('stok_hareket', 'neden', 'sayim', 'Sayım', 3),
 ('stok_hareket', 'neden', 'sevkiyat', 'Sevkiyat', 4),
 ('stok_hareket', 'neden', 'diger', 'Diğer', 5),

 ('bildirim', 'durum', 'bekliyor', 'Bekliyor', 1),
 ('bildirim', 'durum', 'disa_aktarildi', 'Dışa aktarıldı', 2),
 ('bildirim', 'durum', 'onaylandi', 'Onaylandı', 3),
 ('bildirim', 'durum', 'hata', 'Hatalı', 4),
 ('bildirim', 'durum', 'iptal', 'İptal', 5),

 ('bildirim', 'sistem', 'BKUTS', 'BKÜTS', 1),
 ('bildirim', 'sistem', 'GTS', 'GTS (gübre)', 2),
 ('bildirim', 'sistem', 'B_RECETE', 'B-Reçete', 3),
 ('bildirim', 'sistem', 'TOBIS', 'TOBİS (tohum)', 4),
 ('bildirim', 'sistem', 'GUBRE_ICMAL', 'Gübre icmali', 5),

 ('bildirim', 'islem', 'mal_alim', 'Mal alım', 1),
 ('bildirim', 'islem', 'satis', 'Satış', 2),
 ('bildirim', 'islem', 'satis_iptal', 'Satış iptali', 3),
 ('bildirim', 'islem', 'iade', 'İade', 4),
 ('bildirim', 'islem', 'fire_deaktivasyon', 'Fire / deaktivasyon', 5),
 ('bildirim', 'islem', 'transfer', 'Depolar arası transfer', 6),
 ('bildirim', 'islem', 'recete_karsilama', 'Reçete karşılama', 7),
 ('bildirim', 'islem', 'aylik_icmal', 'Aylık icmal', 8),
 ('bildirim', 'islem', 'beyan', 'Beyan', 9),

 ('bildirim', 'kaynak_tur', 'satis', 'Satış', 1),
 ('bildirim', 'kaynak_tur', 'alis', 'Alış', 2),
 ('bildirim', 'kaynak_tur', 'stok_hareket', 'Stok hareketi', 3),
 ('bildirim', 'kaynak_tur', 'donem', 'Dönem', 4),
 ('bildirim', 'kaynak_tur', 'elle', 'Elle girilen', 5),

 ('izin_belge', 'belge_tur', 'bku_bayi_izin', 'BKÜ bayi izin belgesi', 1),
 ('izin_belge', 'belge_tur', 'sorumlu_yonetici_sozlesmesi', 'Sorumlu yönetici sözleşmesi', 2),
 ('izin_belge', 'belge_tur', 'gubre_bayi_kaydi', 'Gübre bayi kaydı', 3),
 ('izin_belge', 'belge_tur', 'tohumluk_bayi_belgesi', 'Tohumluk bayi belgesi', 4),
 ('izin_belge', 'belge_tur', 'depo_uygunluk', 'Depo uygunluk (itfaiye) raporu', 5),
 ('izin_belge', 'belge_tur', 'denetim', 'Denetim tutanağı', 6),

 ('saha_ziyaret', 'yogunluk', 'dusuk', 'Düşük', 1),
 ('saha_ziyaret', 'yogunluk', 'orta', 'Orta', 2),
 ('saha_ziyaret', 'yogunluk', 'yuksek', 'Yüksek', 3),

 ('saha_ziyaret', 'bitki_donemi', 'ekim_cikis', 'Ekim / çıkış', 1),
 ('saha_ziyaret', 'bitki_donemi', 'vejetatif', 'Vejetatif gelişme', 2),
 ('saha_ziyaret', 'bitki_donemi', 'ciceklenme', 'Çiçeklenme', 3),
 ('saha_ziyaret', 'bitki_donemi', 'meyve_tutumu', 'Meyve tutumu', 4),
 ('saha_ziyaret', 'bitki_donemi', 'olgunlasma', 'Olgunlaşma', 5),
 ('saha_ziyaret', 'bitki_donemi', 'hasat_oncesi', 'Hasat öncesi', 6),

 ('kullanici', 'rol', 'yonetici', 'Yönetici', 1),
 ('kullanici', 'rol', 'satis', 'Satış personeli', 2),
 ('kullanici', 'rol', 'muhendis', 'Ziraat mühendisi', 3),
 ('kullanici', 'rol', 'muhasebe', 'Muhasebe', 4),
 ('kullanici', 'rol', 'depo', 'Depo', 5),
 ('kullanici', 'rol', 'saha_tahsilatci', 'Saha tahsilatçısı', 6);
