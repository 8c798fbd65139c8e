namespace TcmbKur.Core.Mail;

/// <summary>SMTP bağlantı profili. <see cref="SertifikaAtla"/>: sunucu sertifikası doğrulanmaz.</summary>
public sealed record SmtpProfile(
    string Host,
    int Port,
    SmtpGuvenligi Guvenlik,
    string FromName,
    string FromAddress,
    string Username,
    string? Password)
{
    public bool SertifikaAtla { get; init; }

    // Parola günlüğe düşmesin.
    public override string ToString() => $"{Host}:{Port} ({Guvenlik})";
}
