/*
 * Represents a grid's saved view (search text, multi-column sort, text, set and date filters,
 * grouping, hidden columns, column order and widths) and converts it to and from JSON. Yaz and Oku
 * share one camelCase serializer setting, so a view written by one reads back through the other.
 * Oku turns blank or malformed input into null. Temizle and KolonSirasiBirlestir fit a stored view
 * to the grid's current column keys. Small helpers validate view names, hide default-hidden
 * columns once and trim search queries.
 */
using System.Text.Json;

namespace Calsalor.Blazor;

/// <summary>Grid görünüm durumu (kaydedilmiş görünümün JSON içeriği).</summary>
public sealed class CalsalorGridDurum
{
    public string Arama { get; set; } = "";
    public List<CalsalorGridSiralama> Siralama { get; set; } = new();
    public Dictionary<string, string> KolonFiltre { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Set filtrelerinde seçilmeyen değerler.</summary>
    public Dictionary<string, List<string>> SetHaric { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, CalsalorGridTarihFiltre> TarihFiltre { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> Gruplar { get; set; } = new();
    public List<string> Gizli { get; set; } = new();
    public List<string> KolonSirasi { get; set; } = new();
    public Dictionary<string, string> Genislik { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed record CalsalorGridSiralama(string Kolon, bool Azalan);

public sealed record CalsalorGridTarihFiltre(DateOnly? Bas, DateOnly? Bit);

/// <summary>Görünüm durumunun JSON biçimi.</summary>
public static class CalsalorGridDurumJson
{
    /// <summary>
    /// Writing and reading share these options, so properties appear as e.g. "kolonFiltre". Name
    /// matching on read is case-sensitive by default, so JSON with other casing leaves those
    /// properties at their initial values.
    /// </summary>
    private static readonly JsonSerializerOptions Secenek = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public static string Yaz(CalsalorGridDurum d) => JsonSerializer.Serialize(d, Secenek);

    /// <summary>Bozuk ya da boş JSON → null.</summary>
    public static CalsalorGridDurum? Oku(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Only JsonException becomes null. A literal "null" document also yields null, and any
        // other exception reaches the caller.
        try { return JsonSerializer.Deserialize<CalsalorGridDurum>(json, Secenek); }
        catch (JsonException) { return null; }
    }

    /// <summary>Artık olmayan kolonlara ait kayıtları atar (anahtarlar büyük/küçük harf duyarsız).</summary>
    public static CalsalorGridDurum Temizle(CalsalorGridDurum d, List<string> keys)
    {
        var mevcut = new HashSet<string>(keys, StringComparer.OrdinalIgnoreCase);
        // A property set to null by the JSON is treated as empty. Each surviving dictionary is
        // rebuilt with a case-insensitive comparer, whatever comparer it came with.
        Dictionary<string, TV> Suz<TV>(Dictionary<string, TV>? s) =>
            (s ?? new()).Where(kv => mevcut.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        // Builds a new object and leaves d untouched. The search text is kept as is because it
        // belongs to no column.
        return new CalsalorGridDurum
        {
            Arama = d.Arama ?? "",
            Siralama = (d.Siralama ?? new()).Where(s => mevcut.Contains(s.Kolon)).ToList(),
            KolonFiltre = Suz(d.KolonFiltre),
            SetHaric = Suz(d.SetHaric),
            TarihFiltre = Suz(d.TarihFiltre),
            Gruplar = (d.Gruplar ?? new()).Where(mevcut.Contains).ToList(),
            Gizli = (d.Gizli ?? new()).Where(mevcut.Contains).ToList(),
            KolonSirasi = (d.KolonSirasi ?? new()).Where(mevcut.Contains).ToList(),
            Genislik = Suz(d.Genislik),
        };
    }

    /// <summary>Kayıttaki sıra, ardından kayıttan sonra eklenen kolonlar.</summary>
    public static IEnumerable<string> KolonSirasiBirlestir(IEnumerable<string> saved, List<string> keys)
    {
        // Unlike Temizle, List.Contains matches case-sensitively here. Example: saved [B, X, A, B]
        // with keys [A, B, C] gives sira [B, A], dropping X and the repeat, and the result is B,
        // A, C.
        var sira = saved.Where(k => keys.Contains(k)).Distinct().ToList();
        return sira.Concat(keys.Where(k => !sira.Contains(k)));
    }
}

/// <summary>Kaydedilmiş grid görünümü.</summary>
public sealed record CalsalorGridSablon(long Id, string Ad, bool Varsayilan, string DurumJson, DateTimeOffset Guncellendi);

public static class CalsalorGridSablonAdi
{
    /// <summary>Kırpılmış ad (1-100 karakter); geçersizse null.</summary>
    public static string? Dogrula(string? ad)
    {
        var a = ad?.Trim();
        return string.IsNullOrEmpty(a) || a.Length > 100 ? null : a;
    }
}

/// <summary>Aynı ekranda aynı adlı görünüm zaten var.</summary>
public sealed class CalsalorGridSablonAdCakismasi(string ad) : Exception($"'{ad}' adlı görünüm zaten var.")
{
    public string Ad { get; } = ad;
}

public static class CalsalorGridKolonGorunurluk
{
    /// <summary>İlk kez görülen, varsayılanda gizli kolonları gizler; kullanıcının sonraki seçimi korunur.</summary>
    public static void YeniKolonlariGizle(IEnumerable<(string Key, bool DefaultHidden)> kolonlar, HashSet<string> seen, HashSet<string> hidden)
    {
        // seen.Add succeeds only the first time a key appears, so a default-hidden column is
        // hidden once. If the user later shows it, later calls leave it visible. Both sets are
        // changed in place.
        foreach (var (key, gizli) in kolonlar)
            if (seen.Add(key) && gizli) hidden.Add(key);
    }
}

public static class CalsalorGridArama
{
    /// <summary>Sunucuya gidecek sorgu: kırpılmış; en kısa uzunluğun altındaysa boş.</summary>
    public static string Sorgu(string search, int minLength)
    {
        var q = (search ?? "").Trim();
        // Math.Max keeps the floor at 1, so an all-blank search always yields "". Example: " ab "
        // with minLength 3 trims to "ab", whose length 2 is below 3, giving "".
        return q.Length < Math.Max(1, minLength) ? "" : q;
    }
}
