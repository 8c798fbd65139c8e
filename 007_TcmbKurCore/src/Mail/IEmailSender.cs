/*
 * Sends one EmailMessage asynchronously with a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using MimeKit;

namespace TcmbKur.Core.Mail;

public interface IEmailSender
{
    Task SendAsync(EmailMessage msg, CancellationToken ct);
}
