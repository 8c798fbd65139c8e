namespace TcmbKur.App.Logging;

/// <summary>Günlük saklama süresi kuralları.</summary>
public static class LogSaklama
{
    public const int VarsayilanGun = 60;
    public const int EnAzGun = 7;
    public const int EnCokGun = 3650;

    /// <summary>Temizlik çalıştırma sıklığı.</summary>
    public static readonly TimeSpan Sikligi = TimeSpan.FromHours(6);

    /// <summary>Sıfır veya negatif gün saklamayı (temizliği) kapatır.</summary>
    public static bool Kapali(int saklamaGun) => saklamaGun <= 0;

    /// <summary>Bu tarihten eski satırlar silinir; kapalıysa null.</summary>
    public static DateTime? Sinir(int saklamaGun, DateTime simdiUtc)
    {
        // Zero or negative returns null so the caller skips deletion entirely instead of deleting
        // everything.
        if (Kapali(saklamaGun)) return null;
        // Days are clamped to 7–3650 and cut at UTC midnight: 3 becomes 7, 5000 becomes 3650, and
        // 60 gives midnight 60 days before today.
        return DateTime.SpecifyKind(
            simdiUtc.Date.AddDays(-Math.Clamp(saklamaGun, EnAzGun, EnCokGun)), DateTimeKind.Utc);
    }
}
