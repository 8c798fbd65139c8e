/*
 * Turns stored proxy settings into a VekilKarari and applies it to an HTTP handler. Oku reads the
 * mode, address, Windows-identity flag, user name and password from RuntimeSettings under the key
 * constants below. It parses the mode with ModCoz and the address with AdresCoz, and falls back to
 * Varsayilan (Otomatik, no address) on any exception. YururlukUyarisi weighs the decision against
 * the machine's WinHTTP state to produce a user-facing warning. Uygula writes the decision onto a
 * SocketsHttpHandler, building the WebProxy through Proxy and Kimlik.
 */
using System.Net;
using System.Net.Http;
using TcmbKur.Core.Data.Config;
using TcmbKur.Core.Security;

namespace TcmbKur.Core.Net;

/// <summary>
/// Ağ çıkışının vekil sunucu ayarı: ayarlardan okuma, adres doğrulama,
/// yürürlük uyarısı ve dağıtıcıya uygulama.
/// </summary>
public static class VekilSunucu
{
    /// <summary>
    /// Keys Oku reads; ModYaz produces the mode text in a form ModCoz reads back.
    /// </summary>
    public const string AnahtarMod = "Ag.Proxy.Mod";
    public const string AnahtarAdres = "Ag.Proxy.Adres";
    public const string AnahtarWindowsKimligi = "Ag.Proxy.WindowsKimligi";
    public const string AnahtarKullanici = "Ag.Proxy.Kullanici";
    public const string AnahtarParola = "Ag.Proxy.Parola";

    public static VekilKarari Varsayilan { get; } =
        new(VekilMod.Otomatik, null, false, "", "");

    /// <summary>
    /// Input is trimmed and lower-cased, so " Manual " gives Elle; null, empty or any unlisted text
    /// gives Otomatik.
    /// </summary>
    public static VekilMod ModCoz(string? ham) => (ham ?? "").Trim().ToLowerInvariant() switch
    {
        "yok" or "none" or "1" => VekilMod.Yok,
        "elle" or "manual" or "2" => VekilMod.Elle,
        _ => VekilMod.Otomatik
    };

    public static string ModYaz(VekilMod mod) => mod switch
    {
        VekilMod.Yok => "yok",
        VekilMod.Elle => "elle",
        _ => "otomatik"
    };

    /// <summary>
    /// Gevşek ayrıştırıcı: "host:port" şemasız kabul edilir, http/https dışındaki
    /// şema GEÇERSİZ. Boş/çözülemez → null.
    /// </summary>
    public static Uri? AdresCoz(string? ham)
    {
        var adres = (ham ?? "").Trim();
        if (adres.Length == 0) return null;
        if (!adres.Contains("://", StringComparison.Ordinal))
            adres = "http://" + adres;
        if (!Uri.TryCreate(adres, UriKind.Absolute, out var uri)) return null;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return null;
        return uri.Host.Length == 0 ? null : uri;
    }

