/*
 * Checks how GuncelleyiciAyarYazici writes the ErpUpdate section of the updater settings file
 * inside a per-test temp folder. Each test registers a scripted IAjanKurulumKaydi, and optionally
 * a manual-key source or an extra-fields source. It then builds the writer through
 * AddAjanGuncelleyici, calls YazAsync and reads the section back. The second test seeds an
 * existing file first, to show which keys the writer replaces, drops or keeps.
 */
using System.Text.Json.Nodes;
using Erp.Ajan;
using Erp.Ajan.Guncelleme;
using Erp.Ajan.Lisans;
using Microsoft.Extensions.DependencyInjection;

namespace Erp.Tests;

public class AjanGuncellemeTests : IDisposable
{
    /// <summary>
    /// A GUID suffix gives each test instance its own folder, so tests never share a settings file;
    /// Dispose removes the folder recursively if it was created.
    /// </summary>
    private readonly string _klasor = Path.Combine(Path.GetTempPath(), "ajan-guncelleme-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_klasor)) Directory.Delete(_klasor, true);
    }

    /// <summary>
    /// Returns the same captured result from both Son and KayitOlAsync, so the writer sees one
    /// fixed enrollment outcome whichever member it reads.
    /// </summary>
    private sealed class Kayit(OtomatikKayitSonucu son) : IAjanKurulumKaydi
    {
        public OtomatikKayitSonucu Son => son;
        public Task<OtomatikKayitSonucu> KayitOlAsync(CancellationToken ct = default) => Task.FromResult(son);
    }

    /// <summary>
    /// A null anahtar stands for "no manual key entered", which the third theory row relies on.
    /// </summary>
    private sealed class Elle(string? anahtar) : IGuncelleyiciElleAnahtar
    {
        public ValueTask<string?> AnahtarAsync(CancellationToken ct) => new(anahtar);
    }

    /// <summary>
    /// The returned object's fields are expected to end up inside the ErpUpdate section; the first
    /// test looks for Mod and Adres under Vekil there.
    /// </summary>
    private sealed class Vekil : IGuncelleyiciEkAlanlar
    {
        public JsonObject Alanlar() => new()
        {
            ["Vekil"] = new JsonObject { ["Mod"] = "elle", ["Adres"] = "http://127.0.0.1:3128/", ["WindowsKimligi"] = false },
        };
    }

    private GuncelleyiciAyarYazici Yazici(IServiceCollection s)
    {
        // GuncelleyiciKlasoru points the writer at the temp folder, so Bolum reads exactly the
        // file YazAsync produced.
        s.AddAjanGuncelleyici(new AjanSecenekleri
        {
            UrunKodu = "TCMBKUR", UrunAdi = "TcmbKur", ServisAdi = "ERP TcmbKur", GuncelleyiciKlasoru = _klasor,
        }, hazir: false);
        return s.BuildServiceProvider().GetRequiredService<GuncelleyiciAyarYazici>();
    }

    /// <summary>
    /// Throws if the file is missing or has no ErpUpdate object, which fails the test instead of
    /// passing on a null section.
    /// </summary>
    private JsonObject Bolum() =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(_klasor, GuncelleyiciAyarYazici.DosyaAdi)))!["ErpUpdate"]!.AsObject();

    [Fact]
    public async Task Devir_UrunSurumServisAnahtarVeVekiliYazar()
    {
        var s = new ServiceCollection()
            .AddSingleton<IAjanKurulumKaydi>(new Kayit(OtomatikKayitSonucu.Uyarla(OtomatikKayitDurumu.Hazir, "oto-anahtar")))
            .AddSingleton<IGuncelleyiciEkAlanlar, Vekil>();

        await Yazici(s).YazAsync();

        var b = Bolum();
        Assert.Equal("TCMBKUR", (string?)b["Urun"]);
        Assert.Equal("ERP TcmbKur", (string?)b["ServisAdi"]);
        // The version value is not pinned, only required to be non-empty.
        Assert.False(string.IsNullOrEmpty((string?)b["Surum"]));
        Assert.Equal("oto-anahtar", (string?)b["ApiAnahtari"]);
        Assert.Equal("elle", (string?)b["Vekil"]!["Mod"]);
        Assert.Equal("http://127.0.0.1:3128/", (string?)b["Vekil"]!["Adres"]);
    }

    // Otomatik anahtar önce gelir, yoksa elle girilen; ikisi de yoksa eski anahtar silinir.
    // Güncelleyicinin kendi alanları korunur.
    [Theory]
    [InlineData(OtomatikKayitDurumu.Hazir, "elle", "oto")]
    [InlineData(OtomatikKayitDurumu.Iptal, "elle", "elle")]
    [InlineData(OtomatikKayitDurumu.Iptal, null, null)]
    public async Task Anahtar_OncelikVeEskiAlanlar(OtomatikKayitDurumu durum, string? elle, string? beklenen)
    {
        // The seeded file holds an old key, a Sunucu value and a sibling Serilog section. Row one
        // expects "oto" because the state is Hazir, and row two expects "elle" on Iptal. Row three
        // reads null, which the assertion accepts whether the key is absent or JSON null.
        Directory.CreateDirectory(_klasor);
        File.WriteAllText(Path.Combine(_klasor, GuncelleyiciAyarYazici.DosyaAdi),
            """{ "ErpUpdate": { "Sunucu": "https://guncelleme.example", "ApiAnahtari": "eski" }, "Serilog": {} }""");
        var s = new ServiceCollection()
            .AddSingleton<IAjanKurulumKaydi>(new Kayit(OtomatikKayitSonucu.Uyarla(durum, "oto")))
            .AddSingleton<IGuncelleyiciElleAnahtar>(new Elle(elle));

        await Yazici(s).YazAsync();

        var b = Bolum();
        Assert.Equal(beklenen, (string?)b["ApiAnahtari"]);
        Assert.Equal("https://guncelleme.example", (string?)b["Sunucu"]);
        // The file is re-parsed as a whole because Bolum returns only ErpUpdate; the Serilog
        // section outside it must survive the rewrite.
        Assert.NotNull(JsonNode.Parse(File.ReadAllText(Path.Combine(_klasor, GuncelleyiciAyarYazici.DosyaAdi)))!["Serilog"]);
    }
}
