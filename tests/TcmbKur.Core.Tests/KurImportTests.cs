/*
 * Tests the rate import, the daily check and the run scheduling by driving KurImportService and
 * KurKontrolService against a local TCMB stub (TcmbVekili) that serves bulletin XML files. The
 * archive, the Logo writer, the run mailer and the license gate are in-memory fakes. Each test
 * builds a Dunya, which sends the real TcmbHttpClient through a manual proxy decision pointing at
 * the stub and fixes the clock with SabitSaat. The fakes record writes, archived bulletins, run
 * summaries and mail statuses for the asserts. A fresh stub starts in InitializeAsync and is
 * disposed in DisposeAsync. The SMTP server is static and shared, so the check test clears its
 * inbox first.
 */
using System.Net;
using Erp.Tcmb;
using Microsoft.Extensions.Logging.Abstractions;
using netDumbster.smtp;
using TcmbKur.Core;
using TcmbKur.Core.Data.Config;
using TcmbKur.Core.Kur;
using TcmbKur.Core.Lisans;
using TcmbKur.Core.Logo;
using TcmbKur.Core.Mail;
using TcmbKur.Core.Net;
using TcmbKur.Core.Scheduling;
using TcmbKur.Core.Security;
using TcmbStub;

namespace TcmbKur.Core.Tests;

/// <summary>Kur aktarımı, günlük kontrol ve zamanlama. TCMB sitesi yerine stubs/Tcmb vekili.</summary>
public sealed class KurImportTests : IAsyncLifetime
{
    /// <summary>
    /// Folder of bulletin XML files next to the test binaries. Tests that need changed data copy
    /// files from here into a temporary folder and start their own stub on it.
    /// </summary>
    private static readonly string Bultenler = Path.Combine(AppContext.BaseDirectory, "bultenler");
    private TcmbVekili _vekil = null!;
    /// <summary>
    /// Static, so one server is started for the whole class and every test's received mail lands in
    /// the same inbox.
    /// </summary>
    private static readonly SimpleSmtpServer Smtp = SimpleSmtpServer.Start();

