namespace TcmbKur.Core.Security;

/// <summary>
/// Parola gibi hassas config değerlerinin korunması için soyutlama.
/// </summary>
public interface ISecretProtector
{
    /// <summary>
    /// The protected text is what SetProtected stores.
    /// </summary>
    string Protect(string plaintext);
    /// <summary>
    /// Reports the outcome as a SirCozum instead of throwing; anahtarAdi names the key that is
    /// being decoded.
    /// </summary>
    SirCozum Coz(string protectedValue, string anahtarAdi);
    string Unprotect(string protectedValue);
}

/// <summary>
/// Yok means no value was stored; Cozulemedi means a value exists but could not be decoded.
/// </summary>
public enum SirDurumu
{
    Yok,
    Cozuldu,
    Cozulemedi
}
