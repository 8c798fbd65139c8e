// Stand-in for the maker's licensing client (Erp.Licensing.Client.Gate): there is no licence
// server here, so the gate reports every read as not licensed, with the reason, and enrollment
// fails as unreachable. No key, setting, date or file changes that.
using ErpLic.Core.Api;
using Microsoft.Extensions.Logging;

namespace Erp.Licensing.Client.Gate;

internal sealed class SunucusuzLisansKapisi(ErpLicensingOptions o, TimeProvider saat, ILogger<SunucusuzLisansKapisi> log)
    : ILicenseGate
{
    private readonly Lock _kilit = new();
    private LicenseStatus? _son;

    public event EventHandler<LicenseStatus>? StateChanged;

    public Task<LicenseStatus> GetStateAsync(CancellationToken ct = default)
    {
        lock (_kilit)
            if (_son is not null) return Task.FromResult(_son);
        return RefreshAsync(ct);
    }

    public Task<LicenseStatus> RefreshAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var neden = string.IsNullOrWhiteSpace(o.ApiKey) && string.IsNullOrWhiteSpace(o.LicenseKey)
            ? $"{o.ProductCode}: kurulum kaydı yok ve lisans sunucusuna ulaşılamıyor; lisans doğrulanamadı."
            : $"{o.ProductCode}: lisans sunucusuna ulaşılamıyor; anahtar doğrulanamadı.";
        var yeni = new LicenseStatus(LicenseState.NotFound, LicenseSource.None, null, null, saat.GetUtcNow(), null, neden, null);
        LicenseStatus? eski;
        lock (_kilit) { eski = _son; _son = yeni; }
        // Durum ya da neden değiştiyse dinleyicilere bildirilir ve bir kez uyarı yazılır.
        if (eski is null || eski.State != yeni.State || eski.Reason != yeni.Reason)
        {
            log.LogWarning("Lisans doğrulanamadı: {Neden}", neden);
            StateChanged?.Invoke(this, yeni);
        }
        return Task.FromResult(yeni);
    }
}

/// <summary>Kayıt isteği hiçbir zaman sunucuya ulaşmaz.</summary>
internal sealed class SunucusuzKayitIstemcisi(ErpLicensingOptions o, ILogger<SunucusuzKayitIstemcisi> log)
    : IInstallationEnrollmentClient
{
    public InstallationEnrollmentPayload? LastEnrollment => null;

    public Task<InstallationEnrollmentPayload> EnrollAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        log.LogInformation("{Urun} kurulum kaydı: lisans sunucusuna ulaşılamadı.", o.ProductCode);
        return Task.FromException<InstallationEnrollmentPayload>(
            new HttpRequestException("Lisans sunucusuna ulaşılamadı; kurulum kaydı alınamadı."));
    }
}
