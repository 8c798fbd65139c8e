using System.Text.Json;
using System.Text.Json.Nodes;
using Erp.Ajan.Lisans;
using Erp.Platform;
using Microsoft.Extensions.Logging;

namespace Erp.Ajan.Guncelleme;

/// <summary>
/// Ayrı çalışan güncelleyicinin (uygulayıcı) ayar dosyasını güncelleyici klasörüne yazar:
/// <c>ErpUpdate</c> bölümünde ürün, sürüm, servis adı, API anahtarı ve ürünün ek alanları (vekil vb.).
/// Dosyadaki başka alanlar korunur.
/// </summary>
public sealed class GuncelleyiciAyarYazici
{
    public const string DosyaAdi = "uygulayici.json";
    public const string Bolum = "ErpUpdate";

    private static readonly JsonDocumentOptions Okuma = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private readonly AjanSecenekleri _s;
    private readonly IAjanKurulumKaydi? _kayit;
    private readonly IGuncelleyiciElleAnahtar? _elle;
    private readonly IGuncelleyiciEkAlanlar? _ek;
    private readonly ILogger<GuncelleyiciAyarYazici>? _log;
    private readonly SemaphoreSlim _kilit = new(1, 1);

    public GuncelleyiciAyarYazici(AjanSecenekleri s, IAjanKurulumKaydi? kayit = null,
        IGuncelleyiciElleAnahtar? elle = null, IGuncelleyiciEkAlanlar? ek = null,
        ILogger<GuncelleyiciAyarYazici>? log = null)
    {
        _s = s;
        _kayit = kayit;
        _elle = elle;
        _ek = ek;
        _log = log;
    }

    public string DosyaYolu => Path.Combine(_s.GuncelleyiciKlasoru, DosyaAdi);

    /// <summary>
    /// Dosyayı güncel değerlerle yeniden yazar. Disk hatası günlüğe yazılır, çağırana atılmaz:
    /// güncelleyici bir sonraki yazımda güncel değerleri alır.
    /// </summary>
    public async Task YazAsync(CancellationToken ct = default)
    {
        await _kilit.WaitAsync(ct);
        try
        {
            var kok = Oku() ?? new JsonObject();
            if (kok[Bolum] is not JsonObject bolum)
                kok[Bolum] = bolum = new JsonObject();

            bolum["Urun"] = _s.UrunKodu;
            bolum["UrunAdi"] = _s.UrunAdi;
            bolum["Surum"] = _s.SurumMetni();
            bolum["ServisAdi"] = _s.ServisAdi;

            // Otomatik kayıtla alınan anahtar önce; yoksa elle girilen. İkisi de yoksa eski anahtar silinir.
            string? anahtar = _kayit?.Son is { AnahtarVar: true } son ? son.Deger : null;
            if (string.IsNullOrWhiteSpace(anahtar) && _elle is not null)
                anahtar = await _elle.AnahtarAsync(ct);
            if (string.IsNullOrWhiteSpace(anahtar))
                bolum.Remove("ApiAnahtari");
            else
                bolum["ApiAnahtari"] = anahtar.Trim();

            if (_s.GuncelleyiciLisansYollari)
                bolum["LisansKlasoru"] = AjanLisansYollari.Klasor(_s);
            else
                bolum.Remove("LisansKlasoru");

            if (_ek is not null)
                foreach (var (ad, deger) in _ek.Alanlar())
                    bolum[ad] = deger?.DeepClone();

            MakineDurumYolu.Sertlestir(_s.GuncelleyiciKlasoru);
            // Önce geçici dosyaya, sonra yerine: güncelleyici yarım dosya okumaz.
            var gecici = DosyaYolu + ".yeni";
            await File.WriteAllTextAsync(gecici, kok.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), ct);
            File.Move(gecici, DosyaYolu, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log?.LogWarning(ex, "Güncelleyici ayar dosyası yazılamadı: {Yol}", DosyaYolu);
        }
        finally
        {
            _kilit.Release();
        }
    }

    /// <summary>Var olan dosya; yoksa ya da geçerli JSON nesnesi değilse null (baştan yazılır).</summary>
    private JsonObject? Oku()
    {
        if (!File.Exists(DosyaYolu))
            return null;
        try { return JsonNode.Parse(File.ReadAllText(DosyaYolu), documentOptions: Okuma) as JsonObject; }
        catch (JsonException) { return null; }
    }
}
