/*
 * A Blazor page, open only to authorized users, that shows archived exchange-rate rows in a
 * groupable grid. From it the user can import rates for one date or a date range, or email a
 * bulletin. The render tree is built by hand: a header with three action buttons, a status alert,
 * the grid or a loading line, and three modal dialogs. Each dialog is shown or hidden by its own
 * flag: _fetchOpen, _rangeOpen or _mailOpen. Handlers call the import or mail service, write the
 * outcome into the shared _mesaj and _hata fields, and after imports call Yukle to reload rows and
 * bulletin dates. _busy is set before each long call, cleared in finally, and disables most action
 * buttons in between.
 */
using Calsalor.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using TcmbKur.App.Components.Shared;
using TcmbKur.App.Resources;
using TcmbKur.App.Services;
using TcmbKur.Core.Data;
using TcmbKur.Core.Kur;

namespace TcmbKur.App.Components.Pages;

/// <summary>
/// Only authorized users reach this route, so Kullanici can expect an authentication state to
/// await, though the user name may still be null.
/// </summary>
[Authorize]
[Route("/kurlar")]
public class Kurlar : ComponentBase
{
    /// <summary>
    /// Comes from an ancestor cascading authentication state and is awaited in Kullanici to get the
    /// user name passed along with imports and mail sends.
    /// </summary>
    [CascadingParameter] private Task<AuthenticationState> AuthStateTask { get; set; } = null!;
    /// <summary>
    /// Injected services. Import runs rate imports, Arsiv reads stored rows and bulletin dates,
    /// Ayarlar supplies the default mail recipients and Mail sends bulletins.
    /// </summary>
    [Inject] private KurImportService Import { get; set; } = null!;
    [Inject] private KurArsivRepository Arsiv { get; set; } = null!;
    [Inject] private IKurAyarSaglayici Ayarlar { get; set; } = null!;
    [Inject] private KurMailService Mail { get; set; } = null!;
    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = null!;
    [Inject] private ICalsalorMarkaBaglami Marka { get; set; } = null!;

    /// <summary>
    /// _loading swaps the grid for a loading line. _busy marks a running import or mail send and
    /// disables buttons. _hata picks danger or success styling for _mesaj.
    /// </summary>
    private bool _loading, _busy, _hata;
    /// <summary>
    /// Status text shown in the dismissible alert, where null hides the alert. Newlines in it show
    /// as separate lines because the span uses white-space:pre-line.
    /// </summary>
    private string? _mesaj;
    /// <summary>
    /// Progress text shown in the range dialog only while _busy is true and this is non-null. It is
    /// reset to null when a range import ends.
    /// </summary>
    private string? _ilerleme;
    /// <summary>
    /// Each flag is passed as the Open parameter of one modal. Buttons or handlers set them to
    /// true, and the modal's OnClose, Cancel or a completed operation sets them back.
    /// </summary>
    private bool _fetchOpen, _rangeOpen, _mailOpen;

    /// <summary>
    /// Rows currently shown in the grid, refreshed by Yukle together with _tarihler.
    /// </summary>
    private IReadOnlyList<KurSatirKaydi> _satirlar = Array.Empty<KurSatirKaydi>();
    private List<CalsalorColumn<KurSatirKaydi>> _columns = new();
    /// <summary>
    /// Bulletin dates offered in the mail dialog's select. When it is empty, the mail button is
    /// disabled.
    /// </summary>
    private IReadOnlyList<DateOnly> _tarihler = Array.Empty<DateOnly>();
    /// <summary>
    /// Range chip selection that Yukle turns into day bounds for the archive query. It starts at
    /// BuAy.
    /// </summary>
    private CalsalorAralik _aralik = CalsalorAralik.BuAy;
    /// <summary>
    /// Target date for a single-date import, where null disables the Fetch button. OnInitialized
    /// may replace this today default.
    /// </summary>
    private DateTime? _hedef = DateTime.Today;     // tek tarih
    /// <summary>
    /// Start of a range import, seven days before today. _bit may be replaced in OnInitialized, but
    /// this start stays.
    /// </summary>
    private DateTime? _bas = DateTime.Today.AddDays(-7);   // aralik
    private DateTime? _bit = DateTime.Today;
    /// <summary>
    /// Mail dialog inputs, seeded by MailAc. _mailTarih holds a date as yyyy-MM-dd because that is
    /// the option value format in the select.
    /// </summary>
    private string _mailTarih = "", _mailAlici = "";

