// Stand-in for the maker's CY framework (not the real CY): the application (Uygulama): saves and deletes with the registered hooks, reads, settings, users, notifications and the schema's meta tables.
using System.Collections;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CY.Veri;

public class Uygulama : IDisposable
{
    public Veritabani Db { get; }
    public Kimlik Kimlik { get; } = new();
    public Davranis Davranis { get; }

    /// <summary>Every <see cref="Bildir"/> call, in order (the window shows them, a test can read them).</summary>
    public List<(string Tur, string Mesaj)> Bildirimler { get; } = new();

    public event Action<string, string>? Bildirildi;

    public Uygulama(Veritabani db, Davranis? davranis = null)
    {
        Db = db;
        Davranis = davranis ?? new Davranis();
    }

    /// <summary>Opens (or creates) the SQLite file; ":memory:" keeps the database in memory.</summary>
    public Uygulama(string dosya, Davranis? davranis = null) : this(new Veritabani(dosya), davranis) { }

    // ------------------------------------------------------------------ save / delete

    /// <summary>
    /// Saves a record with its hooks and returns its id: with an id the stored row is laid under
    /// <paramref name="veri"/>; without one the registered defaults fill empty fields; passed lines
    /// get their totals and replace the stored ones; the KaydetOnce hooks, the row and lines, the
    /// refresh and the KaydetSonra hooks run in one transaction.
    /// </summary>
    public long Kaydet(string tablo, Kayit veri, long? id = null, IEnumerable<Kayit>? kalemler = null, KaydetSecenek? sessiz = null)
    {
        var yeni = id is not > 0;
        var sonuc = Db.Islem(() =>
        {
            Kayit? eski = null;
            Kayit k;
            if (!yeni)
            {
                eski = Bul(tablo, id!.Value) ?? throw new Hata("Kayıt bulunamadı: " + Baslik("tablo", tablo) + " #" + id.Value + ".");
                k = eski.Kopya();
                foreach (var (alan, deger) in veri)
                    if (alan != "id") k[alan] = deger;
            }
            else
            {
                k = veri.Kopya();
                k.Remove("id");
                if (Davranis.Varsayilanlar.TryGetValue(tablo, out var varsayilanlar))
                    foreach (var (alan, f) in varsayilanlar)
                        if (Cevir.NullVeyaBos(k[alan]))
                            k[alan] = f(this);
            }

            var satirlar = kalemler?.Select(x => x.Kopya()).ToList();
            var kalemTablo = tablo + "_kalem";
            if (satirlar != null)
                Toplamlar(tablo, k, satirlar, kalemTablo);

            if (Davranis.KaydetOnceler.TryGetValue(tablo, out var onceler))
                foreach (var f in onceler)
                    k = f(k, eski, this, satirlar) ?? k;

            long kayitId;
            if (yeni)
                kayitId = Db.Ekle(tablo, k);
            else
            {
                kayitId = id!.Value;
                Db.Guncelle(tablo, k, kayitId);
            }

            if (satirlar != null)
                KalemleriYaz(tablo, kalemTablo, kayitId, satirlar);

            var saklanan = Bul(tablo, kayitId);
            if (saklanan != null)
                foreach (var (alan, deger) in saklanan)
                    k[alan] = deger;
            k["id"] = kayitId;

            if (Davranis.KaydetSonralar.TryGetValue(tablo, out var sonralar))
                foreach (var f in sonralar)
                    f(k, eski, this, satirlar);
            return kayitId;
        });
        if (sessiz?.Sessiz != true)
            Bildir("basari", (yeni ? "Kaydedildi: " : "Güncellendi: ") + Baslik("tablo", tablo) + " #" + sonuc + ".");
        return sonuc;
    }

