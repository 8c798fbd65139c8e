/*
 * Exercises ErpLicKapisi as the application registers it, over an in-memory IConfigStore and an
 * ISecretProtector that works with a k: prefix. Kapi builds a fresh provider from the given
 * configuration pairs plus an offline-file path in the temp folder, stores it in _sp and resolves
 * the gate. Sp is only usable after Kapi has run. Values put into _depo before Kapi are visible to
 * the gate. Other tests call the offline-file surface, the health summary, the reminder, the
 * licence-request command, the expiry-warning threshold and the enrollment-state mapping.
 */
using System.Text.Json;
using Erp.Licensing.Client;
using Erp.Licensing.Client.Gate;
using ErpLic.Core.Api;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TcmbKur.App.Health;
using TcmbKur.App.Lisans;
using TcmbKur.App.Setup;
using TcmbKur.Core.Data.Config;
using TcmbKur.Core.Lisans;
using TcmbKur.Core.Security;
using ILicenseGate = TcmbKur.Core.Lisans.ILicenseGate;
using LicenseState = TcmbKur.Core.Lisans.LicenseState;

namespace TcmbKur.App.Tests;

/// <summary>
/// Lisans kapısı (ErpLicKapisi), uygulamanın kaydettiği gibi; lisans sunucusunun yerine geçen istemci her zaman reddeder.
/// </summary>
public sealed class LisansTests : IDisposable
{
    /// <summary>
    /// Per-instance temp folder that holds the offline licence file and the JSON written by the
    /// request command; Dispose deletes it.
    /// </summary>
    private readonly string _klasor = Directory.CreateTempSubdirectory("tcmbkur-lisans-").FullName;
    /// <summary>
    /// One store per test instance, registered as IConfigStore, so a value set here before Kapi is
    /// read by the gate.
    /// </summary>
    private readonly BellekAyarDeposu _depo = new();
    private ServiceProvider? _sp;
    /// <summary>
    /// Assumes Kapi has run; before that, _sp is null.
    /// </summary>
    private ServiceProvider Sp => _sp!;

    private string LisansDosyasi => Path.Combine(_klasor, "lisans.erplic");

    private ErpLicKapisi Kapi(params (string Anahtar, string? Deger)[] ayarlar)
    {
        // The offline-file path is always appended after the caller's pairs. A pair with a null
        // value goes in as a null entry.
        var cfg = new ConfigurationBuilder()
            .AddInMemoryCollection(ayarlar.Select(a => KeyValuePair.Create(a.Anahtar, a.Deger))
                .Append(KeyValuePair.Create("ErpLicensing:OfflineFile", (string?)LisansDosyasi)))
            .Build();
        // RuntimeSettings sits on the in-memory store and OnekliKoruyucu, so protected values go
        // through the k: prefix.
        var s = new ServiceCollection().AddLogging().AddSingleton<IConfiguration>(cfg)
            .AddSingleton<IConfigStore>(_depo).AddSingleton<ISecretProtector, OnekliKoruyucu>().AddSingleton<RuntimeSettings>();
        // TcmbKurRegistration'daki lisans kaydı.
        s.AddSingleton<ErpLicKapisi>();
        // ILicenseGate resolves to the same ErpLicKapisi singleton, so state and events seen
        // through either belong to one object.
        s.AddSingleton<ILicenseGate>(sp => sp.GetRequiredService<ErpLicKapisi>());
        // Registers the offline licence services that tests later resolve from Sp, such as
        // IOfflineStore and ICevrimdisiLisansOlaylari.
        s.CevrimdisiLisansYuzeyiEkle(cfg);
        s.AddSingleton<LisansHatirlatmaci>();
        _sp = s.BuildServiceProvider();
        // The gate is resolved immediately, so it is built from the configuration and store as
        // they are now.
        return Sp.GetRequiredService<ErpLicKapisi>();
    }

