using TcmbKur.Core.Data.Config;

namespace TcmbKur.Core.Kur;

/// <summary>Config anahtar adları.</summary>
public static class KurAyarKeys
{
    /// <summary>
    /// Keys are stored as literal strings, so renaming a value here orphans settings already saved.
    /// </summary>
    public const string KurulumTamamlandi = "Kurulum.Tamamlandi";

    public const string LogoConn = "Logo.ConnectionString";
    public const string LogoKlasor = "Logo.Klasor";
    public const string LogoKullaniciNo = "Logo.KullaniciNo";
    public const string LogoKullaniciAdi = "Logo.KullaniciAdi";

    public const string Firmalar = "Kur.Firmalar";
    public const string Kodlar = "Kur.Kodlar";
    public const string BirimeBol = "Kur.BirimeBol";
    public const string Onayli = "Kur.Onayli";
    public const string Guncelle = "Kur.Guncelle";
    public const string DailyYaz = "Kur.DailyYaz";
    public const string Eslestirme = "Kur.Eslestirme";
    /// <summary>
    /// Offset of the target date used for writing rates.
    /// </summary>
    public const string HedefOfset = "Kur.HedefOfset";
    public const string BultenAyniGun = "Kur.BultenAyniGun";
    public const string ErkenCekimEngelle = "Kur.ErkenCekimEngelle";

    public const string KontrolAktif = "Kontrol.Aktif";
    public const string KontrolHour = "Kontrol.Hour";
    public const string KontrolMinute = "Kontrol.Minute";
    public const string KontrolYalnizEksik = "Kontrol.YalnizEksik";
    public const string KontrolEksikseCek = "Kontrol.EksikseCek";
    /// <summary>
    /// Local next-run time for the check, kept separately from the main schedule's NextRunLocal.
    /// </summary>
    public const string KontrolNextLocal = "Kontrol.NextRunLocal";
    /// <summary>
    /// How many days back the check looks for missing rates.
    /// </summary>
    public const string LookbackDays = "Kur.LookbackDays";

    // Zamanlayıcı
    public const string Mode = "Schedule.Mode";            // daily | interval | weekly | monthly
    public const string Hour = "Schedule.Hour";
    public const string Minute = "Schedule.Minute";
    public const string IntervalMinutes = "Schedule.IntervalMinutes";
    public const string RunAtStart = "Schedule.RunAtStart";
    /// <summary>
    /// LastRunUtc is stored in UTC, while the NextRunLocal keys hold local time.
    /// </summary>
    public const string LastRunUtc = "Schedule.LastRunUtc";
    public const string NextRunLocal = "Schedule.NextRunLocal";

    public const string LogSaklamaGun = "Log.SaklamaGun";

    // Mail
    public const string MailAktif = "Mail.Aktif";
    public const string MailAlicilar = "Mail.Alicilar";
    public const string MailKonu = "Mail.Konu";
    public const string MailEkExcel = "Mail.EkExcel";
    public const string MailEkCsv = "Mail.EkCsv";
    public const string MailYalnizHata = "Mail.YalnizHata";
}

/// <summary>
/// What started a run: the schedule, the user, or a date-range run.
/// </summary>
public enum KurCalismaTetik
{
    Zamanli,
    Elle,
    Aralik
}

public enum KurKaynak
{
    DovizAlis, DovizSatis, EfektifAlis, EfektifSatis
}

/// <summary>
/// Boş güncelleme teşhisi.
/// </summary>
public enum KurTaniTuru
{
    /// <summary>
    /// Reasons a rate update ended up writing nothing.
    /// </summary>
    Kusur,
    BultenYok,     // bu tarihte bülten yok
    Erisilemedi,
    Lisans,
    Yapilandirma
}
