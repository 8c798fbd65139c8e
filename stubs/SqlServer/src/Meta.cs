// Stand-in for SQL Server: catalog data (OBJECT_ID, sys.* views, INFORMATION_SCHEMA) built from
// the SQLite schema of each database file.
using System.Globalization;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServerStandIn;

public sealed record KolonBilgisi(string Ad, string Tip, bool BosOlur, bool Kimlik, int Sira);
public sealed record TabloBilgisi(string Ad, bool GorunumMu, List<KolonBilgisi> Kolonlar, List<(string Ad, bool Tekil)> Indeksler);

public static class Meta
{
    public const string KimlikTablosu = "__tsql_identity";

    /// <summary>Adın kararlı nesne kimliği (OBJECT_ID ve sys.* görünümleri aynı değeri verir).</summary>
    public static int Kimlik(string ad)
    {
        uint h = 2166136261;
        foreach (var ch in ad.ToLowerInvariant()) { h ^= ch; h *= 16777619; }
        return (int)(h & 0x3FFFFFFF) + 1000;
    }

    /// <summary>'db.dbo.[T]' biçimli adı parçalarına ayırır: (veritabanı ya da null, nesne).</summary>
    public static (string? Db, string Nesne) AdCoz(string ad)
    {
        var t = Tsql.Parcala(ad.Replace("..", ".dbo.", StringComparison.Ordinal));
        var parcalar = new List<string>();
        foreach (var x in t) if (!x.Op(".")) parcalar.Add(x.Deger);
        if (parcalar.Count == 0) return (null, ad);
        return (parcalar.Count >= 3 ? parcalar[^3] : null, parcalar[^1]);
    }

