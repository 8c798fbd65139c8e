using Erp.Licensing.Client;
using Erp.Licensing.Client.Gate;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Erp.Ajan.Lisans;

/// <summary>
/// ErpLicensing'e ince sarmalayıcı. İstemci ilk kullanımda kurulur; kurulamazsa lisanslı
/// modüller kapalı kalır.
/// </summary>
public sealed class ErpLicAjanLisans : IAjanLisans, IAjanKurulumKaydi, IDisposable
{
    private readonly IConfiguration _cfg;
    private readonly ILoggerFactory _logFabrikasi;
    private readonly AjanSecenekleri _s;
    private readonly ILogger _log;
    private readonly Lock _kilit = new();
    private ServiceProvider? _sp;
    private ILicenseGate? _kapi;
    private IInstallationEnrollmentClient? _kayitci;
    private bool _otomatikKayit;
    private string? _kurulumHatasi;
    private OtomatikKayitSonucu _son = OtomatikKayitSonucu.Yeni(OtomatikKayitDurumu.Bilinmiyor);

    public ErpLicAjanLisans(IConfiguration cfg, ILoggerFactory logFabrikasi, AjanSecenekleri s)
    {
        _cfg = cfg;
        _logFabrikasi = logFabrikasi;
        _s = s;
        _log = logFabrikasi.CreateLogger<ErpLicAjanLisans>();
    }

    /// <summary>
    /// <see cref="KayitOlAsync"/>'in son sonucu; hiç denenmediyse Bilinmiyor. Okumak ağ kullanmaz.
    /// </summary>
    public OtomatikKayitSonucu Son { get { lock (_kilit) { Kapi(); return _otomatikKayit ? _son : OtomatikKayitSonucu.Kapali; } } }

    /// <summary>
    /// Otomatik kurulum kaydını dener. Blocked engel sayılır; yanıtta anahtar varsa Hazır,
    /// yoksa Bekliyor.
    /// </summary>
    public async Task<OtomatikKayitSonucu> KayitOlAsync(CancellationToken ct = default)
    {
        IInstallationEnrollmentClient? c;
        // The client is copied under the lock and the network call is made outside it, so other
        // callers are not blocked.
        lock (_kilit) { Kapi(); c = _otomatikKayit ? _kayitci : null; }
        if (c is null)
            return OtomatikKayitSonucu.Kapali;

        OtomatikKayitSonucu sonuc;
        try
        {
            var p = await c.EnrollAsync(ct).WaitAsync(KayitZamanAsimi, ct);
            sonuc = OtomatikKayitSonucu.YanittanCevir(p.State, p.ApiKey);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // Ulaşılamamak hata değil; istisna metni gizli bilgi taşıyabileceği için
            // yalnız tür adı günlüğe yazılır.
            Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_log,
                "Otomatik kurulum kaydı şu anda alınamadı ({Tur}).", ex.GetType().Name);
            sonuc = OtomatikKayitSonucu.Yeni(OtomatikKayitDurumu.Ulasilamadi);
        }

