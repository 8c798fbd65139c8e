using System.Globalization;
using System.IO;
using System.Net;

namespace TcmbKur.App.Setup;

/// <summary>
/// Yönetim arayüzünün dinleme adreslerini (erişim kapsamı) çözen ve servis komut
/// satırındaki <c>--urls=</c> argümanını okuyup değiştiren yardımcılar.
/// </summary>
public static class ErisimKapsami
{
    /// <summary>Yönetim arayüzünün varsayılan portu.</summary>
    public const int VarsayilanPort = 5230;

    /// <summary>
    /// The "=" is part of the flag, so a space-separated "--urls value" is not recognised.
    /// </summary>
    private const string UrlsBayragi = "--urls=";

    /// <summary>Noktalı virgül/virgül ayraçlı dinleme adreslerini parçalar.</summary>
    public static string[] Parcala(string? urls) =>
        (urls ?? "").Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Adresten YALNIZ KONAĞI (host) çıkarır. Şema sonrası ilk <c>/</c>'dan kesilir; köşeli
    /// parantezden ayrılıp <c>:port</c> atılır.
    /// </summary>
    public static string Konak(string url)
    {
        int ss = url.IndexOf("://", StringComparison.Ordinal);
        string govde = ss < 0 ? url : url[(ss + 3)..];
        int egik = govde.IndexOf('/');
        if (egik >= 0) govde = govde[..egik];

        // Köşeli parantez: [::1]:5230 → ::1
        if (govde.StartsWith('['))
        {
            // Without a closing bracket, the brackets are just trimmed away.
            int kapali = govde.IndexOf(']');
            return kapali > 0 ? govde.Substring(1, kapali - 1) : govde.Trim('[', ']');
        }
        int iki = govde.LastIndexOf(':');
        return iki > 0 ? govde[..iki] : govde;
    }

    /// <summary>Bütün arayüzleri gösteren joker? (<c>+</c>, <c>*</c>, 0.0.0.0, ::)</summary>
    public static bool JokerKonak(string konak) =>
        konak == "+" || konak == "*" || konak == "0.0.0.0" || konak == "::" || konak == "[::]";

    /// <summary>Yalnız bu makineye dönük mü? (<c>localhost</c> veya döngü-geri IP)</summary>
    public static bool YerelKonak(string konak) =>
        !string.IsNullOrWhiteSpace(konak)
        && (konak.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || (IPAddress.TryParse(konak, out var ip) && IPAddress.IsLoopback(ip)));

