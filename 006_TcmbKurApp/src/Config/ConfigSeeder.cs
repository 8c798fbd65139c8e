using TcmbKur.Core.Data.Config;

namespace TcmbKur.App.Config;

/// <summary>
/// Seeds app-owned configuration keys that only the TcmbKur host needs.
/// Sections: Smtp, Schedule, Kur, Mail. Legacy Lisans keys are removed.
/// Keys that already have a value are never overwritten.
/// </summary>
public sealed class ConfigSeeder
{
    private readonly RuntimeSettings _settings;

    public ConfigSeeder(RuntimeSettings settings)
    {
        _settings = settings;
    }

    public void Seed()
    {
        // Legacy licence keys are removed on every seed, before the defaults are written.
        foreach (string anahtar in EskiLisansAnahtarlari)
        {
            _settings.Remove(anahtar);
        }

        SetIfAbsent("Smtp.Port", "587");
        SetIfAbsent("Smtp.Guvenlik", "starttls");
        SetIfAbsent("Smtp.FromName", "TcmbKur");
        SetIfAbsent("Schedule.Mode", "Daily");
        SetIfAbsent("Schedule.Hour", "6");
        SetIfAbsent("Schedule.Minute", "0");
        SetIfAbsent("Schedule.IntervalMinutes", "60");
        SetIfAbsent("Schedule.RunAtStart", "true");
        SetIfAbsent("Kur.LookbackDays", "10");
        SetIfAbsent("Kur.DailyYaz", "true");
        SetIfAbsent("Mail.Konu", "TCMB Kurları — {tarih} (Bülten {bultenNo})");
        SetIfAbsent("Mail.EkExcel", "true");
    }

    private void SetIfAbsent(string key, string val)
    {
        // An empty value counts as absent, so a key cleared to "" gets its default again on the
        // next seed.
        if (string.IsNullOrEmpty(_settings.GetString(key, "")))
        {
            _settings.SetString(key, val);
        }
    }

    /// <summary>
    /// Eski lisans anahtarları; tohumlama sırasında silinir.
    /// </summary>
    public static readonly string[] EskiLisansAnahtarlari =
    [
        "Lisans.Etkin", "Lisans.SunucuUrl", "Lisans.VergiNo",
        "Lisans.ModulKodu", "Lisans.KullaniciAdi", "Lisans.Parola",
        "Lisans.OfflineGun", "Lisans.SonDurum", "Lisans.Deneme",
    ];
}