        // Failed attempts also overwrite the previous result, so Son always shows the latest try.
        lock (_kilit) { _son = sonuc; }
        return sonuc;
    }

    public async Task<AjanLisansDurumu> DurumAsync(CancellationToken ct = default)
    {
        var gate = Kapi();
        if (gate is null) return Yapilandirilmamis();
        try
        {
            // The 5-second cap here and the 3-second cap in the health endpoint mean the endpoint
            // gives up first.
            var st = await gate.GetStateAsync(ct).WaitAsync(TimeSpan.FromSeconds(5), ct);
            return Cevir(st);
        }
        catch (Exception ex) when (!(ex is OperationCanceledException) || !ct.IsCancellationRequested)
        {
            // Geçerli olmayan bir lisansın menüsü boşalmalı, yanıt hiç gelmemesi değil.
            return new AjanLisansDurumu("Hata", false, [], null, ex.GetType().Name);
        }
    }

    public async Task<bool> ModulAcikAsync(string modul, CancellationToken ct = default)
        => modul is null || (await DurumAsync(ct)).ModulAcik(modul);

    public async Task<AjanLisansDurumu> YenileAsync(CancellationToken ct = default)
    {
        var gate = Kapi();
        if (gate is null) return Yapilandirilmamis();
        try
        {
            // Unlike DurumAsync there is no timeout, and every OperationCanceledException
            // propagates, even one the caller did not request.
            var st = await gate.RefreshAsync(ct);
            return Cevir(st);
        }
        catch (Exception ex) when (!(ex is OperationCanceledException))
        {
            return new AjanLisansDurumu("Hata", false, [], null, ex.GetType().Name);
        }
    }

    private AjanLisansDurumu Yapilandirilmamis()
        => new("Yapilandirilmamis", false, [], null, _kurulumHatasi ?? "ErpLicensing bölümü eksik.");

    // Saf tutuldu: kapı, yapılandırma ve günlük gerektirmez.
    internal static AjanLisansDurumu Cevir(LicenseStatus st)
    {
        // A module is listed only when the licence is allowed and HasModule confirms it; a denied
        // licence yields an empty list.
        var moduller = st.Allowed
            ? st.Modules.Where(m => st.HasModule(m.Code)).Select(m => m.Code).ToList()
            : [];
        // Engel nedeni uyarı etiketine basılıyor. Bir lisans sunucusu engel gerekçesine
        // kurumun güvenmediği verileri koyabilir.
        var neden = st.Reason;
        // Reason is cut to 120 characters; for example a 300-character reason keeps characters 0
        // to 119.
        return new(st.State.ToString(), st.Allowed, moduller, st.Grant?.EndsAt,
            neden is { Length: > 120 } ? neden[..120] : st.Reason);
    }

    private ILicenseGate? Kapi()
    {
        lock (_kilit)
        {
            // Setup runs at most once: after a success or a recorded failure, later calls return
            // the cached result without retrying.
            if (_kapi is not null || _kurulumHatasi is not null)
                return _kapi;
            try
            {
                // Seçenekler burada bağlanıyor.
                var sec = _cfg.GetSection("ErpLicensing");
                var bagli = new ErpLicensingOptions();
                Microsoft.Extensions.Configuration.ConfigurationBinder.Bind(sec, bagli);
                // Ürün kodu yazılmamışsa ajanınki kullanılır.
                if (string.IsNullOrWhiteSpace(bagli.ProductCode))
                    bagli.ProductCode = _s.UrunKodu;
                // Sürüm yazılmamışsa ajanın sürümü kullanılır.
                bagli.AppVersion ??= _s.SurumMetni();

                var dizin = AjanLisansYollari.Klasor(_s);
                Directory.CreateDirectory(dizin);
                bagli.CacheFile ??= AjanLisansYollari.Onbellek(_s);
                bagli.OfflineFile ??= Path.Combine(dizin, "lisans.erplic");
                bagli.RevokedFile ??= AjanLisansYollari.Iptal(_s);
                // All licence files default to the agent's data folder, which is created before
                // the client is built.
                bagli.InstallationFile ??= Path.Combine(dizin, "kurulum.json");

                // Anahtar yazılıysa otomatik kayıt yapılmaz.
                _otomatikKayit = bagli.AutomaticEnrollment
                    && string.IsNullOrWhiteSpace(bagli.ApiKey)
                    && string.IsNullOrWhiteSpace(bagli.LicenseKey);

                var hatalar = bagli.Hatalar();
                if (hatalar.Count > 0)
                {
                    // Validation errors are stored like an exception, so this configuration is not
                    // retried either.
                    _kurulumHatasi = string.Join(" ", hatalar);
                    return null;
                }

                var sc = new ServiceCollection();
                // The host's logger factory is registered first so the client logs go to the same
                // sinks.
                sc.AddSingleton(_logFabrikasi);
                sc.AddLogging();
                sc.AddErpLicensing(bagli);
                _sp = sc.BuildServiceProvider();
                _kapi = _sp.GetRequiredService<ILicenseGate>();
                // Anahtarsız kurulumda kaydı yapan istemci; kayıtlı olmayabilir.
                _kayitci = _sp.GetService<IInstallationEnrollmentClient>();
                return _kapi;
            }
            catch (Exception ex)
            {
                _kurulumHatasi = ex.Message;
                _log.LogWarning("Lisans istemcisi kurulamadı; lisanslı modüller kapalı: {Neden}", ex.Message);
                return null;
            }
        }
    }

    public void Dispose() => _sp?.Dispose();

    /// <summary>Otomatik kayıt isteği için üst sınır.</summary>
    private static readonly TimeSpan KayitZamanAsimi = TimeSpan.FromSeconds(20);
}

