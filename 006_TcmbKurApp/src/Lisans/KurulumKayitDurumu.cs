namespace TcmbKur.App.Lisans;

/// <summary>
/// Otomatik kurulum kaydının sunucudaki durumu; adlar sunucunun yanıtındaki adlarla aynıdır
/// (<see cref="KurulumKayitBilgisi"/> adla çevirir, tanınmayan ad Bilinmiyor olur).
/// </summary>
public enum KurulumKayitDurumu
{
    Bilinmiyor,
    /// <summary>Kurulum eşleştirme bekliyor.</summary>
    Pending,
    Trial,
    Licensed,
    Blocked,
}
