using Microsoft.Data.SqlClient;

namespace Erp.Ajan.Veri;

/// <summary>Ajanın SQL Server bağlantısı: yapılandırıldı mı, açılabiliyor mu.</summary>
public sealed class AjanSql
{
    private readonly IAjanBaglanti _b;

    public AjanSql(IAjanBaglanti b) => _b = b;

    /// <summary>Bağlantı dizesi verilmiş mi (açılıp açılmadığına bakılmaz).</summary>
    public bool Yapilandirildi => !string.IsNullOrWhiteSpace(_b.BaglantiDizesi);

    /// <summary>Bağlantıyı açıp <c>SELECT 1</c> çalıştırır; başarıda null, yoksa hata metni.</summary>
    public static async Task<string?> DeneAsync(string? baglantiDizesi, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(baglantiDizesi))
            return "Bağlantı dizesi yok.";
        try
        {
            await using var c = new SqlConnection(baglantiDizesi);
            await c.OpenAsync(ct);
            await using var k = new SqlCommand("SELECT 1", c);
            await k.ExecuteScalarAsync(ct);
            return null;
        }
        catch (Exception ex) when (ex is SqlException or InvalidOperationException or ArgumentException)
        {
            return ex.Message;
        }
    }
}
