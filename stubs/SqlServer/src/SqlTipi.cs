// Stand-in for SQL Server: the T-SQL column types the stand-in knows, their TDS encoding and the
// values SQLite stores for them.
using System.Globalization;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

public enum TipTuru { Int, BigInt, SmallInt, TinyInt, Bit, Float, Real, Decimal, NVarChar, VarBinary, DateTime2, DateTime, Date, DateTimeOffset, Time, Guid }

/// <summary>Bir T-SQL sütun tipi: tür, decimal için duyarlık/ölçek, metin için uzunluk (-1 = MAX).</summary>
public sealed record SqlTipi(TipTuru Tur, int Uzunluk = 0, byte Duyarlik = 18, byte Olcek = 0)
{
    public static readonly SqlTipi Int = new(TipTuru.Int), BigInt = new(TipTuru.BigInt), Bit = new(TipTuru.Bit),
        Float = new(TipTuru.Float), NVarChar = new(TipTuru.NVarChar, -1), VarBinary = new(TipTuru.VarBinary, -1),
        DateTime2 = new(TipTuru.DateTime2), DateTime = new(TipTuru.DateTime), Guid = new(TipTuru.Guid),
        Date = new(TipTuru.Date), DateTimeOffset = new(TipTuru.DateTimeOffset), SmallInt = new(TipTuru.SmallInt);

    public const string TarihBicimi = "yyyy-MM-dd HH:mm:ss.fffffff";

    private static readonly Regex TipDeseni = new(@"^\s*([A-Za-z_0-9]+(?:\s+VARYING)?)\s*(?:\(\s*([-\w]+)\s*(?:,\s*(\d+)\s*)?\))?", RegexOptions.Compiled);

    /// <summary>T-SQL tip metnini ("DECIMAL(18,6)", "nvarchar(max)", "NVARCHAR(-1)") çözer; bilinmiyorsa null.</summary>
    public static SqlTipi? Coz(string? metin)
    {
        if (string.IsNullOrWhiteSpace(metin)) return null;
        var m = TipDeseni.Match(metin);
        if (!m.Success) return null;
        var ad = m.Groups[1].Value.ToLowerInvariant();
        var a1 = m.Groups[2].Value;
        var a2 = m.Groups[3].Value;
        int Uz() => a1.Length == 0 ? 1 : a1.Equals("max", StringComparison.OrdinalIgnoreCase) ? -1 : int.TryParse(a1, out var n) ? n : -1;
        // All character types, including varchar, char, text and xml, become NVarChar here, so
        // there is no non-Unicode storage, no fixed-length padding and no XML type, unlike SQL
        // Server; rowversion and timestamp become plain varbinary with no value generated
        // automatically.
        return ad switch
        {
            "int" or "integer" => Int,
            "bigint" => BigInt,
            "smallint" => SmallInt,
            "tinyint" => new(TipTuru.TinyInt),
            "bit" => Bit,
            "float" => a1.Length > 0 && int.TryParse(a1, out var f) && f <= 24 ? new(TipTuru.Real) : Float,
            "real" => new(TipTuru.Real),
            "decimal" or "numeric" or "dec" => new(TipTuru.Decimal, 0, a1.Length > 0 && byte.TryParse(a1, out var p) ? p : (byte)18, a2.Length > 0 ? byte.Parse(a2) : (byte)0),
            "money" => new(TipTuru.Decimal, 0, 19, 4),
            "smallmoney" => new(TipTuru.Decimal, 0, 10, 4),
            "nvarchar" or "varchar" or "nchar" or "char" or "character" or "sysname" or "char varying" or "character varying" => new(TipTuru.NVarChar, ad == "sysname" ? 128 : Uz()),
            "ntext" or "text" or "xml" => NVarChar,
            "varbinary" or "binary" => new(TipTuru.VarBinary, Uz()),
            "image" or "rowversion" or "timestamp" => VarBinary,
            "datetime2" => DateTime2,
            "datetime" or "smalldatetime" => DateTime,
            "date" => Date,
            "datetimeoffset" => DateTimeOffset,
            "time" => new(TipTuru.Time),
            "uniqueidentifier" => Guid,
            _ => null,
        };
    }

    public bool MetinMi => Tur == TipTuru.NVarChar;
    public bool TamsayiMi => Tur is TipTuru.Int or TipTuru.BigInt or TipTuru.SmallInt or TipTuru.TinyInt;

    // ---- SQLite'ta saklanan değer ----

