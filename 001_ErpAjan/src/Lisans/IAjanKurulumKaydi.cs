namespace Erp.Ajan.Lisans;

/// <summary>
/// Son exposes the latest registration result without triggering a new attempt.
/// </summary>
public interface IAjanKurulumKaydi
{
    OtomatikKayitSonucu Son { get; }
    Task<OtomatikKayitSonucu> KayitOlAsync(CancellationToken ct = default);
}
