/*
 * Shows a history of runs in a grid, filtered by a date-range chip, and opens a side drawer with
 * one run's details and its write records when a row or its info button is clicked. OnInitialized
 * builds the column set once and loads the list. Changing the range or pressing refresh reloads it
 * through Yukle. Ac fills _secili and _yazimlar for the drawer. Admin users can also roll back the
 * selected run or purge runs; both ask for confirmation, call a service or repository, report the
 * outcome through _mesaj and _hata, and then reload. _busy is shared by both actions and disables
 * their controls while either one runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Calsalor.Blazor;
using Calsalor.Blazor.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using TcmbKur.App.Components.Shared;
using TcmbKur.App.Resources;
using TcmbKur.App.Services;
using TcmbKur.Core;
using TcmbKur.Core.Data;
using TcmbKur.Core.Logo;

namespace TcmbKur.App.Components.Pages;

/// <summary>Çalışma geçmişi — CALSALOR Grid, aralık çipleri, detay çekmecesi; geri alma burada da yapılabilir.</summary>
[Authorize]
[Route("/calismalar")]
public class Calismalar : ComponentBase
{
    /// <summary>
    /// Rows handed to the grid. The field starts as an empty array rather than null, so the grid
    /// always gets a list. A failed load leaves the previous rows in place.
    /// </summary>
    IReadOnlyList<KurCalismaKaydi> _calismalar = Array.Empty<KurCalismaKaydi>();
    /// <summary>
    /// Column definitions, built once by Kolonlar before the first load. Titles are localized at
    /// that moment and are not rebuilt if the culture changes later.
    /// </summary>
    List<CalsalorColumn<KurCalismaKaydi>> _columns = new();
    /// <summary>
    /// Run shown in the drawer. Ac sets it, Kapat clears it, and GeriAlAsync re-reads it after a
    /// rollback. Drawer content and the scrim render only while it is non-null.
    /// </summary>
    KurCalismaKaydi? _secili;
    /// <summary>
    /// Write records of the selected run. They drive the table, the count badge and the rollback
    /// button, which is disabled when this list is empty.
    /// </summary>
    IReadOnlyList<LogoYazimKaydi> _yazimlar = Array.Empty<LogoYazimKaydi>();
    /// <summary>
    /// Active range chip, which starts at Bugun. Yukle turns it into UTC bounds, and TemizleAsync
    /// uses only its start.
    /// </summary>
    CalsalorAralik _aralik = CalsalorAralik.Bugun;
    /// <summary>
    /// _busy blocks the range chips, the purge button and the rollback button while an action runs.
    /// _hata only chooses the alert's colour and icon. It is not cleared when the alert is
    /// dismissed, but every path that sets a new message also sets _hata, except the rollback path,
    /// which sets it from the result.
    /// </summary>
    bool _loading, _busy, _hata, _drawerOpen;
    /// <summary>
    /// Alert text. Null hides the alert. Lines are separated with "\n" and shown on their own lines
    /// through pre-line white-space.
    /// </summary>
    string? _mesaj;

    /// <summary>
    /// Awaited in GeriAlAsync to record who performed the rollback. It is dereferenced with the
    /// null-forgiving operator, so it must be cascaded on this page.
    /// </summary>
    [CascadingParameter]
    Task<AuthenticationState>? AuthStateTask { get; set; }

    /// <summary>
    /// Optional in-app confirmation dialog. When no ancestor cascades one, both actions fall back
    /// to the browser's confirm through JS.
    /// </summary>
    [CascadingParameter]
    CalsalorConfirm? Confirm { get; set; }

    [Inject]
    IJSRuntime JS { get; set; } = default!;

    [Inject]
    KurGeriAlmaService GeriAlma { get; set; } = default!;

    [Inject]
    KurArsivRepository Arsiv { get; set; } = default!;

    [Inject]
    IStringLocalizer<AppStrings> L { get; set; } = default!;

    [Inject]
    ICalsalorMarkaBaglami Marka { get; set; } = default!;

    /// <summary>
    /// Builds the markup in this order: page title, header, optional alert, grid or loading text,
    /// optional scrim, then the drawer. The integer passed to each builder call is a sequence
    /// number tied to its position in the code. If calls are added or moved, the numbers must stay
    /// unique and increasing within each fragment so the renderer's diffing stays correct.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The browser tab title joins the runs label and the app title with a dash.
        __builder.OpenComponent<PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.AddContent(2, L["Nav.Runs"].Value);
            __builder2.AddMarkupContent(3, " — ");
            __builder2.AddContent(4, L["App.Title"].Value);
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(5, "\n\n");

        __builder.OpenElement(6, "div");
        __builder.AddAttribute(7, "class", "calsalor-dock");

        __builder.OpenElement(8, "div");
        __builder.AddAttribute(9, "class", "calsalor-page-head mb-3");
        __builder.OpenElement(10, "div");
        __builder.OpenElement(11, "h1");
        __builder.AddAttribute(12, "class", "calsalor-page-title");
        __builder.AddMarkupContent(13, "<i class=\"ti ti-history me-2 text-secondary\"></i>");
        __builder.AddContent(14, L["Runs.Title"].Value);
        __builder.CloseElement();
        __builder.AddMarkupContent(15, "\n");
        __builder.OpenElement(16, "div");
        __builder.AddAttribute(17, "class", "calsalor-page-sub");
        __builder.AddContent(18, L["Runs.Subtitle"].Value);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();

        // Shown whenever a message is set. The close button only nulls _mesaj and leaves _hata as
        // it is.
        if (_mesaj is not null)
        {
            __builder.OpenElement(19, "div");
            // Red styling when _hata is true and green otherwise. The same flag chooses the icon
            // below.
            __builder.AddAttribute(20, "class", $"alert {(_hata ? "alert-danger" : "alert-success")} alert-dismissible py-2 px-3 mb-3 d-flex align-items-center gap-2");
            __builder.AddAttribute(21, "role", "alert");
            __builder.OpenElement(22, "i");
            __builder.AddAttribute(23, "class", $"bi {(_hata ? "bi-x-circle-fill" : "bi-check-circle-fill")}");
            __builder.CloseElement();
            __builder.OpenElement(24, "span");
            __builder.AddAttribute(25, "class", "text-break");
            __builder.AddAttribute(26, "style", "white-space:pre-line");
            __builder.AddContent(27, _mesaj);
            __builder.CloseElement();
            __builder.AddMarkupContent(28, "\n");
            __builder.OpenElement(29, "button");
            __builder.AddAttribute(30, "type", "button");
            __builder.AddAttribute(31, "class", "btn-close btn-sm ms-auto");
            __builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _mesaj = null; }));
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // While _loading is set, loading text replaces the grid. Otherwise the grid gets the
        // current rows and columns.
        if (_loading)
        {
            __builder.OpenElement(33, "div");
            __builder.AddAttribute(34, "class", "text-center py-4 text-muted");
            __builder.AddMarkupContent(35, "<div class=\"spinner-border spinner-border-sm me-2\" role=\"status\"></div>");
            __builder.AddContent(36, L["Common.Loading"].Value);
            __builder.CloseElement();
        }
        else
        {
            // GridKey identifies this grid instance to the component. Clicking a row calls Ac with
            // that row's record and opens the drawer.
            __builder.OpenComponent<CalsalorGrid<KurCalismaKaydi>>(37);
            __builder.AddComponentParameter(38, "Items", _calismalar);
            __builder.AddComponentParameter(39, "Columns", _columns);
            __builder.AddComponentParameter(40, "GridKey", "calismalar");
            __builder.AddComponentParameter(41, "EnableGrouping", true);
            __builder.AddComponentParameter(42, "EnableExport", true);
            __builder.AddComponentParameter(43, "Fill", true);
            __builder.AddComponentParameter(44, "OnRowClick", EventCallback.Factory.Create<KurCalismaKaydi>(this, Ac));
            __builder.AddComponentParameter(45, "ExportTitle", L["Runs.Title"].Value);
            __builder.AddComponentParameter(46, "SearchPlaceholder", L["Runs.Search"].Value);
            // Every L_ parameter passes a localized label for the grid's own toolbar, menus and
            // filters. Each string is resolved on every render.
            __builder.AddComponentParameter(47, "L_Group", L["Grid.Group"].Value);
            __builder.AddComponentParameter(48, "L_Columns", L["Grid.Columns"].Value);
            __builder.AddComponentParameter(49, "L_Grouping", L["Grid.Grouping"].Value);
            __builder.AddComponentParameter(50, "L_GroupHint", L["Grid.GroupHint"].Value);
            __builder.AddComponentParameter(51, "L_GroupChipTitle", L["Grid.GroupChipTitle"].Value);
            __builder.AddComponentParameter(52, "L_ExpandAll", L["Grid.ExpandAll"].Value);
            __builder.AddComponentParameter(53, "L_CollapseAll", L["Grid.CollapseAll"].Value);
            __builder.AddComponentParameter(54, "L_ExcelFlat", L["Grid.ExcelFlat"].Value);
            __builder.AddComponentParameter(55, "L_ExcelGrouped", L["Grid.ExcelGrouped"].Value);
            __builder.AddComponentParameter(56, "L_Print", L["Grid.Print"].Value);
            __builder.AddComponentParameter(57, "L_Records", L["Grid.Records"].Value);
            __builder.AddComponentParameter(58, "L_Filter", L["Grid.Filter"].Value);
            __builder.AddComponentParameter(59, "L_GrandTotal", L["Grid.GrandTotal"].Value);
            __builder.AddComponentParameter(60, "L_All", L["Grid.All"].Value);
            __builder.AddComponentParameter(61, "L_Empty", L["Grid.Empty"].Value);
            __builder.AddComponentParameter(62, "L_SetFilter", L["Grid.SetFilter"].Value);
            __builder.AddComponentParameter(63, "L_DateFrom", L["Grid.DateFrom"].Value);
            __builder.AddComponentParameter(64, "L_DateTo", L["Grid.DateTo"].Value);
            // Extra toolbar content: range chips, a refresh button, and an Admin-only purge
            // button.
            __builder.AddAttribute(65, "ToolbarExtra", (RenderFragment)(__builder2 =>
            {
                // A chip change calls AralikDegisti, which stores the new range and reloads. The
                // chips are disabled while an action is busy. Their labels come from
                // CalsalorAralikEtiketleri.Coz using this page's localizer.
                __builder2.OpenComponent<CalsalorAralikCipleri>(66);
                __builder2.AddComponentParameter(67, "Value", _aralik);
                __builder2.AddComponentParameter(68, "ValueChanged", EventCallback.Factory.Create<CalsalorAralik>(this, AralikDegisti));
                __builder2.AddComponentParameter(69, "StorageKey", "calismalar");
                __builder2.AddComponentParameter(70, "Disabled", _busy);
                __builder2.AddComponentParameter(71, "Etiketler", CalsalorAralikEtiketleri.Coz(L));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(72, "\n");

                // Reloads with the current range without changing it.
                __builder2.OpenElement(73, "button");
                __builder2.AddAttribute(74, "class", "btn btn-sm btn-outline-secondary");
                __builder2.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Yukle));
                __builder2.AddAttribute(76, "title", L["Common.Refresh"].Value);
                __builder2.AddMarkupContent(77, "<i class=\"bi bi-arrow-clockwise me-1\"></i>");
                __builder2.AddContent(78, L["Common.Refresh"].Value);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(79, "\n");

                // Only members of the Admin role see the purge button.
                __builder2.OpenComponent<AuthorizeView>(80);
                __builder2.AddComponentParameter(81, "Roles", "Admin");
                __builder2.AddAttribute(82, "ChildContent", (RenderFragment<AuthenticationState>)(context => __builder3 =>
                {
                    __builder3.OpenElement(83, "button");
                    __builder3.AddAttribute(84, "class", "btn btn-sm btn-outline-danger");
                    __builder3.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TemizleAsync));
                    __builder3.AddAttribute(86, "title", L["Runs.PurgeHint"].Value);
                    __builder3.AddAttribute(87, "disabled", _busy);
                    __builder3.AddMarkupContent(88, "<i class=\"bi bi-trash3 me-1\"></i>");
                    __builder3.AddContent(89, L["Runs.Purge"].Value);
                    __builder3.CloseElement();
                }));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
        }
        __builder.CloseElement();

        // The backdrop exists only while the drawer is open with a selection. Clicking it closes
        // the drawer through Kapat.
        if (_drawerOpen && _secili is not null)
        {
            __builder.OpenElement(90, "div");
            __builder.AddAttribute(91, "class", "calsalor-scrim");
            __builder.AddAttribute(92, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Kapat));
            __builder.AddAttribute(93, "style", "display:block;");
            __builder.CloseElement();
        }

        // The drawer element is always rendered. Opening and closing only toggles the show class
        // and the visibility style, so its header stays in the markup even when it is hidden.
        __builder.OpenElement(94, "div");
        __builder.AddAttribute(95, "class", "offcanvas offcanvas-end calsalor-drawer-wide " + (_drawerOpen ? "show" : ""));
        __builder.AddAttribute(96, "tabindex", "-1");
        __builder.AddAttribute(97, "style", $"visibility:{(_drawerOpen ? "visible" : "hidden")};");
        __builder.AddAttribute(98, "aria-label", L["Runs.Detail"].Value);

        __builder.OpenElement(99, "div");
        __builder.AddAttribute(100, "class", "offcanvas-header border-bottom");
        __builder.OpenElement(101, "h5");
        __builder.AddAttribute(102, "class", "offcanvas-title");
        __builder.AddContent(103, L["Runs.Detail"].Value);
        __builder.AddContent(104, " ");
        // Adds the target date to the header, such as "· 05.03.2024", or nothing when no run is
        // selected.
        __builder.AddContent(105, _secili is null ? "" : $"· {_secili.HedefTarih:dd.MM.yyyy}");
        __builder.CloseElement();
        __builder.AddMarkupContent(106, "\n");
        __builder.OpenElement(107, "button");
        __builder.AddAttribute(108, "type", "button");
        __builder.AddAttribute(109, "class", "btn-close");
        __builder.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Kapat));
        __builder.AddAttribute(111, "aria-label", L["Common.Close"].Value);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(112, "\n");

        __builder.OpenElement(113, "div");
        __builder.AddAttribute(114, "class", "offcanvas-body small");
        // The body is filled only for a selected run. Otherwise it stays an empty container.
        if (_secili is not null)
        {
            var s = _secili;

            __builder.OpenElement(115, "dl");
            __builder.AddAttribute(116, "class", "row mb-3");

            __builder.OpenElement(117, "dt");
            __builder.AddAttribute(118, "class", "col-4");
            __builder.AddContent(119, L["Runs.Started"].Value);
            __builder.CloseElement();
            __builder.OpenElement(120, "dd");
            __builder.AddAttribute(121, "class", "col-8");
            // The stored start time is UTC. It is converted with ToLocalTime, which uses the local
            // time zone of the process running this component.
            __builder.AddContent(122, s.BaslangicUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"));
            __builder.CloseElement();
            __builder.AddMarkupContent(123, "\n");

            __builder.OpenElement(124, "dt");
            __builder.AddAttribute(125, "class", "col-4");
            __builder.AddContent(126, L["Runs.Trigger"].Value);
            __builder.CloseElement();
            __builder.OpenElement(127, "dd");
            __builder.AddAttribute(128, "class", "col-8");
            __builder.AddContent(129, TetikEtiketi(s.Tetik));
            __builder.AddContent(130, " ");
            // The user name is appended after a dot only when present. The trigger label comes
            // from TetikEtiketi.
            __builder.AddContent(131, s.Kullanici is null ? "" : "· " + s.Kullanici);
            __builder.CloseElement();
            __builder.AddMarkupContent(132, "\n");

            __builder.OpenElement(133, "dt");
            __builder.AddAttribute(134, "class", "col-4");
            __builder.AddContent(135, L["Runs.Status"].Value);
            __builder.CloseElement();
            __builder.OpenElement(136, "dd");
            __builder.AddAttribute(137, "class", "col-8");
            __builder.OpenElement(138, "span");
            // Badge colour and text both come from DurumAyrinti, through CalismaDurumu.Renk and
            // the localized key from CalismaDurumu.Anahtar.
            __builder.AddAttribute(139, "class", $"badge bg-{DurumRenk(s.DurumAyrinti)}");
            __builder.AddContent(140, DurumEtiketi(s.DurumAyrinti));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(141, "\n");

            __builder.OpenElement(142, "dt");
            __builder.AddAttribute(143, "class", "col-4");
            __builder.AddContent(144, L["Runs.Target"].Value);
            __builder.CloseElement();
            __builder.OpenElement(145, "dd");
            __builder.AddAttribute(146, "class", "col-8");
            __builder.AddContent(147, s.HedefTarih.ToString("dd.MM.yyyy"));
            __builder.CloseElement();
            __builder.AddMarkupContent(148, "\n");

            __builder.OpenElement(149, "dt");
            __builder.AddAttribute(150, "class", "col-4");
            __builder.AddContent(151, L["Rates.BulletinDate"].Value);
            __builder.CloseElement();
            __builder.OpenElement(152, "dd");
            __builder.AddAttribute(153, "class", "col-8");
            // The bulletin date is nullable and shows a dash when missing. The bulletin number is
            // appended only when present.
            __builder.AddContent(154, s.BultenTarihi?.ToString("dd.MM.yyyy") ?? "—");
            __builder.AddContent(155, " ");
            __builder.AddContent(156, s.BultenNo is null ? "" : "· " + s.BultenNo);
            __builder.CloseElement();
            __builder.AddMarkupContent(157, "\n");

            __builder.OpenElement(158, "dt");
            __builder.AddAttribute(159, "class", "col-4");
            __builder.AddContent(160, L["Runs.Counts"].Value);
            __builder.CloseElement();
            __builder.OpenElement(161, "dd");
            __builder.AddAttribute(162, "class", "col-8");
            // The resource string must take six placeholders, {0} to {5}, in this order: rate
            // count, firm count, inserted, updated, skipped, completed.
            __builder.AddContent(163, string.Format(L["Runs.CountsFmt"].Value,
                s.KurSayisi, s.FirmaSayisi, s.Eklenen, s.Guncellenen, s.Atlanan, s.Tamamlanan));
            __builder.CloseElement();
            __builder.AddMarkupContent(164, "\n");

            __builder.OpenElement(165, "dt");
            __builder.AddAttribute(166, "class", "col-4");
            __builder.AddContent(167, L["Dashboard.MailStatus"].Value);
            __builder.CloseElement();
            __builder.OpenElement(168, "dd");
            __builder.AddAttribute(169, "class", "col-8");
            // The mail status is shown as stored. The mail error follows a dash only when present.
            __builder.AddContent(170, s.MailDurumu);
            __builder.AddContent(171, " ");
            __builder.AddContent(172, s.MailHata is null ? "" : "— " + s.MailHata);
            __builder.CloseElement();

            // The source link appears only when a URL is stored. It opens in a new tab with
            // rel=noopener.
            if (s.KaynakUrl is not null)
            {
                __builder.AddMarkupContent(173, "<dt class=\"col-4\">URL</dt>");
                __builder.OpenElement(174, "dd");
                __builder.AddAttribute(175, "class", "col-8 text-break");
                __builder.OpenElement(176, "a");
                __builder.AddAttribute(177, "href", s.KaynakUrl);
                __builder.AddAttribute(178, "target", "_blank");
                __builder.AddAttribute(179, "rel", "noopener");
                __builder.AddContent(180, s.KaynakUrl);
                __builder.CloseElement();
                __builder.CloseElement();
            }

            // Rollback details appear only for rolled-back runs. GeriAlindiUtc is dereferenced
            // with the null-forgiving operator, so a record marked rolled back must carry that
            // timestamp, or Value throws.
            if (s.GeriAlindi)
            {
                __builder.OpenElement(181, "dt");
                __builder.AddAttribute(182, "class", "col-4");
                __builder.AddContent(183, L["Runs.RolledBackAt"].Value);
                __builder.CloseElement();
                __builder.OpenElement(184, "dd");
                __builder.AddAttribute(185, "class", "col-8");
                __builder.AddContent(186, s.GeriAlindiUtc!.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
                __builder.AddContent(187, " ");
                __builder.AddContent(188, s.GeriAlanKullanici is null ? "" : "· " + s.GeriAlanKullanici);
                __builder.AddMarkupContent(189, "<br>");
                __builder.OpenElement(190, "span");
                __builder.AddAttribute(191, "class", "text-muted");
                __builder.AddAttribute(192, "style", "white-space:pre-line");
                __builder.AddContent(193, s.GeriAlmaNotu);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();

            // The run's error text appears in a red box and its warnings in a yellow one, each
            // only when non-null.
            if (s.Hata is not null)
            {
                __builder.OpenElement(194, "div");
                __builder.AddAttribute(195, "class", "alert alert-danger py-2 small text-break");
                __builder.AddContent(196, s.Hata);
                __builder.CloseElement();
            }

            if (s.Uyarilar is not null)
            {
                __builder.OpenElement(197, "div");
                __builder.AddAttribute(198, "class", "alert alert-warning py-2 small");
                __builder.AddAttribute(199, "style", "white-space:pre-line");
                __builder.AddContent(200, s.Uyarilar);
                __builder.CloseElement();
            }

            // The heading for the write records shows their count in a badge, which is 0 when Ac
            // could not load them.
            __builder.OpenElement(201, "div");
            __builder.AddAttribute(202, "class", "d-flex align-items-center justify-content-between mb-2");
            __builder.OpenElement(203, "h6");
            __builder.AddAttribute(204, "class", "fw-semibold mb-0");
            __builder.AddContent(205, L["Runs.LogoWrites"].Value);
            __builder.AddContent(206, " ");
            __builder.OpenElement(207, "span");
            __builder.AddAttribute(208, "class", "badge bg-secondary-subtle text-secondary");
            __builder.AddContent(209, _yazimlar.Count);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(210, "\n");

            // The rollback button is shown only to Admin members.
            __builder.OpenComponent<AuthorizeView>(211);
            __builder.AddComponentParameter(212, "Roles", "Admin");
            __builder.AddAttribute(213, "ChildContent", (RenderFragment<AuthenticationState>)(context => __builder2 =>
            {
                __builder2.OpenElement(214, "button");
                __builder2.AddAttribute(215, "class", "btn btn-sm btn-danger");
                __builder2.AddAttribute(216, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GeriAlAsync));
                // Disabled while busy, when the run is already rolled back, or when there are no
                // writes to undo.
                __builder2.AddAttribute(217, "disabled", _busy || s.GeriAlindi || _yazimlar.Count == 0);
                // The tooltip explains why the button is disabled, and "already rolled back" wins
                // over "nothing to roll back". When the button is enabled the tooltip is empty.
                __builder2.AddAttribute(218, "title", s.GeriAlindi
                    ? L["Runs.Tip.AlreadyRolledBack"].Value
                    : _yazimlar.Count == 0 ? L["Runs.Tip.NothingToRollback"].Value : "");
                // A spinner replaces the icon while an action is busy. GeriAlAsync calls
                // StateHasChanged before its service call so the spinner appears.
                if (_busy)
                    __builder2.AddMarkupContent(219, "<span class=\"spinner-border spinner-border-sm me-1\"></span>");
                else
                    __builder2.AddMarkupContent(220, "<i class=\"bi bi-arrow-counterclockwise me-1\"></i>");
                __builder2.AddContent(221, L["Runs.Rollback"].Value);
                __builder2.CloseElement();
            }));
            __builder.CloseComponent();
            __builder.CloseElement();

            // The table renders only when there are write records. It scrolls inside a 360px box
            // and keeps its header row pinned.
            if (_yazimlar.Count > 0)
            {
                __builder.OpenElement(222, "div");
                __builder.AddAttribute(223, "class", "table-responsive border rounded");
                __builder.AddAttribute(224, "style", "max-height:360px");
                __builder.OpenElement(225, "table");
                __builder.AddAttribute(226, "class", "table table-sm table-hover mb-0 tabular-nums");

                __builder.OpenElement(227, "thead");
                __builder.AddAttribute(228, "class", "table-light sticky-top");
                __builder.OpenElement(229, "tr");
                __builder.OpenElement(230, "th");
                __builder.AddContent(231, L["Runs.Firm"].Value);
                __builder.CloseElement();
                __builder.OpenElement(232, "th");
                __builder.AddContent(233, L["Runs.Table"].Value);
                __builder.CloseElement();
                __builder.OpenElement(234, "th");
                __builder.AddContent(235, L["Runs.Op"].Value);
                __builder.CloseElement();
                __builder.OpenElement(236, "th");
                __builder.AddContent(237, L["Rates.Code"].Value);
                __builder.CloseElement();
                __builder.AddMarkupContent(238, "<th class=\"text-end\">R1</th>");
                __builder.AddMarkupContent(239, "<th class=\"text-end\">R2</th>");
                __builder.AddMarkupContent(240, "<th class=\"text-end\">R3</th>");
                __builder.AddMarkupContent(241, "<th class=\"text-end\">R4</th>");
                __builder.AddMarkupContent(242, "<th>LREF</th>");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(243, "\n");

                __builder.OpenElement(244, "tbody");
                foreach (var y in _yazimlar)
                {
                    __builder.OpenElement(245, "tr");

                    __builder.OpenElement(246, "td");
                    // Firm number 0 shows as a dash. Other values are padded to three digits, so 5
                    // becomes "005", while 1234 stays "1234".
                    __builder.AddContent(247, y.FirmNr == 0 ? "—" : y.FirmNr.ToString("000"));
                    __builder.CloseElement();

                    __builder.OpenElement(248, "td");
                    __builder.AddAttribute(249, "class", "font-monospace");
                    __builder.AddContent(250, y.Tablo);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(251, "\n");

                    __builder.OpenElement(252, "td");
                    __builder.OpenElement(253, "span");
                    // RozetSinifi and RozetMetni each classify the record separately, once for the
                    // colour and once for the text.
                    __builder.AddAttribute(254, "class", "badge " + RozetSinifi(y));
                    __builder.AddContent(255, RozetMetni(y));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(256, "\n");

                    __builder.OpenElement(257, "td");
                    __builder.AddAttribute(258, "class", "fw-semibold");
                    __builder.AddContent(259, y.Kod);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(260, "\n");

                    __builder.OpenElement(261, "td");
                    __builder.AddAttribute(262, "class", "text-end");
                    // "0.####" keeps at most four decimals and drops trailing zeros, so 1.50000
                    // shows as "1.5" and 2.123456 rounds to "2.1235". The decimal separator
                    // follows the current culture.
                    __builder.AddContent(263, y.Rates1.ToString("0.####"));
                    __builder.CloseElement();
                    __builder.OpenElement(264, "td");
                    __builder.AddAttribute(265, "class", "text-end");
                    __builder.AddContent(266, y.Rates2.ToString("0.####"));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(267, "\n");
                    __builder.OpenElement(268, "td");
                    __builder.AddAttribute(269, "class", "text-end");
                    __builder.AddContent(270, y.Rates3.ToString("0.####"));
                    __builder.CloseElement();
                    __builder.OpenElement(271, "td");
                    __builder.AddAttribute(272, "class", "text-end");
                    __builder.AddContent(273, y.Rates4.ToString("0.####"));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(274, "\n");

                    __builder.OpenElement(275, "td");
                    __builder.AddAttribute(276, "class", "text-muted");
                    __builder.AddContent(277, y.LogoRef);
                    __builder.CloseElement();

                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// Columns must exist before the first render of the grid. Yukle runs synchronously here, so
    /// the initial rows are in place before the first render unless loading throws.
    /// </summary>
    protected override void OnInitialized()
    {
        Kolonlar();
        Yukle();
    }

    /// <summary>
    /// Each column's Text is the string shown in the cell. Value is the typed value, a DateTime, an
    /// int or a string, and FilterValue feeds the set filters. Status, trigger and mail use the
    /// same localized label for all three, so a set filter lists the labels users see. The four
    /// count columns declare a Sum aggregate, and the numeric columns are not groupable.
    /// </summary>
    void Kolonlar() => _columns = new()
    {
        new CalsalorColumn<KurCalismaKaydi>
        {
            // The start column's Value is converted to local time, the same as its Text, so date
            // filtering matches the displayed value.
            Key = "Baslangic", Title = L["Runs.Started"], Width = "150px", Type = GridColType.Date,
            Format = "dd.MM.yyyy HH:mm", Filter = CalsalorColFilterKind.Date,
            Text = c => c.BaslangicUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
            Value = c => c.BaslangicUtc.ToLocalTime(), CssClass = "text-nowrap",
        },
        new CalsalorColumn<KurCalismaKaydi>
        {
            Key = "Durum", Title = L["Runs.Status"], Width = "140px",
            Filter = CalsalorColFilterKind.Set,
            FilterValue = c => DurumEtiketi(c.DurumAyrinti),
            Text = c => DurumEtiketi(c.DurumAyrinti),
            Value = c => DurumEtiketi(c.DurumAyrinti),
            Template = c => __builder2 => { __builder2.OpenElement(0, "span"); __builder2.AddAttribute(1, "class", $"badge bg-{DurumRenk(c.DurumAyrinti)}"); __builder2.AddContent(2, DurumEtiketi(c.DurumAyrinti)); __builder2.CloseElement(); __builder2.AddContent(3, " "); },
        },
        new CalsalorColumn<KurCalismaKaydi> { Key = "Tetik", Title = L["Runs.Trigger"], Width = "110px",
            Filter = CalsalorColFilterKind.Set, FilterValue = c => TetikEtiketi(c.Tetik),
            Text = c => TetikEtiketi(c.Tetik), Value = c => TetikEtiketi(c.Tetik) },
        new CalsalorColumn<KurCalismaKaydi>
        {
            Key = "Hedef", Title = L["Runs.Target"], Width = "110px", Type = GridColType.Date, Format = "dd.MM.yyyy",
            Filter = CalsalorColFilterKind.Date,
            Text = c => c.HedefTarih.ToString("dd.MM.yyyy"), Value = c => c.HedefTarih.ToDateTime(TimeOnly.MinValue),
        },
        new CalsalorColumn<KurCalismaKaydi>
        {
            Key = "Bulten", Title = L["Rates.BulletinDate"], Width = "110px", Type = GridColType.Date, Format = "dd.MM.yyyy",
            Filter = CalsalorColFilterKind.Date,
            Text = c => c.BultenTarihi?.ToString("dd.MM.yyyy") ?? "",
            Value = c => c.BultenTarihi?.ToDateTime(TimeOnly.MinValue),
        },
        new CalsalorColumn<KurCalismaKaydi>
        {
            Key = "Firma", Title = L["Runs.Firms"], Width = "80px", Type = GridColType.Number,
            Text = c => c.FirmaSayisi.ToString(), Value = c => c.FirmaSayisi, CssClass = "text-end", Gruplanabilir = false,
        },
        new CalsalorColumn<KurCalismaKaydi>
        {
            Key = "Eklenen", Title = L["Runs.Inserted"], Width = "90px", Type = GridColType.Number, Aggregate = GridAggregate.Sum,
            Text = c => c.Eklenen.ToString(), Value = c => c.Eklenen, CssClass = "text-end", Gruplanabilir = false,
        },
        new CalsalorColumn<KurCalismaKaydi>
        {
            Key = "Guncellenen", Title = L["Runs.Updated"], Width = "100px", Type = GridColType.Number, Aggregate = GridAggregate.Sum,
            Text = c => c.Guncellenen.ToString(), Value = c => c.Guncellenen, CssClass = "text-end", Gruplanabilir = false,
        },
        new CalsalorColumn<KurCalismaKaydi>
        {
            Key = "Tamamlanan", Title = L["Runs.Completed"], Width = "120px", Type = GridColType.Number, Aggregate = GridAggregate.Sum,
            Text = c => c.Tamamlanan.ToString(), Value = c => c.Tamamlanan, CssClass = "text-end", Gruplanabilir = false,
        },
        new CalsalorColumn<KurCalismaKaydi>
        {
            Key = "Atlanan", Title = L["Runs.Skipped"], Width = "90px", Type = GridColType.Number, Aggregate = GridAggregate.Sum,
            Text = c => c.Atlanan.ToString(), Value = c => c.Atlanan, CssClass = "text-end", Gruplanabilir = false,
        },
        new CalsalorColumn<KurCalismaKaydi>
        {
            Key = "Mail", Title = L["Dashboard.MailStatus"], Width = "100px",
            Filter = CalsalorColFilterKind.Set,
            FilterValue = c => c.MailDurumu, Text = c => c.MailDurumu, Value = c => c.MailDurumu,
        },
        new CalsalorColumn<KurCalismaKaydi> { Key = "Kullanici", Title = L["Runs.User"], Width = "120px", DefaultHidden = true,
            Text = c => c.Kullanici ?? "", Value = c => c.Kullanici },
        new CalsalorColumn<KurCalismaKaydi> { Key = "Hata", Title = L["Runs.Error"], DefaultHidden = true,
            Text = c => c.Hata ?? "", Value = c => c.Hata, Gruplanabilir = false, CssClass = "text-break small" },
        new CalsalorColumn<KurCalismaKaydi>
        {
            Key = "Aksiyon", Title = "", Width = "48px", Gruplanabilir = false,
            Text = _ => "", Value = _ => "",
            Template = c => __builder2 =>
            {
                // Info button in the action column. It opens the same drawer as a row click.
                // Because propagation is stopped, the grid's row click does not also fire, so Ac
                // runs only once.
                __builder2.OpenElement(0, "button");
                __builder2.AddAttribute(1, "class", "btn btn-sm btn-link p-0");
                __builder2.AddAttribute(2, "title", L["Runs.Detail"]);
                __builder2.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ac(c)));
                __builder2.AddEventStopPropagationAttribute(4, "onclick", true);
                __builder2.AddMarkupContent(5, "<i class=\"bi bi-info-circle\"></i>");
                __builder2.CloseElement();
                __builder2.AddContent(6, " ");
            },
        },
    };

    /// <summary>
    /// The range is stored before reloading because Yukle reads _aralik to compute its bounds.
    /// </summary>
    void AralikDegisti(CalsalorAralik t)
    {
        _aralik = t;
        Yukle();
    }

    /// <summary>
    /// Loads up to 2000 runs between the UTC bounds derived from the range and the current local
    /// time. If loading throws, the exception message becomes a red alert and the previous rows
    /// stay in the grid. _loading is cleared in finally whether or not loading succeeds.
    /// </summary>
    void Yukle()
    {
        _loading = true;
        var (bas, bit) = CalsalorTarihAraligi.Utc(_aralik, now: DateTime.Now);
        try { _calismalar = Arsiv.CalismalariListele(bas, bit, 2000); }
        catch (Exception ex) { _mesaj = ex.Message; _hata = true; }
        finally { _loading = false; }
    }

    /// <summary>
    /// Selects the run and loads its write records. If that read throws, the error is not reported:
    /// the list becomes empty, which disables rollback and hides the table. The method returns a
    /// completed Task so it fits the grid's callback type.
    /// </summary>
    Task Ac(KurCalismaKaydi c)
    {
        _secili = c;
        try { _yazimlar = Arsiv.YazimlariGetir(c.Id, false); }
        catch { _yazimlar = Array.Empty<LogoYazimKaydi>(); }
        _drawerOpen = true;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Closing clears the selection too, so the drawer body and scrim disappear and rollback has no
    /// target.
    /// </summary>
    void Kapat() { _drawerOpen = false; _secili = null; }

    /// <summary>
    /// Undoes the selected run's ERP writes after a confirmation. The cascading CalsalorConfirm dialog
    /// is used when one is present; otherwise the browser's confirm is called through JS, with the
    /// title and body joined by a blank line.
    /// </summary>
    async Task GeriAlAsync()
    {
        // The id is captured before any await. If the drawer is closed while the confirmation is
        // open, the confirmed rollback still targets the run that was asked about.
        if (_secili is null) return;
        var id = _secili.Id;
        // The resource takes the target date as {0} and the number of writes to undo as {1}.
        var govde = string.Format(L["Runs.RollbackConfirm"], _secili.HedefTarih.ToString("dd.MM.yyyy"), _yazimlar.Count);
        bool onay;
        if (Confirm is not null)
            onay = await Confirm.AskAsync(govde, L["Runs.RollbackTitle"], L["Runs.Rollback"], L["Common.Cancel"], danger: true);
        else
            onay = await JS.InvokeAsync<bool>("confirm", L["Runs.RollbackTitle"] + "\n\n" + govde);
        // A cancelled dialog returns before any state changes.
        if (!onay) return;

        // _mesaj is cleared and a render is forced before the service call. This removes the old
        // alert and shows the busy spinner and disabled buttons while the call is in progress.
        _busy = true;
        _mesaj = null;
        StateHasChanged();
        try
        {
            // The user name recorded with the rollback. It is null when the principal has no
            // identity name.
            var kim = (await AuthStateTask!).User.Identity?.Name;
            var sonuc = await GeriAlma.GeriAlAsync(id, kim);
            // A rollback that undid nothing is shown in red. For example, 0 undone and 3 skipped
            // gives a red alert, while 2 undone and 1 skipped gives a green one.
            _hata = sonuc.GeriAlinan == 0;
            _mesaj = string.Format(L["Runs.RollbackDone"], sonuc.GeriAlinan, sonuc.Atlanan);
            // Service warnings are appended on separate lines below the summary.
            if (sonuc.Uyarilar.Count > 0)
                _mesaj += "\n" + string.Join("\n", sonuc.Uyarilar);
            // Reloads the list and re-reads the selected run so the drawer shows the new
            // rolled-back time, user and note. If the run can no longer be read, _secili becomes
            // null, the writes list keeps its old contents and the drawer body renders empty. A
            // drawer closed meanwhile stays closed.
            Yukle();
            if (_secili is not null) _secili = Arsiv.CalismaGetir(_secili.Id);
            if (_secili is not null) _yazimlar = Arsiv.YazimlariGetir(_secili.Id, false);
        }
        catch (Exception ex) { _hata = true; _mesaj = ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Purges stored runs after counting them and asking for confirmation. The range's upper bound
    /// is discarded, and only its start is passed to the repository.
    /// </summary>
    async Task TemizleAsync()
    {
        var (bas, _) = CalsalorTarihAraligi.Utc(_aralik, now: DateTime.Now);
        _mesaj = null;
        // Clearing the flag here keeps the "nothing to purge" notice green.
        _hata = false;

        // Önce ne kadarının silineceğini say; geri alınamaz.
        int sayi, korunan;
        // If counting fails, the exception message is reported and the method returns before any
        // confirmation.
        try { (sayi, korunan) = Arsiv.CalismaSayimi(bas); }
        catch (Exception ex) { _hata = true; _mesaj = ex.Message; return; }
        // With nothing to delete, the user gets a notice instead of a dialog. The kept count is
        // added to the notice only when it is non-zero.
        if (sayi == 0)
        {
            _mesaj = L["Runs.PurgeNothing"];
            if (korunan > 0) _mesaj += "\n" + string.Format(L["Runs.PurgeKept"], korunan);
            return;
        }

        // A null start selects the delete-all wording with only the count. Otherwise the start is
        // shown as a local date.
        var govde = bas is { } b
            ? string.Format(L["Runs.PurgeConfirm"], sayi, b.ToLocalTime().ToString("dd.MM.yyyy"))
            : string.Format(L["Runs.PurgeAllConfirm"], sayi);
        if (korunan > 0) govde += "\n\n" + string.Format(L["Runs.PurgeKept"], korunan);

        bool onay;
        if (Confirm is not null)
            onay = await Confirm.AskAsync(govde, L["Runs.PurgeTitle"], L["Runs.Purge"], L["Common.Cancel"], danger: true);
        else
            onay = await JS.InvokeAsync<bool>("confirm", L["Runs.PurgeTitle"] + "\n\n" + govde);
        if (!onay) return;

        // Setting busy disables the chips and the purge button while the delete runs.
        _busy = true;
        StateHasChanged();
        var basarili = false;
        try
        {
            // Aralık verilmemişse tamamı silinir.
            var silinen = bas is null
                ? Arsiv.TumCalismalariTemizle()
                : Arsiv.CalismalariTemizle(bas.Value);
            // The confirmation uses the counted number, but this message reports the number the
            // repository actually deleted, which can differ.
            _mesaj = string.Format(L["Runs.PurgeDone"], silinen);
            if (korunan > 0) _mesaj += "\n" + string.Format(L["Runs.PurgeKept"], korunan);
            basarili = true;
        }
        catch (Exception ex) { _hata = true; _mesaj = ex.Message; }
        finally { _busy = false; }
        // Runs after finally, so _busy is already false. On success the drawer is closed, since
        // its run may have been deleted, and the list is reloaded. After a failure the list is
        // left as it was.
        if (basarili) { Kapat(); Yukle(); }
    }

    /// <summary>
    /// The status string is mapped to a resource key by CalismaDurumu.Anahtar and then localized.
    /// The badge in the grid and in the drawer both use this method.
    /// </summary>
    string DurumEtiketi(string? d) => L[CalismaDurumu.Anahtar(d)];

    /// <summary>
    /// Badge colour suffix for the status, appended to "bg-" by callers.
    /// </summary>
    static string DurumRenk(string? d) => CalismaDurumu.Renk(d);

    /// <summary>
    /// RozetSinifi and RozetMetni must branch on the same classification so that colour and label
    /// agree. Any class other than Eklendi or EksikTamamlandi is shown as an update.
    /// </summary>
    static string RozetSinifi(LogoYazimKaydi y) => LogoYazimSiniflandirma.Sinifla(y) switch
    {
        LogoYazimSinifi.Eklendi => "bg-success-subtle text-success",
        LogoYazimSinifi.EksikTamamlandi => "bg-warning-subtle text-warning-emphasis",
        _ => "bg-info-subtle text-info",
    };

    /// <summary>
    /// Uses the same classification switch as RozetSinifi, so the label always matches the badge
    /// colour.
    /// </summary>
    string RozetMetni(LogoYazimKaydi y) => LogoYazimSiniflandirma.Sinifla(y) switch
    {
        LogoYazimSinifi.Eklendi => L["Runs.Inserted"],
        LogoYazimSinifi.EksikTamamlandi => L["Runs.Op.Fill"],
        _ => L["Runs.Updated"],
    };

    /// <summary>
    /// Only the exact, case-sensitive strings "Zamanli" and "Aralik" get their own labels. Any
    /// other value, including null, is labelled as manual.
    /// </summary>
    string TetikEtiketi(string? t) => t switch
    {
        "Zamanli" => L["Runs.Trigger.Scheduled"],
        "Aralik" => L["Runs.Trigger.Range"],
        _ => L["Runs.Trigger.Manual"],
    };
}
