/*
 * Runs the rate import end to end against servers started per test: an in-process SQL Server
 * (TdsSunucu) loaded with the logo-ornek.sql script as LOGO_DB, a TcmbVekili serving bulletins
 * from the bultenler folder, and a netDumbster SMTP server. xUnit calls InitializeAsync before
 * each test and DisposeAsync after it. Servisler builds the program's real registration over these
 * servers, creating the TCMBKUR database first. The first test drives KurWorker on a timer and
 * checks that a setting changed after startup is the one the recorded run uses. The second calls
 * the import directly and checks the archive, the Logo tables and the sent mail.
 */
using Erp.Tcmb;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using netDumbster.smtp;
using SqlServerStandIn;
using TcmbKur.App.DependencyInjection;
using TcmbKur.App.Setup;
using TcmbKur.Core.Data;
using TcmbKur.Core.Data.Config;
using TcmbKur.Core.Kur;
using TcmbKur.Core.Logo;
using TcmbKur.Core.Net;
using TcmbStub;

namespace TcmbKur.App.Tests;

/// <summary>
/// Kur aktarımı uçtan uca, servisler programdaki gibi (AddTcmbKur) kurulmuş: lisans denetiminden sonrası
/// (LisansliAsync); bülten TCMB stand-in'inden programın vekil ayarıyla, arşiv ve Logo örneği SQL Server
/// stand-in'inde, e-posta KurMailService ile süreç içi SMTP sunucusuna.
/// </summary>
public sealed class KurAktarimUcUcaTests : IAsyncLifetime
{
    /// <summary>
    /// Each test instance gets its own temp folder, which is handed to TdsSunucu and deleted in
    /// DisposeAsync.
    /// </summary>
    private readonly string _klasor = Directory.CreateTempSubdirectory("ucuca-").FullName;
    private TdsSunucu _sql = null!;
    private TcmbVekili _vekil = null!;
    private SimpleSmtpServer _smtp = null!;

    public Task InitializeAsync()
    {
        _sql = new TdsSunucu(_klasor, "sa", "UcUca.Parola1", 0);
        // OrnekDosya finds the sample script; the second test writes into this database and reads
        // it back.
        _sql.Yukle("LOGO_DB", OrnekDosya());
        _vekil = TcmbVekili.Baslat(Path.Combine(AppContext.BaseDirectory, "bultenler"));
        _smtp = SimpleSmtpServer.Start();
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        _smtp.Dispose();
        await _vekil.DisposeAsync();
        // Pooled SqlClient connections are dropped before the server is disposed, so no pooled
        // connection still points at it.
        SqlConnection.ClearAllPools();
        _sql.Dispose();
        // Only IOException is swallowed, so a file still in use does not fail teardown; other
        // exception types still propagate.
        try { Directory.Delete(_klasor, true); } catch (IOException) { }
    }

