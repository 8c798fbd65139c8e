using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using Calsalor.Blazor.Servis;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace TcmbKur.App.Setup;

/// <summary>
/// Servisin dinledigi adresleri (IP:port) Hizmetler'deki servis açıklamasına yazar;
/// yöneticiler servisin hangi adreste çalıştığını buradan görür. Mevcut açıklama
/// kayıt defterinden okunur, değiştiyse sc.exe ile yazılır.
/// </summary>
public static partial class ServisAciklamasi
{
    /// <summary>Mevcut açıklamanın sonuna eklenen ayırıcı.</summary>
    public const string Ayirac = " | ";

    public sealed record Dinleme(string Sema, string Host, int Port)
    {
        /// <summary>Tüm arabirimleri dinleyen joker adres mi?</summary>
        public bool Joker => Host is "0.0.0.0" or "[::]" or "::" or "*" or "+";

        /// <summary>Yalnız bu makinede dinleniyor mu?</summary>
        public bool YalnizBuMakine => Host is "127.0.0.1" or "localhost" or "[::1]" or "::1";
    }

    public static Dinleme? Coz(string adres)
    {
        if (string.IsNullOrWhiteSpace(adres)) return null;
        var m = AdresDeseni().Match(adres.Trim());
        if (!m.Success) return null;
        var sema = m.Groups["s"].Value.ToLowerInvariant();
        var port = m.Groups["p"].Success ? int.Parse(m.Groups["p"].Value) : (sema == "https" ? 443 : 80);
        return new Dinleme(sema, m.Groups["h"].Value.ToLowerInvariant(), port);
    }

    /// <summary>
    /// Temel açıklamanın sonuna dinlenen adresleri ekler; çözülebilen adres yoksa temel
    /// aynen döner. Joker (0.0.0.0/[::]/+) adresler makinenin gerçek IP'lerine yayılır.
    /// </summary>
    public static string Olustur(string temel, IEnumerable<string> adresler, IReadOnlyList<string> makineIpleri)
    {
        var dinleyenler = new List<string>();
        foreach (var d in adresler.Select(Coz).OfType<Dinleme>().Distinct())
        {
            // Joker (0.0.0.0/[::]) → somut makine IP'leri; bulunamazsa joker kalsın (bozulmasın).
            var ipler = d.Joker
                ? (makineIpleri.Count > 0 ? makineIpleri : new[] { "0.0.0.0" })
                : new[] { d.Host.Trim('[', ']') };
            var kapsam = d.YalnizBuMakine ? " (yalnız bu makine)" : "";
            var url = string.Join(", ", ipler.Select(ip => $"{d.Sema}://{(ip.Contains(':') ? "[" + ip + "]" : ip)}:{d.Port}"));
            dinleyenler.Add($"IP: {string.Join(", ", ipler)}{kapsam} · Port: {d.Port} · Adres: {url}");
        }
        return dinleyenler.Count == 0 ? temel : temel + Ayirac + string.Join(Ayirac, dinleyenler);
    }

