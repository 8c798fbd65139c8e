/*
 * Serves the local-only JSON API of the setup wizard under /api/kurulum and runs the full install
 * from it. Every endpoint passes through one filter that lets only local callers through and logs
 * and rejects any other caller with a 403. The read endpoints report the listen address, network
 * and firewall state, the saved connection setting, Logo folders, LOGODB.CFG, SQL Server
 * instances, Logo databases and the setup log. The scan, test and install endpoints pick the SQL
 * password in the same order: the password sent by the wizard, then the one in the saved
 * connection string, then LOGODB.CFG. /tamamla runs TamamlaAsync, which adds one Adim per step to
 * a shared list, stops at the first hard failure, and leaves logging of the steps to the handler.
 */
using System.Data.Common;
using System.Net.Http;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.SqlClient;
using TcmbKur.App.Auth;
using TcmbKur.Core.Data;
using TcmbKur.Core.Data.Config;
using TcmbKur.Core.Logo;

namespace TcmbKur.App.Setup;

    /// <summary>
    /// The attribute marks the whole static class as Windows-only for the platform analyzer, so
    /// calls to the service and firewall helpers need no guards of their own.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal static class KurulumEndpoints
{
    /// <summary>
    /// Ayar dosyasındaki <b>ham</b> TcmbKur bağlantı dizesi; dosya yoksa ya da okunamazsa <c>null</c>.
    /// </summary>
    private static string HamAyarDizesi()
    {
        // The settings path comes from AyarBaglantiKomutu, the same class whose Yaz method writes
        // the file during install, so reading and writing use one location.
        var dosya = AyarBaglantiKomutu.DosyaYolu;
        try
        {
            // A missing file counts as "no setting" and gives null, not an error.
            if (!File.Exists(dosya)) return null!;
            // The JsonDocument is disposed at the end of the try, and the string returned from it
            // is read before that happens.
            using var belge = JsonDocument.Parse(File.ReadAllText(dosya));
            // Only ConnectionStrings:TcmbKur is read; a file without either property gives null.
            // The value stays in its stored form, which may still be protected, and callers
            // decrypt it.
            return belge.RootElement.TryGetProperty("ConnectionStrings", out var cs)
                && cs.TryGetProperty("TcmbKur", out var dize)
                    ? dize.GetString()!
                    : null!;
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            // Only read and parse errors are caught here; any other exception goes up to the
            // caller.
            return null!;
        }
    }

    /// <summary>Dosyadaki ham dizeyi çözer; şifrelenmişse ve çözülemiyorsa <c>""</c>.</summary>
    private static string KayitliCs()
    {
        // Callers use the result as the "saved" source in the password order. A protected string
        // that cannot be decrypted gives "", so the lookup goes on to LOGODB.CFG.
        try { return BaglantiSirri.Coz(HamAyarDizesi()); }
        catch (CryptographicException) { return ""; }
    }

    /// <summary>
    /// Bu kurulumun dinlediği adres — <c>listen-url.txt</c> varsa oradaki değer,
    /// yoksa <c>http://127.0.0.1:5230</c>.
    /// </summary>
    private static string DinlenenAdres()
    {
        try
        {
            // listen-url.txt is looked for next to the running executable, not in the working
            // directory.
            var dosya = Path.Combine(AppContext.BaseDirectory, "listen-url.txt");
            if (File.Exists(dosya))
            {
                var adres = File.ReadAllText(dosya).Trim();
                // A file that is empty or holds only whitespace counts as missing, so the default
                // address below is used.
                if (adres.Length > 0) return adres;
            }
        }
        catch (IOException) { }

        // Read errors, a missing file and a blank file all fall back to this loopback address on
        // port 5230.
        return "http://127.0.0.1:5230";
    }
    /// <summary>
    /// Registers every setup endpoint on one route group. AllowAnonymous lets the wizard work
    /// before any user exists, which is why the endpoint filter below is the only gate.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // Kurtarma ile aynı sınır: yalnız yerel çağrı, iletilme izi (X-Forwarded-For) yok.
        var grup = app.MapGroup("/api/kurulum")
            .AllowAnonymous()
            .AddEndpointFilter(async (ctx, next) =>
            {
                // The remote IP and any forwarding header both go to Kurtarma.YerelMi, so a
                // request that arrives through a proxy is judged together with its forwarding
                // trace.
                var http = ctx.HttpContext;
                if (Kurtarma.YerelMi(http.Connection.RemoteIpAddress,
                        Kurtarma.IletilmeIzi(http.Request.Headers)))
                    return await next(ctx);

                // Bu uçlar kullanıcı hesabı, veritabanı parolası ve bağlantı dizesi okur — 403
                // döndürülse bile çağrının yapıldığı bilinmelidir.
                KurulumGunlugu.Uyari("kurulum ucu uzaktan cagrildi, reddedildi: {Yol} ← {Adres}",
                    http.Request.Path.Value ?? "",
                    http.Connection.RemoteIpAddress?.ToString() ?? "bilinmiyor");
                // The reject body has a durum code the wizard page can test for, and a message
                // that points the user to the loopback address of the server.
                return Results.Json(new
                {
                    durum = "yerel-degil",
                    hata = "Kurulum sihirbazı güvenlik gereği yalnız sunucunun kendisinden açılabilir. "
                         + "Sunucuda oturum açıp http://127.0.0.1:5230/setup/index.html adresini kullanın.",
                }, statusCode: StatusCodes.Status403Forbidden);
            });

        // Erişim kapsamı + bu makinenin adresleri (IP) + güvenlik duvarı durumu.
        grup.MapGet("/ag", (int? port, GuvenlikDuvari fw) =>
        {
            // If the query has no port, or one that GecerliPort rejects,
            // ErisimKapsami.VarsayilanPort is used. The port and firewall values are reported for
            // p, while dinlenenPort comes from the address actually in use.
            int p = port.HasValue && ErisimKapsami.GecerliPort(port.Value) ? port.Value : ErisimKapsami.VarsayilanPort;
            // The scope is taken from the current listen address, not from the port asked for. An
            // address judged YerelAg is reported as "ag", and every other scope as "sunucu".
            string adres = DinlenenAdres();
            var kapsam = ErisimKapsami.Coz(adres);
            return Results.Json(new
            {
                port = p,
                adres,
                kapsam = kapsam == ErisimTuru.YerelAg ? "ag" : "sunucu",
                dinlenenPort = ErisimKapsami.Port(adres),
                baglantilar = AgAdresleri.Baglantilar(p),
                adresler = AgAdresleri.Yerel(),
                duvarAcik = fw.VarMi(p),
                kuralAdi = GuvenlikDuvari.KuralAdi(p),
                // Ağdaki makineden açılan panel düz http'dir; çerez uyarısı buna göre verilir.
                cerezUyarisi = TcmbKur.App.Auth.CerezGuvenligi.AcikMetinUyarisi(
                    ErisimKapsami.Url(ErisimTuru.YerelAg, p)),
            });
        });

        // Kayıtlı ayarın durumu: sunucu, veritabanı, kullanıcı, şifreli mi, maskeli dize.
        grup.MapGet("/durum", () =>
        {
            // Reports the saved file path and whether the stored value is protected, even when
            // decryption fails.
            var yol = AyarBaglantiKomutu.DosyaYolu;
            var ham = HamAyarDizesi();
            string cs = "";
            // KorunmusMu looks at the raw stored value, so sarili can be true while cs stays ""
            // after a failed decrypt.
            var sifreli = BaglantiSirri.KorunmusMu(ham);
            try { cs = BaglantiSirri.Coz(ham); }
            catch (CryptographicException)
            {
                // Çözülemeyen dize boş sayılır.
            }
            // An empty cs gives ayarVar false. Only a masked form of the string is returned, never
            // the string itself.
            var (srv, db, kullanici) = SqlBaglanti.Coz(cs);
            return Results.Json(new
            {
                ayarVar = !string.IsNullOrWhiteSpace(cs), sunucu = srv, veritabani = db,
                kullanici, sarili = sifreli, dosya = yol, maske = SqlBaglanti.Maskele(cs),
            });
        });

        // Sunucudaki Logo klasör adaylarını listeler.
        grup.MapGet("/logo-klasorler", () =>
        {
            // Candidates already inspected stay in the list if a later one throws, so the reply
            // holds partial results as well as the error text.
            var liste = new List<object>();
            try
            {
                // Each candidate path is inspected in turn; the first exception stops the loop.
                foreach (var yol in LogoKlasor.Adaylar())
                {
                    var b = LogoKlasor.Incele(yol);
                    liste.Add(new { yol = b.Yol, urun = b.Urun, surum = b.Surum, dbCfgVar = b.DbCfgVar });
                }
            }
            catch (Exception ex)
            {
                // A failure still returns HTTP 200; the error travels in the hata field.
                return Results.Json(new { hata = ex.Message, adaylar = liste });
            }
            return Results.Json(new { hata = (string?)null, adaylar = liste });
        });

        // Seçilen Logo klasörünün ayrıntılı incelemesi.
        grup.MapGet("/logo-klasor", (string? yol) =>
        {
            // The path from the query string is passed on as is, including null, and
            // LogoKlasor.Incele deals with it.
            var b = LogoKlasor.Incele(yol);
            return Results.Json(new
            {
                yol = b.Yol, var = b.Var, logoKlasoru = b.LogoKlasoru,
                urun = b.Urun, surum = b.Surum, dbCfgVar = b.DbCfgVar, notlar = b.Notlar,
            });
        });

        // Sunucudaki LOGODB.CFG'den Logo veritabanı bağlantı bilgisini okur.
        grup.MapGet("/logo-cfg", async (CancellationToken ct) =>
        {
            // The reader returns either a result or an error text. A null result is the failure
            // case, logged as a warning.
            var (b, hata) = await LogoCfgOkuyucu.OkuAsync(ct);
            if (b is null)
            {
                KurulumGunlugu.Uyari("LOGODB.CFG okunamad\u0131: {Hata}", hata ?? "");
                return Results.Json(new
                {
                    var = false,
                    hata,
                });
            }
            // The log line and the reply name the identity type (SQL or Windows) but never hold
            // the password.
            KurulumGunlugu.Bilgi("LOGODB.CFG okundu (LOBJECTS): {Sunucu} / {Veritabani} — kimlik {Kimlik}",
                b.Sunucu, b.Veritabani, b.SqlKimligi ? "SQL" : "Windows");
            // Only parolaVar is sent back, a flag for a non-empty password, so the LOGODB.CFG
            // password never reaches the browser.
            return Results.Json(new
            {
                var = true,
                sunucu = b.Sunucu,
                veritabani = b.Veritabani,
                kimlik = b.SqlKimligi ? "sql" : "win",
                kullanici = b.Kullanici,
                parolaVar = b.Parola.Length > 0,
                logoKlasoru = b.LogoKlasoru,
            });
        });

        // Sunucuda çalışan SQL Server örneklerinin listesi.
        grup.MapGet("/sql-sunucular", () =>
        {
            // A failed discovery gives an empty array and the error text instead of an HTTP error,
            // so the wizard can still offer manual entry.
            try { return Results.Json(new { sunucular = TcmbKur.Core.Data.SqlOrnekKesfi.YerelSunucular() }); }
            catch (Exception ex) { return Results.Json(new { sunucular = Array.Empty<string>(), hata = ex.Message }); }
        });

        // Seçilen ya da taranan SQL sunucularındaki Logo veritabanlarını bulur.
        grup.MapPost("/logo-dbler", async (SunucuIstegi req, CancellationToken ct) =>
        {
            // The server list is built first, scanned servers and then the typed one. Errors are
            // collected for each server and do not stop the request.
            var sunucular = new List<string>();
            var hatalar = new List<string>();
            // A failed scan leaves the list empty and reports its error. A typed server is trimmed,
            // added at the front, and skipped if the scan already found it (case-insensitive).
            if (req.Tara)
            {
                // When the scan fails, the list stays empty and only the error is recorded.
                try { sunucular.AddRange(TcmbKur.Core.Data.SqlOrnekKesfi.YerelSunucular()); }
                catch (Exception ex) { hatalar.Add("SQL Server örnek taraması: " + ex.Message); }
            }
            // The typed server is trimmed before the case-insensitive check. If the scan found
            // "SRV\SQL" and the user typed " srv\sql ", nothing is added. If the user typed
            // "OTHER", it goes in at index 0 and is queried first.
            if (!string.IsNullOrWhiteSpace(req.Sunucu)
                && !sunucular.Contains(req.Sunucu.Trim(), StringComparer.OrdinalIgnoreCase))
                sunucular.Insert(0, req.Sunucu.Trim());

            // Candidates from all servers go into one flat list, each tagged with the server it
            // came from.
            var adaylar = new List<object>();
            foreach (var s in sunucular)
            {
                // Öncelik: 1) Wizard'da gönderilen parola → 2) kayıtlı parola → 3) LOGODB.CFG.
                var parola = KayitliParola.Uygula(req.Parola, KayitliCs(), s, req.Kullanici)
                             ?? LogoCfgOkuyucu.Parola(s, req.Kullanici);
                // Connects to master with a 15-second connect timeout, since listing databases
                // needs a server-level connection and not a particular database.
                var cs = SqlBaglanti.Olustur(s, "master", req.Kullanici, parola, zamanAsimiSn: 15);
                try
                {
                    // Each server gets its own 60-second budget (SorguSuresi), and the linked
                    // token also ends the scan if the request itself is aborted.
                    using var iptal = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    iptal.CancelAfter(SorguSuresi);
                    // Every database the discovery returns becomes one candidate row holding its
                    // name and its firm and exchange-table counts.
                    foreach (var a in await LogoDbDiscovery.BulAsync(cs, iptal.Token))
                        adaylar.Add(new
                        {
                            sunucu = s,
                            veritabani = a.Ad,
                            firmaSayisi = a.FirmaSayisi,
                            exchangeTabloSayisi = a.ExchangeTabloSayisi,
                        });
                }
                catch (Exception ex)
                {
                    // Sunucu erişilemez ya da kimlik hatalı; diğer sunucularla sürdür, hatayı bildir.
                    hatalar.Add(s + ": " + ex.Message);
                    // A failing server is both logged and added to hatalar, so the remaining
                    // servers are still scanned.
                    KurulumGunlugu.Uyari("Logo veritabanları listelenemedi ({Sunucu}): {Hata}", s, ex.Message);
                }
            }
            // One summary line gives all servers tried together with the candidate and error
            // counts.
            KurulumGunlugu.Bilgi("veritabanı taraması: {Sunucu} → {Aday} aday, {Hata} hata",
                string.Join(", ", sunucular), adaylar.Count, hatalar.Count);

            // The reply is always HTTP 200; empty candidates with errors means no server could be
            // read.
            return Results.Json(new { adaylar, hatalar });
        });

        grup.MapPost("/test", async (TestIstegi req, CancellationToken ct) =>
        {
            // Null and whitespace-only values become "" here, so one length check covers both.
            var sunucu = (req.Sunucu ?? "").Trim();
            var veritabani = (req.Veritabani ?? "").Trim();
            if (sunucu.Length == 0 || veritabani.Length == 0)
            {
                // The empty-input case is logged as a failed step and answered with a failed
                // BaglantiTestSonucu, not an HTTP error, so the page shows it like any other test
                // result.
                KurulumGunlugu.Adim("Bağlantı testi", false, "SQL sunucusu ve veritabanı adı boş.");
                return Results.Json(new BaglantiTestSonucu(
                    false, sunucu, veritabani, "",
                    "SQL sunucusu ve Logo veritabanı adı zorunludur.",
                    "Listeden bir veritabanı seçin ya da “Listede yok / başka bir sunucu” bölümünden yazın.",
                    null, false, 0, 0));
            }
            // Parola önceliği: gönderilen > kayıtlı > LOGODB.CFG.
            var parola = KayitliParola.Uygula(req.Parola, KayitliCs(), sunucu, req.Kullanici)
                         ?? LogoCfgOkuyucu.Parola(sunucu, req.Kullanici);
            // The test runs against the chosen database with the resolved password, and its result
            // object is returned unchanged.
            var sonuc = await BaglantiTesti.CalistirAsync(sunucu, veritabani, req.Kullanici, parola, ct);
            return Results.Json(sonuc);
        });

        // Kurulum günlüğünün son satırları.
        grup.MapGet("/gunluk", () => Results.Json(new
        {
            dosya = KurulumGunlugu.DosyaDeseni,
            satirlar = KurulumGunlugu.SonSatirlar(200),
        }));

        // Kurulumu tamamlar: yetki, şema, yönetici hesabı, ayar dosyası, güvenlik duvarı ve servis.
        grup.MapPost("/tamamla", async (KurulumIstegi req, WindowsServiceController svc,
                                         GuvenlikDuvari fw, CancellationToken ct) =>
        {
            // The steps list is filled by TamamlaAsync and logged only after it returns, so even
            // an early return writes every step recorded so far.
            var adimlar = new List<Adim>();
            // ServisAdiCoz is called here just for the start log, where "(çakışma)" stands in when
            // no name can be chosen; TamamlaAsync resolves it again itself.
            KurulumGunlugu.Bilgi("kurulum başlatıldı: {Sunucu} / {Veritabani} — servis {Servis} — kapsam {Kapsam}",
                (req.Sunucu ?? "").Trim(), (req.Veritabani ?? "").Trim(), ServisAdiCoz(req, svc).isim ?? "(çakışma)",
                ErisimKapsami.Cozumle(req.Urls, req.Kapsam));
            var (ok, adresMesaji) = await TamamlaAsync(req, svc, fw, adimlar, ct);
            // Her adım günlüğe yazılır.
            foreach (var a in adimlar)
                KurulumGunlugu.Adim(a.Ad, a.Ok, a.Not);
            // ok is TamamlaAsync's result, so a run whose steps carry only warnings is still
            // logged as successful.
            KurulumGunlugu.Bilgi("kurulum bitti: {Sonuc}", ok ? "BAŞARILI" : "BAŞARISIZ");
            // adresMesaji is set only when the service restarts itself; the wizard can then follow
            // it to the waiting page.
            return Results.Json(new { ok, adimlar, adresMesaji });
        });
    }

    /// <summary>Kurulumun kullanacağı servis adı. <c>isim</c> null ise <c>neden</c> sebebi taşır.</summary>
    private static (string? isim, string neden) ServisAdiCoz(KurulumIstegi req, WindowsServiceController svc)
        => ServisAciklamasi.KurulumServisAdi(
            req.ServisAdi,
            OperatingSystem.IsWindows() ? ServisAciklamasi.KendiServisAdi() : null,
            svc.QueryBinPath,
            Environment.ProcessPath);

    /// <summary>
    /// Runs the install steps in order: input, password, service name, connection test, grant,
    /// schema, admin account, settings file, firewall, service, health. Each hard failure adds a
    /// failed Adim and returns (false, null). Steps that finished earlier stay done, for example
    /// the schema is already created when the admin password check fails.
    /// </summary>
    private static async Task<(bool ok, string? adresMesaji)> TamamlaAsync(
        KurulumIstegi req, WindowsServiceController svc, GuvenlikDuvari fw,
        List<Adim> adimlar, CancellationToken ct)
    {
        var sunucu = (req.Sunucu ?? "").Trim();
        var veritabani = (req.Veritabani ?? "").Trim();
        // Input is checked before anything touches SQL, so an empty server or database ends at the
        // "Girdi" step.
        if (sunucu.Length == 0 || veritabani.Length == 0)
        {
            adimlar.Add(new Adim("Girdi", false, "SQL sunucusu ve Logo veritabanı adı zorunludur."));
            return (false, null);
        }

        // Akıllı parola: 1) Wizard'dan gönderilmiş → 2) kayıtlı → 3) LOGODB.CFG.
        var parola = KayitliParola.Uygula(req.Parola, KayitliCs(), sunucu, req.Kullanici)
                     ?? LogoCfgOkuyucu.Parola(sunucu, req.Kullanici);
        // This connection string points at the chosen Logo database with a 20-second connect
        // timeout. It is the one later written to the settings file.
        var cs = SqlBaglanti.Olustur(sunucu, veritabani, req.Kullanici, parola, zamanAsimiSn: 20);

        // The name is resolved before any change is made, so a name conflict stops the install
        // before the database is touched.
        var (servisAdi, servisNeden) = ServisAdiCoz(req, svc);
        if (servisAdi is null)
        {
            adimlar.Add(new Adim("Servis adı", false, servisNeden));
            return (false, null);
        }

        // 1) Logo veritabanına bağlantıyı dene.
        try
        {
            // Opening the target database first proves the server, database and credentials before
            // anything is written.
            await using var con = new SqlConnection(cs);
            await con.OpenAsync(ct);
            adimlar.Add(new Adim("Bağlantı", true, $"{sunucu} / {veritabani} açıldı."));
        }
        catch (Exception ex)
        {
            adimlar.Add(new Adim("Bağlantı", false, ex.Message));
            return (false, null);
        }

        try
        {
            // The grant runs from master on the same credentials. The SQL comes from LogoYetkiSql
            // for the target database and the login found in cs.
            await using var con = new SqlConnection(SqlBaglanti.VeritabaniDegistir(cs, "master"));
            await con.OpenAsync(ct);
            // The command timeout is 60 seconds, well above the 20-second connect timeout, to
            // leave room for the grant itself.
            await using var cmd = new SqlCommand(LogoYetkiSql.UretBaglantiya(veritabani, cs), con)
            {
                CommandTimeout = 60,
            };
            await cmd.ExecuteNonQueryAsync(ct);
            // The success note says db_owner was granted; the actual SQL is whatever LogoYetkiSql
            // returns.
            adimlar.Add(new Adim("SQL yetkisi", true, $"{veritabani} → db_owner verildi."));
        }
        catch (Exception ex)
        {
            // Yetki verilemese de kurulum sürer; hesap zaten yetkiliyse sorun yoktur.
            adimlar.Add(new Adim("SQL yetkisi", true,
                $"UYARI: yetki verilemedi ({ex.Message}). Kullanılan hesap zaten yetkiliyse sorun değil."));
        }

        // 2) Şema, Logo klasörü ayarı ve yönetici hesabı.
        try
        {
            // The schema and every later write go through a SqlHelper bound to the Logo database
            // connection.
            var sql = new SqlHelper(new DbOptions { ConnectionString = cs });
            new SchemaInitializer(sql)
                .EnsureCreated();
            // EnsureCreated runs before the config write and the account setup below, because both
            // of them use the tables it creates.
            adimlar.Add(new Adim("Şema", true, "TCMBKUR_* tabloları hazır."));

            // The Logo folder is saved only when one was given; an empty value leaves any stored
            // setting as it is.
            var klasor = (req.LogoKlasor ?? "").Trim();
            if (klasor.Length > 0)
            {
                new ConfigStore(sql)
                    .Set("Logo.Klasor", klasor);
                adimlar.Add(new Adim("Logo klasörü", true, klasor));
            }

            // Parola verildiyse yönetici hesabına uygulanır; boşsa varsayılan hesap (admin/admin) oluşturulur.
            try
            {
                // Account errors are caught apart from schema errors, so a failing account only
                // adds a warning step and the install goes on.
                var hesap = new AppUserRepository(sql);
                var parolaKurulum = (req.YoneticiParola ?? "").Trim();
                if (parolaKurulum.Length > 0)
                {
                    // The length check uses Kurtarma.EnAzParolaUzunlugu, the same rule as the
                    // recovery page. A short password is the one account problem that stops the
                    // install.
                    if (parolaKurulum.Length < Kurtarma.EnAzParolaUzunlugu)
                    {
                        adimlar.Add(new Adim("Yönetici hesabı", false,
                            "Yönetici parolası en az 8 karakter olmalıdır."));
                        return (false, null);
                    }
                    // A given password is set on the "admin" user through the recovery code path.
                    Kurtarma.Uygula(hesap, "admin", parolaKurulum);
                    adimlar.Add(new Adim("Yönetici hesabı", true,
                        "“admin” hazır — belirlediğiniz parola ile giriş yapın."));
                }
                else
                {
                    // Without a password, SeedIfEmpty creates the default account, and the step
                    // note shows the first login as admin / admin.
                    new UserSeeder(hesap).SeedIfEmpty();
                    adimlar.Add(new Adim("Yönetici hesabı", true,
                        "“admin” hazır — ilk giriş: admin / admin"));
                }
            }
            catch (Exception kex)
            {
                // Hesap hatası kurulumu durdurmaz; kurtarma sayfası yol gösterir.
                adimlar.Add(new Adim("Yönetici hesabı", true,
                    $"UYARI: hesap oluşturulamadı ({kex.Message}). Giriş yapamazsanız sunucuda /kurtarma adresini açın."));
            }
        }
        catch (Exception ex)
        {
            // Any error from the schema step or the Logo folder write ends up here and stops the
            // install.
            adimlar.Add(new Adim("Şema", false, ex.Message));
            return (false, null);
        }

        // 3) Ayar dosyası.
        try
        {
            // The settings file is written only after the database work succeeded, so a failed
            // install does not leave a saved connection to a database that was never set up. Yaz's
            // return text becomes the step note.
            var kaynak = AyarBaglantiKomutu.Yaz(cs);
            adimlar.Add(new Adim("Ayar dosyası", true, kaynak));
        }
        catch (Exception ex)
        {
            adimlar.Add(new Adim("Ayar dosyası", false, ex.Message));
            return (false, null);
        }

        // 4) Dinleme adresi: erişim kapsamından (localhost / ağdaki makineler) + port.
        var urls = ErisimKapsami.Cozumle(req.Urls, req.Kapsam);
        // Scope and port are both read from the resolved URL value, which is also the value
        // written to the service command line.
        var kapsam = ErisimKapsami.Coz(urls);
        var port = ErisimKapsami.Port(urls);

        // 5) Güvenlik duvarı kuralı.
        var (fwOk, fwMesaj) = fw.Uygula(kapsam, port);
        // The firewall step is always marked OK; on failure its message only gets an "UYARI:"
        // prefix.
        adimlar.Add(new Adim("Güvenlik duvarı", true, fwOk ? fwMesaj : $"UYARI: {fwMesaj}"));

        if (kapsam == ErisimTuru.YerelAg)
        {
            // Network access info is added only for the YerelAg scope. With no detected addresses,
            // the note falls back to a generic hint with the port.
            var baglantilar = AgAdresleri.Baglantilar(port);
            adimlar.Add(new Adim("Ağ erişimi", true,
                (baglantilar.Length == 0
                    ? $"Ağdaki makineler bu sunucunun IP adresini ve {port} portunu kullanır."
                    : "Ağdaki makineler: " + string.Join(" · ", baglantilar))
                + "  " + TcmbKur.App.Auth.CerezGuvenligi.AcikMetinUyarisi(urls)));
        }

        // 6) Servis — yoksa kur; varsa dinleme adresini yaz ve yeniden başlat.
        try
        {
            // For an installed service, the listen address on its command line is updated first,
            // then it is restarted below. For a missing service, it is installed with the URLs
            // built into its command line.
            var durum = svc.Query(servisAdi);
            if (durum != ServiceState.NotInstalled)
            {
                // Servis zaten kuruluysa mevcut komut satırındaki dinleme adresini güncelle.
                var mevcutYol = svc.QueryBinPath(servisAdi);
                // RewriteUrls returning null is read as "already has these URLs", which gives the
                // no-change step.
                var yeniYol = WindowsServiceController.RewriteUrls(mevcutYol, urls);
                if (mevcutYol is null)
                {
                    adimlar.Add(new Adim("Dinleme adresi", true,
                        $"UYARI: {servisAdi} servisinin komut satırı okunamadı; dinleme adresi değiştirilemedi."));
                }
                else if (yeniYol is null)
                {
                    adimlar.Add(new Adim("Dinleme adresi", true, $"{urls} — değişiklik yok."));
                }
                else
                {
                    // A failed reconfigure is recorded as a step with the output of the tool, but
                    // the restart is still attempted.
                    var cfg = svc.Reconfigure(servisAdi, yeniYol);
                    adimlar.Add(new Adim("Dinleme adresi", cfg.Success,
                        cfg.Success ? $"{urls} olarak güncellendi (yeniden başlatmada geçerli olur)."
                                    : $"UYARI: {(cfg.StdOut + cfg.StdErr).Trim()}"));
                }
            }

            if (durum == ServiceState.NotInstalled)
            {
                // A missing process path throws here; the catch below records it as a failed
                // "Servis" step.
                var exe = Environment.ProcessPath
                    ?? throw new InvalidOperationException("Çalıştırılabilir yol tespit edilemedi.");
                // The new service's command line runs the current executable with the chosen URLs.
                var result = svc.Install(new ServiceDefinition(
                    servisAdi,
                    WindowsServiceController.BuildBinPath(exe, urls),
                    "ERP TcmbKur - Logo ERP TCMB Kur Servisi",
                    "Logo ERP için TCMB kur servisi: günlük döviz kurlarını indirir, Logo kur tablolarına yazar, e-posta ile raporlar. Blazor yönetim paneli.",
                    urls));
                adimlar.Add(new Adim("Servis kurulumu", result.Success,
                    result.Success ? servisAdi : (result.StdOut + result.StdErr).Trim()));
                // A failed install stops here, before any start is attempted.
                if (!result.Success) return (false, null);

                // Yeni kurulum: servis durmuş halde gelir; şimdi başlat.
                svc.Start(servisAdi);
            }
            else if (ServisBekleme.IsSelfHosted())
            {
                // Sihirbaz bu servisin içinde çalışıyorsa yeniden başlatma ayrı süreçte yapılır;
                // tarayıcı bekleme sayfasına yönlendirilir.
                ServisBekleme.Calistir(Calsalor.Blazor.Servis.CalsalorAyrikServisKomutu.Islem.YenidenBaslat, servisAdi);
                // The self-restart happens in a separate process, so this returns success at once,
                // without the health check, and hands back the waiting page address.
                adimlar.Add(new Adim("Servis", true,
                    $"{servisAdi} yeniden başlatılıyor — panel birkaç saniye içinde açılacak."));
                // The waiting page is built for the restart action, returns to "/" afterwards, and
                // is told the service name.
                return (true, ServisBekleme.Sayfa(
                    Calsalor.Blazor.Servis.CalsalorAyrikServisKomutu.Islem.YenidenBaslat,
                    "/", servisAdi));
            }
            else
            {
                // When the wizard runs outside the service, the restart happens right here and the
                // health check follows.
                svc.Restart(servisAdi);
                adimlar.Add(new Adim("Servis", true, $"{servisAdi} yeniden başlatıldı."));
            }
        }
        catch (Exception ex)
        {
            // Any exception from the query, reconfigure, install, start or restart ends the
            // install as a failed "Servis" step.
            adimlar.Add(new Adim("Servis", false, ex.Message));
            return (false, null);
        }

        // 7) Uygulamanın ayağa kalkıp hazır olduğunu doğrula.
        var (saglikOk, saglikMesaj) = await SaglikBekleAsync(urls, ct);
        // The install's final result is the health result. No redirect address is returned on this
        // path.
        adimlar.Add(new Adim("Sağlık", saglikOk, saglikMesaj));
        // The wizard stays on its own page here, because it is not running inside the service
        // being restarted.
        return (saglikOk, null);
    }

    /// <summary>
    /// Servisin /healthz ucunu 2 sn arayla en fazla 30 kez yoklar.
    /// </summary>
    private static async Task<(bool ok, string mesaj)> SaglikBekleAsync(string urls, CancellationToken ct)
    {
        // Çok adresli değerlerden tek bir yoklama adresi seçilir.
        var yoklamaAdresi = ErisimKapsami.YoklamaAdresi(urls);
        // The trailing slash is removed so that "/healthz" can be appended without a double slash.
        var adres = yoklamaAdresi.TrimEnd('/');
        // Each try is limited to 5 seconds, and a 2-second pause follows every try. The worst case
        // is about 30 × (5 + 2) = 210 seconds.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        // Keeps the last failure (an HTTP status with body, or an exception message) as the result
        // when all tries fail.
        var son = "yanıt yok";
        for (var i = 0; i < 30 && !ct.IsCancellationRequested; i++)
        {
            try
            {
                // A cancelled request throws into the catch below, and the delay that follows then
                // sees the cancellation and leaves the loop.
                var yanit = await http.GetAsync(adres + "/healthz", ct);
                var govde = await yanit.Content.ReadAsStringAsync(ct);
                // Any 2xx reply counts as ready; the status and body go into the step note.
                if (yanit.IsSuccessStatusCode)
                    return (true, $"{adres}/healthz → {(int)yanit.StatusCode} {govde}");
                son = $"HTTP {(int)yanit.StatusCode}: {govde}";
            }
            catch (Exception ex)
            {
                son = ex.Message;
            }

            // Cancellation during the pause ends polling early and returns the last failure.
            try { await Task.Delay(TimeSpan.FromSeconds(2), ct); }
            catch (OperationCanceledException) { break; }
        }
        // If every try fails or the request is cancelled, the most recent reason is returned with
        // ok false.
        return (false, son);
    }

    /// <summary>
    /// Time limit for each server in the Logo database scan, applied through CancelAfter on a
    /// linked token.
    /// </summary>
    private static readonly TimeSpan SorguSuresi = TimeSpan.FromSeconds(60);
}
