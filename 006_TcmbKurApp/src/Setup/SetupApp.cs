using System.Diagnostics;
using System.Net;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;

namespace TcmbKur.App.Setup;

/// <summary>
/// Setup uygulaması. <c>setup</c> argümanı ile açılır: yönetici hakkı kontrolü
/// yapar (gerekirse kendini yükseltilmiş olarak yeniden başlatır), Kestrel'i boş
/// bir portta dinletip tarayıcıda <c>setup/index.html</c> sayfasını açar.
/// Hizmet yönetim işlemlerini (kur/kaldır/başlat/durdur) arka uç API'ları
/// üzerinden uygular. Servis normal modda iken bu çalışma yolu hiç devreye girmez.
/// </summary>
public static class SetupApp
{
    public static async Task<int> RunAsync(string[] args)
    {
        if (!OperatingSystem.IsWindows())
        {
            Console.Error.WriteLine("Setup yalnızca Windows'ta çalışır.");
            return 1;
        }

        return await RunWindowsAsync(args);
    }

    [SupportedOSPlatform("windows")]
    private static async Task<int> RunWindowsAsync(string[] args)
    {
        // "--elevated" marks the relaunched copy. If that copy still lacks admin rights, it fails
        // instead of relaunching itself again and again.
        var elevated = args.Any(a => string.Equals(a, "--elevated", StringComparison.OrdinalIgnoreCase));

        if (!IsAdministrator())
        {
            if (elevated)
            {
                Console.Error.WriteLine(
                    "Yönetici hakkı alınamadı. Setup'ı yönetici olarak çalıştırın.");
                return 1;
            }

            // The non-admin process only starts the elevated copy and exits with the result; the
            // host runs in the copy.
            return RelaunchElevated();
        }

        await RunSetupHostAsync();
        return 0;
    }

    [SupportedOSPlatform("windows")]
    private static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// runas ile kendini yeniden başlatır ve çıkar; UAC reddedilirse (hata 1223)
    /// temiz bir şekilde çıkar.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static int RelaunchElevated()
    {
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe))
        {
            Console.Error.WriteLine("Çalıştırılabilir yol tespit edilemedi.");
            return 1;
        }

        var info = new ProcessStartInfo(exe)
        {
            UseShellExecute = true,
            Verb = "runas",
        };
        // "setup" makes RunMode choose setup mode again in the new copy, and "--elevated" stops a
        // second relaunch.
        info.ArgumentList.Add("setup");
        info.ArgumentList.Add("--elevated");

        try
        {
            // Returns as soon as the elevated copy is started; it does not wait for that copy to
            // exit.
            Process.Start(info);
            return 0;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            Console.Error.WriteLine("Yükseltme iptal edildi (UAC reddedildi).");
            return 1;
        }
    }

    [SupportedOSPlatform("windows")]
    private static async Task RunSetupHostAsync()
    {
        var port = GetFreePort();
        var url = $"http://127.0.0.1:{port}/";

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        // The wizard's steps (KurulumGunlugu, Serilog's static logger) are filed as in the normal program.
        Log.Logger = KurulumGunlugu.Dosyala(new LoggerConfiguration()).CreateLogger();

        // Hizmet denetleyicisi yalnızca okuma/yönetim için gerekli; hiçbir worker
        // görevi (servis, e-posta, kur çekme) kaydedilmez — setup'ta çalışma zamanı
        // kodu (CalsalorServices, DbKurWriter vb.) tetiklenmez, yalnızca bu host/endpoint'ler.
        builder.Services.AddSingleton<WindowsServiceController>();
        builder.Services.AddSingleton<GuvenlikDuvari>();
        builder.Services.AddSingleton<ActivityTracker>();
        builder.Services.AddHostedService<IdleShutdownService>();

        var app = builder.Build();

        var tracker = app.Services.GetRequiredService<ActivityTracker>();
        // This must be registered before static files and endpoints so every request, page loads
        // included, resets the idle timer. Otherwise a user browsing only static pages could be
        // shut down.
        app.Use(async (ctx, next) =>
        {
            tracker.Touch();
            await next();
        });

        app.UseStaticFiles();
        SetupEndpoints.Map(app);
        KurulumEndpoints.Map(app);
        app.MapGet("/", () => Results.Redirect("/setup/index.html"));

        Console.WriteLine($"TcmbKur Setup → {url}");
        OpenBrowser(url);

        // Blocks until the host stops: through /api/shutdown, the idle timeout or Ctrl+C.
        await app.RunAsync();
    }

    /// <summary>
    /// Port 0 lets the OS pick a free loopback port. The listener is released at once so Kestrel
    /// can bind the same number.
    /// </summary>
    private static int GetFreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static void OpenBrowser(string url)
    {
        var tarayici = TarayiciSecici.Ac(url);
        Console.WriteLine(tarayici is null
            ? "Tarayıcı açılamadı — yukarıdaki adresi tarayıcınıza elle yapıştırın."
            : $"Tarayıcı açılıyor ({tarayici})…");
    }
}
