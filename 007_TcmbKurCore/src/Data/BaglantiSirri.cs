using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace TcmbKur.Core.Data;

/// <summary>
/// MSSQL bağlantı dizesindeki parolayı Windows Veri Koruma API'siyle (DPAPI) sarar.
/// </summary>
public static class BaglantiSirri
{
    /// <summary>
    /// Marks a stored value as protected; anything without this prefix is treated as plain text.
    /// </summary>
    public const string Onek = "enc:";

    /// <summary>
    /// The same entropy must be used to protect and unprotect; changing it makes existing protected
    /// strings undecryptable.
    /// </summary>
    private static readonly byte[] Entropi = Encoding.UTF8.GetBytes("TcmbKur.Baglanti.v1");

    public static bool KorunmusMu(string? deger) => deger != null && deger.StartsWith(Onek, StringComparison.Ordinal);

    /// <summary>
    /// Parolalı (<c>Password=</c>/<c>Pwd=</c>) dizeyi korur; dizede parola yoksa ya da koruma
    /// kullanılamıyorsa (non-Windows vb.) dizeyi aynen döner.
    /// </summary>
    public static string Koru(string? acikDize)
    {
        // Empty input is returned as is, including null.
        if (string.IsNullOrWhiteSpace(acikDize)) return acikDize!;
        // Already protected values are not wrapped a second time.
        if (KorunmusMu(acikDize)) return acikDize;
        // Only strings containing a password are protected, and only on Windows, since DPAPI is
        // Windows-only.
        if (!SqlBaglanti.ParolaVarMi(acikDize) || !OperatingSystem.IsWindows()) return acikDize;
        // If protection fails the plain string is kept, so saving never fails because of
        // encryption.
        try { return Onek + Convert.ToBase64String(Sifrele(acikDize)); }
        catch (CryptographicException) { return acikDize; }
    }

    /// <summary>Korunmuş dizeyi çözer; korunmamış dizeyi aynen döner.</summary>
    /// <exception cref="CryptographicException">Korunmuş dize farklı bir makinede sarılmışsa veya non-Windows'ta çözülmeye çalışılırsa.</exception>
    public static string Coz(string? deger)
    {
        // Null becomes an empty string so callers always get a non-null result.
        if (string.IsNullOrWhiteSpace(deger)) return deger ?? string.Empty;
        if (!KorunmusMu(deger)) return deger;
        // A protected value cannot be read off Windows, so this fails loudly instead of returning
        // the encoded text.
        if (!OperatingSystem.IsWindows()) throw new CryptographicException("Korunmuş bağlantı dizesi yalnız Windows'ta çözülebilir.");
        return Coz(Convert.FromBase64String(deger[Onek.Length..]));
    }

    /// <summary>
    /// LocalMachine scope lets any account on this machine decrypt, but the value cannot be
    /// decrypted on another machine.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static byte[] Sifrele(string acikDize)
        => ProtectedData.Protect(Encoding.UTF8.GetBytes(acikDize), Entropi, DataProtectionScope.LocalMachine);

    [SupportedOSPlatform("windows")]
    private static string Coz(byte[] ham)
        => Encoding.UTF8.GetString(ProtectedData.Unprotect(ham, Entropi, DataProtectionScope.LocalMachine));
}
