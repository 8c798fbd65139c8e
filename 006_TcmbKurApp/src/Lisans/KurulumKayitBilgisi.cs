/*
 * Converts the licence server's installation enrollment payload into the app's own record. Most
 * fields are copied unchanged, but two are normalised: the state string becomes a
 * KurulumKayitDurumu value, with Bilinmiyor as the fallback, and the pairing address is kept only
 * when it is an absolute http or https URI.
 */
using ErpLic.Core.Api;

namespace TcmbKur.App.Lisans;

/// <summary>
/// Lisans sunucusundan gelen kurulum kaydının uygulamadaki hali.
/// </summary>
public sealed record KurulumKayitBilgisi(
    Guid    KurulumId,
    string  Urun,
    KurulumKayitDurumu    Durum,
    string? EslesmeKodu,
    Uri?    EslesmeAdresi,
    DateTimeOffset EslesmeBitis,
    int?    LisansId,
    int?    CihazId,
    DateTimeOffset Duzenlenme)
{
    /// <summary>Kurulum kayıt yükünü uygulamanın kayıt biçimine çevirir.</summary>
    public static KurulumKayitBilgisi From(InstallationEnrollmentPayload yuk)
    {
        // A null payload throws ArgumentNullException before any field is read.
        ArgumentNullException.ThrowIfNull(yuk);
        return new KurulumKayitBilgisi(
            KurulumId:      yuk.InstallationId,
            Urun:           yuk.Product,
            Durum:          DurumuCevir(yuk.State),
            EslesmeKodu:    yuk.PairingCode,
            EslesmeAdresi:  GuvenliAdres(yuk.PairingUrl),
            EslesmeBitis:   yuk.PairingExpiresAt,
            LisansId:       yuk.LicenseId,
            CihazId:        yuk.DeviceId,
            Duzenlenme:     yuk.IssuedAt);
    }

    /// <summary>
    /// Matching ignores letter case. Null or unrecognised text yields Bilinmiyor instead of
    /// throwing, so an unexpected server value never breaks the conversion.
    /// </summary>
    private static KurulumKayitDurumu DurumuCevir(string durum) =>
        Enum.TryParse<KurulumKayitDurumu>(durum, ignoreCase: true, out var sonuc)
            ? sonuc
            : KurulumKayitDurumu.Bilinmiyor;

    /// <summary>Tarayıcıya yönlendirilen adres yalnız http/https olabilir.</summary>
    private static Uri? GuvenliAdres(string? adres)
    {
        // A null string, a relative path, or any other scheme, such as ftp, all give null, so
        // callers must handle a missing pairing address.
        return Uri.TryCreate(adres, UriKind.Absolute, out var sonuc)
               && (sonuc.Scheme == Uri.UriSchemeHttps || sonuc.Scheme == Uri.UriSchemeHttp)
            ? sonuc
            : null;
    }
}
