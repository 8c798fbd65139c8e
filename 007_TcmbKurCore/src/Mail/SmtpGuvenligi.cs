namespace TcmbKur.Core.Mail;

/// <summary>SMTP bağlantı güvenliği.</summary>
public enum SmtpGuvenligi
{
    /// <summary>
    /// Otomatik leaves the choice of TLS mode to the connection.
    /// </summary>
    Otomatik,
    StartTls,
    SslTls,
    Yok
}
