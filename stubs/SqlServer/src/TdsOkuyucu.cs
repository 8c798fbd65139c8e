// Stand-in for SQL Server: reads RPC parameters (TYPE_INFO and value) as SqlClient sends them.
using System.Buffers.Binary;
using System.Text;

namespace SqlServerStandIn;

internal sealed class TdsOkuyucu(byte[] v, int bas)
{
    private int _i = bas;
    public bool Bitti => _i >= v.Length;
    public byte Bak() => v[_i];
    public byte Bayt() => v[_i++];
    public ushort U16() { var x = BinaryPrimitives.ReadUInt16LittleEndian(v.AsSpan(_i)); _i += 2; return x; }
    private int I32() { var x = BinaryPrimitives.ReadInt32LittleEndian(v.AsSpan(_i)); _i += 4; return x; }
    private long I64() { var x = BinaryPrimitives.ReadInt64LittleEndian(v.AsSpan(_i)); _i += 8; return x; }
    private byte[] Al(int n) { var b = v.AsSpan(_i, n).ToArray(); _i += n; return b; }
    public string Metin(int karakter) => Encoding.Unicode.GetString(Al(karakter * 2));

    /// <summary>TYPE_INFO ve değeri okur.</summary>
    public (SqlTipi Tip, object? Deger) Parametre()
    {
        var t = Bayt();
        switch (t)
        {
            case 0x26: // INTN
            {
                var uz = Bayt();
                var n = Bayt();
                var tip = uz switch { 1 => new SqlTipi(TipTuru.TinyInt), 2 => SqlTipi.SmallInt, 4 => SqlTipi.Int, _ => SqlTipi.BigInt };
                return (tip, n switch { 0 => null, 1 => (object)Bayt(), 2 => (short)U16(), 4 => I32(), _ => I64() });
            }
            case 0x30: return (new SqlTipi(TipTuru.TinyInt), Bayt());
            case 0x34: return (SqlTipi.SmallInt, (short)U16());
            case 0x38: return (SqlTipi.Int, I32());
            case 0x7F: return (SqlTipi.BigInt, I64());
            case 0x32: return (SqlTipi.Bit, Bayt() != 0);
            case 0x3E: return (SqlTipi.Float, BitConverter.Int64BitsToDouble(I64()));
            case 0x68: // BITN
                Bayt();
                return (SqlTipi.Bit, Bayt() == 0 ? null : Bayt() != 0);
            case 0x6D: // FLTN
            {
                Bayt();
                var n = Bayt();
                return (SqlTipi.Float, n switch { 0 => null, 4 => (double)BitConverter.Int32BitsToSingle(I32()), _ => BitConverter.Int64BitsToDouble(I64()) });
            }
            case 0x6E: // MONEYN
            {
                Bayt();
                var n = Bayt();
                if (n == 0) return (new SqlTipi(TipTuru.Decimal, 0, 19, 4), null);
                long ham = n == 4 ? I32() : ((long)I32() << 32) | (uint)I32();
                return (new SqlTipi(TipTuru.Decimal, 0, 19, 4), ham / 10000m);
            }
            case 0x6F: // DATETIMN
            {
                Bayt();
                var n = Bayt();
                if (n == 0) return (SqlTipi.DateTime, null);
                if (n == 4)
                {
                    var g = U16(); var dk = U16();
                    return (SqlTipi.DateTime, new DateTime(1900, 1, 1).AddDays(g).AddMinutes(dk));
                }
                var gun = I32();
                var tik = (uint)I32();
                return (SqlTipi.DateTime, new DateTime(1900, 1, 1).AddDays(gun).AddMilliseconds((int)(tik / 0.3 + 0.5)));
            }
            case 0x24: // GUID
            {
                Bayt();
                var n = Bayt();
                return (SqlTipi.Guid, n == 0 ? null : new Guid(Al(16)));
            }
            case 0x6A:
            case 0x6C: // DECIMALN / NUMERICN
            {
                Bayt();
                var p = Bayt();
                var s = Bayt();
                var tip = new SqlTipi(TipTuru.Decimal, 0, p, s);
                var n = Bayt();
                if (n == 0) return (tip, null);
                var isaret = Bayt();
                var b = new byte[16];
                Al(n - 1).CopyTo(b, 0);
                int I(int k) => BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(k * 4));
                // Values must fit a .NET decimal's 96-bit mantissa, so one that uses the fourth
                // 32-bit word raises error 8115, while SQL Server accepts decimals up to precision
                // 38.
                if (I(3) != 0) throw new TsqlHatasi(8115, "Arithmetic overflow error converting numeric to data type numeric.");
                return (tip, new decimal(I(0), I(1), I(2), isaret == 0, s));
            }
            case 0x28: // DATEN
            {
                var n = Bayt();
                return (SqlTipi.Date, n == 0 ? null : Tarih());
            }
            case 0x29: // TIMEN
            {
                var olcek = Bayt();
                var n = Bayt();
                return (new SqlTipi(TipTuru.Time), n == 0 ? null : new TimeSpan(Zaman(n, olcek)));
            }
            case 0x2A: // DATETIME2N
            {
                var olcek = Bayt();
                var n = Bayt();
                if (n == 0) return (SqlTipi.DateTime2, null);
                var z = Zaman(n - 3, olcek);
                return (SqlTipi.DateTime2, Tarih().AddTicks(z));
            }
            case 0x2B: // DATETIMEOFFSETN
            {
                var olcek = Bayt();
                var n = Bayt();
                if (n == 0) return (SqlTipi.DateTimeOffset, null);
                var z = Zaman(n - 5, olcek);
                var utc = Tarih().AddTicks(z);
                var ofs = (short)U16();
                return (SqlTipi.DateTimeOffset, new DateTimeOffset(utc.AddMinutes(ofs), TimeSpan.FromMinutes(ofs)));
            }
            case 0xE7:
            case 0xEF:
            case 0xA7:
            case 0xAF: // NVARCHAR / NCHAR / VARCHAR / CHAR
            {
                var max = U16();
                Al(5);
                var b = DegiskenUzunluk(max);
                var unicode = t is 0xE7 or 0xEF;
                // Non-Unicode strings are always decoded as Latin-1, and the collation bytes
                // skipped above are ignored, where SQL Server decodes them with the collation's
                // code page.
                return (SqlTipi.NVarChar, b == null ? null : unicode ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b));
            }
            case 0xA5:
            case 0xAD: // VARBINARY / BINARY
            {
                var max = U16();
                return (SqlTipi.VarBinary, DegiskenUzunluk(max));
            }
            case 0x63: // NTEXT
            {
                I32();
                Al(5);
                var n = Bayt();
                if (n == 0) return (SqlTipi.NVarChar, null);
                Al(n + 8 - 8);
                Al(8);
                var uz = I32();
                return (SqlTipi.NVarChar, uz < 0 ? null : Encoding.Unicode.GetString(Al(uz)));
            }
        }
        // Types matched by no case above, such as table-valued parameters, end in error 50000,
        // where SQL Server accepts them.
        throw new TsqlHatasi(50000, $"SQL Server stand-in: RPC parameter type 0x{t:X2} is not supported.");
    }

    private byte[]? DegiskenUzunluk(ushort max)
    {
        if (max != 0xFFFF)
        {
            var n = U16();
            return n == 0xFFFF ? null : Al(n);
        }
        var toplam = (ulong)I64();
        if (toplam == ulong.MaxValue) return null;
        var m = new MemoryStream();
        while (true)
        {
            var parca = I32();
            if (parca == 0) break;
            m.Write(Al(parca));
        }
        return m.ToArray();
    }

    private DateTime Tarih()
    {
        var g = v[_i] | (v[_i + 1] << 8) | (v[_i + 2] << 16);
        _i += 3;
        return DateTime.MinValue.AddDays(g);
    }

    private long Zaman(int n, byte olcek)
    {
        long x = 0;
        for (int k = 0; k < n; k++) x |= (long)v[_i + k] << (8 * k);
        _i += n;
        for (int k = olcek; k < 7; k++) x *= 10;
        return x;
    }
}