    /// <summary>Line amounts (tutar) and the header's ara_toplam / kdv_toplam / genel_toplam, where those columns exist.</summary>
    void Toplamlar(string tablo, Kayit k, List<Kayit> satirlar, string kalemTablo)
    {
        var kalemKolonlari = Db.Kolonlar(kalemTablo);
        if (kalemKolonlari.Count == 0) throw new Hata(tablo + " kaydının kalem tablosu yok.");
        var tutarVar = kalemKolonlari.Contains("tutar");
        decimal ara = 0, kdv = 0;
        foreach (var s in satirlar)
        {
            var tutar = tutarVar
                ? Yuvarla(s.Ondalik("miktar") * s.Ondalik("birim_fiyat") * (1 - s.Ondalik("iskonto_yuzde") / 100m))
                : s.Ondalik("tutar");
            if (tutarVar) s["tutar"] = tutar;
            ara += tutar;
            kdv += Yuvarla(tutar * s.Ondalik("kdv_orani") / 100m);
        }
        var kolonlar = Db.Kolonlar(tablo);
        if (kolonlar.Contains("ara_toplam")) k["ara_toplam"] = Yuvarla(ara);
        if (kolonlar.Contains("kdv_toplam")) k["kdv_toplam"] = Yuvarla(kdv);
        if (kolonlar.Contains("genel_toplam")) k["genel_toplam"] = Yuvarla(ara + kdv);
    }

    static decimal Yuvarla(decimal x) => Math.Round(x, 2, MidpointRounding.AwayFromZero);

    /// <summary>Replaces the stored lines: old ones deleted, each passed line inserted with the header id
    /// (a line keeps its id when that id was one of this header's lines).</summary>
    void KalemleriYaz(string tablo, string kalemTablo, long kayitId, List<Kayit> satirlar)
    {
        var bag = tablo + "_id";
        var eskiIdler = Db.KolonTam("SELECT `id` FROM " + Db.Q(kalemTablo) + " WHERE " + Db.Q(bag) + " = ?", kayitId).ToHashSet();
        Db.Sorgu("DELETE FROM " + Db.Q(kalemTablo) + " WHERE " + Db.Q(bag) + " = ?", kayitId);
        foreach (var s in satirlar)
        {
            s[bag] = kayitId;
            var idIle = s.Id > 0 && eskiIdler.Remove(s.Id);
            if (!idIle) s.Remove("id");
            s["id"] = Db.Ekle(kalemTablo, s, idIle);
        }
    }

    /// <summary>Deletes a record: the SilOnce hooks, its lines and row, the SilSonra hooks, in one transaction.</summary>
    public void Sil(string tablo, long id)
    {
        Db.Islem(() =>
        {
            var k = Bul(tablo, id) ?? throw new Hata("Kayıt bulunamadı: " + Baslik("tablo", tablo) + " #" + id + ".");
            if (Davranis.SilOnceler.TryGetValue(tablo, out var onceler))
                foreach (var f in onceler) f(k, this);
            var kalemTablo = tablo + "_kalem";
            if (TabloVar(kalemTablo) && Db.Kolonlar(kalemTablo).Contains(tablo + "_id"))
                Db.Sorgu("DELETE FROM " + Db.Q(kalemTablo) + " WHERE " + Db.Q(tablo + "_id") + " = ?", id);
            Db.SilId(tablo, id);
            if (Davranis.SilSonralar.TryGetValue(tablo, out var sonralar))
                foreach (var f in sonralar) f(k, this);
        });
    }

    // ------------------------------------------------------------------ reads

    public Kayit? Bul(string tablo, long id) => Db.Satir("SELECT * FROM " + Db.Q(tablo) + " WHERE `id` = ?", id);

    /// <summary>Rows matching the filter, ordered by <paramref name="sira"/> (e.g. "tarih DESC"; default newest first). No ListeKosul is applied.</summary>
    public List<Kayit> Listele(string tablo, Kosul? kosul = null, string? sira = null, int limit = 1000)
    {
        var (where, p) = Where(kosul);
        var sql = "SELECT * FROM " + Db.Q(tablo) + where + " ORDER BY " + Sira(sira);
        if (limit > 0) sql += " LIMIT " + limit.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return Db.Satirlar(sql, p);
    }

    public long Say(string tablo, Kosul? kosul = null)
    {
        var (where, p) = Where(kosul);
        return Db.DegerTam("SELECT COUNT(*) FROM " + Db.Q(tablo) + where, p);
    }

    /// <summary>The lines of a record (<c>&lt;tablo&gt;_kalem</c> by <c>&lt;tablo&gt;_id</c>), in id order.</summary>
    public List<Kayit> Kalemler(string tablo, long id)
    {
        var kalemTablo = tablo + "_kalem";
        if (!TabloVar(kalemTablo)) return new List<Kayit>();
        return Db.Satirlar("SELECT * FROM " + Db.Q(kalemTablo) + " WHERE " + Db.Q(tablo + "_id") + " = ? ORDER BY `id`", id);
    }

