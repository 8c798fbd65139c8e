/*
 * Builds the app's service container. NormalizeConnectionString rewrites a SQL Server connection
 * string. AddTcmbKur resolves the setup state and registers it, together with a DbOptions built
 * from its connection string. It then wires settings, data protection, cookie auth, the TCMB HTTP
 * client, Logo readers and writers, the archive, mail, licensing and the import services. Several
 * interfaces are registered as forwarders to an already registered concrete singleton, so the
 * interface and the class resolve to one shared instance. Hosted services for automatic
 * registration and license reminders are added only when the setup state reports ready.
 */
using System.Net;
using Erp.Tcmb;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection.Extensions;
using TcmbKur.App.Auth;
using TcmbKur.App.Config;
using TcmbKur.App.Guncelleme;
using TcmbKur.App.Lisans;
using TcmbKur.App.Logging;
using TcmbKur.App.Security;
using TcmbKur.App.Services; // KurGeriAlmaService / LogoKurGorunumService
using TcmbKur.App.Setup;
using TcmbKur.Core.Data;
using TcmbKur.Core.Data.Config;
using TcmbKur.Core.Kur;
using TcmbKur.Core.Lisans;
using TcmbKur.Core.Logo;
using TcmbKur.Core.Mail;
using TcmbKur.Core.Net;
using TcmbKur.Core.Security;

namespace TcmbKur.App.DependencyInjection;

/// <summary>
/// DI registration for TcmbKur services.
/// </summary>
public static class TcmbKurRegistration
{
    /// <summary>
    /// Normalizes a SQL Server connection string for all connections.
    /// </summary>
    public static string NormalizeConnectionString(string cs)
    {
        // The input first passes through BaglantiSirri.Coz, so the builder parses that result; a
        // malformed result makes the SqlConnectionStringBuilder constructor throw.
        cs = BaglantiSirri.Coz(cs);

        var b = new SqlConnectionStringBuilder(cs);
        // NeverBlock stops the pool from entering its blocking period after a failed connection,
        // so each new attempt tries the server again instead of rethrowing a cached error.
        b.PoolBlockingPeriod = PoolBlockingPeriod.NeverBlock;
        return b.ConnectionString;
    }

