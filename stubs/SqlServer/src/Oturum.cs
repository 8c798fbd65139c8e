// Stand-in for SQL Server: one client session. Runs T-SQL batches on the SQLite file of the
// current database (other databases attached by name when a statement names them).
using System.Globalization;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServerStandIn;

public sealed record Sutun(string Ad, SqlTipi Tip);

/// <summary>Oturumun ürettiği sonuçları TDS'e (ya da bir teste) ileten hedef.</summary>
public interface ICikti
{
    void Sonuc(List<Sutun> sutunlar, List<object?[]> satirlar);
    void Tamam(ushort komut, long? sayi);
    void VeritabaniDegisti(string yeni, string eski);
    void Islem(bool basladi, long no, bool onay);
}

public sealed partial class Oturum : IDisposable
{
    private readonly Depo _depo;
    private readonly ICikti _cikti;
    public string Kullanici { get; }
    public string Veritabani { get; private set; }
    private SqliteConnection _c;
    private readonly HashSet<string> _ekli = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, (object? Deger, SqlTipi? Tip)> _degiskenler = new();
    public long IslemNo { get; private set; }
    private static long _islemSayaci;

    public const ushort Select = 0xC1, Insert = 0xC3, Delete = 0xC4, Update = 0xC5;

    public Oturum(Depo depo, string kullanici, string veritabani, ICikti cikti)
    {
        _depo = depo;
        _cikti = cikti;
        Kullanici = kullanici;
        Veritabani = depo.Bul(veritabani) ?? throw new TsqlHatasi(4060, $"Cannot open database \"{veritabani}\" requested by the login. The login failed.", 11);
        _c = depo.Ac(Veritabani);
    }

    public void Dispose() => _c.Dispose();

    public bool IslemdeMi => IslemNo != 0;

    /// <summary>Bağlantı sıfırlama (havuzdan yeniden kullanım): işlem geri alınır, veritabanı girişteki olur.</summary>
    public void Sifirla(string girisVeritabani)
    {
        if (IslemdeMi) { try { Sqlite("ROLLBACK"); } catch (TsqlHatasi) { } IslemNo = 0; }
        if (!Veritabani.Equals(girisVeritabani, StringComparison.OrdinalIgnoreCase)) VeritabaniAc(girisVeritabani, false);
    }

    /// <summary>Bir toplu işi (batch) yürütür. Parametreler sp_executesql'den gelir.</summary>
    public void Calistir(string sql, Dictionary<string, (object? Deger, SqlTipi? Tip)>? parametreler)
    {
        _degiskenler = new(StringComparer.OrdinalIgnoreCase);
        if (parametreler != null)
            foreach (var p in parametreler) _degiskenler[p.Key.ToLowerInvariant()] = p.Value;
        var deyimler = Tsql.Ayir(Tsql.Parcala(sql));
        // A failing statement throws and skips the rest of the batch; SQL Server goes on after
        // many statement-level errors unless XACT_ABORT is on.
        foreach (var d in deyimler) Yurut(d);
    }

    private void Yurut(Deyim d)
    {
        switch (d)
        {
            case EgerDeyimi e:
                if (Kosul(e.Kosul)) Yurut(e.Ise);
                else if (e.Degilse != null) Yurut(e.Degilse);
                break;
            case BasitDeyim s:
                Basit(s.Parcalar);
                break;
        }
    }

    private bool Kosul(List<Tok> kosul)
    {
        var r = Sorgu("SELECT CASE WHEN " + Cevir(kosul) + " THEN 1 ELSE 0 END");
        return r.Satirlar.Count > 0 && Convert.ToInt64(r.Satirlar[0][0], CultureInfo.InvariantCulture) == 1;
    }

