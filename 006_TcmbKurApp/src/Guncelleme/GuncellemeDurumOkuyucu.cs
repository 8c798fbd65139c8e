using System.Globalization;
using System.Text.RegularExpressions;
using Erp.Ajan.Guncelleme;
using TcmbKur.App.Services;

namespace TcmbKur.App.Guncelleme;

/// <summary>
/// Güncelleyicinin ham belirtileri (yorumsuz). <see cref="GorevVar"/> yalnız Windows'ta bilinir.
/// <see cref="SonKosu"/>, <see cref="SonSonuc"/> ve <see cref="SonHata"/> en yeni uygulayıcı
/// günlüğünden gelir (günlük dosyası = bir koşu).
/// </summary>
public sealed record GuncellemeBelirtileri(
    bool KlasorVar,
    bool AyarDosyasiVar,
    bool GunlukVar,
    bool? GorevVar,
    string? VekilOzeti,
    DateTimeOffset? SonKosu,
    string? SonSonuc,
    string? SonHata);

/// <summary>
/// Güncelleyici klasöründen belirtileri toplar: ajanın yazdığı ayar dosyası, uygulayıcının
/// günlükleri (<c>logs/uygulayici-*.log</c>) ve Windows'ta zamanlanmış görev.
/// </summary>
public sealed partial class GuncellemeDurumOkuyucu
{
    public const string GorevAdi = "ERP Update TCMBKUR";

    /// <summary>Ürünün güncelleyici klasörü (ajana verilen <c>GuncelleyiciKlasoru</c>).</summary>
    public static string VarsayilanKlasor => AjanUyarlayicilari.GuncelleyiciKlasoru();

    private readonly string _klasor;

    public GuncellemeDurumOkuyucu(string? klasor = null) => _klasor = klasor ?? VarsayilanKlasor;

    public GuncellemeBelirtileri Topla()
    {
        if (!Directory.Exists(_klasor))
            return new GuncellemeBelirtileri(false, false, false, GorevVarMi(), null, null, null, null);

        var ayarYolu = Path.Combine(_klasor, GuncelleyiciAyarYazici.DosyaAdi);
        string? vekil = null;
        bool ayarVar = File.Exists(ayarYolu);
        if (ayarVar)
        {
            try { vekil = GuncellemeVekilDevri.DosyaOzeti(File.ReadAllText(ayarYolu)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                vekil = "uygulayıcının ayar dosyası okunamadı: " + ex.Message;
            }
        }

        var kaynak = GunlukKaynaklari.Bul("guncelleme")! with { Klasor = Path.Combine(_klasor, "logs") };
        var son = GunlukOkuyucu.Dosyalar(kaynak).FirstOrDefault();
        if (son is null)
            return new GuncellemeBelirtileri(true, ayarVar, false, GorevVarMi(), vekil, null, null, null);

        var (kosu, sonuc, hata) = GunlukCoz(son);
        return new GuncellemeBelirtileri(true, ayarVar, true, GorevVarMi(), vekil, kosu, sonuc, hata);
    }

    /// <summary>
    /// Serilog satırları (<c>yyyy-MM-dd HH:mm:ss.fff zzz [SEV] ileti</c>): son kaydın zamanı ve
    /// iletisi, son ERR/FTL kaydının iletisi. Zamanı okunamayan dosyada dosyanın yazım zamanı.
    /// </summary>
    private static (DateTimeOffset? Kosu, string? Sonuc, string? Hata) GunlukCoz(FileInfo dosya)
    {
        IReadOnlyList<string> satirlar;
        try { satirlar = GunlukOkuyucu.Oku(dosya, 2000); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (dosya.LastWriteTimeUtc, null, "günlük okunamadı: " + ex.Message);
        }

        DateTimeOffset? kosu = null;
        string? sonuc = null, hata = null;
        foreach (var satir in satirlar)
        {
            var m = Kayit().Match(satir);
            // İstisna yığını gibi zamansız devam satırları atlanır.
            if (!m.Success || !DateTimeOffset.TryParse(m.Groups[1].Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var zaman))
                continue;
            kosu = zaman;
            sonuc = Kisalt(m.Groups[3].Value);
            if (m.Groups[2].Value is "ERR" or "FTL")
                hata = sonuc;
        }
        if (kosu is null)
        {
            kosu = dosya.LastWriteTimeUtc;
            sonuc = satirlar.LastOrDefault(s => s.Trim().Length > 0) is { } t ? Kisalt(t) : null;
        }
        return (kosu, sonuc, hata);
    }

    private static string Kisalt(string s) => s.Length <= 300 ? s.Trim() : s[..300].Trim() + "…";

    /// <summary>Windows'ta <c>schtasks /Query</c>; başka sistemde ya da sorgu çalışmazsa bilinmiyor (null).</summary>
    private static bool? GorevVarMi()
    {
        if (!OperatingSystem.IsWindows())
            return null;
        try { return new Setup.DefaultProcessRunner().Run("schtasks.exe", $"/Query /TN \"{GorevAdi}\"").Success; }
        catch (Exception) { return null; }
    }

    [GeneratedRegex(@"^(\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}(?:\.\d+)? [+-]\d{2}:?\d{2}) \[([A-Z]{3})\] ?(.*)$")]
    private static partial Regex Kayit();
}
