/*
 * Hashes and checks user passwords with salted PBKDF2-SHA256, storing the iteration count, salt
 * and hash in one dollar-separated string. Verify takes the count and hash length from the stored
 * string rather than the constants, so hashes made with other settings still verify.
 */
using System.Security.Cryptography;

namespace TcmbKur.Core.Security;

/// <summary>
/// Kullanıcı parolası özeti: tuzlu PBKDF2-SHA256. Biçim <c>PBKDF2$tur$tuz$ozet</c> (base64).
/// </summary>
public static class PasswordHasher
{
    private const string Onek = "PBKDF2";
    private const int Tur = 100_000;
    private const int TuzBoyu = 16;
    private const int OzetBoyu = 32;

    public static string Hash(string password)
    {
        var tuz = RandomNumberGenerator.GetBytes(TuzBoyu);
        var ozet = Rfc2898DeriveBytes.Pbkdf2(password, tuz, Tur, HashAlgorithmName.SHA256, OzetBoyu);
        return $"{Onek}${Tur}${Convert.ToBase64String(tuz)}${Convert.ToBase64String(ozet)}";
    }

    /// <summary>Parola özetle eşleşiyor mu; bozuk ya da tanınmayan özet eşleşmez.</summary>
    public static bool Verify(string hash, string password)
    {
        // A null hash becomes empty text and fails the four-part check.
        var p = (hash ?? "").Split('$');
        if (p.Length != 4 || p[0] != Onek || !int.TryParse(p[1], out var tur) || tur < 1)
            return false;
        try
        {
            var tuz = Convert.FromBase64String(p[2]);
            var beklenen = Convert.FromBase64String(p[3]);
            var ozet = Rfc2898DeriveBytes.Pbkdf2(password ?? "", tuz, tur, HashAlgorithmName.SHA256, beklenen.Length);
            // The comparison time does not depend on where the bytes first differ.
            return CryptographicOperations.FixedTimeEquals(ozet, beklenen);
        }
        catch (FormatException)
        {
            // Invalid base64 in the salt or hash part returns false instead of throwing.
            return false;
        }
    }
}
