namespace TcmbKur.Core.Mail;

/// <summary>
/// Kuyruğa konan mail eki.
/// </summary>
public sealed record EmailAttachment(string FileName, string ContentType, byte[] Bytes);
