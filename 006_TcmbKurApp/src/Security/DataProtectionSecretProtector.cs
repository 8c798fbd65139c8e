using Microsoft.AspNetCore.DataProtection;
using TcmbKur.Core.Security;

namespace TcmbKur.App.Security;

/// <summary>
/// ASP.NET DataProtection tabanlı <see cref="ISecretProtector"/>. Sırrı korumalı yazar, okurken çözer.
/// </summary>
public sealed class DataProtectionSecretProtector : ISecretProtector
{
    private readonly IDataProtector _protector;
    private readonly ILogger<DataProtectionSecretProtector> _log;

    /// <param name="provider">DP sağlayıcı.</param>
    /// <param name="log">Çözülemeyen sırlar için WARNING.</param>
    public DataProtectionSecretProtector(IDataProtectionProvider provider, ILogger<DataProtectionSecretProtector> log)
    {
        _log = log;
        // The purpose string scopes the payloads: anything protected under another purpose fails
        // in Unprotect and comes back as Cozulemedi.
        _protector = provider.CreateProtector("TcmbKur.Secrets.v1");
    }

    public string Protect(string plaintext) => _protector.Protect(plaintext);

    /// <summary>
    /// Sırrı çözer; başarısızlıkta WARNING yazılır ve <see cref="SirCozum.Cozulemedi"/> döner.
    /// Null/boş değer → <see cref="SirCozum.Yok"/> (sessiz). <c>CryptographicException</c> ve
    /// <c>FormatException</c> (base64 bozuk) yakalanır.
    /// </summary>
    public SirCozum Coz(string? protectedValue, string anahtarAdi)
    {
        // Null or empty means the secret was never set, so nothing is logged.
        if (string.IsNullOrEmpty(protectedValue)) return SirCozum.Yok;
        try { return SirCozum.Basarili(_protector.Unprotect(protectedValue)); }
        catch (System.Security.Cryptography.CryptographicException e)
        {
            // Only the key name and the key-ring folder are logged, never the stored or decrypted
            // value.
            _log.LogWarning(e,
                "Sır ÇÖZÜLEMEDİ: {Anahtar}. DataProtection anahtar halkası kayıp/rotate olmuş olabilir " +
                "(uygulama klasörü tazelendiyse halka silinmiş olur). Kayıtlı değer yerinde ama okunamıyor " +
                "— Ayarlar ekranından yeniden girilmesi gerekiyor. Halka: {Halka}",
                anahtarAdi, AnahtarHalkasiYolu.Klasor("TCMBKUR"));
            // A status is returned instead of a throw, so callers can ask for re-entry rather than
            // fail.
            return SirCozum.Cozulemedi;
        }
        catch (FormatException e)
        {
            _log.LogWarning(e,
                "Sır ÇÖZÜLEMEDİ: {Anahtar} — saklanan değer base64 değil (bozuk). Yeniden girilmesi gerekiyor.",
                anahtarAdi);
            return SirCozum.Cozulemedi;
        }
    }

    /// <summary>Anahtar adı bilinmeden çözme için kısa yol.</summary>
    public string? Unprotect(string? protectedValue) => Coz(protectedValue, anahtarAdi: "(bilinmiyor)").Deger;
}
