// Stand-in for TCMB's bulletin site (https://www.tcmb.gov.tr/kurlar/…): a local HTTP proxy. For a
// CONNECT to www.tcmb.gov.tr it answers with TLS itself, using a server certificate signed by a test
// CA it makes at start, and serves the bulletin XML files of a folder (404 for a day without one).
// A CONNECT to any other host is tunnelled as a plain proxy does.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace TcmbStub;

/// <summary>TCMB bülten sitesinin yerel vekili. <see cref="Baslat"/> ile boş bir (ya da verilen) portta açılır.</summary>
public sealed partial class TcmbVekili : IAsyncDisposable
{
    public const string Host = "www.tcmb.gov.tr";

    private readonly TcpListener _dinleyici;
    private readonly CancellationTokenSource _dur = new();
    private readonly X509Certificate2 _sunucu;
    private readonly Task _dongu;

    /// <summary>Bülten dosyalarının klasörü: <c>DDMMYYYY.xml</c>.</summary>
    public string Klasor { get; }
    /// <summary>Sunucu sertifikasını imzalayan test kökü (özel anahtarsız).</summary>
    public X509Certificate2 KokSertifika { get; }
    public int Port => ((IPEndPoint)_dinleyici.LocalEndpoint).Port;
    /// <summary>Programın vekil ayarına yazılacak adres (<c>Ag.Proxy.Adres</c>).</summary>
    public string Adres => $"http://127.0.0.1:{Port}";

    private TcmbVekili(string klasor, int port)
    {
        Klasor = klasor;
        (KokSertifika, _sunucu) = SertifikaUret();
        _dinleyici = new TcpListener(IPAddress.Loopback, port);
        _dinleyici.Start();
        _dongu = DinleAsync();
    }

    /// <summary>Vekili açar; port 0 ise boş bir port seçilir.</summary>
    public static TcmbVekili Baslat(string klasor, int port = 0) => new(klasor, port);

    /// <summary>Test kökünü PEM olarak yazar; istenirse sistemin kökleri de başa eklenir
    /// (SSL_CERT_FILE sistem demetinin yerini aldığı için).</summary>
    public void PemYaz(string yol, bool sistemKoklerile)
    {
        var sb = new StringBuilder();
        var sistem = "/etc/ssl/certs/ca-certificates.crt";
        if (sistemKoklerile && File.Exists(sistem))
            sb.Append(File.ReadAllText(sistem)).AppendLine();
        sb.AppendLine(KokSertifika.ExportCertificatePem());
        File.WriteAllText(yol, sb.ToString());
    }

