/*
 * Backs a multi-step Blazor settings wizard. OnInitializedAsync reads every stored setting into
 * page fields, and the markup edits those fields until a save method writes a section back. The
 * Logo connection, fetch schedule with proxy, and mail with daily check sections each save through
 * Settings, then call KurulumIsaretle, Tamamlananlar and Bildir in that order. The setup flag, the
 * step completion marks and the user notice therefore follow every save. Database, mail and
 * internet tests set _busy before awaiting and clear it in finally, so it returns to false even
 * when the call throws. LogoCs reads _logoSavedCs, which is why SaveLogo refreshes that field.
 */
using Calsalor.Blazor.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TcmbKur.App.Logging;
using TcmbKur.App.Services;
using TcmbKur.Core.Kur;
using TcmbKur.Core.Lisans;
using TcmbKur.Core.Logo;
using TcmbKur.Core.Mail;
using TcmbKur.Core.Net;
using TcmbKur.Core.Scheduling;
using TcmbKur.Core.Security;
using TcmbKur.App.Setup;

namespace TcmbKur.App.Components.Pages;

public partial class Ayarlar : ComponentBase, IDisposable
{
    [CascadingParameter]
    private Task<AuthenticationState>? AuthStateTask { get; set; }

    /// <summary>Mail sunucusu hiç girilmemiş mi (bu adım atlanabilir).</summary>
    private bool MailBos() =>
        string.IsNullOrWhiteSpace(_smtpHost) && string.IsNullOrWhiteSpace(_smtpFromAddress)
        && string.IsNullOrWhiteSpace(_mailAlicilar) && !_mailAktif;

    /// <summary>
    /// Loads step titles, start step, Logo folder, connection secret, Logo selections, fetch
    /// options, proxy, licence, service state and SMTP/mail, in that order. Tamamlananlar runs last
    /// because it reads _lisans and _smtpHost, which are set earlier.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Six titles, indexed by step number as _step and _done use them: 1 is Logo, 2 fetch, 3
        // SMTP, 4 licence.
        _stepTitles =
        [
            L["Setup.Step.Service"].Value,
            L["Settings.Step.Logo"].Value,
            L["Settings.Step.Fetch"].Value,
            L["Config.Step.Smtp"].Value,
            L["Setup.Step.License"].Value,
            L["Setup.Step.Summary"].Value
        ];

        // /ayarlar adresinden gelinirse sihirbaz Logo adımından başlar.
        if (Nav.ToBaseRelativePath(Nav.Uri).StartsWith("ayarlar", StringComparison.OrdinalIgnoreCase))
        {
            // Index 1 skips the service step at index 0. Any other address keeps the field's
            // initial step.
            _step = 1;
        }

        _logoKlasor = Settings.GetString("Logo.Klasor", "");
        if (_logoKlasor.Length > 0)
        {
            // A saved folder is checked as it is. Candidate folders are listed only when nothing
            // is saved.
            _klasorBilgi = LogoKlasor.Incele(_logoKlasor); // sisteme kayıtlı — denetle
        }
        else
        {
            // If listing fails, _adaylar stays as it was and the path has to be typed by hand.
            try { _adaylar = LogoKlasor.Adaylar(); } catch { /* erişilemezse el ile girilir */ }
        }

        var logoSecret = Settings.GetSecretDurum("Logo.ConnectionString");
        _logoSavedCs = logoSecret.Deger;
        // Kept separately from Deger, so the page can tell an unreadable stored string apart from
        // an empty one.
        _logoConnCozulemedi = logoSecret.Bozuk;   // kayıtlı bağlantı dizesi çözülemedi
        if (_logoSavedCs.Length > 0)
        {
            // The saved string is split into form parts so the form opens already filled.
            _logoParts = ConnectionStringBuilder.Parse(_logoSavedCs);
        }

        // SaveLogo stores this as a comma list. A set lets FirmaToggle add and remove firms
        // without duplicates.
        _secFirmalar = KurAyarOkuyucu.ParseInts(Settings.GetString("Kur.Firmalar", "")).ToHashSet();