    private void Basit(List<Tok> t)
    {
        var k = t[0];
        switch (k.Tur == TT.Ad ? k.Deger.ToUpperInvariant() : "")
        {
            case "SELECT":
                SelectCalistir(t);
                return;
            case "INSERT": Dml(t, "INSERT"); return;
            case "UPDATE": Dml(t, "UPDATE"); return;
            case "DELETE": Dml(t, "DELETE"); return;
            case "MERGE": Merge(t); return;
            case "CREATE": Olustur(t); return;
            case "ALTER": Degistir(t); return;
            case "USE":
                VeritabaniAc(t[1].Deger, true);
                return;
            case "EXEC": Exec(t); return;
            case "BEGIN":
                // A nested BEGIN is ignored rather than raising @@TRANCOUNT as SQL Server does, so
                // the first COMMIT or ROLLBACK ends the whole transaction; BEGIN IMMEDIATE also
                // takes SQLite's write lock on the file at once.
                if (!IslemdeMi) { Sqlite("BEGIN IMMEDIATE"); IslemNo = Interlocked.Increment(ref _islemSayaci); _cikti.Islem(true, IslemNo, false); }
                return;
            case "COMMIT":
                // COMMIT and ROLLBACK outside a transaction do nothing here; SQL Server raises
                // errors 3902 and 3903.
                if (IslemdeMi) { Sqlite("COMMIT"); _cikti.Islem(false, IslemNo, true); IslemNo = 0; }
                return;
            case "ROLLBACK":
                if (IslemdeMi) { Sqlite("ROLLBACK"); _cikti.Islem(false, IslemNo, false); IslemNo = 0; }
                return;
        }
        // Any other leading word, such as DECLARE, SET, DROP or TRUNCATE, ends in error 50000,
        // where SQL Server would run it.
        throw Desteklenmiyor(t);
    }

    private static TsqlHatasi Desteklenmiyor(List<Tok> t) =>
        new(50000, "SQL Server stand-in does not support this statement: " + Kisalt(Tsql.Yaz(t)));

    private static string Kisalt(string s) => s.Length > 300 ? s[..300] + "…" : s;

    // ---------------- SELECT / DML ----------------

    private void SelectCalistir(List<Tok> t)
    {
        var sonuc = Sorgu(Cevir(t));
        var sutunlar = Tiplendir(sonuc, SecimListesi(t), null);
        Yay(sonuc, sutunlar);
        _cikti.Tamam(Select, sonuc.Satirlar.Count);
    }

    private void Yay(SqliteSonuc sonuc, List<Sutun> sutunlar)
    {
        var satirlar = new List<object?[]>(sonuc.Satirlar.Count);
        foreach (var s in sonuc.Satirlar)
        {
            var r = new object?[s.Length];
            for (int i = 0; i < s.Length; i++)
            {
                try { r[i] = sutunlar[i].Tip.Donustur(s[i]); }
                catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
                {
                    throw new TsqlHatasi(245, $"Conversion failed when converting the value '{s[i]}' to data type {sutunlar[i].Tip.Tur.ToString().ToLowerInvariant()}.");
                }
            }
            satirlar.Add(r);
        }
        _cikti.Sonuc(sutunlar, satirlar);
    }

    /// <summary>INSERT/UPDATE/DELETE: etkilenen satır sayısı DONE ile gider.</summary>
    private void Dml(List<Tok> t, string tur)
    {
        t = new List<Tok>(t);
        int dmlBas = Tsql.UstDuzeyBul(t, 0, tur);
        if (tur == "INSERT" && !t[dmlBas + 1].Is("INTO")) t.Insert(dmlBas + 1, new Tok(TT.Ad, "INTO"));
        if (tur == "DELETE")
        {
            if (!t[dmlBas + 1].Is("FROM")) t.Insert(dmlBas + 1, new Tok(TT.Ad, "FROM"));
        }
        var sql = Cevir(t);
        long sayi = Calistir0(sql);
        _cikti.Tamam(tur switch { "INSERT" => Insert, "UPDATE" => Update, _ => Delete }, sayi);
    }

    // ---------------- SQLite ile çalışma ----------------

    public sealed record SqliteSonuc(List<(string Ad, string? Tip, string? Tablo, string? Kaynak)> Kolonlar, List<object?[]> Satirlar, int Degisen);

    private int Calistir0(string sql) => Sorgu(sql).Degisen;

    private void Sqlite(string sql) => Sorgu(sql, false);

