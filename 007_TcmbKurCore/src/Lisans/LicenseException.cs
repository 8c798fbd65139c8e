namespace TcmbKur.Core.Lisans;

/// <summary>
/// Lisans gerektiren iş geçerli lisans olmadan istendi; <see cref="Durum"/> nedenini taşır.
/// </summary>
public sealed class LicenseException(LisansBilgisi durum) : Exception(durum.Mesaj)
{
    public LisansBilgisi Durum { get; } = durum;
}
