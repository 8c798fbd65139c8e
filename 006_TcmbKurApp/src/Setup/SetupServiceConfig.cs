namespace TcmbKur.App.Setup;

/// <summary>
/// Setup uygulamasının kullandığı sabit hizmet kimliği ve varsayılanları.
/// </summary>
public static class SetupServiceConfig
{
    /// <summary>
    /// Used whenever a request leaves the service name blank.
    /// </summary>
    public const string DefaultServiceName = "ERP TcmbKur";
    /// <summary>
    /// The installed service listens here when the install request gives no urls.
    /// </summary>
    public const string DefaultUrls = "http://127.0.0.1:5230";
    public const string DisplayName = "ERP TcmbKur - Logo ERP TCMB Kur Servisi";
    public const string Description =
        "Logo ERP için TCMB kur servisi: günlük döviz kurlarını indirir, Logo kur tablolarına yazar, e-posta ile raporlar. Blazor yönetim paneli.";
    public const string ExeName = "TcmbKur.App.exe";

    /// <summary>
    /// Bu süre boyunca hiç istek gelmezse Setup Kestrel süreci kendini kapatır.
    /// </summary>
    public static readonly TimeSpan IdleShutdown = TimeSpan.FromMinutes(5);
}
