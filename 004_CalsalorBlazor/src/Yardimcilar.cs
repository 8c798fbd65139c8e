namespace Calsalor.Blazor;

/// <summary>Onay diyaloğunun klavye kuralları.</summary>
public static class CalsalorConfirmKlavye
{
    /// <summary>
    /// Escape → Hayır; Enter → Evet, ama tehlikeli işlemde Enter cevap vermez (odaklı düğme kendi
    /// tıklamasını yapar). Diğer tuşlar null.
    /// </summary>
    public static bool? TusCevabi(string key, bool danger) => key switch
    {
        "Escape" or "Esc" => false,
        "Enter" when !danger => true,
        _ => null,
    };

    /// <summary>Tehlikeli işlemde ilk odak Vazgeç'tedir.</summary>
    public static bool IlkOdakVazgec(bool danger) => danger;
}

/// <summary>Set filtresi seçimleri: kolon başına işaretli değerler.</summary>
public sealed class CalsalorSetSelectionState
{
    private readonly Dictionary<string, HashSet<string>> _secili = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HashSet<string>> _bilinen = new(StringComparer.OrdinalIgnoreCase);

    public int SelectedCount(string key) => _secili.TryGetValue(key, out var s) ? s.Count : 0;

    /// <summary>Seçim tüm değerlerden azsa filtre daraltıyor demektir.</summary>
    public static bool IsNarrowing(int selected, int total) => selected < total;

    public bool IsSelected(string key, string value) => _secili.TryGetValue(key, out var s) && s.Contains(value);

    /// <summary>
    /// İlk çağrıda varsayılan işaretsizler dışında hepsi seçilir; sonra yalnız yeni gelen değerler
    /// eklenir, kullanıcının kaldırdıkları kalkık kalır.
    /// </summary>
    public void Sync(string key, List<string> distinct, IEnumerable<string>? defaultUnchecked)
    {
        var haric = new HashSet<string>(defaultUnchecked ?? [], StringComparer.Ordinal);
        if (!_secili.TryGetValue(key, out var sec))
        {
            _secili[key] = new HashSet<string>(distinct.Where(v => !haric.Contains(v)), StringComparer.Ordinal);
            _bilinen[key] = new HashSet<string>(distinct, StringComparer.Ordinal);
            return;
        }
        var bilinen = _bilinen[key];
        foreach (var v in distinct)
            if (bilinen.Add(v) && !haric.Contains(v)) sec.Add(v);
    }

    public void Toggle(string key, string value)
    {
        var s = Sec(key);
        if (!s.Remove(value)) s.Add(value);
    }

    /// <summary>Hepsi seçiliyse hepsini kaldırır, değilse hepsini seçer.</summary>
    public void ToggleAll(string key, List<string> distinct)
    {
        var s = Sec(key);
        var hepsi = distinct.All(s.Contains);
        s.Clear();
        if (!hepsi) s.UnionWith(distinct);
    }

    public IReadOnlyDictionary<string, IReadOnlyCollection<string>> Snapshot() =>
        _secili.ToDictionary(kv => kv.Key, kv => (IReadOnlyCollection<string>)kv.Value.ToHashSet(StringComparer.Ordinal),
            StringComparer.OrdinalIgnoreCase);

    private HashSet<string> Sec(string key) =>
        _secili.TryGetValue(key, out var s) ? s : _secili[key] = new HashSet<string>(StringComparer.Ordinal);
}

/// <summary>Seçici (lookup) seçim kuralları.</summary>
public static class CalsalorLookupSecim
{
    public static bool Bos<TKey>(TKey? value) =>
        value is null || value is string { Length: 0 } || EqualityComparer<TKey>.Default.Equals(value, default);

    public static (bool Var, TItem Item) Bul<TItem, TKey>(IReadOnlyList<TItem> items, Func<TItem, TKey> keyOf, TKey? value)
    {
        if (!Bos(value))
            foreach (var it in items)
                if (EqualityComparer<TKey>.Default.Equals(keyOf(it), value!)) return (true, it);
        return (false, default!);
    }

