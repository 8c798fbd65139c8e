using System.Text.Json;
using System.Text.Json.Nodes;
using TcmbKur.Core.Net;

namespace TcmbKur.App.Guncelleme;

/// <summary>
/// TcmbKur'un vekil ayarını güncelleme ajanının <c>ErpUpdate:Vekil</c> bölümüne çevirir
/// ve ajanın ayar dosyasındaki bu bölümün okunabilir özetini üretir.
/// </summary>
public static class GuncellemeVekilDevri
{
    /// <summary>
    /// Güncelleme ajanının <c>ErpUpdate</c> altındaki vekil bölümünün adı.
    /// </summary>
    public const string BolumAdi = "Vekil";

    /// <summary>
    /// Kararı, ajanın beklediği <c>ErpUpdate:Vekil</c> bölümüne çevirir.
    /// </summary>
    public static JsonObject Devret(VekilKarari karar)
    {
        ArgumentNullException.ThrowIfNull(karar);

        // With no proxy, only the mode is written; no address or identity reaches the agent.
        if (karar.Mod == VekilMod.Yok)
        {
            return new JsonObject { ["Mod"] = "yok" };
        }
        // A manual address that is not in force is not passed on; the agent falls back to
        // automatic.
        if (!karar.ElleYururlukte)
        {
            return new JsonObject { ["Mod"] = "otomatik" };
        }

        var bolum = new JsonObject
        {
            ["Mod"] = "elle",
            ["Adres"] = karar.Adres.AbsoluteUri,
            ["WindowsKimligi"] = karar.WindowsKimligi,
        };
        // Credentials are written only for a non-Windows identity with a user name, so a password
        // never goes out without a user.
        if (karar.WindowsKimligi || karar.Kullanici.Length == 0)
        {
            return bolum;
        }
        bolum["Kullanici"] = karar.Kullanici;
        bolum["Parola"] = karar.Parola;
        return bolum;
    }

    /// <summary>Türkçe kısa özet; karar yoksa varsayılanın özeti.</summary>
    public static string Ozet(VekilKarari karar)
    {
        return (karar ?? VekilSunucu.Varsayilan).Ozet;
    }

    /// <summary>
    /// Ajan ayar dosyasının <c>ErpUpdate:Vekil</c> bölümünün okunabilir
    /// hâli: hangi çıkış kipi aktif ve elleyse hangi adres/kimlik. <c>null</c> yalnızca dosya boşsa
    /// ya da bölüm yoksa.
    /// </summary>
    public static string? DosyaOzeti(string? ayarlarJson)
    {
        if (string.IsNullOrWhiteSpace(ayarlarJson))
        {
            return null;
        }

        JsonNode? kok;
        try
        {
            kok = JsonNode.Parse(ayarlarJson, documentOptions: Okuma);
        }
        catch (JsonException)
        {
            // Invalid JSON returns a message, not null, so callers can tell an unreadable file
            // from a missing section.
            return "uygulayıcının ayar dosyası okunamadı (geçerli JSON değil)";
        }

        // This is null when the root, ErpUpdate or Vekil is not a JSON object.
        JsonObject? vekil = (kok as JsonObject)?["ErpUpdate"] is JsonObject u
            && (u[GuncellemeVekilDevri.BolumAdi] is JsonObject v) ? v : null;
        if (vekil is null)
        {
            return null;
        }

        // Mod is matched only as a string. A missing or non-string value reads as "" and is
        // reported as automatic.
        string mod = Metin(vekil, "Mod").Trim().ToLowerInvariant();
        return mod switch
        {
            "yok" or "none" or "1" => "doğrudan (vekil kullanılmıyor)",
            "elle" or "manual" or "2" => ElleOzeti(vekil),
            "auto" or "otomatik" or "0" or "" => "otomatik (Windows'un makine geneli WinHTTP ayarı)",
            _ => "tanınmayan çıkış kipi: " + mod,
        };
    }

    /// <summary>Elle kipin adres ve kimlik özeti.</summary>
    private static string ElleOzeti(JsonObject b)
    {
        string ham = Metin(b, "Adres").Trim();
        string adres = Uri.TryCreate(ham, UriKind.Absolute, out Uri? uri)
            ? $"{uri.Host}:{uri.Port}"
            : ham;

        // A hand-written "true" counts as the boolean; any other non-boolean value as false.
        var windowsKimligi = b["WindowsKimligi"] is JsonValue w
            && (w.TryGetValue<bool>(out var wk) ? wk : bool.TryParse(w.ToString(), out wk) && wk);
        // The password is never part of the summary.
        string kimlik = windowsKimligi
            ? " (Windows/makine kimliği)"
            : (Metin(b, "Kullanici") is { Length: > 0 } k ? $" (kullanıcı: {k})" : "");
        return $"elle vekil: {adres}{kimlik}";
    }

    private static string Metin(JsonObject b, string ad)
    {
        if (b[ad] is JsonValue v && v.TryGetValue<string>(out var deger))
        {
            return deger ?? "";
        }
        return "";
    }

    /// <summary>
    /// Comments and trailing commas are tolerated so a hand-edited file still parses.
    /// </summary>
    private static readonly JsonDocumentOptions Okuma = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };
}
