// Stand-in for SQL Server: rewrites the T-SQL of one statement into SQLite SQL (names, TOP,
// OFFSET/FETCH, COLLATE, CAST, DATEADD, catalog views).
using System.Globalization;
using System.Text;

namespace SqlServerStandIn;

public sealed partial class Oturum
{
    private readonly List<(string Gorunum, string Db)> _gorunumler = [];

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

    private static string Lit(string s) => "'" + s.Replace("'", "''") + "'";

    private string Yaz(Tok x) => x.Tur switch
    {
        TT.Tirnakli => Q(x.Deger),
        TT.Metin => Lit(x.Deger),
        TT.Degisken => x.Deger.ToLowerInvariant(),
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
            if (x.Tur == TT.Degisken)
            {
                y.Ekle(Sistem(x) ?? Yaz(x));
                continue;
            }
            if (x.Tur != TT.Ad && x.Tur != TT.Tirnakli)
            {
                y.Ekle(Yaz(x));
                continue;
            }
            // Çok parçalı ad: a.b.c
            if (i + 1 < son && t[i + 1].Op("."))
            {
                var parcalar = new List<Tok?> { x };
                int j = i;
                while (j + 2 < son && t[j + 1].Op(".") && t[j + 2].AdMi) { parcalar.Add(t[j + 2]); j += 2; }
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
                    if (i + 1 < son && t[i + 1].Is("TOP"))
                    {
                        i += 2;
                        var kap = Tsql.Kapanis(t, i);
                        limitler[d] = "(" + CevirAlt(t, i + 1, kap) + ")";
                        i = kap;
                    }
                    continue;
                // Any collation name is dropped and replaced by NOCASE in this stub, so a
                // case-sensitive collation such as one ending in _CS_AS still compares without
                // case, unlike SQL Server, which applies the collation named.
                case "COLLATE" when i + 1 < son:
                    i++;
                    y.Ekle("COLLATE NOCASE");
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
            }
            y.Ekle(Yaz(x));
        }
        foreach (var lim in limitler.OrderByDescending(p => p.Key)) y.Ekle("LIMIT " + lim.Value);
    }

    private string? Sistem(Tok x) => x.Deger.ToUpperInvariant() switch
    {
        "@@VERSION" => Lit(SurumMetni),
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
        string? sonuc = null;
        switch (ad)
        {
            case "CAST":
            {
                int a = Tsql.UstDuzeyBul(ic, 0, "AS");
                if (a < 0) throw new TsqlHatasi(102, "Incorrect syntax near 'CAST'.");
                sonuc = $"tsql_cast({Cevir(ic.Take(a).ToList())}, {Lit(TipMetni(ic.Skip(a + 1)))})";
                break;
            }
            case "DATEADD":
                sonuc = $"dateadd({Lit(argumanlar[0][0].Deger)}, {string.Join(", ", argumanlar.Skip(1).Select(Cevir))})";
                break;
            case "DB_ID" when SabitMi(argumanlar[0]):
                sonuc = _depo.Kimlik(Convert.ToString(Sabit(argumanlar[0]), CultureInfo.InvariantCulture))?.ToString(CultureInfo.InvariantCulture) ?? "NULL";
                break;
            case "OBJECT_ID" when argumanlar.All(SabitMi):
            {
                var nesne = Convert.ToString(Sabit(argumanlar[0]), CultureInfo.InvariantCulture);
                var tur = argumanlar.Count > 1 ? Convert.ToString(Sabit(argumanlar[1]), CultureInfo.InvariantCulture) : null;
                sonuc = nesne == null ? "NULL" : Meta.NesneKimligi(this, nesne, tur)?.ToString(CultureInfo.InvariantCulture) ?? "NULL";
                break;
            }
            case "HAS_PERMS_BY_NAME" when argumanlar.Count == 3 && argumanlar.All(SabitMi):
            {
                // The login owns every database: every right on an object that exists, but no write
                // to a database opened read-only. An unknown object gives NULL, as on SQL Server.
                var (db, nesne) = Meta.AdCoz(Convert.ToString(Sabit(argumanlar[0]), CultureInfo.InvariantCulture) ?? "");
                var yazma = Convert.ToString(Sabit(argumanlar[2]), CultureInfo.InvariantCulture)?.ToUpperInvariant() is "INSERT" or "UPDATE" or "DELETE";
                sonuc = !Tablolar(db).Any(x => x.Ad.Equals(nesne, StringComparison.OrdinalIgnoreCase)) ? "NULL"
                    : yazma && SQLitePCL.raw.sqlite3_db_readonly(_c.Handle, Sema(db)) == 1 ? "0" : "1";
                break;
            }
            case "SYSUTCDATETIME": case "SYSDATETIMEOFFSET":
                sonuc = ad.ToLowerInvariant() + "()"; break;
        }
        if (sonuc == null) return false;
        y.Ekle(sonuc);
        i = kap;
        return true;
    }

    private bool SabitMi(List<Tok> a) => a.All(x => x.Tur is TT.Metin or TT.Sayi || x.Tur == TT.Degisken && !x.Deger.StartsWith("@@", StringComparison.Ordinal) || x.Op("+") || x.Op("-"));

    private object? Sabit(List<Tok> a) => Deger(a);

    /// <summary>Çok parçalı adı çevirir: db.dbo.T, dbo.T, sys.X, takma.sütun.</summary>
    private string CokParcali(List<Tok?> p)
    {
        string Ad(Tok? x) => x?.Deger ?? "";
        bool Sema(Tok? x) => x == null || Ad(x).Equals("dbo", StringComparison.OrdinalIgnoreCase);
        bool SysMi(Tok? x) => x != null && Ad(x).Equals("sys", StringComparison.OrdinalIgnoreCase);
        if (p.Count == 3)
        {
            if (SysMi(p[1])) return Gorunum(Ad(p[1]) + "." + Ad(p[2]), Ad(p[0]));
            if (Sema(p[1]))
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
            if (p[0]!.Value.IsAny("INSERTED")) return Yaz(p[1]!.Value);
        }
        return string.Join(".", p.Select(x => Yaz(x!.Value)));
    }

    private string Gorunum(string ad, string? db)
    {
        // Only the catalog views listed in Meta.Gorunumler can be queried in this stub, while SQL
        // Server exposes many more sys views, and its error 208 for an unknown name does not list
        // the views it knows.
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
            var tablolar = ad.Equals("sys.databases", StringComparison.OrdinalIgnoreCase) || ad.Contains("principals")
                ? [] : Tablolar(db);
            foreach (var satir in Meta.Satirlar(ad, tablolar, _depo, Kullanici))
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
