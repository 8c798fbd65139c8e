/*
 * Reads text output, takes its last non-empty line as a JSON object and builds SQL connection
 * settings from it. It returns null for anything else, including when no server or database name
 * is present.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace TcmbKur.Core.Logo;

/// <summary>
/// Logo SQL bağlantı ayarları.
/// </summary>
public sealed record LogoCfgBilgisi(string Sunucu, string Veritabani, string Kullanici, string Parola, int DbTipi, string LogoKlasoru)
{
    /// <summary>
    /// True only when a user name is set; an empty, trimmed name gives false.
    /// </summary>
    public bool SqlKimligi => Kullanici.Length > 0;

    /// <summary>Çıktının son boş olmayan satırını JSON olarak ayrıştır. Sunucu ya da veritabanı yoksa null.</summary>
    public static LogoCfgBilgisi? Ayristir(string? cikti)
    {
        // Null output counts as empty text; entries are trimmed and blanks dropped, so a trailing
        // newline still leaves the JSON line last.
        string? son = (cikti ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault();
        if (son == null || !son.StartsWith('{')) return null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(son);
            JsonElement r = doc.RootElement;
            // A missing or non-string property becomes an empty string instead of throwing.
            string Ham(string ad) => r.TryGetProperty(ad, out JsonElement e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";
            string Al(string ad) => Ham(ad).Trim();
            // A missing or non-numeric DbType defaults to 0.
            int dbtipi = r.TryGetProperty("DbType", out JsonElement d) && d.ValueKind == JsonValueKind.Number ? d.GetInt32() : 0;
            // The password goes through Ham, so its surrounding spaces are kept, while the other
            // text fields are trimmed.
            LogoCfgBilgisi bilgi = new(Al("Server"), Al("Database"), Al("User"), Ham("Password"), dbtipi, Al("AppPath"));
            return bilgi.Sunucu.Length == 0 || bilgi.Veritabani.Length == 0 ? null : bilgi;
        }
        catch (JsonException) { return null; }
    }
}
