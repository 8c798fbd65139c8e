/*
 * Runs the exchange-rate import and the daily check report on timers as a hosted background
 * service. After a short start-up delay it reads settings once, optionally runs an import at
 * start, and computes the next import and check times with Planla. It then wakes every 30 seconds
 * to reread settings, replan when timing fields change, and fire whichever of the two is due.
 * Imports go through CalistirAsync, which skips overlapping runs and unready settings, and checks
 * go through KontrolAsync; both are followed by a replan. Each tick also lets GunlukleriTemizle
 * delete old log rows at its own interval.
 */
using TcmbKur.App.Logging;
using TcmbKur.Core.Data.Config;
using TcmbKur.Core.Kur;
using TcmbKur.Core.Scheduling;
using KurAyarlari = TcmbKur.Core.Kur.KurAyarlari;

namespace TcmbKur.App.Worker;

/// <summary>
/// TCMB kur içeri-aktarımının zamanlamalı çalıştırıcısı.
///
/// 30 sn'de bir ayarları okur ve zamanı gelince <see cref="KurImportService"/>'i
/// hazırlık denetiminden geçirerek çağırır; günlük kontrol raporunu da kendi saatinde çalıştırır.
/// Ayarlarda zamanlama, KontrolAktif, KontrolHour ya da KontrolMinute değişmişse
/// sonraki çalıştırmalar yeniden hesaplanır.
///
/// Eski günlük kayıtlarının temizliği de burada yapılır.
/// </summary>
public sealed class KurWorker : BackgroundService
{
    private readonly KurImportService _import;
    private readonly KurKontrolService _kontrol;
    private readonly IKurAyarSaglayici _ayarlar;
    private readonly RuntimeSettings _settings;
    private readonly AppLogRepository _loglar;
    private readonly ILogger<KurWorker> _log;
    /// <summary>
    /// _next and _nextKontrol hold local wall-clock times compared against DateTime.Now. A null
    /// _nextKontrol means the check report is off.
    /// </summary>
    private DateTime? _next;
    private DateTime? _nextKontrol;
    /// <summary>
    /// The cleanup time uses UTC and starts at construction, so the first tick already performs a
    /// cleanup.
    /// </summary>
    private DateTime _sonrakiTemizlik;

    public KurWorker(KurImportService import, KurKontrolService kontrol,
        IKurAyarSaglayici ayarlar, RuntimeSettings settings, AppLogRepository loglar,
        ILogger<KurWorker> log)
    {
        _import = import;
        _kontrol = kontrol;
        _ayarlar = ayarlar;
        _settings = settings;
        _loglar = loglar;
        _log = log;
        _sonrakiTemizlik = DateTime.UtcNow;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Uygulama başlangıcının oturması için kısa bir bekleme.
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // a stays null when the first read fails. Planla then sets a provisional import time and
        // no check time, and the loop retries the read on every tick.
        KurAyarlari? a = null;
        try
        {
            a = _ayarlar.Oku();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Ayarlar okunamadı; zamanlayıcı 60 sn sonra tekrar deneyecek");
        }
        if (a != null && a.RunAtStart)
        {
            await CalistirAsync(a, "başlangıç", stoppingToken);
        }

        Planla(a);

        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
        while (await SafeWaitAsync(timer, stoppingToken))
        {
            try
            {
                // The time is taken once per tick, before the settings are read, so both due
                // checks compare against the same instant.
                var now = DateTime.Now;
                // A throw here is caught below and only logged, so a failing read keeps the
                // previous settings and plan until a later tick succeeds.
                var yeni = _ayarlar.Oku();
                // The plan is rebuilt only when no settings were held yet or PlanDegisti finds a
                // change in the timing fields; runs and checks always use the settings read now.
                var planDegisti = a == null || PlanDegisti(a, yeni);
                a = yeni;
                if (planDegisti) Planla(a);
                // Planla is called after every due run, whether the run happened, was skipped or
                // failed. A missed slot is therefore not retried here; the next time is computed
                // from the moment the run returns.
                if (_next.HasValue && now >= _next.Value)
                {
                    await CalistirAsync(a, "zamanlı", stoppingToken);
                    Planla(a);
                }
                // Import and check are evaluated independently in the same tick, import first, and
                // each replan recomputes both times.
                if (_nextKontrol.HasValue && now >= _nextKontrol.Value)
                {
                    await KontrolAsync(a, stoppingToken);
                    Planla(a);
                }
                GunlukleriTemizle();
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Kur zamanlayıcı döngü hatası");
            }
        }
    }