    /// <summary>
    /// Yazılan adres için düz Türkçe neden; adres geçerliyse null.
    /// </summary>
    public static string? AdresHatasi(string? ham)
    {
        var adres = (ham ?? "").Trim();
        if (adres.Length == 0)
            return "Vekil sunucu adresi boş. Biçim örneği: vekil.firma.local:8080";
        // A parseable http/https address returns null here, so the messages below are reached only
        // for input AdresCoz rejects.
        if (AdresCoz(adres) is not null)
            return null;
        if (adres.Contains("://", StringComparison.Ordinal) &&
            !adres.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !adres.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return "Vekil sunucu adresi yalnız http:// ya da https:// olabilir. "
                 + "Biçim örneği: http://vekil.firma.local:8080";
        return "Vekil sunucu adresi anlaşılamadı: " + adres + ". Sunucu:port biçiminde "
             + "yazın. Biçim örneği: vekil.firma.local:8080";
    }

    /// <summary>Ayarlardan okuma; parola yalnız Elle modda okunur, bozuk parola UYDURULMAZ.</summary>
    public static VekilKarari Oku(RuntimeSettings ayarlar)
    {
        try
        {
            var mod = ModCoz(ayarlar.GetString(AnahtarMod, ""));
            // The password is read only in Elle mode, the only mode in which Proxy uses it; its
            // Bozuk flag is carried out as ParolaBozuk rather than replaced by a made-up value.
            var parola = mod == VekilMod.Elle
                ? ayarlar.GetSecretDurum(AnahtarParola)
                : SirCozum.Yok;
            return new VekilKarari(
                mod,
                AdresCoz(ayarlar.GetString(AnahtarAdres, "")),
                ayarlar.GetBool(AnahtarWindowsKimligi, false),
                ayarlar.GetString(AnahtarKullanici, ""),
                parola.Deger)
            { ParolaBozuk = parola.Bozuk };
        }
        catch
        {
            // Any exception while reading settings yields Otomatik instead of propagating.
            return Varsayilan;   // okunamadı → otomatik
        }
    }

    /// <summary>
    /// Seçili çıkış yolunun gerçekte yürürlükte olup olmadığına dair uyarı; yoksa null.
    /// </summary>
    public static string? YururlukUyarisi(VekilKarari karar, WindowsVekilDurumu makine)
    {
        if (karar.Mod == VekilMod.Yok) return null;
        // In Elle mode the machine state is not consulted, because the handler gets its own proxy;
        // only the decision's own warning applies.
        if (karar.Mod == VekilMod.Elle) return karar.Uyari;
        // In Otomatik mode the warning depends on the machine WinHTTP state: Var gives null, Yok
        // explains the direct exit, and Okunamadi or any other state says it cannot be verified.
        return makine.Hal switch
        {
            WindowsVekilHal.Yok =>
                "«Windows ayarını kullan» seçili ama bu makinede tanımlı bir vekil "
                + "sunucu YOK — ürün şu an doğrudan çıkıyor. Tarayıcıdaki vekil "
                + "ayarı yalnız oturum açmış kullanıcıya aittir; servis (LocalSystem) "
                + "onu göremez. ÇÖZÜM: çıkış yolunu «Elle» yapıp KENDİ ağınızın vekil adresini "
                + "buraya girin — ürünün çıkışını kesin olarak değiştiren yol "
                + "budur. Aşağıdaki netsh komutu makine geneli ayarı tanımlar; Windows "
                + "Update gibi diğer bileşenler için yararlıdır ama bu ürünün çıkışını "
                + "tek başına değiştirmeyebilir.",
            WindowsVekilHal.Var => null,
            _ =>
                "Windows'un makine geneli vekil ayarı okunamadı; ürünün hangi yoldan "
                + "çıktığı doğrulanamıyor. «Erişim testi» ile ölçün.",
        };
    }

    /// <summary>
    /// Vekil kararını dağıtıcıya uygular: Yok → vekil kapatılır; Elle → verilen
    /// vekil; Otomatik → dokunulmaz.
    /// </summary>
    public static void Uygula(SocketsHttpHandler handler, VekilKarari karar)
    {
        switch (karar.Mod)
        {
            case VekilMod.Yok:
                // Disabling UseProxy and clearing Proxy forces direct connections.
                handler.UseProxy = false;
                handler.Proxy = null;
                break;
            case VekilMod.Elle:
                // Elle with a null address leaves the handler untouched, the same as Otomatik,
                // which has no case here.
                if (karar.Adres is not null)
                {
                    handler.UseProxy = true;
                    handler.Proxy = Proxy(karar);
                }
                break;
        }
    }

    /// <summary>
    /// Elle mod için vekil nesnesi. Otomatik/Yok → null.
    /// </summary>
    public static System.Net.IWebProxy? Proxy(VekilKarari karar)
    {
        if (karar.Mod != VekilMod.Elle || karar.Adres is null) return null;
        // BypassProxyOnLocal makes local addresses go direct.
        var proxy = new WebProxy(karar.Adres) { BypassProxyOnLocal = true };
        // The Windows identity takes precedence over a user name; with neither set, no credentials
        // are attached.
        if (karar.WindowsKimligi)
            proxy.UseDefaultCredentials = true;
        else if (karar.Kullanici.Length > 0)
            proxy.Credentials = Kimlik(karar.Kullanici, karar.Parola);
        return proxy;
    }

    /// <summary>
    /// DOMAIN\user → NetworkCredential{Domain}; alan adı yoksa kullanıcı olduğu gibi.
    /// </summary>
    public static System.Net.NetworkCredential Kimlik(string kullanici, string parola)
    {
        // sep > 0 needs a non-empty domain: "FIRMA\ali" gives user "ali" and domain "FIRMA", while
        // "\ali" (sep 0) is passed whole as the user name.
        var sep = kullanici.IndexOf('\\');
        return sep > 0
            ? new NetworkCredential(kullanici[(sep + 1)..], parola, kullanici[..sep])
            : new NetworkCredential(kullanici, parola);
    }
}
