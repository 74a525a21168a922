// Stand-in for the maker's CY framework (not the real CY): the database (SQLite through Microsoft.Data.Sqlite); given SQL runs as written, each `?` becomes a numbered parameter.
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;

namespace CY.Veri;

/// <summary>
/// One SQLite connection. Values go as parameters: decimals as REAL, dates as text, bool as 0/1,
/// null as NULL; values read back are long (INTEGER), double (REAL), string (TEXT) or null.
/// </summary>
public class Veritabani : IDisposable
{
    readonly SqliteConnection _baglanti;
    readonly Dictionary<string, List<string>> _kolonlar = new(StringComparer.OrdinalIgnoreCase);
    int _derinlik;

    /// <summary>The database file (":memory:" for a database kept in memory).</summary>
    public string Dosya { get; }

    public Veritabani(string dosya)
    {
        Dosya = dosya;
        var b = new SqliteConnectionStringBuilder { DataSource = dosya, Pooling = false, ForeignKeys = false };
        _baglanti = new SqliteConnection(b.ToString());
        _baglanti.Open();
    }

    /// <summary>A name in backticks.</summary>
    public string Q(string ad) => "`" + (ad ?? string.Empty).Replace("`", "``") + "`";

    public Kayit? Satir(string sql, params object?[] p) => Oku(sql, p, 1).FirstOrDefault();

    public List<Kayit> Satirlar(string sql, params object?[] p) => Oku(sql, p, int.MaxValue);

    /// <summary>The first column of every row.</summary>
    public List<object> Kolon(string sql, params object?[] p)
    {
        var liste = new List<object>();
        using var k = Komut(sql, p);
        using var r = k.ExecuteReader();
        while (r.Read()) liste.Add(r.IsDBNull(0) ? null! : r.GetValue(0));
        return liste;
    }

    public List<long> KolonTam(string sql, params object?[] p) => Kolon(sql, p).Select(Cevir.Tam).ToList();

    /// <summary>The first value of the first row as text; null when there is no row or the value is NULL.</summary>
    public string? DegerMetin(string sql, params object?[] p)
    {
        var v = Deger(sql, p);
        return v == null ? null : Cevir.Metin(v);
    }

    /// <summary>The first value of the first row as a whole number; 0 when there is none.</summary>
    public long DegerTam(string sql, params object?[] p) => Cevir.Tam(Deger(sql, p));

    /// <summary>The first value of the first row as a decimal; 0 when there is none.</summary>
    public decimal DegerOndalik(string sql, params object?[] p) => Cevir.Ondalik(Deger(sql, p));

    /// <summary>Runs a statement (or a script); returns the number of rows changed.</summary>
    public int Sorgu(string sql, params object?[] p)
    {
        using var k = Komut(sql, p);
        var n = k.ExecuteNonQuery();
        if (sql.Contains("CREATE", StringComparison.OrdinalIgnoreCase) || sql.Contains("ALTER", StringComparison.OrdinalIgnoreCase)
            || sql.Contains("DROP", StringComparison.OrdinalIgnoreCase))
            _kolonlar.Clear();
        return n;
    }

    /// <summary>Writes the keys of <paramref name="veri"/> that are columns of the table to row <paramref name="id"/>.</summary>
    public void Guncelle(string tablo, Kayit veri, long id)
    {
        var kolonlar = KolonlarVar(tablo);
        var alanlar = veri.Keys.Where(k => k != "id" && kolonlar.Contains(k)).ToList();
        if (alanlar.Count == 0) return;
        var p = alanlar.Select(a => veri[a]).Append(id).ToArray();
        Sorgu("UPDATE " + Q(tablo) + " SET " + string.Join(", ", alanlar.Select(a => Q(a) + " = ?")) + " WHERE `id` = ?", p);
    }

    /// <summary>Deletes one row (no hooks, no lines).</summary>
    public void SilId(string tablo, long id) => Sorgu("DELETE FROM " + Q(tablo) + " WHERE `id` = ?", id);

    /// <summary>Runs the action in a transaction; nested calls use savepoints on the same connection.
    /// Any exception rolls back this level and is thrown on.</summary>
    public void Islem(Action a) => Islem<bool>(() => { a(); return true; });

    internal T Islem<T>(Func<T> f)
    {
        _derinlik++;
        var ad = "cy" + _derinlik.ToString(CultureInfo.InvariantCulture);
        try
        {
            Calistir("SAVEPOINT " + ad);
            try
            {
                var sonuc = f();
                Calistir("RELEASE " + ad);
                return sonuc;
            }
            catch
            {
                try
                {
                    Calistir("ROLLBACK TO " + ad);
                    Calistir("RELEASE " + ad);
                }
                catch (SqliteException)
                {
                    // The rollback itself failed; the original exception is the one that matters.
                }
                throw;
            }
        }
        finally
        {
            _derinlik--;
        }
    }

