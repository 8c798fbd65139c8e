/*
 * Holds the parsed machine WinHTTP proxy state. Okunamadi and Yok are shared instances with empty
 * address and bypass list, and Ozet gives a one-line summary that shows the bypass list only when
 * it is non-empty.
 */
namespace TcmbKur.Core.Net;

/// <summary>
/// Makine geneli WinHTTP vekil ayarının okunan durumu.
/// </summary>
public sealed record WindowsVekilDurumu(WindowsVekilHal Hal, string Adres, string Atlananlar)
{
    public static readonly WindowsVekilDurumu Okunamadi = new(WindowsVekilHal.Okunamadi, "", "");
    public static readonly WindowsVekilDurumu Yok = new(WindowsVekilHal.Yok, "", "");

    public string Ozet => Hal switch
    {
        WindowsVekilHal.Yok => "Windows makine ayarı: vekil TANIMLI DEĞİL (doğrudan çıkış)",
        WindowsVekilHal.Var => "Windows makine ayarı: " + Adres
            + (Atlananlar.Length > 0 ? " (atlananlar: " + Atlananlar + ")" : ""),
        _ => "Windows makine ayarı okunamadı"
    };
}
