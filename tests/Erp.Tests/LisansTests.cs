/*
 * Exercises ErpLicAjanLisans built from in-memory configuration, with every licence check expected
 * to fail closed. A random product code keeps each test's machine-state folder separate, and
 * Dispose deletes it. The tests cover the default state, a disabled enrollment without an ApiKey,
 * and whether automatic enrollment is tried depending on ApiKey.
 */
using Erp.Ajan;
using Erp.Ajan.Lisans;
using Erp.Platform;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace Erp.Tests;

/// <summary>
/// Ajanın lisans sarmalayıcısı (ErpLicAjanLisans); lisans sunucusunun yerine geçen istemci her zaman reddeder.
/// </summary>
public sealed class LisansTests : IDisposable
{
    /// <summary>
    /// Eight hex characters from a GUID make the product code unique per test instance.
    /// </summary>
    private readonly AjanSecenekleri _s = new() { UrunKodu = "LISANSTEST" + Guid.NewGuid().ToString("N")[..8] };

    /// <summary>
    /// Each tuple becomes one configuration entry; a null value is passed through, which the theory
    /// uses when apiKey is null.
    /// </summary>
    private ErpLicAjanLisans Ajan(params (string Anahtar, string? Deger)[] ayarlar) => new(
        new ConfigurationBuilder().AddInMemoryCollection(ayarlar.Select(a => KeyValuePair.Create(a.Anahtar, a.Deger))).Build(),
        NullLoggerFactory.Instance, _s);

    [Fact]
    public async Task Durum_reddedilir_lisansli_moduller_kapali()
    {
        using var ajan = Ajan();

        var d = await ajan.DurumAsync();

        Assert.False(d.Gecerli);
        Assert.Equal("NotFound", d.Durum);
        Assert.Empty(d.AcikModuller);
        // The note must begin with the product code followed by a colon.
        Assert.StartsWith(_s.UrunKodu + ":", d.Not);
        Assert.False(await ajan.ModulAcikAsync("TCMBKUR.LOGO.001"));
        Assert.False((await ajan.YenileAsync()).Gecerli);
        // Lisans dosyalarının klasörü ajanın veri klasörü altında kurulur.
        Assert.True(Directory.Exists(AjanLisansYollari.Klasor(_s)));
    }

    [Fact]
    public async Task Eksik_yapilandirma_istemciyi_kurmaz()
    {
        // With automatic enrollment off and no ApiKey, the state is Yapilandirilmamis, the note
        // names ApiKey, and KayitOlAsync returns the shared Kapali instance itself.
        using var ajan = Ajan(("ErpLicensing:AutomaticEnrollment", "false"));

        var d = await ajan.DurumAsync();

        Assert.Equal("Yapilandirilmamis", d.Durum);
        Assert.False(d.Gecerli);
        Assert.Contains("ApiKey", d.Not);
        Assert.Same(OtomatikKayitSonucu.Kapali, await ajan.KayitOlAsync());
    }

    [Theory]
    [InlineData(null, OtomatikKayitDurumu.Ulasilamadi)]
    [InlineData("urun-anahtari", OtomatikKayitDurumu.Kapali)]
    public async Task Otomatik_kayit_anahtarsizken_denenir_ulasilamaz(string? apiKey, OtomatikKayitDurumu beklenen)
    {
        using var ajan = Ajan(("ErpLicensing:ApiKey", apiKey));
        // Before any call, Son is Bilinmiyor when no key is configured and already Kapali when one
        // is.
        Assert.Equal(apiKey is null ? OtomatikKayitDurumu.Bilinmiyor : OtomatikKayitDurumu.Kapali, ajan.Son.Durum);

        // Without a key the enrollment attempt ends Ulasilamadi, and with a key the result stays
        // Kapali. No key is obtained in either case, and Son is updated to the latest result.
        var r = await ajan.KayitOlAsync();

        Assert.Equal(beklenen, r.Durum);
        Assert.False(r.AnahtarVar);
        Assert.Equal(beklenen, ajan.Son.Durum);
    }

    public void Dispose()
    {
        // Deletes the per-product folder under the machine-state root, so runs leave no state
        // behind.
        var kok = Path.Combine(MakineDurumYolu.Kok(), MakineDurumYolu.Alan, _s.UrunKodu);
        if (Directory.Exists(kok)) Directory.Delete(kok, recursive: true);
    }
}