    /// <summary>Inserts the keys of <paramref name="veri"/> that are columns (id only when <paramref name="idIle"/>); returns the new id.</summary>
    internal long Ekle(string tablo, Kayit veri, bool idIle = false)
    {
        var kolonlar = KolonlarVar(tablo);
        var alanlar = veri.Keys.Where(k => (idIle || k != "id") && kolonlar.Contains(k)).ToList();
        if (alanlar.Count == 0)
            Sorgu("INSERT INTO " + Q(tablo) + " DEFAULT VALUES");
        else
            Sorgu("INSERT INTO " + Q(tablo) + " (" + string.Join(", ", alanlar.Select(Q)) + ") VALUES (" +
                  string.Join(", ", alanlar.Select(_ => "?")) + ")", alanlar.Select(a => veri[a]).ToArray());
        return DegerTam("SELECT last_insert_rowid()");
    }

    /// <summary>The table's column names in order (empty when the table does not exist).</summary>
    internal List<string> Kolonlar(string tablo)
    {
        if (!_kolonlar.TryGetValue(tablo, out var liste))
        {
            liste = Kolon("SELECT `name` FROM pragma_table_info(?)", tablo).Select(Cevir.Metin).ToList();
            _kolonlar[tablo] = liste;
        }
        return liste;
    }

    HashSet<string> KolonlarVar(string tablo)
    {
        var kolonlar = Kolonlar(tablo);
        if (kolonlar.Count == 0) throw new Hata("Tablo bulunamadı: " + tablo);
        return new HashSet<string>(kolonlar, StringComparer.OrdinalIgnoreCase);
    }

    object? Deger(string sql, object?[]? p)
    {
        using var k = Komut(sql, p);
        using var r = k.ExecuteReader();
        return r.Read() && r.FieldCount > 0 && !r.IsDBNull(0) ? r.GetValue(0) : null;
    }

    List<Kayit> Oku(string sql, object?[]? p, int sinir)
    {
        var liste = new List<Kayit>();
        using var k = Komut(sql, p);
        using var r = k.ExecuteReader();
        while (liste.Count < sinir && r.Read())
        {
            var kayit = new Kayit();
            for (var i = 0; i < r.FieldCount; i++)
                kayit[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
            liste.Add(kayit);
        }
        return liste;
    }

    void Calistir(string sql)
    {
        using var k = _baglanti.CreateCommand();
        k.CommandText = sql;
        k.ExecuteNonQuery();
    }

    SqliteCommand Komut(string sql, object?[]? p)
    {
        // A lone null argument arrives as a null array: it is one NULL parameter.
        p ??= new object?[] { null };
        var k = _baglanti.CreateCommand();
        k.CommandText = Yertutucular(sql);
        for (var i = 0; i < p.Length; i++)
            k.Parameters.AddWithValue("@p" + i.ToString(CultureInfo.InvariantCulture), Baglanacak(p[i]));
        return k;
    }

    /// <summary>Turns each `?` outside quotes and comments into @p0, @p1 ….</summary>
    static string Yertutucular(string sql)
    {
        if (!sql.Contains('?')) return sql;
        var sb = new StringBuilder(sql.Length + 16);
        var n = 0;
        for (var i = 0; i < sql.Length; i++)
        {
            var c = sql[i];
            if (c is '\'' or '"' or '`')
            {
                var son = sql.IndexOf(c, i + 1);
                if (son < 0) son = sql.Length - 1;
                sb.Append(sql, i, son - i + 1);
                i = son;
            }
            else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
            {
                var son = sql.IndexOf('\n', i);
                if (son < 0) son = sql.Length - 1;
                sb.Append(sql, i, son - i + 1);
                i = son;
            }
            else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
            {
                var son = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                son = son < 0 ? sql.Length - 1 : son + 1;
                sb.Append(sql, i, son - i + 1);
                i = son;
            }
            else if (c == '?')
                sb.Append("@p").Append(n++.ToString(CultureInfo.InvariantCulture));
            else
                sb.Append(c);
        }
        return sb.ToString();
    }

    static object Baglanacak(object? v) => v switch
    {
        null or DBNull => DBNull.Value,
        string s => s,
        decimal m => (double)m,
        double d => d,
        float f => (double)f,
        bool b => b ? 1L : 0L,
        long or int or short or byte or sbyte or ushort or uint => Convert.ToInt64(v, CultureInfo.InvariantCulture),
        ulong u => u <= long.MaxValue ? (long)u : (double)u,
        DateTime or DateOnly => Cevir.Metin(v),
        DateTimeOffset o => o.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        Enum e => Convert.ToInt64(e, CultureInfo.InvariantCulture),
        byte[] b => b,
        _ => Cevir.Metin(v),
    };

    public void Dispose()
    {
        _baglanti.Dispose();
        GC.SuppressFinalize(this);
    }
}
