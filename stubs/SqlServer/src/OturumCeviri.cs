// Stand-in for SQL Server: rewrites the T-SQL of one statement into SQLite SQL (names, TOP,
// OFFSET/FETCH, COLLATE, CAST/CONVERT, date functions, catalog views, string concatenation).
using System.Globalization;
using System.Text;

namespace SqlServerStandIn;

public sealed partial class Oturum
{
    private readonly List<(string Gorunum, string Db)> _gorunumler = [];

    private static readonly HashSet<string> Ipuclari = new(StringComparer.OrdinalIgnoreCase)
    {
        "NOLOCK", "HOLDLOCK", "UPDLOCK", "ROWLOCK", "READPAST", "TABLOCK", "TABLOCKX", "XLOCK", "PAGLOCK", "NOWAIT",
        "SERIALIZABLE", "READCOMMITTED", "REPEATABLEREAD", "READUNCOMMITTED", "INDEX", "FORCESEEK",
    };

    private sealed class Yazici
    {
        private readonly StringBuilder _sb = new();
        private bool _yapis = true;
        public void Ekle(string s)
        {
            if (s == ".") { while (_sb.Length > 0 && _sb[^1] == ' ') _sb.Length--; _sb.Append('.'); _yapis = true; return; }
            if (!_yapis) _sb.Append(' ');
            _sb.Append(s);
            _yapis = false;
        }
        public override string ToString() => _sb.ToString();
    }

    private static readonly System.Text.RegularExpressions.Regex TarihSabiti =
        new(@"^\d{4}-\d{2}-\d{2}([ T]\d{2}:\d{2}(:\d{2}(\.\d{1,7})?)?)?$", System.Text.RegularExpressions.RegexOptions.Compiled);

    private static string Lit(string s) => "'" + s.Replace("'", "''") + "'";

    private string Yaz(Tok x) => x.Tur switch
    {
        TT.Tirnakli => Q(x.Deger),
        TT.Metin => Lit(x.Deger),
        TT.Degisken => x.Deger.ToLowerInvariant(),
        TT.Sayi when x.Deger.StartsWith("0x", StringComparison.OrdinalIgnoreCase) => "X'" + (x.Deger.Length % 2 == 1 ? "0" : "") + x.Deger[2..] + "'",
        TT.Isaret when x.Deger == "!<" => ">=",
        TT.Isaret when x.Deger == "!>" => "<=",
        TT.Ad when x.Deger.StartsWith('#') => Q(x.Deger),
        _ => x.Deger,
    };

    /// <summary>T-SQL ifade/deyim parçalarını SQLite metnine çevirir.</summary>
    private string Cevir(List<Tok> t)
    {
        var y = new Yazici();
        CevirIc(t, 0, t.Count, y);
        return y.ToString();
    }

    private string CevirAlt(List<Tok> t, int bas, int son)
    {
        var y = new Yazici();
        CevirIc(t, bas, son, y);
        return y.ToString();
    }

