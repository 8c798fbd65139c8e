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
    Tampered,
    /// <summary>Durum okunamadı ya da lisans yapılandırması eksik.</summary>
    Error
}

/// <summary>
/// Tells a trial apart from a paid licence.
/// </summary>
public enum LisansKaynagi { Deneme, Lisans }

/// <summary>
/// Uygulamanın gördüğü lisans durumu; <see cref="ILicenseGate"/> döner.
/// </summary>
public sealed record LisansBilgisi(
    LicenseState State,
    LisansKaynagi Kaynak,
    string ModulKodu,
    DateTime? BaslangicUtc,
    DateTime? BitisUtc,
    DateTime KontrolUtc,
    string? Neden)
{
    /// <summary>Lisanslı iş yapılabilir: geçerli, ek sürede ya da çevrimdışı doğrulanmış.</summary>
    public bool Gecerli => State is LicenseState.Valid or LicenseState.Grace or LicenseState.Offline;

    public bool Deneme => Kaynak == LisansKaynagi.Deneme;

    /// <summary>Kontrol anından bitişe kalan gün (yukarı yuvarlanır, en az 0); bitiş yoksa null.</summary>
    public int? KalanGun => BitisUtc is { } bitis
        ? Math.Max(0, (int)Math.Ceiling((bitis - KontrolUtc).TotalDays))
        : null;

    /// <summary>Kullanıcıya gösterilen tek satırlık açıklama.</summary>
    public string Mesaj => State switch
    {
        LicenseState.ModuleNotLicensed => $"Lisans bu modülü kapsamıyor: {Neden ?? ModulKodu}.",
        _ when !Gecerli => string.IsNullOrWhiteSpace(Neden) ? $"Lisans geçerli değil ({State})." : Neden,
        LicenseState.Grace => "Lisans sunucusuna ulaşılamıyor; ek süre kullanılıyor.",
        LicenseState.Offline => "Lisans çevrimdışı doğrulandı.",
        _ => (Deneme ? "Deneme sürümü" : "Lisans geçerli") + (KalanGun is { } gun ? $"; {gun} gün kaldı." : "."),
    };
}
