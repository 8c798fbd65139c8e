namespace TcmbKur.Core.Lisans;

/// <summary>
/// Every value other than Valid describes a state that is not a plain valid licence.
/// </summary>
public enum LicenseState
{
    Valid,
    Grace,
    Offline,
    NotStarted,
    Expired,
    Suspended,
    Revoked,
    SeatLimit,
    DeviceLimit,
    ModuleNotLicensed,
    UsageLimitExceeded,
    NotFound,
    Tampered
}

/// <summary>
/// Tells a trial apart from a paid licence.
/// </summary>
public enum LisansKaynagi { Deneme, Lisans }
