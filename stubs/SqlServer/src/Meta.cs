// Stand-in for SQL Server: catalog data (OBJECT_ID, sys.* views) built from the SQLite schema of
// each database file.
using System.Globalization;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServerStandIn;

public sealed record KolonBilgisi(string Ad, string Tip);
public sealed record TabloBilgisi(string Ad, bool GorunumMu, List<KolonBilgisi> Kolonlar, List<(string Ad, bool Tekil)> Indeksler);

public static class Meta
{
    public const string KimlikTablosu = "__tsql_identity";

    /// <summary>Adın kararlı nesne kimliği (OBJECT_ID ve sys.* görünümleri aynı değeri verir).</summary>
    public static int Kimlik(string ad)
    {
        uint h = 2166136261;
        foreach (var ch in ad.ToLowerInvariant()) { h ^= ch; h *= 16777619; }
        // Object ids come from an FNV-1a hash of the lower-cased name, so a table keeps its id in
        // every database and after being dropped and created again, unlike the ids SQL Server
        // assigns; two names can also end up with the same id.
        return (int)(h & 0x3FFFFFFF) + 1000;
    }

    /// <summary>'db.dbo.[T]' biçimli adı parçalarına ayırır: (veritabanı ya da null, nesne).</summary>
    public static (string? Db, string Nesne) AdCoz(string ad)
    {
        var t = Tsql.Parcala(ad.Replace("..", ".dbo.", StringComparison.Ordinal));
        var parcalar = new List<string>();
        foreach (var x in t) if (!x.Op(".")) parcalar.Add(x.Deger);
        if (parcalar.Count == 0) return (null, ad);
        // The schema part is dropped, so any schema name finds the same object.
        return (parcalar.Count >= 3 ? parcalar[^3] : null, parcalar[^1]);
    }

    /// <summary>OBJECT_ID: nesne bu veritabanında varsa kimliği, yoksa null. tur: 'U' tablo, 'V' görünüm.</summary>
    public static int? NesneKimligi(Oturum oturum, string ad, string? tur)
    {
        var (db, nesne) = AdCoz(ad);
        var tablolar = oturum.Tablolar(db);
        var tb = tablolar.FirstOrDefault(x => x.Ad.Equals(nesne, StringComparison.OrdinalIgnoreCase));
        if (tb == null) return null;
        var t = tur?.Trim().ToUpperInvariant();
        if (t is "U" && tb.GorunumMu || t is "V" && !tb.GorunumMu || t is not (null or "" or "U" or "V")) return null;
        return Kimlik(tb.Ad);
    }

