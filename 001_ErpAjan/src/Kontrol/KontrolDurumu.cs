/*
 * Declares KontrolDurumu, an enum whose four values are explicitly numbered 0 through 3.
 */
namespace Erp.Ajan.Kontrol;

public enum KontrolDurumu
{
    Tamam = 0,
    Uyari = 1,
    Eksik = 2,
    /// <summary>Sadece bilgilendirme.</summary>
    Bilgi = 3,
}
