/*
 * Filters, sorts, totals and groups in-memory rows of any type, with columns described by
 * ColumnSpec value getters. Filter applies search terms and per-column text, set and date filters.
 * Sort orders by several keys through one comparer that puts nulls first, compares numbers
 * numerically and compares text in Turkish. Group and GroupTree flatten the rows into GridVisual
 * items (group headers, data rows and optional footers), using GrandTotal for each group's
 * aggregates. Display text, string parsing and text comparison use tr-TR.
 */
using System.Globalization;

namespace Calsalor.Blazor;

/// <summary>
/// Saf veri motoru: arama, kolon/set/tarih filtreleri, çok seviyeli sıralama,
/// çok seviyeli gruplama (alt toplamlar + genel toplam) ve ağaç. Arayüz bilmez.
/// </summary>
public static class CalsalorGridEngine
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    public sealed record ColumnSpec<T>(string Key, Func<T, object?> Value, GridColType Type, GridAggregate Aggregate, string Title);
    public sealed record SetColumn<T>(string Key, Func<T, string>? ValueOf);
    public sealed record DateColumn<T>(string Key, Func<T, object?> Value);

    /// <summary>Tek görsel satır: grup başlığı, grup toplamı ya da veri satırı.</summary>
    public sealed record GridVisual<T>(bool Header, bool Footer, int Level, string Label, int Count, string Path, T? Row,
        IReadOnlyDictionary<string, decimal>? Agg);

    public sealed record GroupResult<T>(List<GridVisual<T>> Visuals, Dictionary<int, List<string>> PathsByLevel);

    /// <summary>
    /// Converts a raw cell value for numeric sorting and totals. Integers and finite doubles or
    /// floats convert, NaN or infinity gives null, and a bool gives 1 or 0. Strings parse with
    /// Turkish number format, so "1.234,5" becomes 1234.5; anything else is null.
    /// </summary>
    public static decimal? ToDecimal(object? v) => v switch
    {
        null => null,
        decimal d => d,
        int or long or short or byte or sbyte or uint or ulong or ushort => Convert.ToDecimal(v, CultureInfo.InvariantCulture),
        double x when double.IsFinite(x) => (decimal)x,
        float x when float.IsFinite(x) => (decimal)x,
        bool b => b ? 1 : 0,
        string s when decimal.TryParse(s, NumberStyles.Number, Tr, out var p) => p,
        _ => null,
    };

    /// <summary>Kolonun farklı değerleri, Türkçe sırayla.</summary>
    public static List<string> DistinctSetValues<T>(IEnumerable<T> items, Func<T, string>? valueOf)
    {
        if (valueOf == null) return new List<string>();
        // Null values become "", so blank cells are a selectable value. Duplicates drop only on an
        // exact ordinal match, so "a" and "A" stay separate, while the sort order ignores case.
        return items.Select(i => valueOf(i) ?? "").Distinct(StringComparer.Ordinal)
            .OrderBy(s => s, StringComparer.Create(Tr, true)).ToList();
    }

    public static List<T> Filter<T>(IEnumerable<T> items, IReadOnlyList<ColumnSpec<T>> specs,
        IReadOnlyDictionary<string, string> colFilters, string? search, Func<T, string> haystack,
        IReadOnlyList<SetColumn<T>> setCols, IReadOnlyDictionary<string, IReadOnlyCollection<string>>? setSel,
        IReadOnlyList<DateColumn<T>>? dateCols = null,
        IReadOnlyDictionary<string, (DateOnly? Bas, DateOnly? Bit)>? dateSel = null)
    {
        // Arama boşlukla ayrılmış parçalar: hepsi satır metninde geçmeli.
        var terms = (search ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Column filter keys match specs case-insensitively. Unknown keys and blank values are
        // dropped once here rather than per row.
        var metin = colFilters
            .Select(kv => (Spec: specs.FirstOrDefault(s => string.Equals(s.Key, kv.Key, StringComparison.OrdinalIgnoreCase)), kv.Value))
            .Where(x => x.Spec != null && !string.IsNullOrWhiteSpace(x.Value)).ToList();
        // A column joins the set filter only if the selection has its key. An empty selection for
        // that column then rejects every row.
        var setler = setSel == null ? new() : setCols
            .Where(c => c.ValueOf != null && setSel.ContainsKey(c.Key))
            .Select(c => (c.ValueOf!, Sec: setSel[c.Key])).ToList();
        // A range with both bounds null is no filter at all.
        var tarihler = dateSel == null || dateCols == null ? new() : dateCols
            .Where(c => dateSel.TryGetValue(c.Key, out var r) && (r.Bas.HasValue || r.Bit.HasValue))
            .Select(c => (c.Value, Aralik: dateSel[c.Key])).ToList();

        var sonuc = new List<T>();
        foreach (var it in items)
        {
            if (terms.Length > 0)
            {
                var h = haystack(it) ?? "";
                // Each space-separated term must occur somewhere in the row text, in any order:
                // "ali ver" matches "Veli Ali".
                if (!terms.All(t => Icerir(h, t))) continue;
            }
            // Column filters test the displayed text, not the raw value. A decimal 1234.5 shows as
            // "1234,5" under tr-TR, so the filter "34,5" matches it.
            if (!metin.All(m => Icerir(Metin(m.Spec!.Value(it)), m.Value.Trim()))) continue;
            if (!setler.All(s => s.Sec.Contains(s.Item1(it) ?? ""))) continue;
            if (!tarihler.All(d => TarihIcinde(d.Value(it), d.Aralik))) continue;
            sonuc.Add(it);
        }
        return sonuc;
    }

    /// <summary>
    /// Case-insensitive substring search under Turkish casing rules, so "istanbul" matches
    /// "İSTANBUL".
    /// </summary>
    private static bool Icerir(string h, string t) => Tr.CompareInfo.IndexOf(h, t, CompareOptions.IgnoreCase) >= 0;

    private static bool TarihIcinde(object? v, (DateOnly? Bas, DateOnly? Bit) r)
    {
        DateOnly? d = v switch
        {
            DateTime dt => DateOnly.FromDateTime(dt),
            DateTimeOffset dto => DateOnly.FromDateTime(dto.DateTime),
            DateOnly x => x,
            _ => null,
        };
        // Aralık etkinken tarihsiz satır elenir.
        if (d is not { } g) return false;
        // Both bounds are inclusive and either may be open. A DateTimeOffset is taken at its own
        // clock time, not converted to local time.
        return (r.Bas is not { } b || g >= b) && (r.Bit is not { } e || g <= e);
    }

    /// <summary>Değerin görünen metni (grup etiketi, metin filtresi).</summary>
    private static string Metin(object? v) => v switch
    {
        null => "",
        DateTime dt => dt.TimeOfDay == TimeSpan.Zero ? dt.ToString("dd.MM.yyyy", Tr) : dt.ToString("dd.MM.yyyy HH:mm", Tr),
        DateTimeOffset dto => dto.ToString("dd.MM.yyyy HH:mm", Tr),
        DateOnly d => d.ToString("dd.MM.yyyy", Tr),
        IFormattable f => f.ToString(null, Tr),
        _ => v.ToString() ?? "",
    };

    /// <summary>İki ham değerin karşılaştırması: boş önce, sayılar sayısal, metin Türkçe.</summary>
    private static int Karsilastir(object? a, object? b)
    {
        if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
        // Two strings always compare as text, so "10" sorts before "9" even when both look
        // numeric.
        if (a is string sa && b is string sb) return string.Compare(sa, sb, Tr, CompareOptions.IgnoreCase);
        // Mixed numeric types compare by value, e.g. int 5 equals decimal 5.0. The string checks
        // keep "5" from comparing numerically against 5.
        if (ToDecimal(a) is { } da && ToDecimal(b) is { } db && a is not string && b is not string) return da.CompareTo(db);
        if (a is IComparable ca && a.GetType() == b.GetType()) return ca.CompareTo(b);
        // Values of unrelated types fall back to their display text. A DateTime against a DateOnly
        // compares "dd.MM.yyyy" strings, which orders by day first.
        return string.Compare(Metin(a), Metin(b), Tr, CompareOptions.IgnoreCase);
    }

    public static List<T> Sort<T>(IEnumerable<T> rows, IReadOnlyList<ColumnSpec<T>> specs, IReadOnlyList<(string Key, bool Desc)> sorts)
    {
        IOrderedEnumerable<T>? sirali = null;
        var liste = rows.ToList();
        foreach (var (key, desc) in sorts)
        {
            // Sort keys match specs case-sensitively here, unlike Filter. Unknown keys are
            // skipped, and if none match, the rows come back in input order.
            var spec = specs.FirstOrDefault(s => s.Key == key);
            if (spec == null) continue;
            var cmp = Comparer<object?>.Create(Karsilastir);
            // OrderBy kararlıdır: eşit satırlar önceki sırasını korur.
            sirali = sirali == null
                ? (desc ? liste.OrderByDescending(spec.Value, cmp) : liste.OrderBy(spec.Value, cmp))
                : (desc ? sirali.ThenByDescending(spec.Value, cmp) : sirali.ThenBy(spec.Value, cmp));
        }
        return sirali?.ToList() ?? liste;
    }

    /// <summary>Toplamlı kolonların değerleri; toplamlı kolon yoksa null.</summary>
    public static Dictionary<string, decimal>? GrandTotal<T>(IReadOnlyCollection<T> rows, IReadOnlyList<ColumnSpec<T>> specs)
    {
        var agg = specs.Where(s => s.Aggregate != GridAggregate.None).ToList();
        if (agg.Count == 0) return null;
        var d = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in agg)
        {
            var vals = rows.Select(r => s.Value(r)).ToList();
            var nums = vals.Select(ToDecimal).Where(v => v.HasValue).Select(v => v!.Value).ToList();
            switch (s.Aggregate)
            {
                // Count counts non-null raw values of any type, while Sum, Avg, Min and Max use
                // only values ToDecimal converts. Example: 2, null, "x", 4 gives Count 3, Sum 6
                // and Avg 3. With no numeric values, Avg, Min and Max are left out of the
                // dictionary rather than set to 0.
                case GridAggregate.Count: d[s.Key] = vals.Count(v => v != null); break;
                case GridAggregate.Sum: d[s.Key] = nums.Sum(); break;
                case GridAggregate.Avg: if (nums.Count > 0) d[s.Key] = nums.Average(); break;
                case GridAggregate.Min: if (nums.Count > 0) d[s.Key] = nums.Min(); break;
                case GridAggregate.Max: if (nums.Count > 0) d[s.Key] = nums.Max(); break;
            }
        }
        return d;
    }

    /// <summary>
    /// Çok seviyeli gruplama: her grup için başlık (daraltılmışsa yalnız o), açıksa satırlar ve
    /// (footers ise, toplamlı kolon varsa) grup toplamı. Satırlar grup anahtarına göre sıralı gelir.
    /// </summary>
    public static GroupResult<T> Group<T>(IReadOnlyList<T> rows, List<string> groups, IReadOnlyList<ColumnSpec<T>> specs,
        HashSet<string> collapsed, bool footers)
    {
        var vis = new List<GridVisual<T>>();
        var paths = new Dictionary<int, List<string>>();
        // Group keys with no matching spec are dropped, so the levels follow only the valid keys
        // in their given order.
        var gspecs = groups.Select(g => specs.FirstOrDefault(s => s.Key == g)).Where(s => s != null).Select(s => s!).ToList();
        var toplamli = footers && specs.Any(s => s.Aggregate != GridAggregate.None);

        // Recurses one group level per call. With gorunur false it still walks hidden branches, so
        // PathsByLevel lists every group path, including those under a collapsed parent.
        void Seviye(IReadOnlyList<T> parca, int level, string parent, bool gorunur)
        {
            if (level >= gspecs.Count)
            {
                if (gorunur) vis.AddRange(parca.Select(r => new GridVisual<T>(false, false, 0, "", 0, "", r, null)));
                return;
            }
            var spec = gspecs[level];
            // Groups are formed on display text and appear in the order of their first row, so the
            // caller's earlier sort decides group order.
            foreach (var g in parca.GroupBy(r => Metin(spec.Value(r))))
            {
                // Paths chain display texts from the root, e.g. "/Ankara/Ali", and the collapsed
                // set is matched against these strings.
                var path = parent + "/" + g.Key;
                (paths.TryGetValue(level, out var l) ? l : paths[level] = new()).Add(path);
                var alt = g.ToList();
                // Totals are computed even for a collapsed group so its header can still show
                // them. The footer reuses the same values.
                var agg = GrandTotal(alt, specs);
                var label = spec.Title + ": " + (g.Key.Length == 0 ? "—" : g.Key);
                var acik = !collapsed.Contains(path);
                if (gorunur) vis.Add(new GridVisual<T>(true, false, level, label, alt.Count, path, default, agg));
                // Children are visible only when this header is visible and not collapsed.
                Seviye(alt, level + 1, path, gorunur && acik);
                if (gorunur && acik && toplamli)
                    vis.Add(new GridVisual<T>(false, true, level, label, alt.Count, path, default, agg));
            }
        }

        Seviye(rows, 0, "", true);
        return new GroupResult<T>(vis, paths);
    }

    /// <summary>
    /// Ağaç: satır anahtarlarının ebeveyn zinciri (parentOf, kök "" ya da null) grup düğümlerini
    /// kurar; satırlar en yakın ebeveyn düğümün altında gösterilir.
    /// </summary>
    public static GroupResult<T> GroupTree<T>(IReadOnlyList<T> rows, Func<T, string> keyOf, Func<string, string> parentOf,
        IReadOnlyList<ColumnSpec<T>> specs, Func<string, string>? labelOf, HashSet<string> collapsed, bool footers)
    {
        var vis = new List<GridVisual<T>>();
        var paths = new Dictionary<int, List<string>>();
        var toplamli = footers && specs.Any(s => s.Aggregate != GridAggregate.None);
        // Her satırın kökten kendine ebeveyn zinciri.
        var zincir = rows.Select(r =>
        {
            var z = new List<string>();
            var p = parentOf(keyOf(r));
            // Walks up parentOf until it reaches an empty or null parent or a key already in the
            // chain, so a cycle ends. Inserting at 0 keeps the chain root-first. Example: row key
            // "A.1.2" with parents "A.1", "A", "" gives [A, A.1].
            while (!string.IsNullOrEmpty(p) && !z.Contains(p)) { z.Insert(0, p); p = parentOf(p); }
            return (Row: r, Zincir: z);
        }).ToList();

        void Seviye(List<(T Row, List<string> Zincir)> parca, int level, bool gorunur)
        {
            // Rows whose chain ends at this level are emitted before the subgroups, so rows
            // without a parent come first at the top.
            foreach (var (row, z) in parca.Where(x => x.Zincir.Count == level))
                if (gorunur) vis.Add(new GridVisual<T>(false, false, 0, "", 0, "", row, null));
            foreach (var g in parca.Where(x => x.Zincir.Count > level).GroupBy(x => x.Zincir[level]))
            {
                // Unlike Group, the path is the node key itself, so collapsed holds raw node keys.
                var path = g.Key;
                (paths.TryGetValue(level, out var l) ? l : paths[level] = new()).Add(path);
                var alt = g.ToList();
                var agg = GrandTotal(alt.Select(a => a.Row).ToList(), specs);
                var label = labelOf?.Invoke(path) ?? path;
                var acik = !collapsed.Contains(path);
                if (gorunur) vis.Add(new GridVisual<T>(true, false, level, label, alt.Count, path, default, agg));
                Seviye(alt, level + 1, gorunur && acik);
                if (gorunur && acik && toplamli)
                    vis.Add(new GridVisual<T>(false, true, level, label, alt.Count, path, default, agg));
            }
        }

        Seviye(zincir, 0, true);
        return new GroupResult<T>(vis, paths);
    }

    /// <summary>Seçili ilk veri satırının görsel sırası; yoksa -1.</summary>
    public static int SelectedIndex<T>(IReadOnlyList<GridVisual<T>> visuals, Func<T, bool>? isSelected)
    {
        if (isSelected == null) return -1;
        for (var i = 0; i < visuals.Count; i++)
            if (!visuals[i].Header && !visuals[i].Footer && visuals[i].Row is { } r && isSelected(r)) return i;
        return -1;
    }
}