    /// <summary>Sertifika bu vekilin test kökünden mi ve www.tcmb.gov.tr için mi. Yalnız testlerin
    /// HttpClient doğrulama geri çağrısı içindir.</summary>
    public bool Dogrula(X509Certificate? sertifika, SslPolicyErrors hatalar)
    {
        if (sertifika is null || (hatalar & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
            return false;
        using var zincir = new X509Chain();
        zincir.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        zincir.ChainPolicy.CustomTrustStore.Add(KokSertifika);
        zincir.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return zincir.Build(new X509Certificate2(sertifika));
    }

    private static (X509Certificate2 kok, X509Certificate2 sunucu) SertifikaUret()
    {
        var simdi = DateTimeOffset.UtcNow;
        using var kokAnahtar = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var kokIstek = new CertificateRequest("CN=TcmbKur Test CA", kokAnahtar, HashAlgorithmName.SHA256);
        kokIstek.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        kokIstek.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        kokIstek.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(kokIstek.PublicKey, false));
        using var kok = kokIstek.CreateSelfSigned(simdi.AddDays(-1), simdi.AddYears(5));

        using var anahtar = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var istek = new CertificateRequest($"CN={Host}", anahtar, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(Host);
        istek.CertificateExtensions.Add(san.Build());
        istek.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        istek.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        istek.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        istek.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(kok, true, false));
        var seri = RandomNumberGenerator.GetBytes(12);
        seri[0] &= 0x7F;
        using var imzali = istek.Create(kok, simdi.AddDays(-1), simdi.AddYears(1), seri);
        using var anahtarli = imzali.CopyWithPrivateKey(anahtar);
        // PFX'ten yeniden yüklemek, SslStream'in her platformda kullanabileceği bir anahtar verir.
        var sunucu = X509CertificateLoader.LoadPkcs12(anahtarli.Export(X509ContentType.Pfx), null);
        return (X509CertificateLoader.LoadCertificate(kok.RawData), sunucu);
    }

    private async Task DinleAsync()
    {
        while (!_dur.IsCancellationRequested)
        {
            TcpClient istemci;
            try
            {
                istemci = await _dinleyici.AcceptTcpClientAsync(_dur.Token);
            }
            catch
            {
                break;
            }
            _ = Task.Run(() => BaglantiAsync(istemci));
        }
    }

    private async Task BaglantiAsync(TcpClient istemci)
    {
        using var _ = istemci;
        var ct = _dur.Token;
        try
        {
            var ag = istemci.GetStream();
            var basliklar = await BaslikOkuAsync(ag, ct);
            if (basliklar is null) return;
            var parca = basliklar[0].Split(' ');
            if (parca.Length < 3)
            {
                await YanitYazAsync(ag, 400, "Bad Request", null, false, ct);
                return;
            }
            if (parca[0].Equals("CONNECT", StringComparison.OrdinalIgnoreCase))
            {
                var (host, port) = HostPort(parca[1]);
                if (host.Equals(Host, StringComparison.OrdinalIgnoreCase))
                    await TcmbTlsAsync(ag, ct);
                else
                    await TunelAsync(ag, host, port, ct);
                return;
            }
            // Düz HTTP ile mutlak adres (http://www.tcmb.gov.tr/...) de aynı dosyaları verir.
            if (Uri.TryCreate(parca[1], UriKind.Absolute, out var uri)
                && uri.Host.Equals(Host, StringComparison.OrdinalIgnoreCase))
            {
                await SunAsync(ag, parca[0], uri.AbsolutePath, ct);
                return;
            }
            await YanitYazAsync(ag, 502, "Bad Gateway", null, false, ct);
        }
        catch
        {
            // Kopan bağlantı yalnız o bağlantıyı bitirir.
        }
    }

    private async Task TcmbTlsAsync(NetworkStream ag, CancellationToken ct)
    {
        await AsciiYazAsync(ag, "HTTP/1.1 200 Connection established\r\n\r\n", ct);
        await using var tls = new SslStream(ag, leaveInnerStreamOpen: false);
        await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
        {
            ServerCertificate = _sunucu,
            ClientCertificateRequired = false,
        }, ct);
        // Bağlantı açık kaldıkça istekler sırayla yanıtlanır.
        while (await BaslikOkuAsync(tls, ct) is { } basliklar)
        {
            var parca = basliklar[0].Split(' ');
            if (parca.Length < 3)
            {
                await YanitYazAsync(tls, 400, "Bad Request", null, false, ct);
                return;
            }
            var yol = parca[1];
            var soru = yol.IndexOf('?');
            if (soru >= 0) yol = yol[..soru];
            await SunAsync(tls, parca[0], yol, ct);
            // Only a header line exactly equal to Connection: close, in any letter case, ends the
            // loop; HTTP also allows the close option inside a list or with other spacing, and
            // such a request leaves the connection open here.
            if (basliklar.Any(b => b.Equals("Connection: close", StringComparison.OrdinalIgnoreCase)))
                return;
        }
    }