    private void CevirIc(List<Tok> t, int bas, int son, Yazici y)
    {
        int d = 0;
        var limitler = new Dictionary<int, string>();
        for (int i = bas; i < son; i++)
        {
            var x = t[i];
            if (x.Op("("))
            {
                d++;
                y.Ekle("(");
                continue;
            }
            if (x.Op(")"))
            {
                if (limitler.Remove(d, out var lim)) y.Ekle("LIMIT " + lim);
                d--;
                y.Ekle(")");
                continue;
            }
            if (x.IsAny("UNION", "EXCEPT", "INTERSECT") && limitler.Remove(d, out var lim2))
                y.Ekle("LIMIT " + lim2);
            if (x.Tur == TT.Degisken)
            {
                y.Ekle(Sistem(x) ?? Yaz(x));
                continue;
            }
            if (x.Op("+") && Birlestirme(t, i, bas, son))
            {
                y.Ekle("||");
                continue;
            }
            if (x.Tur == TT.Metin && !(i > bas && t[i - 1].Is("LIKE")) && TarihSabiti.IsMatch(x.Deger)
                && DateTime.TryParse(x.Deger, CultureInfo.InvariantCulture, DateTimeStyles.None, out var tarih))
            {
                // Tarih sabiti, parametrelerle aynı biçimde saklanır ve karşılaştırılır.
                y.Ekle(Lit(tarih.ToString(SqlTipi.TarihBicimi, CultureInfo.InvariantCulture)));
                continue;
            }
            if (x.Tur != TT.Ad && x.Tur != TT.Tirnakli)
            {
                y.Ekle(Yaz(x));
                continue;
            }
            // Çok parçalı ad: a.b.c (a..c da olur).
            if (i + 1 < son && t[i + 1].Op("."))
            {
                var parcalar = new List<Tok?> { x };
                int j = i;
                while (j + 1 < son && t[j + 1].Op("."))
                {
                    if (j + 2 < son && t[j + 2].Op(".")) { parcalar.Add(null); j++; continue; }
                    if (j + 2 < son && (t[j + 2].AdMi || t[j + 2].Op("*"))) { parcalar.Add(t[j + 2]); j += 2; continue; }
                    break;
                }
                y.Ekle(CokParcali(parcalar));
                i = j;
                continue;
            }
            if (x.Tur == TT.Tirnakli) { y.Ekle(Yaz(x)); continue; }
            var k = x.Deger.ToUpperInvariant();
            if (i + 1 < son && t[i + 1].Op("(") && Islev(t, ref i, son, y)) continue;
            switch (k)
            {
                case "SELECT":
                    y.Ekle("SELECT");
                    if (i + 1 < son && t[i + 1].IsAny("DISTINCT", "ALL")) y.Ekle(t[++i].Deger);
                    if (i + 1 < son && t[i + 1].Is("TOP"))
                    {
                        i += 2;
                        string n;
                        if (t[i].Op("(")) { var kap = Tsql.Kapanis(t, i); n = "(" + CevirAlt(t, i + 1, kap) + ")"; i = kap; }
                        else n = Yaz(t[i]);
                        if (i + 1 < son && t[i + 1].Is("PERCENT")) throw new TsqlHatasi(50000, "SQL Server stand-in does not support TOP … PERCENT.");
                        if (i + 2 < son && t[i + 1].Is("WITH") && t[i + 2].Is("TIES")) i += 2;
                        limitler[d] = n;
                    }
                    continue;
                case "WITH" when i + 2 < son && t[i + 1].Op("(") && Ipuclari.Contains(t[i + 2].Deger):
                    i = Tsql.Kapanis(t, i + 1);
                    continue;
                case "COLLATE" when i + 1 < son:
                    i++;
                    y.Ekle(t[i].Deger.Contains("_CS", StringComparison.OrdinalIgnoreCase) || t[i].Deger.EndsWith("_BIN", StringComparison.OrdinalIgnoreCase) || t[i].Deger.EndsWith("_BIN2", StringComparison.OrdinalIgnoreCase) ? "COLLATE BINARY" : "COLLATE NOCASE");
                    continue;
                case "OFFSET":
                {
                    int r = Tsql.UstDuzeyBul(t, i + 1, "ROWS", "ROW");
                    if (r < 0 || r >= son) break;
                    var atla = CevirAlt(t, i + 1, r);
                    var al = "-1";
                    i = r;
                    if (i + 2 < son && t[i + 1].Is("FETCH") && t[i + 2].IsAny("NEXT", "FIRST"))
                    {
                        int r2 = Tsql.UstDuzeyBul(t, i + 3, "ROWS", "ROW");
                        al = CevirAlt(t, i + 3, r2);
                        i = r2;
                        if (i + 1 < son && t[i + 1].Is("ONLY")) i++;
                    }
                    y.Ekle($"LIMIT {al} OFFSET {atla}");
                    continue;
                }
                case "CURRENT_TIMESTAMP":
                    y.Ekle("getdate()");
                    continue;
                case "ISNULL" when !(i + 1 < son && t[i + 1].Op("(")):
                    y.Ekle("ISNULL");
                    continue;
            }
            y.Ekle(Yaz(x));
        }
        foreach (var lim in limitler.OrderByDescending(p => p.Key)) y.Ekle("LIMIT " + lim.Value);
    }

    /// <summary>+ işlecinin metin birleştirme olup olmadığı (yanında metin sabiti ya da metin değişkeni varsa).</summary>
    private bool Birlestirme(List<Tok> t, int i, int bas, int son)
    {
        bool Metin(Tok x) => x.Tur == TT.Metin ||
            x.Tur == TT.Degisken && _degiskenler.TryGetValue(x.Deger.ToLowerInvariant(), out var v) && (v.Deger is string || v.Tip is { Tur: TipTuru.NVarChar });
        if (i > bas && Metin(t[i - 1])) return true;
        if (i + 1 < son && Metin(t[i + 1])) return true;
        if (i + 1 < son && t[i + 1].IsAny("CAST", "CONVERT") && MetneCevirme(t, i + 1)) return true;
        if (i > bas && t[i - 1].Op(")"))
        {
            // (… AS NVARCHAR(…)) ile biten CAST
            for (int j = i - 1, d = 0; j >= bas; j--)
            {
                if (t[j].Op(")")) d++;
                else if (t[j].Op("(") && --d == 0) return j > bas && t[j - 1].IsAny("CAST", "CONVERT") && MetneCevirme(t, j - 1);
            }
        }
        return false;
    }

