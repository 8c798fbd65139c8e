/*
 * Adapts the ErpLic licensing SDK to the app's license gate, deciding each module's license state
 * from a locally stored offline decision and, when needed, from the server. Reads go through
 * DurumAsync: a non-fresh read tries the offline decision first, then the lazily built SDK gate
 * from Kapi, and falls back to the offline decision when the server result is not valid or the
 * call fails. Kapi resolves the API and license keys from configuration, protected settings and
 * the environment, and rebuilds the SDK service provider whenever their hash changes. The offline
 * decision is cached for up to 60 seconds and cleared when the store reports a newly accepted
 * file. The gate, the cache and the automatic-enrollment state are shared under _kilit, and Kapi
 * and Kapat expect their caller to hold it.
 */
using System.Security.Cryptography;
using System.Text;
using ErpLic.Core.Api;
using Erp.Licensing.Client;
using Erp.Licensing.Client.Gate;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TcmbKur.App.Config;
using TcmbKur.Core.Data.Config;
using TcmbKur.Core.Lisans;
using TcmbKur.Core.Security;
using ILicenseGate = TcmbKur.Core.Lisans.ILicenseGate;
using LicenseState = TcmbKur.Core.Lisans.LicenseState;
using SdkKapisi = Erp.Licensing.Client.Gate.ILicenseGate;
using SdkLisansDurumu = ErpLic.Core.Api.LicenseState;

namespace TcmbKur.App.Lisans;
public sealed class ErpLicKapisi : ILicenseGate, IDisposable
{
    /// <summary>
    /// Names of the protected settings and the environment variable searched by ApiKeyCozDurum and
    /// AnahtarCozDurum.
    /// </summary>
    public const string ApiKeyAyari = "Lisans.ApiKey";
    public const string AnahtarAyari = "Lisans.Anahtar";
    public const string ApiKeyOrtam = "ERPLIC_API_KEY";
    // Çevrimdışı karar sık okunur; dosya değişince olayla sıfırlanır, süresi geçen geçerli karar önbellekten dönmez.
    private static readonly TimeSpan CevrimdisiOnbellekOmru = TimeSpan.FromSeconds(60);
    private readonly IConfiguration _cfg;
    private readonly RuntimeSettings _ayar;
    private readonly ILoggerFactory _logFabrikasi;
    private readonly ILogger<ErpLicKapisi> _log;
    private readonly IOfflineStore _cevrimdisiDepo;
    private readonly ICevrimdisiLisansOlaylari? _cevrimdisiOlaylari;
    /// <summary>
    /// Guards the SDK gate fields, the offline cache, the warning nonce and the
    /// automatic-enrollment state.
    /// </summary>
    private readonly Lock _kilit = new();
    /// <summary>
    /// Setting names whose read has already thrown, so Oku warns once per name; guarded by its own
    /// lock rather than _kilit.
    /// </summary>
    private readonly HashSet<string> _okumaHatasi = new(StringComparer.Ordinal);
    private LicenseStatus? _cevrimdisiOnbellek;
    private DateTimeOffset _cevrimdisiOkumaAni;
    /// <summary>
    /// Nonce of the offline file already warned about; an empty value means no warning has been
    /// logged since the last file change.
    /// </summary>
    private string _cevrimdisiUyariNonce = "";
    private ServiceProvider? _saglayici;
    private SdkKapisi? _kapi;
    private IInstallationEnrollmentClient? _kayitci;
    /// <summary>
    /// SHA-256 hex of the key settings the current gate was built from; a different value makes
    /// Kapi rebuild.
    /// </summary>
    private string _imza = "";
    private string? _kurulumHatasi;
    private bool _otomatikKayit;
    private string _otomatikApiKey = "";
    private bool _otomatikApiAnahtariIptal;
    private KurulumKayitBilgisi? _sonKayit;
    private bool _sonKayitDenemesiBasarisiz;

    public ErpLicKapisi(IConfiguration cfg, RuntimeSettings ayar, ILoggerFactory logFabrikasi, IOfflineStore cevrimdisiDepo)
    {
        _cfg = cfg;
        _ayar = ayar;
        _logFabrikasi = logFabrikasi;
        _log = logFabrikasi.CreateLogger<ErpLicKapisi>();
        _cevrimdisiDepo = cevrimdisiDepo;
        // The store may optionally raise file-change events; without them the cache is refreshed
        // only by age.
        _cevrimdisiOlaylari = cevrimdisiDepo as ICevrimdisiLisansOlaylari;
        if (_cevrimdisiOlaylari is not null)
            _cevrimdisiOlaylari.LisansDosyasiKabulEdildi += CevrimdisiDosyaDegisti;
    }

