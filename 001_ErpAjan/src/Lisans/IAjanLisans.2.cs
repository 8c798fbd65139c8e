namespace Erp.Ajan.Lisans;

/// <summary>
/// Every method takes an optional cancellation token, so callers may omit it.
/// </summary>
public interface IAjanLisans
{
    Task<AjanLisansDurumu> DurumAsync(CancellationToken ct = default);
    Task<bool> ModulAcikAsync(string modul, CancellationToken ct = default);
    Task<AjanLisansDurumu> YenileAsync(CancellationToken ct = default);
}
