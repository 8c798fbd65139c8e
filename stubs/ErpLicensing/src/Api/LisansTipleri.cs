// Stand-in for the maker's licensing contracts (ErpLic.Core.Api), which no registry serves:
// only the types and members TcmbKur and Erp.Ajan use. The stand-in never issues a licence.
namespace ErpLic.Core.Api;

/// <summary>Lisans durumunun adı; yalnız Valid izin verir.</summary>
public enum LicenseState
{
    Valid,
    NotFound,
    Expired,
    FingerprintUyuşmuyor,
}

/// <summary>Durumun nereden geldiği.</summary>
public enum LicenseSource { None, Server, Cache }

/// <summary>Sunucunun verdiği lisansın planı ve tarihleri.</summary>
public sealed record LicenseGrant(string? Plan, DateTimeOffset? StartsAt, DateTimeOffset? EndsAt);

/// <summary>Lisanstaki bir modül.</summary>
public sealed record LicenseModule(string Code);

/// <summary>Çevrimdışı lisans dosyasının içeriği (imzalanan kısım).</summary>
public sealed record OfflineLicensePayload
{
    public string Product { get; init; } = "";
    public string Fingerprint { get; init; } = "";
    public string? Plan { get; init; }
    public DateTimeOffset? StartsAt { get; init; }
    public DateTimeOffset? EndsAt { get; init; }
    public DateTimeOffset ExpiresAt { get; init; }
    public string Nonce { get; init; } = "";
    public IReadOnlyList<string> Modules { get; init; } = [];
}

/// <summary>Otomatik kurulum kaydının sunucu yanıtı.</summary>
public sealed record InstallationEnrollmentPayload
{
    public Guid InstallationId { get; init; }
    public string Product { get; init; } = "";
    /// <summary>Pending, Trial, Licensed ya da Blocked.</summary>
    public string State { get; init; } = "";
    public string? PairingCode { get; init; }
    public string? PairingUrl { get; init; }
    public DateTimeOffset PairingExpiresAt { get; init; }
    public int? LicenseId { get; init; }
    public int? DeviceId { get; init; }
    public DateTimeOffset IssuedAt { get; init; }
    public string? ApiKey { get; init; }
}
