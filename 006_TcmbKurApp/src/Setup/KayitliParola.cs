using Microsoft.Data.SqlClient;

namespace TcmbKur.App.Setup;

/// <summary>
/// Ayarlı kuruluşun SQL <b>parolası</b>nı, makinede kayıtlı bağlantı dizesinden geri çözer.
/// </summary>
/// <remarks>
/// Sihirbaz aynı sunucuda yeniden açıldığında parola alanı boş gelebilir; bu durumda kayıtlı
/// bağlantı dizesindeki parola kullanılır.
/// </remarks>
public static class KayitliParola
{
    /// <summary>
    /// Ayarlı bağlantı dizesinden parolayı çıkarır; yoksa ya da eşleşmiyorsa <c>null</c>.
    /// </summary>
    /// <remarks>
    /// Kayıtlı sunucu ile istenen sunucu aynı (büyük/küçük harf farkı olmadan) olmadığı sürece
    /// parola dönmez. Aksi hâlde bir dizedeki parola, onunla ilgisi olmayan bir sunucuya sızardı.
    /// Kullanıcı adı da eşleşmeli. Birleşik güvenlikli (<c>Integrated Security=True</c>) dizede
    /// parola yoktur → <c>null</c>.
    /// </remarks>
    public static string? Coz(string? kayitliCs, string? sunucu, string? kullanici)
    {
        // Empty input returns null instead of a password from some unrelated string.
        if (string.IsNullOrWhiteSpace(kayitliCs)) return null;
        if (string.IsNullOrWhiteSpace(sunucu) || string.IsNullOrWhiteSpace(kullanici)) return null;

        SqlConnectionStringBuilder b;
        // A string that cannot be parsed yields null rather than an exception.
        try { b = new SqlConnectionStringBuilder(kayitliCs); }
        catch (ArgumentException) { return null; }

        if (b.Password.Length == 0) return null;                 // Windows kimliği ya da geçersiz dize
        if (!Esit(b.DataSource, sunucu)) return null;            // bu makinede ayarlanmış değil
        if (!Esit(b.UserID, kullanici)) return null;             // farklı bir hesap için ayarlanmış

        return b.Password;
    }

    /// <summary>
    /// Gelen değer doluysa onu, boşsa ayarlı dizeden çözülen parolayı verir.
    /// </summary>
    public static string? Uygula(string? istenen, string? kayitliCs, string? sunucu, string? kullanici) =>
        string.IsNullOrEmpty(istenen) ? Coz(kayitliCs, sunucu, kullanici) : istenen;

    /// <summary>
    /// Null counts as empty, and padding is trimmed, so "SRV\SQL " matches "srv\sql".
    /// </summary>
    private static bool Esit(string? a, string? b) =>
        string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
}