    static readonly string[] GorunumKolonlari = { "ad", "unvan", "parsel_adi", "lot_no", "karekod", "anahtar" };

    /// <summary>The record's display name: its ad / unvan / parsel_adi / lot_no / karekod / anahtar or number column, else "#id"; "" when there is no such record.</summary>
    public string GorunumAdi(string tablo, long id)
    {
        if (id == 0 || !TabloVar(tablo)) return string.Empty;
        var k = Bul(tablo, id);
        if (k == null) return string.Empty;
        var kolon = GorunumKolonu(tablo);
        var deger = kolon == null ? string.Empty : k.Metin(kolon).Trim();
        return deger.Length > 0 ? deger : "#" + id;
    }

    /// <summary>The column that names a record of the table, or null.</summary>
    internal string? GorunumKolonu(string tablo)
    {
        var kolonlar = Db.Kolonlar(tablo);
        foreach (var k in GorunumKolonlari)
            if (kolonlar.Contains(k)) return k;
        if (kolonlar.Contains(tablo + "_no")) return tablo + "_no";
        return kolonlar.FirstOrDefault(k => k.EndsWith("_no", StringComparison.Ordinal));
    }

    /// <summary>The option's label from cy_secenek, else the value as text.</summary>
    public string Goster(string tablo, string alan, object? deger)
    {
        var metin = Cevir.Metin(deger);
        if (metin.Length == 0 || !TabloVar("cy_secenek")) return metin;
        return Db.DegerMetin("SELECT `etiket` FROM `cy_secenek` WHERE `tablo` = ? AND `alan` = ? AND `deger` = ? LIMIT 1", tablo, alan, metin) ?? metin;
    }

    /// <summary>The table's column names in order (empty when it does not exist).</summary>
    public List<string> Kolonlar(string tablo) => new(Db.Kolonlar(tablo));

    public bool TabloVar(string tablo) => Db.Kolonlar(tablo).Count > 0;

    // ------------------------------------------------------------------ meta tables

    /// <summary>A title from cy_baslik (tur 'tablo' | 'sayfa' | 'rapor' | 'alan' with kod 'tablo.alan'); falls back to kod.</summary>
    public string Baslik(string tur, string kod)
    {
        if (!TabloVar("cy_baslik")) return kod;
        var ad = Db.DegerMetin("SELECT `ad` FROM `cy_baslik` WHERE `tur` = ? AND `kod` = ? LIMIT 1", tur, kod);
        return string.IsNullOrEmpty(ad) ? kod : ad;
    }

    public List<(string Deger, string Etiket)> Secenekler(string tablo, string alan)
    {
        if (!TabloVar("cy_secenek")) return new();
        return Db.Satirlar("SELECT `deger`, `etiket` FROM `cy_secenek` WHERE `tablo` = ? AND `alan` = ? ORDER BY `sira`, rowid", tablo, alan)
            .Select(r => (r.Metin("deger"), r.Metin("etiket"))).ToList();
    }

    public List<(int No, string Ad, string Sayfa)> Islemler(string tablo)
    {
        if (!TabloVar("cy_islem")) return new();
        return Db.Satirlar("SELECT `no`, `ad`, `sayfa` FROM `cy_islem` WHERE `tablo` = ? ORDER BY `no`", tablo)
            .Select(r => ((int)r.Tam("no"), r.Metin("ad"), r.Metin("sayfa"))).ToList();
    }

    public List<(string Kod, string Ad)> Belgeler(string tablo)
    {
        if (!TabloVar("cy_belge")) return new();
        return Db.Satirlar("SELECT `kod`, `ad` FROM `cy_belge` WHERE `tablo` = ? ORDER BY rowid", tablo)
            .Select(r => (r.Metin("kod"), r.Metin("ad"))).ToList();
    }

    // ------------------------------------------------------------------ settings, users, checks

    /// <summary>The setting from the <c>ayar</c> table; <paramref name="v"/> when it is not there.</summary>
    public object? SektorAyar(string k, object? v = null)
    {
        if (!TabloVar("ayar")) return v;
        var satir = Db.Satir("SELECT `deger` FROM `ayar` WHERE `anahtar` = ?", k);
        return satir == null || satir["deger"] == null ? v : satir["deger"];
    }

    public string? Ayar(string k)
    {
        var d = SektorAyar(k);
        return d == null ? null : Cevir.Metin(d);
    }

