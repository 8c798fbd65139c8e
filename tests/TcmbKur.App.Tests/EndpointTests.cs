/*
 * Runs the web application in-process through WebApplicationFactory and drives its endpoints over
 * HTTP. Uygulama either starts a TdsSunucu in a temp folder and points the TcmbKur connection
 * string at it, or leaves the string empty so the program opens in setup mode. An injected startup
 * filter lets a test header set the remote IP. EndpointTests share one database-backed host for
 * login, lockout, password change, local recovery, language switching and health checks, while
 * KurulumModuTests cover setup mode. Form posts first load the page to pick up the antiforgery
 * token.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using SqlServerStandIn;
using TcmbKur.App.Auth;
using TcmbKur.App.Security;
using TcmbKur.Core.Domain;
using TcmbKur.Core.Security;

namespace TcmbKur.App.Tests;

/// <summary>Program.cs'in kurduğu boru hattı (TestServer), SQL Server stand-in'ine bağlı ya da bağlantısız (kurulum modu).</summary>
public sealed class Uygulama : WebApplicationFactory<Program>
{
    /// <summary>Testin bağlantının uzak adresini seçtiği başlık (TestServer adres vermez).</summary>
    public const string UzakBasligi = "X-Test-Uzak-Adres";

    private readonly string _klasor = Directory.CreateTempSubdirectory("appuc-").FullName;
    private readonly TdsSunucu? _sunucu;
    /// <summary>
    /// Snapshot of the process-wide default proxy, taken at construction before the host starts.
    /// </summary>
    private readonly IWebProxy _vekil = HttpClient.DefaultProxy;

    /// <summary>
    /// The public parameterless constructor is the one xUnit uses for the class fixture, and it
    /// always builds with a database.
    /// </summary>
    public Uygulama() : this(true) { }

    internal Uygulama(bool veritabani)
    {
        // Without a database _sunucu stays null, and ConfigureWebHost then sets an empty
        // connection string.
        if (veritabani) _sunucu = new TdsSunucu(_klasor, "sa", "Uc.Testi.Parola1");
    }

    protected override void ConfigureWebHost(IWebHostBuilder b)
    {
        // In setup mode this setting is an empty string.
        b.UseSetting("ConnectionStrings:TcmbKur", _sunucu?.BaglantiDizesi("TCMBKUR") ?? "");
        // As a startup filter, its middleware is added before the program's own pipeline, so the
        // remote address is already set when later middleware reads it.
        b.ConfigureServices(s => s.AddSingleton<IStartupFilter, UzakAdresFiltresi>());
    }

    /// <summary>
    /// Redirects are not followed, so tests read each redirect's Location header directly. Cookies
    /// are kept per client, so a login session carries across calls on the same HttpClient.
    /// </summary>
    public HttpClient Istemci() => CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    /// <summary>Uygulamanın deposuyla bir kullanıcı ekler.</summary>
    public string Kullanici(string parola, bool degistirmeli = false)
    {
        // A random name keeps users from different tests apart in the shared database, so lockout
        // counters never mix.
        var ad = "k" + Guid.NewGuid().ToString("N")[..10];
        using var kapsam = Services.CreateScope();
        // Uses the app's own repository in a fresh scope and hashes with PasswordHasher, so the
        // login endpoint can verify the password.
        kapsam.ServiceProvider.GetRequiredService<AppUserRepository>().Insert(new AppUser
        {
            Id = Guid.NewGuid(), Username = ad, PasswordHash = PasswordHasher.Hash(parola), Role = "Operator",
            IsActive = true, MustChangePassword = degistirmeli, CreatedUtc = DateTime.UtcNow,
        });
        return ad;
    }

    public override async ValueTask DisposeAsync()
    {
        await base.DisposeAsync();
        // Program süreç geneli vekili değiştirir; sonraki testler eskisini görsün.
        HttpClient.DefaultProxy = _vekil;
        // Pooled connections are cleared before the server they point at is disposed.
        SqlConnection.ClearAllPools();
        _sunucu?.Dispose();
        // Only an IOException on delete is swallowed, so a locked file does not fail cleanup.
        try { Directory.Delete(_klasor, true); } catch (IOException) { }
    }

    private sealed class UzakAdresFiltresi : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((ctx, sonraki) =>
            {
                // Applies only when the header is present; otherwise the remote address stays as
                // TestServer set it, which the null row of the recovery test relies on.
                if (ctx.Request.Headers.TryGetValue(UzakBasligi, out var a)) ctx.Connection.RemoteIpAddress = IPAddress.Parse(a.ToString());
                return sonraki();
            });
            next(app);
        };
    }
}

/// <summary>
/// Wraps a database-less Uygulama so xUnit can hold it as a separate class fixture.
/// </summary>
public sealed class KurulumModuUygulamasi() : IDisposable
{
    public Uygulama U { get; } = new(false);
    public void Dispose() => U.Dispose();
}

/// <summary>
/// Both test classes join this collection with parallelization off, so the two hosts, which both
/// touch process-wide state such as the default proxy, never run at the same time.
/// </summary>
[CollectionDefinition("uygulama", DisableParallelization = true)]
public sealed class UygulamaKoleksiyonu;

/// <summary>Hazır modda uçlar: giriş, kilit, parola değişimi, kurtarma, dil, sağlık.</summary>
[Collection("uygulama")]
public sealed class EndpointTests(Uygulama u) : IClassFixture<Uygulama>
{
    /// <summary>
    /// Returns an empty string when there is no Location header, so non-redirect responses compare
    /// as "".
    /// </summary>
    private static string Yer(HttpResponseMessage r) => r.Headers.Location?.OriginalString ?? "";

    /// <summary>Sayfayı açıp gizli antiforgery belirtecini alır, formu o belirteçle gönderir.</summary>
    private static async Task<HttpResponseMessage> Gonder(HttpClient c, string sayfa, string uc, params (string Ad, string Deger)[] alanlar)
    {
        // The GET also sets the antiforgery cookie on this client, and the token posted below must
        // pair with that cookie. If the regex finds no token, an empty token is posted.
        var html = await c.GetStringAsync(sayfa);
        var belirtec = Regex.Match(html, "name=\"__RequestVerificationToken\" value=\"([^\"]+)\"").Groups[1].Value;
        var form = alanlar.Select(a => KeyValuePair.Create(a.Ad, a.Deger)).Append(KeyValuePair.Create("__RequestVerificationToken", belirtec));
        return await c.PostAsync(uc, new FormUrlEncodedContent(form));
    }

    /// <summary>
    /// returnUrl is always sent, and it is empty by default.
    /// </summary>
    private static Task<HttpResponseMessage> Giris(HttpClient c, string ad, string parola, string donus = "") =>
        Gonder(c, "/login", "/auth/login", ("username", ad), ("password", parola), ("returnUrl", donus));

    [Fact]
    public async Task Ilk_giris_parola_degisimini_zorlar_degisimden_sonra_panel_acilir()
    {
        using var c = u.Istemci();
        // İlk açılışta tohumlanan admin/admin; returnUrl zorunlu değişimde yok sayılır.
        Assert.Equal("/change-password?required=1", Yer(await Giris(c, " admin ", "admin", "/kurlar")));
        // Until the password is changed, other pages redirect to the change form.
        Assert.Equal("/change-password", Yer(await c.GetAsync("/kurlar")));
        var r = await Gonder(c, "/change-password", "/auth/change-password",
            ("currentPassword", "admin"), ("newPassword", "Yeni.Parola1"), ("confirmPassword", "Yeni.Parola1"));
        Assert.Equal("/?changed=1", Yer(r));
        Assert.Equal(HttpStatusCode.OK, (await c.GetAsync("/kurlar")).StatusCode);
        // A fresh client without cookies confirms that the new password works for a normal login
        // that now lands on /.
        using var c2 = u.Istemci();
        Assert.Equal("/", Yer(await Giris(c2, "admin", "Yeni.Parola1")));
    }

    [Theory]
    [InlineData("Eski.Parola1", "Yeni.Parola2", "Yeni.Parola3", "/change-password?error=policy")]
    [InlineData("Eski.Parola1", "Kisa.12", "Kisa.12", "/change-password?error=policy")]
    [InlineData("yanlis.parola", "Yeni.Parola2", "Yeni.Parola2", "/change-password?error=1")]
    public async Task Parola_degisimi_kurallari(string mevcut, string yeni, string tekrar, string beklenen)
    {
        // A mismatched confirmation and a too-short new password both give error=policy, while a
        // wrong current password gives error=1.
        var ad = u.Kullanici("Eski.Parola1");
        using var c = u.Istemci();
        Assert.Equal("/", Yer(await Giris(c, ad, "Eski.Parola1")));
        Assert.Equal(beklenen, Yer(await Gonder(c, "/change-password", "/auth/change-password",
            ("currentPassword", mevcut), ("newPassword", yeni), ("confirmPassword", tekrar))));
        // Reddedilen değişimde eski parola geçerli kalır.
        using var c2 = u.Istemci();
        Assert.Equal("/login?error=1", Yer(await Giris(c2, ad, yeni)));
    }

    [Fact]
    public async Task Bes_hatali_giris_kilitler_kilitte_dogru_parola_da_reddedilir()
    {
        var ad = u.Kullanici("Dogru.Parola1");
        using var c = u.Istemci();
        // Each of five wrong attempts gives the generic error, and the sixth, with the right
        // password, reports locked.
        for (int i = 0; i < 5; i++)
            Assert.Equal("/login?error=1", Yer(await Giris(c, ad, "yanlis" + i)));
        Assert.Equal("/login?error=locked", Yer(await Giris(c, ad, "Dogru.Parola1")));
        // Bilinmeyen ad, yanlış parola ile aynı yanıtı alır.
        Assert.Equal("/login?error=1", Yer(await Giris(c, "olmayan-" + ad, "Dogru.Parola1")));
    }

    [Theory]
    [InlineData("/kurlar?tarih=2024-05-01", "/kurlar?tarih=2024-05-01")]
    [InlineData("//kotu.example/x", "/")]
    [InlineData("https://kotu.example/x", "/")]
    [InlineData("/\\kotu.example", "/")]
    public async Task Giris_donus_adresi_yalniz_yerel_yol(string donus, string beklenen)
    {
        // Only the rooted local path is kept; protocol-relative, absolute and backslash forms all
        // fall back to /.
        var ad = u.Kullanici("Dogru.Parola1");
        using var c = u.Istemci();
        Assert.Equal(beklenen, Yer(await Giris(c, ad, "Dogru.Parola1", donus)));
    }

    [Fact]
    public async Task Antiforgery_belirteci_olmayan_post_reddedilir()
    {
        using var c = u.Istemci();
        // Posted without loading the page first, so neither the cookie nor the token exists; the
        // antiforgery gate must answer 400 with its fixed message.
        var r = await c.PostAsync("/auth/login", new FormUrlEncodedContent([KeyValuePair.Create("username", "admin"), KeyValuePair.Create("password", "admin")]));
        Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
        Assert.Equal(AntiforgeryKapisi.RedMesaji, await r.Content.ReadAsStringAsync());
    }

    [Theory]
    [InlineData("127.0.0.1", null, true)]
    [InlineData("::1", null, true)]
    [InlineData("::ffff:127.0.0.1", null, true)]
    [InlineData("192.168.1.20", null, false)]
    [InlineData("127.0.0.1", "203.0.113.7", false)]
    [InlineData(null, null, false)]
    public async Task Kurtarma_yalniz_dogrudan_loopback_baglantisindan(string? adres, string? iletilen, bool yerel)
    {
        // Hesap yoksa kurtarma onu Admin olarak oluşturur.
        var ad = "kurtar" + Guid.NewGuid().ToString("N")[..8];
        using var c = u.Istemci();
        // The test header sets the connection's remote IP, and a null adres leaves it unset.
        if (adres != null) c.DefaultRequestHeaders.Add(Uygulama.UzakBasligi, adres);
        // An X-Forwarded-For header must disqualify even a loopback connection, as the fifth row
        // expects.
        if (iletilen != null) c.DefaultRequestHeaders.Add("X-Forwarded-For", iletilen);
        // Yerel olmayana form (ve belirteci) gösterilmez; belirteç giriş sayfasından alınır.
        Assert.Equal(yerel, (await c.GetStringAsync("/kurtarma")).Contains("action=\"/auth/kurtarma\""));
        // Non-local callers get 404 with no Location. Local callers are redirected to login with
        // kurtarildi=1 and can then sign in with the new password.
        var r = await Gonder(c, "/login", "/auth/kurtarma", ("kullanici", ad), ("parola", "Kurtarilan.1"), ("tekrar", "Kurtarilan.1"));
        Assert.Equal(yerel ? "/login?kurtarildi=1" : "", Yer(r));
        Assert.Equal(yerel ? HttpStatusCode.Redirect : HttpStatusCode.NotFound, r.StatusCode);
        // For non-local rows the account was never created, so this login gets the generic error.
        Assert.Equal(yerel ? "/" : "/login?error=1", Yer(await Giris(c, ad, "Kurtarilan.1")));
    }

    [Theory]
    [InlineData("", "Kurtarilan.1", "bos")]
    [InlineData("Kisa.1", "Kisa.1", "kisa")]
    [InlineData("Kurtarilan.1", "Kurtarilan.2", "eslesmiyor")]
    public async Task Kurtarma_parola_kurallari(string parola, string tekrar, string hata)
    {
        using var c = u.Istemci();
        c.DefaultRequestHeaders.Add(Uygulama.UzakBasligi, "127.0.0.1");
        // The hata code names the failed rule: empty, too short, or not matching.
        var r = await Gonder(c, "/kurtarma", "/auth/kurtarma", ("kullanici", ""), ("parola", parola), ("tekrar", tekrar));
        Assert.Equal("/kurtarma?hata=" + hata, Yer(r));
    }

    [Fact]
    public async Task Kurtarma_kilitli_hesabi_acar()
    {
        var ad = u.Kullanici("Dogru.Parola1");
        using var c = u.Istemci();
        c.DefaultRequestHeaders.Add(Uygulama.UzakBasligi, "127.0.0.1");
        // Five bad attempts lock the account first; recovery must reset the password and also
        // clear the lock, so the next login succeeds.
        for (int i = 0; i < 5; i++) await Giris(c, ad, "yanlis");
        Assert.Equal("/login?kurtarildi=1", Yer(await Gonder(c, "/kurtarma", "/auth/kurtarma", ("kullanici", ad), ("parola", "Kurtarilan.1"), ("tekrar", "Kurtarilan.1"))));
        Assert.Equal("/", Yer(await Giris(c, ad, "Kurtarilan.1")));
    }

    /// <summary>
    /// Absolute and protocol-relative redirect targets keep only their path and query, so an
    /// outside host is never the target. A bare host name without a leading slash gives /, and with
    /// no redirect at all the response goes to /.
    /// </summary>
    [Theory]
    [InlineData(null, "/")]
    [InlineData("/kurlar?tarih=2024-05-01", "/kurlar?tarih=2024-05-01")]
    [InlineData("http://127.0.0.1:5230/logs?sayfa=2", "/logs?sayfa=2")]
    [InlineData("https://kotu.example/x", "/x")]
    [InlineData("kotu.example", "/")]
    [InlineData("//kotu.example/x", "/x")]
    [InlineData("/\\kotu.example/x", "/x")]
    public async Task Dil_cerezi_yazilir_yalniz_yerel_yola_doner(string? donus, string beklenen)
    {
        using var c = u.Istemci();
        // The redirect value is escaped and appended only when non-null.
        var r = await c.GetAsync("/set-culture?culture=en-US" + (donus == null ? "" : "&redirect=" + Uri.EscapeDataString(donus)));
        Assert.Equal(beklenen, Yer(r));
        // Every row must also set the en-US culture cookie.
        Assert.Contains(r.Headers.GetValues("Set-Cookie"), v => v.StartsWith(".AspNetCore.Culture=c%3Den-US%7Cuic%3Den-US"));
    }

    [Theory]
    [InlineData("/kurlar?a=1&lang=en&b=2", "/kurlar?a=1&b=2")]
    [InlineData("//kotu.example/x?lang=en", "/kotu.example/x")]
    public async Task Lang_anahtari_cerez_yazip_yerel_yola_doner(string istek, string beklenen)
    {
        using var c = u.Istemci();
        // Only the authority of BaseAddress is kept, so istek's raw path, including a leading //,
        // is sent unchanged.
        var r = await c.GetAsync(c.BaseAddress!.GetLeftPart(UriPartial.Authority) + istek);
        Assert.Equal(beklenen, Yer(r));
        Assert.Contains(r.Headers.GetValues("Set-Cookie"), v => v.StartsWith(".AspNetCore.Culture=c%3Den-US%7Cuic%3Den-US"));
    }

    [Fact]
    public async Task Saglik_uclari_hazir_modda_veritabani_ve_kullanicilari_bildirir()
    {
        using var c = u.Istemci();
        // /health answers plain OK, and /healthz returns JSON with the overall state, the database
        // state, the user count as a string, and a licence object.
        Assert.Equal("OK", await c.GetStringAsync("/health"));
        var j = JsonDocument.Parse(await c.GetStringAsync("/healthz")).RootElement;
        Assert.Equal(("ok", "ok"), (j.GetProperty("durum").GetString(), j.GetProperty("db").GetString()));
        Assert.True(int.Parse(j.GetProperty("kullanicilar").GetString()!) >= 1);
        // The licence state is expected to be anything but ok even while the app is healthy.
        Assert.NotEqual("ok", j.GetProperty("lisans").GetProperty("durum").GetString());
    }
}

/// <summary>Bağlantı dizesi yokken program kurulum modunda açılır.</summary>
[Collection("uygulama")]
public sealed class KurulumModuTests(KurulumModuUygulamasi k) : IClassFixture<KurulumModuUygulamasi>
{
    [Fact]
    public async Task Saglik_uclari_kurulum_durumunu_bildirir()
    {
        // Setup mode still answers both health endpoints, reporting kurulum and yapilandirilmamis.
        using var c = k.U.Istemci();
        Assert.Equal("OK", await c.GetStringAsync("/health"));
        var j = JsonDocument.Parse(await c.GetStringAsync("/healthz")).RootElement;
        Assert.Equal(("kurulum", "yapilandirilmamis"), (j.GetProperty("durum").GetString(), j.GetProperty("db").GetString()));
    }

    /// <summary>
    /// The root redirects to the setup page and the setup page itself is served, but the API path
    /// answers 404 instead of redirecting.
    /// </summary>
    [Theory]
    [InlineData("/", HttpStatusCode.Redirect, "/setup/index.html")]
    [InlineData("/setup/index.html", HttpStatusCode.OK, "")]
    [InlineData("/api/kurlar", HttpStatusCode.NotFound, "")]
    public async Task Diger_istekler_kurulum_sayfasina_yonlenir(string yol, HttpStatusCode durum, string yer)
    {
        using var c = k.U.Istemci();
        var r = await c.GetAsync(yol);
        Assert.Equal((durum, yer), (r.StatusCode, r.Headers.Location?.OriginalString ?? ""));
    }
}
