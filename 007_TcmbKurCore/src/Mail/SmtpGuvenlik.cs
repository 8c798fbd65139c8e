/*
 * Stores and reads the SMTP security mode and the skip-certificate flag in RuntimeSettings, and
 * derives the usual port and user warnings for a mode. Oku parses whatever text is stored through
 * Coz and falls back to StartTls. Yaz writes one of four lowercase words, each of which Coz maps
 * back to the same mode. OnerilenPort and Uyari depend only on their arguments.
 */
using TcmbKur.Core.Data.Config;

namespace TcmbKur.Core.Mail;

/// <summary>SMTP güvenlik kipinin ayarı (<c>Smtp.Guvenlik</c>, <c>Smtp.SertifikaAtla</c>) ve önerileri.</summary>
public static class SmtpGuvenlik
{
    public const string Anahtar = "Smtp.Guvenlik";
    public const string AnahtarSertifikaAtla = "Smtp.SertifikaAtla";

    /// <summary>Kayıtlı kipi okur ("starttls", "ssltls", "otomatik", "yok"); boş ya da tanınmayan değer STARTTLS'tir.</summary>
    public static SmtpGuvenligi Oku(RuntimeSettings ayarlar) =>
        Coz(ayarlar.GetString(Anahtar, "").Trim()) ?? SmtpGuvenligi.StartTls;

    /// <summary>
    /// A missing flag reads as false, so certificates are validated unless this was turned on.
    /// </summary>
    public static bool SertifikaAtla(RuntimeSettings ayarlar) => ayarlar.GetBool(AnahtarSertifikaAtla, false);

    public static void Yaz(RuntimeSettings ayarlar, SmtpGuvenligi kip, bool sertifikaAtla)
    {
        // Any mode value other than the three named ones is written as "starttls".
        ayarlar.SetString(Anahtar, kip switch
        {
            SmtpGuvenligi.Otomatik => "otomatik",
            SmtpGuvenligi.SslTls => "ssltls",
            SmtpGuvenligi.Yok => "yok",
            _ => "starttls",
        });
        ayarlar.SetBool(AnahtarSertifikaAtla, sertifikaAtla);
    }

    /// <summary>Kipin alışılmış portu: SSL/TLS 465, şifresiz 25, öteki kipler 587.</summary>
    public static int OnerilenPort(SmtpGuvenligi kip) => kip switch
    {
        SmtpGuvenligi.SslTls => 465,
        SmtpGuvenligi.Yok => 25,
        _ => 587,
    };

    /// <summary>Kip ile port uyuşmuyorsa ya da bağlantı şifresizse uyarı; yoksa null.</summary>
    public static string? Uyari(SmtpGuvenligi kip, int port) => kip switch
    {
        SmtpGuvenligi.Yok =>
            "Bağlantı şifresiz: kullanıcı adı, parola ve e-posta içeriği ağda açık gider. Yalnız iç ağdaki bir aktarıcı için kullanın.",
        SmtpGuvenligi.StartTls when port == 465 =>
            "465 portu genellikle doğrudan SSL/TLS ister; STARTTLS ile bağlantı takılabilir. «SSL/TLS» kipini seçin ya da 587 portunu kullanın.",
        SmtpGuvenligi.SslTls when port is 25 or 587 =>
            $"{port} portu genellikle STARTTLS ile çalışır; SSL/TLS ile el sıkışması başarısız olabilir. «STARTTLS» kipini seçin ya da 465 portunu kullanın.",
        _ => null,
    };

    /// <summary>
    /// Besides the fixed words and their English aliases, an enum name in any letter case is
    /// accepted, e.g. "SslTls". Numeric text such as "1" is refused even though Enum.TryParse would
    /// take it, and unknown text gives null, which Oku turns into StartTls.
    /// </summary>
    private static SmtpGuvenligi? Coz(string ham) => ham.ToLowerInvariant() switch
    {
        "starttls" => SmtpGuvenligi.StartTls,
        "ssltls" or "ssl/tls" => SmtpGuvenligi.SslTls,
        "otomatik" or "auto" => SmtpGuvenligi.Otomatik,
        "yok" or "none" => SmtpGuvenligi.Yok,
        _ => Enum.TryParse<SmtpGuvenligi>(ham, true, out var k) && Enum.IsDefined(k) && !int.TryParse(ham, out _) ? k : null,
    };
}
