// Stand-in for SQL Server: CREATE DATABASE/TABLE/INDEX and MERGE, turned into SQLite statements.
// The declared T-SQL type of each column is kept as the SQLite column type, so result sets carry it.
using System.Globalization;

namespace SqlServerStandIn;

public sealed partial class Oturum
{
    private static readonly string[] KisitSozcukleri = ["CONSTRAINT", "DEFAULT", "NOT", "NULL", "PRIMARY", "UNIQUE", "COLLATE", "IDENTITY"];

    /// <summary>Ad parçalarından (db, tablo) ve SQLite'taki şema öneki.</summary>
    private (string Onek, string Tablo) TabloAdi(List<Tok> t, ref int i)
    {
        var parcalar = new List<string>();
        while (i < t.Count && t[i].AdMi)
        {
            parcalar.Add(t[i].Deger);
            i++;
            if (!(i < t.Count && t[i].Op("."))) break;
            i++;
        }
        if (parcalar.Count == 0) throw new TsqlHatasi(102, $"Incorrect syntax near '{(i < t.Count ? t[i].ToString() : "")}'.");
        var tablo = parcalar[^1];
        var db = parcalar.Count >= 3 ? parcalar[^3] : null;
        if (db != null && _depo.Bul(db) == null) throw new TsqlHatasi(911, $"Database '{db}' does not exist. Make sure that the name is entered correctly.");
        var sema = Sema(db)!;
        return (sema == "main" ? "" : Q(sema) + ".", tablo);
    }

    private void Olustur(List<Tok> t)
    {
        int i = 1;
        bool tekil = false;
        // Only UNIQUE may stand between CREATE and the object kind in this stub, so CREATE UNIQUE
        // CLUSTERED INDEX or CREATE NONCLUSTERED INDEX, which SQL Server accepts, end in the
        // unsupported error.
        while (t[i].Is("UNIQUE")) { tekil = true; i++; }
        var tur = t[i].Deger.ToUpperInvariant();
        i++;
        switch (tur)
        {
            case "DATABASE":
                _depo.Olustur(t[i].Deger);
                return;
            case "TABLE":
                TabloOlustur(t, i);
                return;
            case "INDEX":
                IndeksOlustur(t, i, tekil);
                return;
            // CREATE USER and CREATE LOGIN do nothing in this stub, while SQL Server creates the
            // principal.
            case "USER":
            case "LOGIN":
                return;
        }
        throw Desteklenmiyor(t);
    }

    private void TabloOlustur(List<Tok> t, int i)
    {
        var (onek, ad) = TabloAdi(t, ref i);
        if (!t[i].Op("(")) throw Desteklenmiyor(t);
        var kap = Tsql.Kapanis(t, i);
        var ogeler = Tsql.VirgulleBol(t.GetRange(i + 1, kap - i - 1));
        var tanimlar = new List<string>();
        var kisitlar = new List<string>();
        string? kimlikKolonu = null, kimlikTipi = null;
        List<string>? pk = null;
        foreach (var oge in ogeler)
        {
            if (oge[0].Is("PRIMARY"))
            {
                var ac = oge.FindIndex(x => x.Op("("));
                pk = Tsql.VirgulleBol(oge.GetRange(ac + 1, Tsql.Kapanis(oge, ac) - ac - 1)).Select(k => k[0].Deger).ToList();
                continue;
            }
            var k = KolonTanimi(oge);
            if (k.Kimlik) { kimlikKolonu = oge[0].Deger; kimlikTipi = k.Tip; }
            tanimlar.Add(k.Tanim);
        }
        if (pk != null)
        {
            if (kimlikKolonu != null && pk.Count == 1 && pk[0].Equals(kimlikKolonu, StringComparison.OrdinalIgnoreCase)) { }
            else if (kimlikKolonu != null) kisitlar.Add("UNIQUE (" + string.Join(", ", pk.Select(Q)) + ")");
            else kisitlar.Add("PRIMARY KEY (" + string.Join(", ", pk.Select(Q)) + ")");
        }
        Calistir0($"CREATE TABLE {onek}{Q(ad)} ({string.Join(", ", tanimlar.Concat(kisitlar))})");
        if (kimlikKolonu != null) KimlikKaydet(onek, ad, kimlikKolonu, kimlikTipi!);
    }

    private void KimlikKaydet(string onek, string tablo, string kolon, string tip)
    {
        Sqlite($"CREATE TABLE IF NOT EXISTS {onek}{Meta.KimlikTablosu} (tablo TEXT COLLATE NOCASE, kolon TEXT COLLATE NOCASE, tip TEXT)");
        Sqlite($"DELETE FROM {onek}{Meta.KimlikTablosu} WHERE tablo = {Lit(tablo)}");
        Sqlite($"INSERT INTO {onek}{Meta.KimlikTablosu} VALUES ({Lit(tablo)}, {Lit(kolon)}, {Lit(tip)})");
    }

