// Stand-in for SQL Server: CREATE/ALTER/DROP and MERGE, turned into SQLite statements. The
// declared T-SQL type of each column is kept as the SQLite column type, so result sets carry it.
using System.Globalization;

namespace SqlServerStandIn;

public sealed partial class Oturum
{
    private static readonly string[] KisitSozcukleri = ["CONSTRAINT", "DEFAULT", "NOT", "NULL", "PRIMARY", "UNIQUE", "CHECK", "REFERENCES", "FOREIGN", "COLLATE", "IDENTITY", "ROWGUIDCOL", "SPARSE", "WITH", "ON"];

    /// <summary>Ad parçalarından (db, tablo) ve SQLite'taki şema öneki.</summary>
    private (string Onek, string Tablo, bool Gecici, string Sema) TabloAdi(List<Tok> t, ref int i)
    {
        var parcalar = new List<string?>();
        while (i < t.Count && t[i].AdMi)
        {
            parcalar.Add(t[i].Deger);
            i++;
            if (!(i < t.Count && t[i].Op("."))) break;
            i++;
            while (i < t.Count && t[i].Op(".")) { parcalar.Add(null); i++; }
        }
        if (parcalar.Count == 0) throw new TsqlHatasi(102, $"Incorrect syntax near '{(i < t.Count ? t[i].ToString() : "")}'.");
        var tablo = parcalar[^1] ?? "";
        if (tablo.StartsWith('#')) return ("temp.", tablo, true, "temp");
        var db = parcalar.Count >= 3 ? parcalar[^3] : null;
        if (db != null && _depo.Bul(db) == null) throw new TsqlHatasi(911, $"Database '{db}' does not exist. Make sure that the name is entered correctly.");
        var sema = Sema(db)!;
        return (sema == "main" ? "" : Q(sema) + ".", tablo, false, sema);
    }