    private async Task SunAsync(Stream s, string yontem, string yol, CancellationToken ct)
    {
        if (!yontem.Equals("GET", StringComparison.OrdinalIgnoreCase)
            && !yontem.Equals("HEAD", StringComparison.OrdinalIgnoreCase))
        {
            await YanitYazAsync(s, 405, "Method Not Allowed", null, true, ct);
            return;
        }
        var dosya = DosyaBul(yol);
        var govde = dosya is null ? null : await File.ReadAllBytesAsync(dosya, ct);
        if (govde is null)
            await YanitYazAsync(s, 404, "Not Found", Encoding.UTF8.GetBytes("Not Found"), true, ct);
        else
            await YanitYazAsync(s, 200, "OK", govde, true, ct,
                yontem.Equals("HEAD", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary><c>/kurlar/YYYYMM/DDMMYYYY.xml</c> → <c>{klasör}/DDMMYYYY.xml</c>; <c>/kurlar/today.xml</c> → en yeni dosya.</summary>
    private string? DosyaBul(string yol)
    {
        if (yol.Equals("/kurlar/today.xml", StringComparison.OrdinalIgnoreCase))
        {
            return Directory.Exists(Klasor)
                ? Directory.GetFiles(Klasor, "*.xml")
                    .Select(f => (f, t: DosyaTarihi(Path.GetFileName(f))))
                    .Where(x => x.t is not null)
                    .OrderByDescending(x => x.t)
                    .Select(x => x.f)
                    .FirstOrDefault()
                : null;
        }
        var m = GunYolu().Match(yol);
        // Klasör adı (YYYYMM) dosya adındaki ay ve yılla aynı olmalı.
        if (!m.Success || m.Groups[1].Value != m.Groups[4].Value + m.Groups[3].Value) return null;
        var d = Path.Combine(Klasor, $"{m.Groups[2].Value}{m.Groups[3].Value}{m.Groups[4].Value}.xml");
        return File.Exists(d) ? d : null;
    }

    private static DateOnly? DosyaTarihi(string ad) =>
        DateOnly.TryParseExact(Path.GetFileNameWithoutExtension(ad), "ddMMyyyy", out var t) ? t : null;

    [GeneratedRegex(@"^/kurlar/(\d{6})/(\d{2})(\d{2})(\d{4})\.xml$", RegexOptions.IgnoreCase)]
    private static partial Regex GunYolu();

    private static async Task TunelAsync(NetworkStream ag, string host, int port, CancellationToken ct)
    {
        using var hedef = new TcpClient();
        try
        {
            await hedef.ConnectAsync(host, port, ct);
        }
        catch
        {
            await YanitYazAsync(ag, 502, "Bad Gateway", null, false, ct);
            return;
        }
        await AsciiYazAsync(ag, "HTTP/1.1 200 Connection established\r\n\r\n", ct);
        var karsi = hedef.GetStream();
        await Task.WhenAny(ag.CopyToAsync(karsi, ct), karsi.CopyToAsync(ag, ct));
    }

    private static (string host, int port) HostPort(string hedef)
    {
        var i = hedef.LastIndexOf(':');
        return i > 0 && int.TryParse(hedef[(i + 1)..], out var p) ? (hedef[..i], p) : (hedef, 443);
    }

    /// <summary>Boş satıra kadar başlıkları bayt bayt okur (ardından gelen TLS baytlarını yutmamak için).
    /// Akış başta kapanırsa null.</summary>
    private static async Task<List<string>?> BaslikOkuAsync(Stream s, CancellationToken ct)
    {
        var satirlar = new List<string>();
        var satir = new List<byte>();
        var b = new byte[1];
        while (true)
        {
            if (await s.ReadAsync(b, ct) == 0)
                return null;
            if (b[0] == '\n')
            {
                var metin = Encoding.ASCII.GetString(satir.ToArray()).TrimEnd('\r');
                satir.Clear();
                if (metin.Length == 0)
                {
                    if (satirlar.Count == 0) continue;
                    return satirlar;
                }
                satirlar.Add(metin);
                if (satirlar.Count > 100) return null;
            }
            else
            {
                satir.Add(b[0]);
                if (satir.Count > 8192) return null;
            }
        }
    }

    private static async Task YanitYazAsync(Stream s, int kod, string neden, byte[]? govde, bool acikKal,
        CancellationToken ct, bool yalnizBaslik = false)
    {
        var tur = kod == 200 ? "application/xml; charset=utf-8" : "text/plain; charset=utf-8";
        await AsciiYazAsync(s,
            $"HTTP/1.1 {kod} {neden}\r\nContent-Type: {tur}\r\nContent-Length: {govde?.Length ?? 0}\r\n" +
            $"Connection: {(acikKal ? "keep-alive" : "close")}\r\n\r\n", ct);
        if (govde is not null && !yalnizBaslik)
            await s.WriteAsync(govde, ct);
        await s.FlushAsync(ct);
    }

    private static Task AsciiYazAsync(Stream s, string metin, CancellationToken ct) =>
        s.WriteAsync(Encoding.ASCII.GetBytes(metin), ct).AsTask();

    public async ValueTask DisposeAsync()
    {
        _dur.Cancel();
        _dinleyici.Stop();
        try { await _dongu; } catch { }
        _sunucu.Dispose();
        _dur.Dispose();
    }
}
