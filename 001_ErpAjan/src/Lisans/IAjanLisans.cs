namespace Erp.Ajan.Lisans;

/// <summary>
/// Ajanın tükettiği lisans durumu. ErpLicensing'in LicenseStatus tipini dışarı sızdırmamak için.
///
/// Düz dizgili modül adları: ajanın ErpLicensing'in modül tanım tipini
/// bilmesine gerek yok, gerek duyan tarafça da aynı adla bakılıyor.
/// </summary>
public sealed record AjanLisansDurumu(
    string Durum,
    bool Gecerli,
    IReadOnlyList<string> AcikModuller,
    DateTimeOffset? Bitis,
    string? Not = null)
{
    /// <summary>
    /// A null module means the feature is unlicensed and always allowed; names compare
    /// case-insensitively.
    /// </summary>
    public bool ModulAcik(string? modul)
        => modul is null || AcikModuller.Contains(modul, StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// ErpLicensing bölümünün hiç yazılmamış olması kurulumun en doğal hâli; lisanslı modüller
/// açılmaz, gerisi çalışır.
/// </summary>
public interface IAjanLisans
{
    Task<AjanLisansDurumu> DurumAsync(CancellationToken ct = default);
    Task<bool> ModulAcikAsync(string modul, CancellationToken ct = default);
    Task<AjanLisansDurumu> YenileAsync(CancellationToken ct = default);
}

/// <summary>Verilen modüller açık; lisans sunucusuna sorulmayan geliştirme kipi.</summary>
public sealed class SabitLisans : IAjanLisans
{
    private readonly AjanLisansDurumu _d;

    public SabitLisans(IReadOnlyList<string> acik, string durum = "Gelistirme")
        => _d = new AjanLisansDurumu(durum, true, acik, null, "Geliştirme kipi: lisans sunucusuna sorulmadı.");

    public Task<AjanLisansDurumu> DurumAsync(CancellationToken ct = default) => Task.FromResult(_d);
    public Task<bool> ModulAcikAsync(string modul, CancellationToken ct = default) => Task.FromResult(_d.ModulAcik(modul));
    public Task<AjanLisansDurumu> YenileAsync(CancellationToken ct = default) => Task.FromResult(_d);
}
