// Stand-in for the maker's licensing client (Erp.Licensing.Client): builds the device-info
// (request) file for an offline licence from this machine's facts.
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Erp.Licensing.Client;

/// <summary>Çevrimdışı lisans isteği: ürün, makine ve makinenin parmak izi.</summary>
public sealed record CevrimdisiIstek(
    string Urun, string? Surum, string Makine, string Isletim, int Islemci, string ParmakIzi, DateTimeOffset Olusturma);

public static class CevrimdisiIstekUretici
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static CevrimdisiIstek Olustur(ErpLicensingOptions o)
    {
        var isletim = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "Windows"
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "macOS"
            : RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "Linux" : "Diger";
        isletim += "/" + RuntimeInformation.OSArchitecture;
        var makine = Environment.MachineName;
        return new CevrimdisiIstek(o.ProductCode, o.AppVersion, makine, isletim, Environment.ProcessorCount,
            ParmakIzi(makine, isletim, Environment.ProcessorCount, MacAdresleri()), DateTimeOffset.UtcNow);
    }

    /// <summary>Ör. <c>TCMBKUR-SUNUCU1-cihaz.json</c>; dosya adında geçmeyen karakterler '_' olur.</summary>
    public static string DosyaAdi(CevrimdisiIstek istek)
    {
        var ad = $"{istek.Urun}-{istek.Makine}-cihaz.json";
        foreach (var c in Path.GetInvalidFileNameChars().Append('\\'))
            ad = ad.Replace(c, '_');
        return ad;
    }

    public static byte[] Baytlar(CevrimdisiIstek istek) => JsonSerializer.SerializeToUtf8Bytes(istek, Json);

    /// <summary>SHA-256 (onaltılık) üzerinden: makine adı, işletim sistemi ve mimari, işlemci sayısı, sıralı MAC adresleri.</summary>
    internal static string ParmakIzi(string makine, string isletim, int islemci, IEnumerable<string> maclar)
    {
        var metin = string.Join("\n", [makine.ToUpperInvariant(), isletim, islemci.ToString(), .. maclar.Order(StringComparer.Ordinal)]);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(metin)));
    }

    /// <summary>Döngü ve tünel dışındaki ağ kartlarının sıfır olmayan donanım adresleri.</summary>
    private static IEnumerable<string> MacAdresleri()
    {
        NetworkInterface[] kartlar;
        try { kartlar = NetworkInterface.GetAllNetworkInterfaces(); }
        catch (NetworkInformationException) { return []; }
        return kartlar
            .Where(k => k.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            .Select(k => k.GetPhysicalAddress().GetAddressBytes())
            .Where(b => b.Length == 6 && b.Any(x => x != 0))
            .Select(Convert.ToHexString)
            .Distinct()
            .ToList();
    }
}
