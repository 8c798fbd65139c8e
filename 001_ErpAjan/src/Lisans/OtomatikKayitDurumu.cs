/*
 * Declares OtomatikKayitDurumu, an enum whose six values are explicitly numbered 0 through 5.
 */
namespace Erp.Ajan.Lisans;

public enum OtomatikKayitDurumu
{
    Kapali = 0,
    Bilinmiyor = 1,
    Bekliyor = 2,
    Hazir = 3,
    Iptal = 4,
    Ulasilamadi = 5,
}
