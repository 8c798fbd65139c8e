using Microsoft.Extensions.Logging;
using TcmbKur.Core.Lisans;

namespace TcmbKur.App.Lisans;

/// <summary>
/// Lisans hatırlatma turu: lisans geçersizse ya da bitişe az kaldıysa (deneme 7, lisans 30 gün; göstergedeki eşik)
/// günlüğe uyarı yazar. <see cref="LisansHatirlatmaServisi"/> düzenli çalıştırır.
/// </summary>
public sealed class LisansHatirlatmaci(ILicenseGate kapi, ILogger<LisansHatirlatmaci> log)
{
    /// <summary>Sonuç: "gecersiz", "az-kaldi" ya da "tamam".</summary>
    public async Task<string> BirTurAsync(CancellationToken ct)
    {
        var durum = await kapi.GetStateAsync(ct).ConfigureAwait(false);
        if (!durum.Gecerli)
        {
            log.LogWarning("Lisans geçerli değil: {Mesaj}", durum.Mesaj);
            return "gecersiz";
        }
        if (durum.KalanGun <= (durum.Deneme ? 7 : 30))
        {
            log.LogWarning("Lisansın bitmesine {Gun} gün kaldı: {Mesaj}", durum.KalanGun, durum.Mesaj);
            return "az-kaldi";
        }
        return "tamam";
    }
}
