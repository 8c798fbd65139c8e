/*
 * Calls LisansHatirlatmaci.BirTurAsync once after a three-minute delay and then repeatedly with
 * six-hour waits, logging each round's result at Debug level. Both delays go through the injected
 * TimeProvider, so a test clock can advance time without real waiting.
 */
using Microsoft.Extensions.Logging;
using TcmbKur.Core.Lisans;

namespace TcmbKur.App.Lisans;

/// <summary>
/// Lisans hatırlatma turunu ilk gecikmeden sonra düzenli aralıklarla çalıştıran arka plan servisi.
/// </summary>
internal sealed class LisansHatirlatmaServisi : Microsoft.Extensions.Hosting.BackgroundService
{
    /// <summary>Uygulama açılır açılmaz çalışmasın diye ilk turdan önceki bekleme.</summary>
    public static readonly TimeSpan IlkGecikme = TimeSpan.FromMinutes(3);
    public static readonly TimeSpan Aralik = TimeSpan.FromHours(6);

    private readonly LisansHatirlatmaci hatirlatmaci;
    private readonly TimeProvider saat;
    private readonly Microsoft.Extensions.Logging.ILogger<LisansHatirlatmaServisi> log;

    public LisansHatirlatmaServisi(
        LisansHatirlatmaci hatirlatmaci,
        TimeProvider saat,
        Microsoft.Extensions.Logging.ILogger<LisansHatirlatmaServisi> log)
    {
        this.hatirlatmaci = hatirlatmaci;
        this.saat = saat;
        this.log = log;
    }

    protected override async Task ExecuteAsync(System.Threading.CancellationToken durdurma)
    {
        // Yielding first lets ExecuteAsync hand control back to the host immediately, so the
        // startup of other services is not held up by this loop.
        await Task.Yield();
        try
        {
            await Task.Delay(IlkGecikme, saat, durdurma).ConfigureAwait(false);
            while (!durdurma.IsCancellationRequested)
            {
                var sonuc = await hatirlatmaci.BirTurAsync(durdurma).ConfigureAwait(false);
                log.LogDebug("Lisans hatırlatma turu: {Sonuc}", sonuc);
                // The six-hour wait starts when a round ends, so round start times drift later by
                // however long each round takes.
                await Task.Delay(Aralik, saat, durdurma).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception hata)
        {
            // Any exception other than cancellation ends the loop permanently; no further rounds
            // run while the process stays up.
            log.LogWarning(hata, "Lisans hatırlatma zamanlayıcısı durdu.");
        }
    }
}
