using System.Threading;
using System.Threading.Tasks;

namespace TcmbKur.Core.Kur;

public interface IKurMailci
{
    /// <summary>
    /// Returns the delivery status ("Kapalı", "Atlandı", "Hata", "Gönderildi") and its error.
    /// </summary>
    Task<(string Durum, string? Hata)> GonderAsync(KurCalismaSonucu sonuc, CancellationToken ct);
}
