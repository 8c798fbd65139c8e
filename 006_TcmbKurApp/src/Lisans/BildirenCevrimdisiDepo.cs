/*
 * Wraps another offline store and raises an acceptance event after a write or an accepted import,
 * while reads pass straight through.
 */
using Erp.Licensing.Client;
using Erp.Licensing.Client.Gate;
using Microsoft.Extensions.Logging;

namespace TcmbKur.App.Lisans;

/// <summary>
/// Çevrimdışı lisans deposu dekoratörü: <see cref="IOfflineStore.Write"/> ve <see cref="IOfflineStore.IceAktar"/>
/// başarılı sonuçtan sonra <see cref="ICevrimdisiLisansOlaylari.LisansDosyasiKabulEdildi"/> yükseltir.
/// </summary>
public sealed class BildirenCevrimdisiDepo(IOfflineStore ic, ILogger<BildirenCevrimdisiDepo> log)
    : IOfflineStore, ICevrimdisiLisansOlaylari
{
    public event EventHandler? LisansDosyasiKabulEdildi;

    /// <summary>Sarılan iç depo.</summary>
    public IOfflineStore Ic => ic;

    public OfflineLicense? Read() => ic.Read();

    public void Write(OfflineFile dosya)
    {
        ic.Write(dosya);
        // Runs only after the inner write returns, so if that write throws, no event fires.
        Bildir();
    }

    public CevrimdisiIceAktarma IceAktar(byte[] icerik)
    {
        var sonuc = ic.IceAktar(icerik);
        // Only the Kabul outcome notifies; every other import result is returned without an event.
        if (sonuc == CevrimdisiIceAktarma.Kabul) Bildir();
        return sonuc;
    }

    private void Bildir()
    {
        // A listener's exception is logged and swallowed, so the write or import still completes
        // normally for the caller.
        try
        {
            LisansDosyasiKabulEdildi?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception e)
        {
            log.LogWarning(e, "Çevrimdışı lisans bildirimi dinleyicisi hata verdi.");
        }
    }
}