    /// <summary>Tek bir SQLite deyimini değişkenleri bağlayarak çalıştırır; hatayı T-SQL hatasına çevirir.</summary>
    public SqliteSonuc Sorgu(string sql, bool hazirla = true)
    {
        if (hazirla) Hazirla();
        var db = _c.Handle!;
        var rc = raw.sqlite3_prepare_v2(db, sql, out var st, out string kalan);
        if (rc != raw.SQLITE_OK) throw Hata(db, sql);
        try
        {
            if (!string.IsNullOrWhiteSpace(kalan) && kalan.Trim() != ";")
                throw new TsqlHatasi(50000, "SQL Server stand-in: one statement expected, got more: " + Kisalt(sql));
            for (int i = 1; i <= raw.sqlite3_bind_parameter_count(st); i++)
            {
                var ad = raw.sqlite3_bind_parameter_name(st, i).utf8_to_string();
                if (!_degiskenler.TryGetValue(ad.ToLowerInvariant(), out var v))
                    throw new TsqlHatasi(137, $"Must declare the scalar variable \"{ad}\".");
                switch (SqlTipi.Saklanacak(v.Deger))
                {
                    case null: raw.sqlite3_bind_null(st, i); break;
                    case long l: raw.sqlite3_bind_int64(st, i, l); break;
                    case double d: raw.sqlite3_bind_double(st, i, d); break;
                    case byte[] b: raw.sqlite3_bind_blob(st, i, b); break;
                    case var s: raw.sqlite3_bind_text(st, i, (string)s); break;
                }
            }
            int n = raw.sqlite3_column_count(st);
            var kolonlar = new List<(string, string?, string?, string?)>();
            for (int i = 0; i < n; i++)
            {
                string? tablo = null, kaynak = null;
                try
                {
                    tablo = raw.sqlite3_column_table_name(st, i).utf8_to_string();
                    kaynak = raw.sqlite3_column_origin_name(st, i).utf8_to_string();
                }
                catch (EntryPointNotFoundException) { }
                kolonlar.Add((raw.sqlite3_column_name(st, i).utf8_to_string(), raw.sqlite3_column_decltype(st, i).utf8_to_string(), tablo, kaynak));
            }
            var satirlar = new List<object?[]>();
            while ((rc = raw.sqlite3_step(st)) == raw.SQLITE_ROW)
            {
                var r = new object?[n];
                for (int i = 0; i < n; i++) r[i] = Meta.Deger(st, i);
                satirlar.Add(r);
            }
            if (rc != raw.SQLITE_DONE) throw Hata(db, sql);
            var degisen = raw.sqlite3_stmt_readonly(st) != 0 ? 0 : raw.sqlite3_changes(db);
            return new SqliteSonuc(kolonlar, satirlar, degisen);
        }
        finally { raw.sqlite3_finalize(st); }
    }

    /// <summary>SQLite hata mesajını SQL Server hata numarası ve metnine çevirir.</summary>
    private TsqlHatasi Hata(sqlite3 db, string sql)
    {
        var m = raw.sqlite3_errmsg(db).utf8_to_string();
        var ext = raw.sqlite3_extended_errcode(db);
        string Son(string onek) => m[(m.IndexOf(onek, StringComparison.Ordinal) + onek.Length)..].Trim();
        if (m.StartsWith("no such table:", StringComparison.Ordinal))
            return new TsqlHatasi(208, $"Invalid object name '{Son("no such table:").Replace("main.", "")}'.");
        if (m.StartsWith("no such column:", StringComparison.Ordinal))
            return new TsqlHatasi(207, $"Invalid column name '{Son("no such column:").Split('.')[^1]}'.");
        if (m.StartsWith("UNIQUE constraint failed", StringComparison.Ordinal) || ext == 1555 || ext == 2067)
        {
            var tablo = Son("failed:").Split('.')[0];
            // The primary key is always named PK_ plus the table name, and the unique index is
            // shown by SQLite's column list, while SQL Server names the actual constraint or index
            // and adds the duplicate key value.
            return ext == 1555
                ? new TsqlHatasi(2627, $"Violation of PRIMARY KEY constraint 'PK_{tablo}'. Cannot insert duplicate key in object 'dbo.{tablo}'.", 14)
                : new TsqlHatasi(2601, $"Cannot insert duplicate key row in object 'dbo.{tablo}' with unique index ({Son("failed:")}).", 14);
        }
        if (m.StartsWith("NOT NULL constraint failed:", StringComparison.Ordinal))
        {
            var p = Son("failed:").Split('.');
            return new TsqlHatasi(515, $"Cannot insert the value NULL into column '{p[^1]}', table '{Veritabani}.dbo.{p[0]}'; column does not allow nulls. INSERT fails.");
        }
        // Foreign key and check failures share error 547 with SQLite's text; SQL Server names the
        // conflicting constraint, table and column.
        if (m.StartsWith("FOREIGN KEY constraint failed", StringComparison.Ordinal) || m.StartsWith("CHECK constraint failed", StringComparison.Ordinal))
            return new TsqlHatasi(547, "The statement conflicted with a constraint: " + m);
        if (m.Contains("already exists", StringComparison.Ordinal))
            return new TsqlHatasi(2714, $"There is already an object named '{m.Split(' ').Skip(1).FirstOrDefault()}' in the database.");
        if (m.StartsWith("Conversion failed", StringComparison.Ordinal) || m.Contains("is not a recognized", StringComparison.Ordinal))
            return new TsqlHatasi(245, m);
        if (m.Contains("syntax error", StringComparison.Ordinal) || m.Contains("incomplete input", StringComparison.Ordinal))
            return new TsqlHatasi(102, $"Incorrect syntax ({m}). SQL Server stand-in ran this SQLite text: {Kisalt(sql)}");
        return new TsqlHatasi(50000, $"SQL Server stand-in (SQLite): {m}. SQLite text: {Kisalt(sql)}");
    }