        // Negative stored numbers become 0, which the page treats as no user selected.
        _logoKullaniciNo = Math.Max(0, Settings.GetInt("Logo.KullaniciNo", 0));
        _logoKullaniciAdi = Settings.GetString("Logo.KullaniciAdi", "");
        if (_logoKullaniciNo > 0)
        {
            // A one-item list lets the dropdown show the saved choice before
            // KullanicilariKesfetAsync has run.
            _kullanicilar = [new(_logoKullaniciNo, _logoKullaniciAdi)]; // ilk açılışta önceki seçim görünsün
        }

        // All fetch, check and mail options come from this single read rather than from separate
        // Settings lookups.
        var kurAyar = new KurAyarOkuyucu(Settings, Db).Oku();
        _mode = kurAyar.Mode == ScheduleMode.Interval ? "Interval" : "Daily";
        _hour = kurAyar.Hour;
        _minute = kurAyar.Minute;
        _interval = kurAyar.IntervalMinutes;
        _lookback = kurAyar.LookbackDays;
        _logSaklama = Settings.GetInt("Log.SaklamaGun", LogSaklama.VarsayilanGun);
        _runAtStart = kurAyar.RunAtStart;
        _dailyYaz = kurAyar.DailyYaz;
        _onayli = kurAyar.Onayli;
        _guncelle = kurAyar.Guncelle;
        _birimeBol = kurAyar.BirimeBol;
        var bilinen = new List<string>();
        // Codes from the latest archived bulletin extend the built-in list. On failure only
        // BilinenKodlar is used.
        try { bilinen = Arsiv.SonBultenSatirlari().Select(s => s.Kod).ToList(); }
        catch { /* bilinen kodlarla devam et, sihirbazı düşürme */ }
        // Comparison ignores case, so a built-in "USD" and an archived "usd" give one entry, and
        // the first one is kept.
        _tumKodlar = BilinenKodlar.Concat(bilinen).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // With no stored codes, the default is every known code except XDR, the same set
        // KodlarVarsayilan builds.
        _secKodlar = kurAyar.Kodlar.Count == 0
            ? _tumKodlar.Where(k => k != "XDR").ToHashSet()
            : kurAyar.Kodlar.ToHashSet();
        // Eslestirme's text form is split on commas. SaveFetch joins the array with commas again,
        // so the order survives the round trip.
        _kurKaynak = kurAyar.Eslestirme.ToString().Split(',');
        // Only an offset of exactly 1 turns on the next-day target. SaveFetch writes back 1 or 0.
        _hedefYarin = kurAyar.HedefOfset == 1;
        _bultenAyniGun = kurAyar.BultenAyniGun;
        _erkenCekimEngelle = kurAyar.ErkenCekimEngelle;
        _kontrolAktif = kurAyar.KontrolAktif;
        _kontrolHour = kurAyar.KontrolHour;
        _kontrolMinute = kurAyar.KontrolMinute;
        _kontrolYalnizEksik = kurAyar.KontrolYalnizEksik;
        _kontrolEksikseCek = kurAyar.KontrolEksikseCek;
        var vekilKarari = VekilSunucu.Oku(Settings);
        _vekilMod = vekilKarari.Mod;
        _vekilAdres = Settings.GetString("Ag.Proxy.Adres", "");
        _vekilWindowsKimligi = vekilKarari.WindowsKimligi;
        _vekilKullanici = vekilKarari.Kullanici;
        var vekilSecret = Settings.GetSecretDurum("Ag.Proxy.Parola");
        // The page never holds the proxy password, only whether one exists. An unreadable stored
        // one still counts as saved.
        _vekilParolaKayitli = vekilSecret.Deger.Length > 0 || vekilSecret.Bozuk;
        _winVekil = WindowsVekilAyari.Oku();

        // _lisans has to be set before Tamamlananlar reads Gecerli for step 4.
        var lisansDurum = await Lisans.GetStateAsync();
        _lisans = lisansDurum;
        LisansYuzeyiTazele();
        // Lisans dosyası bu sayfa açıkken kabul edilirse ekrandaki durumu da yenile.
        LisansOlaylari.LisansDosyasiKabulEdildi += LisansDosyasiKabulEdildi;