    // Aynı anda iki çalıştırma istenmez: içeri aktarım zaten sürüyorsa bu tur atlanır.
    private async Task CalistirAsync(KurAyarlari a, string neden, CancellationToken ct)
    {
        // A busy import or unready settings only log at Information level and return; the caller
        // replans either way.
        if (_import.Calisiyor)
        {
            _log.LogInformation("Kur çalışması atlandı ({Neden}): zaten sürüyor", neden);
            return;
        }
        var hazirlik = KurHazirlik.Degerlendir(a);
        if (!hazirlik.Hazir)
        {
            _log.LogInformation("Kur çalışması beklemede ({Neden}): {Sebep}", neden, hazirlik.Neden);
            return;
        }

        try
        {
            // The target day comes from HedefGun applied to the current local time, so start-up
            // and scheduled runs use the same configured offset.
            var hedef = a.HedefGun(DateTime.Now);
            var s = await _import.CalistirAsync(
                new KurCalismaIstegi(hedef, KurCalismaTetik.Zamanli, "zamanlayıcı"), ct);
            // The last-run stamp is written after every completed call, including unsuccessful
            // results, and only an exception skips it. An unsuccessful result is logged at Debug
            // level only.
            _settings.SetString("Schedule.LastRunUtc", DateTime.UtcNow.ToString("O"));
            if (!s.Basarili)
            {
                _log.LogDebug("Zamanlı kur çalışması hatalı ({Neden}): {Hata}",
                    neden, s.Ozet.Hata);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the loop in ExecuteAsync can stop. Every other exception
            // is logged and swallowed, which keeps the timer alive.
            throw;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Zamanlı kur çalışması başarısız ({Neden})", neden);
        }
    }

    // Günlük kontrol raporu: içeri aktarım zamanlamasından bağımsız, kendi saatini izler.
    private async Task KontrolAsync(KurAyarlari a, CancellationToken ct)
    {
        try
        {
            var hedef = a.HedefGun(DateTime.Now);
            var sonuc = await _kontrol.CalistirAsync(hedef, "zamanlayıcı", ct);
            _log.LogInformation("Kontrol raporu: {Hedef:dd.MM.yyyy} → {Durum}, e-posta: {Mail}",
                hedef, sonuc.Durum, sonuc.MailDurumu);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Kontrol çalışması başarısız");
        }
    }

    /// <summary>
    /// Only the derived import schedule and the three check fields count here. The comparison of
    /// Zamanlama values relies on whatever equality their type defines.
    /// </summary>
    private static bool PlanDegisti(KurAyarlari eski, KurAyarlari yeni) =>
        KurZamanlama.Zamanlama(eski) != KurZamanlama.Zamanlama(yeni)
        || eski.KontrolAktif != yeni.KontrolAktif
        || eski.KontrolHour != yeni.KontrolHour
        || eski.KontrolMinute != yeni.KontrolMinute;

    // İçeri aktarım ya da kontrol saati değişmiş olabilir — mevcut planın hâlâ geçerli
    // olduğunu varsaymıyoruz; hepsini tekrar hesaplıyoruz.
    private void Planla(KurAyarlari? a)
    {
        if (a == null)
        {
            // Without settings, a provisional import time one minute ahead is set and the check is
            // disabled. This path skips the settings-store write and the log line below.
            _next = DateTime.Now.AddMinutes(1);
            _nextKontrol = null;
            return;
        }
        DateTime d = DateTime.Now;
        // Both plans are computed from the same instant d.
        _next = KurZamanlama.Sonraki(KurZamanlama.Zamanlama(a), d);
        // Kontrol her gün sabit saatte.
        _nextKontrol = a.KontrolAktif
            ? KurZamanlama.Sonraki(KurZamanlama.Ayar(ScheduleMode.Daily,
                0, a.KontrolHour, a.KontrolMinute, 1, 1), d)
            : null;
        // Saving the next times is best-effort: a failing settings store must not stop the plan
        // from being used or logged. A disabled check is saved as an empty string.
        try
        {
            _settings.SetString("Schedule.NextRunLocal", _next.Value.ToString("O"));
            _settings.SetString("Kontrol.NextRunLocal", _nextKontrol?.ToString("O") ?? "");
        }
        catch
        {
        }
        _log.LogInformation(
            "Sonraki kur çalışması: {Next:dd.MM.yyyy HH:mm} ({Mode}, hedef {Hedef:dd.MM.yyyy}); kontrol: {Kontrol}",
            _next, a.Mode, a.HedefOfset == 1 ? "yarın" : "bugün",
            _nextKontrol?.ToString("dd.MM.yyyy HH:mm") ?? "kapalı");
    }

    /// <summary>
    /// Günlük süpürge (<see cref="LogSaklama"/>): <c>Log.SaklamaGun</c> ayarından daha eski
    /// kayıtları siler, <see cref="LogSaklama.Sikligi"/> aralığında bir kez. Sınır
    /// hesaplanamazsa dokunmaz.
    /// </summary>
    private void GunlukleriTemizle()
    {
        if (DateTime.UtcNow < _sonrakiTemizlik)
            return;
        // The next cleanup time moves forward before the attempt, so a failed or skipped cleanup
        // also waits a full LogSaklama.Sikligi interval.
        _sonrakiTemizlik = DateTime.UtcNow.Add(LogSaklama.Sikligi);
        try
        {
            var gun = _settings.GetInt("Log.SaklamaGun", LogSaklama.VarsayilanGun);
            var sinir = LogSaklama.Sinir(gun, DateTime.UtcNow);
            // When Sinir returns null, no rows are deleted.
            if (sinir == null)
                return;
            var silinen = _loglar.Temizle(sinir.Value);
            if (silinen > 0)
                _log.LogInformation("Günlük temizliği: {Silinen} kayıt silindi ({Gun} günden eski).",
                    silinen, gun);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Günlük temizliği yapılamadı");
        }
    }

    /// <summary>
    /// Cancellation becomes false so the while loop ends quietly. WaitForNextTickAsync also returns
    /// false once the timer is disposed.
    /// </summary>
    private static async Task<bool> SafeWaitAsync(PeriodicTimer timer, CancellationToken ct)
    {
        try
        {
            return await timer.WaitForNextTickAsync(ct);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }
}
