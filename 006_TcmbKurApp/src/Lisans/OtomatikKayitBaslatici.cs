/*
 * Tries automatic licence enrollment through ErpLicKapisi up to three times. It skips all attempts
 * when the offline licence is valid or enrollment is not required. It stops at the first non-null
 * KayitOlAsync result. If every attempt returns null or throws, it logs a deferral message and
 * ends.
 */
using Microsoft.Extensions.Logging;

namespace TcmbKur.App.Lisans;

/// <summary>
/// Çevrimdışı lisans geçerli değilse ve kayıt gerekiyorsa, artan aralıklarla birkaç kez otomatik lisans kaydı dener.
/// Uygulama açılırken kullanıcı arayüzü durum ekranını gösterebilmek için arka planda çalışır.
/// </summary>
internal sealed class OtomatikKayitBaslatici : Microsoft.Extensions.Hosting.BackgroundService
{
    /// <summary>
    /// Each delay is waited before its own attempt and they are not cumulative: the first attempt
    /// runs at once, and the third starts about 25 seconds in, plus however long the earlier
    /// attempts took.
    /// </summary>
    private static readonly TimeSpan[] Beklemeler =
    {
        TimeSpan.Zero,
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(20),
    };

    private readonly ErpLicKapisi lisans;
    private readonly Microsoft.Extensions.Logging.ILogger<OtomatikKayitBaslatici> log;

    public OtomatikKayitBaslatici(
        ErpLicKapisi lisans,
        Microsoft.Extensions.Logging.ILogger<OtomatikKayitBaslatici> log)
    {
        this.lisans = lisans;
        this.log = log;
    }

    protected override async Task ExecuteAsync(System.Threading.CancellationToken durdurma)
    {
        await Task.Yield();
        // The offline check comes first, so a valid licence file prevents any contact with the
        // licence server even when enrollment would otherwise be required.
        if (lisans.CevrimdisiGecerli)
        {
            log.LogInformation(
                "Çevrimdışı lisans dosyası geçerli; otomatik kayıt için lisans sunucusuna gidilmiyor.");
            return;
        }

        if (!lisans.OtomatikKayitGerekli)
        {
            return;
        }

        foreach (var bekleme in Beklemeler)
        {
            try
            {
                if (bekleme > TimeSpan.Zero)
                {
                    await Task.Delay(bekleme, durdurma).ConfigureAwait(false);
                }

                var sonuc = await lisans.KayitOlAsync(durdurma).ConfigureAwait(false);
                if (sonuc is not null)
                {
                    log.LogInformation("Otomatik lisans kaydı alındı: {Durum}", sonuc.Durum);
                    return;
                }
            }
            catch (OperationCanceledException) when (durdurma.IsCancellationRequested)
            {
                // This catch ends the method only when the host is stopping. An
                // OperationCanceledException raised for another reason falls to the next catch,
                // and the loop moves on to the next attempt.
                return;
            }
            catch (Exception)
            {
                // The exception object is not passed to the logger, so only this warning text is
                // recorded, without the error details.
                log.LogWarning("Otomatik lisans kaydı denemesi tamamlanamadı.");
            }
        }

        log.LogInformation("Otomatik lisans kaydı şimdilik ertelendi; durum ekrandan yenilenebilir.");
    }
}
