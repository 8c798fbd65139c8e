namespace TcmbKur.App.Lisans;

using TcmbKur.Core.Lisans;

/// <summary>
/// Çevrimdışı lisans kararını sunucudan önce kullanma kuralı. Taze okumada çevrimdışı karar atlanır
/// ve sunucu her zaman denenir.
/// </summary>
public static class CevrimdisiOncelik
{
    /// <param name="tazele"><c>true</c>=taze okuma; sunucu her zaman denenir.</param>
    /// <param name="cevrimdisiKarar">Geçerli çevrimdışı karar; yoksa <c>null</c>.</param>
    /// <returns><c>true</c>=sunucudan taze durum denenmeli; <c>false</c>=çevrimdışı karar yeterli.</returns>
    public static bool SunucuyaGitmeli(bool tazele, LisansBilgisi? cevrimdisiKarar)
        => tazele || cevrimdisiKarar is not { Gecerli: true };
}
