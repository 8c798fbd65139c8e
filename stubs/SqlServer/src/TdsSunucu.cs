// Stand-in for SQL Server: a TDS 7.4 server for Microsoft.Data.SqlClient. PRELOGIN with TLS (a
// self-signed certificate made at start, the handshake carried in PRELOGIN packets), LOGIN7 with a
// SQL login, SQL batches, RPC (sp_executesql) and transaction manager requests.
using System.Buffers.Binary;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SqlServerStandIn;

/// <summary>SQL Server yerine geçen TDS sunucusu. Testler süreç içinde boş bir portta başlatır.</summary>
public sealed class TdsSunucu : IDisposable
{
    private readonly TcpListener _dinleyici;
    private readonly X509Certificate2 _sertifika;
    private readonly CancellationTokenSource _iptal = new();
    private readonly Task _kabul;
    public Depo Depo { get; }
    public string Kullanici { get; }
    private readonly string _parola;
    public int Port { get; }

    /// <param name="port">0 ise boş bir port seçilir.</param>
    public TdsSunucu(string veriKlasoru, string kullanici, string parola, int port = 0)
    {
        Depo = new Depo(veriKlasoru);
        Kullanici = kullanici;
        _parola = parola;
        _sertifika = Ortak.Value;
        _dinleyici = new TcpListener(IPAddress.Loopback, port);
        _dinleyici.Start();
        Port = ((IPEndPoint)_dinleyici.LocalEndpoint).Port;
        _kabul = Task.Run(KabulEt);
    }

    /// <summary>Bu sunucuya giden bağlantı dizesi.</summary>
    public string BaglantiDizesi(string veritabani = "master") =>
        $"Server=127.0.0.1,{Port};Database={veritabani};User ID={Kullanici};Password={_parola};TrustServerCertificate=true";

    /// <summary>Veritabanı yoksa oluşturup T-SQL betiğini (GO ile ayrılmış) yükler. Varsa dokunmaz.</summary>
    public bool Yukle(string veritabani, string betikDosyasi)
    {
        if (Depo.Bul(veritabani) != null) return false;
        Depo.Olustur(veritabani);
        var y = new TdsYanit();
        using var o = new Oturum(Depo, Kullanici, veritabani, y);
        var metin = File.ReadAllText(betikDosyasi);
        foreach (var parca in System.Text.RegularExpressions.Regex.Split(metin, @"^\s*GO\s*$", System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            if (!string.IsNullOrWhiteSpace(parca)) o.Calistir(parca, null);
        return true;
    }

    /// <summary>Süreç başına bir kez üretilen kendinden imzalı sertifika.</summary>
    private static readonly Lazy<X509Certificate2> Ortak = new(SertifikaUret);

    private static X509Certificate2 SertifikaUret()
    {
        using var rsa = RSA.Create(2048);
        var istek = new CertificateRequest("CN=SqlServerStandIn", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        istek.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Loopback);
        san.AddDnsName("localhost");
        istek.CertificateExtensions.Add(san.Build());
        using var s = istek.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(s.Export(X509ContentType.Pkcs12), null);
    }

    private async Task KabulEt()
    {
        while (!_iptal.IsCancellationRequested)
        {
            TcpClient istemci;
            try { istemci = await _dinleyici.AcceptTcpClientAsync(_iptal.Token); }
            catch (Exception) { return; }
            _ = Task.Run(async () =>
            {
                using (istemci)
                {
                    try { await new Baglanti(this, istemci.GetStream()).Yurut(_iptal.Token); }
                    catch (Exception e) when (e is IOException or OperationCanceledException or AuthenticationException or ObjectDisposedException or SocketException) { }
                    catch (Exception e) { Console.Error.WriteLine("SqlServer stand-in: " + e); }
                }
            });
        }
    }

    public void Dispose()
    {
        _iptal.Cancel();
        _dinleyici.Stop();
        try { _kabul.Wait(2000); } catch (AggregateException) { }
    }

    /// <summary>
    /// Only the single login given at start is accepted, its name compared without regard to case
    /// and its password exactly, while SQL Server checks credentials against its own set of logins.
    /// </summary>
    internal bool GirisGecerli(string kullanici, string parola) =>
        kullanici.Equals(Kullanici, StringComparison.OrdinalIgnoreCase) && parola == _parola;

    internal X509Certificate2 Sertifika => _sertifika;

    /// <summary>Tek bir istemci bağlantısı.</summary>
    private sealed class Baglanti(TdsSunucu sunucu, NetworkStream ag)
    {
        private Stream _akis = ag;
        private int _paketBoyu = 4096;
        private byte _paketNo;
        private Oturum? _oturum;
        private string _girisDb = "master";
        private readonly TdsYanit _yanit = new();

        public async Task Yurut(CancellationToken ct)
        {
            var (tur, _, veri) = await MesajOku(ct);
            if (tur != 0x12) return;
            var sifreleme = OnGirisSifreleme(veri);
            byte cevap = sifreleme switch { 2 => 2, 0 => 0, _ => 1 };
            await MesajYaz(0x04, OnGirisYaniti(cevap), ct);
            SslStream? ssl = null;
            TlsTdsAkisi? tls = null;
            if (cevap != 2)
            {
                tls = new TlsTdsAkisi(ag);
                ssl = new SslStream(tls, true);
                await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                {
                    ServerCertificate = sunucu.Sertifika,
                    EnabledSslProtocols = SslProtocols.Tls12,
                    ClientCertificateRequired = false,
                }, ct);
                tls.Gecis = true;
                _akis = ssl;
            }
            (tur, _, veri) = await MesajOku(ct);
            if (tur != 0x10) return;
            if (cevap == 0) _akis = ag; // yalnız giriş paketi şifreli
            if (!await Giris(veri, ct)) return;
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    byte durum;
                    try { (tur, durum, veri) = await MesajOku(ct); }
                    catch (EndOfStreamException) { return; }
                    _yanit.Temizle();
                    if ((durum & 0x18) != 0)
                    {
                        _oturum!.Sifirla(_girisDb);
                        _yanit.OrtamDegisikligi(18, [], []);
                    }
                    switch (tur)
                    {
                        case 0x01: Toplu(veri); break;
                        case 0x03: Rpc(veri); break;
                        case 0x0E: IslemIstegi(veri); break;
                        case 0x06: _yanit.DoneYaz(0xFD, 0x20, 0, 0); break;
                        default:
                            // Other message types, such as bulk load (0x07), get error 50000 here,
                            // while SQL Server handles them.
                            _yanit.HataYaz(50000, $"SQL Server stand-in: TDS message type 0x{tur:X2} is not supported.", 16, Environment.MachineName);
                            _yanit.DoneYaz(0xFD, 0x02, 0, 0);
                            break;
                    }
                    await MesajYaz(0x04, _yanit.Bayt(), ct);
                }
            }
            finally { _oturum?.Dispose(); }
        }

