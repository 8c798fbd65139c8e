// Stand-in for SQL Server: the databases of the server, one SQLite file each in the data folder;
// master keeps the list of databases.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public sealed class Depo
{
    private readonly string _klasor;
    private readonly object _kilit = new();

    public Depo(string klasor)
    {
        _klasor = Path.GetFullPath(klasor);
        Directory.CreateDirectory(_klasor);
        using var c = Ac("master");
        Komut(c, "CREATE TABLE IF NOT EXISTS __veritabanlari (ad TEXT PRIMARY KEY COLLATE NOCASE, kimlik INTEGER NOT NULL, dosya TEXT NOT NULL)");
    }

    public string Klasor => _klasor;

    private static void Komut(SqliteConnection c, string sql)
    {
        using var k = c.CreateCommand();
        k.CommandText = sql;
        k.ExecuteNonQuery();
    }

    /// <summary>Sunucudaki veritabanları (sistem veritabanları dahil), kimlik sırasıyla.</summary>
    private List<(string Ad, int Kimlik)>? _liste;

    public List<(string Ad, int Kimlik)> Liste()
    {
        lock (_kilit)
        {
            if (_liste != null) return _liste;
            var l = new List<(string, int)> { ("master", 1), ("tempdb", 2), ("model", 3), ("msdb", 4) };
            using var c = Ac("master");
            using var k = c.CreateCommand();
            k.CommandText = "SELECT ad, kimlik FROM __veritabanlari ORDER BY kimlik";
            using var r = k.ExecuteReader();
            while (r.Read()) l.Add((r.GetString(0), r.GetInt32(1)));
            return _liste = l;
        }
    }

    /// <summary>Adın sunucudaki yazılışı; yoksa null. Karşılaştırma büyük/küçük harf duyarsız.</summary>
    public string? Bul(string? ad) =>
        ad is null ? null : Liste().Where(x => x.Ad.Equals(ad, StringComparison.OrdinalIgnoreCase)).Select(x => x.Ad).FirstOrDefault();

    public int? Kimlik(string? ad) =>
        ad is null ? null : Liste().Where(x => x.Ad.Equals(ad, StringComparison.OrdinalIgnoreCase)).Select(x => (int?)x.Kimlik).FirstOrDefault();

    public void Olustur(string ad)
    {
        lock (_kilit)
        {
            if (Bul(ad) != null)
                throw new TsqlHatasi(1801, $"Database '{ad}' already exists. Choose a different database name.");
            var dosya = DosyaAdi(ad);
            // An existing file under the new database's file name is deleted and the database
            // starts empty, whereas SQL Server refuses CREATE DATABASE when its data file already
            // exists.
            if (File.Exists(Path.Combine(_klasor, dosya))) File.Delete(Path.Combine(_klasor, dosya));
            using var c = Ac("master");
            using var k = c.CreateCommand();
            k.CommandText = "INSERT INTO __veritabanlari (ad, kimlik, dosya) VALUES ($a, (SELECT max(5, ifnull(max(kimlik), 4) + 1) FROM __veritabanlari), $d)";
            k.Parameters.AddWithValue("$a", ad);
            k.Parameters.AddWithValue("$d", dosya);
            k.ExecuteNonQuery();
            _liste = null;
        }
    }

    private static string DosyaAdi(string ad)
    {
        var sb = new StringBuilder();
        foreach (var ch in ad.ToLowerInvariant())
            sb.Append(char.IsAsciiLetterOrDigit(ch) || ch is '_' or '-' ? ch : '~' + ((int)ch).ToString("x4", CultureInfo.InvariantCulture));
        return sb + ".sqlite";
    }

    public string Dosya(string ad) => Path.Combine(_klasor, DosyaAdi(ad));

    /// <summary>Veritabanının SQLite dosyasına bağlantı açar ve T-SQL işlevlerini kaydeder.</summary>
    public SqliteConnection Ac(string ad)
    {
        // A database file marked read-only on disk is opened read-only: its login may read it but not write it.
        var saltOkunur = File.Exists(Dosya(ad)) && File.GetAttributes(Dosya(ad)).HasFlag(FileAttributes.ReadOnly);
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Dosya(ad), Pooling = false,
            Mode = saltOkunur ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate }.ToString());
        c.Open();
        using (var k = c.CreateCommand())
        {
            k.CommandText = "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=30000; PRAGMA foreign_keys=ON;";
            k.ExecuteNonQuery();
        }
        Islevler.Kaydet(c, this);
        return c;
    }
}

/// <summary>SQLite bağlantısına eklenen T-SQL işlevleri.</summary>
public static class Islevler
{
    private static readonly Dictionary<string, Regex> Desenler = new();

    public static void Kaydet(SqliteConnection c, Depo depo)
    {
        string Simdi(DateTime t) => t.ToString(SqlTipi.TarihBicimi, CultureInfo.InvariantCulture);
        c.CreateFunction("sysutcdatetime", () => Simdi(DateTime.UtcNow));
        c.CreateFunction("sysdatetimeoffset", () => DateTimeOffset.Now.ToString(SqlTipi.TarihBicimi + " zzz", CultureInfo.InvariantCulture));
        // LIKE always matches case-insensitively here, whatever the column's collation; in SQL
        // Server case sensitivity follows the collation.
        c.CreateFunction("like", (string? desen, string? deger) => Benzer(desen, deger, null));
        c.CreateFunction("like", (string? desen, string? deger, string? kacis) => Benzer(desen, deger, kacis));
        c.CreateFunction("dateadd", (string parca, double? n, object? t) => n is null || t is null or DBNull ? null : TarihEkle(parca, n.Value, t));
        c.CreateFunction("tsql_cast", (object? v, string tip) => Cevir(v, tip));
        // HAS_DBACCESS gives 1 for any database that exists and 0 for an unknown name, without
        // looking at the login; SQL Server checks the caller's access and gives NULL for a name
        // that is not valid.
        c.CreateFunction("has_dbaccess", (string? ad) => ad is null ? (long?)null : depo.Bul(ad) != null ? 1 : 0);
    }

