/*
 * Renders the authorized home page, which shows the latest import run, the next scheduled run, the
 * latest bulletin, mail status, run counters, the last rate check and the latest rate rows, and
 * lets the user start a manual import or a check. OnInitializedAsync builds the grid columns and
 * calls YukleAsync, which fills the private fields from the archive repository, runtime settings,
 * rate settings and license gate. BuildRenderTree only reads those fields. Both button handlers
 * set a busy flag, force a render, await their service, write a result message into _mesaj and
 * _hata, and then clear the flag and call YukleAsync again so the cards show the new records.
 */
using Calsalor.Blazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using TcmbKur.App.Components.Shared;
using TcmbKur.App.Resources;
using TcmbKur.App.Services;
using TcmbKur.Core.Data;
using TcmbKur.Core.Data.Config;
using TcmbKur.Core.Kur;
using TcmbKur.Core.Lisans;
using TcmbKur.Core.Scheduling;

namespace TcmbKur.App.Components.Pages;

/// <summary>
/// Only authenticated users reach this page, so AuthStateTask always yields a signed-in principal,
/// whose name is handed to the services as the user who started the action.
/// </summary>
[Authorize]
[Route("/")]
public class Dashboard : ComponentBase
{
    // ───────────────────────────── Servisler ─────────────────────────────
    [CascadingParameter] private Task<AuthenticationState> AuthStateTask { get; set; } = default!;

    [Inject] private NavigationManager Nav { get; set; } = default!;
    /// <summary>
    /// Holds the scheduler's next-run times as plain strings under the keys "Schedule.NextRunLocal"
    /// and "Kontrol.NextRunLocal", which YukleAsync parses.
    /// </summary>
    [Inject] private RuntimeSettings Settings { get; set; } = default!;
    /// <summary>
    /// Settings are read again on every load and on every check, so changes saved on the settings
    /// page take effect without restarting the page.
    /// </summary>
    [Inject] private IKurAyarSaglayici Ayarlar { get; set; } = default!;
    [Inject] private ILicenseGate Lisans { get; set; } = default!;
    [Inject] private KurKontrolService Kontrol { get; set; } = default!;
    /// <summary>
    /// Supplies the manual run, the manual target date range and the Calisiyor flag that mirrors
    /// whether an import is already in progress.
    /// </summary>
    [Inject] private KurImportService Import { get; set; } = default!;
    [Inject] private KurArsivRepository Arsiv { get; set; } = default!;
    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = default!;
    [Inject] private ICalsalorMarkaBaglami Marka { get; set; } = default!;

    // ───────────────────────────── State ─────────────────────────────
    private KurCalismaKaydi? _son;
    /// <summary>
    /// Stays null when the stored string is empty or cannot be parsed, and the card then shows a
    /// dash.
    /// </summary>
    private DateTime? _sonraki;
    /// <summary>
    /// Starts as all zeros, so the counter cards show 0 until the first load finishes or when that
    /// load throws.
    /// </summary>
    private (int toplam, int tam, int hatali, int geri) _sayac;
    private bool _calisiyor;                  // "Şimdi çek" sürüyor mu
    private bool _kontrolCalisiyor;           // "Şimdi denetle" sürüyor mu
    /// <summary>
    /// Stays null until the license gate answers; while it is null neither license banner is
    /// rendered.
    /// </summary>
    private LisansBilgisi? _lisans;
    private KurKontrolKaydi? _sonKontrol;
    /// <summary>
    /// When null, the last-check card shows the localized "Setup.Summary.MailOff" text instead of a
    /// time.
    /// </summary>
    private DateTime? _sonrakiKontrol;
    /// <summary>
    /// Starts false, so both action buttons render disabled and the missing-connection warning
    /// shows until YukleAsync has read the connection string.
    /// </summary>
    private bool _logoHazir;
    private ScheduleMode _mode = ScheduleMode.Daily;
    /// <summary>
    /// Paired with _hata, which only picks the alert colour. A load failure in YukleAsync writes
    /// here too, so it can replace the result of the action that just finished.
    /// </summary>
    private string? _mesaj;
    /// <summary>
    /// Null hides the target-date hint under the buttons. It is set only when
    /// Import.ElleHedefAraligi succeeds.
    /// </summary>
    private string? _hedefMetni;              // bugünün hedef tarihi
    private bool _hata;
    /// <summary>
    /// An empty list shows the "Dashboard.NoRates" paragraph in place of the grid.
    /// </summary>
    private IReadOnlyList<KurSatirKaydi> _satirlar = Array.Empty<KurSatirKaydi>();
    /// <summary>
    /// Built once in OnInitializedAsync and passed to the grid on every render.
    /// </summary>
    private List<CalsalorColumn<KurSatirKaydi>> _columns = new();

