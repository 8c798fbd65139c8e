using Calsalor.Blazor.Servis;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace TcmbKur.App.Setup;

/// <summary>
/// Sihirbazın servis durdurma/kaldırma komutlarını verir ve dönüşte servisin sağlık
/// yolunu bekleyen sayfayı üretir.
/// </summary>
public static class ServisBekleme
{
    /// Bekleme sayfasının sorduğu sağlık yolu.
    public const string SaglikYolu = "/health";

    /// <summary>
    /// True only when this process runs as a Windows service, never from a console or on another
    /// platform.
    /// </summary>
    public static bool IsSelfHosted() =>
        OperatingSystem.IsWindows() && WindowsServiceHelpers.IsWindowsService();

    public static void Calistir(CalsalorAyrikServisKomutu.Islem islem, string servisAdi)
    {
        // Fails before anything is sent, so no service command is attempted off Windows.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Servis komutu yalnız Windows'ta verilir.");

        CalsalorAyrikServisKomutu.Calistir(islem, servisAdi, 3);
    }

    /// <summary>
    /// The waiting page polls SaglikYolu on the returned service.
    /// </summary>
    public static string Sayfa(CalsalorAyrikServisKomutu.Islem islem, string donusYolu, string servisAdi) =>
        CalsalorAyrikServisKomutu.BeklemeSayfasi(islem, donusYolu, "TcmbKur", servisAdi, SaglikYolu,
            "TcmbKurKurulum.exe");
}
