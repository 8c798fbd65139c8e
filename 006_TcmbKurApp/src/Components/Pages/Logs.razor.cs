/*
 * Shows the application log entries to admin users as a grid, with a side drawer for one entry's
 * details and a button that deletes old entries. BuildRenderTree writes the render tree by hand.
 * It draws a page heading, an optional warning, an optional success message, a loading spinner or
 * the grid with its toolbar, and the drawer. OnInitializedAsync builds the columns and then loads
 * data. Changing `_aralik`, pressing refresh and a successful purge all end in ReloadAsync.
 * ReloadAsync turns `_aralik` into UTC bounds and fetches up to `EnCokSatir` rows. TemizleAsync
 * counts first, asks for confirmation, deletes, and reloads only if the delete succeeded.
 */
using Calsalor.Blazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using TcmbKur.App.Logging;
using TcmbKur.App.Components.Shared;
using TcmbKur.App.Resources;

namespace TcmbKur.App.Components.Pages;

// Sistem kayıtları — CALSALOR Grid'e bağlı (filtre/gruplama/excel/print/
// aralık çipleri/etiketler + CalsalorConfirm).
[Authorize(Policy = "AdminOnly")]
[Route("/logs")]
public class Logs : ComponentBase
{
    /// <summary>
    /// Cascaded from an ancestor and may be absent. When it is null, TemizleAsync falls back to the
    /// browser's `confirm` dialog through JS.
    /// </summary>
    [CascadingParameter] CalsalorConfirm? Confirm { get; set; }

    /// <summary>
    /// Passed as `take` to GetPaged, so at most 5000 entries in the selected span are loaded. Any
    /// further entries are not shown, grouped or exported.
    /// </summary>
    private const int EnCokSatir = 5000;

    /// <summary>
    /// Starts empty so the grid always receives a non-null Items list. ReloadAsync replaces the
    /// whole list rather than changing it in place.
    /// </summary>
    private IReadOnlyList<AppLogEntry> _entries = Array.Empty<AppLogEntry>();
    /// <summary>
    /// Filled once by BuildColumns before the first load. It is not rebuilt when the range or the
    /// data changes.
    /// </summary>
    private List<CalsalorColumn<AppLogEntry>> _columns = new();
    /// <summary>
    /// While this is true, the spinner replaces the grid. The grid component is then removed from
    /// the tree and created again after loading.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// True only while the purge delete runs. It disables the range chips and both toolbar buttons
    /// so no second purge or reload can start meanwhile.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Shown as a warning banner. ReloadAsync clears it, while TemizleAsync only ever sets it.
    /// </summary>
    private string? _dbError;
    /// <summary>
    /// Shown as a dismissible success banner. ReloadAsync does not clear it, so a purge result
    /// stays visible after the reload that follows it.
    /// </summary>
    private string? _mesaj;
    /// <summary>
    /// Read by ReloadAsync and TemizleAsync each time they run. Only AralikDegistiAsync changes it,
    /// starting from `CalsalorAralik.Bugun`.
    /// </summary>
    private CalsalorAralik _aralik = CalsalorAralik.Bugun;

    // Ayrıntı çekmecesi (seçili kaydın zamanı/seviyesi/mesajı/hatası)
    private bool _drawerOpen;
    /// <summary>
    /// The drawer body and the scrim render only when this is non-null. CloseDrawer resets it
    /// together with `_drawerOpen`.
    /// </summary>
    private AppLogEntry? _selected;

    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private AppLogRepository LogRepo { get; set; } = null!;
    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = null!;
    [Inject] private ICalsalorMarkaBaglami Marka { get; set; } = null!;

    // -------------------------------------------------------------------
    // Görünüm
    // -------------------------------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers are fixed per call site. Blazor's diffing matches frames by them,
        // so any added call needs its own number that no other call in this method already uses.
        builder.OpenComponent<PageTitle>(0);
        // Produces a browser title of the form "<Nav.Logs> — <App.Title>" from two localized
        // strings.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, L["Nav.Logs"].Value);
            title.AddMarkupContent(3, " — ");
            title.AddContent(4, L["App.Title"].Value);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\r\n\r\n");

