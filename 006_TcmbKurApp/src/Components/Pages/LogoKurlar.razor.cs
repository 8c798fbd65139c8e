/*
 * Renders a page that compares daily exchange-rate rows recorded in Logo tables against the rates
 * they are expected to hold, shows them in a grid with a status summary, and opens a detail dialog
 * per row. OnInitializedAsync builds the columns, reads the firm list and calls YukleAsync.
 * YukleAsync loads rows, summary, warnings and the common-table decision for the chosen date range
 * and scope, then Suz narrows the rows to what the grid shows. From the toolbar,
 * DefteriTamamlaAsync previews missing ledger entries, asks for confirmation, writes them and
 * reloads. In the detail dialog, the learning section uses a time window and the learning service
 * to find, save or forget a table id for the row's ledger table.
 */
using Calsalor.Blazor;
using Calsalor.Blazor.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using TcmbKur.App.Components.Shared;
using TcmbKur.App.Resources;
using TcmbKur.App.Services;
using TcmbKur.Core.Kur;
using TcmbKur.Core.Logo;

namespace TcmbKur.App.Components.Pages;

/// <summary>
/// Logo KUR — Logo'daki günlük kurlar TCMB kurlarıyla kıyaslanır.
///
/// Kıyas verisi <see cref="LogoKurGorunumService"/> ile okunur; eksik defter
/// kayıtları onaydan sonra <see cref="LogoDefterTamamlamaService"/> ile tamamlanır.
/// </summary>
[Authorize]
[Route("/logo-kurlar")]
public class LogoKurlar : ComponentBase
{
    /// <summary>
    /// Every date and number shown with this culture uses Turkish separators, so a rate of 34.5 is
    /// displayed as "34,5".
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr =
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// These are filled by the component's dependency injection before any lifecycle method runs,
    /// so the null-forgiving initialisers are never read.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private LogoTabloIdOgrenmeService Ogrenme { get; set; } = null!;
    [Inject] private LogoDefterTamamlamaService DefterTamamlama { get; set; } = null!;
    [Inject] private LogoKurGorunumService Gorunum { get; set; } = null!;
    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = null!;
    [Inject] private ICalsalorMarkaBaglami Marka { get; set; } = null!;

    /// <summary>
    /// This is optional. When no CalsalorConfirm cascades down, both confirmation paths fall back
    /// to the browser's confirm() through JS.
    /// </summary>
    [CascadingParameter] private CalsalorConfirm? Confirm { get; set; }

    /// <summary>
    /// Holds the full result of the last load. _gosterilen is derived from it by Suz and is the
    /// only list handed to the grid, so the "only issues" toggle filters in memory without
    /// reloading.
    /// </summary>
    private IReadOnlyList<LogoKurKiyasSatiri> _satirlar = Array.Empty<LogoKurKiyasSatiri>();
    private IReadOnlyList<LogoKurKiyasSatiri> _gosterilen = Array.Empty<LogoKurKiyasSatiri>();
    private IReadOnlyList<LogoKurTablosu> _firmalar = Array.Empty<LogoKurTablosu>();
    private IReadOnlyList<string> _uyarilar = Array.Empty<string>();
    /// <summary>
    /// Starts with all counts at zero, and YukleAsync sets it back to zero when a load fails, so
    /// the badges never show counts left over from a failed load.
    /// </summary>
    private LogoKurOzet _ozet = new(0, 0, 0, 0, 0, 0);
    /// <summary>
    /// Rebuilt by Kolonlar. The slot column titles embed the rate source names from _eslestirme, so
    /// the list has to be rebuilt whenever a load returns a different mapping.
    /// </summary>
    private List<CalsalorColumn<LogoKurKiyasSatiri>> _columns = new();
    private CalsalorAralik _aralik = CalsalorAralik.BuYil;
    /// <summary>
    /// Takes one of the fixed option values "genel", "ayar" and "tum", or a firm number as text.
    /// LogoKurKapsam.Coz turns it, together with _ortakSecim, into the load scope.
    /// </summary>
    private string _firmaSecim = "genel";
    private OrtakTabloSecimi _ortakSecim = OrtakTabloSecimi.Otomatik;
    /// <summary>
    /// This starts with an automatic choice and an unknown source. Because of that, the
    /// unknown-source hint in BuildRenderTree is shown until the first load replaces this value
    /// with gorunum.Ortak.
    /// </summary>
    private LogoOrtakKarar _ortak = new(true, LogoKurKaynagi.Bilinmiyor, null, OrtakTabloSecimi.Otomatik);
    private KurEslestirme _eslestirme = KurEslestirme.Varsayilan;
    /// <summary>
    /// _detay keeps the last clicked row even after the dialog closes. Only _detayAcik controls
    /// whether the dialog is open, and closing it clears just that flag.
    /// </summary>
    private LogoKurKiyasSatiri? _detay;
    private bool _detayAcik;
    private bool _yalnizSorunlu;
    private bool _loading;
    private bool _hata;
    /// <summary>
    /// This is true while DefteriTamamlaAsync runs, including the reload it may trigger. It
    /// disables the backfill button and swaps its icon, so a second run cannot start during the
    /// first.
    /// </summary>
    private bool _defterCalisiyor;
    private string? _mesaj;

    /// <summary>Öğrenme zaman penceresinin başlangıcı; boşsa pencere kapalı.</summary>
    private DateTime? _ogrenBaslangic;

    /// <summary>Bulunan, ayırt edilemeyen ya da çakışan aday; elle kayıtlı kimlik burada tutulmaz.</summary>
    private LogoTabloIdOgrenmeSonucu? _ogrenSonuc;
    /// <summary>
    /// The learning section shows this message and _ogrenHata in its own area, separate from the
    /// page-level _mesaj/_hata alert.
    /// </summary>
    private string? _ogrenMesaj;
    private bool _ogrenHata;
    private bool _ogrenCalisiyor;

    /// <summary>
    /// The render tree is written by hand. Each call site uses a fixed sequence number, and inside
    /// loops the same numbers repeat for each item, which is how Blazor matches elements between
    /// renders. When adding elements, use new numbers that are not already taken rather than
    /// renumbering existing ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenComponent<PageTitle>(0);
        b.AddAttribute(1, "ChildContent", (RenderFragment)(t =>
        {
            t.AddContent(2, L["Nav.LogoRates"].Value);
            t.AddContent(3, " — ");
            t.AddContent(4, L["App.Title"].Value);
        }));
        b.CloseComponent();

        b.OpenElement(5, "div");
        b.AddAttribute(6, "class", "calsalor-dock");

