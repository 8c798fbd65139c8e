/*
 * Program entry point: it first checks the command-line arguments for maintenance commands, runs
 * the first one that matches and exits with its return code, or runs the setup wizard app in setup
 * mode. Otherwise it builds a web host, switching to a free port if needed and writing the
 * effective address to a file, then asks KurulumDurumu whether the database is ready. The
 * readiness flag decides whether the database log sink, cookie authentication, the interactive UI
 * and the background worker are registered. It also decides which pipeline runs. When the database
 * is not ready, only health, setup and static endpoints are served and other requests are
 * redirected to the setup page. When it is ready, startup creates the database and schema, seeds
 * settings and users, logs license state, applies the proxy, then maps health, culture, auth and
 * Razor component endpoints.
 */
using System;
using System.IO;
using Erp.Licensing.Client;
using Calsalor.Blazor;
using Calsalor.Blazor.Servis;
using Calsalor.Blazor.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Win32;
using TcmbKur.Core.Net;
using TcmbKur.App.Auth;
using TcmbKur.App.Components;
using TcmbKur.App.Config;
using TcmbKur.App.DependencyInjection;
using TcmbKur.App.Setup;
using TcmbKur.App.Worker;
using TcmbKur.Core.Data;
using TcmbKur.Core.Lisans;
using Serilog;

// The command checks run in this order before any host exists. The first match returns straight
// out of the program, so later commands, setup mode and the web host never start.
if (AdminReset.IsCommand(args))
{
    return AdminReset.Run(args);
}

if (LisansIstekKomutu.IsCommand(args))
{
    return LisansIstekKomutu.Run(args, new ErpLicensingOptions
    {
        ProductCode = "TCMBKUR",
        AppVersion = SurumBilgisi.Surum,
    });
}

if (AyarBaglantiKomutu.IsCommand(args))
{
    return AyarBaglantiKomutu.Run(args);
}

if (LogoDbKomutu.IsCommand(args))
{
    return await LogoDbKomutu.RunAsync(args);
}

// Kurulum sihirbazı modu.
if (RunMode.From(args) == AppMode.Setup)
{
    return await SetupApp.RunAsync(args);
}

var builder = WebApplication.CreateBuilder(args);
builder.Host.UseWindowsService(); // Windows hizmeti altında çalışınca; masaüstünde no-op
// Derleme çıktısından çalışınca _content/ ve _framework/ dosyaları statik varlık bildiriminden gelir (yayında no-op).
builder.WebHost.UseStaticWebAssets();

// Port güvenliği: yapılandırılan adres doluysa boştaki bir porta geçilir.
string? portNotu = null;
var yapilandirilanAdres = builder.Configuration["urls"] ?? Environment.GetEnvironmentVariable("ASPNETCORE_URLS");
// YedekUrl gets the configured address and the BosMu check. A non-null result is a replacement URL
// that overrides the configured one, and null keeps the configuration as is.
var bosUrl = CalsalorPortSecici.YedekUrl(yapilandirilanAdres, CalsalorPortSecici.BosMu);
if (bosUrl != null)
{
    builder.WebHost.UseUrls(bosUrl);
    portNotu = $"Yapılandırılan adres dolu ({yapilandirilanAdres}); boş porta geçildi: {bosUrl}";
}
// Etkin dinleme adresi „listen-url.txt‟ dosyasına yazılır.
var efektifAdres = bosUrl ?? yapilandirilanAdres ?? "http://127.0.0.1:5230";
try { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "listen-url.txt"), efektifAdres); } catch { /* yalnızca tanılama dosyası */ }

// DB yok/boşsa KURULUM MODU.
var kurulum = KurulumDurumu.Coz(builder.Configuration.GetConnectionString("TcmbKur"));

