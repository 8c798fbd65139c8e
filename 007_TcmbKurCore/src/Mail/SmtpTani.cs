/*
 * Turns an exception from an SMTP attempt into one sentence of cause and advice for the user.
 * Oneri first looks for a SocketException in the exception or its direct inner exception, to tell
 * name lookup, refusal and timeout apart. It then matches MailKit and MimeKit exception types,
 * using mode and port to suggest the matching security mode. Anything unmatched falls back to the
 * exception's own message.
 */
using System.Net.Sockets;
using MailKit.Net.Smtp;
using MailKit.Security;

namespace TcmbKur.Core.Mail;

/// <summary>Başarısız SMTP denemesi için kullanıcıya anlaşılır bir neden ve öneri.</summary>
public static class SmtpTani
{
    public static string Oneri(Exception ex, SmtpGuvenligi kip, int port, string host)
    {
        // Only one level of InnerException is checked; a socket error nested deeper falls through
        // to the type cases.
        var soket = ex as SocketException ?? ex.InnerException as SocketException;
        // Arms are tried in order, so socket cases win over type cases, and the two specific
        // SmtpCommandException codes must stay above the general one. TLS hint example: SslTls on
        // port 587 suggests STARTTLS, StartTls on 465 suggests SSL/TLS, and other pairs add no
        // mode hint.
        return ex switch
        {
            _ when soket?.SocketErrorCode is SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain =>
                $"«{host}» sunucu adı çözülemedi. Adı denetleyin.",
            _ when soket?.SocketErrorCode == SocketError.ConnectionRefused =>
                $"{host}:{port} bağlantıyı reddetti. Port doğru mu, sunucu bu portta SMTP dinliyor mu?",
            _ when soket?.SocketErrorCode == SocketError.TimedOut || ex is TimeoutException =>
                $"{host}:{port} yanıt vermedi. Güvenlik duvarı bu portu engelliyor olabilir.",
            SslHandshakeException =>
                $"TLS el sıkışması başarısız ({ex.Message}). " +
                (kip == SmtpGuvenligi.SslTls && port != 465 ? "Bu port için «STARTTLS» kipini deneyin. "
                    : kip == SmtpGuvenligi.StartTls && port == 465 ? "465 portu için «SSL/TLS» kipini seçin. " : "") +
                "Sunucu sertifikası kendinden imzalıysa «sertifika doğrulamasını atla» seçeneği kullanılabilir.",
            AuthenticationException =>
                "Kullanıcı adı ya da parola sunucu tarafından reddedildi. Hesap için uygulama parolası gerekebilir.",
            SmtpCommandException c when c.ErrorCode == SmtpErrorCode.RecipientNotAccepted =>
                $"Alıcı adresi kabul edilmedi: {c.Mailbox?.Address} ({c.Message}).",
            SmtpCommandException c when c.ErrorCode == SmtpErrorCode.SenderNotAccepted =>
                $"Gönderen adresi kabul edilmedi: {c.Mailbox?.Address}. Gönderen adresi hesabınızla aynı olmalı olabilir.",
            SmtpCommandException c => $"Sunucu komutu reddetti ({(int)c.StatusCode}): {c.Message}",
            SmtpProtocolException =>
                $"Sunucuyla SMTP konuşması bozuldu ({ex.Message}). Güvenlik kipi ile port uyuşmuyor olabilir.",
            NotSupportedException when kip == SmtpGuvenligi.StartTls =>
                $"Sunucu STARTTLS desteklemiyor ({ex.Message}). «SSL/TLS» ya da «Otomatik» kipini deneyin.",
            FormatException or MimeKit.ParseException => $"Adres biçimi hatalı: {ex.Message}",
            _ => ex.Message,
        };
    }
}
