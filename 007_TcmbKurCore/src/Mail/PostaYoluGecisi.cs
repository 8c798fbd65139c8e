using TcmbKur.Core.Data.Config;

namespace TcmbKur.Core.Mail;

/// <summary>
/// E-posta ayarı kendiliğinden başka bir yola geçirildiğinde (ör. eski güvenlik değeri) kullanıcıya
/// gösterilen not. E-posta adımı kaydedilince silinir.
/// </summary>
public static class PostaYoluGecisi
{
    public const string Anahtar = "Smtp.YolGecisi";

    public static string? Uyari(RuntimeSettings ayarlar) =>
        ayarlar.GetString(Anahtar, "") is { Length: > 0 } not ? not : null;

    public static void Temizle(RuntimeSettings ayarlar) => ayarlar.Remove(Anahtar);
}