        // ---------------- PRELOGIN ----------------

        private static byte OnGirisSifreleme(byte[] v)
        {
            for (int i = 0; i < v.Length && v[i] != 0xFF; i += 5)
            {
                var ofs = BinaryPrimitives.ReadUInt16BigEndian(v.AsSpan(i + 1));
                if (v[i] == 0x01) return v[ofs];
            }
            return 2;
        }

        private static byte[] OnGirisYaniti(byte sifreleme)
        {
            // VERSION, ENCRYPTION, INSTOPT, THREADID, MARS
            var secenekler = new (byte Tur, byte[] Veri)[]
            {
                (0x00, [16, 0, 0x03, 0xE8, 0, 0]),
                (0x01, [sifreleme]),
                (0x02, [0]),
                (0x03, []),
                (0x04, [0]),
            };
            var m = new MemoryStream();
            int ofs = secenekler.Length * 5 + 1;
            foreach (var (t, v) in secenekler)
            {
                m.WriteByte(t);
                m.WriteByte((byte)(ofs >> 8)); m.WriteByte((byte)ofs);
                m.WriteByte((byte)(v.Length >> 8)); m.WriteByte((byte)v.Length);
                ofs += v.Length;
            }
            m.WriteByte(0xFF);
            foreach (var (_, v) in secenekler) m.Write(v);
            return m.ToArray();
        }

        // ---------------- LOGIN7 ----------------