    private static bool MetneCevirme(List<Tok> t, int i)
    {
        if (i + 1 >= t.Count || !t[i + 1].Op("(")) return false;
        var kap = Tsql.Kapanis(t, i + 1);
        var ic = t.GetRange(i + 2, kap - i - 2);
        var tip = t[i].Is("CAST") ? ic.Skip(Math.Max(Tsql.UstDuzeyBul(ic, 0, "AS") + 1, 0)).FirstOrDefault() : ic.FirstOrDefault();
        return tip.IsAny("NVARCHAR", "VARCHAR", "NCHAR", "CHAR", "SYSNAME");
    }

    private string? Sistem(Tok x) => x.Deger.ToUpperInvariant() switch
    {
        "@@VERSION" => Lit(SurumMetni),
        "@@ROWCOUNT" => _sonSayi.ToString(CultureInfo.InvariantCulture),
        "@@IDENTITY" => "last_insert_rowid()",
        "@@SERVERNAME" => Lit(Environment.MachineName),
        "@@SERVICENAME" => "'MSSQLSERVER'",
        "@@SPID" => "51",
        "@@TRANCOUNT" => IslemdeMi ? "1" : "0",
        "@@ERROR" => "0",
        "@@LANGUAGE" => "'us_english'",
        "@@FETCH_STATUS" => "-1",
        _ => null,
    };

    public const string SurumMetni = "Microsoft SQL Server 2022 (RTM) - 16.0.1000.6 (X64) (SQL Server stand-in on SQLite)\n\tDeveloper Edition (64-bit)";