    /// <summary>T-SQL LIKE: %, _, [abc], [a-z], [^a]; büyük/küçük harf duyarsız.</summary>
    public static bool? Benzer(string? desen, string? deger, string? kacis)
    {
        if (desen is null || deger is null) return null;
        Regex r;
        lock (Desenler)
        {
            var anahtar = desen + "\u0001" + kacis;
            if (!Desenler.TryGetValue(anahtar, out r!))
            {
                var sb = new StringBuilder("^");
                for (int i = 0; i < desen.Length; i++)
                {
                    var ch = desen[i];
                    if (kacis is { Length: > 0 } && ch == kacis[0] && i + 1 < desen.Length) { sb.Append(Regex.Escape(desen[++i].ToString())); continue; }
                    if (ch == '%') sb.Append(".*");
                    else if (ch == '_') sb.Append('.');
                    else if (ch == '[' && desen.IndexOf(']', i + 1) is var k && k > i)
                    {
                        var ic = desen[(i + 1)..k];
                        var neg = ic.StartsWith('^');
                        if (neg) ic = ic[1..];
                        sb.Append('[').Append(neg ? "^" : "");
                        foreach (var x in ic) sb.Append(x is '\\' or ']' or '[' or '^' ? "\\" + x : x.ToString());
                        sb.Append(']');
                        i = k;
                    }
                    else sb.Append(Regex.Escape(ch.ToString()));
                }
                sb.Append('$');
                r = new Regex(sb.ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
                Desenler[anahtar] = r;
            }
        }
        return r.IsMatch(deger);
    }

    private static string Parca(string p) => p.Trim().ToLowerInvariant() switch
    {
        "year" or "yy" or "yyyy" => "year",
        "quarter" or "qq" or "q" => "quarter",
        "month" or "mm" or "m" => "month",
        "dayofyear" or "dy" or "y" => "dayofyear",
        "day" or "dd" or "d" => "day",
        "week" or "wk" or "ww" => "week",
        "weekday" or "dw" or "w" => "weekday",
        "hour" or "hh" => "hour",
        "minute" or "mi" or "n" => "minute",
        "second" or "ss" or "s" => "second",
        "millisecond" or "ms" => "millisecond",
        var x => x,
    };

    private static string TarihEkle(string parca, double n, object t)
    {
        var ci = CultureInfo.InvariantCulture;
        var s = t as string;
        var ofsetli = s != null && s.Length > 27 && (s[^6] == '+' || s[^6] == '-');
        var d = SqlTipi.TarihCoz(t);
        var k = (int)n;
        // Part names missing from Parca, such as microsecond or nanosecond, end in error 155 here,
        // though SQL Server's DATEADD accepts them.
        d = Parca(parca) switch
        {
            "year" => d.AddYears(k),
            "quarter" => d.AddMonths(3 * k),
            "month" => d.AddMonths(k),
            "day" or "dayofyear" or "weekday" => d.AddDays(k),
            "week" => d.AddDays(7 * k),
            "hour" => d.AddHours(k),
            "minute" => d.AddMinutes(k),
            "second" => d.AddSeconds(k),
            "millisecond" => d.AddMilliseconds(k),
            var p => throw new TsqlHatasi(155, $"'{p}' is not a recognized dateadd option."),
        };
        return d.ToString(SqlTipi.TarihBicimi, ci) + (ofsetli ? s![^7..] : "");
    }

    /// <summary>CAST: değeri hedef tipin SQLite'ta saklanan biçimine çevirir.</summary>
    public static object? Cevir(object? v, string tipMetni)
    {
        if (v is null or DBNull) return null;
        var tip = SqlTipi.Coz(tipMetni) ?? throw new TsqlHatasi(243, $"Type {tipMetni} is not a defined system type.");
        try
        {
            if (tip.Tur == TipTuru.Decimal && v is string ds) v = decimal.Parse(ds.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
            if (tip.TamsayiMi && v is string ts) v = decimal.Parse(ts.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
            if (tip.TamsayiMi && v is double dd) v = Math.Truncate(dd);
            if (tip.Tur == TipTuru.NVarChar && tip.Uzunluk > 0 && v is string sv && sv.Length > tip.Uzunluk) return sv[..tip.Uzunluk];
            if (tip.Tur is TipTuru.Date && v is string) return SqlTipi.Saklanacak(SqlTipi.TarihCoz(v).Date);
            if (tip.Tur is TipTuru.NVarChar && v is string) return v;
            var clr = tip.Donustur(v);
            if (tip.Tur == TipTuru.Bit && clr is bool b) return b ? 1L : 0L;
            return SqlTipi.Saklanacak(clr);
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
        {
            // Every failed CAST reports error 245, where SQL Server uses other numbers for some
            // targets, such as 241 for dates and 8114 for numeric.
            throw new TsqlHatasi(245, $"Conversion failed when converting the value '{v}' to data type {tipMetni}.");
        }
    }
}