    // ---------------- Tipler ----------------

    /// <summary>Sonuç sütunlarının T-SQL tipleri: tablo sütunuysa bildirilen tip, değilse ifadeden ya da değerlerden.</summary>
    private List<Sutun> Tiplendir(SqliteSonuc s, List<List<Tok>>? ogeler, string? hedefTablo)
    {
        var l = new List<Sutun>();
        for (int i = 0; i < s.Kolonlar.Count; i++)
        {
            var (ad, decl, tablo, kaynak) = s.Kolonlar[i];
            SqlTipi? tip = null;
            if (decl != null && decl.Equals("INTEGER", StringComparison.OrdinalIgnoreCase) && tablo != null && kaynak != null)
                tip = KimlikTipi(tablo, kaynak);
            tip ??= decl != null ? SqlTipi.Coz(decl) : null;
            if (tip == null && ogeler != null && ogeler.Count == s.Kolonlar.Count && !ogeler[i].Any(x => x.Op("*")))
                tip = Ipucu(IfadeKismi(ogeler[i]), hedefTablo);
            tip = DegerdenTip(tip, s.Satirlar, i);
            // Takma adsız ifade sütununun SQL Server'daki adı boştur.
            if (kaynak == null && ogeler != null && ogeler.Count == s.Kolonlar.Count && IfadeKismi(ogeler[i]).Count == ogeler[i].Count
                && !(ogeler[i].Count == 1 && ogeler[i][0].AdMi) && !(ogeler[i].Count == 3 && ogeler[i][1].Op(".")))
                ad = "";
            l.Add(new Sutun(ad, tip));
        }
        return l;
    }

    private SqlTipi? KimlikTipi(string tablo, string kolon)
    {
        foreach (var sema in new[] { "main" }.Concat(_ekli))
        {
            try
            {
                var r = Meta.Oku(_c, $"SELECT tip FROM {Q(sema)}.{Meta.KimlikTablosu} WHERE tablo = '{tablo.Replace("'", "''")}' COLLATE NOCASE AND kolon = '{kolon.Replace("'", "''")}' COLLATE NOCASE");
                if (r.Count > 0) return SqlTipi.Coz((string?)r[0][0]);
            }
            catch (SqliteException) { }
        }
        return null;
    }

    private static SqlTipi DegerdenTip(SqlTipi? tip, List<object?[]> satirlar, int i)
    {
        if (tip is { Tur: TipTuru.Int } && satirlar.Any(r => r[i] is long l && (l > int.MaxValue || l < int.MinValue)))
            return SqlTipi.BigInt;
        if (tip != null) return tip;
        var degerler = satirlar.Select(r => r[i]).Where(v => v != null).ToList();
        if (degerler.Count == 0) return SqlTipi.Int;
        if (degerler.All(v => v is long))
            return degerler.All(v => (long)v! is >= int.MinValue and <= int.MaxValue) ? SqlTipi.Int : SqlTipi.BigInt;
        if (degerler.All(v => v is long or double)) return SqlTipi.Float;
        if (degerler.All(v => v is byte[])) return SqlTipi.VarBinary;
        return SqlTipi.NVarChar;
    }