    /// <summary>Bir CLR değerini SQLite'ta saklanacak biçime çevirir (tarihler ortak metin biçiminde).</summary>
    public static object? Saklanacak(object? v) => v switch
    {
        null or DBNull => null,
        bool b => b ? 1L : 0L,
        byte or short or int or long or sbyte or ushort or uint => Convert.ToInt64(v, CultureInfo.InvariantCulture),
        ulong u => (long)u,
        float f => (double)f,
        double d => d,
        decimal m => (double)m,
        DateTime t => t.ToString(TarihBicimi, CultureInfo.InvariantCulture),
        DateOnly d => d.ToDateTime(TimeOnly.MinValue).ToString(TarihBicimi, CultureInfo.InvariantCulture),
        DateTimeOffset o => o.ToString(TarihBicimi + " zzz", CultureInfo.InvariantCulture),
        TimeSpan z => z.ToString(@"hh\:mm\:ss\.fffffff", CultureInfo.InvariantCulture),
        System.Guid g => g.ToString("D"),
        byte[] b => b,
        string s => s,
        char c => c.ToString(),
        _ => Convert.ToString(v, CultureInfo.InvariantCulture),
    };

    /// <summary>SQLite'tan gelen değeri bu tipin CLR değerine çevirir.</summary>
    public object? Donustur(object? v)
    {
        if (v is null or DBNull) return null;
        var ci = CultureInfo.InvariantCulture;
        switch (Tur)
        {
            case TipTuru.Int: return Convert.ToInt32(SayiYap(v), ci);
            case TipTuru.BigInt: return Convert.ToInt64(SayiYap(v), ci);
            case TipTuru.SmallInt: return Convert.ToInt16(SayiYap(v), ci);
            case TipTuru.TinyInt: return Convert.ToByte(SayiYap(v), ci);
            case TipTuru.Bit:
                return v switch
                {
                    string s when bool.TryParse(s, out var b) => b,
                    string s => s.Trim() != "0" && s.Trim().Length > 0,
                    _ => Convert.ToDouble(v, ci) != 0,
                };
            case TipTuru.Float: return Convert.ToDouble(v, ci);
            case TipTuru.Real: return Convert.ToSingle(v, ci);
            case TipTuru.Decimal:
                // Saklanacak stores decimals as double, so digits beyond a double's precision are
                // lost before this rounding to the column scale, while SQL Server keeps decimal
                // values exact.
                var m = v is string ms ? decimal.Parse(ms, NumberStyles.Float, ci) : Convert.ToDecimal(v, ci);
                return Math.Round(m, Math.Min((int)Olcek, 28), MidpointRounding.AwayFromZero);
            case TipTuru.NVarChar:
                return v switch
                {
                    string s => s,
                    double d => d.ToString("R", ci),
                    byte[] b => System.Text.Encoding.UTF8.GetString(b),
                    _ => Convert.ToString(v, ci),
                };
            // Text becomes UTF-8 bytes here, and bytes become text as UTF-8 in the NVarChar case,
            // whereas SQL Server converts between nvarchar and varbinary as UTF-16 bytes.
            case TipTuru.VarBinary: return v is byte[] bb ? bb : System.Text.Encoding.UTF8.GetBytes(Convert.ToString(v, ci)!);
            case TipTuru.Guid: return v is byte[] gb && gb.Length == 16 ? new System.Guid(gb) : System.Guid.Parse(Convert.ToString(v, ci)!);
            case TipTuru.DateTimeOffset:
                return System.DateTimeOffset.Parse(Convert.ToString(v, ci)!, ci, DateTimeStyles.AssumeUniversal);
            case TipTuru.Time:
                return v is string ts && TimeSpan.TryParse(ts, ci, out var z) ? z : TarihCoz(v).TimeOfDay;
            case TipTuru.Date: return TarihCoz(v).Date;
            default: return TarihCoz(v);
        }
    }

    private static object SayiYap(object v) => v is string s
        ? (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l : double.Parse(s, CultureInfo.InvariantCulture))
        : v is double d ? Math.Round(d) : v;

    /// <summary>Saklanan tarih metnini (ya da sayıyı) DateTime'a çevirir.</summary>
    public static DateTime TarihCoz(object v)
    {
        if (v is string s)
        {
            if (System.DateTime.TryParseExact(s, TarihBicimi, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)) return t;
            if (System.DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var o) && s.Contains('+', StringComparison.Ordinal) && s.LastIndexOf('+') > 10) return o.DateTime;
            return System.DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.None);
        }
        // An integer such as 20240102 is read as year, month and day; SQL Server converts an
        // integer to datetime as a count of days from 1900-01-01.
        if (v is long l && l >= 10000101 && l <= 99991231) // 20240102 gibi
            return new DateTime((int)(l / 10000), (int)(l / 100 % 100), (int)(l % 100));
        throw new FormatException("tarih değil: " + v);
    }
}
