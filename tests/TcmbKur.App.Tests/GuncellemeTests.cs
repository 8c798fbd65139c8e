/*
 * Covers the update screen's view of the updater. GuncelleyiciAyarYazici writes the settings file
 * with a proxy section from GuncellemeVekilDevri. GuncellemeDurumOkuyucu reads the folder back,
 * and GuncellemeTeshisi classifies the result. The diagnosis test builds the folder and a dated
 * log by hand and judges it against a fixed instant, so Ok and Stale never depend on the real
 * clock.
 */
using System.Text.Json.Nodes;
using Erp.Ajan;
using Erp.Ajan.Guncelleme;
using TcmbKur.App.Guncelleme;
using TcmbKur.Core.Net;

namespace TcmbKur.App.Tests;

public class GuncellemeTests : IDisposable
{
    private readonly string _klasor = Path.Combine(Path.GetTempPath(), "tcmbkur-guncelleme-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_klasor)) Directory.Delete(_klasor, true);
    }

    private sealed class Ek(VekilKarari karar) : IGuncelleyiciEkAlanlar
    {
        /// <summary>
        /// Devret turns the proxy decision into the Vekil JSON object that the writer puts into the
        /// file.
        /// </summary>
        public JsonObject Alanlar() => new() { ["Vekil"] = GuncellemeVekilDevri.Devret(karar) };
    }

    [Fact]
    public async Task VekilDevri_AyarDosyasinaYazilirVeSayfadaOzetlenir()
    {
        // A manual proxy with host, port, user and password; the expected summary shows host:port
        // and the user, but not the password.
        var karar = new VekilKarari(VekilMod.Elle, new Uri("http://vekil.firma.local:8080"), false, "ali", "gizli");
        var yazici = new GuncelleyiciAyarYazici(
            new AjanSecenekleri { UrunKodu = "TCMBKUR", GuncelleyiciKlasoru = _klasor }, ek: new Ek(karar));

        await yazici.YazAsync();
        // Topla reads the same folder the writer used, so the settings-file flag and the proxy
        // summary confirm the round trip.
        var b = new GuncellemeDurumOkuyucu(_klasor).Topla();

        Assert.True(b.AyarDosyasiVar);
        Assert.Equal("elle vekil: vekil.firma.local:8080 (kullanıcı: ali)", b.VekilOzeti);
    }

    // null günlük: güncelleyici klasörü yok. Zamanlar 10.03.2025 12:00 (+03:00) anına göre yorumlanır.
    [Theory]
    [InlineData(null, "NotInstalled", false, null)]
    [InlineData("2025-03-10 03:00:01.000 +03:00 [INF] Denetim başladı\n2025-03-10 03:00:04.512 +03:00 [INF] Güncel: 1.4.0",
        "Ok", true, null)]
    [InlineData("2025-03-10 03:00:01.000 +03:00 [INF] Denetim başladı\n2025-03-10 03:00:02.000 +03:00 [ERR] İndirme başarısız: 407\n"
        + "System.Net.Http.HttpRequestException: 407\n   at X.Y()\n2025-03-10 03:00:02.100 +03:00 [INF] Çıkış kodu 1",
        "Failed", false, "İndirme başarısız: 407")]
    [InlineData("2025-02-01 03:00:04.000 +03:00 [INF] Güncel: 1.4.0", "Stale", false, null)]
    public void Teshis_KlasorGunlukVeSonKosu(string? gunluk, string durum, bool iyi, string? sonHata)
    {
        // A null log leaves the folder absent, which must give NotInstalled. Otherwise a minimal
        // settings file and a log named for that day are written.
        if (gunluk is not null)
        {
            Directory.CreateDirectory(Path.Combine(_klasor, "logs"));
            File.WriteAllText(Path.Combine(_klasor, GuncelleyiciAyarYazici.DosyaAdi), "{}");
            File.WriteAllText(Path.Combine(_klasor, "logs", "uygulayici-20250310.log"), gunluk + "\n");
        }

        // A run that morning is Ok, a February run is Stale, and an ERR line gives Failed with
        // only its message, without the exception lines below it, as SonHata.
        var t = GuncellemeTeshisi.Belirle(new GuncellemeDurumOkuyucu(_klasor).Topla(),
            new DateTimeOffset(2025, 3, 10, 12, 0, 0, TimeSpan.FromHours(3)));

        Assert.Equal("Update.Diag." + durum, t.BaslikAnahtari);
        Assert.Equal(iyi, t.Iyi);
        Assert.Equal(sonHata, t.SonHata);
        // SonKosu must be the later line's timestamp to the millisecond, 03:00:04.512, not the
        // start line's.
        if (durum == "Ok")
            Assert.Equal(new DateTimeOffset(2025, 3, 10, 3, 0, 4, 512, TimeSpan.FromHours(3)), t.SonKosu);
    }
}