    // ───────────────────────────── Görünüm ─────────────────────────────
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The integer arguments are fixed sequence numbers that the renderer's diff uses to match
        // frames between renders. Any new call needs its own literal number that is not computed,
        // and the two branches of an if need different numbers, as the spinner and icon calls do.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            // The browser title is composed as the page title, a dash and the application title.
            title.AddContent(2, L["Dashboard.Title"].Value);
            title.AddMarkupContent(3, " — ");
            title.AddContent(4, L["App.Title"].Value);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\r\n\r\n");

        // Sayfa başlığı ve eylem düğmeleri
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "calsalor-page-head mb-3");
        builder.OpenElement(8, "div");
        builder.OpenElement(9, "h1");
        builder.AddAttribute(10, "class", "calsalor-page-title");
        builder.AddMarkupContent(11, "<i class=\"ti ti-layout-dashboard me-2 text-secondary\"></i>");
        builder.AddContent(12, L["Dashboard.Title"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(13, "\r\n        ");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "calsalor-page-sub");
        builder.AddContent(16, L["App.Subtitle"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, "\r\n    ");
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "d-flex flex-column align-items-start align-items-md-end gap-1");
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "d-flex gap-2 flex-wrap");

        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "class", "btn btn-primary");
        // Creating the callback with this as receiver makes the component re-render after
        // SimdiCekAsync completes, on top of the explicit StateHasChanged calls inside it.
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SimdiCekAsync));
        // Disabled while a run or a check is in progress, to prevent a second manual import or
        // both at once from this page, and when no Logo connection is configured.
        builder.AddAttribute(25, "disabled", _calisiyor || _kontrolCalisiyor || !_logoHazir);
        // The tooltip is empty when the connection is set and explains the missing connection when
        // it is not.
        builder.AddAttribute(26, "title", _logoHazir ? "" : L["Dashboard.LogoMissing"].Value);
        // The spinner replaces the icon only while the manual import runs. That state comes either
        // from SimdiCekAsync or from Import.Calisiyor read at load.
        if (_calisiyor)
            builder.AddMarkupContent(27, "<span class=\"spinner-border spinner-border-sm me-1\"></span>");
        else
            builder.AddMarkupContent(28, "<i class=\"bi bi-cloud-download me-1\"></i>");
        builder.AddContent(29, L["Dashboard.RunNow"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(30, "\r\n            ");

        builder.OpenElement(31, "button");
        builder.AddAttribute(32, "class", "btn btn-outline-primary");
        builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, KontrolEtAsync));
        // Uses the same condition as the import button, so starting either action disables both.
        builder.AddAttribute(34, "disabled", _calisiyor || _kontrolCalisiyor || !_logoHazir);
        builder.AddAttribute(35, "title", L["Dashboard.CheckNowHint"].Value);
        if (_kontrolCalisiyor)
            builder.AddMarkupContent(36, "<span class=\"spinner-border spinner-border-sm me-1\"></span>");
        else
            builder.AddMarkupContent(37, "<i class=\"bi bi-clipboard-check me-1\"></i>");
        builder.AddContent(38, L["Dashboard.CheckNow"].Value);
        builder.CloseElement();
        builder.CloseElement();

        // The hint appears only when the manual target range could be computed during the last
        // load.
        if (_hedefMetni is not null)
        {
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "small text-muted");
            builder.AddMarkupContent(41, "<i class=\"bi bi-calendar-check me-1\"></i>");
            // The localized format receives one argument, which is either a single date or a "from
            // – to" range built in YukleAsync.
            builder.AddContent(42, string.Format(L["Dashboard.TargetHint"].Value, _hedefMetni));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(43, "\r\n\r\n");

        // This shared note component is rendered with no parameters on every render, above the
        // warnings.
        builder.OpenComponent<TcmbPolitikaNotu>(44);
        builder.CloseComponent();

        // Logo bağlantısı tanımlı değilse uyarı
        if (!_logoHazir)
        {
            // Shown whenever the connection string is blank or whitespace, with a link to the
            // /ayarlar settings page.
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "alert alert-warning d-flex align-items-center gap-2 mb-3");
            builder.AddAttribute(47, "role", "alert");
            builder.AddMarkupContent(48, "<i class=\"bi bi-exclamation-triangle-fill\"></i>\r\n        ");
            builder.OpenElement(49, "span");
            builder.AddContent(50, L["Dashboard.LogoMissing"].Value);
            builder.AddContent(51, " ");
            builder.OpenElement(52, "a");
            builder.AddAttribute(53, "href", "/ayarlar");
            builder.AddAttribute(54, "class", "alert-link");
            builder.AddContent(55, L["Nav.Settings"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Lisans: geçersizse ya da süresi yaklaşıyorsa uyarı, aksi halde deneme bilgisi
        var lisansUyarisi = _lisans is not null &&
            (!_lisans.Gecerli || _lisans.KalanGun <= (_lisans.Deneme ? 7 : 30));
        // A warning shows when the license is invalid or when few days remain: 7 or fewer for a
        // trial, 30 or fewer otherwise. For example, a trial with 5 days left warns, a paid
        // license with 20 days left warns, and a paid license with 45 days left shows nothing.
        if (lisansUyarisi)
        {
            builder.OpenElement(56, "div");
            // The null-forgiving operator relies on lisansUyarisi being true only when _lisans is
            // not null. A still-valid license near expiry is shown in warning style, and an
            // invalid one in danger style.
            builder.AddAttribute(57, "class", "alert " + (_lisans!.Gecerli ? "alert-warning" : "alert-danger") + " d-flex align-items-center gap-2 mb-3");
            builder.AddAttribute(58, "role", "alert");
            builder.OpenElement(59, "i");
            builder.AddAttribute(60, "class", "bi " + (_lisans.Gecerli ? "bi-hourglass-split" : "bi-x-octagon-fill"));
            builder.CloseElement();
            builder.AddMarkupContent(61, "\r\n        ");
            builder.OpenElement(62, "span");
            builder.OpenElement(63, "strong");
            // The bold label says trial or license depending on the Deneme flag, followed by the
            // gate's own message text.
            builder.AddContent(64, L[_lisans.Deneme ? "Setup.License.Trial" : "Dashboard.License"].Value);
            builder.AddContent(65, ":");
            builder.CloseElement();
            builder.AddContent(66, " ");
            builder.AddContent(67, _lisans.Mesaj);
            builder.AddContent(68, " ");
            builder.OpenElement(69, "a");
            // Links to the /kurulum setup page, where the license is handled.
            builder.AddAttribute(70, "href", "/kurulum");
            builder.AddAttribute(71, "class", "alert-link");
            builder.AddContent(72, L["Nav.Setup"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_lisans is { Deneme: true, Gecerli: true })
        {
            // Reached only for a valid trial with more than 7 days left, because 7 or fewer
            // already matched the warning branch. For example, a trial with 12 days left gets this
            // info bar.
            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "alert alert-info d-flex align-items-center gap-2 mb-3 py-2");
            builder.AddAttribute(75, "role", "status");
            builder.AddMarkupContent(76, "<i class=\"bi bi-hourglass-split\"></i>\r\n        ");
            builder.OpenElement(77, "span");
            builder.OpenElement(78, "strong");
            builder.AddContent(79, L["Setup.License.Trial"].Value);
            builder.AddContent(80, ":");
            builder.CloseElement();
            builder.AddContent(81, " ");
            // The format gets the remaining days and the end date in local time. When BitisUtc is
            // null the second argument is null and string.Format prints it as empty text.
            builder.AddContent(82, string.Format(L["Dashboard.TrialLeft"].Value, _lisans.KalanGun,
                _lisans.BitisUtc?.ToLocalTime().ToString("dd.MM.yyyy")));
            builder.AddMarkupContent(83, " · ");
            builder.OpenElement(84, "a");
            // The quote link opens in a new tab, and rel noopener keeps the new page from reaching
            // this window.
            builder.AddAttribute(85, "href", LisansSabitleri.TeklifUrl);
            builder.AddAttribute(86, "target", "_blank");
            builder.AddAttribute(87, "rel", "noopener");
            builder.AddAttribute(88, "class", "alert-link");
            builder.AddContent(89, L["Setup.License.GetQuote"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // İşlem sonucu mesajı
        if (_mesaj is not null)
        {
            builder.OpenElement(90, "div");
            // Green for success and red when _hata is set. The same box shows the results of both
            // actions and the load errors.
            builder.AddAttribute(91, "class", "alert " + (_hata ? "alert-danger" : "alert-success") + " alert-dismissible py-2 px-3 mb-3 d-flex align-items-center gap-2");
            builder.AddAttribute(92, "role", "alert");
            builder.OpenElement(93, "i");
            builder.AddAttribute(94, "class", "bi " + (_hata ? "bi-x-circle-fill" : "bi-check-circle-fill"));
            builder.CloseElement();
            builder.OpenElement(95, "span");
            builder.AddAttribute(96, "class", "text-break");
            // pre-line keeps the "\n" separators that SimdiCekAsync puts between per-target result
            // lines.
            builder.AddAttribute(97, "style", "white-space:pre-line");
            builder.AddContent(98, _mesaj);
            builder.CloseElement();
            builder.AddMarkupContent(99, "\r\n        ");
            builder.OpenElement(100, "button");
            builder.AddAttribute(101, "type", "button");
            builder.AddAttribute(102, "class", "btn-close btn-sm ms-auto");
            // Clearing _mesaj and letting the callback re-render removes the box. _hata is left as
            // is, and the next message sets it again.
            builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _mesaj = null; }));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(104, "div");
        builder.AddAttribute(105, "class", "row g-3");

        // Son çalışma
        builder.OpenElement(106, "div");
        builder.AddAttribute(107, "class", "col-sm-6 col-xl-3");
        builder.OpenElement(108, "div");
        builder.AddAttribute(109, "class", "card border-0 shadow-sm h-100 calsalor-stat");
        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "class", "card-body p-3 d-flex align-items-center gap-3");
        builder.AddMarkupContent(112, "<div class=\"rounded-3 p-3 bg-primary-subtle\"><i class=\"bi bi-clock-history text-primary fs-4\"></i></div>\r\n                ");
        builder.OpenElement(113, "div");
        builder.OpenElement(114, "div");
        builder.AddAttribute(115, "class", "fw-semibold lh-1 mb-1");
        // The run start is stored in UTC and converted to local time for display.
        builder.AddContent(116, _son is not null ? _son.BaslangicUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm") : "—");
        builder.CloseElement();
        builder.AddMarkupContent(117, "\r\n                    ");
        builder.OpenElement(118, "div");
        builder.AddAttribute(119, "class", "text-muted small");
        builder.AddContent(120, L["Dashboard.LastRun"].Value);
        builder.AddContent(121, " ");
        // The localized status suffix is appended only when a run record exists.
        builder.AddContent(122, _son is null ? "" : "· " + DurumEtiketi(_son));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(123, "\r\n    ");

        // Sonraki çalışma
        builder.OpenElement(124, "div");
        builder.AddAttribute(125, "class", "col-sm-6 col-xl-3");
        builder.OpenElement(126, "div");
        builder.AddAttribute(127, "class", "card border-0 shadow-sm h-100 calsalor-stat");
        builder.OpenElement(128, "div");
        builder.AddAttribute(129, "class", "card-body p-3 d-flex align-items-center gap-3");
        builder.AddMarkupContent(130, "<div class=\"rounded-3 p-3 bg-info-subtle\"><i class=\"bi bi-alarm text-info fs-4\"></i></div>\r\n                ");
        builder.OpenElement(131, "div");
        builder.OpenElement(132, "div");
        builder.AddAttribute(133, "class", "fw-semibold lh-1 mb-1");
        // The value is printed as parsed, with no time-zone conversion, unlike the UTC fields on
        // the other cards.
        builder.AddContent(134, _sonraki.HasValue ? _sonraki.Value.ToString("dd.MM.yyyy HH:mm") : "—");
        builder.CloseElement();
        builder.AddMarkupContent(135, "\r\n                    ");
        builder.OpenElement(136, "div");
        builder.AddAttribute(137, "class", "text-muted small");
        builder.AddContent(138, L["Dashboard.NextRun"].Value);
        builder.AddMarkupContent(139, " · ");
        builder.AddContent(140, ModEtiketi());
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(141, "\r\n    ");

        // Son bülten
        builder.OpenElement(142, "div");
        builder.AddAttribute(143, "class", "col-sm-6 col-xl-3");
        builder.OpenElement(144, "div");
        builder.AddAttribute(145, "class", "card border-0 shadow-sm h-100 calsalor-stat");
        builder.OpenElement(146, "div");
        builder.AddAttribute(147, "class", "card-body p-3 d-flex align-items-center gap-3");
        builder.AddMarkupContent(148, "<div class=\"rounded-3 p-3 bg-success-subtle\"><i class=\"bi bi-calendar-check text-success fs-4\"></i></div>\r\n                ");
        builder.OpenElement(149, "div");
        builder.OpenElement(150, "div");
        builder.AddAttribute(151, "class", "fw-semibold lh-1 mb-1");
        // Shows a dash when there is no run or when the run has no bulletin date.
        builder.AddContent(152, _son?.BultenTarihi?.ToString("dd.MM.yyyy") ?? "—");
        builder.CloseElement();
        builder.AddMarkupContent(153, "\r\n                    ");
        builder.OpenElement(154, "div");
        builder.AddAttribute(155, "class", "text-muted small");
        builder.AddContent(156, L["Dashboard.LastBulletin"].Value);
        builder.AddContent(157, " ");
        // The bulletin number is appended only when the run recorded one.
        builder.AddContent(158, _son?.BultenNo is null ? "" : "· " + _son.BultenNo);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(159, "\r\n    ");

        // Posta durumu
        builder.OpenElement(160, "div");
        builder.AddAttribute(161, "class", "col-sm-6 col-xl-3");
        builder.OpenElement(162, "div");
        builder.AddAttribute(163, "class", "card border-0 shadow-sm h-100 calsalor-stat");
        builder.OpenElement(164, "div");
        builder.AddAttribute(165, "class", "card-body p-3 d-flex align-items-center gap-3");
        builder.AddMarkupContent(166, "<div class=\"rounded-3 p-3 bg-warning-subtle\"><i class=\"bi bi-envelope text-warning fs-4\"></i></div>\r\n                ");
        builder.OpenElement(167, "div");
        builder.OpenElement(168, "div");
        builder.AddAttribute(169, "class", "fw-semibold lh-1 mb-1");
        // Mail status is shown as the raw stored string, not through the localizer.
        builder.AddContent(170, _son is null ? "—" : _son.MailDurumu);
        builder.CloseElement();
        builder.AddMarkupContent(171, "\r\n                    ");
        builder.OpenElement(172, "div");
        builder.AddAttribute(173, "class", "text-muted small");
        builder.AddContent(174, L["Dashboard.MailStatus"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(175, "\r\n\r\n    ");

        // Sayaçlar
        builder.OpenElement(176, "div");
        builder.AddAttribute(177, "class", "col-12");
        builder.OpenElement(178, "div");
        builder.AddAttribute(179, "class", "row g-3");

        builder.OpenElement(180, "div");
        builder.AddAttribute(181, "class", "col-sm-3");
        builder.OpenElement(182, "div");
        builder.AddAttribute(183, "class", "card border-0 shadow-sm");
        builder.OpenElement(184, "div");
        builder.AddAttribute(185, "class", "card-body p-3");
        builder.OpenElement(186, "div");
        builder.AddAttribute(187, "class", "fw-semibold fs-4 lh-1 tabular-nums");
        // The four counters are the fields of the tuple returned by Arsiv.Sayaclar, in the order
        // total, succeeded, failed, rolled back.
        builder.AddContent(188, _sayac.toplam);
        builder.CloseElement();
        builder.OpenElement(189, "div");
        builder.AddAttribute(190, "class", "text-muted small");
        builder.AddContent(191, L["Dashboard.Runs"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(192, "\r\n            ");

        builder.OpenElement(193, "div");
        builder.AddAttribute(194, "class", "col-sm-3");
        builder.OpenElement(195, "div");
        builder.AddAttribute(196, "class", "card border-0 shadow-sm");
        builder.OpenElement(197, "div");
        builder.AddAttribute(198, "class", "card-body p-3");
        builder.OpenElement(199, "div");
        builder.AddAttribute(200, "class", "fw-semibold fs-4 lh-1 tabular-nums text-success");
        builder.AddContent(201, _sayac.tam);
        builder.CloseElement();
        builder.OpenElement(202, "div");
        builder.AddAttribute(203, "class", "text-muted small");
        builder.AddContent(204, L["Dashboard.Succeeded"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(205, "\r\n            ");

        builder.OpenElement(206, "div");
        builder.AddAttribute(207, "class", "col-sm-3");
        builder.OpenElement(208, "div");
        builder.AddAttribute(209, "class", "card border-0 shadow-sm");
        builder.OpenElement(210, "div");
        builder.AddAttribute(211, "class", "card-body p-3");
        builder.OpenElement(212, "div");
        builder.AddAttribute(213, "class", "fw-semibold fs-4 lh-1 tabular-nums text-danger");
        builder.AddContent(214, _sayac.hatali);
        builder.CloseElement();
        builder.OpenElement(215, "div");
        builder.AddAttribute(216, "class", "text-muted small");
        builder.AddContent(217, L["Dashboard.Failed"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(218, "\r\n            ");

        builder.OpenElement(219, "div");
        builder.AddAttribute(220, "class", "col-sm-3");
        builder.OpenElement(221, "div");
        builder.AddAttribute(222, "class", "card border-0 shadow-sm");
        builder.OpenElement(223, "div");
        builder.AddAttribute(224, "class", "card-body p-3");
        builder.OpenElement(225, "div");
        builder.AddAttribute(226, "class", "fw-semibold fs-4 lh-1 tabular-nums text-warning");
        builder.AddContent(227, _sayac.geri);
        builder.CloseElement();
        builder.OpenElement(228, "div");
        builder.AddAttribute(229, "class", "text-muted small");
        builder.AddContent(230, L["Dashboard.RolledBack"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(231, "\r\n\r\n    ");

        // Son denetim
        var kontrolRengi = _sonKontrol is null ? "secondary" : _sonKontrol.Durum == "Tam" ? "success" : "danger";
        // The card border and icon use kontrolRengi: green only for "Tam", red for every other
        // status. The badge below uses a separate yellow colour for statuses other than "Tam" and
        // "Hata", so a check with missing rates has a red border but a yellow badge.
        builder.OpenElement(232, "div");
        builder.AddAttribute(233, "class", "col-12");
        builder.OpenElement(234, "div");
        builder.AddAttribute(235, "class", "card border-0 shadow-sm border-start border-4 border-" + kontrolRengi);
        builder.OpenElement(236, "div");
        builder.AddAttribute(237, "class", "card-body p-3 d-flex align-items-center gap-3 flex-wrap");
        builder.OpenElement(238, "i");
        builder.AddAttribute(239, "class", "bi bi-clipboard-check fs-4 text-" + kontrolRengi);
        builder.CloseElement();
        builder.AddMarkupContent(240, "\r\n                ");
        builder.OpenElement(241, "div");
        builder.OpenElement(242, "div");
        builder.AddAttribute(243, "class", "fw-semibold");
        builder.AddContent(244, L["Dashboard.LastCheck"].Value);
        builder.AddMarkupContent(245, ":\r\n");
        // With no check recorded, only a dash follows the label.
        if (_sonKontrol is null)
        {
            builder.AddMarkupContent(246, "<span class=\"text-muted\">—</span>");
        }
        else
        {
            builder.OpenElement(247, "span");
            builder.AddContent(248, _sonKontrol.BaslangicUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
            builder.AddMarkupContent(249, " · ");
            builder.AddContent(250, L["Runs.Target"].Value);
            builder.AddContent(251, " ");
            builder.AddContent(252, _sonKontrol.HedefTarih.ToString("dd.MM.yyyy"));
            builder.AddMarkupContent(253, " · ");
            builder.CloseElement();
            builder.AddMarkupContent(254, "\r\n                            ");
            builder.OpenElement(255, "span");
            // Badge colour is green for "Tam", red for "Hata" and yellow with dark text for any
            // other status.
            builder.AddAttribute(256, "class", "badge bg-" + (_sonKontrol.Durum == "Tam" ? "success" : _sonKontrol.Durum == "Hata" ? "danger" : "warning text-dark"));
            // KontrolEtiketi turns the status into text and includes the missing count for
            // incomplete checks.
            builder.AddContent(257, KontrolEtiketi(_sonKontrol));
            builder.CloseElement();
            builder.AddMarkupContent(258, "\r\n                            ");
            builder.OpenElement(259, "span");
            builder.AddAttribute(260, "class", "text-muted small ms-2");
            builder.AddContent(261, L["Dashboard.MailStatus"].Value);
            builder.AddContent(262, ": ");
            builder.AddContent(263, _sonKontrol.MailDurumu);
            builder.CloseElement();
        }
        builder.CloseElement();
        // The stored summary is shown only when present, and pre-line keeps its line breaks.
        if (_sonKontrol?.Ozet is not null)
        {
            builder.OpenElement(264, "div");
            builder.AddAttribute(265, "class", "text-muted small");
            builder.AddAttribute(266, "style", "white-space:pre-line");
            builder.AddContent(267, _sonKontrol.Ozet);
            builder.CloseElement();
        }
        builder.OpenElement(268, "div");
        builder.AddAttribute(269, "class", "text-muted small");
        builder.AddContent(270, L["Dashboard.NextCheck"].Value);
        builder.AddContent(271, ": ");
        // When no next check time is stored or it fails to parse, the mail-off label is shown
        // instead.
        builder.AddContent(272, _sonrakiKontrol.HasValue
            ? _sonrakiKontrol.Value.ToString("dd.MM.yyyy HH:mm")
            : L["Setup.Summary.MailOff"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(273, "\r\n\r\n    ");

        // Son kurlar
        builder.OpenElement(274, "div");
        builder.AddAttribute(275, "class", "col-12");
        builder.OpenElement(276, "div");
        builder.AddAttribute(277, "class", "card border-0 shadow-sm");
        builder.OpenElement(278, "div");
        builder.AddAttribute(279, "class", "card-header bg-transparent border-0 pt-3 pb-0 px-3 d-flex align-items-center justify-content-between");
        builder.OpenElement(280, "h2");
        builder.AddAttribute(281, "class", "h6 fw-semibold mb-0");
        builder.AddMarkupContent(282, "<i class=\"bi bi-currency-exchange me-2 text-secondary\"></i>");
        builder.AddContent(283, L["Dashboard.LatestRates"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(284, "\r\n                ");
        builder.OpenElement(285, "a");
        builder.AddAttribute(286, "href", "/kurlar");
        builder.AddAttribute(287, "class", "btn btn-sm btn-outline-secondary");
        builder.AddMarkupContent(288, "<i class=\"bi bi-table me-1\"></i>");
        builder.AddContent(289, L["Nav.Rates"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(290, "\r\n            ");
        builder.OpenElement(291, "div");
        builder.AddAttribute(292, "class", "card-body p-3");
        // The grid is rendered only when there are rows, so it never receives an empty Items list
        // from this page.
        if (_satirlar.Count == 0)
        {
            builder.OpenElement(293, "p");
            builder.AddAttribute(294, "class", "text-muted mb-0");
            builder.AddContent(295, L["Dashboard.NoRates"].Value);
            builder.CloseElement();
        }
        else
        {
            // The grid takes every label as a string parameter, so each one is resolved through
            // the localizer on every render. Grouping is turned off and export is turned on, with
            // the section title used as the export title.
            builder.OpenComponent<CalsalorGrid<KurSatirKaydi>>(296);
            builder.AddComponentParameter(297, "Items", _satirlar);
            builder.AddComponentParameter(298, "Columns", _columns);
            builder.AddComponentParameter(299, "GridKey", "dash-rates");
            builder.AddComponentParameter(300, "EnableGrouping", false);
            builder.AddComponentParameter(301, "EnableExport", true);
            builder.AddComponentParameter(302, "ExportTitle", L["Dashboard.LatestRates"].Value);
            builder.AddComponentParameter(303, "SearchPlaceholder", L["Rates.Search"].Value);
            builder.AddComponentParameter(304, "L_Group", L["Grid.Group"].Value);
            builder.AddComponentParameter(305, "L_Columns", L["Grid.Columns"].Value);
            builder.AddComponentParameter(306, "L_Grouping", L["Grid.Grouping"].Value);
            builder.AddComponentParameter(307, "L_GroupHint", L["Grid.GroupHint"].Value);
            builder.AddComponentParameter(308, "L_GroupChipTitle", L["Grid.GroupChipTitle"].Value);
            builder.AddComponentParameter(309, "L_ExpandAll", L["Grid.ExpandAll"].Value);
            builder.AddComponentParameter(310, "L_CollapseAll", L["Grid.CollapseAll"].Value);
            builder.AddComponentParameter(311, "L_ExcelFlat", L["Grid.ExcelFlat"].Value);
            builder.AddComponentParameter(312, "L_ExcelGrouped", L["Grid.ExcelGrouped"].Value);
            builder.AddComponentParameter(313, "L_Print", L["Grid.Print"].Value);
            builder.AddComponentParameter(314, "L_Records", L["Grid.Records"].Value);
            builder.AddComponentParameter(315, "L_Filter", L["Grid.Filter"].Value);
            builder.AddComponentParameter(316, "L_GrandTotal", L["Grid.GrandTotal"].Value);
            builder.AddComponentParameter(317, "L_All", L["Grid.All"].Value);
            builder.AddComponentParameter(318, "L_Empty", L["Grid.Empty"].Value);
            builder.AddComponentParameter(319, "L_SetFilter", L["Grid.SetFilter"].Value);
            builder.AddComponentParameter(320, "L_DateFrom", L["Grid.DateFrom"].Value);
            builder.AddComponentParameter(321, "L_DateTo", L["Grid.DateTo"].Value);
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    // ───────────────────────────── Yükleme ─────────────────────────────
    protected override async Task OnInitializedAsync()
    {
        // Columns are built before loading, with dateVisible set to false, and are kept for the
        // life of the page.
        _columns = RateColumns.Build(L, dateVisible: false);
        // The first await inside YukleAsync is the license call. The page can therefore render
        // once with archive data but no license banner, and it renders again when the call
        // completes.
        await YukleAsync();
    }

    // ───────────────────────────── Veri ─────────────────────────────
    private async Task YukleAsync()
    {
        // Any exception from the archive, settings or license calls ends this block. Fields
        // assigned before the failing call keep their new values, and later ones keep whatever
        // they held before.
        try
        {
            _son = Arsiv.SonCalisma();
            _sayac = Arsiv.Sayaclar();
            _satirlar = Arsiv.SonBultenSatirlari();
            var ayarlar = Ayarlar.Oku();
            // Only a blank or whitespace connection string counts as missing. The string itself is
            // not tested here.
            _logoHazir = !string.IsNullOrWhiteSpace(ayarlar.LogoConnectionString);
            _mode = ayarlar.Mode;
            // An empty default makes TryParse fail, so a missing key ends up as null rather than
            // as an error.
            var next = Settings.GetString("Schedule.NextRunLocal", "");
            // RoundtripKind keeps the Kind implied by the stored text instead of converting it, so
            // the value prints as it was written.
            _sonraki = DateTime.TryParse(next, null, System.Globalization.DateTimeStyles.RoundtripKind, out var d)
                ? d : null;

            // Denetim: en son denetim ve sıradaki denetim.
            var nextKontrol = Settings.GetString("Kontrol.NextRunLocal", "");
            _sonrakiKontrol = DateTime.TryParse(nextKontrol, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var kd) ? kd : null;
            _sonKontrol = Arsiv.SonKontrol();

            // Lisans: deneme süresi / süresi dolmuş uyarısı.
            _lisans = await Lisans.GetStateAsync();
        }
        catch (Exception ex)
        {
            // Only the message is kept. The exception replaces any action result that was set just
            // before this load.
            _mesaj = ex.Message;
            _hata = true;
        }

        // Elle çekimin hedef tarih aralığı.
        try
        {
            // This runs in its own try so that a failure in computing the range cannot hide the
            // data loaded above. When from and to are the same day one date is printed; otherwise
            // the text is "from – to" with an en dash.
            var (from, to) = Import.ElleHedefAraligi();
            _hedefMetni = from == to
                ? from.ToString("dd.MM.yyyy")
                : $"{from:dd.MM.yyyy} – {to:dd.MM.yyyy}";
        }
        catch
        {
            // Any exception is swallowed, and the hint under the buttons is simply hidden.
            _hedefMetni = null;
        }

        // The busy flag is copied from the service at each load. An import that is already running
        // when the page opens therefore shows the spinner and disables both buttons.
        _calisiyor = Import.Calisiyor;
    }

    /// <summary>Bugünün hedef günü için denetimi çalıştırır; tetikleyen kullanıcıyı iletir.</summary>
    private async Task KontrolEtAsync()
    {
        // The old message is cleared and the busy flag is set before the forced render, so the
        // spinner shows and both buttons are disabled while the check awaits.
        _mesaj = null;
        _kontrolCalisiyor = true;
        StateHasChanged();
        try
        {
            // The name may be null and is passed on as is.
            var kim = (await AuthStateTask).User.Identity?.Name;
            // The target day is derived from the current settings at local time now, the same rule
            // the scheduled check would apply.
            var tarih = Ayarlar.Oku().HedefGun(DateTime.Now);
            // CancellationToken.None means leaving the page does not cancel the check.
            var sonuc = await Kontrol.CalistirAsync(tarih, kim, CancellationToken.None);
            // Any status other than "Tam" is styled as an error, including a check that found
            // missing rates.
            _hata = sonuc.Durum != "Tam";
            // An error text takes priority. Otherwise the message reports the target date, then
            // either OK or the number of missing rates from sonuc.Logo.EksikSayisi, then the mail
            // status.
            _mesaj = sonuc.Hata is not null
                ? L["Dashboard.CheckFail"].Value + ": " + sonuc.Hata
                : string.Format(L["Dashboard.CheckDone"].Value, tarih.ToString("dd.MM.yyyy"),
                    sonuc.Tam ? L["Dashboard.CheckOk"].Value
                              : string.Format(L["Dashboard.CheckMissing"].Value, sonuc.Logo.EksikSayisi),
                    sonuc.MailDurumu);
        }
        catch (Exception ex)
        {
            _hata = true;
            _mesaj = ex.Message;
        }
        finally
        {
            // The flag is cleared before reloading so the render after the reload shows the
            // buttons enabled. The reload also brings in the new check record.
            _kontrolCalisiyor = false;
            await YukleAsync();
        }
    }

    /// <summary>
    /// Maps "Tam" to OK and "Hata" to the failed label. Every other status is shown as the
    /// missing-count text using k.EksikSayisi.
    /// </summary>
    private string KontrolEtiketi(KurKontrolKaydi k) => k.Durum switch
    {
        "Tam" => L["Dashboard.CheckOk"].Value,
        "Hata" => L["Runs.Status.Failed"].Value,
        _ => string.Format(L["Dashboard.CheckMissing"].Value, k.EksikSayisi)
    };

    /// <summary>"Şimdi çek": elle çekimi çalıştırır ve her hedef tarihin sonucunu özetler.</summary>
    private async Task SimdiCekAsync()
    {
        // As in KontrolEtAsync, the forced render shows the spinner and disables both buttons
        // before the import is awaited.
        _mesaj = null;
        _calisiyor = true;
        StateHasChanged();

        try
        {
            // Kimliği istemci parametresinden değil, doğrulanmış oturumdan alırız.
            var kim = (await AuthStateTask).User.Identity?.Name;
            // Returns one result per target date in the manual range.
            var sonuclar = await Import.ElleCalistirAsync(kim, CancellationToken.None);
            // An empty result list or any failed target marks the whole message as an error. For
            // example, two targets with one failure give a red box that holds both lines.
            _hata = sonuclar.Count == 0 || sonuclar.Any(s => !s.Basarili);
            // Each result becomes one line, and the lines are joined with "\n" so the pre-line
            // span shows them one under another.
            _mesaj = string.Join("\n", sonuclar.Select(r =>
            {
                // Every line starts with its target date so the user can tell the results apart.
                var p = $"{r.Istek.HedefTarih:dd.MM.yyyy} — ";
                // A failed target shows the localized failure text and the error from its summary.
                if (!r.Basarili) return p + L["Dashboard.RunFail"].Value + ": " + r.Ozet.Hata;
                // The success format takes seven arguments in order: bulletin date, company count,
                // added, updated, skipped, mail status, completed. A null bulletin date is printed
                // as empty text.
                return p + string.Format(L["Dashboard.RunOk"].Value,
                    r.Ozet.BultenTarihi?.ToString("dd.MM.yyyy"),
                    r.Ozet.FirmaSayisi, r.Ozet.Eklenen, r.Ozet.Guncellenen, r.Ozet.Atlanan,
                    r.MailDurumu, r.Ozet.Tamamlanan);
            }));
        }
        catch (Exception ex)
        {
            _hata = true;
            _mesaj = ex.Message;
        }
        finally
        {
            // The flag is cleared before reloading, and YukleAsync then reads Import.Calisiyor
            // again, which can set it back if the service still reports a run.
            _calisiyor = false;
            await YukleAsync();
        }
    }

    /// <summary>
    /// The run's detailed status is turned into a resource key by CalismaDurumu.Anahtar, and that
    /// key is looked up in the localizer.
    /// </summary>
    private string DurumEtiketi(KurCalismaKaydi c) =>
        L[CalismaDurumu.Anahtar(c.DurumAyrinti)].Value;

    /// <summary>
    /// Any mode other than Daily is labelled as interval mode.
    /// </summary>
    private string ModEtiketi() =>
        _mode == ScheduleMode.Daily ? L["Settings.Mode.Daily"].Value : L["Settings.Mode.Interval"].Value;
}
