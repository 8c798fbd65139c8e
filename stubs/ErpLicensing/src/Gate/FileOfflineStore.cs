// Stand-in for the maker's licensing client (Erp.Licensing.Client.Gate): the offline licence
// store. It keeps and reads the licence file on disk, but it holds no key of the licence server
// to verify a file's signature with, so it never accepts a file as valid.
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ErpLic.Core.Api;

namespace Erp.Licensing.Client.Gate;

public interface IOfflineStore
{
    /// <summary>Kayıtlı çevrimdışı lisans; dosya yoksa null. Okunamayan dosya istisna verir.</summary>
    OfflineLicense? Read();
    void Write(OfflineFile dosya);
    /// <summary>Yüklenen dosyayı denetler; yalnız <see cref="CevrimdisiIceAktarma.Kabul"/> ise saklar.</summary>
    CevrimdisiIceAktarma IceAktar(byte[] icerik);
}

/// <summary>Doğrulanmış bir çevrimdışı lisans. Yalnız imza doğrulaması üretir; bu stand-in'de hiçbir
/// dosya doğrulanmadığından dışarıdan kurulamaz.</summary>
public sealed class OfflineLicense
{
    internal OfflineLicense(OfflineLicensePayload payload, bool fingerprintMatches)
    {
        Payload = payload;
        FingerprintMatches = fingerprintMatches;
    }

    public OfflineLicensePayload Payload { get; }
    public bool FingerprintMatches { get; }
}

/// <summary>Lisans dosyasının diskteki biçimi: imzalı içerik.</summary>
public sealed record OfflineFile(OfflineLicensePayload Payload, string Signature);

public enum CevrimdisiIceAktarma { Kabul, Bozuk, ImzaGecersiz }

public sealed class FileOfflineStore(ErpLicensingOptions o, ILogger<FileOfflineStore>? log) : IOfflineStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private const string ImzaYok = "Çevrimdışı lisans dosyasının imzası doğrulanamadı: lisans sunucusunun imza anahtarı bu kurulumda yok.";

    public string Yol => o.CevrimdisiDosyaYolu();

    public OfflineLicense? Read()
    {
        if (!File.Exists(Yol)) return null;
        _ = Coz(File.ReadAllBytes(Yol)) ?? throw new InvalidDataException("Çevrimdışı lisans dosyası bozuk: " + Yol);
        throw new InvalidDataException(ImzaYok);
    }

    public void Write(OfflineFile dosya)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(Yol))!);
        var gecici = Yol + ".tmp";
        File.WriteAllBytes(gecici, JsonSerializer.SerializeToUtf8Bytes(dosya, Json));
        File.Move(gecici, Yol, overwrite: true);
    }

    public CevrimdisiIceAktarma IceAktar(byte[] icerik)
    {
        var sonuc = Coz(icerik) is null ? CevrimdisiIceAktarma.Bozuk : CevrimdisiIceAktarma.ImzaGecersiz;
        log?.LogWarning("Çevrimdışı lisans dosyası reddedildi: {Sonuc}", sonuc);
        return sonuc;
    }

    private static OfflineFile? Coz(byte[] icerik)
    {
        try
        {
            var d = JsonSerializer.Deserialize<OfflineFile>(icerik, Json);
            return d is { Payload.Product.Length: > 0, Signature.Length: > 0 } ? d : null;
        }
        catch (JsonException) { return null; }
    }
}