    public event Action<LisansBilgisi>? StateChanged;

    /// <summary>
    /// Each of these four properties resolves its key again from configuration, settings and the
    /// environment on every read.
    /// </summary>
    public bool ApiKeyTanimli => ApiKeyCozDurum().Deger.Length > 0;
    public bool ApiKeyCozulemedi => ApiKeyCozDurum().Bozuk;
    public bool AnahtarTanimli => AnahtarCozDurum().Deger.Length > 0;
    public bool AnahtarCozulemedi => AnahtarCozDurum().Bozuk;
    public string? KurulumHatasi { get { lock (_kilit) return _kurulumHatasi; } }
    /// <summary>
    /// Kapi runs first so the value matches the current configuration, possibly after a rebuild or
    /// reset.
    /// </summary>
    public bool OtomatikKayitGerekli { get { lock (_kilit) { Kapi(); return _otomatikKayit; } } }
    public KurulumKayitBilgisi? SonKayit { get { lock (_kilit) { Kapi(); return _sonKayit; } } }
    public bool OtomatikApiAnahtariHazir { get { lock (_kilit) return _otomatikApiKey.Length > 0; } }
    public bool OtomatikApiAnahtariIptal { get { lock (_kilit) return _otomatikApiAnahtariIptal; } }
    internal string OtomatikApiAnahtari { get { lock (_kilit) return _otomatikApiKey; } }
    internal bool SonKayitDenemesiBasarisiz { get { lock (_kilit) return _sonKayitDenemesiBasarisiz; } }

