/*
 * Sends an EmailMessage over SMTP with MailKit, either with a profile rebuilt from the stored
 * Smtp.* settings on each call or with a profile the caller passes in. The instance SendAsync
 * builds the profile through Profil and hands it to the static SendAsync, which assembles the MIME
 * message, connects, authenticates if needed, sends and disconnects. Failures at any step surface
 * as exceptions to the caller.
 */
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using TcmbKur.Core.Data.Config;

namespace TcmbKur.Core.Mail;

/// <summary>
/// MailKit ile SMTP gönderimi. Örnek yolu profilini her gönderimde <c>Smtp.*</c> ayarlarından okur.
/// </summary>
public sealed class MailKitEmailSender : IEmailSender
{
    private readonly RuntimeSettings _ayarlar;

    public MailKitEmailSender(RuntimeSettings ayarlar)
    {
        _ayarlar = ayarlar;
    }

    public Task SendAsync(EmailMessage message, CancellationToken ct) => SendAsync(message, Profil(), ct);

    /// <summary>Kayıtlı SMTP ayarlarından profil.</summary>
    private SmtpProfile Profil()
    {
        // A missing or whitespace-only host stops the send with InvalidOperationException before
        // any connection is tried.
        var host = _ayarlar.GetString("Smtp.Host", "").Trim();
        if (host.Length == 0)
            throw new InvalidOperationException("SMTP sunucusu tanımlı değil (Ayarlar → E-posta).");
        // The port default follows the stored mode, e.g. SslTls with no Smtp.Port gives 465 and
        // StartTls gives 587.
        var kip = SmtpGuvenlik.Oku(_ayarlar);
        return new SmtpProfile(
            host,
            _ayarlar.GetInt("Smtp.Port", SmtpGuvenlik.OnerilenPort(kip)),
            kip,
            _ayarlar.GetString("Smtp.FromName", "TcmbKur"),
            _ayarlar.GetString("Smtp.FromAddress", ""),
            _ayarlar.GetString("Smtp.Username", ""),
            _ayarlar.GetSecret("Smtp.Password"))
        { SertifikaAtla = SmtpGuvenlik.SertifikaAtla(_ayarlar) };
    }

    /// <summary>Verilen profille gönderir; hata fırlatır.</summary>
    public static async Task SendAsync(EmailMessage message, SmtpProfile profil, CancellationToken ct)
    {
        var mime = new MimeMessage();
        // With no from address set, the username is used as the sender address.
        mime.From.Add(new MailboxAddress(profil.FromName, profil.FromAddress.Length > 0 ? profil.FromAddress : profil.Username));
        // Alıcılar virgül ya da noktalı virgülle ayrılır.
        foreach (var adres in message.To.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            mime.To.Add(MailboxAddress.Parse(adres));
        mime.Subject = message.Subject;

        var govde = new BodyBuilder { HtmlBody = message.Html };
        foreach (var ek in message.Attachments)
            govde.Attachments.Add(ek.FileName, ek.Bytes, ContentType.Parse(ek.ContentType));
        mime.Body = govde.ToMessageBody();

        using var smtp = new SmtpClient();
        // With SertifikaAtla set, the callback accepts every server certificate, so validation
        // errors no longer stop the connection.
        if (profil.SertifikaAtla)
            smtp.ServerCertificateValidationCallback = (_, _, _, _) => true;
        // Any mode outside the three named ones maps to Auto, which lets MailKit choose from the
        // port.
        await smtp.ConnectAsync(profil.Host, profil.Port, profil.Guvenlik switch
        {
            SmtpGuvenligi.StartTls => SecureSocketOptions.StartTls,
            SmtpGuvenligi.SslTls => SecureSocketOptions.SslOnConnect,
            SmtpGuvenligi.Yok => SecureSocketOptions.None,
            _ => SecureSocketOptions.Auto,
        }, ct);
        // An empty username skips authentication entirely; a null password is sent as empty text.
        if (profil.Username.Length > 0)
            await smtp.AuthenticateAsync(profil.Username, profil.Password ?? "", ct);
        await smtp.SendAsync(mime, ct);
        // Passing true sends QUIT before closing; the using declaration still disposes the client
        // if an earlier step throws.
        await smtp.DisconnectAsync(true, ct);
    }
}
