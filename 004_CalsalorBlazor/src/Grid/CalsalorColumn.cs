using Microsoft.AspNetCore.Components;

namespace Calsalor.Blazor;

/// <summary>
/// Grid kolon tanımı: başlık, genişlik, tür, filtre türü, metin/değer çıkarıcıları ve şablon.
/// </summary>
public sealed class CalsalorColumn<TItem>
{
    public string? Key { get; set; }
    public string Title { get; set; } = "";
    /// <summary>CSS genişliği (ör. "120px").</summary>
    public string? Width { get; set; }
    public GridColType Type { get; set; } = GridColType.Text;
    public GridAggregate Aggregate { get; set; } = GridAggregate.None;
    public string? Format { get; set; }
    public CalsalorColFilterKind Filter { get; set; } = CalsalorColFilterKind.Text;
    /// <summary>Hücre metni; verilmezse boş (yalnız şablonlu kolonlar için).</summary>
    public Func<TItem, string> Text { get; set; } = _ => "";
    /// <summary>Ham değer (sıralama, toplam, tarih filtresi); yoksa Text kullanılır.</summary>
    public Func<TItem, object?>? Value { get; set; }
    /// <summary>Set filtresi değeri; yoksa Text kullanılır.</summary>
    public Func<TItem, string>? FilterValue { get; set; }
    public RenderFragment<TItem>? Template { get; set; }
    public string? CssClass { get; set; }
    public bool DefaultHidden { get; set; }
    public bool Gruplanabilir { get; set; } = true;
    /// <summary>Yalnız eylem düğmeleri: sıralama, filtre, gruplama ve dışa aktarma dışı.</summary>
    public bool ActionOnly { get; set; }
    /// <summary>Set filtresinde ilk açılışta işaretsiz gelen değerler.</summary>
    public IEnumerable<string>? DefaultUncheckedValues { get; set; }

    /// <summary>Key, yoksa Title.</summary>
    public string ResolvedKey => string.IsNullOrEmpty(Key) ? Title : Key;
    public Func<TItem, object?> RawValue => Value ?? (x => Text(x));
    public Func<TItem, string>? FilterValueOf => FilterValue ?? Text;
}
