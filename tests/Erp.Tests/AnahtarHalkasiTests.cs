/*
 * Tests AnahtarHalkasi, which resolves a data-protection key ring folder, copies keys from older
 * locations once, and wires the ring into a service collection. Coz is checked as a pure path
 * function against a fixed root. EskidenKopyala and the Hazirla/KurDizinde pair run against a
 * temporary directory that Dispose deletes.
 */
using Erp.Security;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;

namespace Erp.Tests;

public sealed class AnahtarHalkasiTests : IDisposable
{
    private readonly string kok = Directory.CreateTempSubdirectory("halka").FullName;
    public void Dispose() => Directory.Delete(kok, recursive: true);

    /// <summary>
    /// Values are trimmed and defaults filled as root/area/product/folder: a blank or null area
    /// becomes ERP and a null folder becomes keys. For example, " Muhasebe " with two nulls yields
    /// /pd/ERP/Muhasebe/keys.
    /// </summary>
    [Theory]
    [InlineData(" Muhasebe ", null, null, "ERP/Muhasebe/keys")]
    [InlineData("TcmbKur", " ", "anahtar", "ERP/TcmbKur/anahtar")]
    [InlineData("TcmbKur", "Firma", null, "Firma/TcmbKur/keys")]
    public void Coz_varsayilanlari_uygular(string urun, string? alan, string? klasor, string beklenen) =>
        Assert.Equal(Path.Combine("/pd", beklenen), AnahtarHalkasi.Coz("/pd", urun, alan, klasor));

    /// <summary>
    /// A blank root or an empty product must throw ArgumentException rather than produce a path.
    /// </summary>
    [Theory]
    [InlineData(" ", "Urun")]
    [InlineData("/pd", "")]
    public void Coz_bos_kok_ve_urunu_reddeder(string programData, string urun) =>
        Assert.Throws<ArgumentException>(() => AnahtarHalkasi.Coz(programData, urun));

    [Fact]
    public void Eski_halka_bir_kez_ve_ilk_dolu_kaynaktan_kopyalanir()
    {
        // Each file's content is its folder name, so a later read shows which folder a copied file
        // came from.
        string Klasor(string ad, params string[] dosyalar)
        {
            var k = Directory.CreateDirectory(Path.Combine(kok, ad)).FullName;
            foreach (var d in dosyalar) File.WriteAllText(Path.Combine(k, d), ad);
            return k;
        }
        var bos = Klasor("bos", "baska.txt");
        var ilk = Klasor("ilk", "key-1.xml", "key-2.xml");
        var ikinci = Klasor("ikinci", "key-3.xml");
        var hedef = Klasor("hedef", "key-2.xml");

        // The missing folder and bos, which has no key-*.xml, are skipped, and ilk is the first
        // source with keys, so ikinci is never used. Of ilk's two keys only key-1 is new to hedef,
        // so the count is 1.
        Assert.Equal(1, AnahtarHalkasi.EskidenKopyala(hedef, [Path.Combine(kok, "yok"), bos, ilk, ikinci]));
        Assert.Equal(["key-1.xml", "key-2.xml"], Directory.GetFiles(hedef, "key-*.xml").Select(Path.GetFileName).Order());
        Assert.Equal("hedef", File.ReadAllText(Path.Combine(hedef, "key-2.xml"))); // never overwritten
        // The KopyaIzi marker records that the one-time copy has happened.
        Assert.True(File.Exists(Path.Combine(hedef, AnahtarHalkasi.KopyaIzi)));

        // A new key in the source is still not copied on the second call, because the marker
        // already exists in hedef.
        File.WriteAllText(Path.Combine(ilk, "key-9.xml"), "yeni");
        Assert.Equal(0, AnahtarHalkasi.EskidenKopyala(hedef, [ilk]));
    }

    [Fact]
    public void Kurulan_halka_anahtarini_dizinde_saklar_ve_korur()
    {
        // Surrounding spaces are trimmed from the path given to Hazirla.
        var dizin = AnahtarHalkasi.Hazirla(" " + Path.Combine(kok, "keys") + " ");
        var services = new ServiceCollection();
        AnahtarHalkasi.KurDizinde(services, dizin, "TcmbKur");
        var koruyucu = services.BuildServiceProvider().GetRequiredService<IDataProtectionProvider>().CreateProtector("t");

        // A protect/unprotect round trip makes the provider create a key, which must be persisted
        // as a key-*.xml file in that directory.
        Assert.Equal("sır", koruyucu.Unprotect(koruyucu.Protect("sır")));
        Assert.NotEmpty(Directory.GetFiles(dizin, "key-*.xml"));
        Assert.Throws<ArgumentException>(() => AnahtarHalkasi.Hazirla(" "));
    }
}