    /// <summary>Lisans SDK kapısı; kurulamazsa <c>null</c>.</summary>
    public SdkKapisi? SdkKapisiVarsa()
    {
        try
        {
            // Kapi catches its own setup errors; this catch covers anything else thrown while
            // resolving or building.
            lock (_kilit) return Kapi();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "ErpLic SDK kapısı kurulamadı; çevrimdışı yüzey dosyadan okuyacak.");
            return null;
        }
    }

    public async Task<LisansBilgisi> GetStateAsync(CancellationToken ct = default)
        => await DurumAsync("TCMBKUR.LOGO.001", false, ct).ConfigureAwait(false);

    public async Task<LisansBilgisi> RefreshAsync(CancellationToken ct = default)
        => await DurumAsync("TCMBKUR.LOGO.001", true, ct).ConfigureAwait(false);

    public async Task<LisansBilgisi> RequireAsync(string moduleCode, CancellationToken ct = default)
    {
        var durum = await DurumAsync(moduleCode, false, ct).ConfigureAwait(false);
        if (!durum.Gecerli)
            throw new LicenseException(durum);
        return durum;
    }

    public Task<LisansBilgisi> AnahtarDegistiAsync(CancellationToken ct = default)
    {
        // Closing clears _kapi, so the following fresh read rebuilds the gate even if the key hash
        // is unchanged.
        lock (_kilit) Kapat();
        return RefreshAsync(ct);
    }

    public async Task<KurulumKayitBilgisi?> KayitOlAsync(CancellationToken ct = default)
    {
        IInstallationEnrollmentClient? kayitci;
        lock (_kilit)
        {
            Kapi();
            kayitci = _kayitci;
        }
        // No enrollment client means setup failed or was skipped; the last known record is
        // returned without a network call.
        if (kayitci is null)
            return SonKayit;

        try
        {
            var yuk = await kayitci.EnrollAsync(ct).ConfigureAwait(false);
            // The failure flag is cleared before the payload is applied, so a success after
            // earlier failures resets it.
            lock (_kilit) _sonKayitDenemesiBasarisiz = false;
            KayitYukunuIsle(yuk);
            return KurulumKayitBilgisi.From(yuk);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            // Cancellation is rethrown above; any other failure only sets the flag and returns the
            // previous record.
            lock (_kilit) _sonKayitDenemesiBasarisiz = true;
            _log.LogInformation("Otomatik lisans kaydı sunucuya şu anda ulaşılamıyor.");
            return SonKayit;
        }
    }

    private async Task<LisansBilgisi> DurumAsync(string modulKodu, bool tazele, CancellationToken ct)
    {
        // Taze olmayan okumada geçerli çevrimdışı karar, SDK kapısı kurulmadan önce döner;
        // taze okumada sunucu her zaman denenir.
        if (!tazele)
        {
            var cevrimdisi = Cevrimdisi(modulKodu);
            // Cevrimdisi already filters for a Valid SDK state, but Cevir may turn it into
            // ModuleNotLicensed, so SunucuyaGitmeli decides from the mapped Gecerli flag.
            if (cevrimdisi is not null && !CevrimdisiOncelik.SunucuyaGitmeli(false, cevrimdisi))
                return cevrimdisi;
        }

        IInstallationEnrollmentClient? kayitci;
        SdkKapisi? kapi;
        string? hata;
        // Gate, client and setup error are read together under the lock, then used outside it for
        // the async call.
        lock (_kilit)
        {
            kapi = Kapi();
            kayitci = _kayitci;
            hata = _kurulumHatasi;
        }
        // With no gate, the setup error from Kapi becomes the reason when no valid offline
        // decision exists.
        if (kapi is null)
            return Cevrimdisi(modulKodu) ?? Eksik(modulKodu, hata);

        try
        {
            var durum = tazele
                ? await kapi.RefreshAsync(ct).ConfigureAwait(false)
                : await kapi.GetStateAsync(ct).ConfigureAwait(false);
            // Each SDK read may have refreshed the enrollment, so the client's last payload is
            // applied to the automatic key state.
            KayitYukunuIsle(kayitci?.LastEnrollment);

            // Sunucu durumu geçerli değilse çevrimdışı dosyadaki geçerli karar kullanılır.
            CevrimdisiOmruDenetle(durum);
            var bilgi = Cevir(durum, modulKodu);
            // A valid server result wins; otherwise a valid offline decision replaces it, and the
            // server result is returned only when neither is valid.
            return bilgi.Gecerli ? bilgi : Cevrimdisi(modulKodu) ?? bilgi;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Lisans durumu okunamadı.");
            // Network or SDK errors degrade to the offline decision, or to an Error result
            // carrying the exception message.
            return Cevrimdisi(modulKodu) ?? Eksik(modulKodu, ex.Message);
        }
    }

    /// <summary>Çevrimdışı karar geçerliyse lisans bilgisine çevirir; değilse <c>null</c>.</summary>
    private LisansBilgisi? Cevrimdisi(string modulKodu)
    {
        var durum = CevrimdisiDurum();
        // Any state other than Valid, including errors from reading the file, yields null so
        // callers fall through.
        if (durum.State != SdkLisansDurumu.Valid) return null;
        CevrimdisiOmruDenetle(durum);
        return Cevir(durum, modulKodu);
    }

    /// <summary>Çevrimdışı karar geçerliyse <c>true</c>.</summary>
    public bool CevrimdisiGecerli
    {
        get
        {
            try
            {
                return CevrimdisiDurum().State == SdkLisansDurumu.Valid;
            }
            catch (Exception ex)
            {
                // Cache tetigi cok sik okunur; surekli hata logu dagitmasin.
                _log.LogDebug(ex, "Çevrimdışı lisans durumu okunamadı.");
                // Failures count as not valid, so the log filter given to the SDK treats them as
                // no offline license.
                return false;
            }
        }
    }

    private LicenseStatus CevrimdisiDurum()
    {
        var simdi = DateTimeOffset.UtcNow;
        lock (_kilit)
        {
            var onbellek = _cevrimdisiOnbellek;
            // A cached entry is used only while younger than 60 seconds and, if Valid with a file,
            // not yet past the file's expiry; e.g. Valid read at 10:00:00 expiring 10:00:30 is
            // served at 10:00:20 but reread at 10:00:40.
            if (onbellek is not null && simdi - _cevrimdisiOkumaAni < CevrimdisiOnbellekOmru
                && (onbellek.State != SdkLisansDurumu.Valid || onbellek.Offline is null || onbellek.Offline.ExpiresAt > simdi))
                return onbellek;
        }

        // The store is read outside the lock; the result and its read time are then stored
        // together.
        var okunan = CevrimdisiKarar.Oku(_cevrimdisiDepo, simdi, _log);
        lock (_kilit)
        {
            _cevrimdisiOnbellek = okunan;
            _cevrimdisiOkumaAni = simdi;
        }
        return okunan;
    }

    /// <summary>
    /// Clearing the nonce lets a newly accepted file produce its own expiry warning even if it
    /// carries the same nonce.
    /// </summary>
    private void CevrimdisiDosyaDegisti(object? sender, EventArgs e)
    {
        lock (_kilit)
        {
            _cevrimdisiOnbellek = null;
            _cevrimdisiUyariNonce = "";
        }
    }

    /// <summary>Çevrimdışı dosyanın bitmesine az kaldıysa dosya başına bir kez uyarı loglar.</summary>
    private void CevrimdisiOmruDenetle(LicenseStatus d)
    {
        var dosya = d.Offline;
        if (dosya is null) return;
        if (!CevrimdisiUyari.AzKaldiMi(dosya, DateTimeOffset.UtcNow)) return;
        lock (_kilit)
        {
            // The nonce is checked and set under the lock so one file yields a single warning.
            if (string.Equals(_cevrimdisiUyariNonce, dosya.Nonce, StringComparison.Ordinal)) return;
            _cevrimdisiUyariNonce = dosya.Nonce;
        }
        _log.LogWarning(
            "Çevrimdışı lisans dosyası {Tarih} tarihinde bitiyor ({Gun} gün kaldı). Ayarlar → Lisans ekranından cihaz bilgi dosyasını üretip lisans temsilcinize iletin.",
            ((DateTimeOffset)dosya.ExpiresAt).ToLocalTime().ToString("dd.MM.yyyy"),
            CevrimdisiUyari.KalanGun(dosya, DateTimeOffset.UtcNow));
    }

    private static LisansBilgisi Cevir(LicenseStatus d, string modulKodu)
    {
        var durum = Esle(d.State);
        var neden = d.Reason;
        // A license that is allowed overall but lacks the requested module becomes
        // ModuleNotLicensed, with the module code as the reason.
        if (d.Allowed && !d.HasModule(modulKodu))
        {
            durum = LicenseState.ModuleNotLicensed;
            neden = modulKodu;
        }

        // Plan DENEME ise ya da plan bilinmiyorsa kaynak Deneme sayılır.
        var plan = d.Grant?.Plan ?? d.Offline?.Plan;
        // Grant values take precedence over offline-file values; a null plan or DENEME in any case
        // maps to Deneme, any other plan to Lisans.
        var kaynak = plan is not null && plan.Equals("DENEME", StringComparison.OrdinalIgnoreCase)
            ? LisansKaynagi.Deneme
            : plan is null ? LisansKaynagi.Deneme : LisansKaynagi.Lisans;
        var bas = d.Grant?.StartsAt ?? d.Offline?.StartsAt;
        var bit = d.Grant?.EndsAt ?? d.Offline?.EndsAt;
        return new LisansBilgisi(durum, kaynak, modulKodu, bas?.UtcDateTime, bit?.UtcDateTime, d.CheckedAt.UtcDateTime, neden);
    }

    /// <summary>
    /// Maps by member name with exact case; an SDK state whose name has no match in the app enum
    /// becomes Error.
    /// </summary>
    private static LicenseState Esle(SdkLisansDurumu h)
        => Enum.TryParse<LicenseState>(h.ToString(), ignoreCase: false, out var s) ? s : LicenseState.Error;

    /// <summary>
    /// Used when there is neither a usable gate nor a valid offline decision: Error state, Deneme
    /// source, no dates, checked now.
    /// </summary>
    private LisansBilgisi Eksik(string modulKodu, string? neden)
        => new(LicenseState.Error, LisansKaynagi.Deneme, modulKodu, null, null, DateTime.UtcNow, neden ?? "Lisans yapılandırması eksik.");

    private SdkKapisi? Kapi()
    {
        var apiKodla = ApiKeyCozDurum();
        var apiKey = apiKodla.Deger;
        var anahtarKodla = AnahtarCozDurum();
        var anahtar = anahtarKodla.Deger;
        // Automatic enrollment is chosen only when both keys are empty and neither stored value is
        // undecryptable, and the configuration switch (default true) allows it.
        var otomatikKayit = apiKey.Length == 0 && anahtar.Length == 0 && !apiKodla.Bozuk && !anahtarKodla.Bozuk
            && _cfg.GetValue("ErpLicensing:AutomaticEnrollment", true);
        // The flag is part of the hashed input, so toggling automatic enrollment alone also forces
        // a rebuild.
        var imza = Imzala(apiKey, $"{anahtar}\0{otomatikKayit}");
        if (_kapi is not null && _imza == imza) return _kapi;

        Kapat();
        // An empty API key without automatic enrollment leaves no gate; the message names the
        // first cause in order: corrupt API key, corrupt license key, missing API key.
        if (apiKey.Length == 0 && !otomatikKayit)
        {
            _kurulumHatasi = apiKodla.Bozuk
                ? "Ürün API anahtarı kayıtlı ama ÇÖZÜLEMİYOR: şifreleme anahtarı (DataProtection halkası) kayıp — uygulama klasörü yeniden kurulmuş/tazelenmiş olabilir. Ayarlar → Lisans adımından API anahtarını yeniden girin (ya da ERPLIC_API_KEY ortam değişkenini tanımlayın)."
                : anahtarKodla.Bozuk
                    ? "Müşteri lisans anahtarı kayıtlı ama ÇÖZÜLEMİYOR: şifreleme anahtarı (DataProtection halkası) kayıp. Legacy kurulum otomatik kayda geçirilmedi; lisans anahtarını yeniden girin."
                    : "Ürün API anahtarı tanımlı değil. Ayarlar → Lisans adımından girin (ya da ERPLIC_API_KEY ortam değişkenini tanımlayın).";
            return null;
        }

        // A corrupt license key alongside a usable API key still builds the gate, but this message
        // is kept as the setup error.
        var bozukAnahtar = anahtarKodla.Bozuk
            ? "Müşteri lisans anahtarı kayıtlı ama ÇÖZÜLEMİYOR: şifreleme anahtarı (DataProtection halkası) kayıp. Lisans doğrulanamaz; Ayarlar → Lisans adımından lisans anahtarını yeniden girin."
            : null;

        try
        {
            var hizmetler = new ServiceCollection();
            // The SDK logs through a filter that is given the current offline validity as a
            // delegate, evaluated when the filter calls it.
            hizmetler.AddSingleton<ILoggerFactory>(new LisansGunlukSuzgeci(_logFabrikasi, () => CevrimdisiGecerli));
            hizmetler.AddLogging();
            hizmetler.AddSingleton<TimeProvider>(TimeProvider.System);
            hizmetler.AddErpLicensing(o =>
            {
                // File settings are bound first, then the resolved keys and enrollment flag
                // override them; product code and required module are filled only when left empty.
                _cfg.GetSection("ErpLicensing").Bind(o);
                o.ApiKey = apiKey;
                o.LicenseKey = anahtar;
                o.AutomaticEnrollment = otomatikKayit;
                if (o.ProductCode.Length == 0) o.ProductCode = "TCMBKUR";
                if (o.RequiredModules.Count == 0) o.RequiredModules.Add("TCMBKUR.LOGO.001");
                o.AppVersion = SurumBilgisi.Surum;
            });
            var saglayici = hizmetler.BuildServiceProvider();
            var kapi = saglayici.GetRequiredService<SdkKapisi>();
            var kayitci = saglayici.GetRequiredService<IInstallationEnrollmentClient>();
            kapi.StateChanged += SdkDurumDegisti;

            // Fields are assigned only after every service resolves; if anything throws, Kapat has
            // already cleared them and the next call tries again.
            _saglayici = saglayici;
            _kapi = kapi;
            _kayitci = kayitci;
            _imza = imza;
            _kurulumHatasi = bozukAnahtar;
            _otomatikKayit = otomatikKayit;
            // The caller already holds _kilit, so the lock-free variant applies the provider's
            // last enrollment.
            KayitYukunuIsleKilitsiz(kayitci.LastEnrollment);
            return kapi;
        }
        catch (Exception ex)
        {
            _kurulumHatasi = ex.Message;
            _log.LogError(ex, "ErpLic SDK yapılandırması geçersiz.");
            return null;
        }
    }

    /// <summary>
    /// SDK notifications are always mapped for the default module; listener exceptions are logged
    /// and not passed back into the SDK.
    /// </summary>
    private void SdkDurumDegisti(object? sender, LicenseStatus d)
    {
        try { StateChanged?.Invoke(Cevir(d, "TCMBKUR.LOGO.001")); }
        catch (Exception ex) { _log.LogWarning(ex, "Lisans durum bildirimi dinleyicisi hata verdi."); }
    }

    /// <summary>
    /// Unsubscribes before disposing the provider and resets all automatic-enrollment state;
    /// _kurulumHatasi is left for Kapi to overwrite.
    /// </summary>
    private void Kapat()
    {
        if (_kapi is not null)
            _kapi.StateChanged -= SdkDurumDegisti;
        _saglayici?.Dispose();
        _saglayici = null;
        _kapi = null;
        _kayitci = null;
        _imza = "";
        _otomatikKayit = false;
        _otomatikApiKey = "";
        _otomatikApiAnahtariIptal = false;
        _sonKayit = null;
    }

    private void KayitYukunuIsle(InstallationEnrollmentPayload? yuk)
    {
        if (yuk is null) return;
        lock (_kilit) KayitYukunuIsleKilitsiz(yuk);
    }

    /// <summary>
    /// The record is always kept, but the automatic key changes only in automatic-enrollment mode:
    /// Blocked clears it and sets the cancel flag, a non-blank key replaces it, and a blank key
    /// keeps the previous one.
    /// </summary>
    private void KayitYukunuIsleKilitsiz(InstallationEnrollmentPayload? yuk)
    {
        if (yuk is null) return;
        _sonKayit = KurulumKayitBilgisi.From(yuk);
        if (!_otomatikKayit) return;
        _otomatikApiAnahtariIptal = string.Equals(yuk.State, "Blocked", StringComparison.OrdinalIgnoreCase);
        if (_otomatikApiAnahtariIptal)
            _otomatikApiKey = "";
        else if (!string.IsNullOrWhiteSpace(yuk.ApiKey))
            _otomatikApiKey = yuk.ApiKey;
    }

    /// <summary>
    /// Order is configuration, then a present protected setting, then the environment; the corrupt
    /// flag is reported only when all three yield nothing.
    /// </summary>
    private (string Deger, bool Bozuk) ApiKeyCozDurum()
    {
        var yapilandirma = _cfg["ErpLicensing:ApiKey"];
        if (!string.IsNullOrWhiteSpace(yapilandirma)) return (yapilandirma.Trim(), false);
        var gizli = Oku(ApiKeyAyari);
        if (gizli.Var) return (gizli.Deger.Trim(), false);
        var ortam = (Environment.GetEnvironmentVariable(ApiKeyOrtam) ?? "").Trim();
        return ortam.Length > 0 ? (ortam, false) : ("", gizli.Bozuk);
    }
    /// <summary>
    /// Returns only a manually supplied key, never the one obtained by automatic enrollment.
    /// </summary>
    internal string ElleApiKeyCoz() => ApiKeyCozDurum().Deger;

    internal string ApiKeyCoz()
    {
        // A manual key takes precedence over the automatically enrolled one.
        var elle = ApiKeyCozDurum().Deger;
        if (elle.Length > 0) return elle;
        lock (_kilit) return _otomatikApiKey;
    }

    /// <summary>
    /// Unlike the API key, the license key has no environment-variable source.
    /// </summary>
    private (string Deger, bool Bozuk) AnahtarCozDurum()
    {
        var yap = _cfg["ErpLicensing:LicenseKey"];
        if (!string.IsNullOrWhiteSpace(yap)) return (yap.Trim(), false);
        var gizli = Oku(AnahtarAyari);
        return (gizli.Deger.Trim(), gizli.Bozuk);
    }

    private SirCozum Oku(string anahtar)
    {
        try
        {
            return _ayar.GetSecretDurum(anahtar);
        }
        catch (Exception ex)
        {
            bool ilk;
            lock (_okumaHatasi) ilk = _okumaHatasi.Add(anahtar);
            if (ilk) _log.LogWarning(ex, "Lisans ayarı okunamadı: {Anahtar}", anahtar);
            // A thrown read is treated as an absent setting, so resolution continues with the next
            // source.
            return SirCozum.Yok;
        }
    }

    /// <summary>
    /// Only the hex digest is kept in _imza; e.g. key K, license L and flag True hash the string
    /// K\0L\0True.
    /// </summary>
    private static string Imzala(string apiKey, string anahtar)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(apiKey + "\0" + anahtar)));

    public void Dispose()
    {
        // Detaches from the store event and disposes the SDK provider under the lock.
        if (_cevrimdisiOlaylari is not null)
            _cevrimdisiOlaylari.LisansDosyasiKabulEdildi -= CevrimdisiDosyaDegisti;
        lock (_kilit) Kapat();
    }
}
