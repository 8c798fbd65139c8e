/*
 * Drives the licence panel, the first manual rate pull and the status labels of the settings
 * wizard, with the wizard's form values kept in fields grouped by step. LisansYenileAsync and the
 * licence-file event both reload the licence state and then call LisansYuzeyiTazele, which copies
 * the setup error and pending enrollment and recomputes step completion. The label and CSS helpers
 * read that shared `_lisans` state, and `_busy`, `_mesaj` and `_hata` carry progress and messages
 * to the markup through Bildir. Dispose detaches the licence-file handler.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Localization;
using TcmbKur.App.Lisans;
using TcmbKur.App.Logging;
using TcmbKur.App.Resources;
using TcmbKur.App.Setup;
using TcmbKur.Core.Data;
using TcmbKur.Core.Data.Config;
using TcmbKur.Core.Kur;
using TcmbKur.Core.Lisans;
using TcmbKur.Core.Logo;
using TcmbKur.Core.Mail;
using TcmbKur.Core.Net;

namespace TcmbKur.App.Components.Pages
{
    /// <summary>
    /// Tüm ayarlar + kurulum sihirbazı (TCMB kuru paneli).
    /// </summary>
    public partial class Ayarlar : ComponentBase, IDisposable
    {
        [Inject] private ILogger<Ayarlar> Log { get; set; } = default!;
        [Inject] private System.IServiceProvider ServiceProvider { get; set; } = default!;

        [Inject] private NavigationManager Nav { get; set; } = default!;
        [Inject] private ICevrimdisiLisansOlaylari LisansOlaylari { get; set; } = default!;
        [Inject] private ErpLicKapisi Lisans { get; set; } = default!;
        [Inject] private KurImportService Import { get; set; } = default!;
        [Inject] private KurArsivRepository Arsiv { get; set; } = default!;
        [Inject] private LogoWriterFactory WriterFactory { get; set; } = default!;
        [Inject] private IConfiguration AppConfig { get; set; } = default!;
        [Inject] private DbOptions Db { get; set; } = default!;
        [Inject] private RuntimeSettings Settings { get; set; } = default!;
        [Inject] private Erp.Ajan.Guncelleme.GuncelleyiciAyarYazici GuncellemeAyarlari { get; set; } = default!;
        [Inject] private AyarliVekil Vekil { get; set; } = default!;
        [Inject] private IStringLocalizer<AppStrings> L { get; set; } = default!;
        [Inject] private Calsalor.Blazor.ICalsalorMarkaBaglami Marka { get; set; } = default!;

        List<string> _stepTitles = new();
        /// <summary>
        /// One completion flag per wizard step, indices 0 to 5; IlkCekimAsync sets index 5 from the
        /// outcome of the first pull.
        /// </summary>
        bool[] _done = new bool[6];

        // --- Adım 0
        ServiceState _serviceState = ServiceState.Unknown;
        string _logoKlasor = "";
        IReadOnlyList<string> _adaylar = Array.Empty<string>();

        // --- Adım 1
        Calsalor.Blazor.Data.SqlConnectionParts _logoParts = Calsalor.Blazor.Data.SqlConnectionParts.Empty;
        string _logoRaw = "";
        string _logoSavedCs = "";
        IReadOnlyList<LogoDbAdayi> _logoDbler = Array.Empty<LogoDbAdayi>();
        IReadOnlyList<LogoFirma> _firmalar = Array.Empty<LogoFirma>();
        IReadOnlyList<LogoKullanici> _kullanicilar = Array.Empty<LogoKullanici>();
        string _logoKullaniciAdi = "";
        /// <summary>
        /// A set, so selecting the same firm twice keeps a single entry.
        /// </summary>
        HashSet<int> _secFirmalar = new();

        // --- Adım 2
        string _mode = "Daily";
        int _hour = 6;
        int _interval = 60;
        int _lookback = 10;
        /// <summary>
        /// Log retention in days starts from the shared default.
        /// </summary>
        int _logSaklama = LogSaklama.VarsayilanGun;
        bool _runAtStart = true;
        bool _dailyYaz = true;

        // --- Adım 3
        List<string> _tumKodlar = new();
        HashSet<string> _secKodlar = new();
        string[] _kurKaynak = new[] { "DA", "DS", "EA", "ES" };
        bool _erkenCekimEngelle = true;

        // --- Adım 4
        int _kontrolHour = 16;
        bool _kontrolEksikseCek = true;
        string _vekilAdres = "";
        string _vekilKullanici = "";
        WindowsVekilDurumu _winVekil = WindowsVekilDurumu.Okunamadi;
        string _smtpHost = "";
        int _smtpPort = 587;
        SmtpGuvenligi _smtpGuvenlik = SmtpGuvenligi.StartTls;
        string _smtpFromName = "";
        string _smtpFromAddress = "";
        string _smtpUsername = "";
        string _smtpPasswordNew = "";
        bool _mailEkExcel = true;
        string _mailAlicilar = "";
        /// <summary>
        /// Has no `$` prefix, so `{tarih}` and `{bultenNo}` stay as literal placeholder tokens in
        /// the stored template.
        /// </summary>
        string _mailKonu = "TCMB Kurları — {tarih} (Bülten {bultenNo})";
        string _testAlici = "";

        /// <summary>
        /// A static list of 22 currency codes, shared by every instance of the page.
        /// </summary>
        static readonly string[] BilinenKodlar =
        {
            "USD", "AUD", "DKK", "EUR", "GBP", "CHF", "SEK", "CAD", "KWD", "NOK", "SAR",
            "JPY", "RON", "RUB", "CNY", "PKR", "QAR", "KRW", "AZN", "AED", "KZT", "XDR"
        };

        /// <summary>
        /// Clears the message and sets busy before any await, so the UI shows progress; any failure
        /// in enrollment, refresh or the settings write ends up in Bildir as an error, and `_busy`
        /// is reset in every case.
        /// </summary>
        async Task LisansYenileAsync()
        {
            _mesaj = null;
            _busy = true;
            try
            {
                // İlk kurulum otomatik kaydı gerekiyorsa kayıt yeniden denenir.
                if (Lisans.OtomatikKayitGerekli)
                    _kurulumKaydi = await Lisans.KayitOlAsync(CancellationToken.None);
                // Refresh runs even after a retried enrollment, so `_lisans` reflects whatever
                // that enrollment changed.
                _lisans = await Lisans.RefreshAsync(CancellationToken.None);
                LisansYuzeyiTazele();
                // The updater settings are rewritten only when an automatic API key became ready
                // or was revoked.
                if (Lisans.OtomatikApiAnahtariHazir || Lisans.OtomatikApiAnahtariIptal)
                    await GuncellemeAyarlari.YazAsync();
            }
            catch (Exception ex) { Bildir(ex.Message, true); }
            finally { _busy = false; }
        }

        /// <summary>
        /// The event may arrive outside the render context, so the work is dispatched through
        /// InvokeAsync and its task discarded; errors from GetStateAsync are shown instead of
        /// thrown.
        /// </summary>
        void LisansDosyasiKabulEdildi(object? gonderen, EventArgs e) =>
            _ = InvokeAsync(async () =>
            {
                try { _lisans = await Lisans.GetStateAsync(); }
                catch (Exception ex) { Bildir(ex.Message, true); }
                // Runs even when reading the state failed, so the surface repaints with the last
                // known `_lisans`.
                LisansYuzeyiTazele();
                StateHasChanged();
            });

        public void Dispose() => LisansOlaylari.LisansDosyasiKabulEdildi -= LisansDosyasiKabulEdildi;

        void LisansYuzeyiTazele()
        {
            // The enrollment record is kept only while automatic enrollment is still needed;
            // otherwise it is cleared to null.
            _lisansKurulumHatasi = Lisans.KurulumHatasi;
            _kurulumKaydi = Lisans.OtomatikKayitGerekli ? Lisans.SonKayit : null;
            Tamamlananlar();
        }

        /// <summary>
        /// The first matching arm wins, so an invalid licence is red even during trial. A trial
        /// with KalanGun 7 gives alert-warning and one with 8 gives alert-info. Property patterns
        /// do not match null, so a null `_lisans` falls through to alert-success.
        /// </summary>
        string LisansAlertSinifi() => _lisans switch
        {
            { Gecerli: false } => "alert-danger",
            { Deneme: true, KalanGun: <= 7 } => "alert-warning",
            { Deneme: true } => "alert-info",
            { State: LicenseState.Grace or LicenseState.Offline } => "alert-warning",
            _ => "alert-success"
        };

        /// <summary>
        /// Tampered and ModuleNotLicensed are tested before the generic invalid check, so they keep
        /// their own icons; a trial is tested before Grace or Offline.
        /// </summary>
        string LisansIkon() => _lisans?.State switch
        {
            LicenseState.Tampered => "bi-shield-exclamation",
            LicenseState.ModuleNotLicensed => "bi-bag-plus",
            _ when _lisans is { Gecerli: false } => "bi-x-octagon-fill",
            _ when _lisans is { Deneme: true } => "bi-hourglass-split",
            LicenseState.Grace or LicenseState.Offline => "bi-cloud-slash",
            _ => "bi-patch-check-fill"
        };

        /// <summary>
        /// Specific failure states come first, then a null licence gives Unknown, and a trial
        /// outranks Grace and Offline.
        /// </summary>
        string LisansEtiketi() => _lisans?.State switch
        {
            LicenseState.Tampered => L["Setup.License.Tampered"],
            LicenseState.NotFound => L["Setup.License.NotFound"],
            LicenseState.NotStarted => L["Setup.License.NotStarted"],
            LicenseState.Expired => L["Setup.License.Expired"],
            LicenseState.Suspended => L["Setup.License.Suspended"],
            LicenseState.Revoked => L["Setup.License.Revoked"],
            LicenseState.SeatLimit => L["Setup.License.SeatLimit"],
            LicenseState.DeviceLimit => L["Setup.License.DeviceLimit"],
            LicenseState.ModuleNotLicensed => L["Setup.License.ModuleNotLicensed"],
            LicenseState.UsageLimitExceeded => L["Setup.License.UsageLimit"],
            _ when _lisans is null => L["Setup.License.Unknown"],
            _ when _lisans.Deneme => L["Setup.License.Trial"],
            LicenseState.Grace => L["Setup.License.Grace"],
            LicenseState.Offline => L["Setup.License.Offline"],
            _ => L["Setup.License.Licensed"]
        };

        /// <summary>
        /// A non-empty saved connection string wins; otherwise an undecryptable saved value is
        /// reported apart from a missing one.
        /// </summary>
        string LogoDurumOzeti() => _logoSavedCs.Length > 0 ? LogoOzet()
            : _logoConnCozulemedi ? L["Setup.Summary.LogoUndecryptable"] : L["Setup.Summary.Missing"];

        /// <summary>
        /// The priority order is setup error, then a pending automatic enrollment, then the licence
        /// label, and finally missing.
        /// </summary>
        string LisansOzeti() => _lisansKurulumHatasi != null ? L["Setup.License.SetupError"]
            : Lisans.OtomatikKayitGerekli && _kurulumKaydi?.Durum == KurulumKayitDurumu.Pending ? L["Setup.Enrollment.Pending"]
            : _lisans is not null ? LisansEtiketi() : L["Setup.Summary.Missing"];

        /// <summary>
        /// An empty result means nothing blocks the first pull; otherwise it gives the reason text.
        /// </summary>
        string IlkCekimEngeli() => _logoSavedCs.Length > 0 ? "" : _logoConnCozulemedi
            ? L["Setup.LogoConn.Undecryptable"] : L["Dashboard.LogoMissing"];

        async Task IlkCekimAsync()
        {
            // StateHasChanged is called before the first await, so the busy state renders while
            // the pull runs.
            _busy = true; _mesaj = null; StateHasChanged();
            try
            {
                var kullanici = (await AuthStateTask).User.Identity?.Name;
                IReadOnlyList<KurCalismaSonucu> sonuclar = await Import.ElleCalistirAsync(kullanici, CancellationToken.None);
                // An empty result list counts as failure, because ok also needs at least one
                // result.
                var ok = sonuclar.Count > 0 && sonuclar.All(s => s.Basarili);
                Bildir(string.Join("\n", sonuclar.Select(r =>
                {
                    // Each result gives one line prefixed with its target date, and the lines are
                    // joined with newlines into one message.
                    var satir = $"{r.Istek.HedefTarih:dd.MM.yyyy} — ";
                    satir += r.Basarili
                        ? string.Format(L["Dashboard.RunOk"], r.Ozet.BultenTarihi?.ToString("dd.MM.yyyy"), r.Ozet.FirmaSayisi, r.Ozet.Eklenen, r.Ozet.Guncellenen, r.Ozet.Atlanan, r.MailDurumu, r.Ozet.Tamamlanan)
                        : L["Dashboard.RunFail"] + ": " + r.Ozet.Hata;
                    return satir;
                })), !ok);
                // The final step is marked done only when every run succeeded.
                _done[5] = ok;
            }
            catch (Exception ex) { Bildir(ex.Message, true); }
            finally { _busy = false; }
        }

        /// <summary>
        /// Returns a green check for true and an amber exclamation for false.
        /// </summary>
        static string Ico(bool ok) => ok ? "bi-check-circle-fill text-success" : "bi-exclamation-circle-fill text-warning";

        string ServisEtiketi() => _serviceState switch
        {
            ServiceState.Running => L["Service.Running"],
            ServiceState.Stopped => L["Service.Stopped"],
            ServiceState.NotInstalled => L["Service.NotInstalled"],
            _ => L["Service.Unknown"]
        };

        /// <summary>
        /// Both message and error flag are set together, so the markup never pairs a new message
        /// with an old severity.
        /// </summary>
        void Bildir(string m, bool hata) { _mesaj = m; _hata = hata; }
    }
}