    /// <summary>"ifade AS ad", "ad = ifade" ya da "ifade ad" biçimli öğenin ifade kısmı.</summary>
    private static List<Tok> IfadeKismi(List<Tok> oge)
    {
        if (oge.Count > 2 && oge[0].AdMi && oge[1].Op("=")) return oge.Skip(2).ToList();
        int a = Tsql.UstDuzeyBul(oge, 0, "AS");
        if (a > 0) return oge.Take(a).ToList();
        if (oge.Count >= 2 && oge[^1].AdMi && !oge[^2].Op(".") && !oge[^2].Tur.Equals(TT.Isaret) && !oge[^1].IsAny("END", "NULL"))
            return oge.Take(oge.Count - 1).ToList();
        if (oge.Count >= 2 && oge[^1].AdMi && oge[^2].Op(")")) return oge.Take(oge.Count - 1).ToList();
        return oge;
    }

    /// <summary>Seçim listesi öğeleri (ilk üst düzey SELECT'in).</summary>
    private static List<List<Tok>>? SecimListesi(List<Tok> t)
    {
        int sec = Tsql.UstDuzeyBul(t, 0, "SELECT");
        if (sec < 0) return null;
        int i = sec + 1;
        if (i < t.Count && t[i].Is("TOP")) i = Tsql.Kapanis(t, i + 1) + 1;
        var son = Tsql.UstDuzeyBul(t, i, "FROM", "WHERE", "ORDER");
        return Tsql.VirgulleBol(t.GetRange(i, (son < 0 ? t.Count : son) - i));
    }

    /// <summary>Bir ifadenin T-SQL tipi, tahmin edilebildiği kadar.</summary>
    private SqlTipi? Ipucu(List<Tok> e, string? hedefTablo)
    {
        if (e.Count == 0) return null;
        var x = e[0];
        if (x.Op("(") && Tsql.Kapanis(e, 0) == e.Count - 1) return Ipucu(e.Skip(1).Take(e.Count - 2).ToList(), hedefTablo);
        if (x.Op("-") || x.Op("+")) return Ipucu(e.Skip(1).ToList(), hedefTablo);
        if (x.Tur == TT.Sayi) return SqlTipi.Int;
        if (x.Tur == TT.Metin) return SqlTipi.NVarChar;
        if (x.Tur == TT.Degisken)
        {
            var ad = x.Deger.ToUpperInvariant();
            // Names such as @@ROWCOUNT or @@TRANCOUNT are typed nvarchar here, though SQL Server
            // returns int for them.
            if (ad.StartsWith("@@", StringComparison.Ordinal)) return SqlTipi.NVarChar;
            return _degiskenler.TryGetValue(x.Deger.ToLowerInvariant(), out var v) ? v.Tip : null;
        }
        if (x.Is("NULL")) return null;
        if (x.Is("CASE"))
        {
            for (int i = 1; i < e.Count; i++)
                if (e[i].Is("THEN"))
                {
                    int son = Tsql.UstDuzeyBul(e, i + 1, "WHEN", "ELSE", "END");
                    var tip = Ipucu(e.GetRange(i + 1, (son < 0 ? e.Count : son) - i - 1), hedefTablo);
                    if (tip != null) return tip;
                }
            return null;
        }
        if (x.Tur == TT.Ad && e.Count > 1 && e[1].Op("("))
        {
            var kap = Tsql.Kapanis(e, 1);
            var ic = e.GetRange(2, kap - 2);
            var argumanlar = Tsql.VirgulleBol(ic);
            switch (x.Deger.ToUpperInvariant())
            {
                case "COUNT": case "OBJECT_ID": case "DB_ID": case "HAS_DBACCESS": case "HAS_PERMS_BY_NAME":
                    return SqlTipi.Int;
                case "SYSUTCDATETIME": return SqlTipi.DateTime2;
                case "SYSDATETIMEOFFSET": return SqlTipi.DateTimeOffset;
                case "CAST":
                {
                    int a = Tsql.UstDuzeyBul(ic, 0, "AS");
                    return a < 0 ? null : SqlTipi.Coz(TipMetni(ic.Skip(a + 1)));
                }
                case "DATEADD": return argumanlar.Count == 3 ? Ipucu(argumanlar[2], hedefTablo) ?? SqlTipi.DateTime2 : null;
                // SUM is typed as its argument, so a tinyint or smallint sum keeps that type here,
                // where SQL Server widens it to int.
                case "MAX": case "SUM": return Ipucu(argumanlar[0], hedefTablo);
            }
            return null;
        }
        if (x.AdMi)
        {
            // [takma.]sütun
            var kolon = e.Count >= 3 && e[1].Op(".") ? e[2] : x;
            if (kolon.AdMi) return KolonTipi(kolon.Deger, hedefTablo);
        }
        return null;
    }

