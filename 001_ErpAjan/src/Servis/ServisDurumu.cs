/*
 * Declares ServisDurumu, an enum whose six values are explicitly numbered, from Yok at 0 to
 * Bilinmiyor at 5.
 */
namespace Erp.Ajan.Servis;

public enum ServisDurumu
{
    Yok = 0,
    Calisiyor = 1,
    Durdu = 2,
    Baslatiliyor = 3,
    Durduruluyor = 4,
    Bilinmiyor = 5,
}