    /// <summary>
    /// Each sequence number passed to the builder must stay a fixed literal, unique to its
    /// position, so the renderer's diff can match frames between renders. New markup needs fresh
    /// numbers, never reused or computed ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Browser tab title made of two localized strings joined by a dash.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(t =>
        {
            t.AddContent(2, L["Nav.Rates"].Value);
            t.AddMarkupContent(3, " — ");
            t.AddContent(4, L["App.Title"].Value);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\n");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "calsalor-dock");

        // sayfa başlığı ve eylem düğmeleri
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "calsalor-page-head mb-3");
        builder.OpenElement(10, "div");
        builder.OpenElement(11, "h1");
        builder.AddAttribute(12, "class", "calsalor-page-title");
        builder.AddMarkupContent(13, "<i class=\"ti ti-currency-lira me-2 text-secondary\"></i>");
        builder.AddContent(14, L["Rates.Title"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n");
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "calsalor-page-sub");
        builder.AddContent(18, L["Rates.Subtitle"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n");
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "d-flex gap-2 flex-wrap");

        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "class", "btn btn-outline-primary");
        // Only opens the dialog. The import itself starts from the dialog's Fetch button.
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _fetchOpen = true; }));
        builder.AddAttribute(25, "disabled", _busy);
        builder.AddMarkupContent(26, "<i class=\"bi bi-calendar-event me-1\"></i>");
        builder.AddContent(27, L["Rates.FetchDate"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(28, "\n");

        builder.OpenElement(29, "button");
        builder.AddAttribute(30, "class", "btn btn-outline-primary");
        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _rangeOpen = true; }));
        builder.AddAttribute(32, "disabled", _busy);
        builder.AddMarkupContent(33, "<i class=\"bi bi-calendar-range me-1\"></i>");
        builder.AddContent(34, L["Rates.FetchRange"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(35, "\n");

        builder.OpenElement(36, "button");
        builder.AddAttribute(37, "class", "btn btn-outline-secondary");
        builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, MailAc));
        // Sending needs at least one known bulletin date, because the dialog's select offers only
        // dates from _tarihler.
        builder.AddAttribute(39, "disabled", _busy || _tarihler.Count == 0);
        builder.AddMarkupContent(40, "<i class=\"bi bi-envelope me-1\"></i>");
        builder.AddContent(41, L["Rates.SendMail"].Value);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(42, "\n");

        builder.OpenComponent<TcmbPolitikaNotu>(43);
        builder.CloseComponent();

        // durum mesajı
        if (_mesaj != null)
        {
            builder.OpenElement(44, "div");
            // The alert colour and its icon both follow _hata. Whoever sets _mesaj must also set
            // _hata, or a stale value from an earlier message decides the styling.
            builder.AddAttribute(45, "class", "alert " + (_hata ? "alert-danger" : "alert-success") + " alert-dismissible py-2 px-3 mb-3 d-flex align-items-center gap-2");
            builder.AddAttribute(46, "role", "alert");
            builder.OpenElement(47, "i");
            builder.AddAttribute(48, "class", "bi " + (_hata ? "bi-x-circle-fill" : "bi-check-circle-fill"));
            builder.CloseElement();
            builder.OpenElement(49, "span");
            builder.AddAttribute(50, "class", "text-break");
            builder.AddAttribute(51, "style", "white-space:pre-line");
            builder.AddContent(52, _mesaj);
            builder.CloseElement();
            builder.AddMarkupContent(53, "\n");
            builder.OpenElement(54, "button");
            builder.AddAttribute(55, "type", "button");
            builder.AddAttribute(56, "class", "btn-close btn-sm ms-auto");
            // Dismissing clears only the text. _hata keeps its value until the next operation
            // writes it.
            builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _mesaj = null; }));
            builder.CloseElement();
            builder.CloseElement();
        }

        // kur tablosu
        if (_loading)
        {
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "text-center py-4 text-muted");
            builder.AddMarkupContent(60, "<div class=\"spinner-border spinner-border-sm me-2\" role=\"status\"></div>");
            builder.AddContent(61, L["Common.Loading"].Value);
            builder.CloseElement();
        }
        else
        {
            // Grid over the archived rows with grouping and export enabled, keyed by kurlar, and
            // with every visible label passed in already localized.
            builder.OpenComponent<CalsalorGrid<KurSatirKaydi>>(62);
            builder.AddComponentParameter(63, "Items", _satirlar);
            builder.AddComponentParameter(64, "Columns", _columns);
            builder.AddComponentParameter(65, "GridKey", "kurlar");
            builder.AddComponentParameter(66, "EnableGrouping", true);
            builder.AddComponentParameter(67, "EnableExport", true);
            builder.AddComponentParameter(68, "DefaultGroup", "Tarih");
            builder.AddComponentParameter(69, "Fill", true);
            builder.AddComponentParameter(70, "ExportTitle", L["Rates.Title"].Value);
            builder.AddComponentParameter(71, "SearchPlaceholder", L["Rates.Search"].Value);
            builder.AddComponentParameter(72, "L_Group", L["Grid.Group"].Value);
            builder.AddComponentParameter(73, "L_Columns", L["Grid.Columns"].Value);
            builder.AddComponentParameter(74, "L_Grouping", L["Grid.Grouping"].Value);
            builder.AddComponentParameter(75, "L_GroupHint", L["Grid.GroupHint"].Value);
            builder.AddComponentParameter(76, "L_GroupChipTitle", L["Grid.GroupChipTitle"].Value);
            builder.AddComponentParameter(77, "L_ExpandAll", L["Grid.ExpandAll"].Value);
            builder.AddComponentParameter(78, "L_CollapseAll", L["Grid.CollapseAll"].Value);
            builder.AddComponentParameter(79, "L_ExcelFlat", L["Grid.ExcelFlat"].Value);
            builder.AddComponentParameter(80, "L_ExcelGrouped", L["Grid.ExcelGrouped"].Value);
            builder.AddComponentParameter(81, "L_Print", L["Grid.Print"].Value);
            builder.AddComponentParameter(82, "L_Records", L["Grid.Records"].Value);
            builder.AddComponentParameter(83, "L_Filter", L["Grid.Filter"].Value);
            builder.AddComponentParameter(84, "L_GrandTotal", L["Grid.GrandTotal"].Value);
            builder.AddComponentParameter(85, "L_All", L["Grid.All"].Value);
            builder.AddComponentParameter(86, "L_Empty", L["Grid.Empty"].Value);
            builder.AddComponentParameter(87, "L_SetFilter", L["Grid.SetFilter"].Value);
            builder.AddComponentParameter(88, "L_DateFrom", L["Grid.DateFrom"].Value);
            builder.AddComponentParameter(89, "L_DateTo", L["Grid.DateTo"].Value);
            // Extra toolbar content: range chips whose change reloads through AralikDegisti, and a
            // refresh button that calls Yukle with the current range.
            builder.AddAttribute(90, "ToolbarExtra", (RenderFragment)(t =>
            {
                t.OpenComponent<CalsalorAralikCipleri>(91);
                t.AddComponentParameter(92, "Value", _aralik);
                t.AddComponentParameter(93, "ValueChanged", EventCallback.Factory.Create<CalsalorAralik>(this, AralikDegisti));
                t.AddComponentParameter(94, "StorageKey", "kurlar");
                t.AddComponentParameter(95, "Disabled", _busy);
                t.AddComponentParameter(96, "Etiketler", CalsalorAralikEtiketleri.Coz(L));
                t.CloseComponent();
                t.AddMarkupContent(97, "\n");
                t.OpenElement(98, "button");
                t.AddAttribute(99, "class", "btn btn-sm btn-outline-secondary");
                t.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Yukle));
                t.AddAttribute(101, "title", L["Common.Refresh"].Value);
                t.AddMarkupContent(102, "<i class=\"bi bi-arrow-clockwise me-1\"></i>");
                t.AddContent(103, L["Common.Refresh"].Value);
                t.CloseElement();
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.AddMarkupContent(104, "\n");

        // tek tarih modalı
        builder.OpenComponent<CalsalorModal>(105);
        // Single-date import dialog. Its Fetch button is disabled while busy or while no target
        // date is chosen.
        builder.AddComponentParameter(106, "Open", _fetchOpen);
        builder.AddComponentParameter(107, "Title", L["Rates.FetchDate"].Value);
        builder.AddComponentParameter(108, "Width", "460px");
        // Closing through the modal only resets the flag. The chosen date is kept for the next
        // opening.
        builder.AddComponentParameter(109, "OnClose", EventCallback.Factory.Create(this, () => { _fetchOpen = false; }));
        builder.AddComponentParameter(110, "L_Close", L["Common.Close"].Value);
        builder.AddAttribute(111, "Body", (RenderFragment)(t =>
        {
            t.OpenElement(112, "label");
            t.AddAttribute(113, "class", "form-label fw-medium");
            t.AddContent(114, L["Rates.TargetDate"].Value);
            t.CloseElement();
            t.AddMarkupContent(115, "\n");
            t.OpenComponent<CalsalorDate>(116);
            t.AddComponentParameter(117, "Value", _hedef);
            // Clearing the date sets _hedef to null, which disables Fetch and makes TarihCekAsync
            // return at once.
            t.AddComponentParameter(118, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, v => { _hedef = v; }));
            t.CloseComponent();
            t.AddMarkupContent(119, "\n");
            t.OpenElement(120, "div");
            t.AddAttribute(121, "class", "form-text");
            t.AddContent(122, L["Rates.TargetDateHint"].Value);
            t.CloseElement();
        }));
        builder.AddAttribute(123, "Footer", (RenderFragment)(t =>
        {
            t.OpenElement(124, "button");
            t.AddAttribute(125, "class", "btn btn-outline-secondary");
            t.AddAttribute(126, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _fetchOpen = false; }));
            t.AddContent(127, L["Common.Cancel"].Value);
            t.CloseElement();
            t.AddMarkupContent(128, "\n");
            t.OpenElement(129, "button");
            t.AddAttribute(130, "class", "btn btn-primary");
            t.AddAttribute(131, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TarihCekAsync));
            t.AddAttribute(132, "disabled", _busy || _hedef == null);
            // Spinner inside the button while an import runs. It appears immediately because
            // TarihCekAsync calls StateHasChanged before awaiting.
            if (_busy) t.AddMarkupContent(133, "<span class=\"spinner-border spinner-border-sm me-1\"></span>");
            t.AddMarkupContent(134, "<i class=\"bi bi-cloud-download me-1\"></i>");
            t.AddContent(135, L["Rates.Fetch"].Value);
            t.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(136, "\n");

        // tarih aralığı modalı
        builder.OpenComponent<CalsalorModal>(137);
        // Range import dialog. Both ends must be set before Fetch is enabled, and Cancel is
        // disabled while the import runs.
        builder.AddComponentParameter(138, "Open", _rangeOpen);
        builder.AddComponentParameter(139, "Title", L["Rates.FetchRange"].Value);
        builder.AddComponentParameter(140, "Width", "520px");
        builder.AddComponentParameter(141, "OnClose", EventCallback.Factory.Create(this, () => { _rangeOpen = false; }));
        builder.AddComponentParameter(142, "L_Close", L["Common.Close"].Value);
        builder.AddAttribute(143, "Body", (RenderFragment)(t =>
        {
            t.OpenElement(144, "div");
            t.AddAttribute(145, "class", "row g-3");
            t.OpenElement(146, "div");
            t.AddAttribute(147, "class", "col-6");
            t.OpenElement(148, "label");
            t.AddAttribute(149, "class", "form-label fw-medium");
            t.AddContent(150, L["Grid.DateFrom"].Value);
            t.CloseElement();
            t.OpenComponent<CalsalorDate>(151);
            t.AddComponentParameter(152, "Value", _bas);
            t.AddComponentParameter(153, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, v => { _bas = v; }));
            t.CloseComponent();
            t.CloseElement();
            t.AddMarkupContent(154, "\n");
            t.OpenElement(155, "div");
            t.AddAttribute(156, "class", "col-6");
            t.OpenElement(157, "label");
            t.AddAttribute(158, "class", "form-label fw-medium");
            t.AddContent(159, L["Grid.DateTo"].Value);
            t.CloseElement();
            t.OpenComponent<CalsalorDate>(160);
            t.AddComponentParameter(161, "Value", _bit);
            t.AddComponentParameter(162, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, v => { _bit = v; }));
            t.CloseComponent();
            t.CloseElement();
            t.CloseElement();
            t.AddMarkupContent(163, "\n");
            t.OpenElement(164, "div");
            t.AddAttribute(165, "class", "form-text mt-2");
            t.AddContent(166, L["Rates.RangeHint"].Value);
            t.CloseElement();
            // The progress line needs both a running import and non-null progress text.
            if (_busy && _ilerleme != null)
            {
                t.OpenElement(167, "div");
                t.AddAttribute(168, "class", "mt-2 small text-muted");
                t.AddContent(169, _ilerleme);
                t.CloseElement();
            }
        }));
        builder.AddAttribute(170, "Footer", (RenderFragment)(t =>
        {
            t.OpenElement(171, "button");
            t.AddAttribute(172, "class", "btn btn-outline-secondary");
            t.AddAttribute(173, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _rangeOpen = false; }));
            t.AddAttribute(174, "disabled", _busy);
            t.AddContent(175, L["Common.Cancel"].Value);
            t.CloseElement();
            t.AddMarkupContent(176, "\n");
            t.OpenElement(177, "button");
            t.AddAttribute(178, "class", "btn btn-primary");
            t.AddAttribute(179, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AralikCekAsync));
            t.AddAttribute(180, "disabled", _busy || _bas == null || _bit == null);
            if (_busy) t.AddMarkupContent(181, "<span class=\"spinner-border spinner-border-sm me-1\"></span>");
            t.AddMarkupContent(182, "<i class=\"bi bi-cloud-download me-1\"></i>");
            t.AddContent(183, L["Rates.Fetch"].Value);
            t.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(184, "\n");

        // bülten e-posta modalı
        builder.OpenComponent<CalsalorModal>(185);
        // Bulletin mail dialog, opened by MailAc, which seeds the date and recipient fields before
        // setting _mailOpen.
        builder.AddComponentParameter(186, "Open", _mailOpen);
        builder.AddComponentParameter(187, "Title", L["Rates.SendMail"].Value);
        builder.AddComponentParameter(188, "Width", "520px");
        builder.AddComponentParameter(189, "OnClose", EventCallback.Factory.Create(this, () => { _mailOpen = false; }));
        builder.AddComponentParameter(190, "L_Close", L["Common.Close"].Value);
        builder.AddAttribute(191, "Body", (RenderFragment)(t =>
        {
            t.OpenElement(192, "div");
            t.AddAttribute(193, "class", "mb-3");
            t.OpenElement(194, "label");
            t.AddAttribute(195, "class", "form-label fw-medium");
            t.AddContent(196, L["Rates.BulletinDate"].Value);
            t.CloseElement();
            t.AddMarkupContent(197, "\n");
            t.OpenElement(198, "select");
            t.AddAttribute(199, "class", "form-select");
            // Manual two-way binding. The value comes from _mailTarih, onchange stores the chosen
            // option's value, and SetUpdatesAttributeName lets the renderer keep the DOM value in
            // step.
            t.AddAttribute(200, "value", BindConverter.FormatValue(_mailTarih));
            t.AddAttribute(201, "onchange", EventCallback.Factory.CreateBinder(this, v => { _mailTarih = v; }, _mailTarih));
            t.SetUpdatesAttributeName("value");
            foreach (var tarih in _tarihler)
            {
                t.OpenElement(202, "option");
                // Option values use yyyy-MM-dd so MailGonderAsync can parse them back into a
                // DateOnly, while the visible label uses dd.MM.yyyy.
                t.AddAttribute(203, "value", tarih.ToString("yyyy-MM-dd"));
                t.AddContent(204, tarih.ToString("dd.MM.yyyy"));
                t.CloseElement();
            }
            t.CloseElement();
            t.CloseElement();
            t.AddMarkupContent(205, "\n");
            t.OpenElement(206, "div");
            t.OpenElement(207, "label");
            t.AddAttribute(208, "class", "form-label fw-medium");
            t.AddContent(209, L["Settings.Mail.Recipients"].Value);
            t.CloseElement();
            t.AddMarkupContent(210, "\n");
            t.OpenElement(211, "input");
            t.AddAttribute(212, "type", "text");
            t.AddAttribute(213, "class", "form-control");
            t.AddAttribute(214, "placeholder", L["Rates.RecipientsHint"].Value);
            t.AddAttribute(215, "value", BindConverter.FormatValue(_mailAlici));
            // Recipients are one free-text string, passed unchanged to the mail service and shown
            // in the success message.
            t.AddAttribute(216, "onchange", EventCallback.Factory.CreateBinder(this, v => { _mailAlici = v; }, _mailAlici));
            t.SetUpdatesAttributeName("value");
            t.CloseElement();
            t.CloseElement();
        }));
        builder.AddAttribute(217, "Footer", (RenderFragment)(t =>
        {
            t.OpenElement(218, "button");
            t.AddAttribute(219, "class", "btn btn-outline-secondary");
            t.AddAttribute(220, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _mailOpen = false; }));
            t.AddContent(221, L["Common.Cancel"].Value);
            t.CloseElement();
            t.AddMarkupContent(222, "\n");
            t.OpenElement(223, "button");
            t.AddAttribute(224, "class", "btn btn-primary");
            t.AddAttribute(225, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, MailGonderAsync));
            // Only _busy disables Send. An empty or unparsable date is handled in MailGonderAsync,
            // which then does nothing.
            t.AddAttribute(226, "disabled", _busy);
            if (_busy) t.AddMarkupContent(227, "<span class=\"spinner-border spinner-border-sm me-1\"></span>");
            t.AddMarkupContent(228, "<i class=\"bi bi-send me-1\"></i>");
            t.AddContent(229, L["Rates.Send"].Value);
            t.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the grid columns once, with the date column shown. It then tries to move the default
    /// target and range end to a date from the import service, and loads the grid.
    /// </summary>
    protected override void OnInitialized()
    {
        _columns = RateColumns.Build(L, dateVisible: true);
        try
        {
            // Takes the second element of the tuple from ElleHedefAraligi and uses it at midnight
            // as both the single-date target and the range end. Any exception is swallowed,
            // leaving the today-based defaults in place.
            var enSon = Import.ElleHedefAraligi().Item2;
            _hedef = enSon.ToDateTime(TimeOnly.MinValue);
            _bit = _hedef;
        }
        catch { }
        // Runs synchronously before the first render, so that render already shows the loaded rows
        // or the load error.
        Yukle();
    }

    /// <summary>
    /// Stores the chip selection before reloading, since Yukle reads _aralik to compute the query
    /// range.
    /// </summary>
    private void AralikDegisti(CalsalorAralik t) { _aralik = t; Yukle(); }

    /// <summary>
    /// Reloads grid rows and mail dates from the archive. The day bounds come from the chip
    /// selection and the current local time. An exception becomes an error message; if it comes
    /// from the second call, the rows are already replaced while _tarihler keeps its old list.
    /// _loading is reset in finally whatever happens.
    /// </summary>
    private void Yukle()
    {
        _loading = true;
        try
        {
            var (bas, bit) = CalsalorTarihAraligi.Gun(_aralik, DateTime.Now);
            _satirlar = Arsiv.SatirlariListele(bas, bit, 20000);
            _tarihler = Arsiv.BultenTarihleri(400);
        }
        catch (Exception ex) { _mesaj = ex.Message; _hata = true; }
        finally { _loading = false; }
    }

    /// <summary>
    /// Returns the signed-in user's name, or null when the principal has no identity. The
    /// authentication state is awaited on each call.
    /// </summary>
    private async Task<string?> Kullanici()
    {
        return (await AuthStateTask).User.Identity?.Name;
    }

    /// <summary>
    /// Imports rates for the single target date as a manual run and reports the result through
    /// Sonuc. The grid is reloaded in finally whether the run succeeded, failed or threw.
    /// </summary>
    private async Task TarihCekAsync()
    {
        if (_hedef == null) return;
        // StateHasChanged forces a render before the await, so buttons disable and the spinner
        // shows at once. The old message is cleared so it is not shown beside the new result.
        _busy = true; _mesaj = null; StateHasChanged();
        try
        {
            var sonuc = await Import.CalistirAsync(
                new KurCalismaIstegi(DateOnly.FromDateTime(_hedef.Value), KurCalismaTetik.Elle, await Kullanici()));
            Sonuc(sonuc);
            // The dialog closes whenever the service returns a result, even an unsuccessful one.
            // Only an exception keeps it open, with the exception message shown.
            _fetchOpen = false;
        }
        catch (Exception ex) { _hata = true; _mesaj = ex.Message; }
        finally { _busy = false; Yukle(); }
    }

    /// <summary>
    /// Imports every date in the chosen range through AralikCalistirAsync, then builds one summary
    /// message from the returned results.
    /// </summary>
    private async Task AralikCekAsync()
    {
        if (_bas == null || _bit == null) return;
        _busy = true; _mesaj = null; StateHasChanged();
        try
        {
            var bas = DateOnly.FromDateTime(_bas.Value);
            var bit = DateOnly.FromDateTime(_bit.Value);
            var sonuclar = await Import.AralikCalistirAsync(bas, bit, await Kullanici());
            var ok = sonuclar.Count(x => x.Basarili);
            var hata = sonuclar.Count - ok;
            // Red styling appears only when nothing succeeded. For example, 8 results with 6
            // successes and 2 failures give _hata false, while 3 results with 0 successes give
            // true. An empty result list also counts as success.
            _hata = hata > 0 && ok == 0;
            // The resource string needs six placeholders: total, successes, failures, then the
            // Eklenen, Guncellenen and Atlanan counts summed over all results, failed ones
            // included.
            _mesaj = string.Format(L["Rates.RangeDone"].Value,
                sonuclar.Count, ok, hata,
                sonuclar.Sum(x => x.Ozet.Eklenen),
                sonuclar.Sum(x => x.Ozet.Guncellenen),
                sonuclar.Sum(x => x.Ozet.Atlanan));
            var hatalar = sonuclar.Where(x => !x.Basarili)
                .Select(x => $"{x.Istek.HedefTarih:dd.MM.yyyy}: {x.Ozet.Hata}").ToList();
            // At most five failures are listed, one per line as date followed by error. With 7
            // failures, the first five are shown, followed by a line holding an ellipsis.
            if (hatalar.Count > 0) _mesaj += "\n" + string.Join("\n", hatalar.Take(5)) + (hatalar.Count > 5 ? "\n…" : "");
            // As with a single date, the dialog closes once results come back, whatever they
            // contain.
            _rangeOpen = false;
        }
        catch (Exception ex) { _hata = true; _mesaj = ex.Message; }
        finally { _busy = false; _ilerleme = null; Yukle(); }
    }

    /// <summary>
    /// Prepares and opens the mail dialog. The date defaults to the first entry of _tarihler in the
    /// order the repository returned. Recipients are reread from settings on each opening,
    /// replacing earlier edits.
    /// </summary>
    private void MailAc()
    {
        _mailTarih = _tarihler.Count > 0 ? _tarihler[0].ToString("yyyy-MM-dd") : "";
        _mailAlici = Ayarlar.Oku().MailAlicilar;
        _mailOpen = true;
    }

    private async Task MailGonderAsync()
    {
        // An empty or unparsable date ends the call silently, before _busy or any message is set.
        if (!DateOnly.TryParse(_mailTarih, out var t)) return;
        _busy = true; _mesaj = null; StateHasChanged();
        try
        {
            var (durum, hata) = await Mail.BultenGonderAsync(t, _mailAlici, await Kullanici(), CancellationToken.None);
            // Success is recognised only by the exact status string Gönderildi. Any other status
            // is treated as a failure and shown together with the returned error text.
            _hata = durum != "Gönderildi";
            _mesaj = _hata ? L["Rates.MailFail"].Value + ": " + hata : string.Format(L["Rates.MailOk"].Value, _mailAlici);
            // On failure the dialog stays open and keeps the entered recipients. Unlike an import,
            // a mail send is not followed by a grid reload.
            if (!_hata) _mailOpen = false;
        }
        catch (Exception ex) { _hata = true; _mesaj = ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Turns one import result into the status message and the error flag used for its styling.
    /// </summary>
    private void Sonuc(KurCalismaSonucu r)
    {
        _hata = !r.Basarili;
        // The success text needs seven placeholders in this order: bulletin date as dd.MM.yyyy
        // (null when absent), company count, added, updated, skipped, mail status, then the
        // completion value.
        _mesaj = r.Basarili
            ? string.Format(L["Dashboard.RunOk"].Value,
                r.Ozet.BultenTarihi?.ToString("dd.MM.yyyy"), r.Ozet.FirmaSayisi, r.Ozet.Eklenen,
                r.Ozet.Guncellenen, r.Ozet.Atlanan, r.MailDurumu, r.Ozet.Tamamlanan)
            : L["Dashboard.RunFail"].Value + ": " + r.Ozet.Hata;
        // Warnings are appended one per line, even on a successful run, and the pre-line alert
        // shows them as separate lines.
        if (r.Ozet.Uyarilar.Count > 0) _mesaj += "\n" + string.Join("\n", r.Ozet.Uyarilar);
    }
}
