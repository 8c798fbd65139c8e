using Erp.Security;

namespace TcmbKur.Core.Security;

/// <summary>
/// Ürünün DataProtection anahtar halkası klasörü: <see cref="AnahtarHalkasi"/>'nın makine konumu
/// (<c>{ProgramData}\ERP\{urun}\keys</c>). Ayrı bir halka tutmaz; yalnız ürün adından yolu çözer.
/// </summary>
public static class AnahtarHalkasiYolu
{
    /// <summary>Halka klasörünün yolu (oluşturmaz).</summary>
    public static string Klasor(string urun) =>
        AnahtarHalkasi.Coz(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), urun);

    /// <summary>Klasörü oluşturur (Windows'ta ACL'sini daraltır) ve yolunu döndürür.</summary>
    public static string Hazirla(string urun) => AnahtarHalkasi.Hazirla(Klasor(urun));

    /// <summary>Eski kişisel halka konumu; çözülemezse null.</summary>
    public static string? EskiKlasor() => AnahtarHalkasi.EskiKonum();

    /// <summary>
    /// Eski halkayı bir kez <paramref name="dizin"/>e kopyalar; Windows'ta yalnız servis kimliğiyle
    /// çalışılıyorsa (kişisel halka makine klasörüne taşınmaz).
    /// </summary>
    public static void EskiyiKopyala(string? eski, string dizin)
    {
        if (string.IsNullOrWhiteSpace(eski))
            return;
        if (OperatingSystem.IsWindows())
        {
            using var kimlik = System.Security.Principal.WindowsIdentity.GetCurrent();
            if (!AnahtarHalkasi.KopyaUygunKimlik(kimlik.User))
                return;
        }
        AnahtarHalkasi.EskidenKopyala(dizin, [eski]);
    }
}