    public Task InitializeAsync()
    {
        // A new stub for each test, serving the shared bulletin folder.
        _vekil = TcmbVekili.Baslat(Bultenler);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync() => await _vekil.DisposeAsync();

    // ---- Zamanlama

    [Theory]
    [InlineData(ScheduleMode.Interval, 45, 6, 0, "2025-03-12 10:00", "2025-03-12 10:45")]
    [InlineData(ScheduleMode.Daily, 60, 6, 30, "2025-03-12 05:00", "2025-03-12 06:30")]
    [InlineData(ScheduleMode.Daily, 60, 6, 30, "2025-03-12 06:30", "2025-03-13 06:30")]
    [InlineData(ScheduleMode.Weekly, 60, 6, 0, "2025-03-12 10:00", "2025-03-17 06:00")] // Çarşamba → Pazartesi
    [InlineData(ScheduleMode.Weekly, 60, 6, 0, "2025-03-17 05:00", "2025-03-17 06:00")]
    [InlineData(ScheduleMode.Monthly, 60, 6, 0, "2025-03-01 07:00", "2025-04-01 06:00")]
    public void Zamanlama_HerBicimdeSonrakiCalisma(ScheduleMode mod, int aralik, int saat, int dakika,
        string simdi, string beklenen)
    {
        // Traced cases: Daily at exactly 06:30 expects the next day, so a time equal to now is not
        // "next". Weekly from Wednesday 12 March 10:00 lands on Monday 17 March 06:00, and Monday
        // 05:00 stays on the same day. Monthly from 1 March 07:00 is already past 06:00, so it
        // moves to 1 April.
        var a = new KurAyarlari { Mode = mod, IntervalMinutes = aralik, Hour = saat, Minute = dakika };
        Assert.Equal(DateTime.Parse(beklenen), KurZamanlama.Sonraki(KurZamanlama.Zamanlama(a), DateTime.Parse(simdi)));
    }

    [Fact]
    public void Zamanlama_AylikGunKisaAydaSonGune()
    {
        // Per the test name, 31 is the requested day of the month. February 2025 has 28 days, so a
        // run asked for on day 31 is expected on 28 February at 06:00.
        var z = KurZamanlama.Ayar(ScheduleMode.Monthly, 0, 6, 0, 1, 31);
        Assert.Equal(new DateTime(2025, 2, 28, 6, 0, 0), KurZamanlama.Sonraki(z, new DateTime(2025, 2, 10)));
    }

    // ---- Aktarım (lisans denetiminden sonrası)

    [Fact]
    public async Task HaftaSonuHedefi_CumaBulteniniYazarArsivlerPostalar()
    {
        // Uses Dunya's default clock, Monday 17 March 2025 09:00. The target is Sunday 16 March,
        // so the expected bulletin is Friday 14 March, number 2025/52, with a warning that names
        // that date.
        var d = new Dunya(_vekil, Ayar());
        var s = await d.Servis.LisansliAsync(Guid.NewGuid(), Istek("2025-03-16"), d.Ayar.Oku(), default);

        Assert.True(s.Basarili, s.Ozet.Hata);
        Assert.Equal(new DateOnly(2025, 3, 14), s.Ozet.BultenTarihi);
        Assert.Equal("2025/52", s.Ozet.BultenNo);
        Assert.Contains(s.Ozet.Uyarilar, u => u.Metin.Contains("14.03.2025"));
        Assert.Equal("Gönderildi", s.MailDurumu);
        // Exactly one bulletin is archived, and it is the Friday one rather than anything dated on
        // the weekend target.
        Assert.Equal(new DateOnly(2025, 3, 14), Assert.Single(d.Arsiv.Bultenler).Bulten.Tarih);

        // One write request carries the target date (16 March), not the bulletin date, and has the
        // configured firm and the codes in configured order.
        var istek = Assert.Single(d.Yazici.Yazimlar);
        Assert.Equal(new DateOnly(2025, 3, 16), istek.HedefTarih);
        Assert.Equal([3], istek.FirmaNolari);
        Assert.Equal(["USD", "JPY"], istek.Kurlar.Select(k => k.Kod));
        // JPY 100 birim için verilir; BirimeBol ile tek birime, eşleştirme DS,DA,ES,EA.
        var jpy = istek.Kurlar[1];
        // Values are rounded to five decimals so floating-point noise from the division does not
        // fail the comparison.
        Assert.Equal([0.24781, 0.24621, 0.24921, 0.24471], new[] { jpy.Rates1, jpy.Rates2, jpy.Rates3, jpy.Rates4 }
            .Select(x => Math.Round(x, 5)));
        // The fake writer returns one record per currency, so two are stored. A null diagnosis
        // marks success, and the mail status is kept per run id.
        Assert.Equal(2, d.Arsiv.Yazimlar[s.CalismaId]);
        Assert.Null(d.Arsiv.Bitenler[s.CalismaId].Tani);
        Assert.Equal("Gönderildi", d.Arsiv.Mailler[s.CalismaId]);
    }

    /// <summary>
    /// Each case gives target, lookback days, whether the stub is reachable, the Logo connection
    /// string and the expected diagnosis. A 2-day lookback from 10 March reaches only the weekend,
    /// a closed port gives Erisilemedi, and an empty connection string gives Yapilandirma.
    /// </summary>
    [Theory]
    [InlineData("2025-03-10", 2, true, "x", KurTaniTuru.BultenYok)]     // 09–08.03: bülten yok
    [InlineData("2025-03-13", 5, false, "x", KurTaniTuru.Erisilemedi)]  // vekil kapalı
    [InlineData("2025-03-13", 5, true, "", KurTaniTuru.Yapilandirma)]   // Logo bağlantısı yok
    public async Task BasarisizCalismaNedeniyleBiter(string hedef, int geri, bool vekilAcik, string logo,
        KurTaniTuru tani)
    {
        // Binds port 0 to get a free loopback port, then stops listening, so the proxy address
        // built from it should refuse connections.
        var kapali = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        kapali.Start();
        var bosPort = ((IPEndPoint)kapali.LocalEndpoint).Port;
        kapali.Stop();
        var d = new Dunya(_vekil, Ayar(geri: geri, logo: logo), vekilAdresi: vekilAcik ? null : $"http://127.0.0.1:{bosPort}");

        var s = await d.Servis.LisansliAsync(Guid.NewGuid(), Istek(hedef), d.Ayar.Oku(), default);

        // On failure nothing is written and no bulletin is archived, yet the run mail is still
        // sent and its status recorded.
        Assert.False(s.Basarili);
        Assert.Equal(tani, d.Arsiv.Bitenler[s.CalismaId].Tani);
        Assert.Empty(d.Yazici.Yazimlar);
        Assert.Empty(d.Arsiv.Bultenler);
        Assert.Equal("Gönderildi", d.Arsiv.Mailler[s.CalismaId]);
    }

    [Fact]
    public async Task ErkenCekimEngellenir()
    {
        // 13.03 10:00'da 14.03 hedefi (aynı gün bülteni) için 14.03 bülteni henüz ilan edilmemiştir;
        // vekil en çok 13.03'ü verirken çalışma yazmadan BultenYok ile biter.
        var klasor = Directory.CreateTempSubdirectory("tcmb-").FullName;
        // Only the 13 March file is copied, so the stub cannot serve the 14 March bulletin
        // whatever the clock says.
        File.Copy(Path.Combine(Bultenler, "13032025.xml"), Path.Combine(klasor, "13032025.xml"));
        await using var vekil = TcmbVekili.Baslat(klasor);
        // The clock is 13 March 10:00 and same-day mode is on, which makes 14 March the bulletin
        // the target needs.
        var d = new Dunya(vekil, Ayar(ayniGun: true), new DateTime(2025, 3, 13, 10, 0, 0));

        var s = await d.Servis.LisansliAsync(Guid.NewGuid(), Istek("2025-03-14"), d.Ayar.Oku(), default);

        Assert.Equal(KurTaniTuru.BultenYok, s.Ozet.Tani);
        Assert.Contains("Erken çekim", s.Ozet.Hata);
        Assert.Null(s.Bulten); // posta "indirildi ama Logo'ya aktarılamadı" demesin
        Assert.Empty(d.Yazici.Yazimlar);
        Directory.Delete(klasor, true);
    }

    [Fact]
    public async Task LisansRetEdilir_SurerkenIkinciCalismaReddedilir()
    {
        var d = new Dunya(_vekil, Ayar());
        // Not awaited. The run blocks inside ReddedenKapi.RequireAsync, and awaiting Soruldu
        // ensures it is in progress before the asserts.
        var ilk = d.Servis.CalistirAsync(Istek("2025-03-13"));
        await d.Kapi.Soruldu.Task;

        // While the first run holds the gate, both the scheduled-style and the manual entry points
        // throw instead of queuing.
        Assert.True(d.Servis.Calisiyor);
        await Assert.ThrowsAsync<InvalidOperationException>(() => d.Servis.CalistirAsync(Istek("2025-03-12")));
        await Assert.ThrowsAsync<InvalidOperationException>(() => d.Servis.ElleCalistirAsync("ali"));

        // Releasing the gate makes it throw LicenseException. The run ends with the Lisans
        // diagnosis, and the single summary shows the rejected attempts left no record.
        d.Kapi.Birak.SetResult();
        var s = await ilk;
        Assert.False(d.Servis.Calisiyor);
        Assert.Equal(KurTaniTuru.Lisans, d.Arsiv.Bitenler[s.CalismaId].Tani);
        Assert.Single(d.Arsiv.Bitenler);
        Assert.Empty(d.Arsiv.Bultenler);
        Assert.Empty(d.Yazici.Yazimlar);
    }

    [Theory]
    [InlineData("2025-03-12 10:00", 0, false, "2025-03-12", "2025-03-12")]
    [InlineData("2025-03-14 16:00", 0, false, "2025-03-14", "2025-03-17")] // Cuma ilanı Pazartesi'ye dek
    [InlineData("2025-03-12 10:00", 1, false, "2025-03-13", "2025-03-13")]
    [InlineData("2025-03-15 10:00", 0, true, "2025-03-15", "2025-03-15")]
    public void ElleHedefAraligi_YayimlanmisBultenlereGore(string simdi, int ofset, bool ayniGun, string bas, string bit)
    {
        // Traced cases: on Friday 14 March 16:00 the range runs to Monday 17 March. An offset of 1
        // moves 12 March to 13 March. With same-day mode on Saturday 15 March, the range is just
        // that day.
        var d = new Dunya(_vekil, Ayar(ofset: ofset, ayniGun: ayniGun), DateTime.Parse(simdi));
        Assert.Equal((DateOnly.Parse(bas), DateOnly.Parse(bit)), d.Servis.ElleHedefAraligi());
    }

    // ---- Günlük kontrol

    [Theory]
    [InlineData(false, false, "USD,JPY")]
    [InlineData(true, true, "USD,JPY")]
    public async Task Kontrol_EksikKurlariBildirir(bool eksikseCek, bool cekimDenendi, string kodlar)
    {
        // The fake Logo check reports USD missing. The gate is released at once, so any fetch the
        // check starts fails at the license step instead of waiting.
        var d = new Dunya(_vekil, Ayar(eksikseCek: eksikseCek, kodlar: kodlar));
        d.Yazici.Eksik = ["USD"];
        d.Kapi.Birak.SetResult();
        // The server is shared by the class, so earlier mail is cleared before counting.
        Smtp.ClearReceivedEmail();

        var k = await d.Kontrol.CalistirAsync(new DateOnly(2025, 3, 13), "ali");

        Assert.Equal("Eksik", k.Durum);
        Assert.Equal(1, k.Logo.EksikSayisi);
        Assert.Equal(kodlar, string.Join(",", k.Logo.Tablolar[0].Beklenen));
        Assert.Equal("Gönderildi", k.MailDurumu);
        // The check result object itself is stored in the archive, which also serves as the mail
        // ledger.
        Assert.Same(k, Assert.Single(d.Arsiv.Kontroller));
        // Kontrol raporu ürünün SMTP göndericisiyle süreç içi SMTP sunucusuna gider.
        var posta = Assert.Single(Smtp.ReceivedEmail);
        // This mail goes through MailKitEmailSender with the SMTP settings set in Dunya, not
        // through SahteMailci.
        Assert.Equal("muhasebe@example.com", posta.ToAddresses[0].ToString());
        Assert.Contains("13.03.2025: 1 eksik kur", posta.Subject);
        Assert.Contains("USD", posta.Data);
        // Çekim lisans denetiminde reddedilir: neden kontrolün uyarısında kalır.
        Assert.Equal(cekimDenendi, d.Arsiv.Bitenler.Values.Any(o => o.Tani == KurTaniTuru.Lisans));
        Assert.Equal(cekimDenendi, k.Logo.Uyarilar.Any(u => u.Metin.StartsWith("Eksik kurlar çekilemedi")));
    }

    [Fact]
    public async Task Kontrol_SecimBossaAktarimGibiXdrBeklenmez()
    {
        // Seçim boş: 13.03 hedefinin bülteninde (12.03, XDR eklenmiş) aktarımın yazdığı kodlar beklenir; XDR değil.
        var klasor = Directory.CreateTempSubdirectory("tcmb-").FullName;
        // Adds an XDR currency to the 12 March bulletin by inserting it before the closing date
        // tag.
        File.WriteAllText(Path.Combine(klasor, "12032025.xml"), File.ReadAllText(Path.Combine(Bultenler, "12032025.xml"))
            .Replace("</Tarih_Date>", "<Currency Kod=\"XDR\"><Unit>1</Unit><ForexBuying>48.9</ForexBuying></Currency></Tarih_Date>"));
        await using var vekil = TcmbVekili.Baslat(klasor);
        // An empty code list splits to an empty selection because empty entries are removed.
        var d = new Dunya(vekil, Ayar(eksikseCek: false, kodlar: ""));

        var k = await d.Kontrol.CalistirAsync(new DateOnly(2025, 3, 13), "ali");

        Assert.Equal("Tam", k.Durum);
        // The expected list is the four original codes in bulletin order. The injected XDR is left
        // out.
        Assert.Equal("USD,EUR,GBP,JPY", string.Join(",", k.Logo.Tablolar[0].Beklenen));
        Directory.Delete(klasor, true);
    }

    // ---- Yardımcılar

    private static KurCalismaIstegi Istek(string hedef) =>
        new(DateOnly.Parse(hedef), KurCalismaTetik.Elle, "ali");

    /// <summary>
    /// Defaults give a valid setup: 5 lookback days, a non-empty Logo connection string, firm 3,
    /// USD and JPY, unit division, DS,DA,ES,EA mapping, and mail on to one recipient.
    /// </summary>
    private static KurAyarlari Ayar(int geri = 5, string logo = "Server=logo", bool ayniGun = false, int ofset = 0,
        bool eksikseCek = true, string kodlar = "USD,JPY") => new()
    {
        LogoConnectionString = logo,
        FirmaNolari = [3],
        Kodlar = kodlar.Split(',', StringSplitOptions.RemoveEmptyEntries),
        BirimeBol = true,
        Eslestirme = KurEslestirme.Coz("DS,DA,ES,EA"),
        LookbackDays = geri,
        BultenAyniGun = ayniGun,
        HedefOfset = ofset,
        KontrolEksikseCek = eksikseCek,
        MailAktif = true,
        MailAlicilar = "muhasebe@example.com",
    };

    /// <summary>Servis ve sahte çevresi: TCMB vekil üzerinden gerçek istemciyle, geri kalanı bellekte.</summary>
    private sealed class Dunya
    {
        public readonly SabitAyar Ayar;
        public readonly BellekArsiv Arsiv = new();
        public readonly SahteYazici Yazici = new();
        public readonly ReddedenKapi Kapi = new();
        public readonly KurImportService Servis;
        public readonly KurKontrolService Kontrol;

        /// <summary>
        /// When no clock is given, it is fixed at Monday 17 March 2025 09:00.
        /// </summary>
        public Dunya(TcmbVekili vekil, KurAyarlari a, DateTime? simdi = null, string? vekilAdresi = null)
        {
            Ayar = new SabitAyar(a);
            // Program gibi: Ag.Proxy.Mod=elle, Ag.Proxy.Adres=vekil.
            var karar = new VekilKarari(VekilSunucu.ModCoz("elle"), VekilSunucu.AdresCoz(vekilAdresi ?? vekil.Adres),
                false, "", "");
            // The proxy reads the decision through a delegate, with the system default proxy
            // passed as fallback.
            var el = new SocketsHttpHandler { Proxy = new AyarliVekil(() => karar, HttpClient.DefaultProxy), UseProxy = true };
            // Server certificate checks are decided by the stub's Dogrula, so the stub's TLS
            // endpoint can be reached through the real client.
            el.SslOptions.RemoteCertificateValidationCallback = (_, c, _, e) => vekil.Dogrula(c, e);
            // The 10-second timeout bounds how long a request to an unreachable proxy can take.
            var tcmb = new TcmbHttpClient(new HttpClient(el) { Timeout = TimeSpan.FromSeconds(10) });
            // The writer factory ignores its argument and returns the shared fake, so writes from
            // the import and from the check both show up in Yazici.
            Servis = new KurImportService(tcmb, Arsiv, Ayar, _ => Yazici, new SahteMailci(), Kapi,
                new SabitSaat(simdi ?? new DateTime(2025, 3, 17, 9, 0, 0)), NullLogger<KurImportService>.Instance);
            // Starts from Ornek's SMTP settings and points them at the in-process server without
            // transport security.
            var (smtp, _) = Ornek.Ayarlar();
            smtp.SetString("Smtp.Host", "127.0.0.1");
            smtp.SetString("Smtp.Port", Smtp.Configuration.Port.ToString());
            smtp.SetString("Smtp.Guvenlik", "yok");
            smtp.SetString("Smtp.FromAddress", "tcmbkur@example.com");
            // Arsiv is passed twice, as the archive and as the mail ledger. Servis is passed so
            // the check can start a fetch for missing rates.
            Kontrol = new KurKontrolService(Ayar, tcmb, _ => Yazici, Arsiv, Servis, new MailKitEmailSender(smtp), Arsiv,
                NullLogger<KurKontrolService>.Instance);
        }
    }

    private sealed class SabitAyar(KurAyarlari a) : IKurAyarSaglayici
    {
        public KurAyarlari Oku() => a;
    }

    private sealed class SabitSaat(DateTime yerel) : TimeProvider
    {
        /// <summary>
        /// With a UTC local zone, local time equals the given value, so the service sees exactly
        /// the DateTime passed in.
        /// </summary>
        public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;
        public override DateTimeOffset GetUtcNow() => new(yerel, TimeSpan.Zero);
    }

    /// <summary>
    /// In-memory archive and mail ledger keyed by run id. CalismaBaslat stores nothing, only a new
    /// Guid, and MailKaydet discards its input.
    /// </summary>
    private sealed class BellekArsiv : IKurArsiv, IMailDefteri
    {
        public readonly List<TcmbFetchResult> Bultenler = [];
        public readonly Dictionary<Guid, int> Yazimlar = [];
        public readonly Dictionary<Guid, KurCalismaOzet> Bitenler = [];
        public readonly Dictionary<Guid, string> Mailler = [];
        public readonly List<KurKontrolSonucu> Kontroller = [];

        public Guid CalismaBaslat(KurCalismaIstegi istek) => Guid.NewGuid();
        public void BultenKaydet(TcmbFetchResult fetch) => Bultenler.Add(fetch);
        /// <summary>
        /// Only the record count is kept per run, which is what the import test checks.
        /// </summary>
        public void YazimKaydet(Guid id, IReadOnlyList<LogoYazimKaydi> kayitlar) => Yazimlar[id] = kayitlar.Count;
        public void CalismaBitir(Guid id, KurCalismaOzet ozet) => Bitenler[id] = ozet;
        public void MailDurumu(Guid id, string durum, string? hata) => Mailler[id] = durum;
        public void KontrolKaydet(KurKontrolSonucu sonuc) => Kontroller.Add(sonuc);
        public void MailKaydet(Guid? id, string alicilar, string konu, string durum, string? hata) { }
    }

    /// <summary>Logo yerine: yazılan istekleri tutar, her kura bir kayıt döner; kontrol <see cref="Eksik"/>'i bildirir.</summary>
    private sealed class SahteYazici : ILogoExchangeWriter
    {
        public readonly List<LogoYazimIstegi> Yazimlar = [];
        public IReadOnlyList<string> Eksik = [];

        /// <summary>
        /// Records every request and returns one Insert record per currency for firm 3. The
        /// inserted count is the currency count, and nothing is updated or skipped.
        /// </summary>
        public Task<LogoYazimSonucu> YazAsync(LogoYazimIstegi istek, CancellationToken ct)
        {
            Yazimlar.Add(istek);
            var kayitlar = istek.Kurlar.Select(k => new LogoYazimKaydi(3, "LG_EXCHANGE_003", LogoYazimIslem.Insert,
                1, 0, 1, k.Kod, k.Rates1, k.Rates2, k.Rates3, k.Rates4, null, null, null, null, null, null, null)).ToList();
            return Task.FromResult(new LogoYazimSonucu(kayitlar.Count, 0, 0, 1, kayitlar, []));
        }

        /// <summary>
        /// Ignores the firm list and returns a single firm-3 table. The requested codes count as
        /// expected and Eksik as missing, so a test sets Eksik to choose the outcome.
        /// </summary>
        public Task<LogoKontrolSonucu> KontrolAsync(DateOnly hedef, IReadOnlyList<string> kodlar,
            IReadOnlyList<int> firmaNolari, bool dailyKontrol, CancellationToken ct) =>
            Task.FromResult(new LogoKontrolSonucu(hedef,
                [new LogoKontrolTablo(3, "Firma 3", "LG_EXCHANGE_003", kodlar, Eksik, [])], []));

        /// <summary>
        /// The remaining members throw because these tests never call them.
        /// </summary>
        public Task<IReadOnlyList<string>> TestAsync(CancellationToken ct) => throw new NotSupportedException();
        public Task<IReadOnlyList<LogoFirma>> FirmalariListeleAsync(CancellationToken ct) => throw new NotSupportedException();
        public Task<IReadOnlyList<LogoKullanici>> KullanicilariListeleAsync(CancellationToken ct) => throw new NotSupportedException();
        public Task<LogoGeriAlmaSonucu> GeriAlAsync(IReadOnlyList<LogoYazimKaydi> k, int n, CancellationToken ct) => throw new NotSupportedException();
        public Task<LogoDefterSonucu> DefterTamamlaAsync(IReadOnlyList<LogoDefterIsi> i, int n, CancellationToken ct) => throw new NotSupportedException();
    }

    private sealed class SahteMailci : IKurMailci
    {
        /// <summary>
        /// Every run mail reports sent, so the mail status asserts do not depend on SMTP.
        /// </summary>
        public Task<(string Durum, string? Hata)> GonderAsync(KurCalismaSonucu sonuc, CancellationToken ct) =>
            Task.FromResult<(string, string?)>(("Gönderildi", null));
    }

    /// <summary>Lisans kapısı: her zaman reddeder; <see cref="Birak"/> gelene dek bekletebilir.</summary>
    private sealed class ReddedenKapi : ILicenseGate
    {
        /// <summary>
        /// Continuations run asynchronously, so setting a result does not run the awaiting test or
        /// service code inline on the caller.
        /// </summary>
        public TaskCompletionSource Soruldu = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource Birak = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Subscriptions are ignored, and the event is never raised.
        /// </summary>
        public event Action<LisansBilgisi>? StateChanged { add { } remove { } }

        private static LisansBilgisi Ret(string modul) => new(LicenseState.NotFound, LisansKaynagi.Lisans, modul,
            null, null, DateTime.UtcNow, "Lisans bulunamadı");

        /// <summary>
        /// Signals that the gate was reached (TrySetResult tolerates repeat calls), waits for
        /// Birak, then always rejects.
        /// </summary>
        public async Task<LisansBilgisi> RequireAsync(string moduleCode, CancellationToken ct = default)
        {
            Soruldu.TrySetResult();
            await Birak.Task;
            throw new LicenseException(Ret(moduleCode));
        }

        /// <summary>
        /// Status queries return the rejection at once without waiting on Birak.
        /// </summary>
        public Task<LisansBilgisi> GetStateAsync(CancellationToken ct = default) => Task.FromResult(Ret(""));
        public Task<LisansBilgisi> RefreshAsync(CancellationToken ct = default) => Task.FromResult(Ret(""));
    }
}
