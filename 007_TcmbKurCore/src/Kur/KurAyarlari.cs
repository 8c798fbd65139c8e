/*
 * Names the config keys and holds the init-only settings snapshot for the rate job, plus enums for
 * run trigger, rate source and empty-update diagnosis. Property initializers give the seed values,
 * so a daily run defaults to 06:00 and a check to 16:00. HedefGun shifts the date part of a time
 * by HedefOfset; with 1, a late Monday evening gives Tuesday. KodSecili matches codes ignoring
 * case. With Kodlar empty, "usd" is selected and "xdr" is not; with Kodlar ["USD"], "usd" is
 * selected and "eur" is not.
 */
using TcmbKur.Core.Data.Config;
using TcmbKur.Core.Scheduling;

namespace TcmbKur.Core.Kur;

/// <summary>Config anahtar adları.</summary>
public static class KurAyarKeys
{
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
    public const string HedefOfset = "Kur.HedefOfset";
    public const string BultenAyniGun = "Kur.BultenAyniGun";
    public const string ErkenCekimEngelle = "Kur.ErkenCekimEngelle";

    public const string KontrolAktif = "Kontrol.Aktif";
    public const string KontrolHour = "Kontrol.Hour";
    public const string KontrolMinute = "Kontrol.Minute";
    public const string KontrolYalnizEksik = "Kontrol.YalnizEksik";
    public const string KontrolEksikseCek = "Kontrol.EksikseCek";
    /// <summary>
    /// Kept apart from Schedule.NextRunLocal, so the check stores its next run separately from the
    /// main schedule.
    /// </summary>
    public const string KontrolNextLocal = "Kontrol.NextRunLocal";
    public const string LookbackDays = "Kur.LookbackDays";

    // Zamanlayıcı
    public const string Mode = "Schedule.Mode";            // daily | interval | weekly | monthly
    /// <summary>
    /// These are the main schedule's hour and minute keys; the check uses KontrolHour and
    /// KontrolMinute instead.
    /// </summary>
    public const string Hour = "Schedule.Hour";
    public const string Minute = "Schedule.Minute";
    public const string IntervalMinutes = "Schedule.IntervalMinutes";
    public const string RunAtStart = "Schedule.RunAtStart";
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
    Kusur,
    BultenYok,     // bu tarihte bülten yok
    Erisilemedi,
    Lisans,
    Yapilandirma
}

/// <summary>
/// Kur işinin o anki ayarları (<see cref="KurAyarOkuyucu"/> okur). Varsayılanlar tohum değerleridir.
/// </summary>
public sealed class KurAyarlari
{
    // Zamanlama
    public ScheduleMode Mode { get; init; } = ScheduleMode.Daily;
    /// <summary>
    /// Hour and Minute together form the HH:MM that ScheduleMode.Daily describes.
    /// </summary>
    public int Hour { get; init; } = 6;
    public int Minute { get; init; }
    /// <summary>
    /// ScheduleMode defines Interval as every N minutes, so this value belongs to Interval mode,
    /// while Hour and Minute belong to Daily.
    /// </summary>
    public int IntervalMinutes { get; init; } = 60;
    public int LookbackDays { get; init; } = 10;
    public bool RunAtStart { get; init; } = true;

    // Yazım
    public bool DailyYaz { get; init; } = true;
    public bool Onayli { get; init; }
    public bool Guncelle { get; init; }
    public bool BirimeBol { get; init; }
    /// <summary>Seçili döviz kodları; boşsa XDR dışındaki bütün kodlar.</summary>
    public IReadOnlyList<string> Kodlar { get; init; } = [];
    public KurEslestirme Eslestirme { get; init; } = KurEslestirme.Varsayilan;
    /// <summary>1 = yarının kuru, 0 = bugünün.</summary>
    public int HedefOfset { get; init; }
    public bool BultenAyniGun { get; init; }
    public bool ErkenCekimEngelle { get; init; } = true;

    // Kontrol
    public bool KontrolAktif { get; init; }
    public int KontrolHour { get; init; } = 16;
    public int KontrolMinute { get; init; }
    public bool KontrolYalnizEksik { get; init; }
    public bool KontrolEksikseCek { get; init; } = true;

    // E-posta
    public bool MailAktif { get; init; }
    public string MailAlicilar { get; init; } = "";
    /// <summary>
    /// The {tarih} and {bultenNo} tokens are left as literal placeholders in this seed subject.
    /// </summary>
    public string MailKonu { get; init; } = "TCMB Kurları — {tarih} (Bülten {bultenNo})";
    public bool MailEkExcel { get; init; } = true;
    public bool MailEkCsv { get; init; }
    public bool MailYalnizHata { get; init; }

    // Logo
    public string LogoConnectionString { get; init; } = "";
    /// <summary>Logo bağlantısı kullanılamıyorsa nedeni; null ise bağlantı dizesi hazır.</summary>
    public string? LogoConnHatasi { get; init; }
    public int LogoKullaniciNo { get; init; }
    /// <summary>
    /// Seeds empty. KodSecili's rule that an empty selection means all codes covers Kodlar only,
    /// not this list.
    /// </summary>
    public IReadOnlyList<int> FirmaNolari { get; init; } = [];

    /// <summary>Verilen andaki hedef tarih (HedefOfset kadar ileri).</summary>
    public DateOnly HedefGun(DateTime now) => DateOnly.FromDateTime(now).AddDays(HedefOfset);

    /// <summary>Kod seçili mi; seçim boşsa XDR dışındaki her kod seçilidir (Ayarlar'ın varsayılanı).</summary>
    public bool KodSecili(string kod) => Kodlar.Count == 0
        ? !string.Equals(kod, "XDR", StringComparison.OrdinalIgnoreCase)
        : Kodlar.Contains(kod, StringComparer.OrdinalIgnoreCase);
}
