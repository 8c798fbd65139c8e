namespace TcmbKur.App.Setup;

/// <summary>
/// Servis <c>Hazır değil</c> durumundayken kurulum sihirbazına yönlendirme kuralları.
/// </summary>
/// <remarks>
/// Sihirbazın kendi varlıkları ve <c>/api/kurulum/*</c> muaftır; aksi takdirde sihirbaz açılamaz.
/// </remarks>
public static class KurulumYonlendirme
{
    public const string Hedef = "/setup/index.html";

    /// <summary>
    /// "/api" and "/api/x" count as API paths; "/apix" does not.
    /// </summary>
    public static bool ApiMi(string? yol) =>
        !string.IsNullOrEmpty(yol) &&
        (yol.Equals("/api", StringComparison.OrdinalIgnoreCase) ||
         yol.StartsWith("/api/", StringComparison.OrdinalIgnoreCase));

    public static bool Muaf(string? yol)
    {
        // A null or empty path is never exempt.
        if (string.IsNullOrEmpty(yol)) return false;

        foreach (var p in Muafiyetler)
        {
            if (yol.Equals(p, StringComparison.OrdinalIgnoreCase)) return true;
            // Matching prefixes need a slash boundary, so "/setup/index.html" is exempt but
            // "/setupx" and "/css2" are not.
            if (yol.StartsWith(p + "/", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    // Servis-bekle sayfası ve /favicon.ico da muaftır.
    private static readonly string[] Muafiyetler =
    {
        "/setup", "/api/kurulum", "/lib", "/css", "/js", "/fonts",
        "/health", "/healthz", "/_content/Calsalor.Blazor/servis-bekle.html", "/favicon.ico"
    };
}
