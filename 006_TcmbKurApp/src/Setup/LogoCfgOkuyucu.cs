using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using TcmbKur.Core.Logo;

namespace TcmbKur.App.Setup;

/// <summary>
/// Logo'nun veritabanı bağlantı bilgisini Logo Objects'in kendi UnityApplication COM
/// nesnesinden (GetDBConnInfo) alır. COM nesnesi 32-bit olduğundan sorgu 32-bit
/// PowerShell'de çalıştırılır ve sonuç JSON olarak okunur.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class LogoCfgOkuyucu
{
    // Logo Objects'in bağlanması uzun sürebilir; bu süreyi aşan sorgu sonlandırılır.
    private static readonly TimeSpan Sure = TimeSpan.FromSeconds(45);

    /// <summary>
    /// This is the last successful read, password included, and it is shared by all callers. Parola
    /// returns null until OkuAsync succeeds once.
    /// </summary>
    private static LogoCfgBilgisi? _son;

    /// <summary>
    /// With ErrorActionPreference Stop, any COM error aborts before ConvertTo-Json, so nothing
    /// reaches stdout. The finally still disconnects and releases the COM object.
    /// </summary>
    private const string Betik =
        "$ErrorActionPreference = 'Stop'\n" +
        "$app = New-Object -ComObject UnityObjects.UnityApplication\n" +
        "try {\n" +
        "  if (-not $app.Connected) { [void]$app.Connect() }\n" +
        "  $u = ''; $p = ''; $t = 0; $s = ''; $d = ''; $o = ''\n" +
        "  $app.GetDBConnInfo([ref]$u, [ref]$p, [ref]$t, [ref]$s, [ref]$d, [ref]$o, 0, '')\n" +
        "  [pscustomobject]@{ User = $u; Password = $p; DbType = $t; Server = $s; Database = $d; AppPath = $app.GetAppPath() } | ConvertTo-Json -Compress\n" +
        "} finally {\n" +
        "  try { $app.Disconnect() } catch {}\n" +
        "  [void][Runtime.InteropServices.Marshal]::ReleaseComObject($app)\n" +
        "}";

    public static async Task<(LogoCfgBilgisi? Bilgi, string? Hata)> OkuAsync(CancellationToken ct)
    {
        // LOBJECTS 32-bit; COM nesnesi yalnız 32-bit PowerShell'den oluşturulabiliyor.
        var win32 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            "SysWOW64", "WindowsPowerShell", "v1.0", "powershell.exe");
        // SysWOW64 exists only on 64-bit Windows, so 32-bit Windows ends here.
        if (!File.Exists(win32))
            return (null, "32-bit PowerShell bulunamadı (SysWOW64).");

        var psi = new ProcessStartInfo(win32)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8
        };
        // EncodedCommand expects Base64 of UTF-16LE text, hence Encoding.Unicode, and it avoids
        // quoting the script. The prepended line makes PowerShell emit UTF-8 to match
        // StandardOutputEncoding, so non-ASCII names and passwords survive.
        foreach (var a in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass",
            "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes("[Console]::OutputEncoding=[Text.Encoding]::UTF8\n" + Betik)) })
        {
            psi.ArgumentList.Add(a);
        }

        using var p = Process.Start(psi);
        if (p == null)
            return (null, "32-bit PowerShell başlatılamadı.");

        // Çağıranın iptali ile süre sınırı tek bir bağlı CTS'de birleşir.
        using var iptal = CancellationTokenSource.CreateLinkedTokenSource(ct);
        iptal.CancelAfter(Sure);
        // Both pipes are drained before waiting, so a full stdout or stderr buffer cannot block
        // the child and stall WaitForExitAsync.
        var cikti = p.StandardOutput.ReadToEndAsync(iptal.Token);
        var hata = p.StandardError.ReadToEndAsync(iptal.Token);
        try
        {
            await p.WaitForExitAsync(iptal.Token);
        }
        catch (OperationCanceledException)
        {
            // LOBJECTS arka planda bir iletişim kutusunda bekliyor olabilir; süreç ağacı sonlandırılır.
            try { p.Kill(entireProcessTree: true); } catch { }
            return (null, "Logo Objects zamanında yanıt vermedi (LOBJECTS arka planda bir iletişim kutusu açmış olabilir).");
        }

        var bilgi = LogoCfgBilgisi.Ayristir(await cikti);
        if (bilgi == null)
        {
            var h = (await hata).Trim();
            // Only the first stderr line is shown, to keep the message short.
            return (null, h.Contains("80040154", StringComparison.Ordinal) || h.Contains("UnityObjects", StringComparison.OrdinalIgnoreCase)
                ? "Logo Objects (LOBJECTS) COM kaydı yok. Logo klasöründe yönetici olarak \"LOBJECTS.EXE /regserver\" çalıştırın."
                : "Logo Objects bağlantı bilgisini vermedi" + (h.Length > 0 ? ": " + h.Split('\n')[0].Trim() : "."));
        }

        // Only a successful parse replaces _son; a failed read keeps the previous value.
        _son = bilgi;
        return (bilgi, null);
    }

    /// <summary>
    /// Parola yalnız bu süreçte tutuluyor; yalnız SQL kimliği kullanılıyorsa ve sunucu
    /// ile kullanıcı son okunan bilgiyle eşleşiyorsa döner.
    /// </summary>
    public static string? Parola(string sunucu, string kullanici)
    {
        var b = _son;
        if (b == null || !b.SqlKimligi) return null;
        // Server and user are compared trimmed and case-insensitively, with null treated as empty.
        if (!Esit(b.Sunucu, sunucu) || !Esit(b.Kullanici, kullanici)) return null;
        return b.Parola;
    }

    private static bool Esit(string a, string b) =>
        string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
}