    /// <param name="durum">
    /// Kurulum durumu; verilmezse yapılandırmadaki <c>TcmbKur</c> bağlantı dizesinden çözülür.
    /// </param>
    public static IServiceCollection AddTcmbKur(this IServiceCollection services, IConfiguration cfg, KurulumDurumu.Sonuc? durum = null)
    {
        // The configuration's "TcmbKur" connection string is resolved only when the caller passes
        // no setup state.
        durum ??= KurulumDurumu.Coz(cfg.GetConnectionString("TcmbKur"));
        // A null connection string becomes empty, so DbOptions and the factories below never
        // receive null.
        var connStr = durum.BaglantiDizesi ?? "";

        LisansSabitleri.TeklifUrlAyarla(cfg["Lisans:TeklifUrl"]);

        services.AddSingleton(durum);
        services.AddSingleton(new DbOptions { ConnectionString = connStr });
        services.AddSingleton<SqlHelper>();
        services.AddSingleton<SchemaInitializer>();

        // Runtime settings: DB-backed
        services.AddSingleton<ConfigStore>();
        // Forwarding to the concrete singleton keeps one ConfigStore instance; a plain
        // interface-to-type registration would create a second one.
        services.AddSingleton<IConfigStore>(sp => sp.GetRequiredService<ConfigStore>());
        services.AddSingleton<RuntimeSettings>();
        services.AddSingleton<ConfigSeeder>();

        // DPAPI-backed secret protection — key files must be persistent
        // so decryption survives process restarts.
        services.AddSingleton<ISecretProtector, DataProtectionSecretProtector>();
        var dpApiBuilder = services.AddDataProtection()
            .SetApplicationName("TcmbKur");

        // On Windows only, keys are kept in a folder prepared by AnahtarHalkasiYolu and protected
        // with machine-scope DPAPI. Other platforms use the data protection default storage.
        if (OperatingSystem.IsWindows())
        {
            var halkaKlasoru = AnahtarHalkasiYolu.Hazirla("TCMBKUR");
            // The old folder's contents are copied into the new folder before the builder is
            // pointed at it.
            AnahtarHalkasiYolu.EskiyiKopyala(AnahtarHalkasiYolu.EskiKlasor(), halkaKlasoru);
            dpApiBuilder.PersistKeysToFileSystem(new DirectoryInfo(halkaKlasoru))
                        .ProtectKeysWithDpapi(protectToLocalMachine: true);
        }

        // Auth (Blazor Server, cookie)
        services.AddSingleton<IAuthorizationHandler, BlazorHubAllowHandler>();
        services.AddScoped<AppUserRepository>();
        services.AddScoped<CookieAuthEvents>();
        services.AddScoped<UserSeeder>();
        services.AddTransient<MustChangePasswordMiddleware>();

        // Logging
        services.AddSingleton<AppLogRepository>();

        // TCMB client (http + service)
        // Sistem varsayılanı açılışta yakalanır.
        IWebProxy sistemVekili = System.Net.Http.HttpClient.DefaultProxy;
        // The settings-based proxy is read through a delegate when AyarliVekil invokes it, not at
        // registration. The system default proxy, captured above, is passed alongside it.
        services.AddSingleton(sp => new AyarliVekil(
            () => VekilSunucu.Oku(sp.GetRequiredService<RuntimeSettings>()),
            sistemVekili));
        services.AddSingleton<ITcmbClient>(sp =>
        {
            // Pooled connections are recycled every 10 minutes, so long-lived connections are
            // re-established periodically; each request times out after 30 seconds.
            var sh = new System.Net.Http.SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(10),
                UseProxy = true,
                Proxy = sp.GetRequiredService<AyarliVekil>(),
            };
            var http = new System.Net.Http.HttpClient(sh) { Timeout = TimeSpan.FromSeconds(30) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("TcmbKur/1.0 (+ERP Standardi)");
            return new TcmbHttpClient(http);
        });

        // Kur ayarları
        services.AddSingleton<IKurAyarSaglayici, KurAyarOkuyucu>();

        // The learned table-ID map holds entries only while learning is on; otherwise the reader
        // and the writer get an empty one. This is checked each time one is created.
        static IReadOnlyDictionary<string, int> OgrenilenHarita(IServiceProvider sp)
            => sp.GetRequiredService<LogoTabloIdOgrenmeService>().Harita();

        // Logo writer factory
        services.AddSingleton(sp =>
        {
            // The writer uses the connection string passed to the factory call, not the
            // registration's connStr. The learned map is fetched again for every writer created.
            return new LogoWriterFactory(connStr =>
            {
                var ilogger = sp.GetService<Microsoft.Extensions.Logging.ILogger<LogoExchangeWriter>>();
                return new LogoExchangeWriter(connStr, ilogger, OgrenilenHarita(sp));
            });
        });

        services.AddSingleton(_ => LogoTabloIdDeposu.Varsayilan());

        services.AddSingleton(sp =>
        {
            // Like the writer factory, each reader gets the map returned by OgrenilenHarita at the
            // moment it is created.
            return new LogoOkuyucuFactory(connStr => new LogoKurOkuyucu(connStr, OgrenilenHarita(sp)));
        });

        services.AddSingleton<LogoTabloIdOgrenmeService>();

        // Depo
        services.AddSingleton<KurArsivRepository>();
        // The archive repository also serves as IMailDefteri further down, so all three
        // registrations share one instance.
        services.AddSingleton<IKurArsiv>(sp => sp.GetRequiredService<KurArsivRepository>());

        // Mail
        services.AddSingleton<MailKitEmailSender>();
        services.AddSingleton<IEmailSender>(sp => sp.GetRequiredService<MailKitEmailSender>());
        services.AddSingleton<KurMailService>();
        services.AddSingleton<IKurMailci>(sp => sp.GetRequiredService<KurMailService>());

        // Lisans (ErpLic)
        services.TryAddSingleton(TimeProvider.System);
        services.AddSingleton<ErpLicKapisi>();
        services.AddSingleton<ILicenseGate>(sp => sp.GetRequiredService<ErpLicKapisi>());

        CevrimdisiLisansYuzeyi.CevrimdisiLisansYuzeyiEkle(services, cfg);
        // The automatic registration starter runs only when the setup state is ready.
        if (durum.Hazir) services.AddHostedService<OtomatikKayitBaslatici>();
        services.AddSingleton<IMailDefteri>(sp => sp.GetRequiredService<KurArsivRepository>());
        services.AddSingleton<LisansHatirlatmaci>();
        // The license reminder hosted service is likewise registered only when the setup state is
        // ready.
        if (durum.Hazir) services.AddHostedService<LisansHatirlatmaServisi>();

        services.AddSingleton<KurImportService>();
        services.AddSingleton<KurKontrolService>();
services.AddSingleton<KurGeriAlmaService>();
        services.AddSingleton<LogoKurGorunumService>();

        services.AddSingleton<LogoDefterTamamlamaService>();

        // The updater receives the same connection string and readiness flag; its third argument
        // is null.
        services.AddTcmbGuncelleyici(connStr, durum.Hazir, null);

        return services;
    }
}