    /// <summary>
    /// Dinleme adreslerinden yönetim portunu çıkarır. İlk adres port taşımıyorsa tarayıcı
    /// varsayılanı <b>80</b>/<b>443</b>; hiç adres yoksa <see cref="VarsayilanPort"/>.
    /// </summary>
    public static int Port(string urls)
    {
        var ilk = Parcala(urls).FirstOrDefault();
        if (ilk is null) return VarsayilanPort;

        int ss = ilk.IndexOf("://", StringComparison.Ordinal);
        string govde = ss < 0 ? ilk : ilk[(ss + 3)..];
        int egik = govde.IndexOf('/');
        if (egik >= 0) govde = govde[..egik];

        // The colon must come after the last ']', so "[::1]" is not read as port 1.
        // NumberStyles.None rejects signs and spaces. A bad or out-of-range port falls back to the
        // scheme default.
        int kapali = govde.LastIndexOf(']');
        int iki = govde.LastIndexOf(':');
        if (iki > kapali && iki >= 0 &&
            int.TryParse(govde[(iki + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out int port) &&
            GecerliPort(port))
            return port;

        return ilk.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? 443 : 80;
    }

    public static bool GecerliPort(int port) => port is >= 1 and <= 65535;

    /// <summary>
    /// Dinleme adreslerinden erişim türünü çıkarır: hiç adres yoksa ya da tümü yerelse
    /// yalnız sunucu, aksi halde yerel ağ.
    /// </summary>
    public static ErisimTuru Coz(string urls)
    {
        var parcalar = Parcala(urls);
        if (parcalar.Length == 0) return ErisimTuru.YalnizSunucu;

        // Tek tek değil TÜMÜ yerelse "yalnız sunucu"; yerel olmayan tek bir adres ağa açar.
        if (parcalar.All(p => YerelKonak(Konak(p))))
            return ErisimTuru.YalnizSunucu;

        return ErisimTuru.YerelAg;
    }

    /// <summary>Uygulamanın dinleyeceği adres.</summary>
    public static string Url(ErisimTuru tur, int port)
    {
        // An invalid port becomes 5230. "+" binds all interfaces, while the server-only form binds
        // IPv4 loopback alone.
        var p = GecerliPort(port) ? port : VarsayilanPort;
        return tur == ErisimTuru.YerelAg
            ? string.Create(CultureInfo.InvariantCulture, $"http://+:{p}")
            : string.Create(CultureInfo.InvariantCulture, $"http://127.0.0.1:{p}");
    }

    /// <summary>Kapsam adını erişim türüne çevirir; tanınmazsa <c>null</c>.</summary>
    public static ErisimTuru? TurCoz(string? ad) =>
        (ad ?? "").Trim().ToLowerInvariant() switch
        {
            "ag" or "yerelag" or "network" or "yerel-ag" or "lan"
                => ErisimTuru.YerelAg,
            "loopback" or "sunucu" or "yalniz" or "yalnizsunucu" or "yalniz-sunucu" or "local"
                => ErisimTuru.YalnizSunucu,
            _ => null,
        };

    /// <summary>
    /// Kapsam (geçerliyse) ile mevcut adreslerin portundan tek adres üretir; kapsam
    /// tanınmazsa mevcut adresler korunur, hiç adres yoksa yalnız sunucu varsayılanı döner.
    /// </summary>
    public static string Cozumle(string? urls, string? kapsam)
    {
        var tur = TurCoz(kapsam);
        bool varSa = Parcala(urls).Length > 0;
        if (tur is null)
            return varSa ? string.Join(';', Parcala(urls!)) : Url(ErisimTuru.YalnizSunucu, VarsayilanPort);
        return Url(tur.Value, varSa ? Port(urls!) : VarsayilanPort);
    }

    /// <summary>Kurulum sonrası yönetim arayüzünün yoklanacağı adres.</summary>
    public static string YoklamaAdresi(string urls)
    {
        var ilk = Parcala(urls).FirstOrDefault();
        if (ilk is null) return Url(ErisimTuru.YalnizSunucu, VarsayilanPort);

        // This holds the scheme of the first address.
        string sema = ilk.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? "https" : "http";
        string konak = Konak(ilk);
        // Bütün arayüzlere dinleyen adreste kendi makinemiz 127.0.0.1'dir — orada yoklarız.
        string hedef = JokerKonak(konak) ? "127.0.0.1" : konak.Contains(':') ? "[" + konak + "]" : konak;
        return string.Create(CultureInfo.InvariantCulture, $"{sema}://{hedef}:{Port(urls)}");
    }

    /// <summary>
    /// Servis komut satırından <c>--urls=</c> değerini okur (tırnaklar atılır);
    /// yoksa ya da boşsa <c>null</c>.
    /// </summary>
    public static string? UrlsCoz(string binYolu)
    {
        var (bas, son) = UrlsAralik(binYolu);
        if (bas < 0) return null;

        var deger = binYolu[(bas + UrlsBayragi.Length)..son].Trim();
        // A quoted value comes back from UrlsAralik with its quotes, so they are stripped here; a
        // blank value reads as null.
        if (deger.Length >= 2 && deger[0] == '"' && deger[^1] == '"') deger = deger[1..^1].Trim();
        return deger.Length == 0 ? null : deger;
    }

    /// <summary>
    /// Servis komut satırındaki <c>--urls=</c> argümanını yeni değerle değiştirir; argüman
    /// yoksa satırın sonuna ekler. Yeni değer boşsa satır olduğu gibi döner.
    /// </summary>
    public static string UrlsDegistir(string? binPath, string? yeniUrls)
    {
        var baz = (binPath ?? "").Trim();
        var yeni = (yeniUrls ?? "").Trim();
        // A blank new value returns the trimmed line unchanged.
        if (yeni.Length == 0) return baz;

        // Values containing whitespace are quoted so the line keeps them as one argument, and
        // UrlsAralik reads them back as one span.
        string argüman = UrlsBayragi + (yeni.Any(char.IsWhiteSpace) ? "\"" + yeni + "\"" : yeni);

        var (bas, son) = UrlsAralik(baz);
        if (bas < 0)
            return baz.Length == 0 ? argüman : baz + " " + argüman;

        // Only the first unquoted occurrence is replaced; the rest of the line is kept as is.
        return baz[..bas] + argüman + baz[son..];
    }

    /// <summary>
    /// <paramref name="metin"/> içinde tırnak dışındaki ilk <c>--urls=</c> argümanının
    /// başlangıç ve bitiş konumunu bulur; yoksa (-1, -1).
    /// </summary>
    private static (int Baslangic, int Bitis) UrlsAralik(string metin)
    {
        var kaynak = (metin ?? "");
        bool tirnak = false;
        for (int i = 0; i < kaynak.Length; i++)
        {
            // Quote state is tracked so that "--urls=" inside a quoted part, such as the
            // executable path, is not matched. The flag match ignores case.
            if (kaynak[i] == '"') { tirnak = !tirnak; continue; }
            if (tirnak || !kaynak.AsSpan(i).StartsWith(UrlsBayragi, StringComparison.OrdinalIgnoreCase))
                continue;

            int icerik = i + UrlsBayragi.Length;
            // A quoted value ends after its closing quote, or at the end of the line if the quote
            // is unclosed. An unquoted value ends at the first whitespace.
            if (icerik < kaynak.Length && kaynak[icerik] == '"')
            {
                int kapanis = kaynak.IndexOf('"', icerik + 1);
                return (i, kapanis < 0 ? kaynak.Length : kapanis + 1);
            }
            int son = icerik;
            while (son < kaynak.Length && !char.IsWhiteSpace(kaynak[son])) son++;
            return (i, son);
        }
        return (-1, -1);
    }
}

/// <summary>Panelin erişim kapsamı: yalnız bu sunucudan (127.0.0.1) ya da yerel ağdan.</summary>
public enum ErisimTuru
{
    YalnizSunucu,
    YerelAg,
}