    /// <summary>İşlev çağrısını çevirir; işlenmediyse false.</summary>
    private bool Islev(List<Tok> t, ref int i, int son, Yazici y)
    {
        var ad = t[i].Deger.ToUpperInvariant();
        var ac = i + 1;
        var kap = Tsql.Kapanis(t, ac);
        var ic = t.GetRange(ac + 1, kap - ac - 1);
        var argumanlar = ic.Count == 0 ? [] : Tsql.VirgulleBol(ic);
        string Arg(int n) => Cevir(argumanlar[n]);
        string? sonuc = null;
        switch (ad)
        {
            case "CAST":
            case "TRY_CAST":
            {
                int a = Tsql.UstDuzeyBul(ic, 0, "AS");
                if (a < 0) throw new TsqlHatasi(102, "Incorrect syntax near 'CAST'.");
                sonuc = $"{(ad == "CAST" ? "tsql_cast" : "tsql_trycast")}({Cevir(ic.Take(a).ToList())}, {Lit(TipMetni(ic.Skip(a + 1)))})";
                break;
            }
            case "CONVERT":
            case "TRY_CONVERT":
                sonuc = $"{(ad == "CONVERT" ? "tsql_cast" : "tsql_trycast")}({Arg(1)}, {Lit(TipMetni(argumanlar[0]))})";
                break;
            case "ISNULL": sonuc = $"ifnull({Arg(0)}, {Arg(1)})"; break;
            case "LEN": sonuc = $"tsql_len({Arg(0)})"; break;
            case "LEFT": sonuc = $"tsql_left({Arg(0)}, {Arg(1)})"; break;
            case "RIGHT": sonuc = $"tsql_right({Arg(0)}, {Arg(1)})"; break;
            case "SUBSTRING": sonuc = $"substr({Arg(0)}, {Arg(1)}, {Arg(2)})"; break;
            case "CEILING": sonuc = $"ceil({Arg(0)})"; break;
            case "COUNT_BIG": sonuc = "count(" + Cevir(ic) + ")"; break;
            case "STRING_AGG": sonuc = $"group_concat({Arg(0)}, {Arg(1)})"; break;
            case "DATEADD":
            case "DATEDIFF":
            case "DATEPART":
            case "DATENAME":
                sonuc = $"{(ad == "DATENAME" ? "datepart" : ad.ToLowerInvariant())}({Lit(argumanlar[0][0].Deger)}, {string.Join(", ", argumanlar.Skip(1).Select(Cevir))})";
                break;
            case "SCOPE_IDENTITY": sonuc = "last_insert_rowid()"; break;
            case "DB_NAME" when argumanlar.Count == 0: sonuc = Lit(Veritabani); break;
            case "DB_NAME":
            {
                var id = Convert.ToInt32(Sabit(argumanlar[0]), CultureInfo.InvariantCulture);
                var db = _depo.Liste().FirstOrDefault(x => x.Kimlik == id).Ad;
                sonuc = db == null ? "NULL" : Lit(db);
                break;
            }
            case "DB_ID" when argumanlar.Count == 0: sonuc = _depo.Kimlik(Veritabani)!.Value.ToString(CultureInfo.InvariantCulture); break;
            case "DB_ID" when SabitMi(argumanlar[0]):
                sonuc = _depo.Kimlik(Convert.ToString(Sabit(argumanlar[0]), CultureInfo.InvariantCulture))?.ToString(CultureInfo.InvariantCulture) ?? "NULL";
                break;
            case "OBJECT_ID" when argumanlar.All(SabitMi):
            {
                var nesne = Convert.ToString(Sabit(argumanlar[0]), CultureInfo.InvariantCulture);
                var tur = argumanlar.Count > 1 ? Convert.ToString(Sabit(argumanlar[1]), CultureInfo.InvariantCulture) : null;
                sonuc = nesne == null ? "NULL" : Meta.NesneKimligi(_depo, this, nesne, tur)?.ToString(CultureInfo.InvariantCulture) ?? "NULL";
                break;
            }
            case "COL_LENGTH" when argumanlar.All(SabitMi):
            {
                var (db, tablo) = Meta.AdCoz(Convert.ToString(Sabit(argumanlar[0]), CultureInfo.InvariantCulture) ?? "");
                var kolon = Convert.ToString(Sabit(argumanlar[1]), CultureInfo.InvariantCulture);
                var k = Tablolar(db).FirstOrDefault(x => x.Ad.Equals(tablo, StringComparison.OrdinalIgnoreCase))?.Kolonlar
                    .FirstOrDefault(x => x.Ad.Equals(kolon, StringComparison.OrdinalIgnoreCase));
                sonuc = k == null ? "NULL" : (SqlTipi.Coz(k.Tip) ?? SqlTipi.NVarChar).SistemBilgisi().Uzunluk.ToString(CultureInfo.InvariantCulture);
                break;
            }
            case "OBJECT_NAME" when argumanlar.All(SabitMi):
            {
                var id = Convert.ToInt32(Sabit(argumanlar[0]), CultureInfo.InvariantCulture);
                var tb = Tablolar(null).FirstOrDefault(x => Meta.Kimlik(x.Ad) == id);
                sonuc = tb == null ? "NULL" : Lit(tb.Ad);
                break;
            }
            case "SCHEMA_NAME": sonuc = "'dbo'"; break;
            case "SCHEMA_ID": sonuc = "1"; break;
            case "SUSER_SNAME":
            case "SUSER_NAME":
            case "ORIGINAL_LOGIN":
                sonuc = Lit(Kullanici); break;
            case "USER_NAME": sonuc = "'dbo'"; break;
            case "SERVERPROPERTY":
            {
                var p = Convert.ToString(Sabit(argumanlar[0]), CultureInfo.InvariantCulture)?.ToLowerInvariant();
                sonuc = p switch
                {
                    "productversion" => "'16.0.1000.6'",
                    "productlevel" => "'RTM'",
                    "edition" => "'Developer Edition (64-bit)'",
                    "machinename" or "servername" => Lit(Environment.MachineName),
                    "isintegratedsecurityonly" => "0",
                    "collation" => "'SQL_Latin1_General_CP1_CI_AS'",
                    "engineedition" => "3",
                    _ => "NULL",
                };
                break;
            }
            case "ERROR_MESSAGE": sonuc = _sonHata == null ? "NULL" : Lit(_sonHata.Message); break;
            case "ERROR_NUMBER": sonuc = _sonHata == null ? "NULL" : _sonHata.Numara.ToString(CultureInfo.InvariantCulture); break;
            case "ERROR_SEVERITY": sonuc = _sonHata == null ? "NULL" : _sonHata.Sinif.ToString(CultureInfo.InvariantCulture); break;
            case "ERROR_STATE": sonuc = _sonHata == null ? "NULL" : "1"; break;
            case "GETDATE": case "GETUTCDATE": case "SYSDATETIME": case "SYSUTCDATETIME": case "SYSDATETIMEOFFSET": case "NEWID":
                sonuc = ad.ToLowerInvariant() + "()"; break;
            case "EXISTS":
                return false;
        }
        if (sonuc == null) return false;
        y.Ekle(sonuc);
        i = kap;
        return true;
    }