        // The service is queried only on Windows and only when a controller is registered.
        // Otherwise _serviceState keeps its initial value, and any exception sets Unknown.
        try
        {
            // Windows hizmeti yalnız Windows'da sorgulanabilir.
#pragma warning disable CA1416 // OperatingSystem.IsWindows() korunuyor
            if (OperatingSystem.IsWindows())
            {
                var winSvc = ServiceProvider.GetService<WindowsServiceController>();
                if (winSvc is not null)
                {
                    _serviceState = winSvc.Query("ERP TcmbKur");
                }
            }
#pragma warning restore CA1416
        }
        catch
        {
            _serviceState = ServiceState.Unknown;
        }

        _smtpHost = Settings.GetString("Smtp.Host", "");
        // 587 is used when no port is stored.
        _smtpPort = Settings.GetInt("Smtp.Port", 587);
        _smtpGuvenlik = SmtpGuvenlik.Oku(Settings);
        _smtpSertifikaAtla = SmtpGuvenlik.SertifikaAtla(Settings);
        _smtpFromName = Settings.GetString("Smtp.FromName", "TcmbKur");
        _smtpFromAddress = Settings.GetString("Smtp.FromAddress", "");
        _smtpUsername = Settings.GetString("Smtp.Username", "");
        _postaYoluGecisi = PostaYoluGecisi.Uyari(Settings);
        var smtpSecret = Settings.GetSecretDurum("Smtp.Password");
        _smtpPasswordBozuk = smtpSecret.Bozuk;
        // As with the proxy password, an unreadable stored password counts as set, and
        // _smtpPasswordBozuk tells the two cases apart.
        _smtpPasswordSet = smtpSecret.Deger.Length > 0 || _smtpPasswordBozuk;