builder.Host.UseSerilog((ctx, cfg) =>
{
    // Main log: console plus a daily file, keeping 14 files, each capped at 1 GiB (1024³ bytes).
    cfg.ReadFrom.Configuration(ctx.Configuration)
       .WriteTo.Console()
       .WriteTo.File(Path.Combine(AppContext.BaseDirectory, "logs", "tcmbkur-.log"),
                     rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14,
                     fileSizeLimitBytes: 1L * 1024 * 1024 * 1024);
    // Kurulum ve Logo yazım günlükleri ayrı dosyalarda.
    KurulumGunlugu.Dosyala(cfg);
    // The sub-logger's filter applies only inside it, so events from the TcmbKur.Core.Logo source
    // still reach the main sinks too. It also copies them to their own 30-day file.
    cfg.WriteTo.Logger(alt => alt
        .Filter.ByIncludingOnly(Serilog.Filters.Matching.FromSource("TcmbKur.Core.Logo"))
        .WriteTo.File(Path.Combine(AppContext.BaseDirectory, "logs", "logo-yazim-.log"),
                      rollingInterval: RollingInterval.Day, retainedFileCountLimit: 30,
                      fileSizeLimitBytes: 1L * 1024 * 1024 * 1024,
                      outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}"));
    // Olay günlüğü (AppLog) — yalnız DB hazırsa (kurulum modunda tablo yok).
    if (kurulum.Hazir)
    {
        // The ! asserts that a ready state carries a connection string. This sink takes only
        // Information and above.
        cfg.WriteTo.Sink(new TcmbKur.App.Logging.DbLogSink(new TcmbKur.Core.Data.DbOptions { ConnectionString = kurulum.BaglantiDizesi! }),
                         restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Information);
    }
});

builder.Services.AddTcmbKur(builder.Configuration, kurulum);

builder.Services.AddLocalization();
builder.Services.AddHttpContextAccessor();

// One secure-cookie policy is computed from the effective address and the optional
// Guvenlik:HttpsCerez setting (null when absent). The authentication and antiforgery cookies share
// it.
var cerezIlkesi = CerezGuvenligi.Ilke(efektifAdres, builder.Configuration.GetValue<bool?>("Guvenlik:HttpsCerez"));

// In setup mode none of this is registered, which is why that branch never calls
// UseAuthentication.
if (kurulum.Hazir)
{
builder.Services.AddAuthentication("Cookies").AddCookie(o =>
{
    o.LoginPath = "/login";
    o.AccessDeniedPath = "/access-denied";
    o.SlidingExpiration = true;
    // With sliding expiration, the 8-hour lifetime is renewed by activity instead of ending 8
    // hours after login.
    o.ExpireTimeSpan = TimeSpan.FromHours(8);
    o.Cookie.HttpOnly = true;
    o.Cookie.SameSite = Microsoft.AspNetCore.Http.SameSiteMode.Lax;
    o.Cookie.SecurePolicy = cerezIlkesi;
    // EventsType is resolved from the service container per request, so CookieAuthEvents must be
    // registered there.
    o.EventsType = typeof(CookieAuthEvents);
});
builder.Services.AddAuthorization(o =>
{
    // The fallback policy covers every endpoint without its own authorization metadata. That is
    // why the health, status and culture endpoints below call AllowAnonymous.
    o.FallbackPolicy = new AuthorizationPolicyBuilder()
        .AddRequirements(new BlazorHubAllowRequirement())
        .Build();
    o.AddPolicy("AdminOnly", p => p.RequireRole("Admin"));
});
builder.Services.AddAntiforgery(o => o.Cookie.SecurePolicy = cerezIlkesi);
builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddCascadingAuthenticationState();
builder.Services.AddCalsalorMarka();
// The connection string is read from DbOptions through the service provider when the store is
// built, not captured here.
builder.Services.AddCalsalorSqlGridSablonDeposu(sp => sp.GetRequiredService<DbOptions>().ConnectionString, "TCMBKUR");
builder.Services.AddScoped<ICalsalorGridEtiketKaynagi>(sp => new CalsalorYerelGridEtiketKaynagi(sp.GetRequiredService<Microsoft.Extensions.Localization.IStringLocalizer<TcmbKur.App.Resources.AppStrings>>()));
} // kurulum.Hazir (kimlik doğrulama + etkileşimli UI)

if (OperatingSystem.IsWindows())
{
    builder.Services.AddSingleton<WindowsServiceController>();
    builder.Services.AddSingleton<GuvenlikDuvari>();
}

if (kurulum.Hazir)
{
    // The background worker is added only when the database is ready, so setup mode runs no
    // scheduled work.
    builder.Services.AddHostedService<KurWorker>();
}

var app = builder.Build();
ServisAciklamasi.Etkinlestir(app, "Logo ERP için TCMB kur servisi: günlük döviz kurlarını indirir, Logo kur tablolarına yazar, e-posta ile raporlar. Blazor yönetim paneli.");
if (portNotu != null)
{
    // Logged here because app.Logger exists only after Build, while the port was chosen earlier.
    app.Logger.LogWarning("{PortNotu}", portNotu);
}
var cerezUyarisi = CerezGuvenligi.AcikMetinUyarisi(efektifAdres);
if (cerezUyarisi != null)
{
    app.Logger.LogWarning("{AcikMetinUyarisi} (dinleme: {Dinlenen})", cerezUyarisi, efektifAdres);
}

if (!kurulum.Hazir)
{
    // DB yok/boş — yalnız kurulum uçları sunulur; diğer istekler kurulum sayfasına yönlendirilir.
    app.Logger.LogWarning("Veritabanı bağlantısı yok ({Not}) — servis KURULUM MODUNDA açıldı. Tarayıcı: {Adres}",
        kurulum.Not, "/setup/index.html");
    app.UseStaticFiles();
    app.MapGet("/health", () => Microsoft.AspNetCore.Http.Results.Text("OK"));
    app.MapGet("/healthz", () => Microsoft.AspNetCore.Http.Results.Json(new
    {
        servis = "TcmbKur", durum = "kurulum", surum = SurumBilgisi.Surum,
        yayinTarihi = SurumBilgisi.YayinTarihi, db = "yapilandirilmamis", not = kurulum.Not,
    }));
    if (OperatingSystem.IsWindows()){ KurulumEndpoints.Map(app); }
    // WebApplication inserts routing at the start of the pipeline, so GetEndpoint already reflects
    // a match, and UseStaticFiles has already served existing files. Unknown paths that ApiMi
    // accepts get a JSON 404 instead of an HTML redirect, and all others go to the setup page.
    app.Use(async (ctx, next) =>
    {
        if (ctx.GetEndpoint() != null || KurulumYonlendirme.Muaf(ctx.Request.Path.Value))
        {
            await next();
            return;
        }
        if (KurulumYonlendirme.ApiMi(ctx.Request.Path.Value))
        {
            ctx.Response.StatusCode = 404;
            await ctx.Response.WriteAsJsonAsync(new { error = "Bu uç kurulum modunda sunulmuyor.", path = ctx.Request.Path.Value });
            return;
        }
        ctx.Response.Redirect("/setup/index.html");
    });
    await app.RunAsync();
    return 0;
}

var dbOptions = app.Services.GetRequiredService<TcmbKur.Core.Data.DbOptions>();
// This must run before EnsureCreated, which needs the database to exist. Nothing here catches its
// exceptions, so a failure ends startup.
Program.CreateDatabaseIfPossible(dbOptions.ConnectionString); // DB yoksa oluştur

using (var scope = app.Services.CreateScope())
{
    scope.ServiceProvider.GetRequiredService<SchemaInitializer>().EnsureCreated();
    // Set after EnsureCreated and before the seeders, so their log events can reach the table.
    TcmbKur.App.Logging.DbLogSink.Hazir = true; // AppLog tablosu artık var — günlük yazmaya başla
    // Each seeder and the license check are isolated, so a failure is logged as a warning and
    // startup goes on.
    try { scope.ServiceProvider.GetRequiredService<ConfigSeeder>().Seed(); }
    catch (Exception ex) { Log.Warning(ex, "ConfigSeeder: seed başarısız; başlangıç devam ediyor"); }
    try { scope.ServiceProvider.GetRequiredService<UserSeeder>().SeedIfEmpty(); }
    catch (Exception ex) { Log.Warning(ex, "UserSeeder: seed başarısız; başlangıç devam ediyor"); }
    try
    {
        var lisans = await app.Services.GetRequiredService<ILicenseGate>().GetStateAsync();
        Log.Information("Lisans durumu: {Durum} ({Kaynak}) — {Mesaj}", lisans.State, lisans.Kaynak, lisans.Mesaj);
    }
    catch (Exception ex) { Log.Warning(ex, "Lisans durumu okunamadı; başlangıç devam ediyor"); }
}

// Uygulamanın dış ağ çıkışı ayarlı vekil üzerinden yapılır.
try
{
    var vekil = app.Services.GetRequiredService<AyarliVekil>();
    // This replaces the process-wide default proxy used by HttpClient instances that rely on it.
    // If resolving or applying it fails, the system default stays.
    System.Net.Http.HttpClient.DefaultProxy = vekil;

    Log.Information("Dış ağ çıkışı: {Vekil}", vekil.Karar().Ozet);
}
catch (Exception ex) { Log.Warning(ex, "Vekil sunucu ayarı uygulanamadı; sistem varsayılanı sürüyor"); }
var supported = new[] { "tr-TR", "en-US" };
var locOptions = new RequestLocalizationOptions()
    .SetDefaultCulture("tr-TR")
    .AddSupportedCultures(supported)
    .AddSupportedUICultures(supported);
// Clearing the providers drops Accept-Language. Only the query string, then the cookie, set the
// culture, so a query value beats the cookie.
locOptions.RequestCultureProviders.Clear();
locOptions.RequestCultureProviders.Add(new Microsoft.AspNetCore.Localization.QueryStringRequestCultureProvider());
locOptions.RequestCultureProviders.Add(new Microsoft.AspNetCore.Localization.CookieRequestCultureProvider());
app.UseCalsalorDilDevri();
app.UseRequestLocalization(locOptions);
app.UseStaticFiles();

app.MapGet("/api/kurulum/durum", () => Microsoft.AspNetCore.Http.Results.Json(new
{ db = true, tam = true, surum = SurumBilgisi.Surum, lisansiz = "/login", kurtarma = "/kurtarma" })).AllowAnonymous();
// Eşleşmeyen API istekleri kimlik doğrulamadan önce JSON 404 ile yanıtlanır.
app.Use(async (ctx, next) =>
    {
        // This sits before authentication so an unmatched API path gets a JSON 404 rather than the
        // login redirect the fallback policy would cause.
        if (ctx.GetEndpoint() != null) { await next(); return; }
        if (KurulumYonlendirme.ApiMi(ctx.Request.Path.Value))
        {
            ctx.Response.StatusCode = 404;
            await ctx.Response.WriteAsJsonAsync(new { error = "Bu uç bu host'ta sunulmuyor.", path = ctx.Request.Path.Value });
            return;
        }
        await next();
    });

app.UseAuthentication();
app.UseAuthorization();
app.UseAntiforgery();
// Placed after authentication and authorization so it runs with the signed-in user already
// resolved.
app.UseMiddleware<MustChangePasswordMiddleware>();

app.MapGet("/health", () => Microsoft.AspNetCore.Http.Results.Text("OK")).AllowAnonymous();
// Each probe has its own try. A failed query yields "hata: " plus the message, zero users gives
// "yok", and a count failure gives "bilinmiyor". Status is "ok" only when db is "ok" and users are
// not "yok", so with 3 users it is "ok", and with "bilinmiyor" it is still "ok".
app.MapGet("/healthz", async (SqlHelper sql, AppUserRepository users,
                               TcmbKur.Core.Lisans.ILicenseGate lisansKapisi, CancellationToken ct) =>
{
    string db;
    try { db = sql.ExecuteScalar<int>("SELECT 1") == 1 ? "ok" : "hata"; }
    catch (Exception ex) { db = "hata: " + ex.Message; }
    string kullaniciSayisi;
    try
    {
        var n = users.Count();
        kullaniciSayisi = n > 0 ? n.ToString() : "yok";
    }
    catch { kullaniciSayisi = "bilinmiyor"; }
    var hazır = db == "ok" && kullaniciSayisi != "yok";
    return Microsoft.AspNetCore.Http.Results.Json(new
    {
        servis = "TcmbKur",
        durum = hazır ? "ok" : "degraded",
        surum = SurumBilgisi.Surum, yayinTarihi = SurumBilgisi.YayinTarihi,
        db, kullanicilar = kullaniciSayisi,
        lisans = await TcmbKur.App.Health.LisansSaglik.OzetAsync(lisansKapisi, ct),
    });
}).AllowAnonymous();

// Dil çerezini yazar; yalnız site içi yönlendirme hedeflerine izin verilir.
app.MapGet("/set-culture", (string culture, string? redirect, Microsoft.AspNetCore.Http.HttpContext ctx) =>
{
    ctx.Response.Cookies.Append(
        Microsoft.AspNetCore.Localization.CookieRequestCultureProvider.DefaultCookieName,
        Microsoft.AspNetCore.Localization.CookieRequestCultureProvider.MakeCookieValue(
            new Microsoft.AspNetCore.Localization.RequestCulture(culture)));
    var hedef = "/";
    if (!string.IsNullOrEmpty(redirect))
    {
        // Unix'te "/yol?x" örtük dosya URI'si (file:///yol%3Fx) sayılır; o yerel yol olarak alınır.
        if (Uri.TryCreate(redirect, UriKind.Absolute, out var mutlak) && (!mutlak.IsFile || mutlak.IsUnc))
        {
            hedef = mutlak.PathAndQuery;
        }
        else if (redirect.StartsWith('/'))
        {
            hedef = redirect;
        }
    }
    return Microsoft.AspNetCore.Http.Results.LocalRedirect(hedef);
}).AllowAnonymous();

app.MapAuthEndpoints();
app.MapRazorComponents<App>()
   .AddInteractiveServerRenderMode();

await app.RunAsync();
return 0;

public partial class Program
{
    // SQL Server: yapılandırılan veritabanı yoksa master üzerinden oluşturur.
    internal static void CreateDatabaseIfPossible(string connectionString)
    {
        // Connects to master, not the target catalog, because the target may not exist yet. An
        // empty catalog name returns without doing anything.
        var b = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(connectionString);
        var db = b.InitialCatalog;
        if (string.IsNullOrEmpty(db)) return;
        b.InitialCatalog = "master";
        using var conn = new Microsoft.Data.SqlClient.SqlConnection(b.ConnectionString);
        conn.Open();
        using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
            $"IF DB_ID(N'{db.Replace("'", "''")}') IS NULL CREATE DATABASE [{db.Replace("]", "]]")}]", conn);
        cmd.ExecuteNonQuery();
    }
}