    /// <summary>OBJECT_ID: nesne bu veritabanında varsa kimliği, yoksa null. tur: 'U' tablo, 'V' görünüm.</summary>
    public static int? NesneKimligi(Depo depo, Oturum? oturum, string ad, string? tur)
    {
        var (db, nesne) = AdCoz(ad);
        if (nesne.StartsWith('#'))
            return oturum != null && oturum.GeciciVar(nesne) ? Kimlik("tempdb." + nesne) : null;
        List<TabloBilgisi> tablolar;
        if (oturum != null) tablolar = oturum.Tablolar(db);
        else
        {
            var gercek = depo.Bul(db ?? "master");
            if (gercek == null) return null;
            using var c = depo.Ac(gercek);
            tablolar = Tablolar(c, "main");
        }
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
                kolonlar.Add(new KolonBilgisi(kad, tip, Convert.ToInt64(k[3], CultureInfo.InvariantCulture) == 0 && Convert.ToInt64(k[5], CultureInfo.InvariantCulture) == 0, kim != null, kolonlar.Count + 1));
            }
            var indeksler = new List<(string, bool)>();
            if ((string)a[1]! == "table")
                foreach (var ix in Oku(c, $"PRAGMA {s}.index_list(\"{ad.Replace("\"", "\"\"")}\")"))
                    indeksler.Add((IndeksAdi(ad, (string)ix[1]!), Convert.ToInt64(ix[2], CultureInfo.InvariantCulture) != 0));
            l.Add(new TabloBilgisi(ad, (string)a[1]! == "view", kolonlar, indeksler));
        }
        return l;
    }

    /// <summary>Çakışmayı önlemek için "T__IX" diye saklanan indeksin T-SQL adı.</summary>
    public static string IndeksAdi(string tablo, string ad) =>
        ad.StartsWith(tablo + "__", StringComparison.OrdinalIgnoreCase) ? ad[(tablo.Length + 2)..] : ad;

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

    /// <summary>sys.* ve INFORMATION_SCHEMA görünümlerinin sütunları (T-SQL tipleriyle).</summary>
    public static readonly Dictionary<string, string> Gorunumler = new(StringComparer.OrdinalIgnoreCase)
    {
        ["sys.tables"] = "name NVARCHAR(128), object_id INT, schema_id INT, type NCHAR(2), type_desc NVARCHAR(60), create_date DATETIME, modify_date DATETIME, is_ms_shipped BIT",
        ["sys.views"] = "name NVARCHAR(128), object_id INT, schema_id INT, type NCHAR(2), type_desc NVARCHAR(60), create_date DATETIME, is_ms_shipped BIT",
        ["sys.objects"] = "name NVARCHAR(128), object_id INT, schema_id INT, parent_object_id INT, type NCHAR(2), type_desc NVARCHAR(60), create_date DATETIME, modify_date DATETIME, is_ms_shipped BIT",
        ["sys.columns"] = "object_id INT, name NVARCHAR(128), column_id INT, system_type_id TINYINT, user_type_id INT, max_length SMALLINT, precision TINYINT, scale TINYINT, is_nullable BIT, is_identity BIT, collation_name NVARCHAR(128)",
        ["sys.types"] = "name NVARCHAR(128), system_type_id TINYINT, user_type_id INT, schema_id INT, max_length SMALLINT, precision TINYINT, scale TINYINT, is_nullable BIT, is_user_defined BIT",
        ["sys.indexes"] = "object_id INT, name NVARCHAR(128), index_id INT, type TINYINT, type_desc NVARCHAR(60), is_unique BIT, is_primary_key BIT",
        ["sys.schemas"] = "name NVARCHAR(128), schema_id INT, principal_id INT",
        ["sys.databases"] = "name NVARCHAR(128), database_id INT, state TINYINT, state_desc NVARCHAR(60), create_date DATETIME, collation_name NVARCHAR(128), compatibility_level TINYINT, user_access TINYINT, is_read_only BIT, recovery_model_desc NVARCHAR(60)",
        ["sys.server_principals"] = "name NVARCHAR(128), principal_id INT, type NCHAR(1), type_desc NVARCHAR(60), is_disabled BIT, default_database_name NVARCHAR(128)",
        ["sys.sql_logins"] = "name NVARCHAR(128), principal_id INT, type NCHAR(1), type_desc NVARCHAR(60), is_disabled BIT, default_database_name NVARCHAR(128)",
        ["sys.database_principals"] = "name NVARCHAR(128), principal_id INT, type NCHAR(1), type_desc NVARCHAR(60), default_schema_name NVARCHAR(128)",
        ["sys.default_constraints"] = "name NVARCHAR(128), object_id INT, parent_object_id INT, parent_column_id INT, definition NVARCHAR(MAX)",
        ["sys.key_constraints"] = "name NVARCHAR(128), object_id INT, parent_object_id INT, type NCHAR(2)",
        ["sys.foreign_keys"] = "name NVARCHAR(128), object_id INT, parent_object_id INT, referenced_object_id INT",
        ["sys.check_constraints"] = "name NVARCHAR(128), object_id INT, parent_object_id INT, definition NVARCHAR(MAX)",
        ["INFORMATION_SCHEMA.TABLES"] = "TABLE_CATALOG NVARCHAR(128), TABLE_SCHEMA NVARCHAR(128), TABLE_NAME NVARCHAR(128), TABLE_TYPE NVARCHAR(10)",
        ["INFORMATION_SCHEMA.COLUMNS"] = "TABLE_CATALOG NVARCHAR(128), TABLE_SCHEMA NVARCHAR(128), TABLE_NAME NVARCHAR(128), COLUMN_NAME NVARCHAR(128), ORDINAL_POSITION INT, COLUMN_DEFAULT NVARCHAR(4000), IS_NULLABLE NVARCHAR(3), DATA_TYPE NVARCHAR(128), CHARACTER_MAXIMUM_LENGTH INT, NUMERIC_PRECISION TINYINT, NUMERIC_SCALE INT, COLLATION_NAME NVARCHAR(128)",
    };

    /// <summary>Tip adı → (system_type_id, user_type_id), SQL Server'daki değerleriyle.</summary>
    private static readonly Dictionary<string, (int Sistem, int Kullanici)> TipKimlikleri = new(StringComparer.OrdinalIgnoreCase)
    {
        ["int"] = (56, 56), ["bigint"] = (127, 127), ["smallint"] = (52, 52), ["tinyint"] = (48, 48), ["bit"] = (104, 104),
        ["float"] = (62, 62), ["real"] = (59, 59), ["decimal"] = (106, 106), ["numeric"] = (108, 108), ["money"] = (60, 60),
        ["smallmoney"] = (122, 122), ["nvarchar"] = (231, 231), ["varchar"] = (167, 167), ["nchar"] = (239, 239), ["char"] = (175, 175),
        ["ntext"] = (99, 99), ["text"] = (35, 35), ["varbinary"] = (165, 165), ["binary"] = (173, 173), ["image"] = (34, 34),
        ["datetime2"] = (42, 42), ["datetime"] = (61, 61), ["smalldatetime"] = (58, 58), ["date"] = (40, 40),
        ["datetimeoffset"] = (43, 43), ["time"] = (41, 41), ["uniqueidentifier"] = (36, 36), ["sysname"] = (231, 256), ["xml"] = (241, 241),
    };

    private static (int Sistem, int Kullanici) TipKimligi(string tip) =>
        TipKimlikleri.TryGetValue(tip.Split('(')[0].Trim(), out var k) ? k : (231, 231);

    /// <summary>Görünümün satırları.</summary>
    public static IEnumerable<object?[]> Satirlar(string gorunum, string db, List<TabloBilgisi> tablolar, Depo depo, string kullanici)
    {
        var simdi = DateTime.Now.ToString(SqlTipi.TarihBicimi, CultureInfo.InvariantCulture);
        const string Harmanlama = "SQL_Latin1_General_CP1_CI_AS";
        switch (gorunum.ToLowerInvariant())
        {
            case "sys.tables":
                return tablolar.Where(t => !t.GorunumMu).Select(t => new object?[] { t.Ad, Kimlik(t.Ad), 1, "U ", "USER_TABLE", simdi, simdi, 0 });
            case "sys.views":
                return tablolar.Where(t => t.GorunumMu).Select(t => new object?[] { t.Ad, Kimlik(t.Ad), 1, "V ", "VIEW", simdi, 0 });
            case "sys.objects":
                return tablolar.Select(t => new object?[] { t.Ad, Kimlik(t.Ad), 1, 0, t.GorunumMu ? "V " : "U ", t.GorunumMu ? "VIEW" : "USER_TABLE", simdi, simdi, 0 });
            case "sys.columns":
                return tablolar.SelectMany(t => t.Kolonlar.Select(k =>
                {
                    var tip = SqlTipi.Coz(k.Tip) ?? SqlTipi.NVarChar;
                    var (_, _, uz) = tip.SistemBilgisi();
                    var (sid, uid) = TipKimligi(k.Tip);
                    if (k.Tip.StartsWith("VARCHAR", StringComparison.OrdinalIgnoreCase) || k.Tip.StartsWith("CHAR", StringComparison.OrdinalIgnoreCase)) uz = tip.Uzunluk;
                    return new object?[] { Kimlik(t.Ad), k.Ad, k.Sira, sid, uid, uz, tip.Tur == TipTuru.Decimal ? tip.Duyarlik : 0, tip.Olcek, k.BosOlur ? 1 : 0, k.Kimlik ? 1 : 0, tip.MetinMi ? Harmanlama : null };
                }));
            case "sys.types":
                return TipKimlikleri.Select(a =>
                {
                    var (_, _, uz) = SqlTipi.Coz(a.Key)!.SistemBilgisi();
                    return new object?[] { a.Key, a.Value.Sistem, a.Value.Kullanici, 4, uz, 0, 0, 1, 0 };
                });
            case "sys.indexes":
                return tablolar.Where(t => !t.GorunumMu).SelectMany(t => t.Indeksler.Select((ix, n) =>
                    new object?[] { Kimlik(t.Ad), ix.Ad, n + 2, 2, "NONCLUSTERED", ix.Tekil ? 1 : 0, ix.Ad.StartsWith("sqlite_autoindex", StringComparison.Ordinal) ? 1 : 0 }));
            case "sys.schemas":
                return [["dbo", 1, 1], ["sys", 4, 4], ["INFORMATION_SCHEMA", 3, 3]];
            case "sys.databases":
                return depo.Liste().Select(d => new object?[] { d.Ad, d.Kimlik, 0, "ONLINE", simdi, Harmanlama, 160, 0, 0, "SIMPLE" });
            case "sys.server_principals":
            case "sys.sql_logins":
                return [[kullanici, 1, "S", "SQL_LOGIN", 0, "master"]];
            case "sys.database_principals":
                return [["dbo", 1, "S", "SQL_USER", "dbo"], ["public", 0, "R", "DATABASE_ROLE", null], ["db_owner", 16384, "R", "DATABASE_ROLE", null]];
            case "information_schema.tables":
                return tablolar.Select(t => new object?[] { db, "dbo", t.Ad, t.GorunumMu ? "VIEW" : "BASE TABLE" });
            case "information_schema.columns":
                return tablolar.SelectMany(t => t.Kolonlar.Select(k =>
                {
                    var tip = SqlTipi.Coz(k.Tip) ?? SqlTipi.NVarChar;
                    var ad = SqlTipi.Coz(k.Tip) is null ? "nvarchar" : k.Tip.Split('(')[0].Trim().ToLowerInvariant();
                    return new object?[] { db, "dbo", t.Ad, k.Ad, k.Sira, null, k.BosOlur ? "YES" : "NO", ad, tip.MetinMi || tip.Tur == TipTuru.VarBinary ? tip.Uzunluk : null, tip.Tur == TipTuru.Decimal ? tip.Duyarlik : tip.TamsayiMi ? 10 : null, tip.Tur == TipTuru.Decimal ? tip.Olcek : tip.TamsayiMi ? 0 : null, tip.MetinMi ? Harmanlama : null };
                }));
            default:
                return [];
        }
    }
}
