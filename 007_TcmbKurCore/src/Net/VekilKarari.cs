namespace TcmbKur.Core.Net;

/// <summary>
/// Vekil sunucu açısından oturum kararı.
/// </summary>
public sealed record VekilKarari(
    VekilMod Mod,
    Uri? Adres,
    bool WindowsKimligi,
    string Kullanici,
    string Parola)
{
    /// <summary>Elle vekil seçiliyken bir adresi var mı.</summary>
    public bool ElleYururlukte => Mod == VekilMod.Elle && Adres != null;

    /// <summary>
    /// Parola kaydedilmiş ama bu kurulumda çözülemiyor. Vekile kimliksiz gidilir.
    /// </summary>
    public bool ParolaBozuk { get; init; }

    /// <summary>Durumun kısa özeti.</summary>
    public string Ozet => Mod switch
    {
        VekilMod.Yok => "vekil sunucu kullanılmıyor (doğrudan)",
        VekilMod.Elle when Adres is null => "elle vekil seçili ama adres girilmemiş",
        VekilMod.Elle => $"elle vekil: {Adres!.Host}:{Adres.Port}"
            + (WindowsKimligi ? " (Windows kimliği)"
                : Kullanici.Length > 0 ? " (kullanıcı: " + Kullanici + ")" : "")
            + (ParolaBozuk ? " — PAROLA ÇÖZÜLEMEDİ" : ""),
        _ => "Windows'un makine ayarı (otomatik)",
    };

    /// <summary>
    /// Elle vekil ayarında kullanıcıya gösterilecek uyarı; sorun yoksa null.
    /// </summary>
    public string? Uyari
    {
        get
        {
            // Only the manual mode yields a warning; the no-proxy and machine-setting modes always
            // return null here.
            if (Mod != VekilMod.Elle) return null;
            // An explicit manual choice with no address means traffic goes out with no proxy at
            // all, so this case is checked before the password states.
            if (Adres is null)
                return "Vekil sunucu «elle» seçili ama adres çözülemedi — ürün şu an vekil KULLANMADAN çıkıyor. "
                     + "KENDİ ağınızın vekil adresini sunucu:port biçiminde yazıp kaydedin (Windows Ayarları → "
                     + "Ağ ve İnternet → Proxy ekranında yazan adres). Biçim örneği: vekil.firma.local:8080";
            // Checked before the missing-password case: an undecryptable password presumably
            // leaves Parola empty, and the more specific message must win.
            if (ParolaBozuk)
                return "Vekil sunucu parolası kayıtlı ama çözülemiyor (uygulama klasörü yenilenmiş olabilir) — "
                     + "vekile kimliksiz gidiliyor. Parolayı yeniden girip kaydedin.";
            // Kullanıcı var ama parola yok → kimlik doğrulayan vekil isteği reddeder.
            if (!WindowsKimligi && Kullanici.Length > 0 && Parola.Length == 0)
                return "Vekil sunucu için kullanıcı adı kayıtlı ama parola yok — kimlik doğrulayan bir vekil bu "
                     + "isteği reddeder. Önerilen yol: «Windows kimliğiyle bağlan»ı açın; servis vekile makine "
                     + "hesabıyla gider, parola saklanmaz ve parola değişince ürün bozulmaz.";
            // Reached with a valid address and either Windows identity, no user name, or a user
            // name with a non-empty password.
            return null;
        }
    }
}