    /// <summary>
    /// Walks up from the test binary folder through each parent until one contains
    /// stubs/SqlServer/logo-ornek.sql. If the root is passed without a match, it throws
    /// FileNotFoundException.
    /// </summary>
    private static string OrnekDosya()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (Path.Combine(d.FullName, "stubs", "SqlServer", "logo-ornek.sql") is var f && File.Exists(f)) return f;
        throw new FileNotFoundException("logo-ornek.sql");
    }

    /// <summary>Programın servisleri (AddTcmbKur), veritabanı stand-in'de kurulmuş.</summary>
    private ServiceCollection Servisler()
    {
        // Program.CreateDatabaseIfPossible'ın master'a gönderdiği deyim
        new SqlHelper(new DbOptions(_sql.BaglantiDizesi())).Execute("IF DB_ID(N'TCMBKUR') IS NULL CREATE DATABASE [TCMBKUR]");
        // An empty configuration is enough because the connection string is passed directly
        // through KurulumDurumu.Coz. Runtime settings are written later through RuntimeSettings.
        var cfg = new ConfigurationBuilder().Build();
        var sc = new ServiceCollection();
        sc.AddLogging().AddSingleton<IConfiguration>(cfg).AddTcmbKur(cfg, KurulumDurumu.Coz(_sql.BaglantiDizesi("TCMBKUR")));
        // Makinenin anahtar halkası yerine bellekte bir halka.
        sc.AddSingleton<IDataProtectionProvider>(new EphemeralDataProtectionProvider());
        // Returned unbuilt so a test can add registrations before building the provider, as the
        // second test does with ITcmbClient.
        return sc;
    }

    [Fact]
    public async Task Zamanlayici_her_calismada_o_anki_ayarlarin_hedef_gununu_kullanir()
    {
        // await using disposes the provider, and the singletons it created, when the test ends.
        await using var sp = Servisler().BuildServiceProvider();
        sp.GetRequiredService<SchemaInitializer>().EnsureCreated();
        var ayar = sp.GetRequiredService<RuntimeSettings>();
        ayar.SetSecret("Logo.ConnectionString", _sql.BaglantiDizesi("LOGO_DB"));
        // Interval mode every minute, with RunAtStart and KontrolAktif off. HedefOfset starts at
        // 0, so a run that kept the startup value would record today rather than tomorrow.
        foreach (var (k, v) in new[] { ("Kur.Firmalar", "3"), (KurAyarKeys.Mode, "Interval"), (KurAyarKeys.IntervalMinutes, "1"),
            (KurAyarKeys.RunAtStart, "false"), (KurAyarKeys.KontrolAktif, "false"), (KurAyarKeys.HedefOfset, "0") })
            ayar.SetString(k, v);
        // ActivatorUtilities supplies KurWorker's constructor dependencies from the built provider
        // without the worker being registered.
        var worker = ActivatorUtilities.CreateInstance<TcmbKur.App.Worker.KurWorker>(sp);
        await worker.StartAsync(default);
        // The worker plans its first run after its 5 s start delay; "Hedef gün = Yarın" is saved after that.
        await Task.Delay(TimeSpan.FromSeconds(10));
        // This change after startup is what the test checks: the run recorded afterwards must
        // carry today plus one day.
        ayar.SetString(KurAyarKeys.HedefOfset, "1");

        var arsiv = sp.GetRequiredService<KurArsivRepository>();
        // Polls once a second for up to 100 s until the archive has a run. If none appears, the
        // loop ends and the NotNull assertion below fails.
        var bitis = DateTime.UtcNow.AddSeconds(100);
        while (arsiv.SonCalisma() is null && DateTime.UtcNow < bitis) await Task.Delay(1000);
        await worker.StopAsync(default);

        // The licence stand-in refuses, but the run is recorded with its target day.
        var calisma = arsiv.SonCalisma();
        Assert.NotNull(calisma);
        // Expected value is local today plus 1, matching the offset written above.
        Assert.Equal(DateOnly.FromDateTime(DateTime.Now).AddDays(1), calisma.HedefTarih);
    }

    [Fact]
    public async Task Lisans_sonrasi_calisma_vekilden_ceker_arsivler_Logo_ornegine_yazar_ve_postalar()
    {
        // The ITcmbClient added below is registered after AddTcmbKur's registrations, so
        // GetRequiredService returns this one.
        var sc = Servisler();
        // Programın TCMB istemcisi gibi (vekil: AyarliVekil); yalnız stand-in'in test CA'sına güvenilir.
        sc.AddSingleton<ITcmbClient>(sp =>
        {
            // Proxy choice is left to the program's AyarliVekil. The settings written below set
            // the VekilSunucu mode and point its address at TcmbVekili.
            var el = new SocketsHttpHandler { UseProxy = true, Proxy = sp.GetRequiredService<AyarliVekil>() };
            // Certificate checks for this handler only are handed to TcmbVekili.Dogrula with the
            // certificate and its policy errors.
            el.SslOptions.RemoteCertificateValidationCallback = (_, c, _, e) => _vekil.Dogrula(c, e);
            // The 10 s timeout makes a stuck request fail the test instead of hanging it.
            return new TcmbHttpClient(new HttpClient(el) { Timeout = TimeSpan.FromSeconds(10) });
        });
        await using var sp = sc.BuildServiceProvider();
        sp.GetRequiredService<SchemaInitializer>().EnsureCreated();
        var ayar = sp.GetRequiredService<RuntimeSettings>();
        ayar.SetSecret("Logo.ConnectionString", _sql.BaglantiDizesi("LOGO_DB"));
        // These settings must be written before IKurAyarSaglayici.Oku takes its snapshot below.
        // Firm 3, USD and EUR only, a five-day look-back, and mail to the local SMTP port with no
        // transport security.
        foreach (var (k, v) in new[]
        {
            (VekilSunucu.AnahtarMod, "elle"), (VekilSunucu.AnahtarAdres, _vekil.Adres),
            ("Kur.Firmalar", "3"), ("Kur.Kodlar", "USD,EUR"), ("Kur.LookbackDays", "5"),
            ("Smtp.Host", "127.0.0.1"), ("Smtp.Port", _smtp.Configuration.Port.ToString()), ("Smtp.Guvenlik", "yok"),
            ("Smtp.FromAddress", "tcmbkur@example.com"), ("Mail.Aktif", "true"), ("Mail.Alicilar", "muhasebe@example.com"),
        })
            ayar.SetString(k, v);
        var arsiv = sp.GetRequiredService<KurArsivRepository>();
        var hedef = new DateOnly(2025, 3, 14);
        var istek = new KurCalismaIstegi(hedef, KurCalismaTetik.Elle, "ali");

        // CalismaBaslat opens the run row first. Its id, the same request and the current settings
        // snapshot are then passed to the import.
        var s = await sp.GetRequiredService<KurImportService>().LisansliAsync(arsiv.CalismaBaslat(istek), istek,
            sp.GetRequiredService<IKurAyarSaglayici>().Oku(), default);

        // The assertion message is the summary's error text, so a failed import shows its cause.
        Assert.True(s.Basarili, s.Ozet.Hata);
        // Cuma hedefine bir önceki günün (13.03) bülteni; arşivde bülten ve çalışma kaydı.
        Assert.Equal("2025/51", arsiv.BultenGetir(new DateOnly(2025, 3, 13))!.BultenNo);
        var kayit = arsiv.CalismaGetir(s.CalismaId)!;
        // Four rows were added: the two codes, each written to both tables checked next.
        Assert.Equal(("Tamam", "Gönderildi", 4), (kayit.DurumAyrinti, kayit.MailDurumu, kayit.Eklenen));
        // Firma 3 günlük kur kullanır: firmanın tablosu ve genel tablo, ikişer satır.
        Assert.Equal(["LG_EXCHANGE_003:2", "L_DAILYEXCHANGES:2"], arsiv.YazimlariGetir(s.CalismaId, true)
            .GroupBy(y => y.Tablo).Select(g => $"{g.Key}:{g.Count()}").Order(StringComparer.Ordinal));

        // Logo örneğinde firma 3'ün tablosu: döviz alış RATES1'e.
        await using (var con = new SqlConnection(_sql.BaglantiDizesi("LOGO_DB")))
        {
            await con.OpenAsync();
            await using var cmd = new SqlCommand(
                "SELECT CRTYPE, RATES1 FROM dbo.LG_EXCHANGE_003 WHERE DATE_ = @d ORDER BY CRTYPE", con);
            // LogoDate.ToInt converts the target day to the integer form that DATE_ is compared
            // against.
            cmd.Parameters.AddWithValue("@d", LogoDate.ToInt(hedef));
            await using var r = await cmd.ExecuteReaderAsync();
            var satirlar = new List<(int, double)>();
            while (await r.ReadAsync()) satirlar.Add((Convert.ToInt32(r[0]), Convert.ToDouble(r[1])));
            // Two rows in ascending CRTYPE order, one per requested code, compared as exact
            // doubles.
            Assert.Equal([(1, 36.52), (20, 39.82)], satirlar);
        }

        // Exactly one mail is expected. Its subject must carry the target day in dd.MM.yyyy form
        // and the bulletin number.
        var posta = Assert.Single(_smtp.ReceivedEmail);
        Assert.Equal("muhasebe@example.com", posta.ToAddresses[0].ToString());
        Assert.Contains("14.03.2025", posta.Subject);
        Assert.Contains("2025/51", posta.Subject);
    }
}