    /// <summary>
    /// Bu makinenin yönlendirilebilir (APIPA/loopback olmayan) IPv4 adresleri.
    /// Ağ bilgisinin okunamaması açıklamayı etkilememeli — hata yutulur, boş liste döner.
    /// </summary>
    public static IReadOnlyList<string> MakineIpleri()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(u => u.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork
                            && !IPAddress.IsLoopback(a)
                            && !a.ToString().StartsWith("169.254.", StringComparison.Ordinal))
                .Select(a => a.ToString())
                .Distinct()
                .ToList();
        }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Servisin ImagePath değerinden exe yolunu çıkarır: tırnaklıysa tırnak içi, değilse
    /// ilk ".exe"ye kadar olan kısım. Çözülemezse null.
    /// </summary>
    public static string? ExeYolu(string? imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath))
            return null;
        var yol = Environment.ExpandEnvironmentVariables(imagePath.Trim());
        if (yol.StartsWith('"'))
        {
            var kapanis = yol.IndexOf('"', 1);
            return kapanis >= 0 ? yol.Substring(1, kapanis - 1) : null;
        }
        var exe = yol.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return exe >= 0 ? yol.Substring(0, exe + 4) : null;
    }

    /// <summary>
    /// ImagePath'i bu sürecin exe'sini gösteren servisin adını kayıt defterinden bulur;
    /// bulunamazsa null.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static string? KendiServisAdi()
    {
        var mevcutExe = Environment.ProcessPath;
        if (mevcutExe is null)
            return null;
        using var kok = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
        if (kok is null)
            return null;
        foreach (var ad in kok.GetSubKeyNames())
        {
            try
            {
                using var anahtar = kok.OpenSubKey(ad);
                if (anahtar?.GetValue("ImagePath") is string yol &&
                    string.Equals(ExeYolu(yol), mevcutExe, StringComparison.OrdinalIgnoreCase))
                    return ad;
            }
            catch
            {
                // erişilmeyen alttaki anahtar o kaydı atlatır, tarama sürer
            }
        }
        return null;
    }

    /// <summary>
    /// Kurulumun kullanacağı servis adı: istenen ad, yoksa bu sürecin kendi servisi, yoksa
    /// varsayılan ad. Varsayılan adlı servis başka bir klasörden çalışıyorsa hata döner.
    /// </summary>
    public static (string? Ad, string? Hata) KurulumServisAdi(string? istenen, string? kendi, Func<string, string?> binPathOku, string? buExe)
    {
        if (!string.IsNullOrWhiteSpace(istenen))
            return (istenen.Trim(), null);
        if (!string.IsNullOrWhiteSpace(kendi))
            return (kendi, null);

        const string varsayilan = "ERP TcmbKur";
        var yol = ExeYolu(binPathOku(varsayilan));
        return yol is null || (buExe is not null && string.Equals(Path.GetFullPath(yol), Path.GetFullPath(buExe), StringComparison.OrdinalIgnoreCase))
            ? (varsayilan, null)
            : (null, $"Bu makinede '{varsayilan}' adlı servis başka bir klasörden çalışıyor ({yol}). " +
                     "O kuruluma dokunulmadı; bu kurulum için farklı bir servis adı yazın.");
    }

    [SupportedOSPlatform("windows")]
    private static string? MevcutAciklama(string servis)
    {
        using var anahtar = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + servis);
        return anahtar?.GetValue("Description") as string;
    }

    /// <summary>
    /// Windows servisi olarak çalışırken, uygulama başladıktan sonra servis açıklamasını
    /// arka planda günceller.
    /// </summary>
    public static void Etkinlestir(WebApplication app, string temel)
    {
        if (!OperatingSystem.IsWindows() || !WindowsServiceHelpers.IsWindowsService())
            return;

        app.Lifetime.ApplicationStarted.Register(() =>
            _ = Task.Run(() =>
            {
                if (OperatingSystem.IsWindows()) Tazele(app, temel);
            }));
    }

    /// <summary>
    /// Sunucunun dinlediği adreslerden açıklamayı oluşturur ve değiştiyse sc.exe ile yazar.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static void Tazele(WebApplication app, string temel)
    {
        var logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger(typeof(ServisAciklamasi));
        try
        {
            // Bu süreci çalıştıran servisi güncelle — kurulum farklı bir adla yapılmış olabilir.
            var servis = KendiServisAdi();
            if (servis is null)
            {
                logger.LogInformation("Servis açıklaması: bu süreci çalıştıran servis bulunamadı, atlandı");
                return;
            }

            var adresler = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()?.Addresses
                           ?? new List<string>();
            var aciklama = Olustur(temel, adresler, MakineIpleri());
            var mevcut = MevcutAciklama(servis);
            // Açıklama değişmediyse sc.exe çalıştırılmaz.
            if (string.Equals(mevcut, aciklama, StringComparison.Ordinal))
                return;

            var sonuc = new DefaultProcessRunner().Run("sc.exe", WindowsServiceController.BuildDescriptionArgs(servis, aciklama));
            if (sonuc.Success)
                logger.LogInformation("Servis açıklaması güncellendi: {Servis} → {Aciklama}", servis, aciklama);
            else
                logger.LogWarning("Servis açıklaması yazılamadı ({Servis}, çıkış {Kod}): {Cikti}",
                    servis, sonuc.ExitCode, sonuc.StdOut);
        }
        catch (Exception ex)
        {
            // Açıklama güncellenemese de servis çalışmaya devam etmeli.
            logger.LogWarning(ex, "Servis açıklaması güncellenemedi");
        }
    }

    [GeneratedRegex(@"^(?<s>https?)://(?<h>\[[^\]]+\]|[^:/]+)(:(?<p>\d{1,5}))?", RegexOptions.IgnoreCase)]
    private static partial Regex AdresDeseni();
}
