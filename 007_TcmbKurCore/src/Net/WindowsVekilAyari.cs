using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace TcmbKur.Core.Net;

/// <summary>
/// Makine geneli (Local Machine) WinHTTP vekil ayarı OKUNUR — YAZILMAZ.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowsVekilAyari
{
    internal const string KayitYolu =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\Connections";
    internal const string KayitAdi = "WinHttpSettings";

    /// <summary>
    /// Ayar bloğunu çözer: [0..11] başlık · [u32 uzunluk][ASCII adres] ·
    /// [u32 uzunluk][ASCII atlananlar]. Boş adres → <see cref="WindowsVekilDurumu.Yok"/>,
    /// bozuk blok → <see cref="WindowsVekilDurumu.Okunamadi"/>.
    /// </summary>
    public static WindowsVekilDurumu Coz(byte[]? blok)
    {
        // Anything shorter than the 12-byte header plus two 4-byte length fields (20 bytes) cannot
        // hold both strings.
        if (blok is null || blok.Length < 20) return WindowsVekilDurumu.Okunamadi;
        try
        {
            var i = 12;                   // [0..11] başlık
            var adres = DizeOku(blok, ref i);
            var atlanan = DizeOku(blok, ref i);
            // Both strings must read fully, or the whole block counts as unreadable rather than
            // partly trusted.
            if (adres is null || atlanan is null) return WindowsVekilDurumu.Okunamadi;
            adres = adres.Trim();
            return adres.Length == 0
                ? WindowsVekilDurumu.Yok
                : new WindowsVekilDurumu(WindowsVekilHal.Var, adres, atlanan.Trim());
        }
        catch
        {
            return WindowsVekilDurumu.Okunamadi;
        }
    }

    /// <summary>Bayt dizisinden [u32:uzunluk][ASCII] okur; uzunluk aşan değer → null.</summary>
    private static string? DizeOku(byte[] blok, ref int i)
    {
        if (i + 4 > blok.Length) return null;
        // BitConverter uses machine byte order, which is little-endian on Windows.
        var n = BitConverter.ToInt32(blok, i);
        i += 4;
        // A negative length or one that runs past the end stops the read; because i stays within
        // the block, i + n cannot exceed the array.
        if (n < 0 || i + n > blok.Length) return null;
        var s = System.Text.Encoding.ASCII.GetString(blok, i, n);
        i += n;
        return s;
    }

    /// <summary>
    /// Makine geneli (HKLM) WinHTTP ayarını kayıt defterinden okur.
    /// </summary>
    public static WindowsVekilDurumu Oku()
    {
        if (!OperatingSystem.IsWindows()) return WindowsVekilDurumu.Okunamadi;
        try
        {
            using var baz = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
            using var anahtar = baz.OpenSubKey(KayitYolu);
            // A missing key means the state could not be checked, which is different from having
            // no proxy set.
            if (anahtar is null)
                return WindowsVekilDurumu.Okunamadi;     // anahtar yok = sınanamadı
            // A missing value, or one that is not binary, counts as no proxy.
            if (anahtar.GetValue(KayitAdi) is not byte[] blok)
                return WindowsVekilDurumu.Yok;           // ayar gerçekten yok (varsayılan)
            return Coz(blok);
        }
        catch
        {
            return WindowsVekilDurumu.Okunamadi;         // hata = bilinmiyor
        }
    }

    /// <summary>
    /// Makine geneli ayarı tanımlayan netsh komutu; adresin şeması ve sondaki
    /// eğik çizgi çıkarılır, adres tırnaklanır.
    /// </summary>
    public static string NetshKomutu(string? adres)
    {
        var a = (adres ?? "").Trim();
        // With no address, a sample placeholder address is used so the command still shows the
        // correct syntax.
        if (a.Length == 0) a = "vekil-sunucu:8080";
        // Only one scheme prefix is removed; the loop does not strip a repeated one.
        foreach (var ons in new[] { "http://", "https://" })
            if (a.StartsWith(ons, StringComparison.OrdinalIgnoreCase))
                a = a[ons.Length..];
        // "<local>" is netsh's token for bypassing local names, matching BypassProxyOnLocal.
        return "netsh winhttp set proxy \"" + a.TrimEnd('/') + "\" bypass-list=\"<local>\"";
    }
}
