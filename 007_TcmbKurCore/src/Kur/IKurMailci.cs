using System.Threading;
using System.Threading.Tasks;

namespace TcmbKur.Core.Kur;

public interface IKurMailci
{
    /// <summary>
    /// Returns the subject and body that were built for the report.
    /// </summary>
    Task<(string konu, string icerik)> GonderAsync(KurCalismaSonucu sonuc, CancellationToken ct);
}
