/*
 * Renders a generic grid that searches, filters and sorts an item list in memory, passing the
 * filtering and sorting work to CalsalorGridEngine and keeping set-filter choices in
 * CalsalorSetSelectionState. OnParametersSet applies default hidden columns once and resyncs the
 * set-filter value lists on every parameter update. View recomputes filter, then sort, from the
 * search text, column text filters, set selections and sort stack each time it is read. After
 * every render, script interop calls calsalorGrid.enable, and on the first render only it passes a
 * .NET reference so script can call CloseFilterPopups; Dispose releases that reference.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;

namespace Calsalor.Blazor;

public partial class CalsalorGridLite<TItem> : ComponentBase, IDisposable
{
    /// <summary>
    /// Dates and numbers in CellText are formatted with this culture whatever the current thread
    /// culture is.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    [Inject] private IJSRuntime JS { get; set; } = default!;

    [Parameter, EditorRequired] public IReadOnlyList<TItem> Items { get; set; } = Array.Empty<TItem>();
    [Parameter, EditorRequired] public IReadOnlyList<CalsalorColumn<TItem>> Columns { get; set; } = Array.Empty<CalsalorColumn<TItem>>();
    [Parameter] public RenderFragment? Toolbar { get; set; }
    [Parameter] public string SearchPlaceholder { get; set; } = "Ara...";
    [Parameter] public string GridKey { get; set; } = "gridlite";
    [Parameter] public EventCallback<TItem> OnRowClick { get; set; }

    [Parameter] public string L_Columns { get; set; } = "Kolonlar";
    [Parameter] public string L_Filter { get; set; } = "Ara";
    [Parameter] public string L_All { get; set; } = "Tümü";
    [Parameter] public string L_Empty { get; set; } = "(boş)";
    [Parameter] public string L_Records { get; set; } = "kayıt";

    private string _search = "";
    /// <summary>
    /// Hidden column keys are compared ordinally, so keys differing only in case count as separate
    /// columns.
    /// </summary>
    private readonly HashSet<string> _hidden = new(StringComparer.Ordinal);
    /// <summary>
    /// Text filter keys ignore case, and OnColFilter removes empty values rather than storing them.
    /// </summary>
    private readonly Dictionary<string, string> _colFilters = new(StringComparer.OrdinalIgnoreCase);
    private readonly CalsalorSetSelectionState _sets = new();
    /// <summary>Multi-sort stack, последний — вторичный ключ.</summary>
    private readonly List<(string Key, bool Desc)> _sorts = new();
    private bool _colMenu;
    private string? _openSet;
    private bool _defaultsApplied;
    private ElementReference _root;
    private ElementReference _tableRef;
    private DotNetObjectReference<CalsalorGridLite<TItem>>? _selfRef;

    private IEnumerable<CalsalorColumn<TItem>> DataCols => Columns.Where(c => !c.ActionOnly);
    private List<CalsalorColumn<TItem>> VisibleCols => Columns.Where(c => !_hidden.Contains(c.ResolvedKey)).ToList();
    private bool _hasFilters => Columns.Any(c => !c.ActionOnly && c.Filter != CalsalorColFilterKind.Date);

    protected override void OnParametersSet()
    {
        // The guard applies DefaultHidden only on the first parameter set that brings columns, so
        // later updates keep the user's column toggles.
        if (!_defaultsApplied && Columns.Count > 0)
        {
            _defaultsApplied = true;
            foreach (var c in Columns.Where(c => c.DefaultHidden))
                _hidden.Add(c.ResolvedKey);
        }

        // This runs on every parameter set, so each set filter lists the distinct values of the
        // current Items.
        foreach (var c in Columns.Where(c => c.Filter == CalsalorColFilterKind.Set))
            _sets.Sync(c.ResolvedKey, CalsalorGridEngine.DistinctSetValues(Items, c.FilterValueOf),
                c.DefaultUncheckedValues);
    }

    private List<CalsalorGridEngine.ColumnSpec<TItem>> Specs => DataCols.Select(c =>
        new CalsalorGridEngine.ColumnSpec<TItem>(c.ResolvedKey, c.RawValue, c.Type, c.Aggregate, c.Title)).ToList();

    private List<TItem> View
    {
        get
        {
            var setCols = Columns.Where(c => c.Filter == CalsalorColFilterKind.Set)
                .Select(c => new CalsalorGridEngine.SetColumn<TItem>(c.ResolvedKey, c.FilterValueOf)).ToList();
            // A snapshot is taken only when set columns exist; otherwise null is passed.
            var sel = setCols.Count == 0 ? null : _sets.Snapshot();
            var list = CalsalorGridEngine.Filter(Items, Specs, _colFilters, _search,
                row => string.Join(" ", DataCols.Select(c => c.Text(row))), setCols, sel);
            // With an empty sort stack the filtered order is returned unchanged.
            return _sorts.Count == 0 ? list : CalsalorGridEngine.Sort(list, Specs, _sorts);
        }
    }

    private string CellText(TItem row, CalsalorColumn<TItem> col)
    {
        // Custom formatting needs both Value and Format; for example, a Number column with Format
        // "N2" and value 1234.5 gives "1.234,50". Any other case falls back to Text.
        if (col.Value != null && col.Format != null)
        {
            var o = col.Value(row);
            if (o is DateTime dt) return dt.ToString(col.Format, Tr);
            if (o is DateOnly d) return d.ToString(col.Format, Tr);
            if (col.Type == GridColType.Number && CalsalorGridEngine.ToDecimal(o) is { } n)
                return n.ToString(col.Format, Tr);
        }
        return col.Text(row);
    }

    private RenderFragment SortIndicator(string key) => builder =>
    {
        var idx = _sorts.FindIndex(s => s.Key == key);
        // Shows the direction arrow and, when more than one key is sorted, its 1-based position,
        // such as "▼2" for a descending second key.
        if (idx >= 0)
            builder.AddMarkupContent(0, "<span class=\"calsalor-sort-ind\">"
                + (_sorts[idx].Desc ? "▼" : "▲") + (_sorts.Count > 1 ? (idx + 1).ToString() : "") + "</span>");
    };

    private bool PopAlignLeft(string key)
    {
        var i = VisibleCols.FindIndex(c => c.ResolvedKey == key);
        // With five visible columns, 5 / 2 = 2, so only indices 0 and 1 align their popup to the
        // left.
        return i >= 0 && i < VisibleCols.Count / 2;
    }

    private void OnSearch(ChangeEventArgs e) => _search = e.Value?.ToString() ?? "";

    private void OnColFilter(string key, ChangeEventArgs e)
    {
        var v = (e.Value?.ToString() ?? "").Trim();
        // Whitespace-only input clears the column's filter.
        if (v.Length == 0) _colFilters.Remove(key); else _colFilters[key] = v;
    }

    private void ToggleCol(string key)
    {
        // Remove returns false when the key is absent, so the key is added instead, which toggles
        // it.
        if (!_hidden.Remove(key)) _hidden.Add(key);
    }

    // Клик = сбросить на одну (или переключить направление), Shift = добавить
    // вторичным ключом. Колонки ActionOnly сортировкой не трогаются.
    private void OnSort(string key, bool shift)
    {
        var idx = _sorts.FindIndex(s => s.Key == key);
        if (!shift)
        {
            // A plain click resets the stack to this key alone: ascending becomes descending,
            // while descending or unsorted becomes ascending.
            var desc = idx >= 0 && !_sorts[idx].Desc;
            _sorts.Clear();
            _sorts.Add((key, desc));
            return;
        }
        // Shift flips an existing key in place, keeping its priority; a new key is appended
        // ascending as the lowest priority.
        if (idx >= 0) _sorts[idx] = (key, !_sorts[idx].Desc);
        else _sorts.Add((key, false));
    }

    private void ToggleSetOpen(string key) => _openSet = _openSet == key ? null : key;

    private void ToggleSetValue(string key, string v) => _sets.Toggle(key, v);

    /// <summary>
    /// First throws when no column has this key.
    /// </summary>
    private void ToggleSetAll(string key) =>
        _sets.ToggleAll(key, CalsalorGridEngine.DistinctSetValues(Items,
            Columns.First(c => c.ResolvedKey == key).FilterValueOf));

    [JSInvokable]
    public void CloseFilterPopups()
    {
        // Script calls this outside a Blazor event, so StateHasChanged is needed; it re-renders
        // only when a popup was open.
        if (_openSet != null) { _openSet = null; StateHasChanged(); }
    }

    protected override async Task OnAfterRenderAsync(bool first)
    {
        // Interop errors are swallowed so that a script failure doesn't fail the render.
        try { await JS.InvokeVoidAsync("calsalorGrid.enable", _tableRef, GridKey); } catch { }
        if (first)
        {
            try
            {
                // The reference is created once and reused; Dispose releases it.
                _selfRef ??= DotNetObjectReference.Create(this);
                await JS.InvokeVoidAsync("calsalorGrid.filterDismiss", _tableRef, _selfRef);
            }
            catch { }
        }
    }

    public void Dispose() => _selfRef?.Dispose();
}