        _mailAktif = kurAyar.MailAktif;
        _mailAlicilar = kurAyar.MailAlicilar;
        _mailKonu = kurAyar.MailKonu;
        _mailEkExcel = kurAyar.MailEkExcel;
        _mailEkCsv = kurAyar.MailEkCsv;
        _mailYalnizHata = kurAyar.MailYalnizHata;
        Tamamlananlar();
    }

    /// <summary>Hangi adımların işinin sağlandığını kayıtlı ayarlardan yeniden hesaplar.</summary>
    private void Tamamlananlar()
    {
        // Uses the in-memory _logoSavedCs, so SaveLogo has to update that field before calling
        // here.
        _done[1] = _logoSavedCs.Length > 0;
        // Step 2 counts as done once either the code list or the schedule mode has been saved.
        _done[2] = Settings.GetString("Kur.Kodlar", "").Length > 0 || Settings.GetString("Schedule.Mode", "").Length > 0;
        _done[3] = !string.IsNullOrWhiteSpace(_smtpHost);
        // False when no licence state has been loaded.
        _done[4] = _lisans?.Gecerli ?? false;
    }

    /// <summary>Logo ekranındaki klasör bilgisini tazeler; klasör bulunursa yolu düzeltilmiş haliyle alınır.</summary>
    private void KlasorIncele()
    {
        _klasorBilgi = LogoKlasor.Incele(_logoKlasor);
        if (_klasorBilgi.Var)
        {
            // When the folder is found, the path is replaced by the Yol that Incele returned, so
            // the corrected path is what gets saved.
            _logoKlasor = _klasorBilgi.Yol;
        }
    }

    #region Logo bağlantısı

    /// <summary>
    /// Formdan ya da gelişmiş alandan bağlantı dizesi. Form parolasız bırakılmışsa ve SQL kimliği
    /// kullanılıyorsa kayıtlı dizedeki parola korunur.
    /// </summary>
    private string LogoCs()
    {
        if (_logoAdvanced)
        {
            // Advanced mode returns the raw text, trimmed, and never merges in the saved password.
            return _logoRaw.Trim();
        }

        var cs = ConnectionStringBuilder.Compose(_logoParts);
        // With SQL login and no password typed, the saved string's password is copied in. For
        // example, a form with User ID=sa and an empty password, plus a saved Password=x, yields a
        // string with Password=x. Integrated security strings pass through unchanged.
        if (_logoSavedCs.Length > 0)
        {
            var csb = new SqlConnectionStringBuilder(cs);
            if (!csb.IntegratedSecurity && string.IsNullOrEmpty(csb.Password))
            {
                var kayitli = new SqlConnectionStringBuilder(_logoSavedCs);
                csb.Password = kayitli.Password;
                cs = csb.ConnectionString;
            }
        }
        return cs;
    }

    /// <summary>Sunucudaki veritabanlarını keşfeder; bulunanlar listelenir.</summary>
    private async Task LogoDbBulAsync()
    {
        // The old result is cleared and the page re-rendered before the await, so a stale message
        // is not shown during the search.
        _busy = true; _logoTest = null; StateHasChanged();
        try
        {
            _logoDbler = await LogoDbDiscovery.BulAsync(LogoCs(), CancellationToken.None);
            // A working connection that finds no databases still counts as a failed test.
            _logoTestOk = _logoDbler.Count > 0;
            _logoTest = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                L["Setup.LogoConn.DbsFound"].Value, _logoDbler.Count);
        }
        catch (Exception ex)
        {
            _logoTestOk = false;
            _logoTest = L["Config.Db.TestFail"].Value + ": " + ex.Message;
        }
        finally { _busy = false; }
    }

    /// <summary>Bulunan listesinden bir veritabanı seçilir; hem forma hem dizeye yansır.</summary>
    private void LogoDbSec(string ad)
    {
        _logoDbSecili = ad;
        // Composes the current form parts, replaces only the catalog, then reparses, so every
        // other form field is kept.
        var csb = new SqlConnectionStringBuilder(ConnectionStringBuilder.Compose(_logoParts))
        {
            InitialCatalog = ad
        };
        _logoParts = ConnectionStringBuilder.Parse(csb.ConnectionString);
        if (_logoAdvanced)
        {
            // In advanced mode the raw text is replaced by the composed string, so edits made only
            // in the raw text are lost.
            _logoRaw = csb.ConnectionString;
        }
    }

    private async Task TestLogoAsync()
    {
        _busy = true; _logoTest = null; StateHasChanged();
        try
        {
            // An empty list of missing items means success. Otherwise each item is shown on its
            // own line as an error notice.
            var eksik = await WriterFactory(LogoCs()).TestAsync(CancellationToken.None);
            _logoTestOk = eksik.Count == 0;
            _logoTest = eksik.Count == 0 ? L["Settings.Logo.TestOk"].Value : L["Settings.Logo.TestNoWrite"].Value;
            if (eksik.Count > 0) Bildir(string.Join("\n", eksik), true);
        }
        catch (Exception ex)
        {
            _logoTestOk = false;
            _logoTest = L["Config.Db.TestFail"].Value + ": " + ex.Message;
        }
        finally { _busy = false; }
    }

    private async Task FirmalariKesfetAsync()
    {
        _busy = true; _logoTest = null; StateHasChanged();
        try
        {
            _firmalar = await WriterFactory(LogoCs()).FirmalariListeleAsync(CancellationToken.None);
            // Listing firms counts as success even when none come back, unlike the database and
            // user searches.
            _logoTestOk = true;
            _logoTest = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                L["Settings.Logo.FirmsFound"].Value, _firmalar.Count);
        }
        catch (Exception ex)
        {
            _logoTestOk = false;
            _logoTest = L["Config.Db.TestFail"].Value + ": " + ex.Message;
        }
        finally { _busy = false; }
    }

    private async Task KullanicilariKesfetAsync()
    {
        _busy = true; _logoTest = null; StateHasChanged();
        try
        {
            // The saved user is appended when the list lacks it. For example, saved user 5 with
            // discovered users 1 and 2 gives 1, 2, 5.
            var liste = await WriterFactory(LogoCs()).KullanicilariListeleAsync(CancellationToken.None);
            // Kesfetilen liste kayitli kullaniciyi icermiyorsa acilis listesinde tut,
            // yoksa kayit sessizce kaybolur ve kullanici adi doldurulamaz.
            _kullanicilar = _logoKullaniciNo > 0 && !liste.Any(k => k.Nr == _logoKullaniciNo)
                ? [.. liste, new LogoKullanici(_logoKullaniciNo, _logoKullaniciAdi)]
                : liste;
            // Success is judged on the discovered list alone, not on the appended saved user.
            _logoTestOk = liste.Count > 0;
            _logoTest = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                L["Settings.Logo.UsersFound"].Value, liste.Count);
        }
        catch (Exception ex)
        {
            _logoTestOk = false;
            _logoTest = L["Config.Db.TestFail"].Value + ": " + ex.Message;
        }
        finally { _busy = false; }
    }

    private void KullaniciSec(ChangeEventArgs e)
    {
        // Non-numeric, zero or negative values clear the choice to 0. The name comes from the
        // current list and is empty when the number is absent.
        _logoKullaniciNo = int.TryParse(e.Value?.ToString(), out var n) && n > 0 ? n : 0;
        _logoKullaniciAdi = _kullanicilar.FirstOrDefault(k => k.Nr == _logoKullaniciNo)?.Ad ?? "";
    }

    private void FirmaToggle(int nr, bool on)
    {
        if (on) _secFirmalar.Add(nr);
        else _secFirmalar.Remove(nr);
    }

    /// <summary>Kurulumun tamamlandığını işaretler; yazılamazsa yalnız uyarı günlüğe düşer.</summary>
    private void KurulumIsaretle()
    {
        // A failure is only logged, so the surrounding save is not reported as failed because of
        // this flag.
        try { Settings.SetBool("Kurulum.Tamamlandi", true); }
        catch (Exception ex) { Log.LogWarning(ex, "Kurulum tamamlandı bayrağı yazılamadı."); }
    }

    private void SaveLogo()
    {
        var saved = LogoCs();
        // _logoSavedCs is updated right after this write, so later LogoCs calls merge from what
        // was just saved and Tamamlananlar sees step 1 as done.
        Settings.SetSecret("Logo.ConnectionString", saved);
        _logoSavedCs = saved;                     // `LogoCs()` bu alana bakıyor
        Settings.SetString("Logo.Klasor", _logoKlasor.Trim());
        // Sorted before joining, so {12, 3} is stored as "3,12".
        Settings.SetString("Kur.Firmalar", string.Join(",", _secFirmalar.OrderBy(x => x)));
        Settings.SetInt("Logo.KullaniciNo", _logoKullaniciNo);
        Settings.SetString("Logo.KullaniciAdi", _logoKullaniciAdi.Trim());
        KurulumIsaretle();
        Tamamlananlar();
        Bildir(L["Config.Saved"].Value, false);
    }

    #endregion

    #region Dağıtım

    /// <summary>Özet satırı: Logo veritabanının sunucusu ve adı.</summary>
    private string LogoOzet()
    {
        try
        {
            var csb = new SqlConnectionStringBuilder(_logoSavedCs);
            // A blank or "." DataSource shows the localized local-server text.
            var srv = string.IsNullOrWhiteSpace(csb.DataSource) || csb.DataSource == "."
                ? L["Setup.Summary.LocalServer"].Value : csb.DataSource;
            return srv + " / " + csb.InitialCatalog;
        }
        catch { return "…"; }
    }

    private string AppDbOzet()
    {
        try
        {
            // A missing TcmbKur connection string parses as empty, which gives the local-server
            // text and an empty catalog.
            var csb = new SqlConnectionStringBuilder(AppConfig.GetConnectionString("TcmbKur") ?? "");
            var srv = string.IsNullOrWhiteSpace(csb.DataSource) || csb.DataSource == "."
                ? L["Setup.Summary.LocalServer"].Value : csb.DataSource;
            return srv + " / " + csb.InitialCatalog;
        }
        catch { return "…"; }
    }

    /// <summary>Kod → ekranda görünen kur adı.</summary>
    private string KaynakAd(string kod) => kod switch
    {
        "DS" => L["Rates.ForexSelling"].Value,
        "EA" => L["Rates.BanknoteBuying"].Value,
        "ES" => L["Rates.BanknoteSelling"].Value,
        _ => L["Rates.ForexBuying"].Value
    };

    private void KodToggle(string kod, bool on)
    {
        if (on) _secKodlar.Add(kod);
        else _secKodlar.Remove(kod);
    }

    /// <summary>
    /// A select value of "1" means true. Anything else, including null, means false.
    /// </summary>
    private void HedefDegisti(ChangeEventArgs e) => _hedefYarin = e.Value?.ToString() == "1";
    private void BultenDegisti(ChangeEventArgs e) => _bultenAyniGun = e.Value?.ToString() == "1";

    /// <summary>Önerilen seçim: XDR dışındakilerin tümü.</summary>
    private void KodlarVarsayilan() => _secKodlar = _tumKodlar.Where(x => x != "XDR").ToHashSet();
    /// <summary>
    /// Unlike the default selection, this includes XDR.
    /// </summary>
    private void KodlarTumu() => _secKodlar = _tumKodlar.ToHashSet();

    private async Task SaveFetch()
    {
        Settings.SetString("Schedule.Mode", _mode);
        // Values are clamped before writing: hour 0–23, minute 0–59, interval at least 1, lookback
        // 1–60. For example, a lookback of 90 is saved as 60.
        Settings.SetInt("Schedule.Hour", Math.Clamp(_hour, 0, 23));
        Settings.SetInt("Schedule.Minute", Math.Clamp(_minute, 0, 59));
        Settings.SetInt("Schedule.IntervalMinutes", Math.Max(1, _interval));
        Settings.SetInt("Kur.LookbackDays", Math.Clamp(_lookback, 1, 60));
        // A value that Kapali marks as off is saved as 0. Any other value is kept between EnAzGun
        // and EnCokGun.
        Settings.SetInt("Log.SaklamaGun", LogSaklama.Kapali(_logSaklama) ? 0 : Math.Clamp(_logSaklama, LogSaklama.EnAzGun, LogSaklama.EnCokGun));  // 0 = kapalı
        Settings.SetBool("Schedule.RunAtStart", _runAtStart);
        Settings.SetBool("Kur.DailyYaz", _dailyYaz);
        Settings.SetBool("Kur.Onayli", _onayli);
        Settings.SetBool("Kur.Guncelle", _guncelle);
        Settings.SetBool("Kur.BirimeBol", _birimeBol);
        Settings.SetString("Kur.Kodlar", string.Join(",", _secKodlar.OrderBy(x => x)));
        Settings.SetString("Kur.Eslestirme", string.Join(",", _kurKaynak));
        Settings.SetInt("Kur.HedefOfset", _hedefYarin ? 1 : 0);
        Settings.SetBool("Kur.BultenAyniGun", _bultenAyniGun);
        Settings.SetBool("Kur.ErkenCekimEngelle", _erkenCekimEngelle);

        // Proxy settings are saved as part of this step, before the setup flag and the completion
        // marks.
        await VekilKaydetAsync();
        KurulumIsaretle();
        Tamamlananlar();
        Bildir(L["Config.Saved"].Value, false);
    }

    private void VekilModDegisti(ChangeEventArgs e)
    {
        _vekilMod = VekilSunucu.ModCoz(e.Value?.ToString());
        // The Windows proxy settings are re-read on every mode change, and the old access result
        // is cleared because it no longer matches.
        _winVekil = WindowsVekilAyari.Oku();
        VekilGirdiDegisti();
    }

    private string VekilModAciklamasi() => _vekilMod switch
    {
        VekilMod.Yok => L["Settings.Proxy.Mode.None.Hint"].Value,
        VekilMod.Elle => L["Settings.Proxy.Mode.Manual.Hint"].Value,
        _ => L["Settings.Proxy.Mode.Auto.Hint"].Value
    };

    private string? VekilAdresHatasi() =>
        _vekilMod == VekilMod.Elle ? VekilSunucu.AdresHatasi(_vekilAdres) : null;

    private void VekilGirdiDegisti() => _erisim = null;

    /// <summary>Vekil alanlarını ayar deposuna yazar (erişim testinden de çağrılır).</summary>
    private async Task VekilKaydetAsync()
    {
        // The password is not written here. Vekil.Tazele runs before the log line, so Karar().Ozet
        // reflects the values just written.
        Settings.SetString("Ag.Proxy.Mod", VekilSunucu.ModYaz(_vekilMod));
        Settings.SetString("Ag.Proxy.Adres", _vekilAdres.Trim());
        Settings.SetBool("Ag.Proxy.WindowsKimligi", _vekilWindowsKimligi);
        Settings.SetString("Ag.Proxy.Kullanici", _vekilKullanici.Trim());
        Vekil.Tazele();
        Log.LogInformation("Dış ağ çıkışı değişti: {Vekil}", Vekil.Karar().Ozet);
        await GuncellemeAyarlari.YazAsync();
    }

    /// <summary>Kayıtlı vekil sunucu kullanıcı adını ve parolasını siler.</summary>
    private async Task VekilKimligiTemizle()
    {
        // The user name is cleared and the password secret removed, and the page fields follow so
        // the screen matches the store.
        Settings.SetString("Ag.Proxy.Kullanici", "");
        Settings.RemoveSecret("Ag.Proxy.Parola");
        _vekilKullanici = "";
        _vekilParolaKayitli = false;
        Vekil.Tazele();
        VekilGirdiDegisti();
        Log.LogInformation("Vekil sunucu kimliği temizlendi (Windows kimliği yoluna geçildi)");
        await GuncellemeAyarlari.YazAsync();
        Bildir(L["Settings.Proxy.CredsCleared"].Value, false);
    }

    private async Task ErisimTestiAsync()
    {
        // Both flags are set and old results cleared, then the page re-renders before any await.
        _busy = true;
        _erisimOlcum = true;
        _erisim = null;
        _mesaj = null;
        StateHasChanged();
        try
        {
            // Saves first, so the test measures the settings as entered rather than those stored
            // earlier.
            await VekilKaydetAsync();
            _winVekil = WindowsVekilAyari.Oku();
            _erisim = await ErisimTesti.OlcAsync(Vekil.Karar());
            Log.LogInformation(
                "İnternet erişim testi: {Sonuc} — {Ozet} ({Vekil})",
                _erisim.Basarili ? "başarılı" : "başarısız",
                _erisim.Ozet,
                Vekil.Karar().Ozet);
        }
        finally
        {
            // Exceptions are not caught here. finally still resets both flags before the exception
            // leaves the method.
            _busy = false;
            _erisimOlcum = false;
        }
    }

    /// <summary>
    /// Any state other than success or failure gets the muted dash icon.
    /// </summary>
    private static string ErisimIkon(ErisimDurum durum) => durum switch
    {
        ErisimDurum.Basarili => "bi-check-circle-fill text-success",
        ErisimDurum.Basarisiz => "bi-x-circle-fill text-danger",
        _ => "bi-dash-circle text-muted"
    };

    #endregion

    #region E-posta

    /// <summary>
    /// An empty new password falls back to the stored secret, so a test works without retyping the
    /// password.
    /// </summary>
    private SmtpProfile Profil() => new(
        _smtpHost.Trim(), _smtpPort, _smtpGuvenlik,
        _smtpFromName.Trim(), _smtpFromAddress.Trim(), _smtpUsername.Trim(),
        string.IsNullOrEmpty(_smtpPasswordNew) ? Settings.GetSecret("Smtp.Password") : _smtpPasswordNew)
    { SertifikaAtla = _smtpSertifikaAtla };

    /// <summary>
    /// Güvenlik kipi değişince port, eski kipin önerilen değerindeyse yeni kipin önerilen portuna geçer;
    /// elle girilmiş port korunur.
    /// </summary>
    private void GuvenlikSec(ChangeEventArgs e)
    {
        // Unparsable values change nothing.
        if (!Enum.TryParse<SmtpGuvenligi>(e.Value?.ToString(), out var kip)) return;
        // The port follows the mode only while it equals the old mode's recommended port. A custom
        // port such as 2525 stays as it is.
        if (_smtpPort == SmtpGuvenlik.OnerilenPort(_smtpGuvenlik))
        {
            _smtpPort = SmtpGuvenlik.OnerilenPort(kip);
        }
        _smtpGuvenlik = kip;
    }

    /// <summary>Deneme e-postası gönderir; hata sınıflandırılıp öneriyle gösterilir.</summary>
    private async Task TestMailAsync()
    {
        _busy = true; _mesaj = null; StateHasChanged();
        try
        {
            await KurMailService.TestGonderAsync(Profil(), _testAlici.Trim(), CancellationToken.None);
            Bildir(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                L["Settings.Mail.TestOk"].Value, _testAlici), false);
        }
        catch (Exception ex)
        {
            // The exception is turned into a suggestion using the mode, port and host, then logged
            // with the same values and shown as an error.
            var oneri = SmtpTani.Oneri(ex, _smtpGuvenlik, _smtpPort, _smtpHost.Trim());
            Log.LogWarning(ex, "SMTP test gonderimi basarisiz: sunucu={Sunucu} port={Port} kip={Kip}",
                _smtpHost.Trim(), _smtpPort, _smtpGuvenlik);
            Bildir(L["Settings.Mail.TestFail"].Value + ": " + oneri, true);
        }
        finally { _busy = false; }
    }

    private void SaveMail()
    {
        Settings.SetString("Smtp.Host", _smtpHost.Trim());
        Settings.SetInt("Smtp.Port", _smtpPort);
        SmtpGuvenlik.Yaz(Settings, _smtpGuvenlik, _smtpSertifikaAtla);
        Settings.SetString("Smtp.FromName", _smtpFromName.Trim());
        Settings.SetString("Smtp.FromAddress", _smtpFromAddress.Trim());
        Settings.SetString("Smtp.Username", _smtpUsername.Trim());
        // Only a typed password is saved. An empty field keeps the stored one, and a successful
        // save resets the edit state.
        if (!string.IsNullOrEmpty(_smtpPasswordNew))
        {
            Settings.SetSecret("Smtp.Password", _smtpPasswordNew);
            _smtpPasswordSet = true;
            _smtpPasswordNew = ""; _smtpPasswordChanging = false;
        }
        // Saving mail clears the PostaYoluGecisi warning both in the store and on the page.
        PostaYoluGecisi.Temizle(Settings);
        _postaYoluGecisi = null;

        Settings.SetBool("Mail.Aktif", _mailAktif);
        Settings.SetString("Mail.Alicilar", _mailAlicilar.Trim());
        // A blank subject is saved as the default template with its {tarih} and {bultenNo}
        // placeholders.
        Settings.SetString("Mail.Konu", string.IsNullOrWhiteSpace(_mailKonu) ? "TCMB Kurları — {tarih} (Bülten {bultenNo})" : _mailKonu.Trim());
        Settings.SetBool("Mail.EkExcel", _mailEkExcel);
        Settings.SetBool("Mail.EkCsv", _mailEkCsv);
        Settings.SetBool("Mail.YalnizHata", _mailYalnizHata);

        // The daily check settings are saved with mail, and the hour and minute are clamped as in
        // SaveFetch.
        Settings.SetBool("Kontrol.Aktif", _kontrolAktif);
        Settings.SetInt("Kontrol.Hour", Math.Clamp(_kontrolHour, 0, 23));
        Settings.SetInt("Kontrol.Minute", Math.Clamp(_kontrolMinute, 0, 59));
        Settings.SetBool("Kontrol.YalnizEksik", _kontrolYalnizEksik);
        Settings.SetBool("Kontrol.EksikseCek", _kontrolEksikseCek);

        KurulumIsaretle();
        Tamamlananlar();
        Bildir(L["Config.Saved"].Value, false);
    }

    #endregion
}