        private async Task<bool> Giris(byte[] v, CancellationToken ct)
        {
            string Alan(int yer, bool parola = false)
            {
                var ofs = BinaryPrimitives.ReadUInt16LittleEndian(v.AsSpan(yer));
                var uz = BinaryPrimitives.ReadUInt16LittleEndian(v.AsSpan(yer + 2)) * 2;
                var b = v.AsSpan(ofs, uz).ToArray();
                if (parola)
                    for (int i = 0; i < b.Length; i++) { var x = (byte)(b[i] ^ 0xA5); b[i] = (byte)((x << 4) | (x >> 4)); }
                return Encoding.Unicode.GetString(b);
            }
            var paket = BinaryPrimitives.ReadInt32LittleEndian(v.AsSpan(8));
            var kullanici = Alan(40);
            var parola = Alan(44, true);
            var db = Alan(68);
            if (string.IsNullOrEmpty(db)) db = "master";
            _yanit.Temizle();
            if (!sunucu.GirisGecerli(kullanici, parola))
            {
                _yanit.HataYaz(18456, $"Login failed for user '{kullanici}'.", 14, Environment.MachineName);
                _yanit.DoneYaz(0xFD, 0x02, 0, 0);
                await MesajYaz(0x04, _yanit.Bayt(), ct);
                return false;
            }
            try { _oturum = new Oturum(sunucu.Depo, kullanici, db, _yanit); }
            catch (TsqlHatasi h)
            {
                _yanit.HataYaz(h.Numara, h.Message, h.Sinif, Environment.MachineName);
                _yanit.HataYaz(18456, $"Login failed for user '{kullanici}'.", 14, Environment.MachineName);
                _yanit.DoneYaz(0xFD, 0x02, 0, 0);
                await MesajYaz(0x04, _yanit.Bayt(), ct);
                return false;
            }
            _girisDb = _oturum.Veritabani;
            if (paket is >= 512 and <= 32767) _paketBoyu = paket;
            _yanit.OrtamDegisikligi(1, _oturum.Veritabani, "master");
            _yanit.OrtamDegisikligi(7, TdsYanit.Harmanlama, []);
            _yanit.OrtamDegisikligi(2, "us_english", "");
            _yanit.GirisOnayi("Microsoft SQL Server");
            _yanit.OrtamDegisikligi(4, _paketBoyu.ToString(System.Globalization.CultureInfo.InvariantCulture), "4096");
            _yanit.DoneYaz(0xFD, 0, 0, 0);
            await MesajYaz(0x04, _yanit.Bayt(), ct);
            return true;
        }

        // ---------------- İstekler ----------------

        private static int TumBasliklar(byte[] v) =>
            v.Length >= 4 ? BinaryPrimitives.ReadInt32LittleEndian(v) : 0;

        private void Toplu(byte[] v)
        {
            var sql = Encoding.Unicode.GetString(v, TumBasliklar(v), v.Length - TumBasliklar(v));
            _yanit.Rpc = false;
            Calistir(sql, null, false);
        }

        private void Calistir(string sql, Dictionary<string, (object?, SqlTipi?)>? p, bool rpc)
        {
            try
            {
                _oturum!.Calistir(sql, p);
                if (rpc) { _yanit.DonusDurumu(0); _yanit.DoneYaz(0xFE, 0, 0xE0, 0); }
                else _yanit.DoneYaz(0xFD, 0, 0, 0);
            }
            catch (Exception e)
            {
                var h = e as TsqlHatasi ?? new TsqlHatasi(50000, "SQL Server stand-in: " + e.Message);
                _yanit.HataYaz(h.Numara, h.Message, h.Sinif, Environment.MachineName);
                if (rpc) { _yanit.DonusDurumu(0); _yanit.DoneYaz(0xFE, 0x02, 0xE0, 0); }
                else _yanit.DoneYaz(0xFD, 0x02, 0, 0);
            }
        }

        private void Rpc(byte[] v)
        {
            _yanit.Rpc = true;
            var o = new TdsOkuyucu(v, TumBasliklar(v));
            while (!o.Bitti)
            {
                var adUz = o.U16();
                string ad;
                if (adUz == 0xFFFF) ad = o.U16() == 10 ? "sp_executesql" : "#proc";
                else ad = o.Metin(adUz);
                o.U16(); // seçenekler
                var pler = new List<(string Ad, object? Deger, SqlTipi? Tip)>();
                while (!o.Bitti && o.Bak() is not (0xFF or 0x80 or 0xFE))
                {
                    var pad = o.Metin(o.Bayt());
                    o.Bayt(); // durum
                    var (tip, deger) = o.Parametre();
                    pler.Add((pad, deger, tip));
                }
                if (!o.Bitti) o.Bayt();
                // Only sp_executesql runs; any other procedure, whether sent by name or by an ID
                // such as the one for sp_prepexec, gets error 2812, where SQL Server would execute
                // it.
                if (!ad.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || pler.Count == 0)
                {
                    _yanit.HataYaz(2812, $"Could not find stored procedure '{ad}'. (SQL Server stand-in runs only sp_executesql.)", 16, Environment.MachineName);
                    _yanit.DoneYaz(0xFE, 0x02, 0xE0, 0);
                    continue;
                }
                var p = new Dictionary<string, (object?, SqlTipi?)>(StringComparer.OrdinalIgnoreCase);
                // The first parameter is the statement text, and the second, the parameter
                // declaration string, is skipped; each parameter's type comes from its own
                // TYPE_INFO, whereas SQL Server types parameters from that declaration.
                foreach (var x in pler.Skip(2)) p[x.Ad] = (x.Deger, x.Tip);
                Calistir((string?)pler[0].Deger ?? "", p, true);
            }
        }

