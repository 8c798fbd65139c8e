// Stand-in for SQL Server: T-SQL tokens and the split of a batch into statements (IF/ELSE,
// BEGIN…END, BEGIN TRY…CATCH), as the SQL Server parser would see them.
using System.Text;

namespace SqlServerStandIn;

public enum TT { Ad, Tirnakli, Metin, Sayi, Degisken, Isaret }

/// <summary>Bir T-SQL parçası. Tirnakli: [x] ya da "x" (içerik çözülmüş); Metin: '…' (N öneki atılmış).</summary>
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
    /// <summary>Ad ya da köşeli/çift tırnaklı ad.</summary>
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
public sealed record BlokDeyimi(List<Deyim> Icerik) : Deyim;
public sealed record DeneDeyimi(List<Deyim> Dene, List<Deyim> Yakala) : Deyim;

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
            if (c == '/' && i + 1 < n && sql[i + 1] == '*')
            {
                int d = 0;
                do
                {
                    if (i + 1 < n && sql[i] == '/' && sql[i + 1] == '*') { d++; i += 2; }
                    else if (i + 1 < n && sql[i] == '*' && sql[i + 1] == '/') { d--; i += 2; }
                    else i++;
                } while (d > 0 && i < n);
                continue;
            }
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
            if (c == '[' || c == '"')
            {
                var kapa = c == '[' ? ']' : '"';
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
            if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(sql[i + 1])))
            {
                int b = i;
                if (c == '0' && i + 1 < n && (sql[i + 1] == 'x' || sql[i + 1] == 'X'))
                {
                    i += 2;
                    while (i < n && Uri.IsHexDigit(sql[i])) i++;
                }
                else
                {
                    while (i < n && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                    if (i < n && (sql[i] == 'e' || sql[i] == 'E') && i + 1 < n && (char.IsDigit(sql[i + 1]) || sql[i + 1] is '+' or '-'))
                    {
                        i += 2;
                        while (i < n && char.IsDigit(sql[i])) i++;
                    }
                }
                l.Add(new Tok(TT.Sayi, sql[b..i]));
                continue;
            }
            if (c == '@' || c == '#' || char.IsLetter(c) || c == '_' || c == '$')
            {
                int b = i;
                i++;
                while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] is '_' or '@' or '#' or '$')) i++;
                var s = sql[b..i];
                l.Add(new Tok(c == '@' ? TT.Degisken : TT.Ad, s));
                continue;
            }
            string[] ikili = ["<>", "!=", ">=", "<=", "!<", "!>", "+=", "-=", "*=", "/=", "||", "::"];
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

    private static readonly HashSet<string> Baslangiclar = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "INSERT", "UPDATE", "DELETE", "MERGE", "CREATE", "ALTER", "DROP", "TRUNCATE", "IF", "BEGIN",
        "EXEC", "EXECUTE", "DECLARE", "SET", "USE", "GRANT", "DENY", "REVOKE", "PRINT", "RETURN", "RAISERROR",
        "THROW", "COMMIT", "ROLLBACK", "SAVE", "WHILE", "WITH", "ELSE", "END",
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
                if (d == 0 && cs == 0 && x.Tur == TT.Ad && Baslangiclar.Contains(x.Deger) && !x.Is("END") && !x.Is("ELSE")) break;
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
        if (k.Is("BEGIN") && i + 1 < t.Count && t[i + 1].Is("TRY"))
        {
            i += 2;
            var dene = Blok(t, ref i, "TRY");
            if (!(i + 1 < t.Count && t[i].Is("BEGIN") && t[i + 1].Is("CATCH")))
                throw new TsqlHatasi(102, "Incorrect syntax near 'END TRY': BEGIN CATCH expected.");
            i += 2;
            var yakala = Blok(t, ref i, "CATCH");
            return new DeneDeyimi(dene, yakala);
        }
        if (k.Is("BEGIN") && !(i + 1 < t.Count && t[i + 1].IsAny("TRAN", "TRANSACTION", "DISTRIBUTED")))
        {
            i++;
            return new BlokDeyimi(Blok(t, ref i, null));
        }
        return Basit(t, ref i);
    }

    private static List<Deyim> Blok(List<Tok> t, ref int i, string? son)
    {
        var l = new List<Deyim>();
        while (true)
        {
            if (i >= t.Count) throw new TsqlHatasi(102, "Incorrect syntax: END expected.");
            if (t[i].Op(";")) { i++; continue; }
            if (t[i].Is("END"))
            {
                i++;
                if (son != null && i < t.Count && t[i].Is(son)) i++;
                return l;
            }
            l.Add(Deyim(t, ref i));
        }
    }

    private static BasitDeyim Basit(List<Tok> t, ref int i)
    {
        var bas = t[i];
        var l = new List<Tok> { bas };
        i++;
        int d = 0, cs = 0;
        bool selectGeldi = false, setGeldi = false, cteAna = false;
        // CREATE VIEW/PROCEDURE/FUNCTION/TRIGGER toplu işin sonuna kadar sürer.
        bool sonaKadar = bas.Is("CREATE") && i < t.Count && t.Skip(i).Take(3).Any(x => x.IsAny("VIEW", "PROCEDURE", "PROC", "FUNCTION", "TRIGGER"));
        bool merge = bas.Is("MERGE");
        while (i < t.Count)
        {
            var x = t[i];
            if (d == 0 && cs == 0 && !sonaKadar)
            {
                if (x.Op(";")) { i++; break; }
                if (x.Tur == TT.Ad && Baslangiclar.Contains(x.Deger))
                {
                    var onceki = l[^1];
                    bool devam = false;
                    if (merge && !x.IsAny("ELSE", "END")) devam = true;
                    else if (x.Is("SELECT") && (onceki.IsAny("UNION", "ALL", "EXCEPT", "INTERSECT") || onceki.Op("(")))
                        devam = true;
                    else if (bas.Is("INSERT") && !selectGeldi && x.IsAny("SELECT", "EXEC", "EXECUTE", "WITH")) { devam = true; selectGeldi = true; }
                    else if (bas.Is("UPDATE") && !setGeldi && x.Is("SET")) { devam = true; setGeldi = true; }
                    else if (bas.Is("WITH") && !cteAna && x.IsAny("SELECT", "INSERT", "UPDATE", "DELETE", "MERGE"))
                    {
                        // CTE tanımından sonraki asıl deyim.
                        devam = true;
                        cteAna = true;
                        if (x.Is("UPDATE")) bas = x;
                        if (x.Is("INSERT")) bas = x;
                        if (x.Is("MERGE")) merge = true;
                    }
                    else if (x.Is("WITH") && i + 1 < t.Count && t[i + 1].Op("(")) devam = true; // tablo ipucu
                    else if (bas.IsAny("GRANT", "DENY", "REVOKE") && x.IsAny("SELECT", "INSERT", "UPDATE", "DELETE", "EXECUTE", "EXEC", "ALTER")) devam = true;
                    else if (bas.Is("ALTER") && x.IsAny("SET")) devam = true;
                    else if (bas.Is("DROP") && x.Is("IF") && onceki.IsAny("TABLE", "VIEW", "INDEX", "DATABASE", "PROCEDURE", "FUNCTION")) devam = true;
                    else if (bas.Is("CREATE") && x.Is("IF")) devam = true;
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