    /// <summary>Bir sütun tanımını çevirir. IDENTITY sütunu INTEGER PRIMARY KEY AUTOINCREMENT olur.</summary>
    private (string Tanim, bool Kimlik, string Tip) KolonTanimi(List<Tok> oge)
    {
        var ad = oge[0].Deger;
        int i = 1;
        var tipAdi = oge[i].Deger;
        i++;
        var tip = tipAdi.ToUpperInvariant();
        if (i < oge.Count && oge[i].Op("("))
        {
            var kap = Tsql.Kapanis(oge, i);
            tip += "(" + string.Join(",", oge.Skip(i + 1).Take(kap - i - 1).Where(x => !x.Op(",")).Select(x => x.Is("MAX") ? "-1" : x.Deger)) + ")";
            i = kap + 1;
        }
        var sqlTipi = SqlTipi.Coz(tip) ?? throw new TsqlHatasi(2715, $"Column, parameter, or variable #{ad}: Cannot find data type {tipAdi}.");
        bool kimlik = false, bosDegil = false, pk = false, tekil = false;
        string? varsayilan = null;
        // Every text column gets NOCASE in this stub, and a COLLATE clause in the column
        // definition is skipped, whereas SQL Server uses the collation named there or else the
        // database default.
        string harman = sqlTipi.MetinMi ? " COLLATE NOCASE" : "";
        while (i < oge.Count)
        {
            var x = oge[i];
            if (x.Is("IDENTITY"))
            {
                kimlik = true;
                i++;
                // The seed and increment in IDENTITY(seed, increment) are skipped here, so
                // numbering follows SQLite AUTOINCREMENT from 1 in steps of 1, unlike SQL Server,
                // which honors both values.
                if (i < oge.Count && oge[i].Op("(")) i = Tsql.Kapanis(oge, i) + 1;
            }
            else if (x.Is("NOT") && i + 1 < oge.Count && oge[i + 1].Is("NULL")) { bosDegil = true; i += 2; }
            else if (x.Is("NULL")) i++;
            else if (x.Is("CONSTRAINT")) i += 2;
            else if (x.Is("DEFAULT"))
            {
                int son = i + 1;
                int d = 0;
                while (son < oge.Count)
                {
                    if (oge[son].Op("(")) d++;
                    else if (oge[son].Op(")")) d--;
                    else if (d == 0 && oge[son].IsAny(KisitSozcukleri) && son > i + 1) break;
                    son++;
                }
                varsayilan = CevirAlt(oge, i + 1, son);
                i = son;
            }
            else if (x.Is("PRIMARY")) { pk = true; i += 2; }
            else if (x.Is("UNIQUE")) { tekil = true; i++; }
            else if (x.Is("COLLATE")) i += 2;
            else throw new TsqlHatasi(102, $"Incorrect syntax near '{x}' in the definition of column '{ad}'.");
        }
        // An IDENTITY column always becomes the table's primary key in this stub, while SQL Server
        // makes an identity column a key only when the table declares one on it.
        if (kimlik) return ($"{Q(ad)} INTEGER PRIMARY KEY AUTOINCREMENT", true, tip);
        var s = $"{Q(ad)} {tip}";
        if (pk) s += " PRIMARY KEY";
        if (bosDegil || pk) s += " NOT NULL";
        if (tekil) s += " UNIQUE";
        if (varsayilan != null) s += $" DEFAULT ({varsayilan})";
        return (s + harman, false, tip);
    }

    private void IndeksOlustur(List<Tok> t, int i, bool tekil)
    {
        var ad = t[i].Deger;
        i++;
        if (!t[i].Is("ON")) throw Desteklenmiyor(t);
        i++;
        var (onek, tablo) = TabloAdi(t, ref i);
        var kap = Tsql.Kapanis(t, i);
        var kolonlar = CevirAlt(t, i + 1, kap);
        Calistir0($"CREATE {(tekil ? "UNIQUE " : "")}INDEX {onek}{Q(ad)} ON {Q(tablo)} ({kolonlar})");
    }

    private void Degistir(List<Tok> t)
    {
        // ALTER ROLE … ADD MEMBER: roller yok, etkisiz kabul edilir.
        if (t[1].Is("ROLE")) return;
        throw Desteklenmiyor(t);
    }