        private void IslemIstegi(byte[] v)
        {
            var o = new TdsOkuyucu(v, TumBasliklar(v));
            var tur = o.U16();
            try
            {
                switch (tur)
                {
                    // Only the request type is read, so a begin request's isolation level and name
                    // are ignored, and a save-point request (9) succeeds without making a save
                    // point, unlike SQL Server.
                    case 5: _oturum!.Calistir("BEGIN TRAN", null); break;
                    case 7: _oturum!.Calistir("COMMIT", null); break;
                    case 8: _oturum!.Calistir("ROLLBACK", null); break;
                    case 9: break;
                    default: throw new TsqlHatasi(50000, $"SQL Server stand-in: transaction request {tur} is not supported.");
                }
                _yanit.DoneYaz(0xFD, 0, 0, 0);
            }
            catch (TsqlHatasi h)
            {
                _yanit.HataYaz(h.Numara, h.Message, h.Sinif, Environment.MachineName);
                _yanit.DoneYaz(0xFD, 0x02, 0, 0);
            }
        }

        // ---------------- Paketler ----------------

        private async Task<(byte Tur, byte Durum, byte[] Veri)> MesajOku(CancellationToken ct)
        {
            var m = new MemoryStream();
            var baslik = new byte[8];
            byte tur = 0, durum = 0;
            bool ilk = true;
            while (true)
            {
                await _akis.ReadExactlyAsync(baslik, ct);
                if (ilk) { tur = baslik[0]; durum = baslik[1]; ilk = false; }
                var uz = BinaryPrimitives.ReadUInt16BigEndian(baslik.AsSpan(2)) - 8;
                var govde = new byte[uz];
                await _akis.ReadExactlyAsync(govde, ct);
                m.Write(govde);
                if ((baslik[1] & 0x01) != 0) break;
            }
            return (tur, durum, m.ToArray());
        }

        private async Task MesajYaz(byte tur, byte[] veri, CancellationToken ct)
        {
            int parca = _paketBoyu - 8, ofs = 0;
            do
            {
                var n = Math.Min(parca, veri.Length - ofs);
                var son = ofs + n >= veri.Length;
                var p = new byte[n + 8];
                p[0] = tur;
                p[1] = son ? (byte)1 : (byte)0;
                BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(2), (ushort)(n + 8));
                // Every packet carries session ID 51, whereas SQL Server gives each session its
                // own ID.
                p[5] = 51;
                p[6] = ++_paketNo;
                veri.AsSpan(ofs, n).CopyTo(p.AsSpan(8));
                await _akis.WriteAsync(p, ct);
                ofs += n;
            } while (ofs < veri.Length);
            await _akis.FlushAsync(ct);
        }
    }
}

/// <summary>TLS el sıkışmasını TDS PRELOGIN paketleri içinde taşıyan akış; el sıkışmadan sonra doğrudan geçer.</summary>
internal sealed class TlsTdsAkisi(Stream ic) : Stream
{
    public bool Gecis { get; set; }
    private int _kalan;

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
    {
        if (Gecis) return await ic.ReadAsync(buffer, ct);
        if (_kalan == 0)
        {
            var b = new byte[8];
            await ic.ReadExactlyAsync(b, ct);
            _kalan = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(2)) - 8;
        }
        var n = await ic.ReadAsync(buffer[..Math.Min(buffer.Length, _kalan)], ct);
        _kalan -= n;
        return n;
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
    {
        if (Gecis) { await ic.WriteAsync(buffer, ct); return; }
        for (int ofs = 0; ofs < buffer.Length; ofs += 4088)
        {
            var n = Math.Min(4088, buffer.Length - ofs);
            var p = new byte[n + 8];
            p[0] = 0x12;
            p[1] = 0x01;
            BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(2), (ushort)(n + 8));
            buffer.Span.Slice(ofs, n).CopyTo(p.AsSpan(8));
            await ic.WriteAsync(p, ct);
        }
    }

    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) => ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct) => WriteAsync(buffer.AsMemory(offset, count), ct).AsTask();
    public override void Flush() => ic.Flush();
    public override Task FlushAsync(CancellationToken ct) => ic.FlushAsync(ct);
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
