// Stand-in for the maker's licensing client (Erp.Licensing.Client.Gate): the licence state a gate reports.
using ErpLic.Core.Api;

namespace Erp.Licensing.Client.Gate;

/// <summary>Bir lisans okumasının sonucu.</summary>
public sealed class LicenseStatus(
    LicenseState state,
    LicenseSource source,
    LicenseGrant? grant,
    OfflineLicensePayload? offline,
    DateTimeOffset checkedAt,
    IReadOnlyList<LicenseModule>? modules,
    string? reason,
    Exception? error)
{
    public LicenseState State { get; } = state;
    public LicenseSource Source { get; } = source;
    public LicenseGrant? Grant { get; } = grant;
    public OfflineLicensePayload? Offline { get; } = offline;
    public DateTimeOffset CheckedAt { get; } = checkedAt;
    public string? Reason { get; } = reason;
    public Exception? Error { get; } = error;

    /// <summary>Verilen modüller; verilmediyse çevrimdışı dosyadakiler.</summary>
    public IReadOnlyList<LicenseModule> Modules { get; } =
        modules ?? offline?.Modules.Select(m => new LicenseModule(m)).ToList() ?? [];

    public bool Allowed => State == LicenseState.Valid;

    public bool HasModule(string code) =>
        Allowed && Modules.Any(m => string.Equals(m.Code, code, StringComparison.OrdinalIgnoreCase));

    /// <summary>Lisans yok: nedeniyle birlikte.</summary>
    public static LicenseStatus Yok(DateTimeOffset checkedAt, string reason) =>
        new(LicenseState.NotFound, LicenseSource.None, null, null, checkedAt, null, reason, null);
}
