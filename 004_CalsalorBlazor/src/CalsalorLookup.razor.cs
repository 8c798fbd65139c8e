/*
 * Renders a read-only text box with browse and optional clear buttons, plus a modal holding a grid
 * that lets the user pick one row from Items. The selected key lives in the parent: a row click or
 * a clear sends the new key through ValueChanged, and the parent then passes it back as Value.
 * OnParametersSet recounts passive rows and rebuilds the visible row list, and the "show passive"
 * switch rebuilds that list again. The modal's open state (_acik) is changed only by Ac, Kapat and
 * SecAsync, and the component re-renders after each of these event handlers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Calsalor.Blazor;

/// <summary>
/// Seçici (lookup). Salt okunur bir kutu + <c>CalsalorModal</c> içinde <c>CalsalorGrid</c>.
/// Satıra tıklayınca seçilir ve modal kapanır; kutuya ya da gözat düğmesine tıklamak,
/// Enter / boşluk / aşağı ok / F4 da açar.
/// </summary>
/// <typeparam name="TItem">Satır türü.</typeparam>
/// <typeparam name="TKey">Anahtar türü.</typeparam>
public class CalsalorLookup<TItem, TKey> : ComponentBase
{
    /// <summary>DOM kimliği.</summary>
    [Parameter] public string? Id { get; set; }
    /// <summary>Seçicide gösterilecek sütunlar.</summary>
    [Parameter, EditorRequired] public List<CalsalorColumn<TItem>> Columns { get; set; } = new();
    /// <summary>Gösterilecek satırlar.</summary>
    [Parameter, EditorRequired] public IReadOnlyList<TItem> Items { get; set; } = System.Array.Empty<TItem>();
    /// <summary>Bir satırdan anahtarını çıkar.</summary>
    [Parameter, EditorRequired] public Func<TItem, TKey> KeyOf { get; set; } = _ => default!;
    /// <summary>Bir satırdan görünen metni çıkar.</summary>
    [Parameter, EditorRequired] public Func<TItem, string> TextOf { get; set; } = _ => "";
    /// <summary>Aktif/pasif sınaması. Boş geçilirse pasif filtresi kullanılmaz.</summary>
    [Parameter] public Func<TItem, bool>? IsActive { get; set; }
    /// <summary>Seçili anahtar.</summary>
    [Parameter] public TKey? Value { get; set; }
    /// <summary>Anahtar değiştiğinde (<c>@bind-Value</c>).</summary>
    [Parameter] public EventCallback<TKey?> ValueChanged { get; set; }
    /// <summary>Penceredeki başlık. Boşsa <c>Etiketler.Sec</c>.</summary>
    [Parameter] public string? Title { get; set; }
    /// <summary>Seçim yokken gösterilen ipucu.</summary>
    [Parameter] public string? Placeholder { get; set; }
    /// <summary>Devre dışı (açılmaz).</summary>
    [Parameter] public bool Disabled { get; set; }
    /// <summary>Temizleme düğmesi gösterilsin mi.</summary>
    [Parameter] public bool AllowClear { get; set; }
    /// <summary>Izgara anahtarı — seçici ızgarasına "secici-" önekiyle verilir.</summary>
    [Parameter] public string GridKey { get; set; } = "kayit";
    /// <summary>Dilleştirilmiş dizeler; boşsa varsayılan.</summary>
    [Parameter] public CalsalorLookupEtiketleri? Etiketler { get; set; }

    /// <summary>
    /// Falls back to CalsalorLookupEtiketleri.Varsayilan when the parent passes no labels, so every
    /// label read below goes through E.
    /// </summary>
    private CalsalorLookupEtiketleri E => Etiketler ?? CalsalorLookupEtiketleri.Varsayilan;
    /// <summary>
    /// Used only to build the switch and label ids; for example, with no Id and GridKey "kayit" the
    /// switch id becomes "calsalor-lookup-kayit-pasif".
    /// </summary>
    private string AnahtarKimligi => Id ?? "calsalor-lookup-" + GridKey;
    /// <summary>
    /// Recomputed on every read; the render uses it for both the box value and its tooltip.
    /// </summary>
    private string SeciliMetin => CalsalorLookupSecim.Metin(Items, KeyOf, TextOf, Value, IsActive, E.Pasif);
    /// <summary>
    /// True only when IsActive is given, Bul finds a row for Value, and that row tests inactive;
    /// when IsActive is null, the &amp;&amp; stops before the lookup runs.
    /// </summary>
    private bool SeciliPasif => IsActive != null && CalsalorLookupSecim.Bul(Items, KeyOf, Value) is (true, var it) && !IsActive(it);

    /// <summary>Pasif satır sayısı.</summary>
    private int _pasifSayisi;
    /// <summary>"Pasifleri göster" anahtarı. Varsayılan kapalı.</summary>
    private bool _pasifleriGoster;

    /// <summary>
    /// Sequence numbers are fixed constants that Blazor uses to diff renders, so a new element
    /// needs its own unused number rather than a renumbering of the existing ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "input-group calsalor-lookup");

        __builder.OpenElement(2, "input");
        __builder.AddAttribute(3, "id", Id);
        // When the selection is active, null is concatenated and the class string ends in a space;
        // the passive modifier is added only when SeciliPasif is true.
        __builder.AddAttribute(4, "class", "form-control calsalor-lookup-input " + (SeciliPasif ? "calsalor-lookup-input--pasif" : null));
        __builder.AddAttribute(5, "readonly");
        __builder.AddAttribute(6, "value", SeciliMetin);
        __builder.AddAttribute(7, "placeholder", Placeholder ?? E.Sec);
        __builder.AddAttribute(8, "disabled", Disabled);
        // Ac checks Disabled again, so a click cannot open the modal while the component is
        // disabled.
        __builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Ac));
        __builder.AddAttribute(10, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, TusAsync));
        __builder.AddAttribute(11, "aria-haspopup", "dialog");
        __builder.AddAttribute(12, "title", SeciliMetin);
        __builder.CloseElement();

        // The clear button appears only when clearing is allowed, a value is set and the component
        // is enabled.
        if (AllowClear && !CalsalorLookupSecim.Bos(Value) && !Disabled)
        {
            __builder.OpenElement(13, "button");
            __builder.AddAttribute(14, "type", "button");
            __builder.AddAttribute(15, "class", "btn btn-outline-secondary");
            __builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TemizleAsync));
            __builder.AddAttribute(17, "title", E.Temizle);
            __builder.AddAttribute(18, "aria-label", E.Temizle);
            __builder.AddMarkupContent(19, "<i class=\"bi bi-x-lg\" aria-hidden=\"true\"></i>");
            __builder.CloseElement();
        }

        __builder.OpenElement(20, "button");
        __builder.AddAttribute(21, "type", "button");
        __builder.AddAttribute(22, "class", "btn btn-outline-secondary");
        __builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Ac));
        __builder.AddAttribute(24, "disabled", Disabled);
        __builder.AddAttribute(25, "title", E.Gozat);
        __builder.AddAttribute(26, "aria-label", E.Gozat);
        __builder.AddMarkupContent(27, "<i class=\"bi bi-search\" aria-hidden=\"true\"></i>");
        __builder.CloseElement();

        __builder.CloseElement();
        __builder.AddMarkupContent(28, "\r\n\r\n");

        // The modal is always in the render tree; its visibility follows _acik through the Open
        // parameter.
        __builder.OpenComponent<CalsalorModal>(29);
        __builder.AddComponentParameter(30, "Open", _acik);
        // Closing from the modal, for example with its close button, only sets _acik to false and
        // leaves Value unchanged.
        __builder.AddComponentParameter(31, "OnClose", EventCallback.Factory.Create(this, Kapat));
        __builder.AddComponentParameter(32, "Title", Title ?? E.Sec);
        __builder.AddComponentParameter(33, "Icon", "bi-search");
        __builder.AddComponentParameter(34, "Width", "min(960px,96vw)");
        __builder.AddComponentParameter(35, "Height", "min(640px,88vh)");
        __builder.AddComponentParameter(36, "L_Close", E.Kapat);
        __builder.AddAttribute(37, "Body", (RenderFragment)(govde =>
        {
            govde.OpenElement(38, "div");
            govde.AddAttribute(39, "class", "calsalor-lookup-grid");
            govde.OpenComponent<CalsalorGrid<TItem>>(40);
            // Passes the cached Gorunen field, which is rebuilt only in OnParametersSet and
            // PasifDegisti and not during rendering.
            govde.AddComponentParameter(41, "Items", Gorunen);
            govde.AddComponentParameter(42, "Columns", Columns);
            // Gives the picker grid its own key, for example "secici-kayit", so that it does not
            // share the key of a grid that uses GridKey alone.
            govde.AddComponentParameter(43, "GridKey", "secici-" + GridKey);
            govde.AddComponentParameter(44, "ExportTitle", Title ?? "");
            govde.AddComponentParameter(45, "SearchPlaceholder", E.AraIpucu);
            govde.AddComponentParameter(46, "Fill", true);
            govde.AddComponentParameter(47, "RowClass", new Func<TItem, string?>(SatirSinifi));
            // No row is marked when Value counts as empty; otherwise a row matches when its key
            // equals Value under the default equality comparer.
            govde.AddComponentParameter(48, "IsSelected", new Func<TItem, bool>(x =>
                !CalsalorLookupSecim.Bos(Value) && EqualityComparer<TKey>.Default.Equals(KeyOf(x), Value)));
            // SecAsync closes the modal and sends the clicked row's key to the parent.
            govde.AddComponentParameter(49, "OnRowClick", EventCallback.Factory.Create<TItem>(this, SecAsync));
            govde.CloseComponent();
            govde.CloseElement();
            govde.AddMarkupContent(50, "\r\n        ");

            govde.OpenElement(51, "div");
            govde.AddAttribute(52, "class", "calsalor-lookup-alt");
            govde.OpenElement(53, "span");
            govde.AddAttribute(54, "class", "form-text");
            govde.AddContent(55, E.Ipucu);
            govde.CloseElement();

            // _pasifSayisi is set in OnParametersSet, so the switch is hidden when IsActive is
            // null or every row tests active, provided PasifSayisi returns 0 in those cases.
            if (_pasifSayisi > 0)
            {
                govde.OpenElement(56, "div");
                govde.AddAttribute(57, "class", "form-check form-switch mb-0");
                govde.OpenElement(58, "input");
                govde.AddAttribute(59, "class", "form-check-input");
                govde.AddAttribute(60, "type", "checkbox");
                govde.AddAttribute(61, "role", "switch");
                govde.AddAttribute(62, "id", AnahtarKimligi + "-pasif");
                govde.AddAttribute(63, "checked", _pasifleriGoster);
                govde.AddAttribute(64, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, PasifDegisti));
                govde.CloseElement();
                govde.AddMarkupContent(65, "\r\n                    ");
                govde.OpenElement(66, "label");
                govde.AddAttribute(67, "class", "form-check-label small");
                govde.AddAttribute(68, "for", AnahtarKimligi + "-pasif");
                govde.AddContent(69, E.PasifleriGoster);
                govde.AddContent(70, " (");
                // The count is formatted with the current culture, matching the rest of the
                // localized text.
                govde.AddContent(71, _pasifSayisi.ToString(CultureInfo.CurrentCulture));
                govde.AddMarkupContent(72, ")\r\n                    ");
                govde.CloseElement();
                govde.CloseElement();
            }

            govde.CloseElement();
        }));
        __builder.CloseComponent();
    }

    /// <summary>Parametreler gelince pasif sayısını ve görünen satırları kur.</summary>
    protected override void OnParametersSet()
    {
        // Runs each time the parent supplies parameters, including after a ValueChanged
        // round-trip, so the count and the visible rows follow new Items and a new Value.
        _pasifSayisi = CalsalorLookupSecim.PasifSayisi(Items, IsActive);
        Gorunen = CalsalorLookupSecim.Gorunen(Items, KeyOf, Value, IsActive, _pasifleriGoster);
    }

    /// <summary>Satır sınıfı: Pasif → <c>calsalor-lookup-pasif</c>; Aktif → null.</summary>
    private string? SatirSinifi(TItem x)
        => IsActive == null ? null : (IsActive(x) ? null : "calsalor-lookup-pasif");

    /// <summary>"Pasifleri göster" anahtarı değişti.</summary>
    private void PasifDegisti(ChangeEventArgs e)
    {
        // The change value may come as bool true or as a string; bool.TryParse accepts "true" in
        // any letter case, and anything else turns the switch off.
        _pasifleriGoster = e.Value is true || (e.Value is string s && bool.TryParse(s, out var b) && b);
        // The switch is internal state that OnParametersSet does not see change, so the visible
        // rows have to be rebuilt here.
        Gorunen = CalsalorLookupSecim.Gorunen(Items, KeyOf, Value, IsActive, _pasifleriGoster);
    }

    private void Ac() { if (!Disabled) _acik = true; }

    /// <summary>
    /// Keys that open the modal go through Ac, so they do nothing while the component is disabled.
    /// </summary>
    private async Task TusAsync(KeyboardEventArgs e)
    {
        switch (e.Key)
        {
            case "Enter" or " " or "ArrowDown" or "F4":
                Ac();
                break;
            // The when guard applies to both keys: Delete and Backspace clear the value only when
            // AllowClear is set.
            case "Delete" or "Backspace" when AllowClear:
                await TemizleAsync();
                break;
        }
    }

    private void Kapat()
    {
        _acik = false;
    }

    /// <summary>
    /// The modal closes before the callback, so it is already shut when the parent re-renders with
    /// the new Value.
    /// </summary>
    private async Task SecAsync(TItem x)
    {
        _acik = false;
        await ValueChanged.InvokeAsync(KeyOf(x));
    }

    /// <summary>
    /// Sends default(TKey?) to the parent; Bos decides whether that value counts as an empty
    /// selection.
    /// </summary>
    private Task TemizleAsync() => ValueChanged.InvokeAsync(default);

    /// <summary>
    /// Starts empty and stays so until the first OnParametersSet fills it.
    /// </summary>
    private IReadOnlyList<TItem> Gorunen = System.Array.Empty<TItem>();
    private bool _acik;
}
