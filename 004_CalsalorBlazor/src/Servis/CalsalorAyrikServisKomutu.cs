using System.Diagnostics;
using System.Runtime.Versioning;

namespace Calsalor.Blazor.Servis;

/// <summary>
/// Windows hizmetini, hizmetin kendi sürecinden bağımsız bir <c>cmd /c</c> ile durdurur, yeniden
/// başlatır ya da kaldırır: hizmet kendini durdurduğunda komut yarıda kalmaz. Tarayıcı bu sırada
/// kütüphanenin bekleme sayfasına (servis-bekle.html) gönderilir.
/// </summary>
public static class CalsalorAyrikServisKomutu
{
    public enum Islem { Durdur = 0, YenidenBaslat = 1, Kaldir = 2 }

    /// <summary>Bekleme sayfasının kütüphanedeki yolu.</summary>
    public const string SayfaYolu = "/_content/Calsalor.Blazor/servis-bekle.html";

    /// <summary>Önce gecikme (1-30 sn, yanıt tarayıcıya ulaşsın), sonra sc stop [+ start | delete].</summary>
    public static string Komut(Islem islem, string servisAdi, int gecikmeSn)
    {
        var ad = "\"" + servisAdi.Replace("\"", "") + "\"";
        var bekle = Bekle(gecikmeSn);
        return islem switch
        {
            Islem.Durdur => $"{bekle} & sc stop {ad}",
            Islem.YenidenBaslat => $"{bekle} & sc stop {ad} & {Bekle(4)} & sc start {ad}",
            _ => $"{bekle} & sc stop {ad} & {Bekle(4)} & sc delete {ad}",
        };
    }

    // ping n yankıyı ~1 sn arayla gönderir: n = saniye + 1.
    private static string Bekle(int sn) => $"ping -n {Math.Clamp(sn, 1, 30) + 1} 127.0.0.1 >nul";

    [SupportedOSPlatform("windows")]
    public static void Calistir(Islem islem, string servisAdi, int gecikmeSn)
    {
        var psi = new ProcessStartInfo("cmd.exe", "/c " + Komut(islem, servisAdi, gecikmeSn))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetTempPath(),
        };
        // Yalnız başlatılır, beklenmez: çocuk süreç bu süreç durduktan sonra da sürer.
        using var _ = Process.Start(psi) ?? throw new InvalidOperationException("cmd.exe başlatılamadı.");
    }

    /// <summary>Bekleme sayfasının adresi; bilgiler sorgu dizesinde taşınır.</summary>
    public static string BeklemeSayfasi(Islem islem, string donusYolu, string urun, string servisAdi, string saglikYolu, string exe)
        => SayfaYolu + "?islem=" + islem.ToString().ToLowerInvariant()
           + "&donus=" + Uri.EscapeDataString(donusYolu)
           + "&urun=" + Uri.EscapeDataString(urun)
           + "&servis=" + Uri.EscapeDataString(servisAdi)
           + "&saglik=" + Uri.EscapeDataString(saglikYolu)
           + "&exe=" + Uri.EscapeDataString(exe);
}
