namespace TcmbKur.Core.Kur;

/// <summary>Hazırlık sonucu: <see cref="Neden"/> hazır değilse kullanıcıya gösterilecek metindir.</summary>
public sealed record KurHazirlikSonucu(bool Hazir, string Neden);

/// <summary>Ayarların bir kur çalışmasına yetip yetmediği (Logo bağlantısı ve yazılacak yer).</summary>
public static class KurHazirlik
{
    public static KurHazirlikSonucu Degerlendir(KurAyarlari a)
    {
        if (a.LogoConnHatasi is { } hata)
            return new(false, hata);
        if (string.IsNullOrWhiteSpace(a.LogoConnectionString))
            return new(false, "Logo bağlantısı tanımlı değil (Ayarlar → Logo).");
        // Firma seçilmemişse yalnız genel (daily) tabloya yazılabilir.
        if (a.FirmaNolari.Count == 0 && !a.DailyYaz)
            return new(false, "Kurların yazılacağı firma seçilmedi ve genel kur tablosuna yazım kapalı.");
        return new(true, "");
    }
}