    private static string TipMetni(IEnumerable<Tok> t) =>
        string.Concat(t.Select(x => x.Tur == TT.Isaret ? x.Deger : x.Deger)).Trim();

    private SqlTipi? KolonTipi(string kolon, string? tercih)
    {
        var tablolar = Tablolar(null);
        // A column's type comes from the preferred table first, then from any table of the current
        // database that has a column of that name, not from the tables the query actually reads.
        var adaylar = tablolar.Where(t => tercih == null || t.Ad.Equals(tercih, StringComparison.OrdinalIgnoreCase))
            .Concat(tablolar).SelectMany(t => t.Kolonlar).Where(k => k.Ad.Equals(kolon, StringComparison.OrdinalIgnoreCase));
        return adaylar.Select(k => SqlTipi.Coz(k.Tip)).FirstOrDefault(k => k != null);
    }

    // ---------------- Değişkenler ----------------

    /// <summary>Bir ifadeyi (FROM'suz) değerlendirir.</summary>
    private object? Deger(List<Tok> ifade)
    {
        var r = Sorgu("SELECT " + Cevir(ifade));
        return r.Satirlar.Count > 0 ? r.Satirlar[0][0] : null;
    }

    // ---------------- EXEC ----------------

    private void Exec(List<Tok> t)
    {
        if (t.Count > 1 && t[1].Op("("))
        {
            var kap = Tsql.Kapanis(t, 1);
            var metin = Convert.ToString(Deger(t.GetRange(2, kap - 2)), CultureInfo.InvariantCulture) ?? "";
            var eskiDb = Veritabani;
            var eskiDeg = _degiskenler;
            try
            {
                _degiskenler = new(StringComparer.OrdinalIgnoreCase);
                foreach (var d in Tsql.Ayir(Tsql.Parcala(metin))) Yurut(d);
            }
            finally
            {
                _degiskenler = eskiDeg;
                if (!Veritabani.Equals(eskiDb, StringComparison.OrdinalIgnoreCase)) VeritabaniAc(eskiDb, true);
            }
            return;
        }
        var ad = t.Count > 1 ? t[1].Deger : "";
        // Every named procedure, system procedures included, gives error 2812 here.
        throw new TsqlHatasi(2812, $"Could not find stored procedure '{ad}'.");
    }

    // ---------------- Veritabanı ----------------

    private void VeritabaniAc(string ad, bool bildir)
    {
        var gercek = _depo.Bul(ad) ?? throw new TsqlHatasi(911, $"Database '{ad}' does not exist. Make sure that the name is entered correctly.");
        if (gercek.Equals(Veritabani, StringComparison.OrdinalIgnoreCase)) return;
        // SQL Server allows USE inside a transaction; here it throws.
        if (IslemdeMi) throw new TsqlHatasi(50000, "SQL Server stand-in: USE is not supported inside a transaction.");
        var eski = Veritabani;
        _c.Dispose();
        _ekli.Clear();
        _c = _depo.Ac(gercek);
        Veritabani = gercek;
        if (bildir) _cikti.VeritabaniDegisti(gercek, eski);
    }

    /// <summary>Verilen veritabanının (null: geçerli) tabloları.</summary>
    public List<TabloBilgisi> Tablolar(string? db)
    {
        var sema = Sema(db);
        if (sema == null) return [];
        return Meta.Tablolar(_c, sema);
    }

    /// <summary>Veritabanının bu bağlantıdaki şema adı: geçerli için "main", diğerleri ekleyerek.</summary>
    private string? Sema(string? db)
    {
        if (db == null || db.Equals(Veritabani, StringComparison.OrdinalIgnoreCase)) return "main";
        var gercek = _depo.Bul(db);
        if (gercek == null) return null;
        if (!_ekli.Contains(gercek))
        {
            // Reaching another database inside a transaction is refused here, though SQL Server
            // allows it; SQLite cannot ATTACH a database while a transaction is open.
            if (IslemdeMi) throw new TsqlHatasi(50000, "SQL Server stand-in: a statement inside a transaction cannot reach another database.");
            Sorgu($"ATTACH DATABASE '{_depo.Dosya(gercek).Replace("'", "''")}' AS {Q(gercek)}", false);
            _ekli.Add(gercek);
        }
        return gercek;
    }

    private static string Q(string ad) => "\"" + ad.Replace("\"", "\"\"") + "\"";
}