        // Sayfa başlığı
        b.OpenElement(7, "div");
        b.AddAttribute(8, "class", "calsalor-page-head mb-3");
        b.OpenElement(9, "div");
        b.OpenElement(10, "h1");
        b.AddAttribute(11, "class", "calsalor-page-title");
        b.AddMarkupContent(12, "<i class=\"ti ti-database-search me-2 text-secondary\"></i>");
        b.AddContent(13, L["LogoRates.Title"].Value);
        b.CloseElement();
        b.OpenElement(14, "div");
        b.AddAttribute(15, "class", "calsalor-page-sub");
        b.AddContent(16, L["LogoRates.Subtitle"].Value);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // The close button only clears _mesaj. Because the callback is created on this component,
        // the page re-renders and the alert disappears.
        if (_mesaj is not null)
        {
            b.OpenElement(17, "div");
            b.AddAttribute(18, "class", "alert " + (_hata ? "alert-danger" : "alert-success")
                + " alert-dismissible py-2 px-3 mb-3 d-flex align-items-center gap-2");
            b.AddAttribute(19, "role", "alert");
            b.OpenElement(20, "i");
            b.AddAttribute(21, "class", "bi " + (_hata ? "bi-x-circle-fill" : "bi-check-circle-fill"));
            b.CloseElement();
            b.OpenElement(22, "span");
            b.AddAttribute(23, "class", "text-break");
            b.AddAttribute(24, "style", "white-space:pre-line");
            b.AddContent(25, _mesaj);
            b.CloseElement();
            b.OpenElement(26, "button");
            b.AddAttribute(27, "type", "button");
            b.AddAttribute(28, "class", "btn-close btn-sm ms-auto");
            b.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _mesaj = null; }));
            b.CloseElement();
            b.CloseElement();
        }

        // These are the warnings returned by the last successful load. A failed load does not
        // clear them.
        foreach (var uyari in _uyarilar)
        {
            b.OpenElement(30, "div");
            b.AddAttribute(31, "class", "alert alert-warning py-2 px-3 mb-2 small d-flex align-items-center gap-2");
            b.AddMarkupContent(32, "<i class=\"bi bi-exclamation-triangle-fill\"></i>");
            b.AddContent(33, uyari);
            b.CloseElement();
        }

        // Filtre kartı
        b.OpenElement(34, "div");
        b.AddAttribute(35, "class", "card calsalor-card mb-3");
        b.OpenElement(36, "div");
        b.AddAttribute(37, "class", "card-body py-2 px-3 d-flex flex-wrap align-items-center gap-3");

        // Firma seçimi
        b.OpenElement(38, "div");
        b.AddAttribute(39, "class", "d-flex align-items-center gap-2");
        b.OpenElement(40, "label");
        b.AddAttribute(41, "class", "form-label mb-0 small text-muted");
        b.AddAttribute(42, "for", "lk-firma");
        b.AddContent(43, L["LogoRates.Firm"].Value);
        b.CloseElement();
        b.OpenElement(44, "select");
        b.AddAttribute(45, "id", "lk-firma");
        b.AddAttribute(46, "class", "form-select form-select-sm");
        b.AddAttribute(47, "style", "min-width:220px");
        // The select is kept in sync by hand: its value comes from _firmaSecim, and every change
        // reloads through FirmaDegisti. The select is disabled while a load runs, so loads do not
        // overlap.
        b.AddAttribute(48, "value", _firmaSecim);
        b.AddAttribute(49, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, FirmaDegisti));
        b.AddAttribute(50, "disabled", _loading);
        b.OpenElement(51, "option");
        b.AddAttribute(52, "value", "genel");
        b.AddContent(53, L["LogoRates.Common"].Value);
        b.CloseElement();
        b.OpenElement(54, "option");
        b.AddAttribute(55, "value", "ayar");
        b.AddContent(56, L["LogoRates.Firms.Configured"].Value);
        b.CloseElement();
        b.OpenElement(57, "option");
        b.AddAttribute(58, "value", "tum");
        b.AddContent(59, L["LogoRates.Firms.All"].Value);
        b.CloseElement();
        foreach (var firma in _firmalar)
        {
            b.OpenElement(60, "option");
            // The firm number is the option value, and FirmaDegisti receives it back as text. The
            // label pads it to three digits, so firm 5 is shown as "005 — name".
            b.AddAttribute(61, "value", firma.FirmNr);
            b.AddContent(62, firma.FirmNr.ToString("000"));
            b.AddContent(63, " — ");
            b.AddContent(64, firma.Ad);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();

        // Ortak (günlük) tablo seçimi
        b.OpenElement(65, "div");
        b.AddAttribute(66, "class", "d-flex align-items-center gap-2");
        // A null title leaves the attribute out of the markup, so the lock hint appears only when
        // the current scope is restricted to the common table.
        b.AddAttribute(67, "title", YalnizOrtak ? L["LogoRates.Common.LockedHint"].Value : null);
        b.OpenElement(68, "label");
        b.AddAttribute(69, "class", "form-label mb-0 small text-muted");
        b.AddAttribute(70, "for", "lk-daily");
        b.AddContent(71, L["LogoRates.Daily"].Value);
        b.CloseElement();
        b.OpenElement(72, "select");
        b.AddAttribute(73, "id", "lk-daily");
        b.AddAttribute(74, "class", "form-select form-select-sm");
        b.AddAttribute(75, "style", "min-width:180px");
        // Enum values are rendered as their names. DailyDegisti parses those same names back with
        // Enum.TryParse, so the option values and the parser must keep using the enum members.
        b.AddAttribute(76, "value", _ortakSecim);
        b.AddAttribute(77, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, DailyDegisti));
        // When YalnizOrtak is true, the daily-table choice has no effect on the scope, so the
        // select is locked. Its tooltip on the surrounding div explains why.
        b.AddAttribute(78, "disabled", _loading || YalnizOrtak);
        b.OpenElement(79, "option");
        b.AddAttribute(80, "value", OrtakTabloSecimi.Otomatik);
        b.AddContent(81, L["LogoRates.Common.Auto"].Value);
        b.CloseElement();
        b.OpenElement(82, "option");
        b.AddAttribute(83, "value", OrtakTabloSecimi.Goster);
        b.AddContent(84, L["LogoRates.Common.Show"].Value);
        b.CloseElement();
        b.OpenElement(85, "option");
        b.AddAttribute(86, "value", OrtakTabloSecimi.Gizle);
        b.AddContent(87, L["LogoRates.Common.Hide"].Value);
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(88, "span");
        // The badge reports the decision from the last load. OrtakRenk gives the colour,
        // OrtakBaslik the source column tooltip and OrtakEtiket the text, and the eye icon
        // reflects whether the common table was included.
        b.AddAttribute(89, "class", "badge " + OrtakRenk());
        b.AddAttribute(90, "title", OrtakBaslik());
        b.OpenElement(91, "i");
        b.AddAttribute(92, "class", "bi " + (_ortak.Dahil ? "bi-eye" : "bi-eye-slash") + " me-1");
        b.CloseElement();
        b.AddContent(93, OrtakEtiket());
        b.CloseElement();
        b.CloseElement();

        // Yalnız sorunlular
        b.OpenElement(94, "div");
        b.AddAttribute(95, "class", "form-check form-switch mb-0");
        b.OpenElement(96, "input");
        b.AddAttribute(97, "class", "form-check-input");
        b.AddAttribute(98, "type", "checkbox");
        b.AddAttribute(99, "id", "lk-sorunlu");
        // SorunluDegisti is synchronous and only calls Suz, so switching this on or off never
        // queries again.
        b.AddAttribute(100, "checked", _yalnizSorunlu);
        b.AddAttribute(101, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SorunluDegisti));
        b.AddAttribute(102, "disabled", _loading);
        b.CloseElement();
        b.OpenElement(103, "label");
        b.AddAttribute(104, "class", "form-check-label small");
        b.AddAttribute(105, "for", "lk-sorunlu");
        b.AddContent(106, L["LogoRates.OnlyIssues"].Value);
        b.CloseElement();
        b.CloseElement();

        // Durum özeti
        b.OpenElement(107, "div");
        b.AddAttribute(108, "class", "ms-auto d-flex flex-wrap align-items-center gap-2 small");
        // Each tuple pairs a badge colour, a localization key and a count from _ozet. The colours
        // here match what Renk gives for the same statuses in the grid and dialog.
        foreach (var (renk, anahtar, sayi) in new[]
        {
            ("bg-success-subtle text-success", "LogoRates.Status.Written", _ozet.Yazilmis),
            ("bg-warning-subtle text-warning-emphasis", "LogoRates.Status.Different", _ozet.DegerFarkli),
            ("bg-danger-subtle text-danger", "LogoRates.Status.Missing", _ozet.Yazilmamis),
            ("bg-secondary-subtle text-secondary", "LogoRates.Status.NotInArchive", _ozet.ArsivdeYok),
            ("bg-info-subtle text-info", "LogoRates.Status.Undefined", _ozet.Tanimsiz),
        })
        {
            b.OpenElement(109, "span");
            b.AddAttribute(110, "class", "badge " + renk);
            b.AddContent(111, L[anahtar].Value);
            b.AddContent(112, ": ");
            b.AddContent(113, sayi);
            b.CloseElement();
        }
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();

        // This is shown only when the automatic choice could not tell where the daily rates come
        // from, so the user knows to pick Show or Hide manually.
        if (_ortak.Secim == OrtakTabloSecimi.Otomatik && _ortak.Kaynak == LogoKurKaynagi.Bilinmiyor)
        {
            b.OpenElement(114, "div");
            b.AddAttribute(115, "class", "alert alert-info py-2 px-3 mb-3 small d-flex align-items-center gap-2");
            b.AddMarkupContent(116, "<i class=\"bi bi-info-circle-fill\"></i>");
            b.AddContent(117, L["LogoRates.Common.UnknownHint"].Value);
            b.CloseElement();
        }

        // While loading, the spinner replaces the whole grid, including its toolbar. The range
        // chips and buttons are therefore out of reach until the load finishes.
        if (_loading)
        {
            b.OpenElement(118, "div");
            b.AddAttribute(119, "class", "text-center py-4 text-muted");
            b.AddMarkupContent(120, "<div class=\"spinner-border spinner-border-sm me-2\" role=\"status\"></div>");
            b.AddContent(121, L["Common.Loading"].Value);
            b.CloseElement();
        }
        else
        {
            // The grid receives the filtered _gosterilen list, not _satirlar. A row click opens
            // the detail dialog through Detay.
            b.OpenComponent<CalsalorGrid<LogoKurKiyasSatiri>>(122);
            b.AddComponentParameter(123, "Items", _gosterilen);
            b.AddComponentParameter(124, "Columns", _columns);
            b.AddComponentParameter(125, "GridKey", "logo-kurlar");
            b.AddComponentParameter(126, "EnableGrouping", true);
            b.AddComponentParameter(127, "EnableExport", true);
            b.AddComponentParameter(128, "Fill", true);
            b.AddComponentParameter(129, "OnRowClick", EventCallback.Factory.Create<LogoKurKiyasSatiri>(this, Detay));
            b.AddComponentParameter(130, "ExportTitle", L["LogoRates.Title"].Value);
            b.AddComponentParameter(131, "SearchPlaceholder", L["LogoRates.Search"].Value);
            b.AddComponentParameter(132, "L_Group", L["Grid.Group"].Value);
            b.AddComponentParameter(133, "L_Columns", L["Grid.Columns"].Value);
            b.AddComponentParameter(134, "L_Grouping", L["Grid.Grouping"].Value);
            b.AddComponentParameter(135, "L_GroupHint", L["Grid.GroupHint"].Value);
            b.AddComponentParameter(136, "L_GroupChipTitle", L["Grid.GroupChipTitle"].Value);
            b.AddComponentParameter(137, "L_ExpandAll", L["Grid.ExpandAll"].Value);
            b.AddComponentParameter(138, "L_CollapseAll", L["Grid.CollapseAll"].Value);
            b.AddComponentParameter(139, "L_ExcelFlat", L["Grid.ExcelFlat"].Value);
            b.AddComponentParameter(140, "L_ExcelGrouped", L["Grid.ExcelGrouped"].Value);
            b.AddComponentParameter(141, "L_Print", L["Grid.Print"].Value);
            b.AddComponentParameter(142, "L_Records", L["Grid.Records"].Value);
            b.AddComponentParameter(143, "L_Filter", L["Grid.Filter"].Value);
            b.AddComponentParameter(144, "L_GrandTotal", L["Grid.GrandTotal"].Value);
            b.AddComponentParameter(145, "L_All", L["Grid.All"].Value);
            b.AddComponentParameter(146, "L_Empty", L["Grid.Empty"].Value);
            b.AddComponentParameter(147, "L_SetFilter", L["Grid.SetFilter"].Value);
            b.AddComponentParameter(148, "L_DateFrom", L["Grid.DateFrom"].Value);
            b.AddComponentParameter(149, "L_DateTo", L["Grid.DateTo"].Value);
            // ToolbarExtra is a RenderFragment parameter, so it is added with AddAttribute. Its
            // sequence numbers belong to the fragment's own builder t.
            b.AddAttribute(150, "ToolbarExtra", (RenderFragment)(t =>
            {
                // The range chips use the same storage key as the grid. A range change calls
                // AralikDegisti, which reloads.
                t.OpenComponent<CalsalorAralikCipleri>(151);
                t.AddComponentParameter(152, "Value", _aralik);
                t.AddComponentParameter(153, "ValueChanged", EventCallback.Factory.Create<CalsalorAralik>(this, AralikDegisti));
                t.AddComponentParameter(154, "StorageKey", "logo-kurlar");
                t.AddComponentParameter(155, "Disabled", _loading);
                t.AddComponentParameter(156, "Etiketler", CalsalorAralikEtiketleri.Coz(L));
                t.CloseComponent();

                t.OpenElement(157, "button");
                t.AddAttribute(158, "class", "btn btn-sm btn-outline-secondary");
                // Refresh calls YukleAsync directly and keeps the current range, firm and
                // daily-table choices.
                t.AddAttribute(159, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, YukleAsync));
                t.AddAttribute(160, "title", L["Common.Refresh"].Value);
                t.AddAttribute(161, "disabled", _loading);
                t.AddMarkupContent(162, "<i class=\"bi bi-arrow-clockwise me-1\"></i>");
                t.AddContent(163, L["Common.Refresh"].Value);
                t.CloseElement();

                t.OpenElement(164, "button");
                t.AddAttribute(165, "class", "btn btn-sm btn-outline-primary");
                t.AddAttribute(166, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DefteriTamamlaAsync));
                t.AddAttribute(167, "title", L["LogoRates.Backfill.Hint"].Value);
                // The button stays disabled during a page load as well as during a backfill run,
                // because a backfill can itself trigger YukleAsync.
                t.AddAttribute(168, "disabled", _loading || _defterCalisiyor);
                t.OpenElement(169, "i");
                t.AddAttribute(170, "class", "bi " + (_defterCalisiyor ? "bi-hourglass-split" : "bi-pencil-square") + " me-1");
                t.CloseElement();
                t.AddContent(171, L["LogoRates.Backfill"].Value);
                t.CloseElement();
            }));
            b.CloseComponent();
        }

        b.OpenElement(172, "div");
        b.AddAttribute(173, "class", "calsalor-hint text-muted small mt-2");
        b.AddMarkupContent(174, "<i class=\"bi bi-hand-index me-1\"></i>");
        b.AddContent(175, L["LogoRates.Detail.Hint"].Value);
        b.CloseElement();
        b.OpenElement(176, "div");
        b.AddAttribute(177, "class", "calsalor-hint text-muted small mt-1");
        b.AddMarkupContent(178, "<i class=\"bi bi-calendar-event me-1\"></i>");
        b.AddContent(179, L["LogoRates.DateHint"].Value);
        b.CloseElement();
        b.OpenElement(180, "div");
        b.AddAttribute(181, "class", "calsalor-hint text-muted small mt-1");
        b.AddMarkupContent(182, "<i class=\"bi bi-info-circle me-1\"></i>");
        b.AddContent(183, L["LogoRates.Hint"].Value);
        b.CloseElement();

        b.CloseElement();

        // The modal is always part of the tree, and Open decides whether it shows. DetayCiz
        // returns nothing when no row has been picked yet, so the empty modal is harmless.
        b.OpenComponent<CalsalorModal>(184);
        b.AddComponentParameter(185, "Open", _detayAcik);
        b.AddComponentParameter(186, "Title", DetayBaslik());
        b.AddComponentParameter(187, "Width", "min(680px,94vw)");
        // Closing only hides the dialog. _detay and the learning state stay until the next row
        // click resets them in Detay.
        b.AddComponentParameter(188, "OnClose", EventCallback.Factory.Create(this, () => { _detayAcik = false; }));
        b.AddComponentParameter(189, "L_Close", L["Common.Close"].Value);
        b.AddAttribute(190, "ChildContent", (RenderFragment)DetayCiz);
        b.CloseComponent();
    }

    /// <summary>Detay penceresinin içeriği: satır, değerler, denetim ve tablo kimliği öğrenme.</summary>
    private void DetayCiz(RenderTreeBuilder b)
    {
        // The method reads the field once into a local, so every section below describes the same
        // row.
        var d = _detay;
        if (d is null) return;

        // Bolum and Terim each use three consecutive sequence numbers, seq to seq+2. Callers
        // therefore move on by three, as with Bolum(203) followed by OpenElement(206).
        void Bolum(int seq, string metin)
        {
            b.OpenElement(seq, "div");
            b.AddAttribute(seq + 1, "class", "text-muted small fw-semibold mb-1");
            b.AddContent(seq + 2, metin);
            b.CloseElement();
        }

        void Terim(int seq, string metin)
        {
            b.OpenElement(seq, "dt");
            b.AddAttribute(seq + 1, "class", "col-4 fw-normal text-muted");
            b.AddContent(seq + 2, metin);
            b.CloseElement();
        }

        b.OpenElement(200, "div");
        b.AddAttribute(201, "class", "d-flex flex-column gap-3");

        // Satır
        b.OpenElement(202, "div");
        Bolum(203, L["LogoRates.Detail.Row"]);
        b.OpenElement(206, "dl");
        b.AddAttribute(207, "class", "row row-cols-2 mb-0 small");
        Terim(208, L["LogoRates.Date"]);
        b.OpenElement(211, "dd");
        b.AddAttribute(212, "class", "col-8 mb-1");
        b.AddContent(213, d.Tarih.ToString("dd.MM.yyyy"));
        b.CloseElement();
        Terim(214, L["Rates.BulletinDate"]);
        b.OpenElement(217, "dd");
        b.AddAttribute(218, "class", "col-8 mb-1");
        // A row with no bulletin date shows "—" instead of an empty cell.
        b.AddContent(219, d.BultenTarihi?.ToString("dd.MM.yyyy") ?? "—");
        b.CloseElement();
        Terim(220, L["Runs.Firm"]);
        b.OpenElement(223, "dd");
        b.AddAttribute(224, "class", "col-8 mb-1");
        b.AddContent(225, Firma(d));
        b.AddContent(226, " ");
        b.OpenElement(227, "span");
        b.AddAttribute(228, "class", "font-monospace text-muted small");
        // The raw table name sits next to the firm label. For FirmNr 0, Firma shows only the
        // common label, so this is the only place the actual table appears.
        b.AddContent(229, d.Tablo);
        b.CloseElement();
        b.CloseElement();
        Terim(230, L["Rates.Code"]);
        b.OpenElement(233, "dd");
        b.AddAttribute(234, "class", "col-8 mb-1 fw-semibold");
        b.AddContent(235, d.Kod);
        // The CRTYPE suffix is added only when the row has a CrType value.
        if (d.CrType is { } crType)
        {
            b.OpenElement(236, "span");
            b.AddAttribute(237, "class", "text-muted fw-normal");
            b.AddContent(238, "· CRTYPE ");
            b.AddContent(239, crType);
            b.CloseElement();
        }
        b.CloseElement();
        Terim(240, L["LogoRates.Status"]);
        b.OpenElement(243, "dd");
        b.AddAttribute(244, "class", "col-8 mb-0");
        b.OpenElement(245, "span");
        // Renk returns a class suffix without the "bg-" prefix. For a Yazilmis row the result is
        // "badge bg-success-subtle text-success".
        b.AddAttribute(246, "class", "badge bg-" + Renk(d.Durum));
        b.AddContent(247, Etiket(d.Durum));
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // Değerler
        b.OpenElement(248, "div");
        Bolum(249, L["LogoRates.Detail.Values"]);
        b.OpenElement(252, "table");
        b.AddAttribute(253, "class", "table table-sm mb-0 small align-middle");
        b.OpenElement(254, "thead");
        b.OpenElement(255, "tr");
        b.OpenElement(256, "th");
        b.AddAttribute(257, "class", "fw-normal text-muted");
        b.AddContent(258, L["LogoRates.Detail.Slot"].Value);
        b.CloseElement();
        b.OpenElement(259, "th");
        b.AddAttribute(260, "class", "fw-normal text-muted text-end");
        b.AddContent(261, L["LogoRates.Expected"].Value);
        b.CloseElement();
        b.OpenElement(262, "th");
        b.AddAttribute(263, "class", "fw-normal text-muted text-end");
        b.AddContent(264, L["LogoRates.InLogo"].Value);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(265, "tbody");
        // The table always lists slots R1 to R4. A slot row is highlighted when any entry in
        // Farklar names that slot as its Sutun, and the source label comes from the current
        // _eslestirme mapping.
        for (var i = 1; i <= 4; i++)
        {
            var slot = i;
            var beklenen = Beklenen(d, slot);
            var logo = Logo(d, slot);

            b.OpenElement(266, "tr");
            b.AddAttribute(267, "class", d.Farklar.Any(f => f.Sutun == slot) ? "table-warning" : null);
            b.OpenElement(268, "td");
            b.AddAttribute(269, "class", "text-nowrap");
            b.AddContent(270, $"R{slot} ");
            b.OpenElement(271, "span");
            b.AddAttribute(272, "class", "text-muted");
            b.AddContent(273, "· " + KaynakAd(_eslestirme.Kaynak(slot)));
            b.CloseElement();
            b.CloseElement();
            b.OpenElement(274, "td");
            b.AddAttribute(275, "class", "text-end tabular-nums");
            // A missing value shows "—". Otherwise N prints up to six decimals, so 34.12345678
            // becomes "34,123457".
            b.AddContent(276, beklenen is null ? "—" : N(beklenen));
            b.CloseElement();
            b.OpenElement(277, "td");
            b.AddAttribute(278, "class", "text-end tabular-nums fw-semibold");
            b.AddContent(279, logo is null ? "—" : N(logo));
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // Denetim
        b.OpenElement(280, "div");
        Bolum(281, L["LogoRates.Detail.Audit"]);
        // For rows with these statuses there is no recorded row, so there is nothing to audit and
        // only a notice is shown.
        if (d.Durum is LogoKurDurum.Yazilmamis or LogoKurDurum.Tanimsiz)
        {
            b.OpenElement(284, "div");
            b.AddAttribute(285, "class", "alert alert-secondary py-2 px-3 mb-0 small d-flex align-items-center gap-2");
            b.AddMarkupContent(286, "<i class=\"bi bi-dash-circle\"></i>");
            b.AddContent(287, L["LogoRates.Detail.NoRow"].Value);
            b.CloseElement();
        }
        else if (d.Denetim.Bos)
        {
            b.OpenElement(288, "div");
            b.AddAttribute(289, "class", "alert alert-secondary py-2 px-3 mb-0 small d-flex align-items-center gap-2");
            b.AddMarkupContent(290, "<i class=\"bi bi-question-circle\"></i>");
            b.AddContent(291, L["LogoRates.Detail.NoStamp"].Value);
            b.CloseElement();
        }
        else
        {
            // History-based audit data uses first/last operation labels and an info colour.
            // Stamp-based data uses created/modified-by labels and a secondary colour.
            var gecmis = d.Denetim.Kaynak == LogoDenetimKaynagi.Gecmis;
            var renk = gecmis ? "info" : "secondary";

            b.OpenElement(292, "div");
            b.AddAttribute(293, "class", "mb-2");
            b.OpenElement(294, "span");
            b.AddAttribute(295, "class", $"badge rounded-pill bg-{renk}-subtle text-{renk}-emphasis border border-{renk}-subtle fw-normal");
            b.OpenElement(296, "i");
            b.AddAttribute(297, "class", "bi bi-" + (gecmis ? "clock-history" : "stamp") + " me-1");
            b.CloseElement();
            b.AddContent(298, (gecmis ? L["LogoRates.Detail.SourceHistory"] : L["LogoRates.Detail.SourceStamp"]).Value);
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(299, "dl");
            b.AddAttribute(300, "class", "row row-cols-2 mb-0 small");
            Terim(301, gecmis ? L["LogoRates.Detail.FirstOp"] : L["LogoRates.CreatedBy"]);
            b.OpenElement(304, "dd");
            b.AddAttribute(305, "class", "col-8 mb-1");
            b.AddContent(306, Kullanici(d.Denetim.Ekleyen, d.Denetim.EkleyenNo));
            b.CloseElement();
            Terim(307, L["LogoRates.CreatedAt"]);
            b.OpenElement(310, "dd");
            b.AddAttribute(311, "class", "col-8 mb-1 tabular-nums");
            b.AddContent(312, An(d.Denetim.EklemeAni));
            b.CloseElement();
            Terim(313, gecmis ? L["LogoRates.Detail.LastOp"] : L["LogoRates.ModifiedBy"]);
            b.OpenElement(316, "dd");
            b.AddAttribute(317, "class", "col-8 mb-1");
            b.AddContent(318, Kullanici(d.Denetim.Degistiren, d.Denetim.DegistirenNo));
            b.CloseElement();
            Terim(319, L["LogoRates.ModifiedAt"]);
            b.OpenElement(322, "dd");
            b.AddAttribute(323, "class", "col-8 mb-1 tabular-nums");
            b.AddContent(324, An(d.Denetim.DegistirmeAni));
            b.CloseElement();
            Terim(325, L["LogoRates.Edate"]);
            b.OpenElement(328, "dd");
            b.AddAttribute(329, "class", "col-8 mb-0 tabular-nums");
            b.AddContent(330, Gun(d.Edate));
            b.CloseElement();
            b.CloseElement();

            // DateOnly.FromDateTime drops the time of day, so this warns only when Edate falls on
            // a different calendar day from the row's Tarih.
            if (d.Edate is { } edate && DateOnly.FromDateTime(edate) != d.Tarih)
            {
                b.OpenElement(331, "div");
                b.AddAttribute(332, "class", "text-warning-emphasis small mt-2");
                b.AddMarkupContent(333, "<i class=\"bi bi-exclamation-triangle me-1\"></i>");
                b.AddContent(334, L["LogoRates.EdateMismatch"].Value);
                b.CloseElement();
            }

            // This note appears only for history-based audit data with exactly one entry, where
            // first and last operation are the same record.
            if (gecmis && d.Denetim.Islemler.Count == 1)
            {
                b.OpenElement(335, "div");
                b.AddAttribute(336, "class", "text-muted small mt-2");
                b.AddMarkupContent(337, "<i class=\"bi bi-info-circle me-1\"></i>");
                b.AddContent(338, L["LogoRates.Detail.OnlyOneEntry"].Value);
                b.CloseElement();
            }

            // The operation table is drawn only when at least one entry exists, whatever the audit
            // source.
            if (d.Denetim.Islemler.Count > 0)
            {
                b.OpenElement(339, "div");
                b.AddAttribute(340, "class", "mt-3");
                Bolum(341, L["LogoRates.Detail.History"]);
                b.OpenElement(344, "table");
                b.AddAttribute(345, "class", "table table-sm small mb-0 align-middle");
                b.OpenElement(346, "thead");
                b.OpenElement(347, "tr");
                b.OpenElement(348, "th");
                b.AddAttribute(349, "class", "fw-normal text-muted");
                b.AddContent(350, L["LogoRates.Detail.When"].Value);
                b.CloseElement();
                b.OpenElement(351, "th");
                b.AddAttribute(352, "class", "fw-normal text-muted");
                b.AddContent(353, L["LogoRates.Detail.Who"].Value);
                b.CloseElement();
                b.OpenElement(354, "th");
                b.AddAttribute(355, "class", "fw-normal text-muted");
                b.AddContent(356, L["LogoRates.Detail.What"].Value);
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
                b.OpenElement(357, "tbody");
                // The static Enumerable.Reverse yields the entries in reverse of their stored
                // order without changing the Islemler collection.
                foreach (var islem in Enumerable.Reverse(d.Denetim.Islemler))
                {
                    b.OpenElement(358, "tr");
                    b.OpenElement(359, "td");
                    b.AddAttribute(360, "class", "text-nowrap tabular-nums");
                    b.AddContent(361, An(islem.An));
                    b.CloseElement();
                    b.OpenElement(362, "td");
                    b.AddAttribute(363, "class", "text-nowrap");
                    b.AddContent(364, Kullanici(islem.Kullanici, islem.KullaniciNo));
                    b.CloseElement();
                    b.OpenElement(365, "td");
                    b.AddAttribute(366, "class", "text-break");
                    // A description that is empty or only whitespace is shown as "—".
                    b.AddContent(367, string.IsNullOrWhiteSpace(islem.Aciklama) ? "—" : islem.Aciklama);
                    b.CloseElement();
                    b.CloseElement();
                }
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
            }
        }
        b.CloseElement();

        // The learning section goes inside the same flex container, so it follows the audit block.
        // OgrenmeCiz itself decides whether anything is drawn.
        OgrenmeCiz(b, d);

        b.CloseElement();
    }

    /// <summary>Defter tablo kimliğini öğrenme bölümü; yalnız öğrenme açıksa ve satırın defter tablosu varsa.</summary>
    private void OgrenmeCiz(RenderTreeBuilder b, LogoKurKiyasSatiri d)
    {
        // The section is drawn only when learning is enabled, the row has an Lref to search with,
        // and LogoGecmis.DefterTablosu recognises the row's table. In every other case nothing is
        // drawn.
        if (!Ogrenme.Acik || d.Lref is null || LogoGecmis.DefterTablosu(d.Tablo) is null) return;

        // Saved entries are looked up by the table name trimmed and upper-cased with the invariant
        // culture, so " abc " and "ABC" find the same entry. This is re-read on every render, so a
        // save or forget shows up immediately.
        var kayitli = Ogrenme.Kayitlar().GetValueOrDefault(d.Tablo.Trim().ToUpperInvariant());

        b.OpenElement(400, "div");
        b.AddAttribute(401, "class", "border-top pt-3");
        b.OpenElement(402, "div");
        b.AddAttribute(403, "class", "text-muted small fw-semibold mb-1");
        b.AddContent(404, L["LogoRates.Learn.Title"].Value);
        b.CloseElement();
        b.OpenElement(405, "p");
        b.AddAttribute(406, "class", "small mb-1");
        b.AddContent(407, L["LogoRates.Learn.Intro"].Value);
        b.CloseElement();
        b.OpenElement(408, "p");
        b.AddAttribute(409, "class", "small text-muted mb-2");
        b.AddMarkupContent(410, "<i class=\"ti ti-clock me-1\"></i>");
        b.AddContent(411, L["LogoRates.Learn.ClockHint"].Value);
        b.CloseElement();

        if (kayitli is not null)
        {
            b.OpenElement(412, "div");
            b.AddAttribute(413, "class", "d-flex align-items-center gap-2 small mb-2");
            b.OpenElement(414, "span");
            // The learning time is converted to local time before An formats it, so it reads in
            // the same clock as the window start.
            b.AddContent(415, string.Format(L["LogoRates.Learn.Current"], kayitli.TabloId, An(kayitli.OgrenmeAni.LocalDateTime)));
            b.CloseElement();
            b.OpenElement(416, "button");
            b.AddAttribute(417, "type", "button");
            b.AddAttribute(418, "class", "btn btn-sm btn-outline-danger");
            // The lambda captures this row's table name and saved id. The confirmation text in
            // UnutAsync names both.
            b.AddAttribute(419, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UnutAsync(d.Tablo, kayitli.TabloId)));
            b.AddMarkupContent(420, "<i class=\"ti ti-trash me-1\"></i>");
            b.AddContent(421, L["LogoRates.Learn.Forget"].Value);
            b.CloseElement();
            b.CloseElement();
        }

        b.OpenElement(422, "div");
        b.AddAttribute(423, "class", "d-flex flex-wrap gap-2 mb-2");
        b.OpenElement(424, "button");
        b.AddAttribute(425, "type", "button");
        b.AddAttribute(426, "class", "btn btn-sm btn-outline-secondary");
        // Start can be pressed again at any time except during a search. Each press restarts the
        // window and clears the previous result.
        b.AddAttribute(427, "disabled", _ogrenCalisiyor);
        b.AddAttribute(428, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OgrenBaslat));
        b.AddMarkupContent(429, "<i class=\"ti ti-player-play me-1\"></i>");
        b.AddContent(430, L["LogoRates.Learn.Start"].Value);
        b.CloseElement();
        b.OpenElement(431, "button");
        b.AddAttribute(432, "type", "button");
        b.AddAttribute(433, "class", "btn btn-sm btn-primary");
        // Learn stays disabled until a window has been started, because OgrenAsync needs a start
        // time to search from.
        b.AddAttribute(434, "disabled", _ogrenBaslangic is null || _ogrenCalisiyor);
        b.AddAttribute(435, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OgrenAsync(d)));
        b.AddMarkupContent(436, "<i class=\"ti ti-search me-1\"></i>");
        b.AddContent(437, L["LogoRates.Learn.Learn"].Value);
        b.CloseElement();
        b.CloseElement();

        // The start time is shown only while there is a window and no result yet. Once a result
        // arrives, the result block replaces it.
        if (_ogrenBaslangic is { } baslangic && _ogrenSonuc is null)
        {
            b.OpenElement(438, "div");
            b.AddAttribute(439, "class", "small text-muted");
            b.AddContent(440, string.Format(L["LogoRates.Learn.Started"], An(baslangic)));
            b.CloseElement();
        }

        var o = _ogrenSonuc;
        if (o is not null)
        {
            switch (o.Durum)
            {
                // An Ogrenildi result without evidence does not match this arm. It falls through to
                // the default "unknown" message, so nothing can be saved without a Kanit.
                case LogoTabloIdOgrenmeDurumu.Ogrenildi when o.Kanit is { } kanit:
                    b.OpenElement(441, "div");
                    b.AddAttribute(442, "class", "d-flex flex-wrap align-items-center gap-2 small");
                    b.OpenElement(443, "span");
                    b.AddContent(444, string.Format(L["LogoRates.Learn.Found"], kanit.TabloId, kanit.DefterSira, An(kanit.DefterAni)));
                    b.CloseElement();
                    b.OpenElement(445, "button");
                    b.AddAttribute(446, "type", "button");
                    b.AddAttribute(447, "class", "btn btn-sm btn-success");
                    b.AddAttribute(448, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => KaydetKanit(kanit)));
                    b.AddMarkupContent(449, "<i class=\"ti ti-device-floppy me-1\"></i>");
                    b.AddContent(450, L["LogoRates.Learn.Save"].Value);
                    b.CloseElement();
                    b.CloseElement();
                    break;

                // Each candidate has its own Pick button. SecKaydet turns the chosen id into
                // evidence before saving, so a candidate is never saved directly.
                case LogoTabloIdOgrenmeDurumu.Belirsiz:
                    b.OpenElement(451, "div");
                    b.AddAttribute(452, "class", "small mb-1");
                    b.AddContent(453, L["LogoRates.Learn.Ambiguous"].Value);
                    b.CloseElement();
                    b.OpenElement(454, "ul");
                    b.AddAttribute(455, "class", "list-unstyled small mb-0");
                    foreach (var aday in o.Adaylar)
                    {
                        b.OpenElement(456, "li");
                        b.AddAttribute(457, "class", "d-flex flex-wrap align-items-center gap-2 mb-1");
                        b.OpenElement(458, "span");
                        b.AddAttribute(459, "class", "tabular-nums");
                        b.AddContent(460, string.Format(L["LogoRates.Learn.Found"], aday.TabloId, aday.DefterSira, An(aday.DefterAni)));
                        b.CloseElement();
                        b.OpenElement(461, "span");
                        b.AddAttribute(462, "class", "text-muted text-break");
                        b.AddContent(463, aday.Aciklama);
                        b.CloseElement();
                        b.OpenElement(464, "button");
                        b.AddAttribute(465, "type", "button");
                        b.AddAttribute(466, "class", "btn btn-sm btn-outline-success");
                        b.AddAttribute(467, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SecKaydet(o, aday.TabloId)));
                        b.AddContent(468, L["LogoRates.Learn.Pick"].Value);
                        b.CloseElement();
                        b.CloseElement();
                    }
                    b.CloseElement();
                    break;

                // Conflicting candidates are only listed by id, with no save option, so a conflict
                // cannot be stored from this screen.
                case LogoTabloIdOgrenmeDurumu.Celiski:
                    b.OpenElement(469, "div");
                    b.AddAttribute(470, "class", "small text-danger");
                    b.AddContent(471, L["LogoRates.Learn.Conflict"].Value);
                    b.AddContent(472, " ");
                    b.AddContent(473, string.Join(", ", o.Adaylar.Select(a => a.TabloId)));
                    b.CloseElement();
                    break;

                case LogoTabloIdOgrenmeDurumu.AdayYok:
                    b.OpenElement(474, "div");
                    b.AddAttribute(475, "class", "small text-warning-emphasis");
                    b.AddContent(476, L["LogoRates.Learn.NoCandidate"].Value);
                    b.CloseElement();
                    break;

                default:
                    b.OpenElement(477, "div");
                    b.AddAttribute(478, "class", "small text-muted");
                    b.AddContent(479, L["LogoRates.Learn.Unknown"].Value);
                    b.CloseElement();
                    break;
            }
        }

        // This shows the outcome of learn, save or forget actions in red for errors and green
        // otherwise.
        if (_ogrenMesaj is not null)
        {
            b.OpenElement(480, "div");
            b.AddAttribute(481, "class", "small mt-2 " + (_ogrenHata ? "text-danger" : "text-success"));
            b.AddContent(482, _ogrenMesaj);
            b.CloseElement();
        }

        b.CloseElement();
    }

    /// <summary>
    /// Columns are built first so the grid has them on the first render. A failure to read firms is
    /// swallowed and leaves only the three fixed scope options.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Kolonlar();

        try { _firmalar = await Gorunum.FirmalarAsync(); }
        catch { _firmalar = Array.Empty<LogoKurTablosu>(); }

        await YukleAsync();
    }

    /// <summary>
    /// Sets the loading flag and clears the page message, then calls StateHasChanged so the spinner
    /// appears before the first await. The date range comes from _aralik relative to the current
    /// local time, and the scope from the firm and daily-table choices.
    /// </summary>
    private async Task YukleAsync()
    {
        _loading = true;
        _mesaj = null;
        StateHasChanged();
        try
        {
            var (baslangic, bitis) = CalsalorTarihAraligi.Gun(_aralik, DateTime.Now);

            var gorunum = await Gorunum.YukleAsync(
                baslangic, bitis,
                LogoKurKapsam.Coz(_firmaSecim, _ortakSecim));

            _satirlar = gorunum.Satirlar;
            _ozet = gorunum.Ozet;
            _uyarilar = gorunum.Uyarilar;
            _ortak = gorunum.Ortak;

            // Columns are rebuilt only when the rate-source mapping changes. This keeps the slot
            // titles correct without recreating the column list on every load.
            if (gorunum.Eslestirme != _eslestirme)
            {
                _eslestirme = gorunum.Eslestirme;
                Kolonlar();
            }

            // The filter is reapplied after every successful load, so the "only issues" toggle
            // stays in effect across reloads.
            Suz();
        }
        catch (Exception ex)
        {
            // On failure, the rows, visible rows and summary are emptied, but _ortak and _uyarilar
            // keep their previous values. The exception text becomes the red page message.
            _hata = true;
            _mesaj = ex.Message;
            _satirlar = Array.Empty<LogoKurKiyasSatiri>();
            _gosterilen = Array.Empty<LogoKurKiyasSatiri>();
            _ozet = new LogoKurOzet(0, 0, 0, 0, 0, 0);
        }
        finally
        {
            // The flag is reset in finally, so an error cannot leave the filters and buttons
            // disabled.
            _loading = false;
        }
    }

    /// <summary>
    /// Eksik defter kayıtlarını önizler; onay alınırsa yazar ve gerekirse listeyi yeniler.
    /// </summary>
    private async Task DefteriTamamlaAsync()
    {
        // StateHasChanged runs before the preview so the button shows its busy icon at once. Every
        // return inside try still reaches finally, which clears _defterCalisiyor.
        _defterCalisiyor = true;
        _mesaj = null;
        StateHasChanged();
        try
        {
            // Onizle is synchronous and returns both the preview counts and the job list.
            // UygulaAsync later applies exactly that job list, so what the user confirms is what
            // gets written.
            var (onizleme, isler) = DefterTamamlama.Onizle();

            if (!onizleme.Yapilabilir)
            {
                _hata = false;
                // When nothing can be written, the reason is shown as a non-error message. A
                // missing table id includes onizleme.Aday in the text, and any other blocker falls
                // back to the "none" text.
                _mesaj = onizleme.Engel switch
                {
                    LogoDefterEngeli.KullaniciSecilmemis => L["LogoRates.Backfill.NoUser"],
                    LogoDefterEngeli.TabloIdBilinmiyor => string.Format(
                        L["LogoRates.Backfill.NoTableId"], onizleme.Aday),
                    _ => L["LogoRates.Backfill.None"],
                };
                return;
            }

            // The question always contains the writable count. The skipped-count paragraph is
            // added only when Atlanan is above zero, so with 5 writable and 0 skipped only the
            // first sentence appears.
            var soru = string.Format(L["LogoRates.Backfill.Confirm"], onizleme.Yazilabilir)
                     + (onizleme.Atlanan > 0
                         ? "\n\n" + string.Format(L["LogoRates.Backfill.Skipped"], onizleme.Atlanan)
                         : "");

            // Without a cascading CalsalorConfirm, the browser's confirm() is used. It has no separate
            // title, so the title is put at the top of the text.
            var onayli = Confirm is not null
                ? await Confirm.AskAsync(soru, L["LogoRates.Backfill"], L["LogoRates.Backfill.Apply"], L["Common.Cancel"])
                : await JS.InvokeAsync<bool>("confirm", L["LogoRates.Backfill"] + "\n\n" + soru);

            // Declining ends the run without a message, and finally re-enables the button.
            if (!onayli) return;

            var sonuc = await DefterTamamlama.UygulaAsync(isler);

            // The result message is built before any reload, with one line per warning added below
            // the counts.
            var mesaj = string.Format(L["LogoRates.Backfill.Done"], sonuc.Yazilan, sonuc.Atlanan)
                      + (sonuc.Uyarilar.Count == 0 ? "" : "\n" + string.Join("\n", sonuc.Uyarilar));

            // A reload happens only when something was written. It must come before _mesaj is
            // assigned, because YukleAsync clears _mesaj at its start and would otherwise erase
            // the result.
            if (sonuc.Yazilan > 0)
                await YukleAsync();

            _hata = false;
            _mesaj = mesaj;
        }
        catch (Exception ex)
        {
            _hata = true;
            _mesaj = ex.Message;
        }
        finally
        {
            _defterCalisiyor = false;
        }
    }

    /// <summary>
    /// When the toggle is on, every row whose Durum is not Yazilmis is kept, so missing, differing,
    /// not-archived and undefined rows all stay. When it is off, the same list reference is reused
    /// without copying.
    /// </summary>
    private void Suz()
    {
        _gosterilen = _yalnizSorunlu
            ? _satirlar.Where(s => s.Durum != LogoKurDurum.Yazilmis).ToList()
            : _satirlar;
    }

    /// <summary>
    /// This is recomputed on each render from the current selections, so the lock on the
    /// daily-table select follows the firm choice immediately.
    /// </summary>
    private bool YalnizOrtak => LogoKurKapsam.Coz(_firmaSecim, _ortakSecim).YalnizOrtak;

    private Task AralikDegisti(CalsalorAralik t)
    {
        _aralik = t;
        return YukleAsync();
    }

    private Task FirmaDegisti(ChangeEventArgs e)
    {
        // A null change value falls back to the common scope "genel".
        _firmaSecim = e.Value?.ToString() ?? "genel";
        return YukleAsync();
    }

    private Task DailyDegisti(ChangeEventArgs e)
    {
        // Text that cannot be parsed falls back to Otomatik, so the scope always has a valid
        // daily-table choice.
        _ortakSecim = Enum.TryParse<OrtakTabloSecimi>(e.Value?.ToString(), out var t)
            ? t : OrtakTabloSecimi.Otomatik;
        return YukleAsync();
    }

    private void SorunluDegisti(ChangeEventArgs e)
    {
        // A checkbox change delivers a boolean value. Any other value counts as off.
        _yalnizSorunlu = e.Value is true;
        Suz();
    }

    /// <summary>
    /// Opening a row clears all learning state, so a window or result from one row never carries
    /// over to another row's dialog.
    /// </summary>
    private void Detay(LogoKurKiyasSatiri s)
    {
        _detay = s;
        _detayAcik = true;
        _ogrenBaslangic = null;
        _ogrenSonuc = null;
        _ogrenMesaj = null;
        _ogrenHata = false;
    }

    /// <summary>Öğrenme zaman penceresini şimdiden başlatır.</summary>
    private void OgrenBaslat()
    {
        // The window starts at the current local time, and clearing the result brings back the
        // "started at" line.
        _ogrenBaslangic = DateTime.Now;
        _ogrenSonuc = null;
        _ogrenMesaj = null;
        _ogrenHata = false;
    }

    private async Task OgrenAsync(LogoKurKiyasSatiri d)
    {
        // Without a started window or an Lref on the row there is nothing to search, so the call
        // returns without changing state.
        if (_ogrenBaslangic is not { } baslangic || d.Lref is not { } memat) return;

        _ogrenCalisiyor = true;
        _ogrenMesaj = null;
        StateHasChanged();
        try
        {
            // The table name, Lref and window start go to the learning service, and its result
            // replaces any previous one. On an exception the message shows the error and the
            // result field is left as it was.
            _ogrenSonuc = await Ogrenme.OgrenAsync(d.Tablo, memat, baslangic);
        }
        catch (Exception ex)
        {
            _ogrenHata = true;
            _ogrenMesaj = ex.Message;
        }
        finally
        {
            _ogrenCalisiyor = false;
        }
    }

    /// <summary>
    /// LogoTabloIdOgrenme.Sec picks the evidence for the chosen id out of the result. A null return
    /// saves nothing and shows no message.
    /// </summary>
    private void SecKaydet(LogoTabloIdOgrenmeSonucu o, int tabloId)
    {
        if (LogoTabloIdOgrenme.Sec(o, tabloId) is { } k)
            KaydetKanit(k);
    }

    /// <summary>
    /// After a successful save, the result and window are both cleared, so another learn needs a
    /// fresh Start. The success message names the table and the saved id.
    /// </summary>
    private void KaydetKanit(LogoTabloIdKaniti k)
    {
        try
        {
            Ogrenme.Kaydet(k);
            _ogrenSonuc = null;
            _ogrenBaslangic = null;
            _ogrenHata = false;
            _ogrenMesaj = string.Format(L["LogoRates.Learn.Saved"], k.Tablo, k.TabloId);
        }
        catch (Exception ex)
        {
            _ogrenHata = true;
            _ogrenMesaj = ex.Message;
        }
    }

    /// <summary>
    /// The dialog version of the question is styled as dangerous. The browser fallback shows only
    /// the question text.
    /// </summary>
    private async Task UnutAsync(string tablo, int tabloId)
    {
        var soru = string.Format(L["LogoRates.Learn.ForgetConfirm"], tablo, tabloId);

        var onayli = Confirm is not null
            ? await Confirm.AskAsync(soru, L["LogoRates.Learn.Title"], L["LogoRates.Learn.Forget"], L["Common.Cancel"], danger: true)
            : await JS.InvokeAsync<bool>("confirm", soru);

        if (!onayli) return;

        try
        {
            // After forgetting, the message is cleared. The saved-id line disappears on the next
            // render because OgrenmeCiz reads the saved entries again.
            Ogrenme.Unut(tablo);
            _ogrenHata = false;
            _ogrenMesaj = null;
        }
        catch (Exception ex)
        {
            _ogrenHata = true;
            _ogrenMesaj = ex.Message;
        }
    }

    /// <summary>
    /// With a row selected, the title adds its code and date, for example "Title — USD ·
    /// 02.01.2024". Without one, only the plain title is shown.
    /// </summary>
    private string DetayBaslik()
        => _detay is null ? L["LogoRates.Detail.Title"]
                          : $"{L["LogoRates.Detail.Title"]} — {_detay.Kod} · {_detay.Tarih:dd.MM.yyyy}";

    // ─── Görünüm yardımcıları ─────────────────────────────────────────────

    private static double? Beklenen(LogoKurKiyasSatiri s, int slot) => slot switch
    {
        1 => s.Beklenen1, 2 => s.Beklenen2, 3 => s.Beklenen3, _ => s.Beklenen4,
    };

    /// <summary>
    /// Slots 1 to 3 map to their own properties, and any other slot number, including 4, maps to
    /// Logo4. Beklenen above follows the same rule.
    /// </summary>
    private static double? Logo(LogoKurKiyasSatiri s, int slot) => slot switch
    {
        1 => s.Logo1, 2 => s.Logo2, 3 => s.Logo3, _ => s.Logo4,
    };

    /// <summary>Tarih ve saniyeli saat; bilinmiyorsa "—".</summary>
    private static string An(DateTime? t)
        => t?.ToString("dd.MM.yyyy HH:mm:ss", Tr) ?? "—";

    /// <summary>Yalnız gün, saat yok; bilinmiyorsa "—".</summary>
    private static string Gun(DateTime? t)
        => t?.ToString("dd.MM.yyyy", Tr) ?? "—";

    /// <summary>
    /// Bir Logo kullanıcısını gösterir: ad ve numara varsa "AD (NO)"; ad numarayı
    /// zaten içeriyorsa yalnız ad; ad yoksa numara, o da yoksa "—".
    /// </summary>
    private string Kullanici(string ad, int? no)
        => ad switch
        {
            "" when no is { } n => string.Format(L["LogoRates.Detail.UserNo"], n),
            ""                  => "—",
            { } when no is { } n => ad.Contains(n.ToString(), StringComparison.Ordinal) ? ad : $"{ad} ({n})",
            { }                 => ad,
        };

    /// <summary>Ortak tablo sütununun başlık özeti: gösterildi mi ya da neden gösterilmedi mi.</summary>
    private string OrtakEtiket()
        => _ortak.Secim != OrtakTabloSecimi.Otomatik
            ? L[_ortak.Dahil ? "LogoRates.Common.Show" : "LogoRates.Common.Hide"]
            : _ortak.Kaynak switch
            {
                LogoKurKaynagi.Ortak => L["LogoRates.Common.Included"],
                LogoKurKaynagi.Firma => L["LogoRates.Common.Excluded"],
                _                   => L["LogoRates.Common.Unknown"],
            };

    /// <summary>Ortak tablo rozetinin ipucu: kararın dayandığı sütun.</summary>
    private string OrtakBaslik()
        => _ortak.Sutun is not { } s
            ? L["LogoRates.Common.NoColumn"]
            : string.Format(L["LogoRates.Common.Src"], s);

    /// <summary>Ortak tablo rozetinin rengi; dahil tabloyu yalnız otomatik seçimde öne çıkarır.</summary>
    private string OrtakRenk()
        => _ortak.Secim != OrtakTabloSecimi.Otomatik
            ? "bg-secondary-subtle text-secondary"
            : _ortak.Kaynak switch
            {
                LogoKurKaynagi.Ortak => "bg-primary-subtle text-primary",
                LogoKurKaynagi.Firma => "bg-secondary-subtle text-secondary",
                _                   => "bg-info-subtle text-info",
            };

    /// <summary>
    /// Each column gives display text through Text and a typed value through Value. Set-filtered
    /// columns also give FilterValue, usually the same localized label the cell shows. Titles are
    /// resolved when the list is built, so they change only when Kolonlar runs again.
    /// </summary>
    private void Kolonlar()
    {
        _columns = new List<CalsalorColumn<LogoKurKiyasSatiri>>
        {
            new()
            {
                Key = "Tarih", Title = L["LogoRates.Date"], Width = "110px",
                Type = GridColType.Date, Format = "dd.MM.yyyy",
                Filter = CalsalorColFilterKind.Date,
                Text = s => s.Tarih.ToString("dd.MM.yyyy"),
                Value = s => s.Tarih.ToDateTime(TimeOnly.MinValue),
                CssClass = "text-nowrap",
            },
            new()
            {
                Key = "Bulten", Title = L["Rates.BulletinDate"], Width = "110px",
                Type = GridColType.Date, Format = "dd.MM.yyyy",
                Filter = CalsalorColFilterKind.Date,
                Text = s => s.BultenTarihi?.ToString("dd.MM.yyyy") ?? "",
                Value = s => s.BultenTarihi?.ToDateTime(TimeOnly.MinValue),
                CssClass = "text-nowrap text-muted",
            },
            new()
            {
                Key = "Firma", Title = L["Runs.Firm"], Width = "170px",
                Filter = CalsalorColFilterKind.Set,
                FilterValue = s => Firma(s),
                Text = s => Firma(s),
                Value = s => Firma(s),
                CssClass = "text-nowrap",
            },
            new()
            {
                Key = "Tablo", Title = L["Runs.Table"], Width = "150px", DefaultHidden = true,
                Filter = CalsalorColFilterKind.Set,
                FilterValue = s => s.Tablo,
                Text = s => s.Tablo,
                Value = s => s.Tablo,
                CssClass = "font-monospace small",
            },
            new()
            {
                Key = "Kod", Title = L["Rates.Code"], Width = "90px",
                Filter = CalsalorColFilterKind.Set,
                FilterValue = s => s.Kod,
                Text = s => s.Kod,
                Value = s => s.Kod,
                CssClass = "fw-semibold text-nowrap",
            },
            new()
            {
                Key = "Durum", Title = L["LogoRates.Status"], Width = "150px",
                Filter = CalsalorColFilterKind.Set,
                FilterValue = s => Etiket(s.Durum),
                Text = s => Etiket(s.Durum),
                Value = s => Etiket(s.Durum),
                Template = s => b =>
                {
                    // A template fragment has its own builder, so its sequence numbers start again
                    // at zero.
                    b.OpenElement(0, "span");
                    b.AddAttribute(1, "class", "badge bg-" + Renk(s.Durum));
                    b.AddContent(2, Etiket(s.Durum));
                    b.CloseElement();
                    b.AddContent(3, " ");
                },
            },
        };

        // The slot copy matters because the lambdas run later. Capturing i directly would make
        // every column see 5 after the loop ends, and Logo(s, 5) falls to the default arm, showing
        // Logo4 in all four columns.
        for (var i = 1; i <= 4; i++)
        {
            var slot = i;

            // The titles include the slot's current source name through Baslik. The number values
            // are shown with N, so an empty slot shows an empty cell.
            _columns.Add(new CalsalorColumn<LogoKurKiyasSatiri>
            {
                Key = "Logo" + i, Title = Baslik(L["LogoRates.InLogo"], i), Width = "150px",
                Type = GridColType.Number, Gruplanabilir = false,
                Text = s => N(Logo(s, slot)),
                Value = s => Logo(s, slot),
                CssClass = "text-end tabular-nums",
            });
        }

        // Text and Value both use the full FarkMetni string. The template instead prints one red
        // line per difference through FarkSatiri, and a row without differences renders an empty
        // block.
        _columns.Add(new CalsalorColumn<LogoKurKiyasSatiri>
        {
            Key = "Fark", Title = L["LogoRates.Diff"], Width = "420px", Gruplanabilir = false,
            Text = FarkMetni,
            Value = FarkMetni,
            Template = s => b =>
            {
                b.OpenElement(0, "div");
                b.AddAttribute(1, "class", "d-flex flex-column");
                foreach (var f in s.Farklar)
                {
                    b.OpenElement(2, "span");
                    b.AddAttribute(3, "class", "small text-danger fw-semibold text-nowrap");
                    b.AddContent(4, FarkSatiri(f));
                    b.CloseElement();
                }
                b.CloseElement();
                b.AddContent(5, " ");
            },
        });

        // The expected-value columns use the same slot-capture rule as the recorded-value columns
        // above and are hidden by default.
        for (var i = 1; i <= 4; i++)
        {
            var slot = i;

            _columns.Add(new CalsalorColumn<LogoKurKiyasSatiri>
            {
                Key = "Beklenen" + i, Title = Baslik(L["LogoRates.Expected"], i), Width = "150px",
                Type = GridColType.Number, DefaultHidden = true, Gruplanabilir = false,
                Text = s => N(Beklenen(s, slot)),
                Value = s => Beklenen(s, slot),
                CssClass = "text-end tabular-nums",
            });
        }

        // An empty CrType shows an empty cell, while Value stays null.
        _columns.Add(new CalsalorColumn<LogoKurKiyasSatiri>
        {
            Key = "CrType", Title = L["LogoRates.CrType"], Width = "90px",
            Type = GridColType.Number, DefaultHidden = true, Gruplanabilir = false,
            Text = s => s.CrType?.ToString() ?? "",
            Value = s => s.CrType,
            CssClass = "text-end",
        });

        // The cell text and set filter use the localized yes/no labels, while Value keeps the raw
        // boolean.
        _columns.Add(new CalsalorColumn<LogoKurKiyasSatiri>
        {
            Key = "Onayli", Title = L["LogoRates.Approved"], Width = "90px",
            DefaultHidden = true,
            Filter = CalsalorColFilterKind.Set,
            FilterValue = s => s.Onayli ? L["Common.Yes"] : L["Common.No"],
            Text = s => s.Onayli ? L["Common.Yes"] : L["Common.No"],
            Value = s => s.Onayli,
        });

        // The text shows only the day, but Value carries the full DateTime from Edate.
        _columns.Add(new CalsalorColumn<LogoKurKiyasSatiri>
        {
            Key = "Edate", Title = L["LogoRates.Edate"], Width = "150px",
            Type = GridColType.Date, Format = "dd.MM.yyyy",
            DefaultHidden = true, Gruplanabilir = false,
            Text = s => s.Edate?.ToString("dd.MM.yyyy") ?? "",
            Value = s => s.Edate,
        });

        // These creator and modifier columns show the raw user name from the audit data, without
        // the number formatting that Kullanici applies in the detail dialog.
        _columns.Add(new CalsalorColumn<LogoKurKiyasSatiri>
        {
            Key = "Ekleyen", Title = L["LogoRates.CreatedBy"], Width = "130px",
            Filter = CalsalorColFilterKind.Set,
            FilterValue = s => s.Denetim.Ekleyen,
            Text = s => s.Denetim.Ekleyen,
            Value = s => s.Denetim.Ekleyen,
        });

        _columns.Add(new CalsalorColumn<LogoKurKiyasSatiri>
        {
            Key = "Degistiren", Title = L["LogoRates.ModifiedBy"], Width = "130px",
            Filter = CalsalorColFilterKind.Set,
            FilterValue = s => s.Denetim.Degistiren,
            Text = s => s.Denetim.Degistiren,
            Value = s => s.Denetim.Degistiren,
        });

        // Creation and change times show minutes here. The detail dialog's An helper adds seconds.
        _columns.Add(new CalsalorColumn<LogoKurKiyasSatiri>
        {
            Key = "Eklendi", Title = L["LogoRates.CreatedAt"], Width = "150px",
            Type = GridColType.Date, Format = "dd.MM.yyyy HH:mm",
            DefaultHidden = true, Gruplanabilir = false,
            Text = s => s.Denetim.EklemeAni?.ToString("dd.MM.yyyy HH:mm") ?? "",
            Value = s => s.Denetim.EklemeAni,
        });

        _columns.Add(new CalsalorColumn<LogoKurKiyasSatiri>
        {
            Key = "Degistirildi", Title = L["LogoRates.ModifiedAt"], Width = "150px",
            Type = GridColType.Date, Format = "dd.MM.yyyy HH:mm",
            DefaultHidden = true, Gruplanabilir = false,
            Text = s => s.Denetim.DegistirmeAni?.ToString("dd.MM.yyyy HH:mm") ?? "",
            Value = s => s.Denetim.DegistirmeAni,
        });

        // The audit source column shows the same localized labels as the badge in the detail
        // dialog, and any other source value maps to the "none" label.
        _columns.Add(new CalsalorColumn<LogoKurKiyasSatiri>
        {
            Key = "DenetimKaynagi", Title = L["LogoRates.AuditSource"], Width = "150px",
            DefaultHidden = true,
            Filter = CalsalorColFilterKind.Set,
            FilterValue = s => DenetimKaynakAd(s.Denetim.Kaynak),
            Text = s => DenetimKaynakAd(s.Denetim.Kaynak),
            Value = s => DenetimKaynakAd(s.Denetim.Kaynak),
        });
    }

    private string DenetimKaynakAd(LogoDenetimKaynagi k) => k switch
    {
        LogoDenetimKaynagi.Capiblock  => L["LogoRates.Detail.SourceStamp"],
        LogoDenetimKaynagi.Gecmis => L["LogoRates.Detail.SourceHistory"],
        _                         => L["LogoRates.Detail.SourceNone"],
    };

    /// <summary>TCMB kur türü adı.</summary>
    private string KaynakAd(KurKaynak k) => k switch
    {
        KurKaynak.DovizAlis  => L["Rates.ForexBuying"],
        KurKaynak.DovizSatis => L["Rates.ForexSelling"],
        KurKaynak.EfektifAlis => L["Rates.BanknoteBuying"],
        _                    => L["Rates.BanknoteSelling"],
    };

    /// <summary>
    /// KaynakAd is passed as a method group so LogoFarkMetni can name each slot's source with the
    /// same localized labels as the table and column titles.
    /// </summary>
    private string FarkSatiri(LogoKurFark f)
        => LogoFarkMetni.Satir(
            f, KaynakAd, L["LogoRates.Expected"], L["LogoRates.InLogo"], Tr);

    /// <summary>
    /// Builds the whole difference text for a row from all entries in Farklar, using the same
    /// labels and culture as FarkSatiri.
    /// </summary>
    private string FarkMetni(LogoKurKiyasSatiri s)
        => LogoFarkMetni.Tam(
            s.Farklar, KaynakAd, L["LogoRates.Expected"], L["LogoRates.InLogo"], Tr);

    /// <summary>
    /// Combines a label, the slot and its current source name, for example "label R2 · source
    /// name".
    /// </summary>
    private string Baslik(string etiket, int slot)
        => $"{etiket} R{slot} · {KaynakAd(_eslestirme.Kaynak(slot))}";

    /// <summary>
    /// FirmNr 0 marks the common table and shows only the common label. Any other number is padded,
    /// so firm 7 with table name "X" becomes "007 X".
    /// </summary>
    private string Firma(LogoKurKiyasSatiri s)
        => s.FirmNr == 0 ? L["LogoRates.Common"] : $"{s.FirmNr:000} {s.TabloAd}";

    /// <summary>
    /// A null gives an empty string, which suits grid cells. The detail table checks for null first
    /// and shows "—" itself. Up to six decimals are kept, so 1.5 prints as "1,5".
    /// </summary>
    private static string N(double? d)
        => d is null ? "" : d.Value.ToString("0.######", Tr);

    /// <summary>
    /// Tanimsiz and any status not listed fall to the "undefined" label, and Renk gives the same
    /// fallback its info colour.
    /// </summary>
    private string Etiket(LogoKurDurum d) => d switch
    {
        LogoKurDurum.Yazilmis         => L["LogoRates.Status.Written"],
        LogoKurDurum.DegerFarkli      => L["LogoRates.Status.Different"],
        LogoKurDurum.Yazilmamis      => L["LogoRates.Status.Missing"],
        LogoKurDurum.ArsivdeYok      => L["LogoRates.Status.NotInArchive"],
        _                             => L["LogoRates.Status.Undefined"],
    };

    /// <summary>
    /// The returned classes leave out the "bg-" prefix, which every call site adds, so a new status
    /// needs only its suffix here.
    /// </summary>
    private static string Renk(LogoKurDurum d) => d switch
    {
        LogoKurDurum.Yazilmis    => "success-subtle text-success",
        LogoKurDurum.DegerFarkli => "warning-subtle text-warning-emphasis",
        LogoKurDurum.Yazilmamis  => "danger-subtle text-danger",
        LogoKurDurum.ArsivdeYok  => "secondary-subtle text-secondary",
        _                         => "info-subtle text-info",
    };
}