    /// <summary>
    /// MERGE: kaynak geçici tabloya alınır; önce eşleşenler güncellenir, sonra eşleşmeyenler
    /// eklenir. OUTPUT RETURNING ile toplanır.
    /// </summary>
    private void Merge(List<Tok> t)
    {
        int i = 1;
        var (onek, hedef) = TabloAdi(t, ref i);
        if (t[i].Is("WITH") && t[i + 1].Op("(")) i = Tsql.Kapanis(t, i + 1) + 1;
        if (t[i].Is("AS")) i++;
        var hAd = hedef;
        if (!t[i].Is("USING")) { hAd = t[i].Deger; i++; }
        if (!t[i].Is("USING")) throw Desteklenmiyor(t);
        i++;
        // Kaynak: (SELECT …) AS ad
        if (!t[i].Op("(")) throw Desteklenmiyor(t);
        var kap = Tsql.Kapanis(t, i);
        var kaynakSql = Cevir(t.GetRange(i + 1, kap - i - 1));
        i = kap + 1;
        if (t[i].Is("AS")) i++;
        var sAd = t[i].Deger;
        i++;
        if (!t[i].Is("ON")) throw Desteklenmiyor(t);
        int w = Tsql.UstDuzeyBul(t, i + 1, "WHEN");
        var on = CevirAlt(t, i + 1, w);
        int outp = Tsql.UstDuzeyBul(t, w, "OUTPUT");
        var sonMerge = outp < 0 ? t.Count : outp;
        var cikis = outp < 0 ? null : t.GetRange(outp + 1, t.Count - outp - 1);

        // WHEN … bölümleri
        var bolumler = new List<(string Tur, List<Tok> Eylem)>();
        int p = w;
        while (p >= 0 && p < sonMerge)
        {
            int sonraki = Tsql.UstDuzeyBul(t, p + 1, "WHEN");
            if (sonraki > sonMerge || sonraki < 0) sonraki = sonMerge;
            var b = t.GetRange(p + 1, sonraki - p - 1);
            int then = Tsql.UstDuzeyBul(b, 0, "THEN");
            var bas = b.Take(then).ToList();
            // Only the word right after WHEN decides the kind of a clause: a search condition
            // after MATCHED AND is ignored, and any clause not starting with MATCHED is treated as
            // an insert, whereas SQL Server applies the extra condition and handles NOT MATCHED BY
            // SOURCE as its own case.
            bolumler.Add((bas[0].Is("MATCHED") ? "M" : "T", b.Skip(then + 1).ToList()));
            p = sonraki;
        }

        const string Kaynak = "temp.\"__merge_kaynak\"";
        Sqlite($"DROP TABLE IF EXISTS {Kaynak}");
        Calistir0($"CREATE TEMP TABLE \"__merge_kaynak\" AS {kaynakSql}");
        long toplam = 0;
        var ciktiSatirlari = new List<object?[]>();
        SqliteSonuc? ilkCikti = null;
        string? donus = null;
        List<List<Tok>>? cikisOgeleri = null;
        if (cikis != null)
        {
            cikisOgeleri = Tsql.VirgulleBol(cikis).Select(x => x.Where((tok, j) => !(tok.Is("INSERTED") && j + 1 < x.Count && x[j + 1].Op("."))).ToList())
                .Select(x => x.Count > 0 && x[0].Op(".") ? x.Skip(1).ToList() : x).ToList();
            var bir = new List<Tok>();
            foreach (var x in cikisOgeleri)
            {
                if (bir.Count > 0) bir.Add(new Tok(TT.Isaret, ","));
                bir.AddRange(x);
            }
            donus = " RETURNING " + Cevir(bir);
        }
        void Yurut(string sql)
        {
            var r = Sorgu(sql + (donus ?? ""));
            toplam += r.Degisen;
            ilkCikti ??= r;
            ciktiSatirlari.AddRange(r.Satirlar);
        }
        try
        {
            var hedefQ = $"{onek}{Q(hedef)}";
            foreach (var (tur, eylem) in bolumler.Where(b => b.Tur == "M"))
            {
                var setler = Tsql.VirgulleBol(eylem.Skip(2).ToList())
                    .Select(s => Q(s[s.FindIndex(x => x.Op("=")) - 1].Deger) + " = " + CevirAlt(s, s.FindIndex(x => x.Op("=")) + 1, s.Count));
                Yurut($"UPDATE {hedefQ} AS {Q(hAd)} SET {string.Join(", ", setler)} FROM {Kaynak} AS {Q(sAd)} WHERE ({on})");
            }
            foreach (var (tur, eylem) in bolumler.Where(b => b.Tur == "T"))
            {
                int ac = eylem.FindIndex(x => x.Op("("));
                int v = Tsql.UstDuzeyBul(eylem, 1, "VALUES");
                var kolonlar = ac > 0 && ac < v ? CevirAlt(eylem, ac + 1, Tsql.Kapanis(eylem, ac)) : null;
                var vac = eylem.FindIndex(v, x => x.Op("("));
                var degerler = CevirAlt(eylem, vac + 1, Tsql.Kapanis(eylem, vac));
                Yurut($"INSERT INTO {hedefQ} {(kolonlar == null ? "" : "(" + kolonlar + ")")} SELECT {degerler} FROM {Kaynak} AS {Q(sAd)} " +
                      $"WHERE NOT EXISTS (SELECT 1 FROM {hedefQ} AS {Q(hAd)} WHERE {on})");
            }
        }
        finally { Sqlite($"DROP TABLE IF EXISTS {Kaynak}"); }
        if (donus != null)
        {
            var r = new SqliteSonuc(ilkCikti?.Kolonlar ?? [], ciktiSatirlari, (int)toplam);
            Yay(r, Tiplendir(r, cikisOgeleri, hedef));
        }
        _cikti.Tamam(Insert, toplam);
    }
}
