using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Configuration;

namespace Erp.Ajan.Veri;

/// <summary>
/// Yapılandırmada bağlantı yoksa ilk kurulumda alınan SQL bağlantısı kullanılır.
/// DataProtection ile korunur; düz metin olarak diske yazılmaz. Yapılandırmadaki bağlantı
/// varken o gelir, yoksa diskteki.
/// </summary>
public sealed class DosyaAjanBaglanti : IAjanBaglanti
{
    public const string AyarAdi = "Ajan";
    private readonly string _yol;
    private readonly IDataProtector _p;
    private readonly string _yapilandirma;
    private string _dosyadan;

    public DosyaAjanBaglanti(IConfiguration cfg, AjanSecenekleri s, IDataProtectionProvider dp)
    {
        _yol = Path.Combine(s.VeriKlasoruYolu(), "baglanti.dat");
        // The purpose string isolates this payload; changing it makes every existing baglanti.dat
        // unreadable and sets Bozuk.
        _p = dp.CreateProtector("Erp.Ajan.Baglanti.v1");
        _yapilandirma = cfg.GetConnectionString(AyarAdi);
        // Read once at construction; later edits to the file on disk are not seen until Kaydet or
        // a restart.
        _dosyadan = Oku();
    }

    /// <summary>Yapılandırma; yoksa kurulumda alınan. İkisi de yoksa boş.</summary>
    public string BaglantiDizesi =>
        string.IsNullOrWhiteSpace(_yapilandirma) ? _dosyadan : _yapilandirma;

    public bool YapilandirmadanGeliyor => !string.IsNullOrWhiteSpace(_yapilandirma);

    /// <summary>Saklanan bağlantı okunamayacağı bir hostta açıldı.</summary>
    public bool Bozuk { get; private set; }

    public void Kaydet(string baglantiDizesi)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_yol)!);
        // Only the protected form reaches disk, and the cached plain value is updated so
        // BaglantiDizesi reflects the save at once.
        File.WriteAllText(_yol, _p.Protect(baglantiDizesi));
        _dosyadan = baglantiDizesi;
        // A successful save replaces an unreadable file, so the broken flag is cleared.
        Bozuk = false;
    }

    private string Oku()
    {
        if (!File.Exists(_yol))
            return "";
        // Trim drops trailing whitespace or newlines an editor may add, which would otherwise fail
        // unprotection.
        try { return _p.Unprotect(File.ReadAllText(_yol).Trim()); }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // Bu hosttakinden başka yerde şifrelenmiş. Atılsa süreç açılmaz.
            Bozuk = true;
            return "";
        }
    }
}
