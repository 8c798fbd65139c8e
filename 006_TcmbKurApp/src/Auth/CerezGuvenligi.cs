/*
 * Chooses the session cookie's Secure policy and an optional plain-HTTP warning from a listen-URL
 * list separated by semicolons or commas. Parcala splits the list, Konak extracts the host from
 * each entry, and YerelKonak treats localhost and loopback IPs as local.
 */
using System.Net;
using Microsoft.AspNetCore.Http;

namespace TcmbKur.App.Auth;

/// <summary>
/// Oturum çerezinin Secure ilkesini yayım adreslerine göre seçer: tüm adresler https ise
/// Always, değilse SameAsRequest; "Guvenlik:HttpsCerez" ayarıyla zorlanabilir. Yerel olmayan
/// düz HTTP adresleri için parolaların şifresiz taşındığını bildiren bir uyarı metni üretir.
/// </summary>
public static class CerezGuvenligi
{
    public const string ZorlamaAnahtari = "Guvenlik:HttpsCerez";

    /// <summary>
    /// An empty or null list yields false, which leads to SameAsRequest.
    /// </summary>
    public static bool TumuHttps(string? urls)
    {
        var parcalar = Parcala(urls);
        return parcalar.Length > 0 && parcalar.All(p => p.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
    }

    public static CookieSecurePolicy Ilke(string? urls, bool? zorla = null)
        => (zorla ?? TumuHttps(urls)) ? CookieSecurePolicy.Always : CookieSecurePolicy.SameAsRequest;

    public static string? AcikMetinUyarisi(string? urls)
    {
        bool yerelHttp = Parcala(urls).Any(p =>
            p.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !YerelKonak(Konak(p)));
        if (!yerelHttp) return null;
        return "Uygulama YEREL AĞA düz HTTP ile açık: giriş parolaları ağ üzerinde ŞİFRESİZ taşınır. Güvenlik duvarı kuralı yalnız Etki Alanı/Özel profille açılır (ürün bunu kendisi yapar); ağa güvenmiyorsanız erişim kapsamını “Yalnız bu sunucu” yapın. " +
               "HTTPS gerekiyorsa ürünü TLS sonlandıran bir ters vekilin arkasına alın ve “" + ZorlamaAnahtari + "” ayarını true yapın.";
    }

    private static string[] Parcala(string? urls)
        => (urls ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static string Konak(string url)
    {
        int sema = url.IndexOf("://", StringComparison.Ordinal);
        string geri = sema < 0 ? url : url[(sema + 3)..];
        int yol = geri.IndexOf('/');
        if (yol >= 0) geri = geri[..yol];
        if (geri.StartsWith('[')) // köşeli IPv6: [::1]:8676
        {
            int kapanis = geri.IndexOf(']');
            return kapanis > 0 ? geri[1..kapanis] : geri.Trim('[', ']');
        }
        // Removes the port after the last colon; the son > 0 check keeps a host that begins with
        // ':' intact.
        int son = geri.LastIndexOf(':');
        return son > 0 ? geri[..son] : geri;
    }

    private static bool YerelKonak(string konak)
        => konak.Equals("localhost", StringComparison.OrdinalIgnoreCase)
           || (IPAddress.TryParse(konak, out var ip) && IPAddress.IsLoopback(ip));
}