    [Fact]
    public async Task Anahtarli_kurulum_reddedilir_nedeni_ve_bildirimiyle()
    {
        // Both keys are set, so no automatic enrollment is needed and there is no setup error. The
        // refusal surfaces as NotFound.
        var kapi = Kapi(("ErpLicensing:ApiKey", "urun-anahtari"), ("ErpLicensing:LicenseKey", "musteri-anahtari"));
        var bildirilen = new List<LisansBilgisi>();
        // Collects each StateChanged notification; exactly one is expected from the single
        // refresh.
        kapi.StateChanged += bildirilen.Add;

        var d = await Sp.GetRequiredService<ILicenseGate>().RefreshAsync();

        Assert.Equal(LicenseState.NotFound, d.State);
        Assert.False(d.Gecerli);
        Assert.Contains("anahtar doğrulanamadı", d.Neden);
        Assert.Equal(d.Neden, d.Mesaj);
        Assert.Equal("TCMBKUR.LOGO.001", d.ModulKodu);
        Assert.Null(kapi.KurulumHatasi);
        Assert.False(kapi.OtomatikKayitGerekli);
        Assert.Equal(LicenseState.NotFound, Assert.Single(bildirilen).State);
    }

    [Fact]
    public async Task RequireAsync_lisans_istisnasi_verir()
    {
        // With only the API key set, RequireAsync turns the invalid state into a LicenseException
        // whose Message equals the state's Mesaj.
        var kapi = Kapi(("ErpLicensing:ApiKey", "urun-anahtari"));
        var ex = await Assert.ThrowsAsync<LicenseException>(() => kapi.RequireAsync("TCMBKUR.LOGO.001"));
        Assert.False(ex.Durum.Gecerli);
        Assert.Equal(ex.Durum.Mesaj, ex.Message);
    }

    [Fact]
    public async Task Otomatik_kayit_sunucuya_ulasamaz()
    {
        // With no keys at all, enrollment is required. KayitOlAsync yields null and no automatic
        // API key becomes ready.
        var kapi = Kapi();
        Assert.True(kapi.OtomatikKayitGerekli);
        Assert.Null(await kapi.KayitOlAsync());
        Assert.False(kapi.OtomatikApiAnahtariHazir);
        var d = await kapi.GetStateAsync();
        Assert.False(d.Gecerli);
        Assert.Contains("kurulum kaydı yok", d.Neden);
    }

    [Theory]
    [InlineData(null, "tanımlı değil")]
    [InlineData("cozulemez", "ÇÖZÜLEMİYOR")]
    public async Task Anahtarsiz_ve_kayitsiz_kurulum_hatasi(string? sakliApiKey, string beklenen)
    {
        // The stored value lacks the k: prefix, so OnekliKoruyucu reports it as not decryptable.
        // In the null case nothing is stored.
        if (sakliApiKey is not null) _depo.SetProtected(ErpLicKapisi.ApiKeyAyari, sakliApiKey);
        // AutomaticEnrollment is false only in the null case. Otherwise the entry is null, and the
        // unreadable stored key is what causes the setup error.
        var kapi = Kapi(("ErpLicensing:AutomaticEnrollment", sakliApiKey is null ? "false" : null));

        var d = await kapi.GetStateAsync();

        Assert.Contains(beklenen, kapi.KurulumHatasi);
        Assert.Equal(LicenseState.Error, d.State);
        Assert.Equal(kapi.KurulumHatasi, d.Neden);
        // While there is a setup error, the gate exposes no SDK gate.
        Assert.Null(kapi.SdkKapisiVarsa());
    }

