// Stand-in for SQL Server: writes TDS response tokens (COLMETADATA, ROW, DONE, ERROR, ENVCHANGE,
// LOGINACK) as Microsoft.Data.SqlClient reads them.
using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

public sealed class TdsYanit : ICikti
{
    private readonly MemoryStream _m = new();
    public bool Rpc { get; set; }
    /// <summary>SQL_Latin1_General_CP1_CI_AS harmanlaması (LCID 0x0409, sıralama 52).</summary>
    public static readonly byte[] Harmanlama = [0x09, 0x04, 0xD0, 0x00, 0x34];

    public byte[] Bayt() => _m.ToArray();
    public void Temizle() => _m.SetLength(0);

    private void B(byte b) => _m.WriteByte(b);
    private void U16(int v) { Span<byte> s = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(s, (ushort)v); _m.Write(s); }
    private void I32(int v) { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(s, v); _m.Write(s); }
    private void I64(long v) { Span<byte> s = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(s, v); _m.Write(s); }
    private void Yaz(byte[] b) => _m.Write(b);
    private void BVarchar(string s) { B((byte)s.Length); Yaz(Encoding.Unicode.GetBytes(s)); }
    private void UsVarchar(string s) { U16(s.Length); Yaz(Encoding.Unicode.GetBytes(s)); }

    /// <summary>Belirteç gövdesini yazıp önüne 2 baytlık uzunluğunu koyar.</summary>
    private void Uzunluklu(byte belirtec, Action govde)
    {
        B(belirtec);
        var yer = _m.Position;
        U16(0);
        govde();
        var son = _m.Position;
        _m.Position = yer;
        U16((int)(son - yer - 2));
        _m.Position = son;
    }

    public void OrtamDegisikligi(byte tur, string yeni, string eski) =>
        Uzunluklu(0xE3, () => { B(tur); BVarchar(yeni); BVarchar(eski); });

    public void OrtamDegisikligi(byte tur, byte[] yeni, byte[] eski) =>
        Uzunluklu(0xE3, () => { B(tur); B((byte)yeni.Length); Yaz(yeni); B((byte)eski.Length); Yaz(eski); });

    public void GirisOnayi(string program)
    {
        Uzunluklu(0xAD, () =>
        {
            B(1);
            Yaz([0x74, 0x00, 0x00, 0x04]);
            BVarchar(program);
            Yaz([16, 0, 0x03, 0xE8]);
        });
    }

    public void HataYaz(int numara, string mesaj, byte sinif, string sunucu)
    {
        Uzunluklu(0xAA, () =>
        {
            I32(numara);
            // Every error goes out with state 1, an empty procedure name and line number 1,
            // whereas SQL Server sends the state raised with the error and the batch line it
            // occurred on.
            B(1);
            B(sinif);
            UsVarchar(mesaj.Length > 4000 ? mesaj[..4000] : mesaj);
            BVarchar(sunucu.Length > 128 ? sunucu[..128] : sunucu);
            BVarchar("");
            I32(1);
        });
    }

    public void DoneYaz(byte belirtec, ushort durum, ushort komut, long sayi)
    {
        B(belirtec);
        U16(durum);
        U16(komut);
        I64(sayi);
    }

    public void DonusDurumu(int v) { B(0x79); I32(v); }

    public void Sonuc(List<Sutun> sutunlar, List<object?[]> satirlar)
    {
        // Metin/ikili sütun 4000 karakteri (8000 baytı) aşıyorsa MAX (PLP) olarak gider.
        var max = new bool[sutunlar.Count];
        for (int i = 0; i < sutunlar.Count; i++)
            max[i] = sutunlar[i].Tip.Tur switch
            {
                TipTuru.NVarChar => satirlar.Any(r => r[i] is string s && s.Length > 4000),
                TipTuru.VarBinary => satirlar.Any(r => r[i] is byte[] b && b.Length > 8000),
                _ => false,
            };
        B(0x81);
        U16(sutunlar.Count);
        for (int i = 0; i < sutunlar.Count; i++)
        {
            I32(0);
            // Every column is flagged nullable here, whereas SQL Server clears that flag for NOT
            // NULL columns.
            U16(0x0009); // nullable, updatable=unknown
            TipBilgisi(sutunlar[i].Tip, max[i]);
            var ad = sutunlar[i].Ad.Length > 128 ? sutunlar[i].Ad[..128] : sutunlar[i].Ad;
            BVarchar(ad);
        }
        foreach (var r in satirlar)
        {
            B(0xD1);
            for (int i = 0; i < sutunlar.Count; i++) DegerYaz(sutunlar[i].Tip, max[i], r[i]);
        }
    }