/// <summary>
/// Lisans istemcisinin dosya yolları; ajanın veri klasörü altındaki lisans klasöründe.
/// </summary>
public static class AjanLisansYollari
{
    public static string Klasor(AjanSecenekleri s) => Path.Combine(s.VeriKlasoruYolu(), "lisans");
    public static string Onbellek(AjanSecenekleri s) => Path.Combine(Klasor(s), "lisans.cache");
    public static string Iptal(AjanSecenekleri s) => Path.Combine(Klasor(s), "lisans.iptal");
}

/// <summary>Otomatik kurulum kaydının sonucu; istemci kütüphanesinin tipini taşımamak için ajana ait.</summary>
public sealed class OtomatikKayitSonucu
{
    /// <summary>Anahtar yalnız Hazır durumunda saklanır.</summary>
    internal OtomatikKayitSonucu(OtomatikKayitDurumu durum, string? deger = null)
    {
        Durum = durum;
        // Any key passed with a state other than Hazir is dropped, so AnahtarVar is true only when
        // Hazir.
        Deger = durum == OtomatikKayitDurumu.Hazir ? (deger ?? "").Trim() : "";
    }

    public OtomatikKayitDurumu Durum { get; }
    /// <summary>Alınan ham anahtar; Hazır değilse boş.</summary>
    internal string Deger { get; }
    public bool AnahtarVar => Deger.Length > 0;
    internal static OtomatikKayitSonucu Yeni(OtomatikKayitDurumu durum, string? deger = null) => new(durum, deger);

    /// <summary>
    /// Başka bir taraftan gelen durum ve anahtardan sonuç kurar.
    /// </summary>
    public static OtomatikKayitSonucu Uyarla(OtomatikKayitDurumu durum, string? anahtar = null) => new(durum, anahtar);

    /// <summary>Kayıt yanıtından yorum: Blocked engeldir; anahtar varsa Hazır, yoksa Bekliyor.</summary>
    internal static OtomatikKayitSonucu YanittanCevir(string? state, string? apiKey)
    {
        // Blocked takes precedence even when a key is present in the same response.
        if (string.Equals(state, "Blocked", StringComparison.OrdinalIgnoreCase))
            return new OtomatikKayitSonucu(OtomatikKayitDurumu.Iptal);
        if (!string.IsNullOrWhiteSpace(apiKey))
            return new OtomatikKayitSonucu(OtomatikKayitDurumu.Hazir, apiKey);
        return new OtomatikKayitSonucu(OtomatikKayitDurumu.Bekliyor);
    }

    /// <summary>
    /// Durum only, so logging the object never writes the key.
    /// </summary>
    public override string ToString() => $"OtomatikKayit({Durum})";

    public static OtomatikKayitSonucu Kapali { get; } = new(OtomatikKayitDurumu.Kapali);
}

/// <summary>
/// Otomatik kurulum kaydı.
/// </summary>
public interface IAjanKurulumKaydi
{
    /// <summary>Henüz denenmediyse Bilinmiyor; okumak ağ kullanmaz.</summary>
    OtomatikKayitSonucu Son { get; }

    /// <summary>İptal dışında istisna fırlatmaz; ağ yanıt vermezse Ulaşılamadı.</summary>
    public Task<OtomatikKayitSonucu> KayitOlAsync(CancellationToken ct = default);
}

/// <summary>Otomatik kayıt kapalı; her zaman Kapalı döner.</summary>
public sealed class KapaliKurulumKaydi : IAjanKurulumKaydi
{
    public OtomatikKayitSonucu Son => OtomatikKayitSonucu.Kapali;
    public Task<OtomatikKayitSonucu> KayitOlAsync(CancellationToken ct = default)
        => Task.FromResult(OtomatikKayitSonucu.Kapali);
}
