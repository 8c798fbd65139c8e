namespace TcmbKur.Core.Mail;

/// <summary>
/// E-posta kuyruğunun tek bir teslimatı.
/// </summary>
public sealed record EmailMessage(
    string To, string Subject, string Html, IReadOnlyList<EmailAttachment> Attachments)
{
    /// <summary>
    /// Messages without attachments get a shared empty array, so Attachments is never null.
    /// </summary>
    public EmailMessage(string to, string subject, string html)
        : this(to, subject, html, Array.Empty<EmailAttachment>()) { }
}
