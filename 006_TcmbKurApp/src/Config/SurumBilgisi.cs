using System.Reflection;

namespace TcmbKur.App.Config;

/// <summary>
/// Uygulamanın çalışan sürüm künyesi; derlemenin özniteliklerinden okunur.
/// </summary>
public static class SurumBilgisi
{
    private static readonly Assembly Asm;

    /// <summary>Derlemden gelen <c>InformationalVersion</c> ('+' sonrası atılır); bulunmazsa derleme sürümü.</summary>
    public static string Surum { get; }

    /// <summary>
    /// <c>YayinTarihi</c> anahtarlı <c>AssemblyMetadata</c> değerinden, <c>dd.MM.yyyy</c> biçiminde;
    /// yoksa ya da ayrıştırılamazsa boş.
    /// </summary>
    public static string YayinTarihi { get; }

    static SurumBilgisi()
    {
        Asm = typeof(SurumBilgisi).Assembly;

        var bilgi = Asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // For example, "1.4.2+abc" becomes "1.4.2". Without the attribute, the three-part assembly
        // version is used, then "0.0.0".
        Surum = bilgi?.Split('+')[0] ?? Asm.GetName().Version?.ToString(3) ?? "0.0.0";

        string? s = Asm.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "YayinTarihi")?.Value;
        // Parsing uses the invariant culture, so the stored value reads the same on any server
        // culture. Output always uses dots.
        YayinTarihi = s is { Length: > 0 } && DateOnly.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, out var t)
            ? t.ToString("dd.MM.yyyy")
            : "";
    }

    /// <summary>Künyenin düz metni: ürün adı, sürüm ve varsa yayın tarihi.</summary>
    public static string Kunye => YayinTarihi.Length > 0
        ? $"TcmbKur · v{Surum} · {YayinTarihi}"
        : $"TcmbKur · v{Surum}";
}
