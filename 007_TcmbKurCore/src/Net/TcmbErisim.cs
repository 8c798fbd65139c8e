/*
 * Enums for a network access outcome, proxy mode, and the detected Windows proxy state.
 */
namespace TcmbKur.Core.Net;

public enum ErisimDurum
{
    Basarili,
    Basarisiz,
    Atlandi
}

public enum VekilMod
{
    Otomatik,
    Yok,
    Elle
}

public enum WindowsVekilHal
{
    Okunamadi,       // kayıt defteri okunamadı
    Yok,
    Var
}
