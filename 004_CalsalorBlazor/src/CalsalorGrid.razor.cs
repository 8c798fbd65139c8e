/*
 * Renders a generic Blazor data grid over Items and Columns. All user view state lives in private
 * fields: search text, text, set and date filters, multi-key sort, group keys, hidden columns,
 * column order and collapsed group paths. Most changes to that state end in Rebuild, which hands
 * the state to CalsalorGridEngine to filter, sort, total and group, and keeps the result as the
 * flat _visuals list that RowFragment draws one row at a time. JS interop attaches table behaviour
 * after each render and handles date pickers, outside-click dismissal, scrolling, column widths,
 * downloads and printing. Saved views are serialised snapshots of the same state, kept in an
 * optional template store.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Calsalor.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Calsalor.Blazor
{
    /// <summary>
    /// Genel veri grid'i: arama, kolon filtreleme, çok seviyeli sıralama, çok seviyeli
    /// tersine pivot/gruplama (alt toplamlar + genel toplam), kolon gizleme, Excel (düz/gruplu)
    /// ve PDF (tarayıcı yazdır) dışa aktarma. Saf veri motoru <see cref="CalsalorGridEngine"/>'dedir;
    /// bu bileşen yalnız arayüzü çizer. Çeviriler parametre olarak alınır.
    /// </summary>
    public partial class CalsalorGrid<TItem> : ComponentBase, IDisposable
    {
        // ---------------- Parametreler ----------------

        [Parameter, EditorRequired] public IReadOnlyList<TItem> Items { get; set; } = Array.Empty<TItem>();
        /// <summary>
        /// Each column's ResolvedKey is the identity used by the sort, filter, group, hidden and
        /// order state. That state carries over between parameter sets only for keys that stay the
        /// same.
        /// </summary>
        [Parameter, EditorRequired] public List<CalsalorColumn<TItem>> Columns { get; set; } = new();

        // Satır seçimi/olayları
        [Parameter] public Func<TItem, bool>? IsSelected { get; set; }
        /// <summary>
        /// Invoked from the onclick of every data row that RowFragment draws. When a delegate is
        /// set, data rows also get a pointer cursor.
        /// </summary>
        [Parameter] public EventCallback<TItem> OnRowClick { get; set; }

        /// <summary>Bir veri satırında sağ tıklanınca tetiklenir (bağlam menüsü için).</summary>
        [Parameter] public EventCallback<(MouseEventArgs Event, TItem Row)> OnRowContextMenu { get; set; }

        /// <summary>
        /// Veri satırı <c>&lt;tr&gt;</c>'ına ek CSS sınıfı verir.
        /// Verilmezse veya boş dönerse sınıf eklenmez.
        /// </summary>
        [Parameter] public Func<TItem, string?>? RowClass { get; set; }

        /// <summary>
        /// Passed to the JS enable, scroll, print and width calls, and used as the base of both
        /// download file names. It is also the screen code for saved views when EkranKodu is blank.
        /// </summary>
        [Parameter] public string GridKey { get; set; } = "grid"; // tablo ve dışa aktarma dosya anahtarı
        [Parameter] public string ExportTitle { get; set; } = "Liste"; // dışa aktarma başlığı
        [Parameter] public string? EmptyText { get; set; }
        [Parameter] public string? SearchPlaceholder { get; set; }

        /// <summary>
        /// Dolu olduğunda arama sunucu tarafında yapılır: kullanıcı yazıp
        /// bıraktığında (gecikme sonrası) çağrılır.
        /// Kolon filtreleri istemcide çalışmaya devam eder.
        /// </summary>
        [Parameter] public Func<string, CancellationToken, Task>? OnServerSearch { get; set; }
        /// <summary>
        /// Clamped with Math.Max, so a negative delay behaves like zero and the query goes out
        /// right after the keystroke.
        /// </summary>
        [Parameter] public int ServerSearchDelayMs { get; set; } = 400;
        /// <summary>
        /// Passed with the typed text to CalsalorGridArama.Sorgu, which builds the query. What a
        /// shorter text turns into is decided there.
        /// </summary>
        [Parameter] public int ServerSearchMinLength { get; set; } = 2;

        // Gruplama
        [Parameter] public string? DefaultGroup { get; set; }
        /// <summary>
        /// Rebuild groups rows only when this is true. DefaultGroup and restoring saved groups also
        /// both require it.
        /// </summary>
        [Parameter] public bool EnableGrouping { get; set; } = false;

        // Hiyerarşik ağaç: satırlar anahtar/ebeveyn ilişkisine göre düğüm olarak gösterilir.
        [Parameter] public bool EnableTree { get; set; } = false;
        /// <summary>
        /// Tree mode is used only when EnableTree is set and both TreeKeyOf and TreeParentOf are
        /// given. Otherwise Rebuild falls through to grouping or the flat list.
        /// </summary>
        [Parameter] public Func<TItem, string>? TreeKeyOf { get; set; }
        /// <summary>
        /// Maps a node key to its parent's key. The engine builds the hierarchy from this mapping.
        /// </summary>
        [Parameter] public Func<string, string>? TreeParentOf { get; set; }
        /// <summary>
        /// Optional; passed straight to the engine's GroupTree call alongside the key and parent
        /// functions.
        /// </summary>
        [Parameter] public Func<string, string>? TreeLabelOf { get; set; }
        [Parameter] public bool EnableExport { get; set; } = false;

        [Parameter] public RenderFragment? ToolbarExtra { get; set; } // özel buton bloğu

        /// <summary>
        /// true iken grid kapsayıcısı boş dikeyi doldurur.
        /// </summary>
        [Parameter] public bool Fill { get; set; }

        // Arayüz etiketleri
        [Parameter] public CalsalorGridEtiketleri? Etiketler { get; set; }

        // Uygulama çıplak çalışsın diye DI kaynağına opsiyonel bağlı; çağıranın
        // verdiği parametre her zaman önce gelir.
        [Inject] private IServiceProvider Services { get; set; } = default!;
        /// <summary>
        /// Used for every browser call. Most calls are wrapped in try/catch, so a missing element
        /// or a closed connection does not throw into rendering.
        /// </summary>
        [Inject] private IJSRuntime JS { get; set; } = default!;
        /// <summary>
        /// Each L_* parameter overrides exactly one label in EtiketleriCoz. The others still come
        /// from the base label set.
        /// </summary>
        [Parameter] public string? L_Group { get; set; }
        [Parameter] public string? L_Columns { get; set; }
        [Parameter] public string? L_Grouping { get; set; }
        [Parameter] public string? L_GroupHint { get; set; }
        [Parameter] public string? L_GroupChipTitle { get; set; }
        [Parameter] public string? L_ExpandAll { get; set; }
        [Parameter] public string? L_CollapseAll { get; set; }
        [Parameter] public string? L_ExcelFlat { get; set; }
        [Parameter] public string? L_ExcelGrouped { get; set; }
        [Parameter] public string? L_Print { get; set; }
        [Parameter] public string? L_Records { get; set; }
        [Parameter] public string? L_Filter { get; set; }
        [Parameter] public string? L_GrandTotal { get; set; }
        [Parameter] public string? L_All { get; set; }
        [Parameter] public string? L_Empty { get; set; }
        [Parameter] public string? L_SetFilter { get; set; }
        [Parameter] public string? L_DateFrom { get; set; }
        [Parameter] public string? L_DateTo { get; set; }
        [Parameter] public string? L_DateFilter { get; set; }
        [Parameter] public string? L_DateClear { get; set; }

        // Hızlı tarih aralığı seçici (bir tarih filtresi kolonuna bağlı)
        [Parameter] public CalsalorAralik? HizliTarihAraligi { get; set; }
        /// <summary>
        /// The quick range picker is shown only when this has a delegate and HizliTarihAraligi has
        /// a value.
        /// </summary>
        [Parameter] public EventCallback<CalsalorAralik> HizliTarihAraligiChanged { get; set; }
        /// <summary>
        /// Compared case-insensitively against column keys. When blank, the first date-filter
        /// column is used.
        /// </summary>
        [Parameter] public string? HizliTarihAraligiKolonu { get; set; }
        [Parameter] public string? HizliTarihAraligiStorageKey { get; set; }
        [Parameter] public CalsalorAralikEtiketleri? HizliTarihAraligiEtiketleriParam { get; set; }
        [Parameter] public bool HizliTarihAraligiDisabled { get; set; }

        // Parametrelerden çözülmüş etiket takımı: elle verilen L_* tek tek
        // baskındır, sonra Etiketler parametresi, sonra DI kaynağı,
        // en sonda kütüphane varsayılanları. Parametreler her seferinde yeniden çözülür.
        private CalsalorGridEtiketleri _e = CalsalorGridEtiketleri.Varsayilan;
        /// <summary>
        /// Resolved lazily with ??= the first time labels are resolved, then reused for the
        /// component's lifetime. If the service is absent, the library default is cached, so the
        /// lookup never runs again.
        /// </summary>
        private CalsalorGridEtiketleri? _diEtiket;
        private CalsalorGridEtiketleri EtiketleriCoz()
        {
            // A missing service, or a Getir that returns null, both fall back to
            // CalsalorGridEtiketleri.Varsayilan.
            _diEtiket ??= (Services.GetService(typeof(ICalsalorGridEtiketKaynagi))
                           as ICalsalorGridEtiketKaynagi)?.Getir() ?? CalsalorGridEtiketleri.Varsayilan;
            // An explicit Etiketler parameter replaces the DI labels entirely; the individual L_*
            // values are then layered on top of whichever base won.
            var temel = Etiketler ?? _diEtiket;
            // The with expression copies the base record and replaces only the named labels.
            // Because ?? tests for null only, an empty L_* string still overrides its label.
            return temel with
            {
                Grupla = L_Group ?? temel.Grupla,
                Kolonlar = L_Columns ?? temel.Kolonlar,
                Gruplama = L_Grouping ?? temel.Gruplama,
                GruplamaIpucu = L_GroupHint ?? temel.GruplamaIpucu,
                GrupCipBaslik = L_GroupChipTitle ?? temel.GrupCipBaslik,
                Genislet = L_ExpandAll ?? temel.Genislet,
                Daralt = L_CollapseAll ?? temel.Daralt,
                ExcelDuz = L_ExcelFlat ?? temel.ExcelDuz,
                ExcelGrup = L_ExcelGrouped ?? temel.ExcelGrup,
                Yazdir = L_Print ?? temel.Yazdir,
                Kayit = L_Records ?? temel.Kayit,
                Filtre = L_Filter ?? temel.Filtre,
                GenelToplam = L_GrandTotal ?? temel.GenelToplam,
                Tumu = L_All ?? temel.Tumu,
                Bos = L_Empty ?? temel.Bos,
                SetFiltre = L_SetFilter ?? temel.SetFiltre,
                TarihBas = L_DateFrom ?? temel.TarihBas,
                TarihBit = L_DateTo ?? temel.TarihBit,
                TarihFiltre = L_DateFilter ?? temel.TarihFiltre,
                TarihTemizle = L_DateClear ?? temel.TarihTemizle,
            };
        }

        /// <summary>
        /// Falls back to the library's default range labels when the caller passes none.
        /// </summary>
        private CalsalorAralikEtiketleri HizliTarihAraligiEtiketleri =>
            HizliTarihAraligiEtiketleriParam ?? CalsalorAralikEtiketleri.Varsayilan;

        // Hızlı aralık seçici bu kolonda mı gösterilir: kolon verilmemişse ilk tarih filtresi kolonu.
        private bool HizliTarihAraligiEtkin(string key)
        {
            // Both the current range and a change callback are required, because the grid never
            // stores a chosen range itself.
            if (!HizliTarihAraligi.HasValue || !HizliTarihAraligiChanged.HasDelegate) return false;
            // Example: with no column named and date-filter columns Tarih and Vade, only the Tarih
            // header gets the picker. With no date-filter columns at all, kolon is null and no key
            // matches.
            var kolon = string.IsNullOrWhiteSpace(HizliTarihAraligiKolonu)
                ? DateFilterCols.FirstOrDefault()?.ResolvedKey
                : HizliTarihAraligiKolonu;
            return string.Equals(key, kolon, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads Value directly, so it is valid only while HizliTarihAraligi has a value, the same
        /// condition HizliTarihAraligiEtkin checks first.
        /// </summary>
        private string HizliTarihAraligiEtiketi =>
            HizliTarihAraligiEtiketleri.Etiket(HizliTarihAraligi!.Value);

        /// <summary>
        /// The grid keeps no copy of the new range. It reaches the picker only when the parent sets
        /// HizliTarihAraligi again.
        /// </summary>
        private Task HizliTarihAraligiDegistiAsync(CalsalorAralik aralik) =>
            HizliTarihAraligiChanged.InvokeAsync(aralik);

        // ---------------- Durum ----------------

        private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

        /// <summary>
        /// Raw text from the search box. It filters on the client only when OnServerSearch is null;
        /// otherwise it feeds the server query.
        /// </summary>
        private string _search = "";
        /// <summary>
        /// Sort keys in priority order; desc marks descending. The position plus one is the number
        /// SortIndicator shows when more than one key is active.
        /// </summary>
        private readonly List<(string key, bool desc)> _sorts = new();
        /// <summary>
        /// Per-column contains-text filters. OnColFilter stores trimmed values and removes blank
        /// ones, so every entry here is an active filter.
        /// </summary>
        private readonly Dictionary<string, string> _colFilters = new(StringComparer.OrdinalIgnoreCase);

        // Set filtresi: kolon başına KABUL EDİLEN değerler.
        private readonly Dictionary<string, HashSet<string>> _setFilters = new(StringComparer.OrdinalIgnoreCase);

        // Tarih aralığı filtresi: key başına {Bas,Bit}, en az biri dolu = aktif.
        private readonly Dictionary<string, (DateOnly? Bas, DateOnly? Bit)> _dateFilters
            = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One handle per column and input end (isFrom true for the start). Handles are created on
        /// demand by DateInputRef and cleared only in Dispose.
        /// </summary>
        private readonly Dictionary<(string key, bool isFrom), DateInputHandle> _dateInputs = new();
        /// <summary>
        /// Key of the column whose date panel is open. ToggleDateOpen and ToggleSetOpen keep this
        /// and _setOpen from both being set.
        /// </summary>
        private string? _dateOpen; // tek panel aynı anda açık
        /// <summary>
        /// A reference type, so the instance kept in _dateInputs is the one whose Element and
        /// Attached values are read during attach and detach.
        /// </summary>
        private sealed class DateInputHandle { public ElementReference Element { get; set; } public bool Attached { get; set; } }

        // Set filtresi ilk kez doldurulmuş kolonlar ve kolon başına farklı değer listesi.
        private readonly HashSet<string> _setInit = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The distinct values last computed for each set column. SyncSetFilters compares against
        /// them to find new values, and ToggleSetAll and view capture read them.
        /// </summary>
        private readonly Dictionary<string, List<string>> _setDistinct = new(StringComparer.OrdinalIgnoreCase);
        // Kaydedilmiş görünümden gelen, seçilmeyecek set değerleri.
        private readonly Dictionary<string, HashSet<string>> _setHaricOverride = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Opening a set panel closes any open date panel, and the reverse.
        /// </summary>
        private string? _setOpen;              // hangi kolonun set paneli açık
        /// <summary>
        /// Order defines the grouping levels, outermost first. Rebuild also puts these keys ahead
        /// of the user sorts.
        /// </summary>
        private readonly List<string> _groups = new(); // gruplama: key listesi (parça sırası)
        /// <summary>
        /// Grouping a column adds it here, and ungrouping removes it, so grouped columns are not
        /// also shown as cells.
        /// </summary>
        private readonly HashSet<string> _hidden = new(StringComparer.OrdinalIgnoreCase); // gizlenen kolonlar
        /// <summary>
        /// Keys already handed to CalsalorGridKolonGorunurluk.YeniKolonlariGizle, kept across
        /// parameter sets together with _hidden.
        /// </summary>
        private readonly HashSet<string> _gorulenKolonlar = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Group path strings produced by the engine, compared with the default ordinal comparer. A
        /// path stays collapsed across rebuilds as long as the engine yields the same string.
        /// </summary>
        private readonly HashSet<string> _collapsed = new(); // daraltılmış grup yolları
        /// <summary>
        /// Display order of column keys. VisibleCols maps these back to Columns, so a key whose
        /// column has gone is simply skipped.
        /// </summary>
        private readonly List<string> _colOrder = new(); // kolon sırası (Columns sırası + görünüm menüsü)
        /// <summary>
        /// Replaced on every Rebuild with the engine's group paths per level. CollapseLevel and
        /// ExpandLevel act only on what the last rebuild produced.
        /// </summary>
        private Dictionary<int, List<string>> _pathsByLevel = new();
        /// <summary>
        /// Index of the group chip whose menu is open; -1 means none. PillMenuAcKapa toggles
        /// between an index and -1.
        /// </summary>
        private int _pillMenu = -1;            // açık grup parça menüsü
        private bool _grpOpen, _colOpen, _xlsOpen;
        /// <summary>
        /// Set when a drag starts and cleared by whichever drop handler consumes it. This lets one
        /// drop target tell a column drag from a group-chip drag.
        /// </summary>
        private string? _dragColKey, _dragGroupKey;
        // Grup varsayılanı yalnız bir kez uygulanır: kullanıcı sonra gruplamayı
        // tamamen kaldırırsa geri gelmez.
        private bool _defaultGroupApplied;

        /// <summary>
        /// Rows after filtering and sorting but before grouping. This is what FilteredItems, the
        /// flat export and the grand total use.
        /// </summary>
        private List<TItem> _filtered = new();
        /// <summary>
        /// Rendered rows in order: group headers, group footers and data rows, built by Rebuild.
        /// </summary>
        private List<CalsalorGridEngine.GridVisual<TItem>> _visuals = new();
        /// <summary>
        /// Totals over every row in _filtered, whether or not groups are collapsed.
        /// </summary>
        private Dictionary<string, decimal>? _grandTotal;
        /// <summary>
        /// Index into _visuals of the selected row, or -1; recomputed at the end of each Rebuild.
        /// </summary>
        private int _selectedIndex = -1;
        /// <summary>
        /// Ensures the automatic scroll to the selected row happens only once, on the first render
        /// that has rows.
        /// </summary>
        private bool _selectedScrolled;
        private ElementReference _tableRef;
        /// <summary>
        /// Created lazily and shared by the outside-click handler and the date pickers, so JS calls
        /// back into this instance. Disposed in Dispose.
        /// </summary>
        private DotNetObjectReference<CalsalorGrid<TItem>>? _selfRef;
        /// <summary>
        /// The last query sent to OnServerSearch; an identical query is not sent twice.
        /// </summary>
        private string? _serverQuery;
        /// <summary>
        /// Replaced on every keystroke so each new entry cancels the previous pending delay.
        /// </summary>
        private CancellationTokenSource? _searchCts;

        // Satır yüksekliği (px); seçili satıra kaydırmada kullanılır.
        public const float SatirPx = 34f;

        // Görünür kolonlar (_colOrder sırasıyla, gizliler hariç).
        private List<CalsalorColumn<TItem>> VisibleCols =>
            _colOrder.Select(k => Columns.FirstOrDefault(c => c.ResolvedKey == k))
                     .Where(c => c != null && !_hidden.Contains(c!.ResolvedKey))
                     .Select(c => c!)
                     .ToList();

        // Aksiyon kolonları dışındaki veri kolonları
        private IEnumerable<CalsalorColumn<TItem>> DataCols => Columns.Where(c => !c.ActionOnly);

        // Motorun kullanacağı (sıralı) kolon tanımları
        private List<CalsalorGridEngine.ColumnSpec<TItem>> Specs() =>
            DataCols.Select(c => new CalsalorGridEngine.ColumnSpec<TItem>(c.ResolvedKey, c.RawValue, c.Type, c.Aggregate, c.Title)).ToList();

        // Açılır panel hizası: kolon görünür kolonların sol yarısında mı.
        private bool PopAlignLeft(string key)
        {
            // Rebuilt on each call from _colOrder and _hidden. Example: with 6 visible columns,
            // indexes 0 to 2 align left (6 / 2 = 3); with 5 columns only indexes 0 and 1 do. An
            // unknown key gives -1 and aligns right.
            var list = VisibleCols;
            var idx = list.FindIndex(c => c.ResolvedKey == key);
            return idx >= 0 && idx < list.Count / 2;
        }

        /// <summary>
        /// Falls back to the key itself when no column matches.
        /// </summary>
        private string Title(string key) =>
            Columns.FirstOrDefault(c => c.ResolvedKey == key)?.Title ?? key;
        /// <summary>
        /// Right-aligns number columns in both data and total cells.
        /// </summary>
        private static string NumCls(CalsalorColumn<TItem> c) => c.Type == GridColType.Number ? "calsalor-text-end" : "";

        /// <summary>
        /// With no IsSelected predicate, or a null row, nothing counts as selected.
        /// </summary>
        private bool IsRowSelected(TItem row) => IsSelected != null && row != null && IsSelected(row);

        /// <summary>
        /// Produces the cell text used on screen and in the flat export, so both always match.
        /// </summary>
        private string CellText(TItem row, CalsalorColumn<TItem> col)
        {
            // Custom formatting applies only when a column has both a raw value accessor and a
            // format string.
            if (col.Value != null && col.Format != null)
            {
                var raw = col.Value(row);
                // Numbers are formatted with the tr-TR culture. Example: Format "N2" and raw
                // 1234.5 give "1.234,50". If the value cannot be converted to decimal, it falls
                // through to col.Text.
                if (col.Type == GridColType.Number)
                {
                    var n = CalsalorGridEngine.ToDecimal(raw);
                    if (n.HasValue) return n.Value.ToString(col.Format, Tr);
                }
                else if (raw is DateTime dt) return dt.ToString(col.Format, Tr);
                else if (raw is DateOnly dd) return dd.ToString(col.Format, Tr);
            }
            // Used when there is no format, for raw values that are not numbers, DateTime or
            // DateOnly, and for numbers that do not convert.
            return col.Text(row);
        }

        // Toplam gösterimi: ortalamada varsayılan ondalık 2; sayım tamsayı.
        private static string AggText(CalsalorColumn<TItem> col, IReadOnlyDictionary<string, decimal>? agg)
        {
            // Returns empty for columns without an aggregate, for a null total map, and for keys
            // missing from it. Cells for non-aggregated columns therefore stay blank.
            if (col.Aggregate == GridAggregate.None || agg == null
                || !agg.TryGetValue(col.ResolvedKey, out var v)) return "";
            // Counts always use N0. Other aggregates use the column's own format, or N2. Example:
            // a Sum of 1234.567 with no format shows "1.234,57".
            var fmt = col.Aggregate == GridAggregate.Count ? "N0" : col.Format ?? "N2";
            return v.ToString(fmt, Tr);
        }

        // Sıralama göstergesi: yön oku, çoklu sıralamada sıra numarası.
        private RenderFragment SortIndicator(string key) => builder =>
        {
            // Example: sorts [(A, asc), (B, desc)] give A the indicator "▲1" and B "▼2". With one
            // sort, only the arrow appears.
            var idx = _sorts.FindIndex(s => s.key == key);
            // A column that is not in _sorts renders nothing.
            if (idx >= 0)
                builder.AddMarkupContent(0, "<span class=\"calsalor-sort-ind\">" + (_sorts[idx].desc ? "▼" : "▲")
                    + (_sorts.Count > 1 ? (idx + 1).ToString() : "") + "</span>");
        };

        // Grup derinliği girintisi (rem).
        private static double Indent(int level) => 0.5 + level * 1.9;

        // İlk toplamlı görünür kolonun sırası; toplam yoksa -1.
        private int FirstAggIndex() =>
            VisibleCols.FindIndex(c => c.Aggregate != GridAggregate.None);

        /// <summary>
        /// Runs on every parameter set, so new Items re-sync the set filters and rebuild. The order
        /// matters: labels first, then column order and visibility, the view store, the default
        /// group, set filters, and finally Rebuild, which reads all of them.
        /// </summary>
        protected override void OnParametersSet()
        {
            _e = EtiketleriCoz();
            // Seeded once from Columns. Later calls only append, so a user's drag order survives
            // new parameters.
            if (_colOrder.Count == 0)
                _colOrder.AddRange(Columns.Select(c => c.ResolvedKey));
            // Columns that appear later are appended at the end of the current order.
            foreach (var c in Columns)
                if (!_colOrder.Contains(c.ResolvedKey)) _colOrder.Add(c.ResolvedKey);
            // Runs on every parameter set against the shared seen-key and hidden sets, so hidden
            // state carries over between calls.
            CalsalorGridKolonGorunurluk.YeniKolonlariGizle(
                Columns.Select(c => (c.ResolvedKey, c.DefaultHidden)),
                _gorulenKolonlar, _hidden);
            // Depo parametreden, yoksa DI'dan; hiç yoksa görünüm özelliği kapalı kalır.
            _depo = SablonDeposu ?? Services.GetService(typeof(ICalsalorGridSablonDeposu)) as ICalsalorGridSablonDeposu;
            // Runs after visibility is settled, so the columns it groups end up hidden.
            VarsayilanGrupUygula();
            // Must precede Rebuild, which reads _setFilters to build the set selection.
            SyncSetFilters();
            Rebuild();
        }

        // Çağıranın DefaultGroup'u: gruplama yoksa kolonlar bu sırayla gruplanır,
        // gruplanan kolon gizlenir. Bilinmeyen key atlanır.
        private void VarsayilanGrupUygula()
        {
            // Applies only with grouping on, when not yet applied, when nothing is grouped and
            // when a default was given.
            if (!EnableGrouping || _defaultGroupApplied || _groups.Count > 0
                || string.IsNullOrEmpty(DefaultGroup))
                return;
            // Example: "Bolge, Sehir,,Bolge" splits into Bolge, Sehir, Bolge. The repeated Bolge
            // is skipped below, giving two levels, Bolge then Sehir, both hidden.
            var keys = DefaultGroup.Split(',',
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            for (var i = 0; i < keys.Length; i++)
            {
                var gk = keys[i];
                // The key must match a data column exactly (case-sensitive ==). Unknown or
                // action-only keys are skipped.
                if (!DataCols.Any(c => c.ResolvedKey == gk) || _groups.Contains(gk)) continue;
                _groups.Add(gk);
                _hidden.Add(gk);
            }
            // Marked as applied even when no key matched, so the default is never tried again
            // until a view reset clears the flag.
            _defaultGroupApplied = true;
        }

        // Set filtresi olan kolonlar (sıralı) + bunlar için sütun seçimleri.
        private IEnumerable<CalsalorColumn<TItem>> SetCols =>
            DataCols.Where(c => c.Filter == CalsalorColFilterKind.Set);
        /// <summary>
        /// The null-forgiving FilterValueOf assumes every set-filter column supplies that function.
        /// </summary>
        private List<CalsalorGridEngine.SetColumn<TItem>> SetSpecs() =>
            SetCols.Select(c => new CalsalorGridEngine.SetColumn<TItem>(c.ResolvedKey, c.FilterValueOf!)).ToList();

        // Tarih aralığı filtresi olan kolonlar ve motor tanımları.
        private IEnumerable<CalsalorColumn<TItem>> DateFilterCols =>
            DataCols.Where(c => c.Filter == CalsalorColFilterKind.Date);
        /// <summary>
        /// The engine reads each column's raw value for date-range checks.
        /// </summary>
        private List<CalsalorGridEngine.DateColumn<TItem>> DateSpecs() =>
            DateFilterCols.Select(c => new CalsalorGridEngine.DateColumn<TItem>(c.ResolvedKey, c.RawValue)).ToList();
        /// <summary>
        /// A column with no stored range reads as (null, null), meaning inactive.
        /// </summary>
        private (DateOnly? Bas, DateOnly? Bit) DateRangeOf(string key) =>
            _dateFilters.TryGetValue(key, out var r) ? r : (null, null);
        /// <summary>
        /// Displays as day.month.year with invariant culture; a null end shows as empty.
        /// </summary>
        private static string DisplayOrEmpty(DateOnly? d) => d?.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) ?? "";

        /// <summary>
        /// Returns the same handle for a key and end on every call, creating it the first time.
        /// </summary>
        private DateInputHandle DateInputRef(string key, bool isFrom)
        {
            if (!_dateInputs.TryGetValue((key, isFrom), out var h))
                _dateInputs[(key, isFrom)] = h = new DateInputHandle();
            return h;
        }

        // JS takviminden gelen "yyyy-MM-dd" değeri; boş/geçersiz ise ilgili uç null.
        [JSInvokable]
        public Task OnDatePicked(string key, bool isFrom, string iso)
        {
            // An empty or unparseable value becomes null, which clears that end of the range
            // instead of failing.
            var val = string.IsNullOrWhiteSpace(iso)
                      || !DateOnly.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                ? (DateOnly?)null : d;
            var (bas, bit) = DateRangeOf(key);
            // Only the picked end changes. Example: an existing range with only a start, then a
            // pick on the end input, keeps the start and sets the end.
            var yeni = isFrom ? (Bas: val, Bit: bit) : (Bas: bas, Bit: val);
            // Removing the key when both ends are empty leaves the filter inactive, and it is
            // omitted when a view is captured.
            if (yeni.Bas is null && yeni.Bit is null) _dateFilters.Remove(key);
            else _dateFilters[key] = yeni;
            Rebuild();
            // Needed because this call arrives from JS, not through a Blazor event, so no
            // re-render happens on its own.
            StateHasChanged();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Clicking the open column closes it; clicking another switches panels. Either way the old
        /// panel's pickers are detached first, and any set panel closes.
        /// </summary>
        private void ToggleDateOpen(string key)
        {
            var ac = _dateOpen == key ? null : key;
            if (_dateOpen is not null && _dateOpen != ac) DetachDate(_dateOpen);
            _dateOpen = ac;
            _setOpen = null;
        }

        /// <summary>
        /// Detaches both inputs and marks them unattached, so a later open attaches fresh pickers
        /// in OnAfterRenderAsync.
        /// </summary>
        private void DetachDate(string key)
        {
            foreach (var isFrom in new[] { true, false })
            {
                if (_dateInputs.TryGetValue((key, isFrom), out var h) && h.Attached)
                {
                    // The returned task is discarded, so the detach is not awaited.
                    try { _ = JS.InvokeVoidAsync("calsalorDate.detach", h.Element); }
                    catch { /* circuit kopuk olabilir */ }
                    h.Attached = false;
                }
            }
        }
        /// <summary>
        /// Drops the range and the pickers, then rebuilds. It does not close the panel.
        /// </summary>
        private void ClearDate(string key)
        {
            _dateFilters.Remove(key);
            DetachDate(key);
            Rebuild();
        }

        // calsalorGrid.filterDismiss: panel dışındaki tıklamalar JS'den buraya döner.
        [JSInvokable]
        public void CloseFilterPopups()
        {
            // Re-renders only if a panel was actually open, avoiding needless renders for every
            // outside click.
            var degisti = false;
            if (_setOpen != null) { _setOpen = null; degisti = true; }
            if (_dateOpen is { } dk)
            {
                DetachDate(dk);
                _dateOpen = null;
                degisti = true;
            }
            if (degisti) StateHasChanged();
        }

        /// <summary>
        /// When the key is absent, returns a new empty set that is not stored, so changes to it are
        /// lost. Callers only read from it.
        /// </summary>
        private HashSet<string> SelectedSet(string key) =>
            _setFilters.TryGetValue(key, out var s) ? s : new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// When the key is absent, returns a new empty list that is not stored.
        /// </summary>
        private List<string> DistinctSetOf(string key) =>
            _setDistinct.TryGetValue(key, out var l) ? l : new List<string>();

        // İlk yüklemede tüm değerler (hariç tutulanlar dışında) kabul edilir;
        // sonraki yüklemelerde yalnız yeni gelen değerler seçime eklenir,
        // kullanıcının seçimi korunur.
        private void SyncSetFilters()
        {
            // Runs on every parameter set and after each view change, once per set-filter column.
            foreach (var c in SetCols)
            {
                var key = c.ResolvedKey;
                // The engine computes the current distinct values from the full Items list, not
                // the filtered rows.
                var yeni = CalsalorGridEngine.DistinctSetValues(Items, c.FilterValueOf!);
                // The previous distinct list tells which values in yeni have newly arrived.
                var eski = _setDistinct.TryGetValue(key, out var o) ? o : new List<string>();
                // Stored before the selection update, so later DistinctSetOf and ToggleSetAll
                // calls see the fresh list.
                _setDistinct[key] = yeni;
                // Seçilmeyecek değerler: kaydedilmiş görünüm, yoksa kolonun varsayılanı.
                var haric = _setHaricOverride.TryGetValue(key, out var hrc) ? hrc
                    : (c.DefaultUncheckedValues == null
                        ? new HashSet<string>(StringComparer.Ordinal)
                        : new HashSet<string>(c.DefaultUncheckedValues, StringComparer.Ordinal));
                // First initialisation, or the first after a view change clears _setInit: every
                // value except the excluded ones is selected.
                if (!_setInit.Contains(key))
                {
                    _setFilters[key] = new HashSet<string>(
                        yeni.Where(v => !haric.Contains(v)),
                        StringComparer.Ordinal);
                    // A column is marked initialised only once it has had values. An empty first
                    // load means the next non-empty load still does a full initialisation.
                    if (yeni.Count > 0) _setInit.Add(key);
                }
                else
                {
                    // Creates the stored selection if it is absent, so adding values to it
                    // persists.
                    var sec = _setFilters.TryGetValue(key, out var s) ? s : (_setFilters[key] = new HashSet<string>(StringComparer.Ordinal));
                    // Example: old values [A, B], new values [A, B, C], selection {A}. Only C is
                    // new, so the selection becomes {A, C} and the user's choice to leave B out
                    // stands. Values that disappear stay in the selection.
                    var gorulen = new HashSet<string>(eski, StringComparer.Ordinal);
                    foreach (var v in yeni)
                        if (!gorulen.Contains(v) && !haric.Contains(v)) sec.Add(v);
                }
            }
        }

        /// <summary>
        /// Toggles this column's set panel and closes any date panel, detaching its pickers.
        /// </summary>
        private void ToggleSetOpen(string key)
        {
            _setOpen = _setOpen == key ? null : key;
            if (_dateOpen is { } dk)
            {
                DetachDate(dk);
                _dateOpen = null;
            }
        }

        /// <summary>
        /// Adds or removes one value from the stored selection, creating it if needed, then
        /// rebuilds.
        /// </summary>
        private void ToggleSetValue(string key, string value)
        {
            var sec = _setFilters.TryGetValue(key, out var s) ? s : (_setFilters[key] = new HashSet<string>(StringComparer.Ordinal));
            if (sec.Contains(value)) sec.Remove(value); else sec.Add(value);
            Rebuild();
        }

        /// <summary>
        /// Example: distinct [A, B, C] with selection {A, B, C} clears it to none; with {A} it
        /// becomes {A, B, C}. The test compares counts only.
        /// </summary>
        private void ToggleSetAll(string key)
        {
            var dist = DistinctSetOf(key);
            var sec = _setFilters.TryGetValue(key, out var s) ? s : (_setFilters[key] = new HashSet<string>(StringComparer.Ordinal));
            if (sec.Count == dist.Count) sec.Clear(); // tümü → hiçbiri
            else
            {
                sec.Clear();
                foreach (var v in dist) sec.Add(v);
            }
            Rebuild();
        }

        protected override async Task OnAfterRenderAsync(bool first)
        {
            // Her render sonrası JS tarafı (yapışkan başlık, klavye gezinimi) bağlanır (idempotent)
            try { await JS.InvokeVoidAsync("calsalorGrid.enable", _tableRef, GridKey); } catch { }

            // İlk açılışta kayıtlı varsayılan görünüm varsa uygulanır.
            if (first && _depo != null)
                await AcilisGorunumuAsync();

            // Waits for the first render that has rows, then scrolls to the selected row once.
            if (!_selectedScrolled && _visuals.Count > 0)
            {
                _selectedScrolled = true;
                await ScrollToSelectedAsync();
            }

            // Panel-dışı-tıkla kapatma: yalnız set/tarih filtresi
            // olan grid'lerde bir kez bağlanır
            if (first && (SetCols.Any() || DateFilterCols.Any()))
            {
                try
                {
                    // Shared with the date pickers, so one reference serves every callback from
                    // JS.
                    _selfRef ??= DotNetObjectReference.Create(this);
                    await JS.InvokeVoidAsync("calsalorGrid.filterDismiss", _tableRef, _selfRef);
                }
                catch { /* circuit kopuk olabilir */ }
            }

            // Açık tarih paneli: henüz bağlanmamış input'lara JS takvimi bağlanır.
            if (_dateOpen is { } openKey)
            {
                // The pickers call OnDatePicked through this reference.
                _selfRef ??= DotNetObjectReference.Create(this);
                foreach (var isFrom in new[] { true, false })
                {
                    // Only handles not yet attached are attached. Handles already attached on an
                    // earlier render are left alone.
                    if (_dateInputs.TryGetValue((openKey, isFrom), out var h) && !h.Attached)
                    {
                        var (bas, bit) = DateRangeOf(openKey);
                        // The current end of the range is sent as yyyy-MM-dd so the picker opens
                        // on it, or as null when that end is empty.
                        var val = (isFrom ? bas : bit)?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                        try
                        {
                            await JS.InvokeVoidAsync("calsalorDate.attach", h.Element, _selfRef, openKey, isFrom, val);
                            // Set only after a successful call, so a failed attach is retried on
                            // the next render.
                            h.Attached = true;
                        }
                        catch { /* circuit kopuk olabilir */ }
                    }
                }
            }
        }

        /// <summary>
        /// Detaches every picker still attached, cancels any pending server search, and releases
        /// the JS reference.
        /// </summary>
        public void Dispose()
        {
            // Bağlı tarih takvimleri ayrılır
            foreach (var h in _dateInputs.Values)
                if (h.Attached)
                    try { _ = JS.InvokeVoidAsync("calsalorDate.detach", h.Element); }
                    catch { /* circuit kopuk olabilir */ }
            // Emptied so no handle is detached twice.
            _dateInputs.Clear();
            // Stops a pending search delay, so no query fires after the component is gone.
            _searchCts?.Cancel();
            _searchCts?.Dispose();
            // Releases the reference JS holds for calling back into this component.
            _selfRef?.Dispose();
        }

        // ---------------- Arama / sınıfla ----------------

        // İstemci araması hemen uygulanır; sunucu araması gecikmeyle gönderilir.
        private async Task OnSearchChanged(ChangeEventArgs e)
        {
            // Client search applies at once through Rebuild; server search is debounced below.
            _search = e.Value?.ToString() ?? "";
            if (OnServerSearch is null) { Rebuild(); return; }
            // Sunucu araması: her tuşta değil, yazma bıraktıktan sonra gönder.
            _searchCts?.Cancel();
            // Each keystroke replaces the token. Example with a 400 ms delay: typing "a" then "b"
            // within that time cancels the "a" wait, and only "ab" is sent.
            var cts = _searchCts = new CancellationTokenSource();
            // A cancelled delay returns silently. A newer keystroke or an Enter has already taken
            // over.
            try { await Task.Delay(Math.Max(0, ServerSearchDelayMs), cts.Token); }
            catch (OperationCanceledException) { return; }
            // The token is passed on so a later keystroke can also cancel the server call itself.
            await SunucuAramaUygulaAsync(cts.Token);
        }

        // Enter: gecikmeyi atla, hemen ara; Esc: aramayı temizler
        private async Task OnSearchKey(KeyboardEventArgs e)
        {
            // Keys do nothing special without server search, because client search updates on
            // every change.
            if (OnServerSearch is null) return;
            if (e.Key == "Enter")
            {
                // Cancels any pending delay so the debounced query does not fire a second time.
                _searchCts?.Cancel();
                var cts = _searchCts = new CancellationTokenSource();
                await SunucuAramaUygulaAsync(cts.Token);
            }
            else if (e.Key == "Escape" && (_serverQuery != null || _search.Length > 0))
            {
                await SunucuAramaTemizleAsync();
            }
        }

        // Yalnız sorgu gerçekten değiştiyse tetikle; iptal sessizce yutulur
        private async Task SunucuAramaUygulaAsync(CancellationToken ct)
        {
            // The query comes from the typed text and the minimum length; CalsalorGridArama.Sorgu
            // decides it.
            var q = CalsalorGridArama.Sorgu(_search, ServerSearchMinLength);
            // Skipping a repeated query stops Enter after a debounced send, or a typo and its
            // correction, from reloading the same data.
            if (q == _serverQuery || OnServerSearch is null) return;
            // Set before awaiting, so a second trigger with the same text during the call is
            // skipped.
            _serverQuery = q;
            // Cancellation from a newer search is swallowed. Other exceptions from the callback
            // propagate.
            try { await OnServerSearch(q, ct); }
            catch (OperationCanceledException) { }
        }

        // Aramayı sil + aynı sunucu akışıyla işle
        private async Task SunucuAramaTemizleAsync()
        {
            // Cancels any pending debounce, so it cannot re-send the old text after clearing.
            _searchCts?.Cancel();
            _search = "";
            // Uses CancellationToken.None, so the clearing query cannot be cancelled by a later
            // keystroke's token.
            await SunucuAramaUygulaAsync(CancellationToken.None);
        }

        /// <summary>
        /// Stores the trimmed text as the column's filter; blank text removes it.
        /// </summary>
        private void OnColFilter(string key, ChangeEventArgs e)
        {
            var val = (e.Value?.ToString() ?? "").Trim();
            if (val.Length == 0) _colFilters.Remove(key); else _colFilters[key] = val;
            Rebuild();
        }

        /// <summary>
        /// Action-only columns and tree mode ignore header clicks entirely.
        /// </summary>
        private void OnHeaderClick(CalsalorColumn<TItem> col, MouseEventArgs e)
        {
            if (col.ActionOnly) return;
            // Ağaç modunda başlıktan sıralama kapalı.
            if (EnableTree) return;
            var key = col.ResolvedKey;
            var idx = _sorts.FindIndex(s => s.key == key);
            // Shift-click removes this column from the sort, leaving the other keys.
            if (e.ShiftKey) _sorts.RemoveAll(s => s.key == key);
            else if (e.CtrlKey || e.MetaKey)
            {
                // Ctrl or Cmd click adds the column as an ascending key, or flips its direction if
                // it is already sorted.
                if (idx >= 0) _sorts[idx] = (key, !_sorts[idx].desc);
                else _sorts.Add((key, false));
            }
            else
            {
                // A plain click keeps only this column. Example: unsorted becomes ascending, then
                // descending, then ascending again. A plain click never removes the sort.
                var nextDesc = idx >= 0 && !_sorts[idx].desc;
                _sorts.Clear();
                _sorts.Add((key, nextDesc));
            }
            Rebuild();
        }

        // ---------------- Kolon gizleme ----------------

        private void ToggleColumn(string key)
        {
            // HashSet.Add returns false when the key is already present, so this single line
            // toggles visibility.
            if (!_hidden.Add(key)) _hidden.Remove(key);
            Rebuild();
        }

        /// <summary>
        /// Example: order [A, B, C, D], dragging D onto B gives [A, D, B, C], because the dragged
        /// key lands in front of the target. No Rebuild is needed, since VisibleCols reads
        /// _colOrder at render time.
        /// </summary>
        private void MoveColumn(string target)
        {
            // A drop with no drag, or onto the column itself, only clears the drag state.
            if (_dragColKey == null || _dragColKey == target) { _dragColKey = null; return; }
            _colOrder.Remove(_dragColKey);
            var idx = _colOrder.IndexOf(target);
            // If the target key is not in the order, the dragged key goes at the end.
            _colOrder.Insert(idx < 0 ? _colOrder.Count : idx, _dragColKey);
            _dragColKey = null;
        }

        // ---------------- Gruplama (tersine pivot) ----------------

        private void AddGroup(string key)
        {
            // Adding an existing group does not duplicate it, but the column is still hidden and
            // the menu closed.
            if (!_groups.Contains(key)) _groups.Add(key);
            // Hides the grouped column, since its value already shows in the group headers.
            _hidden.Add(key);
            _grpOpen = false;
            Rebuild();
        }

        /// <summary>
        /// Removes the level and shows the column again, even if it was hidden before it was
        /// grouped.
        /// </summary>
        private void RemoveGroup(string key)
        {
            _groups.Remove(key);
            _hidden.Remove(key); // geri alınır, yine görünür
            Rebuild();
        }

        // Grup çubuğunun boş alanına bırakma: sürüklenen grup parçası sona taşınır,
        // gruplanmamış kolon ise gruplara eklenir.
        private void DropOnGroupbar()
        {
            // Dropping a group chip on empty bar space moves that level to the innermost position.
            if (_dragGroupKey != null)
            {
                var k = _dragGroupKey;
                _dragGroupKey = null;
                _groups.Remove(k); _groups.Add(k); // sona at
                Rebuild();
            }
            else if (_dragColKey != null)
            {
                // Dropping a column header on the bar groups by that column through AddGroup.
                var k = _dragColKey;
                _dragColKey = null;
                AddGroup(k);
            }
        }

        /// <summary>
        /// Example: groups [A, B, C], dragging chip C onto chip A gives [C, A, B].
        /// </summary>
        private void MoveGroup(string target)
        {
            if (_dragGroupKey != null)
            {
                var src = _dragGroupKey;
                _dragGroupKey = null;
                if (src != target)
                {
                    _groups.Remove(src);
                    var idx = _groups.IndexOf(target);
                    _groups.Insert(idx < 0 ? _groups.Count : idx, src);
                    Rebuild();
                }
            }
            else if (_dragColKey != null) // gruplanmamış kolonu bırak → ekle
            {
                var k = _dragColKey;
                _dragColKey = null;
                // A column that is already grouped can't be added twice; the drop only clears the
                // drag state.
                if (!_groups.Contains(k))
                {
                    var idx = _groups.IndexOf(target);
                    _groups.Insert(idx < 0 ? _groups.Count : idx, k);
                    _hidden.Add(k);
                    Rebuild();
                }
            }
        }

        /// <summary>
        /// Toggles one path between collapsed and expanded, then rebuilds.
        /// </summary>
        private void ToggleGroup(string path)
        {
            if (!_collapsed.Add(path)) _collapsed.Remove(path);
            Rebuild();
        }

        // Seviye (0 = ilk grup) bazlı: o seviyedeki TÜM grup dallarını tek tıkla daralt/genişlet.
        private void CollapseLevel(int level)
        {
            // Collapses every path the last Rebuild reported for this level. An unknown level
            // still rebuilds.
            if (_pathsByLevel.TryGetValue(level, out var ps))
                foreach (var p in ps) _collapsed.Add(p);
            Rebuild();
        }

        /// <summary>
        /// Expands every path of the level by removing it from _collapsed.
        /// </summary>
        private void ExpandLevel(int level)
        {
            if (_pathsByLevel.TryGetValue(level, out var ps))
                foreach (var p in ps) _collapsed.Remove(p);
            Rebuild();
        }

        /// <summary>
        /// The single pipeline from state to rows: filter, sort, grand total, then tree, grouping
        /// or a flat list, and finally the selected index. Every handler that changes filters, sort
        /// or grouping calls it.
        /// </summary>
        private void Rebuild()
        {
            // Specs cover data columns only, so action-only columns never take part in filtering,
            // sorting or totals.
            var specs = Specs();
            var setSpecs = SetSpecs();
            // Set filtresi kolonu yoksa set seçimi motora hiç geçilmez.
            IReadOnlyDictionary<string, IReadOnlyCollection<string>>? setSel = setSpecs.Count == 0 ? null
                : _setFilters.ToDictionary(kv => kv.Key, kv => (IReadOnlyCollection<string>)kv.Value, StringComparer.OrdinalIgnoreCase);
            // The date selection is passed only when date columns exist and at least one range is
            // active; otherwise it is null.
            var dateSpecs = DateSpecs();
            IReadOnlyDictionary<string, (DateOnly? Bas, DateOnly? Bit)>? dateSel =
                dateSpecs.Count == 0 || _dateFilters.Count == 0 ? null
                : _dateFilters.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
            // Under server search the text passed is empty, since the server has already filtered
            // Items. Client search matches against all data columns' Text joined with spaces,
            // hidden columns included.
            _filtered = CalsalorGridEngine.Filter(Items, specs, _colFilters,
                OnServerSearch is null ? _search : "",
                item => string.Join(" ", DataCols.Select(c => c.Text(item))),
                setSpecs, setSel,
                dateSpecs, dateSel);
            // Ağaç modunda üst-alt bağ bozulmasın diye global sıralama atlanır.
            if (!EnableTree)
            {
                // Group keys come first, ascending, then the user sorts, so rows of one group end
                // up next to each other. Example: groups [Bolge] and sorts [(Tutar, desc)] sort by
                // Bolge ascending, then Tutar descending.
                var tum = _groups.Select(g => (g, false)).Concat(_sorts).ToList();
                // With no group or sort keys, rows keep the engine's filter order.
                if (tum.Count > 0) _filtered = CalsalorGridEngine.Sort(_filtered, specs, tum);
            }
            // Computed from the sorted, filtered rows before any grouping, so collapsing groups
            // does not change it.
            _grandTotal = CalsalorGridEngine.GrandTotal(_filtered, specs);

            // The engine builds tree nodes from key and parent links, honouring collapsed paths.
            // Its level paths also feed CollapseLevel and ExpandLevel.
            if (EnableTree && TreeKeyOf != null && TreeParentOf != null)
            {
                // Hiyerarşik ağaç: satırlar anahtar/ebeveyn ilişkisine göre düğümlenir.
                var g = CalsalorGridEngine.GroupTree(_filtered, TreeKeyOf, TreeParentOf, specs,
                                                TreeLabelOf, _collapsed, true);
                _visuals = g.Visuals;
                _pathsByLevel = g.PathsByLevel;
            }
            else if (EnableGrouping && _groups.Count > 0)
            {
                // Grouped mode: the engine builds headers, footers and rows for each level in
                // _groups order.
                var g = CalsalorGridEngine.Group(_filtered, _groups, specs, _collapsed, true);
                _visuals = g.Visuals;
                _pathsByLevel = g.PathsByLevel;
            }
            else
            {
                // Flat mode: each row becomes a plain visual at level 0 with no path or totals,
                // and there are no level paths.
                _visuals = _filtered.Select(r => new CalsalorGridEngine.GridVisual<TItem>(false, false, 0, "", 0, "", r, null)).ToList();
                _pathsByLevel = new Dictionary<int, List<string>>();
            }
            // Recomputed after every rebuild, because filtering and grouping move the selected
            // row's position.
            _selectedIndex = CalsalorGridEngine.SelectedIndex(_visuals, IsSelected);
        }

        // Tek görsel satırı (grup başlığı, grup toplamı veya veri satırı) çizer.
        private RenderFragment RowFragment(CalsalorGridEngine.GridVisual<TItem> v) => builder =>
        {
            // A group header toggles its own path when clicked anywhere on the row.
            if (v.Header)
            {
                var kapali = _collapsed.Contains(v.Path);
                var aggIdx = FirstAggIndex();
                builder.OpenElement(0, "tr");
                builder.AddAttribute(1, "class", "calsalor-group-row");
                builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleGroup(v.Path)));
                // A collapsed header whose first aggregated visible column is not the first column
                // shows its totals inline. Example: visible [Ad, Bolge, Tutar (Sum), Adet (Count)]
                // gives aggIdx 2, so the label spans two columns and the totals fill the rest.
                if (kapali && aggIdx > 0 && v.Agg != null)
                {
                    builder.OpenElement(3, "td");
                    builder.AddAttribute(4, "colspan", aggIdx);
                    builder.AddAttribute(5, "style", "padding-left:" + Indent(v.Level).ToString(CultureInfo.InvariantCulture) + "rem");
                    builder.AddMarkupContent(6, "<span class=\"calsalor-group-toggle calsalor-group-toggle--closed\">▶</span> ");
                    builder.OpenElement(7, "b");
                    builder.AddContent(8, v.Label);
                    builder.CloseElement();
                    builder.AddContent(9, " ");
                    builder.OpenElement(10, "span");
                    builder.AddAttribute(11, "class", "calsalor-muted");
                    builder.AddContent(12, "(");
                    builder.AddContent(13, v.Count);
                    builder.AddContent(14, ")");
                    builder.CloseElement();
                    builder.CloseElement();
                    var cols = VisibleCols;
                    // Every column from aggIdx on gets a cell. Columns without an aggregate get an
                    // empty string from AggText.
                    for (var i = aggIdx; i < cols.Count; i++)
                    {
                        var col = cols[i];
                        builder.OpenElement(15, "td");
                        builder.AddAttribute(16, "class", NumCls(col));
                        builder.AddAttribute(17, "style", "font-weight:600");
                        builder.AddContent(18, AggText(col, v.Agg));
                        builder.CloseElement();
                    }
                }
                else
                {
                    // Open headers, or headers with no totals to show, use one cell across all
                    // visible columns.
                    builder.OpenElement(19, "td");
                    builder.AddAttribute(20, "colspan", VisibleCols.Count);
                    builder.AddAttribute(21, "style", "padding-left:" + Indent(v.Level).ToString(CultureInfo.InvariantCulture) + "rem");
                    builder.OpenElement(22, "span");
                    builder.AddAttribute(23, "class", "calsalor-group-toggle " + (kapali ? "calsalor-group-toggle--closed" : "calsalor-group-toggle--open"));
                    builder.AddContent(24, kapali ? "▶" : "▼");
                    builder.CloseElement();
                    builder.AddMarkupContent(25, " ");
                    builder.OpenElement(26, "b");
                    builder.AddContent(27, v.Label);
                    builder.CloseElement();
                    builder.AddContent(28, " ");
                    builder.OpenElement(29, "span");
                    builder.AddAttribute(30, "class", "calsalor-muted");
                    builder.AddContent(31, "(");
                    builder.AddContent(32, v.Count);
                    builder.AddContent(33, ")");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                return;
            }
            if (v.Footer)
            {
                var aggIdx = FirstAggIndex();
                var cols = VisibleCols;
                // With no aggregated visible column, the label spans the whole row and no total
                // cells follow.
                if (aggIdx < 0) aggIdx = cols.Count;
                builder.OpenElement(34, "tr");
                builder.AddAttribute(35, "class", "calsalor-group-footer");
                // When the first visible column is aggregated, there is no room for a label cell,
                // so only totals are drawn.
                if (aggIdx > 0)
                {
                    builder.OpenElement(36, "td");
                    builder.AddAttribute(37, "colspan", aggIdx);
                    // Footers are indented 0.9 rem further than their header, so the Σ label sits
                    // under the group's contents.
                    builder.AddAttribute(38, "style", "padding-left:" + (Indent(v.Level) + 0.9).ToString(CultureInfo.InvariantCulture) + "rem");
                    builder.AddMarkupContent(39, "<span class=\"calsalor-sum-sym\">Σ</span>");
                    builder.AddContent(40, v.Label);
                    builder.CloseElement();
                }
                for (var i = aggIdx; i < cols.Count; i++)
                {
                    var col = cols[i];
                    builder.OpenElement(41, "td");
                    builder.AddAttribute(42, "class", NumCls(col));
                    builder.AddContent(43, AggText(col, v.Agg));
                    builder.CloseElement();
                }
                builder.CloseElement();
                return;
            }
            // Anything that is neither header nor footer is a data row, so Row is expected to be
            // set.
            var row = v.Row!;
            builder.OpenElement(44, "tr");
            // Joins the base class, a selected-row class and any caller class. A null selection
            // part or a null RowClass result just leaves extra spaces.
            builder.AddAttribute(45, "class", "calsalor-data-row " + (IsRowSelected(row) ? "calsalor-data-row--selected" : null) + " " + RowClass?.Invoke(row));
            builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRowClick.InvokeAsync(row)));
            // The browser's own context menu is suppressed only when a handler is bound, and stays
            // available otherwise.
            builder.AddEventPreventDefaultAttribute(47, "oncontextmenu", OnRowContextMenu.HasDelegate);
            builder.AddAttribute(48, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, e => OnRowContextMenu.InvokeAsync((e, row))));
            // Rows get a pointer cursor only when a click handler is bound.
            builder.AddAttribute(49, "style", OnRowClick.HasDelegate ? "cursor:pointer" : "");
            foreach (var col in VisibleCols)
            {
                builder.OpenElement(50, "td");
                builder.AddAttribute(51, "class", col.CssClass + " " + NumCls(col));
                // A column template takes priority over formatted text.
                if (col.Template != null) builder.AddContent(52, col.Template(row));
                else builder.AddContent(53, CellText(row, col));
                builder.CloseElement();
            }
            builder.CloseElement();
        };

        // ---------------- Arayüz olayları ----------------

        private void AdlandirAdDegisti(ChangeEventArgs e) => _adlandirAd = e.Value?.ToString() ?? string.Empty;
        /// <summary>
        /// Clearing the id closes the inline rename box.
        /// </summary>
        private void AdlandirIptal() => _adlandirId = null;
        private void SilIptal() => _silBekleyen = null;
        /// <summary>
        /// A non-null _yeniAd means the save-as box is open. Starting with an empty name also
        /// closes any rename in progress.
        /// </summary>
        private void FarkliKaydetBaslat()
        {
            _yeniAd = string.Empty;
            _adlandirId = null;
        }
        private void YeniAdDegisti(ChangeEventArgs e) => _yeniAd = e.Value?.ToString() ?? string.Empty;
        private void FarkliKaydetIptal() => _yeniAd = null;
        private void GrupMenuAcKapa() => _grpOpen = !_grpOpen;
        /// <summary>
        /// A column can be offered for grouping only if it allows grouping and is not already
        /// grouped.
        /// </summary>
        private bool Gruplanabilir(CalsalorColumn<TItem> c) => c.Gruplanabilir && !_groups.Contains(c.ResolvedKey);
        private void KolonMenuAcKapa() => _colOpen = !_colOpen;
        private void ExcelMenuAcKapa() => _xlsOpen = !_xlsOpen;
        private void GrupSurukleBitti() => _dragGroupKey = null;
        private void GrupSurukleBasla(string key) => _dragGroupKey = key;
        /// <summary>
        /// Action-only columns can't start a drag, so they can never be moved or grouped by drop.
        /// </summary>
        private void KolonSurukleBasla(CalsalorColumn<TItem> col) => _dragColKey = col.ActionOnly ? null : col.ResolvedKey;
        /// <summary>
        /// Clicking the open chip's menu again closes it; clicking another chip switches to that
        /// chip.
        /// </summary>
        private void PillMenuAcKapa(int idx) => _pillMenu = _pillMenu == idx ? -1 : idx;
        /// <summary>
        /// Starting a rename also cancels any pending inline delete confirmation.
        /// </summary>
        private void AdlandirBaslat(CalsalorGridSablon s)
        {
            _adlandirId = s.Id;
            _adlandirAd = s.Ad;
            _silBekleyen = null;
        }

        // ---------------- Dışa / iç aktarım ----------------

        // Filtreli görünüm
        public IReadOnlyList<TItem> FilteredItems => _filtered;
        /// <summary>
        /// Returns a copy, so callers can change it without touching the grid.
        /// </summary>
        public List<TItem> GetFilteredRows() => _filtered.ToList();
        public int FilteredCount => _filtered.Count;
        /// <summary>
        /// Compares counts only, so it reports true whenever filtering removed at least one row.
        /// </summary>
        public bool IsFiltered => _filtered.Count != Items.Count;

        // Seçili satıra kaydır.
        public async Task ScrollToSelectedAsync()
        {
            // With no selected visual row there is nothing to scroll to.
            if (_selectedIndex < 0) return;
            // The row index and the fixed row height are sent to JS to position the scroll.
            try { await JS.InvokeVoidAsync("calsalorGrid.scrollToRow", _tableRef, _selectedIndex, SatirPx); } catch { /* kapsayıcı görünmez/render yoksa */ }
        }

        /// <summary>
        /// Exports _filtered, ignoring grouping, using the visible non-action columns and the same
        /// text shown on screen.
        /// </summary>
        private async Task ExportExcelFlat()
        {
            _xlsOpen = false;
            var cols = VisibleCols.Where(c => !c.ActionOnly).ToList();
            var header = cols.Select(c => c.Title).ToList();
            var rows = _filtered.Select(r => cols.Select(c => CellText(r, c)).ToArray()).ToList();
            // The sheet gets ExportTitle, one header row of column titles, then one string row per
            // record.
            var bytes = ExcelYazici.Yaz(ExportTitle, header, rows);
            await Download(GridKey + ".xlsx", bytes);
        }

        // Biçimlendirilmiş dışa aktarma: görünen kolonlar, grup başlıkları,
        // grup toplamları ve genel toplam.
        private async Task ExportExcelFormatted()
        {
            // Walks _visuals, so the exported groups and collapsed state match what is drawn.
            // Number cells stay numeric.
            _xlsOpen = false;
            // Action-only columns are dropped even if they are visible.
            var cols = VisibleCols.Where(c => !c.ActionOnly).ToList();
            // Each column is sent with a flag saying whether it is numeric, so the writer can
            // format it.
            var kolonlar = cols.Select(c => (c.Title, c.Type == GridColType.Number)).ToList();
            var satirlar = new List<ExcelYazici.ExcelSatir>();
            foreach (var v in _visuals)
            {
                if (v.Header)
                {
                    // Header totals are written only for collapsed groups; open groups carry them
                    // in their footer row.
                    var kapali = _collapsed.Contains(v.Path);
                    // Indents three spaces per level (level 2 gives six). The first cell holds the
                    // label and count, so the loop below starts at the second column.
                    var hucre = new List<ExcelYazici.ExcelHucre> { new(new string(' ', v.Level * 3) + $"{v.Label} ({v.Count})", null) };
                    for (var i = 1; i < cols.Count; i++)
                    {
                        var col = cols[i];
                        // Yalnız daraltılmış grupta başlığa toplam yazılır; açıkken
                        // aynı değer grup toplamı satırında zaten var.
                        hucre.Add(kapali && col.Aggregate != GridAggregate.None && v.Agg is not null
                                  && v.Agg.TryGetValue(col.ResolvedKey, out var gv)
                            ? new ExcelYazici.ExcelHucre(null, gv)
                            : new ExcelYazici.ExcelHucre(null, null));
                    }
                    satirlar.Add(new ExcelYazici.ExcelSatir(ExcelYazici.ExcelSatirTipi.GrupBaslik, v.Level, hucre));
                    continue;
                }
                // Footer rows carry the group's totals in every aggregated column after the first.
                if (v.Footer)
                {
                    var hucre = new List<ExcelYazici.ExcelHucre> { new(new string(' ', v.Level * 3) + "Σ " + v.Label, null) };
                    for (var i = 1; i < cols.Count; i++)
                    {
                        var col = cols[i];
                        hucre.Add(col.Aggregate != GridAggregate.None && v.Agg is not null
                                  && v.Agg.TryGetValue(col.ResolvedKey, out var gv)
                            ? new ExcelYazici.ExcelHucre(null, gv)
                            : new ExcelYazici.ExcelHucre(null, null));
                    }
                    satirlar.Add(new ExcelYazici.ExcelSatir(ExcelYazici.ExcelSatirTipi.GrupToplam, v.Level, hucre));
                    continue;
                }
                // Number columns export the raw value as a decimal, or an empty cell if conversion
                // fails. Other columns export the displayed text.
                var veri = cols.Select(c => c.Type == GridColType.Number
                    ? new ExcelYazici.ExcelHucre(null, CalsalorGridEngine.ToDecimal(c.RawValue(v.Row!)))
                    : new ExcelYazici.ExcelHucre(CellText(v.Row!, c), null)).ToList();
                // Data rows are written at level 0 whatever their group depth.
                satirlar.Add(new ExcelYazici.ExcelSatir(ExcelYazici.ExcelSatirTipi.Veri, 0, veri));
            }
            // The grand total row is appended last, labelled with the localised caption and the
            // filtered row count.
            if (_grandTotal is not null)
            {
                var hucre = new List<ExcelYazici.ExcelHucre> { new($"{_e.GenelToplam} ({_filtered.Count:N0})", null) };
                for (var i = 1; i < cols.Count; i++)
                {
                    var col = cols[i];
                    hucre.Add(col.Aggregate != GridAggregate.None && _grandTotal.TryGetValue(col.ResolvedKey, out var gv)
                        ? new ExcelYazici.ExcelHucre(null, gv)
                        : new ExcelYazici.ExcelHucre(null, null));
                }
                satirlar.Add(new ExcelYazici.ExcelSatir(ExcelYazici.ExcelSatirTipi.GenelToplam, 0, hucre));
            }
            // The formatted sheet is downloaded under a separate file name from the flat export.
            var bytes = ExcelYazici.YazFormatli(ExportTitle, kolonlar, satirlar);
            await Download(GridKey + "-formatli.xlsx", bytes);
        }

        // Tarayıcıya indir (calsalorDownload).
        private async Task Download(string name, byte[] bytes) =>
            await JS.InvokeVoidAsync("calsalorDownload", name,
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", Convert.ToBase64String(bytes));

        /// <summary>
        /// Tries the grid's own print call first and falls back to the plain browser print dialog;
        /// any failure of both is ignored.
        /// </summary>
        private async Task PrintPdf()
        {
            try { await JS.InvokeVoidAsync("calsalorGrid.print", _tableRef); }
            catch { try { await JS.InvokeVoidAsync("window.print"); } catch { } }
        }

        // ---------------- Görünümler ----------------

        // Kaydedilmiş görünümler: ekran koduna göre depoda listelenir,
        // kaydedilir, yeniden adlandırılır, varsayılan yapılır ve silinir.
        [Parameter] public ICalsalorGridSablonDeposu? SablonDeposu { get; set; }
        /// <summary>
        /// Screen code under which views are stored. When blank, GridKey is used (see Ekran).
        /// </summary>
        [Parameter] public string? EkranKodu { get; set; }
        /// <summary>
        /// When a cascading confirm dialog exists, deletes ask through it; otherwise SilAsync
        /// switches to inline confirmation.
        /// </summary>
        [CascadingParameter] public CalsalorConfirm? Onay { get; set; }

        /// <summary>
        /// Resolved in OnParametersSet from the parameter or DI. When null, every view operation
        /// returns without doing anything.
        /// </summary>
        private ICalsalorGridSablonDeposu? _depo;
        /// <summary>
        /// The last view list loaded for the current screen.
        /// </summary>
        private IReadOnlyList<CalsalorGridSablon> _sablonlar = Array.Empty<CalsalorGridSablon>();
        /// <summary>
        /// The view currently applied, or null. KaydetAsync can overwrite it in place only when
        /// this is set.
        /// </summary>
        private CalsalorGridSablon? _aktif;
        private bool _gorOpen;
        /// <summary>
        /// Null means the save-as box is closed; any string, even empty, means it is open.
        /// </summary>
        private string? _yeniAd;
        /// <summary>
        /// Id of the view being renamed, or null.
        /// </summary>
        private long? _adlandirId;
        private string _adlandirAd = "";
        /// <summary>
        /// Id of the view awaiting inline delete confirmation, or null.
        /// </summary>
        private long? _silBekleyen;
        /// <summary>
        /// Error text shown in the view panel; each store operation clears it first.
        /// </summary>
        private string? _gorHata;

        /// <summary>
        /// Every store call uses this screen code.
        /// </summary>
        private string Ekran => string.IsNullOrWhiteSpace(EkranKodu) ? GridKey : EkranKodu!;

        /// <summary>
        /// Incremented by each load; only the newest load may apply its results.
        /// </summary>
        private int _yuklemeNo;

        private async Task SablonlariYukleAsync()
        {
            if (_depo == null) return;
            // A load overtaken by a later one (e.g. the reload after a save) is dropped, so its
            // stale list cannot unset the view just saved.
            var no = ++_yuklemeNo;
            IReadOnlyList<CalsalorGridSablon> liste;
            try { liste = await _depo.ListeleAsync(Ekran); }
            catch { liste = Array.Empty<CalsalorGridSablon>(); if (no == _yuklemeNo) _gorHata = _e.GorunumHata; }
            // An outdated load stops here, so it can neither replace the list nor change _aktif.
            if (no != _yuklemeNo) return;
            _sablonlar = liste;
            // Aktif görünüm yeniden adlandırılmış/silinmiş olabilir: listedeki
            // güncel hali eşle (silinmiş ise aktiflik düşer).
            if (_aktif != null)
                _aktif = _sablonlar.FirstOrDefault(s => s.Id == _aktif.Id);
        }

        /// <summary>
        /// Called only from the first render when a store exists. It applies the first view flagged
        /// as default.
        /// </summary>
        private async Task AcilisGorunumuAsync()
        {
            await SablonlariYukleAsync();
            var varsayilan = _sablonlar.FirstOrDefault(s => s.Varsayilan);
            if (varsayilan != null) await UygulaAsync(varsayilan);
            // Needed because this runs from OnAfterRenderAsync, where state changes do not trigger
            // a render by themselves.
            StateHasChanged();
        }

        /// <summary>
        /// Opening or closing both reset the save-as, rename, delete and error state. Opening also
        /// closes the other menus and reloads the list.
        /// </summary>
        private async Task GorunumAcKapa()
        {
            _gorOpen = !_gorOpen;
            _yeniAd = null;
            _adlandirId = null;
            _silBekleyen = null;
            _gorHata = null;
            if (_gorOpen)
            {
                _grpOpen = _colOpen = _xlsOpen = false;
                await SablonlariYukleAsync();
            }
        }

        // Anlık görünüm durumu: filtre/sıra/gruplama/gizli kolon + kolon genişlikleri
        // (JS'ten aynı anda istenir).
        private async Task<CalsalorGridDurum> DurumYakalaAsync()
        {
            // Starts empty, so a view is saved without widths when JS cannot report them.
            var gen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Copied into a case-insensitive dictionary so width keys match column keys
                // regardless of case.
                var m = await JS.InvokeAsync<Dictionary<string, string>>("calsalorGrid.widths", _tableRef);
                gen = new Dictionary<string, string>(m, StringComparer.OrdinalIgnoreCase);
            }
            catch { /* genişlik okunamadı: genişlik olmadan kaydedilir */ }
            // Search text is saved only under client search. Set filters are saved as unselected
            // values: for example, distinct [A, B, C] with selection {A} saves [B, C], so values
            // added later default to selected.
            return new CalsalorGridDurum
            {
                Arama = OnServerSearch is null ? _search : "", Siralama = _sorts.Select(s => new CalsalorGridSiralama(s.key, s.desc)).ToList(),
                KolonFiltre = new Dictionary<string, string>(_colFilters, StringComparer.OrdinalIgnoreCase),
                // Set filtrelerinde yalnız seçilmeyen değerler saklanır.
                SetHaric = SetCols
                    .Select(c => c.ResolvedKey)
                    .Where(_setFilters.ContainsKey)
                    .ToDictionary(k => k,
                        k => DistinctSetOf(k)
                            .Where(v => !SelectedSet(k).Contains(v))
                            .ToList(),
                        StringComparer.OrdinalIgnoreCase),
                TarihFiltre = _dateFilters.ToDictionary(
                    kv => kv.Key,
                    kv => new CalsalorGridTarihFiltre(kv.Value.Bas, kv.Value.Bit),
                    StringComparer.OrdinalIgnoreCase),
                Gruplar = _groups.ToList(), Gizli = _hidden.ToList(), KolonSirasi = _colOrder.ToList(), Genislik = gen,
            };
        }

        // Görünümü uygular (null = filtre/sıra/gruplama/gizlemeyi varsayılana sıfırla).
        private async Task DurumUygulaAsync(CalsalorGridDurum? d)
        {
            // Keys of the current columns; used to clean a saved state and merge its column order.
            var anaKeys = Columns.Select(c => c.ResolvedKey).ToList();
            // Clears all view state first, so nothing from the previous view survives, whichever
            // branch follows.
            _setHaricOverride.Clear();
            // Clearing _setInit makes SyncSetFilters fully reinitialise every set selection below.
            _setInit.Clear();
            _setFilters.Clear();
            _collapsed.Clear();
            _setOpen = null;
            if (_dateOpen is { } dk)
            {
                DetachDate(dk);
                _dateOpen = null;
            }
            _colFilters.Clear();
            _dateFilters.Clear();
            _sorts.Clear();
            _groups.Clear();
            _hidden.Clear();
            _colOrder.Clear();

            // A null state restores the defaults: Columns order, default-hidden columns, and the
            // default group applied again.
            if (d == null)
            {
                // Server-side search text is left untouched, so the server's current results stay
                // consistent with the box.
                if (OnServerSearch is null) _search = "";
                _colOrder.AddRange(anaKeys);
                foreach (var c in Columns)
                    if (c.DefaultHidden) _hidden.Add(c.ResolvedKey);
                // Reset so VarsayilanGrupUygula can apply DefaultGroup once more.
                _defaultGroupApplied = false;
                VarsayilanGrupUygula();
            }
            else
            {
                // The saved state is cleaned against the current column keys before use.
                d = CalsalorGridDurumJson.Temizle(d, anaKeys);
                if (OnServerSearch is null) _search = d.Arama;
                // Sorts on keys that are not current data columns are dropped.
                _sorts.AddRange(d.Siralama.Where(s => DataCols.Any(c => c.ResolvedKey == s.Kolon)).Select(s => (s.Kolon, s.Azalan)));
                foreach (var (k, v) in d.KolonFiltre)
                    if (!string.IsNullOrEmpty(v)) _colFilters[k] = v;
                foreach (var (k, f) in d.TarihFiltre)
                    if (f.Bas.HasValue || f.Bit.HasValue) _dateFilters[k] = (f.Bas, f.Bit);
                // Saved exclusions become overrides; SyncSetFilters then selects every other
                // distinct value.
                foreach (var (k, vs) in d.SetHaric)
                    _setHaricOverride[k] = new HashSet<string>(vs, StringComparer.Ordinal);
                // Saved groups are restored only when grouping is on and tree mode is off.
                if (EnableGrouping && !EnableTree) _groups.AddRange(d.Gruplar);
                foreach (var g in d.Gizli) _hidden.Add(g);
                // Görünüm kaydedildikten sonra eklenen, varsayılanda gizli kolonlar gizli kalır.
                foreach (var c in Columns)
                    if (c.DefaultHidden && !d.KolonSirasi.Contains(c.ResolvedKey, StringComparer.OrdinalIgnoreCase))
                        _hidden.Add(c.ResolvedKey);
                // Merges the saved order with the current keys, so columns added since the save
                // still appear.
                _colOrder.AddRange(CalsalorGridDurumJson.KolonSirasiBirlestir(d.KolonSirasi, anaKeys));
                // Prevents DefaultGroup from adding groups to a view that was saved without any.
                _defaultGroupApplied = true;
            }
            // Set selections must exist before Rebuild reads them.
            SyncSetFilters();
            Rebuild();

            // Genişlik: kayıttaki genişlikler, yoksa kolonların tanımlı genişlikleri.
            var gen = d?.Genislik ?? Columns.Where(c => c.Width is not null).ToDictionary(c => c.ResolvedKey, c => c.Width!);
            try { await JS.InvokeVoidAsync("calsalorGrid.applyWidths", _tableRef, GridKey, gen); }
            catch { /* tablo/circuit yoksa */ }
        }

        /// <summary>
        /// An unreadable saved state comes back as null, so the grid resets to defaults, shows the
        /// error, and the view is not marked active.
        /// </summary>
        private async Task UygulaAsync(CalsalorGridSablon s)
        {
            var d = CalsalorGridDurumJson.Oku(s.DurumJson);
            await DurumUygulaAsync(d);
            _aktif = d == null ? null : s;
            _gorHata = d == null ? _e.GorunumHata : null; // bozuk JSON → varsayılana dön
            // The panel stays open only if applying failed while it was open, so the error stays
            // visible.
            _gorOpen = d == null && _gorOpen;
        }

        /// <summary>
        /// Returns to the defaults and leaves no active view.
        /// </summary>
        private async Task SifirlaAsync()
        {
            await DurumUygulaAsync(null);
            _aktif = null;
            _gorOpen = false;
        }

        /// <summary>
        /// Overwrites the active view under its own name, keeping its default flag. The store's
        /// returned view becomes the new active one.
        /// </summary>
        private async Task KaydetAsync()
        {
            if (_depo == null || _aktif == null) return;
            await DepoIslemAsync(async () =>
            {
                var json = CalsalorGridDurumJson.Yaz(await DurumYakalaAsync());
                _aktif = await _depo.KaydetAsync(Ekran, _aktif.Ad, json, _aktif.Varsayilan);
                _gorOpen = false;
            });
        }

        /// <summary>
        /// Validated names only. A name that matches a loaded view (ignoring case) is rejected
        /// before the store is called.
        /// </summary>
        private async Task FarkliKaydetAsync()
        {
            var ad = CalsalorGridSablonAdi.Dogrula(_yeniAd);
            if (_depo == null || ad == null) return;
            if (_sablonlar.Any(s => string.Equals(s.Ad, ad, StringComparison.OrdinalIgnoreCase)))
            {
                _gorHata = _e.GorunumAdCakisma;
                return;
            }
            await DepoIslemAsync(async () =>
            {
                var json = CalsalorGridDurumJson.Yaz(await DurumYakalaAsync());
                // New views are never saved as the default.
                _aktif = await _depo.KaydetAsync(Ekran, ad, json, false);
                _yeniAd = null;
                _gorOpen = false;
            });
        }

        /// <summary>
        /// Enter saves, Escape closes the save-as box.
        /// </summary>
        private async Task FarkliKaydetTus(KeyboardEventArgs e)
        {
            if (e.Key == "Enter") await FarkliKaydetAsync();
            else if (e.Key == "Escape") _yeniAd = null;
        }

        /// <summary>
        /// A name conflict is caught inside the operation, so the specific message stands and the
        /// rename box stays open for another try.
        /// </summary>
        private async Task AdlandirAsync(CalsalorGridSablon s)
        {
            var ad = CalsalorGridSablonAdi.Dogrula(_adlandirAd);
            if (_depo == null || ad == null) return;
            await DepoIslemAsync(async () =>
            {
                try
                {
                    await _depo.YenidenAdlandirAsync(Ekran, s.Id, ad);
                }
                catch (CalsalorGridSablonAdCakismasi)
                {
                    _gorHata = _e.GorunumAdCakisma;
                    return;
                }
                // Reached only after a successful rename; closes the rename box.
                _adlandirId = null;
            });
        }

        /// <summary>
        /// Enter renames this view, Escape cancels the rename.
        /// </summary>
        private async Task AdlandirTus(KeyboardEventArgs e, CalsalorGridSablon s)
        {
            if (e.Key == "Enter") await AdlandirAsync(s);
            else if (e.Key == "Escape") _adlandirId = null;
        }

        /// <summary>
        /// Clicking the current default passes null, which clears the default. Any other view is
        /// made the default.
        /// </summary>
        private Task VarsayilanAsync(CalsalorGridSablon s) =>
            _depo == null ? Task.CompletedTask
                : DepoIslemAsync(() => _depo.VarsayilanYapAsync(Ekran, s.Varsayilan ? null : s.Id));

        // Kaskade onay diyaloğu varsa onunla sorulur; yoksa panel içinde
        // satır içi onay beklenir.
        private async Task SilAsync(CalsalorGridSablon s)
        {
            // Without a confirm dialog, the view is only marked for inline confirmation and any
            // rename is closed.
            if (Onay is null)
            {
                _silBekleyen = s.Id;
                _adlandirId = null;
                return;
            }
            // The panel closes before the dialog opens, so the two are not shown together.
            _gorOpen = false;
            // The confirmation text is formatted with the view name as placeholder {0}.
            if (await Onay.AskAsync(string.Format(_e.GorunumSilOnay, s.Ad), null, _e.GorunumSil))
                await SilOnaylandiAsync(s);
        }

        /// <summary>
        /// Does nothing without a store. Otherwise deletes, clears the inline confirmation, and
        /// drops the active view if it was the deleted one.
        /// </summary>
        private Task SilOnaylandiAsync(CalsalorGridSablon s)
        {
            if (_depo == null) return Task.CompletedTask;
            return DepoIslemAsync(async () =>
            {
                await _depo.SilAsync(Ekran, s.Id);
                _silBekleyen = null;
                if (_aktif?.Id == s.Id) _aktif = null;
            });
        }

        // Mutasyon + liste tazele; depo hata fırlatırsa panelde bildir.
        private async Task DepoIslemAsync(Func<Task> islem)
        {
            // Cleared first, so a successful operation leaves no old error.
            _gorHata = null;
            // Any exception from the operation becomes the generic view error.
            try { await islem(); }
            catch (Exception) { _gorHata = _e.GorunumHata; }
            // Reloads the list whether or not the operation succeeded, so the panel always shows
            // the store's current views.
            await SablonlariYukleAsync();
        }
    }
}