    private void TipBilgisi(SqlTipi t, bool max)
    {
        switch (t.Tur)
        {
            case TipTuru.Int: B(0x26); B(4); break;
            case TipTuru.BigInt: B(0x26); B(8); break;
            case TipTuru.SmallInt: B(0x26); B(2); break;
            case TipTuru.TinyInt: B(0x26); B(1); break;
            case TipTuru.Bit: B(0x68); B(1); break;
            case TipTuru.Float: B(0x6D); B(8); break;
            case TipTuru.Real: B(0x6D); B(4); break;
            // The length byte is always 17, whereas SQL Server sends 5, 9, 13 or 17 according to
            // the precision; the value written later is likewise always 16 bytes after the sign.
            case TipTuru.Decimal: B(0x6A); B(17); B(Math.Clamp(t.Duyarlik, (byte)1, (byte)38)); B(t.Olcek); break;
            // Every NVarChar column carries this one collation and, unless MAX, a maximum of 8000
            // bytes, whereas SQL Server sends the column's own collation and declared length; MAX
            // is chosen here from the row values, not from the declared type.
            case TipTuru.NVarChar: B(0xE7); U16(max ? 0xFFFF : 8000); Yaz(Harmanlama); break;
            case TipTuru.VarBinary: B(0xA5); U16(max ? 0xFFFF : 8000); break;
            case TipTuru.DateTime2: B(0x2A); B(7); break;
            case TipTuru.DateTime: B(0x6F); B(8); break;
            case TipTuru.Date: B(0x28); break;
            case TipTuru.DateTimeOffset: B(0x2B); B(7); break;
            case TipTuru.Time: B(0x29); B(7); break;
            case TipTuru.Guid: B(0x24); B(16); break;
        }
    }

    private void DegerYaz(SqlTipi t, bool max, object? v)
    {
        if (t.Tur is TipTuru.NVarChar or TipTuru.VarBinary)
        {
            byte[]? veri = v switch { null => null, string s => Encoding.Unicode.GetBytes(s), byte[] b => b, _ => Encoding.Unicode.GetBytes(v.ToString()!) };
            if (max)
            {
                if (veri == null) { I64(-1); return; }
                I64(veri.Length);
                if (veri.Length > 0) { I32(veri.Length); Yaz(veri); }
                I32(0);
                return;
            }
            if (veri == null) { U16(0xFFFF); return; }
            U16(veri.Length);
            Yaz(veri);
            return;
        }
        if (v == null) { B(0); return; }
        switch (t.Tur)
        {
            case TipTuru.Int: B(4); I32((int)v); break;
            case TipTuru.BigInt: B(8); I64((long)v); break;
            case TipTuru.SmallInt: B(2); U16((short)v); break;
            case TipTuru.TinyInt: B(1); B((byte)v); break;
            case TipTuru.Bit: B(1); B((bool)v ? (byte)1 : (byte)0); break;
            case TipTuru.Float: B(8); I64(BitConverter.DoubleToInt64Bits((double)v)); break;
            case TipTuru.Real: B(4); I32(BitConverter.SingleToInt32Bits((float)v)); break;
            case TipTuru.Decimal:
            {
                var m = (decimal)v;
                var buyuk = new BigInteger(Math.Abs(m) * Us10(t.Olcek));
                var b = buyuk.ToByteArray(isUnsigned: true, isBigEndian: false);
                B(17);
                B(m < 0 ? (byte)0 : (byte)1);
                var dolgu = new byte[16];
                b.AsSpan(0, Math.Min(16, b.Length)).CopyTo(dolgu);
                Yaz(dolgu);
                break;
            }
            case TipTuru.DateTime2:
            {
                var d = (DateTime)v;
                B(8);
                Zaman(d.TimeOfDay.Ticks);
                Gun(d);
                break;
            }
            case TipTuru.DateTime:
            {
                var d = (DateTime)v;
                var gun = (int)(d.Date - new DateTime(1900, 1, 1)).TotalDays;
                var tik = (int)Math.Round(d.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0));
                B(8); I32(gun); I32(tik);
                break;
            }
            case TipTuru.Date: B(3); Gun((DateTime)v); break;
            case TipTuru.Time: B(5); Zaman(((TimeSpan)v).Ticks); break;
            case TipTuru.DateTimeOffset:
            {
                var o = (DateTimeOffset)v;
                var u = o.UtcDateTime;
                B(10);
                Zaman(u.TimeOfDay.Ticks);
                Gun(u);
                U16((short)o.Offset.TotalMinutes);
                break;
            }
            case TipTuru.Guid: B(16); Yaz(((Guid)v).ToByteArray()); break;
        }
    }

    private static decimal Us10(int n) { decimal r = 1; for (int i = 0; i < n; i++) r *= 10; return r; }

    private void Zaman(long tik) { for (int i = 0; i < 5; i++) { B((byte)(tik & 0xFF)); tik >>= 8; } }

    private void Gun(DateTime d)
    {
        var g = (int)(d.Date - DateTime.MinValue).TotalDays;
        B((byte)g); B((byte)(g >> 8)); B((byte)(g >> 16));
    }

    // ---- ICikti ----

    public void Tamam(ushort komut, long? sayi) =>
        DoneYaz(Rpc ? (byte)0xFF : (byte)0xFD, (ushort)(0x01 | (sayi != null ? 0x10 : 0)), komut, sayi ?? 0);

    public void VeritabaniDegisti(string yeni, string eski) => OrtamDegisikligi(1, yeni, eski);

    public void Islem(bool basladi, long no, bool onay)
    {
        var b = BitConverter.GetBytes(no);
        if (basladi) OrtamDegisikligi(8, b, []);
        else OrtamDegisikligi(onay ? (byte)9 : (byte)10, [], b);
    }
}