        // Sayfa başlığı
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "calsalor-page-head mb-4");
        builder.OpenElement(8, "div");
        builder.OpenElement(9, "h1");
        builder.AddAttribute(10, "class", "calsalor-page-title");
        builder.AddMarkupContent(11, "<i class=\"ti ti-list me-2 text-secondary\"></i>");
        builder.AddContent(12, L["Logs.Title"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // DB uyarısı
        if (_dbError != null)
        {
            // Shows the text ReloadAsync or TemizleAsync built, in the form "<Logs.DbError>:
            // <exception message>".
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "alert alert-warning d-flex align-items-center gap-2 mb-3");
            builder.AddAttribute(15, "role", "alert");
            builder.AddMarkupContent(16, "<i class=\"bi bi-exclamation-triangle-fill\"></i>\r\n        ");
            builder.OpenElement(17, "span");
            builder.AddContent(18, _dbError);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Bilgi mesajı (kapatılabilir)
        if (_mesaj != null)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "alert alert-success alert-dismissible py-2 px-3 mb-3 d-flex align-items-center gap-2");
            builder.AddAttribute(21, "role", "alert");
            builder.AddMarkupContent(22, "<i class=\"bi bi-check-circle-fill\"></i>");
            builder.OpenElement(23, "span");
            builder.AddAttribute(24, "class", "text-break");
            builder.AddContent(25, _mesaj);
            builder.CloseElement();
            builder.AddMarkupContent(26, "\r\n        ");
            builder.OpenElement(27, "button");
            builder.AddAttribute(28, "type", "button");
            builder.AddAttribute(29, "class", "btn-close btn-sm ms-auto");
            // The handler clears only the message. Because the callback's receiver is this
            // component, Blazor re-renders it after the click without an explicit StateHasChanged.
            builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _mesaj = null; }));
            builder.CloseElement();
            builder.CloseElement();
        }

        if (_loading)
        {
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "text-center py-4 text-muted");
            builder.AddMarkupContent(33, "<div class=\"spinner-border spinner-border-sm me-2\" role=\"status\"></div>\r\n        ");
            builder.AddContent(34, L["Common.Loading"].Value);
            builder.CloseElement();
        }
        else
        {
            // Rendered only after loading finishes. Every option label is passed in as a localized
            // string.
            builder.OpenComponent<CalsalorGrid<AppLogEntry>>(35);
            builder.AddComponentParameter(36, "Items", _entries);
            builder.AddComponentParameter(37, "Columns", _columns);
            builder.AddComponentParameter(38, "GridKey", "logs");
            builder.AddComponentParameter(39, "EnableGrouping", true);
            builder.AddComponentParameter(40, "EnableExport", true);
            builder.AddComponentParameter(41, "ExportTitle", L["Logs.Title"].Value);
            builder.AddComponentParameter(42, "SearchPlaceholder", L["Logs.Search"].Value);
            // A row click hands the clicked entry to OpenDetail, which opens the drawer for it.
            builder.AddComponentParameter(43, "OnRowClick", EventCallback.Factory.Create<AppLogEntry>(this, OpenDetail));
            builder.AddComponentParameter(44, "L_Group", L["Grid.Group"].Value);
            builder.AddComponentParameter(45, "L_Columns", L["Grid.Columns"].Value);
            builder.AddComponentParameter(46, "L_Grouping", L["Grid.Grouping"].Value);
            builder.AddComponentParameter(47, "L_GroupHint", L["Grid.GroupHint"].Value);
            builder.AddComponentParameter(48, "L_GroupChipTitle", L["Grid.GroupChipTitle"].Value);
            builder.AddComponentParameter(49, "L_ExpandAll", L["Grid.ExpandAll"].Value);
            builder.AddComponentParameter(50, "L_CollapseAll", L["Grid.CollapseAll"].Value);
            builder.AddComponentParameter(51, "L_ExcelFlat", L["Grid.ExcelFlat"].Value);
            builder.AddComponentParameter(52, "L_ExcelGrouped", L["Grid.ExcelGrouped"].Value);
            builder.AddComponentParameter(53, "L_Print", L["Grid.Print"].Value);
            builder.AddComponentParameter(54, "L_Records", L["Grid.Records"].Value);
            builder.AddComponentParameter(55, "L_Filter", L["Grid.Filter"].Value);
            builder.AddComponentParameter(56, "L_GrandTotal", L["Grid.GrandTotal"].Value);
            builder.AddComponentParameter(57, "L_All", L["Grid.All"].Value);
            builder.AddComponentParameter(58, "L_Empty", L["Grid.Empty"].Value);
            builder.AddComponentParameter(59, "L_SetFilter", L["Grid.SetFilter"].Value);
            builder.AddComponentParameter(60, "L_DateFrom", L["Grid.DateFrom"].Value);
            builder.AddComponentParameter(61, "L_DateTo", L["Grid.DateTo"].Value);
            // Content added to the grid's toolbar. It is rebuilt on every render, so the `_busy`
            // and `_aralik` values it reads are always current.
            builder.AddAttribute(62, "ToolbarExtra", (RenderFragment)(toolbar =>
            {
                toolbar.OpenComponent<CalsalorAralikCipleri>(63);
                toolbar.AddComponentParameter(64, "Value", _aralik);
                // Selecting a chip calls AralikDegistiAsync, which stores the new value and
                // reloads from the repository.
                toolbar.AddComponentParameter(65, "ValueChanged", EventCallback.Factory.Create<CalsalorAralik>(this, AralikDegistiAsync));
                toolbar.AddComponentParameter(66, "StorageKey", "logs");
                toolbar.AddComponentParameter(67, "Disabled", _busy);
                // Chip labels are resolved through the localizer on each render.
                toolbar.AddComponentParameter(68, "Etiketler", CalsalorAralikEtiketleri.Coz(L));
                toolbar.CloseComponent();
                toolbar.AddMarkupContent(69, "\r\n            ");

                toolbar.OpenElement(70, "button");
                toolbar.AddAttribute(71, "class", "btn btn-sm btn-outline-secondary");
                // Reloads with the current `_aralik` unchanged.
                toolbar.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReloadAsync));
                toolbar.AddAttribute(73, "title", L["Common.Refresh"].Value);
                toolbar.AddAttribute(74, "disabled", _busy);
                toolbar.AddMarkupContent(75, "<i class=\"bi bi-arrow-clockwise me-1\"></i>");
                toolbar.AddContent(76, L["Common.Refresh"].Value);
                toolbar.CloseElement();
                toolbar.AddMarkupContent(77, "\r\n            ");

                toolbar.OpenElement(78, "button");
                toolbar.AddAttribute(79, "class", "btn btn-sm btn-outline-danger");
                // Starts the count, confirm, delete sequence in TemizleAsync.
                toolbar.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TemizleAsync));
                toolbar.AddAttribute(81, "title", L["Logs.PurgeHint"].Value);
                toolbar.AddAttribute(82, "disabled", _busy);
                toolbar.AddMarkupContent(83, "<i class=\"bi bi-trash3 me-1\"></i>");
                toolbar.AddContent(84, L["Logs.Purge"].Value);
                toolbar.CloseElement();
            }));
            builder.CloseComponent();
        }

        // Çekmece arka planı
        if (_drawerOpen && _selected != null)
        {
            // Covers the page behind the open drawer. Clicking it closes the drawer just as the
            // close button does.
            builder.OpenElement(85, "div");
            builder.AddAttribute(86, "class", "calsalor-scrim");
            builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDrawer));
            builder.AddAttribute(88, "style", "display:block;");
            builder.CloseElement();
        }

        // Ayrıntı çekmecesi
        builder.OpenElement(89, "div");
        builder.AddAttribute(90, "class", "offcanvas offcanvas-end " + (_drawerOpen ? "show" : ""));
        builder.AddAttribute(91, "tabindex", "-1");
        builder.AddAttribute(92, "style", "visibility: " + (_drawerOpen ? "visible" : "hidden") + ";");
        builder.AddAttribute(93, "aria-label", L["Log.Exception"].Value);

        builder.OpenElement(94, "div");
        builder.AddAttribute(95, "class", "offcanvas-header border-bottom");
        builder.OpenElement(96, "h5");
        builder.AddAttribute(97, "class", "offcanvas-title");
        builder.AddContent(98, L["Log.Exception"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(99, "\r\n        ");
        builder.OpenElement(100, "button");
        builder.AddAttribute(101, "type", "button");
        builder.AddAttribute(102, "class", "btn-close");
        builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDrawer));
        builder.AddAttribute(104, "aria-label", L["Common.Close"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(105, "\r\n    ");

        builder.OpenElement(106, "div");
        builder.AddAttribute(107, "class", "offcanvas-body small");
        if (_selected != null)
        {
            builder.OpenElement(108, "dl");
            builder.AddAttribute(109, "class", "row mb-3");

            builder.OpenElement(110, "dt");
            builder.AddAttribute(111, "class", "col-4");
            builder.AddContent(112, L["Log.Time"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(113, "\r\n                ");
            builder.OpenElement(114, "dd");
            builder.AddAttribute(115, "class", "col-8");
            // Entries are stored in UTC and are shown in the local time zone of the process
            // running this component, with seconds included. The grid column omits the seconds.
            builder.AddContent(116, _selected.TimestampUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"));
            builder.CloseElement();
            builder.AddMarkupContent(117, "\r\n\r\n                ");

            builder.OpenElement(118, "dt");
            builder.AddAttribute(119, "class", "col-4");
            builder.AddContent(120, L["Log.Level"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(121, "\r\n                ");
            builder.OpenElement(122, "dd");
            builder.AddAttribute(123, "class", "col-8");
            builder.OpenElement(124, "span");
            // For example, level "Error" gives the class "badge bg-danger" and "Information" gives
            // "badge bg-info text-dark".
            builder.AddAttribute(125, "class", "badge bg-" + LevelBadgeClass(_selected.Level));
            builder.AddContent(126, _selected.Level);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(127, "\r\n\r\n                ");

            builder.OpenElement(128, "dt");
            builder.AddAttribute(129, "class", "col-4");
            builder.AddContent(130, L["Log.Message"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(131, "\r\n                ");
            builder.OpenElement(132, "dd");
            builder.AddAttribute(133, "class", "col-8 text-break");
            builder.AddContent(134, _selected.Message);
            builder.CloseElement();

            builder.CloseElement();

            // Null and empty exception text are treated alike and shown as a muted dash.
            if (!string.IsNullOrEmpty(_selected.Exception))
            {
                builder.OpenElement(135, "h6");
                builder.AddAttribute(136, "class", "fw-semibold");
                builder.AddContent(137, L["Log.Exception"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(138, "\r\n                ");
                builder.OpenElement(139, "pre");
                builder.AddAttribute(140, "class", "bg-body-secondary p-2 small overflow-auto border rounded");
                builder.AddAttribute(141, "style", "max-height:400px");
                builder.AddContent(142, _selected.Exception);
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(143, "<p class=\"text-muted fst-italic\">—</p>");
            }
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The columns are built before the first load, so the grid has its column list as soon as
    /// loading ends and it is rendered.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        BuildColumns();
        await ReloadAsync();
    }

    // -------------------------------------------------------------------
    // Kolonlar — CALSALOR Grid filtre/gruplama/dışa aktarma için
    // -------------------------------------------------------------------

    private void BuildColumns()
    {
        // Each column's Text gives the displayed string, and Value gives the typed value for the
        // column's Type or aggregate.
        _columns = new List<CalsalorColumn<AppLogEntry>>
        {
            new()
            {
                // Uses the same local-time conversion as the drawer but without seconds. Value
                // keeps the converted DateTime so the Date filter works on real dates.
                Key     = "Time",
                Title   = L["Log.Time"],
                Width   = "160px",
                Type    = GridColType.Date,
                Format  = "dd.MM.yyyy HH:mm",
                Filter  = CalsalorColFilterKind.Date,
                Text    = e => e.TimestampUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
                Value   = e => e.TimestampUtc.ToLocalTime(),
                CssClass = "text-nowrap"
            },
            new()
            {
                Key         = "Level",
                Title       = L["Log.Level"],
                Width       = "120px",
                Filter      = CalsalorColFilterKind.Set,
                FilterValue = e => e.Level,
                Text        = e => e.Level,
                Value       = e => e.Level,
                Template    = e => builder =>
                {
                    // Draws the level as a coloured badge using the same mapping as the drawer.
                    builder.OpenElement(0, "span");
                    builder.AddAttribute(1, "class", "badge bg-" + LevelBadgeClass(e.Level));
                    builder.AddContent(2, e.Level);
                    builder.CloseElement();
                }
            },
            new()
            {
                Key      = "Message",
                Title    = L["Log.Message"],
                Text     = e => e.Message,
                Value    = e => e.Message,
                Gruplanabilir = false,
                CssClass = "text-break"
            },
            new()
            {
                Key      = "Exception",
                Title    = L["Log.Exception"],
                DefaultHidden = true,
                Text     = e => e.Exception ?? "",
                Value    = e => e.Exception,
                Gruplanabilir = false,
                CssClass = "text-break small font-monospace"
            },
            new()
            {
                Key       = "Count",
                Title     = L["Table.Count"],
                Type      = GridColType.Number,
                Aggregate = GridAggregate.Sum,
                DefaultHidden = true,
                Gruplanabilir = false,
                Text      = _ => "",
                Value     = _ => 1
            }
        };
    }

    /// <summary>
    /// The new value is stored before the reload because ReloadAsync reads `_aralik` itself.
    /// </summary>
    private async Task AralikDegistiAsync(CalsalorAralik t)
    {
        _aralik = t;
        await ReloadAsync();
    }

    // -------------------------------------------------------------------
    // Veri
    // -------------------------------------------------------------------

    private async Task ReloadAsync()
    {
        // The spinner is shown and any old warning is cleared before the query runs.
        _loading = true;
        _dbError = null;
        StateHasChanged();

        // Yields to the renderer so the spinner frame is drawn before the synchronous GetPaged
        // call blocks this component.
        await Task.Yield();

        try
        {
            // Local yerel gün aralığı → repository UTC bakar.
            var (bas, bit) = CalsalorTarihAraligi.Utc(_aralik, DateTime.Now);
            _entries = LogRepo.GetPaged(level: null, search: null, basUtc: bas, bitUtc: bit, skip: 0, take: EnCokSatir);
        }
        catch (Exception ex)
        {
            // DB hatasında sayfayı çökertme; boş liste + uyarı.
            _entries = Array.Empty<AppLogEntry>();
            // On failure the grid becomes empty and the warning carries the exception message.
            _dbError = $"{L["Logs.DbError"]}: {ex.Message}";
        }
        finally
        {
            // No StateHasChanged is needed here. When the calling lifecycle method or event
            // handler finishes, Blazor re-renders with the final state.
            _loading = false;
        }
    }

    // -------------------------------------------------------------------
    // Temizle (ADMIN) — seçili aralığın başından önceki kayıtları sil
    // -------------------------------------------------------------------

    private async Task TemizleAsync()
    {
        // Bas null → tüm kayıtlar; aksi halde aralığın Utc Bas'ından önce olanları sil.
        (DateTime? bas, _) = CalsalorTarihAraligi.Utc(_aralik, DateTime.Now);
        // Any message from an earlier purge is cleared before the new attempt.
        _mesaj    = null;

        int sayi;
        try
        {
            // Count first so an empty result skips the dialog. With a start bound, that bound is
            // passed as the upper limit `bitUtc`.
            sayi = bas is null
                ? LogRepo.Say(null, null)
                : LogRepo.Say(null, bitUtc: bas);
        }
        catch (Exception ex)
        {
            // A failed count stops here, so no confirmation is asked and nothing is deleted.
            _dbError = $"{L["Logs.DbError"]}: {ex.Message}";
            return;
        }

        // With nothing to delete, only an informational message is shown.
        if (sayi == 0)
        {
            _mesaj = L["Logs.PurgeNothing"];
            return;
        }

        // Argument {0} is the count. In the ranged form, {1} is the start bound in local time
        // formatted as dd.MM.yyyy.
        string soru = bas is null
            ? string.Format(L["Logs.PurgeAllConfirm"].Value, sayi)
            : string.Format(L["Logs.PurgeConfirm"].Value, sayi, bas.Value.ToLocalTime().ToString("dd.MM.yyyy"));

        bool evet;
        // The cascaded dialog is preferred and shows the action as dangerous. Otherwise the
        // browser dialog shows the title, a blank line and then the question.
        if (Confirm is not null)
        {
            evet = await Confirm.AskAsync(soru, L["Logs.PurgeTitle"], L["Logs.Purge"], L["Common.Cancel"], danger: true);
        }
        else
        {
            evet = await JS.InvokeAsync<bool>("confirm", L["Logs.PurgeTitle"].Value + "\n\n" + soru);
        }
        // A cancel leaves every field unchanged.
        if (!evet) return;

        // The toolbar is disabled and rendered before the synchronous delete runs.
        _busy = true;
        StateHasChanged();

        bool silindi = false;
        try
        {
            // The same null check as the count picks between deleting everything and deleting
            // before the start bound. The returned number is shown in the done message.
            int temizlenen = bas is null
                ? LogRepo.TumunuTemizle()
                : LogRepo.Temizle(bas.Value);

            _mesaj = string.Format(L["Logs.PurgeDone"].Value, temizlenen);
            // This is set only when the delete call returned. On failure the old rows stay in the
            // grid next to the warning.
            silindi = true;
        }
        catch (Exception ex)
        {
            _dbError = $"{L["Logs.DbError"]}: {ex.Message}";
        }
        finally
        {
            // The toolbar is re-enabled whether or not the delete succeeded.
            _busy = false;
        }

        // The reload clears `_dbError` but keeps the done message, so the user sees the refreshed
        // list together with the result.
        if (silindi) await ReloadAsync();
    }

    // -------------------------------------------------------------------
    // Ayrıntı çekmecesi
    // -------------------------------------------------------------------

    private async Task OpenDetail(AppLogEntry entry)
    {
        // Both fields are set together because the scrim and the drawer body require `_selected`
        // to be non-null.
        _selected     = entry;
        _drawerOpen   = true;
        // Returns a Task only to match the grid's row-click callback. There is no asynchronous
        // work here.
        await Task.CompletedTask;
    }

    private void CloseDrawer()
    {
        // Clearing `_selected` removes the drawer body content and the scrim on the next render.
        _drawerOpen = false;
        _selected   = null;
    }

    /// <summary>
    /// Maps a level name to a Bootstrap colour suffix. "Fatal" and "Error" share "danger", and any
    /// other name, such as "Debug", gets "secondary".
    /// </summary>
    private static string LevelBadgeClass(string level) => level switch
    {
        "Fatal" or "Error" => "danger",
        "Warning"          => "warning text-dark",
        "Information"      => "info text-dark",
        _                  => "secondary"
    };
}
