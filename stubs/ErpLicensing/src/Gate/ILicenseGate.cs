// Stand-in for the maker's licensing client (Erp.Licensing.Client.Gate): the gate and enrollment
// interfaces the project calls.
using ErpLic.Core.Api;

namespace Erp.Licensing.Client.Gate;

public interface ILicenseGate
{
    /// <summary>Bilinen son durum; yoksa okur.</summary>
    Task<LicenseStatus> GetStateAsync(CancellationToken ct = default);
    /// <summary>Durumu sunucudan yeniden okur.</summary>
    Task<LicenseStatus> RefreshAsync(CancellationToken ct = default);
    event EventHandler<LicenseStatus>? StateChanged;
}

public interface IInstallationEnrollmentClient
{
    /// <summary>Bu kurulumu lisans sunucusuna kaydettirir.</summary>
    Task<InstallationEnrollmentPayload> EnrollAsync(CancellationToken ct = default);
    /// <summary>Son başarılı kaydın yanıtı; hiç yoksa null.</summary>
    InstallationEnrollmentPayload? LastEnrollment { get; }
}
