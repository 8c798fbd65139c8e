// Stand-in for the maker's licensing client (Erp.Licensing.Client): its options, bound from the
// "ErpLicensing" configuration section. Only the members the project uses.
namespace Erp.Licensing.Client;

public sealed class ErpLicensingOptions
{
    public string ProductCode { get; set; } = "";
    public string? AppVersion { get; set; }
    public IList<string> RequiredModules { get; set; } = new List<string>();
    public string ApiKey { get; set; } = "";
    public string LicenseKey { get; set; } = "";
    /// <summary>Anahtar yoksa kurulum kendini sunucuya kaydettirir.</summary>
    public bool AutomaticEnrollment { get; set; } = true;
    public string? CacheFile { get; set; }
    public string? OfflineFile { get; set; }
    public string? RevokedFile { get; set; }
    public string? InstallationFile { get; set; }

    /// <summary>Seçeneklerdeki yapılandırma hataları; boşsa istemci kurulabilir.</summary>
    public IReadOnlyList<string> Hatalar()
    {
        var h = new List<string>();
        if (string.IsNullOrWhiteSpace(ProductCode))
            h.Add("ErpLicensing:ProductCode tanımlı değil.");
        if (string.IsNullOrWhiteSpace(ApiKey) && string.IsNullOrWhiteSpace(LicenseKey) && !AutomaticEnrollment)
            h.Add("ErpLicensing:ApiKey tanımlı değil ve otomatik kurulum kaydı kapalı.");
        return h;
    }

    /// <summary>Çevrimdışı lisans dosyası; yazılmamışsa kullanıcının yerel veri klasöründe.</summary>
    internal string CevrimdisiDosyaYolu() => OfflineFile ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ErpLicensing",
        ProductCode.Length > 0 ? ProductCode : "urun", "lisans.erplic");
}
