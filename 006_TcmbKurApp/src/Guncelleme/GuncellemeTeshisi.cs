namespace TcmbKur.App.Guncelleme;

/// <summary>
/// Belirtilerin yorumu. Anahtarlar <c>Update.Diag.*</c> yerelleme anahtarlarıdır (başlık ve öneri).
/// </summary>
public sealed record GuncellemeTanisi(
    bool Iyi,
    string BaslikAnahtari,
    string OneriAnahtari,
    string? SonHata,
    DateTimeOffset? SonKosu,
    string? SonSonuc);

/// <summary>Güncelleme durumunun teşhisi: ilk tutan sorun kazanır.</summary>
public static class GuncellemeTeshisi
{
    /// <summary>Güncelleyici günlük koşar; bundan eski son koşu "çalışmıyor" sayılır.</summary>
    public static readonly TimeSpan EskiSayilir = TimeSpan.FromDays(7);

    public static GuncellemeTanisi Belirle(GuncellemeBelirtileri b, DateTimeOffset simdi)
    {
        GuncellemeTanisi Tani(bool iyi, string ad) =>
            new(iyi, "Update.Diag." + ad, "Update.Diag." + ad + ".Hint", b.SonHata, b.SonKosu, b.SonSonuc);

        // Klasör yoksa güncelleyici bu makineye kurulmamış.
        if (!b.KlasorVar) return Tani(false, "NotInstalled");
        // Görev yoksa hiç koşmaz; bilinmiyorsa (Windows dışı) bu adım atlanır.
        if (b.GorevVar == false) return Tani(false, "NoTask");
        // Ayar dosyasını uygulama yazar (açılışta ve ayar değişince); yoksa güncelleyici ürünü tanımaz.
        if (!b.AyarDosyasiVar) return Tani(false, "NoSettings");
        if (!string.IsNullOrEmpty(b.SonHata)) return Tani(false, "Failed");
        if (b.SonKosu is null) return Tani(true, "NotRunYet");
        if (simdi - b.SonKosu.Value > EskiSayilir) return Tani(false, "Stale");
        return Tani(true, "Ok");
    }
}
