using System.Net;
using System.Net.NetworkInformation;

namespace TcmbKur.App.Setup;

/// <summary>
/// Ana sayfadaki "ERP bağlantı adresi" satırı için bu makinenin erişilebilir yerel IPv4'leri.
///
/// Yalnız çalışır durumdaki (<c>Up</c>, loopback/tunnel olmayan) arabirimlerin adresleri
/// alınır; link-local (169.254.x.x), loopback ve 0.x.x.x adresleri elenir.
/// </summary>
public static class AgAdresleri
{
    /// <summary>
    /// Aday metinlerinden gerçekten uygulanabilir olanları çıkarır: geçerli IPv4, loopback
    /// ve link-local olmayan. Yinelenen adres bir kez listelenir. Saf (ağ/adaptör yokluğu
    /// olmadan test edilebilir) — <see cref="Yerel"/> ham interface listesini buna geçirir.
    /// </summary>
    public static string[] Ayikla(IEnumerable<string> adaylar)
    {
        var sonuc = new List<string>();
        foreach (var aday in adaylar)
        {
            // A null candidate becomes empty, fails to parse and is skipped.
            var metin = (aday ?? "").Trim();
            if (!IPAddress.TryParse(metin, out var ip))
                continue;
            if (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                continue; // yalnız IPv4
            if (IPAddress.IsLoopback(ip))
                continue; // 127.0.0.0/8
            var b = ip.GetAddressBytes();
            if (b[0] == 169 && b[1] == 254)
                continue; // 169.254.0.0/16 — APIPA/link-local, LAN erişimi değil
            if (b[0] == 0)
                continue; // 0.0.0.0/8 — hedef olamayan/unspecified
            var metinIp = ip.ToString();
            // The first-seen order is kept; an address reported by two interfaces is listed once.
            if (!sonuc.Contains(metinIp, StringComparer.Ordinal))
                sonuc.Add(metinIp);
        }
        return sonuc.ToArray();
    }

    /// <summary>
    /// Bu makinede şu anda erişilebilir yerel LAN IPv4 listesi. Arabirimler okunamazsa
    /// boş döner.
    /// </summary>
    public static string[] Yerel()
    {
        var adaylar = new List<string>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up)
                    continue;
                if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback
                    or NetworkInterfaceType.Tunnel)
                    continue;
                foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                    adaylar.Add(ua.Address.ToString());
            }
        }
        catch (NetworkInformationException)
        {
            // Only NetworkInformationException gives an empty list; any other exception reaches
            // the caller.
            return Array.Empty<string>();
        }
        return Ayikla(adaylar);
    }

    /// <summary>
    /// Ana sayfada gösterilecek değer: her yerel IPv4 için
    /// <c>http://&lt;ip&gt;:&lt;port&gt;</c>. <paramref name="port"/> geçersizse 5230 kullanılır.
    /// </summary>
    public static string[] Baglantilar(int port)
    {
        int p = ErisimKapsami.GecerliPort(port) ? port : ErisimKapsami.VarsayilanPort;
        return Yerel()
            .Select(ip => System.FormattableString.Invariant($"http://{ip}:{p}"))
            .ToArray();
    }
}