    private bool SabitMi(List<Tok> a) => a.All(x => x.Tur is TT.Metin or TT.Sayi || x.Tur == TT.Degisken && !x.Deger.StartsWith("@@", StringComparison.Ordinal) || x.Op("+") || x.Op("-"));

    private object? Sabit(List<Tok> a) => Deger(a);

    /// <summary>Çok parçalı adı çevirir: db.dbo.T, dbo.T, sys.X, INFORMATION_SCHEMA.X, takma.sütun.</summary>
    private string CokParcali(List<Tok?> p)
    {
        string Ad(Tok? x) => x?.Deger ?? "";
        bool Sema(Tok? x) => x == null || Ad(x).Equals("dbo", StringComparison.OrdinalIgnoreCase);
        bool SysMi(Tok? x) => x != null && (Ad(x).Equals("sys", StringComparison.OrdinalIgnoreCase) || Ad(x).Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase));
        if (p.Count == 4) p.RemoveAt(0); // sunucu adı
        if (p.Count == 3)
        {
            if (SysMi(p[1])) return Gorunum(Ad(p[1]) + "." + Ad(p[2]), Ad(p[0]));
            if (Sema(p[1]) || p[1] == null)
            {
                var db = _depo.Bul(Ad(p[0])) ?? throw new TsqlHatasi(208, $"Invalid object name '{Ad(p[0])}.dbo.{Ad(p[2])}'.");
                var sema = this.Sema(db)!;
                return sema == "main" ? Q(Ad(p[2])) : Q(sema) + "." + Q(Ad(p[2]));
            }
            if (Sema(p[0])) return Q(Ad(p[1])) + "." + Yaz(p[2]!.Value);
        }
        if (p.Count == 2)
        {
            if (SysMi(p[0])) return Gorunum(Ad(p[0]) + "." + Ad(p[1]), null);
            if (Sema(p[0])) return Yaz(p[1]!.Value);
            if (p[0]!.Value.IsAny("INSERTED", "DELETED")) return Yaz(p[1]!.Value);
        }
        return string.Join(".", p.Select(x => x == null ? "" : x.Value.Op("*") ? "*" : Yaz(x.Value)));
    }

    private string Gorunum(string ad, string? db)
    {
        if (!Meta.Gorunumler.ContainsKey(ad)) throw new TsqlHatasi(208, $"Invalid object name '{ad}'. (SQL Server stand-in knows: {string.Join(", ", Meta.Gorunumler.Keys)})");
        var gercek = db == null ? Veritabani : _depo.Bul(db) ?? throw new TsqlHatasi(911, $"Database '{db}' does not exist. Make sure that the name is entered correctly.");
        _gorunumler.Add((ad, gercek));
        return "temp." + Q(GorunumTablosu(ad, gercek));
    }

    private static string GorunumTablosu(string ad, string db) => "__" + ad.Replace('.', '_').ToLowerInvariant() + "__" + db.ToLowerInvariant();

    /// <summary>Çevirinin istediği katalog görünümlerini geçici tablolar olarak doldurur.</summary>
    private void Hazirla()
    {
        if (_gorunumler.Count == 0) return;
        var istenen = _gorunumler.Distinct().ToList();
        _gorunumler.Clear();
        foreach (var (ad, db) in istenen)
        {
            var tablo = "temp." + Q(GorunumTablosu(ad, db));
            Sorgu($"DROP TABLE IF EXISTS {tablo}", false);
            Sorgu($"CREATE TABLE {tablo} ({Meta.Gorunumler[ad]})", false);
            var tablolar = ad.StartsWith("sys.databases", StringComparison.OrdinalIgnoreCase) || ad.Contains("principals") || ad.Contains("logins") || ad.Equals("sys.types", StringComparison.OrdinalIgnoreCase) || ad.Equals("sys.schemas", StringComparison.OrdinalIgnoreCase)
                ? [] : Tablolar(db);
            foreach (var satir in Meta.Satirlar(ad, db, tablolar, _depo, Kullanici))
            {
                var eski = _degiskenler;
                _degiskenler = new(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < satir.Length; i++) _degiskenler["@p" + i] = (satir[i], null);
                Sorgu($"INSERT INTO {tablo} VALUES ({string.Join(", ", satir.Select((_, i) => "@p" + i))})", false);
                _degiskenler = eski;
            }
        }
    }
}
