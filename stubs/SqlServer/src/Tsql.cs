// Stand-in for SQL Server: T-SQL tokens and the split of a batch into statements (IF/ELSE), as
// the SQL Server parser would see them.
using System.Text;

namespace SqlServerStandIn;

public enum TT { Ad, Tirnakli, Metin, Sayi, Degisken, Isaret }

/// <summary>Bir T-SQL parçası. Tirnakli: [x] (içerik çözülmüş); Metin: '…' (N öneki atılmış).</summary>
public readonly record struct Tok(TT Tur, string Deger)
{
    public bool Is(string kelime) => Tur == TT.Ad && Deger.Equals(kelime, StringComparison.OrdinalIgnoreCase);
    public bool IsAny(params string[] k)
    {
        if (Tur != TT.Ad) return false;
        foreach (var x in k) if (Deger.Equals(x, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
    public bool Op(string s) => Tur == TT.Isaret && Deger == s;
    /// <summary>Ad ya da köşeli ayraçlı ad.</summary>
    public bool AdMi => Tur is TT.Ad or TT.Tirnakli;
    public override string ToString() => Tur switch
    {
        TT.Tirnakli => "[" + Deger + "]",
        TT.Metin => "N'" + Deger.Replace("'", "''") + "'",
        _ => Deger,
    };
}

/// <summary>T-SQL ayrıştırma hatası ya da desteklenmeyen yapı; istemciye SqlException olarak gider.</summary>
public sealed class TsqlHatasi(int numara, string mesaj, byte sinif = 16) : Exception(mesaj)
{
    public int Numara { get; } = numara;
    public byte Sinif { get; } = sinif;
}

public abstract record Deyim;
public sealed record BasitDeyim(List<Tok> Parcalar) : Deyim
{
    public override string ToString() => Tsql.Yaz(Parcalar);
}
public sealed record EgerDeyimi(List<Tok> Kosul, Deyim Ise, Deyim? Degilse) : Deyim;

public static class Tsql
{
    public static List<Tok> Parcala(string sql)
    {
        var l = new List<Tok>();
        int i = 0, n = sql.Length;
        while (i < n)
        {
            var c = sql[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && i + 1 < n && sql[i + 1] == '-') { while (i < n && sql[i] != '\n') i++; continue; }
            if ((c == 'N' || c == 'n') && i + 1 < n && sql[i + 1] == '\'') { i++; c = '\''; }
            if (c == '\'')
            {
                var sb = new StringBuilder();
                i++;
                while (true)
                {
                    if (i >= n) throw new TsqlHatasi(105, "Unclosed quotation mark after the character string '" + sb + "'.");
                    if (sql[i] == '\'')
                    {
                        if (i + 1 < n && sql[i + 1] == '\'') { sb.Append('\''); i += 2; continue; }
                        i++; break;
                    }
                    sb.Append(sql[i++]);
                }
                l.Add(new Tok(TT.Metin, sb.ToString()));
                continue;
            }
            // Double-quoted identifiers are not recognised; SQL Server reads "x" as an identifier
            // when QUOTED_IDENTIFIER is on.
            if (c == '[')
            {
                var kapa = ']';
                var sb = new StringBuilder();
                i++;
                while (true)
                {
                    if (i >= n) throw new TsqlHatasi(105, "Unclosed quotation mark after the character string '" + sb + "'.");
                    if (sql[i] == kapa)
                    {
                        if (i + 1 < n && sql[i + 1] == kapa) { sb.Append(kapa); i += 2; continue; }
                        i++; break;
                    }
                    sb.Append(sql[i++]);
                }
                l.Add(new Tok(TT.Tirnakli, sb.ToString()));
                continue;
            }
            // Numbers are digits and dots only, so a 0x binary literal or an exponent such as 1E5,
            // both valid T-SQL, splits into a number and a following name.
            if (char.IsDigit(c))
            {
                int b = i;
                while (i < n && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                l.Add(new Tok(TT.Sayi, sql[b..i]));
                continue;
            }
            // A leading # does not start a name here, so a temporary table #t becomes a # mark and
            // the name t; this loop also stops at $ and #, which SQL Server allows inside
            // identifiers.
            if (c == '@' || char.IsLetter(c) || c == '_')
            {
                int b = i;
                i++;
                while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] is '_' or '@')) i++;
                var s = sql[b..i];
                l.Add(new Tok(c == '@' ? TT.Degisken : TT.Ad, s));
                continue;
            }
            // The != comparison, which SQL Server accepts, is not among these and arrives as two
            // one-character marks.
            string[] ikili = ["<>", ">=", "<="];
            if (i + 1 < n && ikili.Contains(sql.Substring(i, 2)))
            {
                l.Add(new Tok(TT.Isaret, sql.Substring(i, 2)));
                i += 2;
                continue;
            }
            l.Add(new Tok(TT.Isaret, c.ToString()));
            i++;
        }
        return l;
    }

    /// <summary>Parçaları yeniden T-SQL metnine yazar (hata mesajları için).</summary>
    public static string Yaz(IEnumerable<Tok> t) => string.Join(" ", t.Select(x => x.ToString()));

    /// <summary>
    /// A statement ends at the next of these keywords even without a semicolon; others SQL Server
    /// also starts statements with, such as DECLARE, SET, PRINT or DROP, are not listed, so they
    /// stay inside the preceding statement.
    /// </summary>
    private static readonly HashSet<string> Baslangiclar = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "INSERT", "UPDATE", "DELETE", "MERGE", "CREATE", "ALTER", "IF", "BEGIN", "EXEC", "USE",
        "COMMIT", "ROLLBACK", "ELSE",
    };

    public static List<Deyim> Ayir(List<Tok> t)
    {
        int i = 0;
        var l = new List<Deyim>();
        while (i < t.Count)
        {
            if (t[i].Op(";")) { i++; continue; }
            l.Add(Deyim(t, ref i));
        }
        return l;
    }

    private static Deyim Deyim(List<Tok> t, ref int i)
    {
        var k = t[i];
        if (k.Is("IF"))
        {
            i++;
            var kosul = new List<Tok>();
            int d = 0, cs = 0;
            while (i < t.Count)
            {
                var x = t[i];
                if (d == 0 && cs == 0 && x.Tur == TT.Ad && Baslangiclar.Contains(x.Deger) && !x.Is("ELSE")) break;
                if (x.Op("(")) d++;
                else if (x.Op(")")) d--;
                else if (x.Is("CASE")) cs++;
                else if (x.Is("END") && cs > 0) cs--;
                kosul.Add(x);
                i++;
            }
            if (i >= t.Count) throw new TsqlHatasi(102, "Incorrect syntax near '" + (kosul.Count > 0 ? kosul[^1].ToString() : "IF") + "'.");
            var ise = Deyim(t, ref i);
            while (i < t.Count && t[i].Op(";")) i++;
            Deyim? degilse = null;
            if (i < t.Count && t[i].Is("ELSE"))
            {
                i++;
                degilse = Deyim(t, ref i);
            }
            return new EgerDeyimi(kosul, ise, degilse);
        }
        return Basit(t, ref i);
    }

    private static BasitDeyim Basit(List<Tok> t, ref int i)
    {
        var bas = t[i];
        var l = new List<Tok> { bas };
        i++;
        int d = 0, cs = 0;
        bool merge = bas.Is("MERGE");
        while (i < t.Count)
        {
            var x = t[i];
            if (d == 0 && cs == 0)
            {
                if (x.Op(";")) { i++; break; }
                if (x.Tur == TT.Ad && Baslangiclar.Contains(x.Deger))
                {
                    bool devam = false;
                    if (merge && !x.Is("ELSE")) devam = true;
                    if (!devam) break;
                }
            }
            if (x.Op("(")) d++;
            else if (x.Op(")")) d--;
            else if (x.Is("CASE")) cs++;
            else if (x.Is("END") && cs > 0) cs--;
            l.Add(x);
            i++;
        }
        return new BasitDeyim(l);
    }

    /// <summary>Eşleşen kapanış ayracının dizinini bulur (t[ac] "(" olmalı).</summary>
    public static int Kapanis(List<Tok> t, int ac)
    {
        int d = 0;
        for (int i = ac; i < t.Count; i++)
        {
            if (t[i].Op("(")) d++;
            else if (t[i].Op(")") && --d == 0) return i;
        }
        throw new TsqlHatasi(102, "Incorrect syntax near '('.");
    }

    /// <summary>Üst düzey virgüllerden böler.</summary>
    public static List<List<Tok>> VirgulleBol(List<Tok> t)
    {
        var l = new List<List<Tok>> { new() };
        int d = 0, cs = 0;
        foreach (var x in t)
        {
            if (x.Op("(")) d++;
            else if (x.Op(")")) d--;
            else if (x.Is("CASE")) cs++;
            else if (x.Is("END") && cs > 0) cs--;
            if (d == 0 && cs == 0 && x.Op(",")) { l.Add(new()); continue; }
            l[^1].Add(x);
        }
        return l;
    }

    /// <summary>Üst düzeyde (ayraç/CASE dışında) ilk anahtar sözcüğün dizini; yoksa -1.</summary>
    public static int UstDuzeyBul(List<Tok> t, int bas, params string[] kelimeler)
    {
        int d = 0, cs = 0;
        for (int i = bas; i < t.Count; i++)
        {
            var x = t[i];
            if (d == 0 && cs == 0 && x.IsAny(kelimeler)) return i;
            if (x.Op("(")) d++;
            else if (x.Op(")")) d--;
            else if (x.Is("CASE")) cs++;
            else if (x.Is("END") && cs > 0) cs--;
        }
        return -1;
    }
}