    private void Olustur(List<Tok> t)
    {
        int i = 1;
        bool veyaDegistir = false;
        if (t[i].Is("OR") && t[i + 1].Is("ALTER")) { veyaDegistir = true; i += 2; }
        bool tekil = false;
        while (t[i].IsAny("UNIQUE", "CLUSTERED", "NONCLUSTERED")) { tekil |= t[i].Is("UNIQUE"); i++; }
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
            case "VIEW":
            {
                var (onek, ad, _, _) = TabloAdi(t, ref i);
                if (veyaDegistir) Sqlite($"DROP VIEW IF EXISTS {onek}{Q(ad)}");
                int a = Tsql.UstDuzeyBul(t, i, "AS");
                Calistir0($"CREATE VIEW {onek}{Q(ad)} AS {Cevir(t.Skip(a + 1).ToList())}");
                return;
            }
            case "USER":
            case "LOGIN":
            case "ROLE":
            case "SCHEMA":
            case "STATISTICS":
                return;
        }
        throw Desteklenmiyor(t);
    }

    private void TabloOlustur(List<Tok> t, int i)
    {
        var (onek, ad, gecici, sema) = TabloAdi(t, ref i);
        if (!t[i].Op("(")) throw Desteklenmiyor(t);
        var kap = Tsql.Kapanis(t, i);
        var ogeler = Tsql.VirgulleBol(t.GetRange(i + 1, kap - i - 1));
        var tanimlar = new List<string>();
        var kisitlar = new List<string>();
        var indeksler = new List<List<Tok>>();
        string? kimlikKolonu = null, kimlikTipi = null;
        List<string>? pk = null;
        foreach (var oge in ogeler)
        {
            if (oge.Count == 0) continue;
            int j = 0;
            if (oge[0].Is("CONSTRAINT")) j = 2;
            if (oge[j].IsAny("PRIMARY", "UNIQUE", "FOREIGN", "CHECK") || oge[0].Is("INDEX"))
            {
                if (oge[0].Is("INDEX")) { indeksler.Add(oge); continue; }
                if (oge[j].Is("PRIMARY") || oge[j].Is("UNIQUE"))
                {
                    var ac = oge.FindIndex(j, x => x.Op("("));
                    var kolonlar = Tsql.VirgulleBol(oge.GetRange(ac + 1, Tsql.Kapanis(oge, ac) - ac - 1)).Select(k => k[0].Deger).ToList();
                    if (oge[j].Is("PRIMARY")) pk = kolonlar;
                    else kisitlar.Add("UNIQUE (" + string.Join(", ", kolonlar.Select(Q)) + ")");
                }
                else if (oge[j].Is("CHECK"))
                {
                    var ac = j + 1;
                    kisitlar.Add("CHECK (" + CevirAlt(oge, ac + 1, Tsql.Kapanis(oge, ac)) + ")");
                }
                continue;
            }
            var k = KolonTanimi(oge, false, sema);
            if (k.Kimlik) { kimlikKolonu = oge[0].Deger; kimlikTipi = k.Tip; }
            tanimlar.Add(k.Tanim);
        }
        if (pk != null)
        {
            if (kimlikKolonu != null && pk.Count == 1 && pk[0].Equals(kimlikKolonu, StringComparison.OrdinalIgnoreCase)) { }
            else if (kimlikKolonu != null) kisitlar.Add("UNIQUE (" + string.Join(", ", pk.Select(Q)) + ")");
            else kisitlar.Add("PRIMARY KEY (" + string.Join(", ", pk.Select(Q)) + ")");
        }
        Calistir0($"CREATE {(gecici ? "TEMP " : "")}TABLE {onek}{Q(ad)} ({string.Join(", ", tanimlar.Concat(kisitlar))})");
        if (gecici) _geciciler.Add(ad);
        if (kimlikKolonu != null) KimlikKaydet(onek, ad, kimlikKolonu, kimlikTipi!);
        foreach (var ix in indeksler)
        {
            // INDEX ad [NONCLUSTERED] (kolonlar) → CREATE INDEX ad ON tablo (kolonlar)
            var yeni = new List<Tok> { new(TT.Ad, "CREATE") };
            var tekil = ix.Any(x => x.Is("UNIQUE"));
            var ac = ix.FindIndex(x => x.Op("("));
            var s = new List<Tok> { ix[1], new(TT.Ad, "ON") };
            s.AddRange(Tsql.Parcala((onek == "" ? "" : onek) + "[" + ad.Replace("]", "]]") + "]"));
            s.AddRange(ix.Skip(ac));
            IndeksOlustur(s, 0, tekil, onek, ad);
        }
    }

    private void KimlikKaydet(string onek, string tablo, string kolon, string tip)
    {
        Sqlite($"CREATE TABLE IF NOT EXISTS {onek}{Meta.KimlikTablosu} (tablo TEXT COLLATE NOCASE, kolon TEXT COLLATE NOCASE, tip TEXT)");
        Sqlite($"DELETE FROM {onek}{Meta.KimlikTablosu} WHERE tablo = {Lit(tablo)}");
        Sqlite($"INSERT INTO {onek}{Meta.KimlikTablosu} VALUES ({Lit(tablo)}, {Lit(kolon)}, {Lit(tip)})");
    }

    /// <summary>Bir sütun tanımını çevirir. IDENTITY sütunu INTEGER PRIMARY KEY AUTOINCREMENT olur.</summary>
    private (string Tanim, bool Kimlik, string Tip) KolonTanimi(List<Tok> oge, bool alter, string sema)
    {
        var ad = oge[0].Deger;
        if (oge.Count > 1 && oge[1].Is("AS")) throw new TsqlHatasi(50000, $"SQL Server stand-in does not support computed column '{ad}'.");
        int i = 1;
        var tipAdi = oge[i].Deger;
        if (tipAdi.Equals("integer", StringComparison.OrdinalIgnoreCase)) tipAdi = "INT";
        i++;
        if (i < oge.Count && oge[i].Is("VARYING")) { tipAdi += " VARYING"; i++; }
        var tip = tipAdi.ToUpperInvariant();
        if (i < oge.Count && oge[i].Op("("))
        {
            var kap = Tsql.Kapanis(oge, i);
            tip += "(" + string.Join(",", oge.Skip(i + 1).Take(kap - i - 1).Where(x => !x.Op(",")).Select(x => x.Is("MAX") ? "-1" : x.Deger)) + ")";
            i = kap + 1;
        }
        var sqlTipi = SqlTipi.Coz(tip) ?? throw new TsqlHatasi(2715, $"Column, parameter, or variable #{ad}: Cannot find data type {tipAdi}.");
        bool kimlik = false, bosDegil = false, pk = false, tekil = false;
        string? varsayilan = null, kontrol = null;
        string harman = sqlTipi.MetinMi ? " COLLATE NOCASE" : "";
        while (i < oge.Count)
        {
            var x = oge[i];
            if (x.Is("IDENTITY"))
            {
                kimlik = true;
                i++;
                if (i < oge.Count && oge[i].Op("(")) i = Tsql.Kapanis(oge, i) + 1;
            }
            else if (x.Is("NOT") && i + 1 < oge.Count && oge[i + 1].Is("NULL")) { bosDegil = true; i += 2; }
            else if (x.Is("NOT") && i + 2 < oge.Count && oge[i + 1].Is("FOR")) i += 3; // NOT FOR REPLICATION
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
            else if (x.Is("PRIMARY")) { pk = true; i += 2; while (i < oge.Count && oge[i].IsAny("CLUSTERED", "NONCLUSTERED")) i++; }
            else if (x.Is("UNIQUE")) { tekil = true; i++; while (i < oge.Count && oge[i].IsAny("CLUSTERED", "NONCLUSTERED")) i++; }
            else if (x.Is("COLLATE"))
            {
                harman = oge[i + 1].Deger.Contains("_CS", StringComparison.OrdinalIgnoreCase) || oge[i + 1].Deger.Contains("_BIN", StringComparison.OrdinalIgnoreCase) ? " COLLATE BINARY" : " COLLATE NOCASE";
                i += 2;
            }
            else if (x.Is("CHECK"))
            {
                var kap = Tsql.Kapanis(oge, i + 1);
                kontrol = CevirAlt(oge, i + 2, kap);
                i = kap + 1;
            }
            else if (x.IsAny("REFERENCES", "FOREIGN"))
            {
                i++;
                while (i < oge.Count && !oge[i].IsAny("NOT", "NULL", "DEFAULT", "CONSTRAINT", "CHECK", "UNIQUE", "PRIMARY", "COLLATE"))
                {
                    if (oge[i].Op("(")) i = Tsql.Kapanis(oge, i);
                    i++;
                }
            }
            else if (x.Is("WITH") && i + 1 < oge.Count && oge[i + 1].Op("(")) i = Tsql.Kapanis(oge, i + 1) + 1;
            else if (x.Is("ON")) i += 2;
            else if (x.IsAny("ROWGUIDCOL", "SPARSE", "FILESTREAM", "ASC", "DESC")) i++;
            else throw new TsqlHatasi(102, $"Incorrect syntax near '{x}' in the definition of column '{ad}'.");
        }
        if (kimlik)
        {
            if (alter) throw new TsqlHatasi(50000, "SQL Server stand-in does not support adding an IDENTITY column with ALTER TABLE.");
            return ($"{Q(ad)} INTEGER PRIMARY KEY AUTOINCREMENT", true, tip);
        }
        var s = $"{Q(ad)} {tip}";
        if (pk) s += " PRIMARY KEY";
        if ((bosDegil || pk) && !(alter && varsayilan == null)) s += " NOT NULL";
        if (tekil) s += " UNIQUE";
        if (varsayilan != null) s += $" DEFAULT ({varsayilan})";
        if (kontrol != null) s += $" CHECK ({kontrol})";
        return (s + harman, false, tip);
    }

    private void IndeksOlustur(List<Tok> t, int i, bool tekil, string? onek = null, string? tabloAdi = null)
    {
        var ad = t[i].Deger;
        i++;
        if (!t[i].Is("ON")) throw Desteklenmiyor(t);
        i++;
        string tablo;
        if (tabloAdi != null)
        {
            while (!t[i].Op("(")) i++;
            tablo = tabloAdi;
        }
        else (onek, tablo, _, _) = TabloAdi(t, ref i);
        var kap = Tsql.Kapanis(t, i);
        var kolonlar = CevirAlt(t, i + 1, kap);
        var nerede = "";
        int w = Tsql.UstDuzeyBul(t, kap + 1, "WHERE");
        if (w > 0)
        {
            int son = Tsql.UstDuzeyBul(t, w + 1, "WITH", "ON");
            nerede = " WHERE " + CevirAlt(t, w + 1, son < 0 ? t.Count : son);
        }
        var sema = string.IsNullOrEmpty(onek) ? "main" : onek!.TrimEnd('.').Trim('"');
        var var = Meta.Oku(_c, $"SELECT tbl_name FROM {Q(sema)}.sqlite_master WHERE type = 'index' AND name = {Lit(ad)} COLLATE NOCASE");
        if (var.Count > 0)
        {
            if (((string)var[0][0]!).Equals(tablo, StringComparison.OrdinalIgnoreCase))
                throw new TsqlHatasi(1913, $"The operation failed because an index or statistics with name '{ad}' already exists on table 'dbo.{tablo}'.");
            ad = tablo + "__" + ad;
        }
        Calistir0($"CREATE {(tekil ? "UNIQUE " : "")}INDEX {onek}{Q(ad)} ON {Q(tablo)} ({kolonlar}){nerede}");
    }

    private void Degistir(List<Tok> t)
    {
        if (!t[1].Is("TABLE"))
        {
            if (t[1].Is("VIEW")) { t = new List<Tok>(t); t[0] = new Tok(TT.Ad, "CREATE"); t.Insert(1, new Tok(TT.Ad, "ALTER")); t.Insert(1, new Tok(TT.Ad, "OR")); Olustur(t); return; }
            if (t[1].IsAny("DATABASE", "ROLE", "LOGIN", "USER", "AUTHORIZATION", "SCHEMA")) return;
            throw Desteklenmiyor(t);
        }
        int i = 2;
        var (onek, tablo, _, sema) = TabloAdi(t, ref i);
        if (t[i].Is("ADD"))
        {
            foreach (var oge in Tsql.VirgulleBol(t.Skip(i + 1).ToList()))
            {
                int j = oge[0].Is("CONSTRAINT") ? 2 : 0;
                if (oge[j].Is("UNIQUE") || oge[j].Is("PRIMARY"))
                {
                    var ac = oge.FindIndex(j, x => x.Op("("));
                    var ad = j == 2 ? oge[1].Deger : "UQ_" + tablo + "_" + Guid.NewGuid().ToString("N")[..8];
                    Calistir0($"CREATE UNIQUE INDEX {onek}{Q(tablo + "__" + ad)} ON {Q(tablo)} ({CevirAlt(oge, ac + 1, Tsql.Kapanis(oge, ac))})");
                    continue;
                }
                if (oge[j].IsAny("FOREIGN", "CHECK", "DEFAULT")) continue;
                Calistir0($"ALTER TABLE {onek}{Q(tablo)} ADD COLUMN {KolonTanimi(oge, true, sema).Tanim}");
            }
            return;
        }
        if (t[i].Is("DROP") && t[i + 1].Is("COLUMN"))
        {
            foreach (var oge in Tsql.VirgulleBol(t.Skip(i + 2).ToList()))
                Calistir0($"ALTER TABLE {onek}{Q(tablo)} DROP COLUMN {Q(oge[^1].Deger)}");
            return;
        }
        // ALTER COLUMN, DROP CONSTRAINT, NOCHECK …: SQLite'ta karşılığı yok, etkisiz kabul edilir.
    }

    private void Dusur(List<Tok> t)
    {
        var tur = t[1].Deger.ToUpperInvariant();
        int i = 2;
        bool varsa = false;
        if (t.Count > 3 && t[2].Is("IF") && t[3].Is("EXISTS")) { varsa = true; i = 4; }
        switch (tur)
        {
            case "TABLE":
            case "VIEW":
                foreach (var oge in Tsql.VirgulleBol(t.Skip(i).ToList()))
                {
                    int j = 0;
                    var (onek, ad, gecici, _) = TabloAdi(oge, ref j);
                    Calistir0($"DROP {tur} {(varsa ? "IF EXISTS " : "")}{onek}{Q(ad)}");
                    if (gecici) _geciciler.Remove(ad);
                    else if (tur == "TABLE")
                    {
                        try { Sqlite($"DELETE FROM {onek}{Meta.KimlikTablosu} WHERE tablo = {Lit(ad)}"); }
                        catch (TsqlHatasi) { }
                    }
                }
                return;
            case "INDEX":
            {
                var ad = t[i].Deger;
                string onek = "", tablo = "";
                if (i + 2 < t.Count && t[i + 1].Is("ON")) { int j = i + 2; (onek, tablo, _, _) = TabloAdi(t, ref j); }
                else if (i + 2 < t.Count && t[i + 1].Op(".")) { tablo = t[i].Deger; ad = t[i + 2].Deger; }
                var sema = onek == "" ? "main" : onek.TrimEnd('.').Trim('"');
                var gercek = Meta.Oku(_c, $"SELECT name FROM {Q(sema)}.sqlite_master WHERE type = 'index' AND (name = {Lit(ad)} COLLATE NOCASE OR name = {Lit(tablo + "__" + ad)} COLLATE NOCASE)");
                if (gercek.Count == 0)
                {
                    if (varsa) return;
                    throw new TsqlHatasi(3701, $"Cannot drop the index 'dbo.{tablo}.{ad}', because it does not exist or you do not have permission.");
                }
                Calistir0($"DROP INDEX {onek}{Q((string)gercek[0][0]!)}");
                return;
            }
            case "DATABASE":
                foreach (var oge in Tsql.VirgulleBol(t.Skip(i).ToList()))
                {
                    var ad = oge[0].Deger;
                    if (varsa && _depo.Bul(ad) == null) continue;
                    if (ad.Equals(Veritabani, StringComparison.OrdinalIgnoreCase))
                        throw new TsqlHatasi(3702, $"Cannot drop database \"{ad}\" because it is currently in use.");
                    if (_ekli.Contains(ad)) { Sqlite($"DETACH DATABASE {Q(_depo.Bul(ad)!)}"); _ekli.Remove(ad); }
                    _depo.Sil(ad);
                }
                return;
            case "USER":
            case "LOGIN":
            case "ROLE":
            case "SCHEMA":
            case "STATISTICS":
                return;
            case "PROCEDURE":
            case "PROC":
            case "FUNCTION":
            case "TRIGGER":
                if (varsa) return;
                break;
        }
        throw Desteklenmiyor(t);
    }

    /// <summary>
    /// MERGE: kaynak geçici tabloya alınır; önce eşleşenler güncellenir/silinir, sonra eşleşmeyenler
    /// eklenir. OUTPUT RETURNING ile toplanır.
    /// </summary>
    private void Merge(List<Tok> t)
    {
        int i = 1;
        if (t[i].Is("INTO")) i++;
        if (t[i].Is("TOP")) throw Desteklenmiyor(t);
        var (onek, hedef, _, _) = TabloAdi(t, ref i);
        if (t[i].Is("WITH") && t[i + 1].Op("(")) i = Tsql.Kapanis(t, i + 1) + 1;
        if (t[i].Is("AS")) i++;
        var hAd = hedef;
        if (!t[i].Is("USING")) { hAd = t[i].Deger; i++; }
        if (!t[i].Is("USING")) throw Desteklenmiyor(t);
        i++;
        // Kaynak
        string kaynakSql;
        var kaynakKolonlari = new List<string>();
        if (t[i].Op("("))
        {
            var kap = Tsql.Kapanis(t, i);
            var ic = t.GetRange(i + 1, kap - i - 1);
            i = kap + 1;
            if (t[i].Is("AS")) i++;
            var sAdTok = t[i];
            i++;
            if (t[i].Op("("))
            {
                var k2 = Tsql.Kapanis(t, i);
                kaynakKolonlari = Tsql.VirgulleBol(t.GetRange(i + 1, k2 - i - 1)).Select(x => x[0].Deger).ToList();
                i = k2 + 1;
            }
            kaynakSql = ic[0].Is("VALUES")
                ? $"WITH __k({string.Join(", ", kaynakKolonlari.Select(Q))}) AS ({Cevir(ic)}) SELECT * FROM __k"
                : Cevir(ic);
            sAd = sAdTok.Deger;
        }
        else
        {
            var (kOnek, kTablo, _, _) = TabloAdi(t, ref i);
            kaynakSql = $"SELECT * FROM {kOnek}{Q(kTablo)}";
            sAd = kTablo;
            if (t[i].Is("AS")) i++;
            if (!t[i].Is("ON")) { sAd = t[i].Deger; i++; }
        }
        if (!t[i].Is("ON")) throw Desteklenmiyor(t);
        int w = Tsql.UstDuzeyBul(t, i + 1, "WHEN");
        var on = CevirAlt(t, i + 1, w);
        int outp = Tsql.UstDuzeyBul(t, w, "OUTPUT");
        var sonMerge = outp < 0 ? t.Count : outp;
        var cikis = outp < 0 ? null : t.GetRange(outp + 1, t.Count - outp - 1);

        // WHEN … bölümleri
        var bolumler = new List<(string Tur, string? Kosul, List<Tok> Eylem)>();
        int p = w;
        while (p >= 0 && p < sonMerge)
        {
            int sonraki = Tsql.UstDuzeyBul(t, p + 1, "WHEN");
            if (sonraki > sonMerge || sonraki < 0) sonraki = sonMerge;
            var b = t.GetRange(p + 1, sonraki - p - 1);
            int then = Tsql.UstDuzeyBul(b, 0, "THEN");
            var bas = b.Take(then).ToList();
            string tur = bas[0].Is("MATCHED") ? "M" : bas.Count > 3 && bas[3].Is("SOURCE") ? "S" : "T";
            int and = Tsql.UstDuzeyBul(bas, 0, "AND");
            bolumler.Add((tur, and < 0 ? null : CevirAlt(bas, and + 1, bas.Count), b.Skip(then + 1).ToList()));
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
            if (Tsql.UstDuzeyBul(cikis, 0, "INTO") >= 0) throw new TsqlHatasi(50000, "SQL Server stand-in does not support OUTPUT … INTO.");
            cikisOgeleri = Tsql.VirgulleBol(cikis).Select(x => x.Where((tok, j) => !(tok.IsAny("INSERTED", "DELETED") && j + 1 < x.Count && x[j + 1].Op("."))).ToList())
                .Select(x => x.Count > 0 && x[0].Op(".") ? x.Skip(1).ToList() : x).ToList();
            var bir = new List<Tok>();
            foreach (var x in cikisOgeleri)
            {
                if (bir.Count > 0) bir.Add(new Tok(TT.Isaret, ","));
                bir.AddRange(x.Any(z => z.Is("$action")) ? [new Tok(TT.Metin, "?")] : x);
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
            foreach (var (tur, kosul, eylem) in bolumler.Where(b => b.Tur == "M"))
            {
                var ek = kosul == null ? "" : $" AND ({kosul})";
                if (eylem[0].Is("UPDATE"))
                {
                    var setler = Tsql.VirgulleBol(eylem.Skip(2).ToList())
                        .Select(s => Q(s[s.FindIndex(x => x.Op("=")) - 1].Deger) + " = " + CevirAlt(s, s.FindIndex(x => x.Op("=")) + 1, s.Count));
                    Yurut($"UPDATE {hedefQ} AS {Q(hAd)} SET {string.Join(", ", setler)} FROM {Kaynak} AS {Q(sAd)} WHERE ({on}){ek}");
                }
                else if (eylem[0].Is("DELETE"))
                    Yurut($"DELETE FROM {hedefQ} AS {Q(hAd)} WHERE EXISTS (SELECT 1 FROM {Kaynak} AS {Q(sAd)} WHERE ({on}){ek})");
            }
            foreach (var (tur, kosul, eylem) in bolumler.Where(b => b.Tur == "S"))
            {
                var ek = kosul == null ? "" : $" AND ({kosul})";
                var yok = $"NOT EXISTS (SELECT 1 FROM {Kaynak} AS {Q(sAd)} WHERE ({on}))";
                if (eylem[0].Is("DELETE")) Yurut($"DELETE FROM {hedefQ} AS {Q(hAd)} WHERE {yok}{ek}");
                else
                {
                    var setler = Tsql.VirgulleBol(eylem.Skip(2).ToList())
                        .Select(s => Q(s[s.FindIndex(x => x.Op("=")) - 1].Deger) + " = " + CevirAlt(s, s.FindIndex(x => x.Op("=")) + 1, s.Count));
                    Yurut($"UPDATE {hedefQ} AS {Q(hAd)} SET {string.Join(", ", setler)} WHERE {yok}{ek}");
                }
            }
            foreach (var (tur, kosul, eylem) in bolumler.Where(b => b.Tur == "T"))
            {
                var ek = kosul == null ? "" : $" AND ({kosul})";
                int ac = eylem.FindIndex(x => x.Op("("));
                int v = Tsql.UstDuzeyBul(eylem, 1, "VALUES");
                var kolonlar = ac > 0 && ac < v ? CevirAlt(eylem, ac + 1, Tsql.Kapanis(eylem, ac)) : null;
                var vac = eylem.FindIndex(v, x => x.Op("("));
                var degerler = CevirAlt(eylem, vac + 1, Tsql.Kapanis(eylem, vac));
                Yurut($"INSERT INTO {hedefQ} {(kolonlar == null ? "" : "(" + kolonlar + ")")} SELECT {degerler} FROM {Kaynak} AS {Q(sAd)} " +
                      $"WHERE NOT EXISTS (SELECT 1 FROM {hedefQ} AS {Q(hAd)} WHERE {on}){ek}");
            }
        }
        finally { Sqlite($"DROP TABLE IF EXISTS {Kaynak}"); }
        _sonSayi = toplam;
        if (donus != null)
        {
            var r = new SqliteSonuc(ilkCikti?.Kolonlar ?? [], ciktiSatirlari, (int)toplam);
            Yay(r, Tiplendir(r, cikisOgeleri, hedef));
        }
        _cikti.Tamam(Insert, _nocount ? null : toplam);
    }

    private string sAd = "";
}
