namespace Erp.Security;

/// <summary>
/// Windows servisi ACL'leri için yaygın servis kimliği SID'leri.
/// </summary>
public static class ServisKimligi
{
    /// <summary>
    /// Well-known SID of the LocalSystem account.
    /// </summary>
    public const string LocalSystem = "S-1-5-18";

    /// <summary>
    /// LocalService account SID.
    /// </summary>
    public const string LocalService = "S-1-5-19";

    /// <summary>
    /// NetworkService account SID.
    /// </summary>
    public const string NetworkService = "S-1-5-20";
}
