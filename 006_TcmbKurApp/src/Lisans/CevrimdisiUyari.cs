using ErpLic.Core.Api;

namespace TcmbKur.App.Lisans;

/// <summary>
/// Çevrimdışı lisans dosyasının bitişi yaklaşınca uyarı kuralı: bitişe <see cref="EsikGun"/> gün ya da daha az kaldıysa.
/// </summary>
public static class CevrimdisiUyari
{
    /// <summary>Dosyanın yenilenmesi için tanınan süre (ücretli lisansın gösterge eşiğiyle aynı).</summary>
    public const int EsikGun = 30;

    /// <summary>Bitişe kalan gün, yukarı yuvarlanmış; bitmişse 0.</summary>
    public static int KalanGun(OfflineLicensePayload dosya, DateTimeOffset simdi)
        => Math.Max(0, (int)Math.Ceiling((dosya.ExpiresAt - simdi).TotalDays));

    /// <summary>Dosya henüz bitmedi ama bitişe eşik kadar ya da daha az kaldı.</summary>
    public static bool AzKaldiMi(OfflineLicensePayload dosya, DateTimeOffset simdi)
        => dosya.ExpiresAt > simdi && dosya.ExpiresAt - simdi <= TimeSpan.FromDays(EsikGun);
}
