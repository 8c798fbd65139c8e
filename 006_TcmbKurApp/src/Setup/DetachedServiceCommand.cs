using System.Diagnostics;
using System.IO;
using Microsoft.Extensions.Hosting.WindowsServices;


namespace TcmbKur.App.Setup;

/// <summary>
/// Servis yönetici olarak kurulduysa (hizmet olarak çalışıyorsa) admin uygulamanın
/// kendisi kendi hizmetini durduramaz/kaldıramaz — süreci hizmet olmayan bir
/// <c>cmd /c</c> altına devredip oradan çalıştırıyoruz; kısa bir beklemeden sonra
/// hizmet durdurulur, gerekirse yeniden başlatılır ya da kaldırılır.
/// </summary>
public static class DetachedServiceCommand
{
    /// <summary>
    /// True only on Windows when this process is running under the Service Control Manager; callers
    /// use it to decide whether stopping the service would stop themselves.
    /// </summary>
    public static bool IsSelfHosted()
        => OperatingSystem.IsWindows() && WindowsServiceHelpers.IsWindowsService();

    public static string BuildCommand(Islem islem, string serviceName, int gecikmeSn = 2)
    {
        // The delay is clamped to 1..30 seconds, so 0 or 100 become 1 or 30.
        var s  = Math.Clamp(gecikmeSn, 1, 30);
        // Double quotes are stripped from the name before wrapping it in quotes, so the name
        // cannot close the quoting early inside the cmd line.
        var ad = "\"" + serviceName.Replace("\"", "") + "\"";
        var bekle = Bekle(s);
        // Every branch waits first and then stops the service; Restart and Uninstall add a further
        // 4-second wait so the stop can finish before start or delete runs.
        return islem switch
        {
            Islem.Stop      => $"{bekle} & sc stop {ad}",
            Islem.Restart   => $"{bekle} & sc stop {ad} & {Bekle(4)} & sc start {ad}",
            _               => $"{bekle} & sc stop {ad} & {Bekle(4)} & sc delete {ad}",
        };
    }

    /// <summary>
    /// ping sends n echoes about one second apart, so n = seconds + 1 gives roughly the requested
    /// wait; for 2 seconds this yields "ping -n 3".
    /// </summary>
    public static string Bekle(int sn) => $"ping -n {Math.Clamp(sn, 1, 30) + 1} 127.0.0.1 >nul";

    public static void Run(Islem islem, string serviceName, int gecikmeSn = 2)
    {
        // The command runs under a separate cmd.exe child so the stop and delete can go on after
        // this process has been stopped by them.
        var psi = new ProcessStartInfo("cmd.exe", "/c " + BuildCommand(islem, serviceName, gecikmeSn))
        {
            UseShellExecute       = false,
            CreateNoWindow        = true,
            RedirectStandardOutput = false,
            RedirectStandardError  = false,
            WorkingDirectory      = Path.GetTempPath(),
        };
        // Only the start is awaited, never the exit; the handle is disposed at once and the child
        // keeps running.
        using var _ = Process.Start(psi) ?? throw new InvalidOperationException("cmd.exe başlatılamadı.");
    }

    /// <summary>Bekleme sayfasının adresi; işlem adı ve dönüş yolu sorgu dizesinde taşınır.</summary>
    public static string BeklemeSayfasi(Islem islem, string donusYolu = "/service")
        => "/servis-bekle.html?islem=" + islem.ToString().ToLowerInvariant()
         + "&donus=" + Uri.EscapeDataString(donusYolu);

    public enum Islem { Stop = 0, Restart = 1, Uninstall = 2 }
}