    [Fact]
    public async Task Cevrimdisi_dosya_saklanir_ama_gecerli_sayilmaz()
    {
        var kapi = Kapi(("ErpLicensing:ApiKey", "urun-anahtari"));
        var depo = Sp.GetRequiredService<IOfflineStore>();
        var bildirim = 0;
        Sp.GetRequiredService<ICevrimdisiLisansOlaylari>().LisansDosyasiKabulEdildi += (_, _) => bildirim++;
        // Builds this machine's request so the payload's fingerprint matches the machine.
        var bu = CevrimdisiIstekUretici.Olustur(new ErpLicensingOptions { ProductCode = "TCMBKUR" });

        // The test later reads this write back from LisansDosyasi, the path configured in Kapi.
        depo.Write(new OfflineFile(new OfflineLicensePayload
        {
            Product = "TCMBKUR", Fingerprint = bu.ParmakIzi, Plan = "YILLIK", Nonce = "n1",
            ExpiresAt = DateTimeOffset.UtcNow.AddYears(1), Modules = ["TCMBKUR.LOGO.001"],
        }, "imza"));

        // The write raises LisansDosyasiKabulEdildi once, yet the gate still treats the offline
        // licence as invalid.
        Assert.Equal(1, bildirim);
        Assert.False(kapi.CevrimdisiGecerli);
        Assert.False((await kapi.GetStateAsync()).Gecerli);
        // Reddedilen yükleme bildirim yükseltmez.
        Assert.NotEqual(CevrimdisiIceAktarma.Kabul, depo.IceAktar(File.ReadAllBytes(LisansDosyasi)));
        Assert.Equal(1, bildirim);
    }

    [Fact]
    public async Task Saglik_ozeti_ve_hatirlatma_turu_reddi_gosterir()
    {
        Kapi(("ErpLicensing:ApiKey", "urun-anahtari"));
        // The summary is a keyed map: state NotFound, source deneme, and a note starting with the
        // product code.
        var ozet = await LisansSaglik.OzetAsync(Sp.GetRequiredService<ILicenseGate>(), CancellationToken.None);
        Assert.Equal("NotFound", ozet["durum"]);
        Assert.Equal("deneme", ozet["kaynak"]);
        Assert.StartsWith("TCMBKUR:", ozet["not"]);
        // One reminder round reports gecersiz for the refused licence.
        Assert.Equal("gecersiz", await Sp.GetRequiredService<LisansHatirlatmaci>().BirTurAsync(CancellationToken.None));
    }

    [Fact]
    public void Lisans_istek_komutu_bu_makinenin_dosyasini_yazar()
    {
        var cikti = new StringWriter();
        // Console output is captured for the command and restored in finally, even if Run throws.
        var eski = Console.Out;
        Console.SetOut(cikti);
        int kod;
        try { kod = LisansIstekKomutu.Run(["lisans-istek", _klasor], new ErpLicensingOptions { ProductCode = "TCMBKUR", AppVersion = "1.2.3" }); }
        finally { Console.SetOut(eski); }

        Assert.Equal(0, kod);
        // Exactly one JSON file is written into the folder given as the second argument.
        var dosya = Assert.Single(Directory.GetFiles(_klasor, "*.json"));
        var kok = JsonDocument.Parse(File.ReadAllBytes(dosya)).RootElement;
        Assert.Equal("TCMBKUR", kok.GetProperty("urun").GetString());
        Assert.Equal(Environment.MachineName, kok.GetProperty("makine").GetString());
        Assert.Equal(Environment.ProcessorCount, kok.GetProperty("islemci").GetInt32());
        var iz = kok.GetProperty("parmakIzi").GetString()!;
        // The fingerprint is 64 uppercase hexadecimal characters.
        Assert.Matches("^[0-9A-F]{64}$", iz);
        Assert.Contains($"Ürün: TCMBKUR  Makine: {Environment.MachineName}  Parmak izi: {iz}", cikti.ToString());
        // Aynı makinede parmak izi değişmez.
        Assert.Equal(iz, CevrimdisiIstekUretici.Olustur(new ErpLicensingOptions { ProductCode = "X" }).ParmakIzi);
        // Klasör yerine dosya verilirse yazılamaz: çıkış kodu 2.
        Assert.Equal(2, LisansIstekKomutu.Run(["lisans-istek", dosya], new ErpLicensingOptions { ProductCode = "TCMBKUR" }));
    }

