/*
 * Turns the offline license file into a LicenseStatus by checking, in order, for a missing file, a
 * fingerprint mismatch, expiry, and otherwise validity. Every status built from a file carries the
 * Cache source and the file's payload. Oku wraps Coz so that a failing read becomes a not-found
 * status with the Okunamadi message instead of an exception.
 */
using Erp.Licensing.Client.Gate;
using ErpLic.Core.Api;
using Microsoft.Extensions.Logging;

namespace TcmbKur.App.Lisans;

/// <summary>
/// Çevrimdışı lisans dosyasından <see cref="LicenseStatus"/> üretimi: dosya yoksa, başka cihaza aitse,
/// süresi dolmuşsa veya geçerliyse ilgili durum ve mesaj döner.
/// </summary>
public static class CevrimdisiKarar
{
    public const string Okunamadi = "Çevrimdışı lisans dosyası okunamadı.";
    public const string Yok = "Lisans yapılandırılmadı: çevrimdışı lisans dosyası da bulunamadı. Cihaz bilgi dosyasını indirip lisans dosyanızı buradan yükleyebilirsiniz.";
    public const string BaskaCihaz = "Çevrimdışı lisans dosyası başka bir cihaza ait.";
    public const string SuresiDoldu = "Çevrimdışı lisans dosyasının süresi dolmuş.";

    public static LicenseStatus Coz(OfflineLicense? dosya, DateTimeOffset simdi)
    {
        if (dosya is null)
            return LicenseStatus.Yok(simdi, Yok);
        // Device mismatch is checked before expiry, so an expired file from another device reports
        // the other-device message.
        if (!dosya.FingerprintMatches)
            return new LicenseStatus(LicenseState.FingerprintUyuşmuyor, LicenseSource.Cache, null, dosya.Payload,
                simdi, null, BaskaCihaz, null);
        // Expiry is inclusive: a payload whose ExpiresAt equals simdi is already expired.
        if (dosya.Payload.ExpiresAt <= simdi)
            return new LicenseStatus(LicenseState.Expired, LicenseSource.Cache, null, dosya.Payload, simdi, null,
                SuresiDoldu, null);
        return new LicenseStatus(LicenseState.Valid, LicenseSource.Cache, null, dosya.Payload, simdi, null,
            null, null);
    }

    public static LicenseStatus Oku(IOfflineStore depo, DateTimeOffset simdi, ILogger log)
    {
        try
        {
            return Coz(depo.Read(), simdi);
        }
        catch (Exception e)
        {
            log.LogWarning(e, Okunamadi);
            return LicenseStatus.Yok(simdi, Okunamadi);
        }
    }
}