    /// <summary>Kutudaki metin: seçili satırın metni, pasifse "(pasif)" ekli; listede yoksa anahtarın kendisi.</summary>
    public static string Metin<TItem, TKey>(IReadOnlyList<TItem> items, Func<TItem, TKey> keyOf, Func<TItem, string> textOf,
        TKey? value, Func<TItem, bool>? isActive, string pasif)
    {
        if (Bos(value)) return "";
        if (Bul(items, keyOf, value) is not (true, var it)) return value?.ToString() ?? "";
        var m = textOf(it);
        return isActive != null && !isActive(it) ? $"{m} ({pasif})" : m;
    }

    public static int PasifSayisi<TItem>(IReadOnlyList<TItem> items, Func<TItem, bool>? isActive) =>
        isActive == null ? 0 : items.Count(x => !isActive(x));

    /// <summary>Pasifler gizliyken yalnız aktifler ve (pasif olsa da) seçili satır.</summary>
    public static IReadOnlyList<TItem> Gorunen<TItem, TKey>(IReadOnlyList<TItem> items, Func<TItem, TKey> keyOf, TKey? value,
        Func<TItem, bool>? isActive, bool showInactive)
    {
        if (isActive == null || showInactive) return items;
        var bos = Bos(value);
        return items.Where(x => isActive(x) || (!bos && EqualityComparer<TKey>.Default.Equals(keyOf(x), value!))).ToList();
    }
}

/// <summary>Hızlı tarih aralıklarının somut sınırları (hafta pazartesi başlar).</summary>
public static class CalsalorTarihAraligi
{
    /// <summary>Yerel saatle [bas, bitis) — bitiş dışlayıcı; Tümü → (null, null).</summary>
    public static (DateTime? Bas, DateTime? Bit) Yerel(CalsalorAralik aralik, DateTime now)
    {
        var gun = now.Date;
        return aralik switch
        {
            CalsalorAralik.Bugun => (gun, gun.AddDays(1)),
            CalsalorAralik.BuHafta => Hafta(gun),
            CalsalorAralik.BuAy => (new DateTime(gun.Year, gun.Month, 1), new DateTime(gun.Year, gun.Month, 1).AddMonths(1)),
            CalsalorAralik.BuYil => (new DateTime(gun.Year, 1, 1), new DateTime(gun.Year + 1, 1, 1)),
            _ => (null, null),
        };
    }

    private static (DateTime?, DateTime?) Hafta(DateTime gun)
    {
        var pzt = gun.AddDays(-(((int)gun.DayOfWeek + 6) % 7));
        return (pzt, pzt.AddDays(7));
    }

    /// <summary>Yerel aralığın UTC karşılığı, bitiş dışlayıcı.</summary>
    public static (DateTime? Bas, DateTime? Bit) Utc(CalsalorAralik aralik, DateTime now)
    {
        var (b, s) = Yerel(aralik, now);
        return (b is { } x ? DateTime.SpecifyKind(x, DateTimeKind.Local).ToUniversalTime() : null,
                s is { } y ? DateTime.SpecifyKind(y, DateTimeKind.Local).ToUniversalTime() : null);
    }

    /// <summary>Gün olarak kapalı aralık [ilk gün, son gün].</summary>
    public static (DateOnly? Bas, DateOnly? Bit) Gun(CalsalorAralik aralik, DateTime now)
    {
        var (b, s) = Yerel(aralik, now);
        return (b is { } x ? DateOnly.FromDateTime(x) : null, s is { } y ? DateOnly.FromDateTime(y.AddDays(-1)) : null);
    }

    /// <summary>Saklanan ad (ör. "BuAy"); tanınmazsa null.</summary>
    public static CalsalorAralik? Parse(string s) => Enum.TryParse<CalsalorAralik>(s, out var a) ? a : null;
}