    public void AyarYaz(string k, object? v)
    {
        var deger = v == null ? null : Cevir.Metin(v);
        if (Db.Sorgu("UPDATE `ayar` SET `deger` = ? WHERE `anahtar` = ?", deger, k) == 0)
            Db.Sorgu("INSERT INTO `ayar` (`anahtar`, `deger`) VALUES (?, ?)", k, deger);
    }

    /// <summary>Adds an active user (the password stored as a SHA-256 hash) and returns the id.</summary>
    public long KullaniciOlustur(string ad, string eposta, string parola, string rol)
    {
        var k = new Kayit
        {
            ["ad"] = ad, ["eposta"] = eposta, ["rol"] = rol, ["aktif"] = 1,
            ["parola"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(parola ?? string.Empty))).ToLowerInvariant(),
        };
        return Db.Ekle("kullanici", k);
    }

    public string? KullaniciAdi(long id) => Db.DegerMetin("SELECT `ad` FROM `kullanici` WHERE `id` = ?", id);

    /// <summary>Throws <see cref="DogrulamaHatasi"/> (not <see cref="Hata"/>) when the condition is false.</summary>
    public void Dogrula(bool kosul, string mesaj)
    {
        if (!kosul) throw new DogrulamaHatasi(mesaj);
    }

    /// <summary>A notification ("basari", "hata", "uyari", "bilgi"): kept in <see cref="Bildirimler"/> and raised as <see cref="Bildirildi"/>.</summary>
    public void Bildir(string tur, string mesaj)
    {
        Bildirimler.Add((tur, mesaj));
        Bildirildi?.Invoke(tur, mesaj);
    }

    // ------------------------------------------------------------------ filter and order

    static readonly string[] Islecler = { "!=", "<=", ">=", "<>", "<", ">", "=" };

    /// <summary>" WHERE …" (or "") and its parameters from a filter.</summary>
    internal (string Sql, object?[] Parametreler) Where(Kosul? kosul)
    {
        var p = new List<object?>();
        if (kosul == null || kosul.Count == 0) return (string.Empty, p.ToArray());
        var parcalar = new List<string>();
        foreach (var (anahtar, ham) in kosul)
        {
            var alan = anahtar.Trim();
            var islec = "=";
            foreach (var i in Islecler)
                if (alan.EndsWith(i, StringComparison.Ordinal))
                {
                    islec = i == "<>" ? "!=" : i;
                    alan = alan[..^i.Length].Trim();
                    break;
                }
            var kolon = Db.Q(alan);
            var deger = ham is string s && s == ":kullanici" ? Kimlik.KullaniciId : ham;
            if (ham is string s2 && s2 == ":kullanici" && deger == null) deger = 0L;
            if (deger is null or DBNull)
                parcalar.Add(kolon + (islec == "!=" ? " IS NOT NULL" : " IS NULL"));
            else if (deger is IEnumerable liste and not string and not byte[])
            {
                var ogeler = liste.Cast<object?>().ToList();
                if (ogeler.Count == 0)
                    parcalar.Add(islec == "!=" ? "1 = 1" : "1 = 0");
                else
                {
                    parcalar.Add(kolon + (islec == "!=" ? " NOT IN (" : " IN (") + string.Join(", ", ogeler.Select(_ => "?")) + ")");
                    p.AddRange(ogeler);
                }
            }
            else
            {
                parcalar.Add(kolon + " " + islec + " ?");
                p.Add(deger);
            }
        }
        return (" WHERE " + string.Join(" AND ", parcalar), p.ToArray());
    }

    static readonly Regex SiraParcasi = new(@"^\s*([A-Za-z_][A-Za-z0-9_]*)\s*(ASC|DESC)?\s*$", RegexOptions.IgnoreCase);

    /// <summary>ORDER BY text: bare column names quoted, anything else passed through; default "`id` DESC".</summary>
    internal string Sira(string? sira)
    {
        if (string.IsNullOrWhiteSpace(sira)) return "`id` DESC";
        return string.Join(", ", sira.Split(',').Select(parca =>
        {
            var m = SiraParcasi.Match(parca);
            if (!m.Success) return parca.Trim();
            return Db.Q(m.Groups[1].Value) + (m.Groups[2].Success ? " " + m.Groups[2].Value.ToUpperInvariant() : string.Empty);
        }));
    }

    public void Dispose()
    {
        Db.Dispose();
        GC.SuppressFinalize(this);
    }
}