    /// <summary>Şemadaki tablolar ve görünümler, sütunlarıyla (bağlantıda bir deyim yürürken çağrılmaz).</summary>
    public static List<TabloBilgisi> Tablolar(SqliteConnection c, string sema)
    {
        var s = "\"" + sema.Replace("\"", "\"\"") + "\"";
        var l = new List<TabloBilgisi>();
        var kimlikler = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var adlar = Oku(c, $"SELECT name, type FROM {s}.sqlite_master WHERE type IN ('table','view') AND name NOT LIKE 'sqlite!_%' ESCAPE '!' ORDER BY name");
        if (adlar.Any(x => (string)x[0]! == KimlikTablosu))
            foreach (var r in Oku(c, $"SELECT tablo, kolon, tip FROM {s}.{KimlikTablosu}"))
                kimlikler.Add(r[0] + "\u0001" + r[1] + "\u0001" + r[2]);
        foreach (var a in adlar)
        {
            var ad = (string)a[0]!;
            if (ad.StartsWith("__", StringComparison.Ordinal)) continue;
            var kolonlar = new List<KolonBilgisi>();
            foreach (var k in Oku(c, $"PRAGMA {s}.table_info(\"{ad.Replace("\"", "\"\"")}\")"))
            {
                var kad = (string)k[1]!;
                var tip = (string?)k[2] ?? "";
                var kim = kimlikler.FirstOrDefault(x => x.StartsWith(ad + "\u0001" + kad + "\u0001", StringComparison.OrdinalIgnoreCase));
                if (kim != null) tip = kim.Split('\u0001')[2];
                kolonlar.Add(new KolonBilgisi(kad, tip));
            }
            var indeksler = new List<(string, bool)>();
            if ((string)a[1]! == "table")
                foreach (var ix in Oku(c, $"PRAGMA {s}.index_list(\"{ad.Replace("\"", "\"\"")}\")"))
                    indeksler.Add(((string)ix[1]!, Convert.ToInt64(ix[2], CultureInfo.InvariantCulture) != 0));
            l.Add(new TabloBilgisi(ad, (string)a[1]! == "view", kolonlar, indeksler));
        }
        return l;
    }

    public static List<object?[]> Oku(SqliteConnection c, string sql)
    {
        var l = new List<object?[]>();
        var rc = raw.sqlite3_prepare_v2(c.Handle, sql, out var st);
        if (rc != raw.SQLITE_OK) throw new SqliteException(raw.sqlite3_errmsg(c.Handle).utf8_to_string(), rc);
        try
        {
            int n = raw.sqlite3_column_count(st);
            while ((rc = raw.sqlite3_step(st)) == raw.SQLITE_ROW)
            {
                var r = new object?[n];
                for (int i = 0; i < n; i++) r[i] = Deger(st, i);
                l.Add(r);
            }
            if (rc != raw.SQLITE_DONE) throw new SqliteException(raw.sqlite3_errmsg(c.Handle).utf8_to_string(), rc);
        }
        finally { raw.sqlite3_finalize(st); }
        return l;
    }

    public static object? Deger(sqlite3_stmt st, int i) => raw.sqlite3_column_type(st, i) switch
    {
        raw.SQLITE_INTEGER => raw.sqlite3_column_int64(st, i),
        raw.SQLITE_FLOAT => raw.sqlite3_column_double(st, i),
        raw.SQLITE_TEXT => raw.sqlite3_column_text(st, i).utf8_to_string(),
        raw.SQLITE_BLOB => raw.sqlite3_column_blob(st, i).ToArray(),
        _ => null,
    };

    /// <summary>sys.* görünümlerinin sütunları (T-SQL tipleriyle).</summary>
    public static readonly Dictionary<string, string> Gorunumler = new(StringComparer.OrdinalIgnoreCase)
    {
        ["sys.tables"] = "name NVARCHAR(128), object_id INT",
        ["sys.indexes"] = "object_id INT, name NVARCHAR(128)",
        ["sys.databases"] = "name NVARCHAR(128), database_id INT, state TINYINT",
        ["sys.server_principals"] = "name NVARCHAR(128)",
        ["sys.database_principals"] = "name NVARCHAR(128)",
    };

    /// <summary>Görünümün satırları.</summary>
    public static IEnumerable<object?[]> Satirlar(string gorunum, List<TabloBilgisi> tablolar, Depo depo, string kullanici)
    {
        switch (gorunum.ToLowerInvariant())
        {
            case "sys.tables":
                return tablolar.Where(t => !t.GorunumMu).Select(t => new object?[] { t.Ad, Kimlik(t.Ad) });
            case "sys.indexes":
                // Only named indexes are listed; SQL Server also gives each heap a row with a NULL
                // name.
                return tablolar.Where(t => !t.GorunumMu).SelectMany(t => t.Indeksler.Select(ix => new object?[] { Kimlik(t.Ad), ix.Ad }));
            case "sys.databases":
                // Every database reports state 0, which SQL Server uses for ONLINE.
                return depo.Liste().Select(d => new object?[] { d.Ad, d.Kimlik, 0 });
            case "sys.server_principals":
                // Only the session's own login is listed.
                return [[kullanici]];
            case "sys.database_principals":
                return [["dbo"], ["public"], ["db_owner"]];
            default:
                return [];
        }
    }
}