    [Theory]
    [InlineData(31.0, false, 31)]
    [InlineData(30.0, true, 30)]
    [InlineData(0.2, true, 1)]
    [InlineData(-1.0, false, 0)]
    public void Cevrimdisi_bitis_uyarisi_esigi(double gun, bool azKaldi, int kalan)
    {
        // Expiry is now plus gun days. At 31 days there is no warning; at 30 there is. 0.2 days
        // counts as 1 day left. An expiry one day past gives 0 days and no warning.
        var simdi = DateTimeOffset.UtcNow;
        var d = new OfflineLicensePayload { ExpiresAt = simdi.AddDays(gun) };
        Assert.Equal(azKaldi, CevrimdisiUyari.AzKaldiMi(d, simdi));
        Assert.Equal(kalan, CevrimdisiUyari.KalanGun(d, simdi));
    }

    [Theory]
    [InlineData("blocked", "https://lisans.example/e/1", KurulumKayitDurumu.Blocked, true)]
    [InlineData("Pending", "javascript:alert(1)", KurulumKayitDurumu.Pending, false)]
    [InlineData("Baska", null, KurulumKayitDurumu.Bilinmiyor, false)]
    public void Kurulum_kaydi_cevirisi(string durum, string? adres, KurulumKayitDurumu beklenen, bool adresKalir)
    {
        // Lowercase blocked still maps to Blocked, and an unknown state maps to Bilinmiyor. The
        // https pairing URL is kept; the javascript: one is dropped.
        var k = KurulumKayitBilgisi.From(new InstallationEnrollmentPayload { Product = "TCMBKUR", State = durum, PairingUrl = adres });
        Assert.Equal(beklenen, k.Durum);
        Assert.Equal(adresKalir, k.EslesmeAdresi is not null);
    }

    public void Dispose()
    {
        // The provider is disposed before the folder is deleted. An IOException from the delete is
        // not caught here.
        _sp?.Dispose();
        Directory.Delete(_klasor, recursive: true);
    }

    /// <summary>Veritabanı yerine bellekte tutulan ayarlar.</summary>
    private sealed class BellekAyarDeposu : IConfigStore
    {
        /// <summary>
        /// Plain and protected values share one dictionary; an unknown key gives null.
        /// </summary>
        private readonly Dictionary<string, string?> _d = new();
        public string? Get(string key) => _d.GetValueOrDefault(key);
        /// <summary>
        /// Returns the stored text unchanged; decryption is left to ISecretProtector.
        /// </summary>
        public string? GetProtected(string key) => _d.GetValueOrDefault(key);
        public void Set(string key, string value) => _d[key] = value;
        public void SetProtected(string key, string protectedValue) => _d[key] = protectedValue;
        /// <summary>
        /// Returns 1 if the key existed, 0 otherwise.
        /// </summary>
        public int Delete(string key) => _d.Remove(key) ? 1 : 0;
        /// <summary>
        /// Returns a copy, so callers cannot change the store through it.
        /// </summary>
        public Dictionary<string, string?> GetAll() => new(_d);
    }

    /// <summary>"k:" önekli değerleri çözer; başkası kayıtlı ama çözülemez sayılır.</summary>
    private sealed class OnekliKoruyucu : ISecretProtector
    {
        public string Protect(string plaintext) => "k:" + plaintext;
        /// <summary>
        /// Strips the first two characters without checking the prefix.
        /// </summary>
        public string Unprotect(string protectedValue) => protectedValue[2..];
        /// <summary>
        /// null gives Yok, a k: prefix gives Basarili with the rest of the string, and anything
        /// else gives Cozulemedi; anahtarAdi is ignored.
        /// </summary>
        public SirCozum Coz(string protectedValue, string anahtarAdi) =>
            protectedValue is null ? SirCozum.Yok
            : protectedValue.StartsWith("k:") ? SirCozum.Basarili(protectedValue[2..]) : SirCozum.Cozulemedi;
    }
}
