namespace TcmbKur.App.Services
{
    /// <summary>
    /// Günlük dosyası KÜMESİ: hangi desene uyduğu ve ekranda hangi adla gösterileceği.
    /// `AdAnahtari` yerelleme anahtarıdır (<c>Logs.File.App</c> vb.).
    /// `Klasor` <c>null</c> ise varsayılan <see cref="GunlukOkuyucu.Klasor"/> kullanılır.
    /// </summary>
    public sealed record GunlukKaynagi(string Anahtar, string Desen, string AdAnahtari, string? Klasor = null);

    /// <summary>Günlük dosyaları için sabit kaynak listesi.</summary>
    public static class GunlukKaynaklari
    {
        public static readonly IReadOnlyList<GunlukKaynagi> Tumu = new[]
        {
            new GunlukKaynagi("logo",       "logo-yazim-*.log", "Logs.File.LogoWrite"),
            new GunlukKaynagi("uygulama",   "tcmbkur-*.log",    "Logs.File.App"),
            new GunlukKaynagi("kurulum",    "kurulum-*.log",    "Logs.File.Setup"),
            new GunlukKaynagi("guncelleme", "uygulayici-*.log", "Logs.File.Updater",
                System.IO.Path.Combine(Guncelleme.GuncellemeDurumOkuyucu.VarsayilanKlasor, "logs"))
        };

        /// <summary>
        /// The match on Anahtar is exact and case-sensitive. An unknown key gives null.
        /// </summary>
        public static GunlukKaynagi? Bul(string anahtar)
            => Tumu.FirstOrDefault(k => k.Anahtar == anahtar);
    }
}
