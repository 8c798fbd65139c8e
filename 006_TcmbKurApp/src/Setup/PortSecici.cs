using System.Net;
using System.Net.Sockets;

namespace TcmbKur.App.Setup;

/// <summary>
/// Kurulum: <b>BOŞ port seç</b>. Yapılandırılan port başka bir süreçle meşgulse hizmet
/// başlatılamaz; bu sınıf aynı komşulukta ilk boş portu bulur.
/// </summary>
public static class PortSecici
{
    /// <summary>
    /// The search starts at 5230 and covers 70 ports by default.
    /// </summary>
    public const int VarsayilanBaslangic = 5230;
    public const int VarsayilanAralik = 70;

    /// <summary>[başlangıç, başlangıç+adet) aralığında bağlanamayan İLK port; boş aralık → null.</summary>
    public static int? IlkBos(int baslangic, int adet, Func<int, bool> bosMu)
    {
        // The upper bound also stops at 65535, so a range near the top is cut short rather than
        // producing invalid ports.
        for (var p = baslangic; p < baslangic + adet && p <= 65535; p++)
            if (bosMu(p)) return p;
        return null;
    }

    /// <summary>Port gerçekten boş mu: <b>yalnız loopback</b>a (127.0.0.1) dinlenip bırakılarak
    /// denenir. Dinlenemiyorsa meşgul varsayılır.</summary>
    public static bool BosMu(int port)
    {
        try
        {
            // Only loopback is tried; a port held on another interface alone can still look free
            // here.
            using var l = new TcpListener(IPAddress.Loopback, port);
            // Start throws SocketException when the port is taken, and that is treated as busy.
            l.Start();
            l.Stop();
            return true;
        }
        catch (SocketException) { return false; }
    }

    /// <summary>Verilen URL'nin portu DOLU ise, aynı komşulukta (port+1, port+2…) boş ilk porta
    /// türetilmiş URL'yi döndürür; urls zaten boşsa veya port boşsa null (üzerine yazma yok).</summary>
    public static string? YedekUrl(string? urls, Func<int, bool> bosMu, int aralik = VarsayilanAralik)
    {
        var ilk = ErisimKapsami.Parcala(urls).FirstOrDefault();
        if (ilk is null || !ilk.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return null;

        var s    = ilk["http://".Length..];
        var yol  = s.IndexOf('/');
        if (yol >= 0) s = s[..yol];

        // [::1]:5230 veya host:5230 biçimleri; port ayırıcısı kapanan köşeli parenten sonra gelmeli.
        var kapanis = s.LastIndexOf(']');
        // The last ':' must come after any ']', so a bare "[::1]" with no port is rejected instead
        // of splitting inside the IPv6 address.
        var sonIki = s.LastIndexOf(':');
        if (sonIki < 0 || sonIki <= kapanis) return null;

        var host = s[..sonIki];
        var portStr = s[(sonIki + 1)..];
        if (host.Length == 0) return null;
        // NumberStyles.None rejects signs, spaces and thousands separators, so only plain digits
        // are accepted as a port.
        if (!int.TryParse(portStr, System.Globalization.NumberStyles.None,
                          System.Globalization.CultureInfo.InvariantCulture, out var port)
            || !ErisimKapsami.GecerliPort(port)) return null;

        // Returns null when the configured port is free, so a working setting is never replaced.
        if (bosMu(port)) return null;   // şu an düzgün → dokunma
        // The search starts at port + 1; for 5230 with a range of 70 it checks 5231 to 5300.
        var yedek = IlkBos(port + 1, aralik, bosMu);
        return yedek is null
            ? null
            : string.Create(System.Globalization.CultureInfo.InvariantCulture,
                            $"http://{host}:{yedek.Value}");
    }
}
