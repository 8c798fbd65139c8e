/*
 * Renders five toggle buttons for date ranges and a summary of the chosen range, and remembers the
 * choice per page in protected browser local storage. The parent owns Value through two-way
 * binding: a click goes through SecAsync, which raises ValueChanged and then stores the enum name.
 * After the first render, OnAfterRenderAsync reads the stored name once and raises ValueChanged
 * only if it differs. Storage is touched only after rendering, because protected storage needs JS
 * interop. Storage failures are swallowed, so the bound Value stays as it was.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using TcmbKur.App.Resources;
using Calsalor.Blazor;
using AralikTuru = Calsalor.Blazor.CalsalorAralik;
using TarihAraligi = Calsalor.Blazor.CalsalorTarihAraligi;

namespace TcmbKur.App.Components.Shared;

/// <summary>
/// Tarih toplu-seç karesi — Bugün / Bu hafta / Bu ay / Bu yıl / Tümü.
/// Seçimi, <see cref="StorageKey"/> ile ayırt edilen sayfaya özgü bir anahtarla
/// ProtectedLocalStorage'a yazar ve ilk çizimden sonra geri okur.
/// Kullanım: <c>&lt;CalsalorAralikCipleri @bind-Value="_aralik" StorageKey="deftere-sofor" /&gt;</c>.
/// </summary>
public class CalsalorAralikCipleri : ComponentBase
{
    /// <summary>
    /// Set before the storage read starts, so the stored choice is applied at most once per
    /// component instance.
    /// </summary>
    private bool _okundu;

    [Inject] private ProtectedLocalStorage Depo { get; set; } = default!;
    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = default!;

    /// <summary>
    /// Used when the parent binds nothing; the highlighted button and the summary both compare
    /// against it.
    /// </summary>
    [Parameter] public AralikTuru Value { get; set; } = AralikTuru.BuAy;
    [Parameter] public EventCallback<AralikTuru> ValueChanged { get; set; }
    [Parameter] [EditorRequired] public string StorageKey { get; set; } = "";
    [Parameter] public bool Disabled { get; set; }
    /// <summary>Sayfaların geçtiği etiketler; aynı Range.* anahtarları burada L ile okunur.</summary>
    [Parameter] public CalsalorAralikEtiketleri? Etiketler { get; set; }

    /// <summary>
    /// Button order from left to right; Etiket maps anything outside the first four, including
    /// Tumu, to the "all" label.
    /// </summary>
    private static readonly AralikTuru[] Turler =
        [AralikTuru.Bugun, AralikTuru.BuHafta, AralikTuru.BuAy, AralikTuru.BuYil, AralikTuru.Tumu];

    /// <summary>
    /// Per-page key, for example StorageKey "deftere-sofor" gives "aralik:deftere-sofor", so each
    /// page keeps its own choice.
    /// </summary>
    private string Anahtar => "aralik:" + StorageKey;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var etiket = L["Range.Label"].Value;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-inline-flex align-items-center gap-2 flex-wrap");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "btn-group btn-group-sm");
        builder.AddAttribute(4, "role", "group");
        builder.AddAttribute(5, "aria-label", etiket);
        foreach (var t in Turler)
        {
            var secili = t == Value;
            // Sequence numbers 6–12 repeat on every loop pass, which the renderer accepts for
            // elements built the same way each time.
            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "type", "button");
            builder.AddAttribute(8, "class", "btn " + (secili ? "btn-primary" : "btn-outline-secondary"));
            builder.AddAttribute(9, "aria-pressed", secili ? "true" : "false");
            builder.AddAttribute(10, "disabled", Disabled);
            // Each foreach pass has its own t, so every button passes its own range to SecAsync.
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SecAsync(t)));
            builder.AddContent(12, Etiket(t));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(13, "\n    ");

        builder.OpenElement(14, "span");
        builder.AddAttribute(15, "class", "text-muted small text-nowrap");
        builder.AddAttribute(16, "title", etiket);
        builder.AddMarkupContent(17, "<i class=\"bi bi-calendar3 me-1\"></i>");
        builder.AddContent(18, Ozet());
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Later renders, a finished read, or a blank StorageKey leave storage untouched.
        if (!firstRender || _okundu || string.IsNullOrWhiteSpace(StorageKey)) return;
        _okundu = true;
        AralikTuru? kayitli = null;
        try
        {
            // The stored string is what SecAsync wrote with ToString, and Parse turns it back into
            // the range.
            var r = await Depo.GetAsync<string>(Anahtar);
            if (r.Success && !string.IsNullOrWhiteSpace(r.Value))
                kayitli = TarihAraligi.Parse(r.Value);
        }
        catch { /* ilk çizim / prerender: depo henüz hazır değil */ }

        // The component never assigns Value itself; it raises the event and waits for the parent
        // to pass the new value back.
        if (kayitli is { } k && k != Value)
            await ValueChanged.InvokeAsync(k);
    }

    private async Task SecAsync(AralikTuru t)
    {
        // The event is raised first, so the range changes even if the storage write then fails.
        // The write still happens when the already selected button is clicked again.
        if (t != Value) await ValueChanged.InvokeAsync(t);
        try { await Depo.SetAsync(Anahtar, t.ToString()); } catch { }
    }

    private string Etiket(AralikTuru t) => t switch
    {
        AralikTuru.Bugun   => L["Range.Today"].Value,
        AralikTuru.BuHafta => L["Range.ThisWeek"].Value,
        AralikTuru.BuAy    => L["Range.ThisMonth"].Value,
        AralikTuru.BuYil   => L["Range.ThisYear"].Value,
        _                  => L["Range.All"].Value,
    };

    /// <summary>Seçili aralığın okunur özeti — "27.07.2026 – 28.07.2026" ya da "Tüm kayıtlar".</summary>
    private string Ozet()
    {
        // A missing bound on either side is shown as "all records" rather than a date span.
        var (b, s) = TarihAraligi.Yerel(Value, DateTime.Now);
        if (b is null || s is null) return L["Range.AllRecords"].Value;
        // Bitiş dışlayıcıdır (s = son + 1 gün) — kullanıcıya GÖSTERİLEN aralık kapalı tutulur.
        var son = s.Value.AddDays(-1);
        // If s is exactly one day after b, son falls on b's date and a single date is printed;
        // otherwise "start – end" is printed.
        return b.Value.Date == son.Date
            ? b.Value.ToString("dd.MM.yyyy")
            : $"{b.Value:dd.MM.yyyy} – {son:dd.MM.yyyy}";
    }
}
