/*
 * Renders an info note that shows the bulletin rule text and a line with the current bulletin day,
 * the next announcement time and the day that announcement applies to. All three come from
 * BultenTakvimi using one local-time instant.
 */
using Erp.Tcmb;
using Calsalor.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TcmbKur.App.Components.Shared;

/// <summary>
/// Kur/Kredi sayfalarının üstündeki "yayım ilkesi" notu. Geçerli bülten gününü, sonraki
/// ilan zamanını ve o ilanın geçerli olacağı günü yerel saate göre gösterir (ağa gerek yok; saf hesap).
/// </summary>
public class TcmbPolitikaNotu : ComponentBase
{
    [Inject] private Calsalor.Blazor.ICalsalorMarkaBaglami Marka { get; set; } = default!;
    [Inject] private Microsoft.Extensions.Localization.IStringLocalizer<Resources.AppStrings> L { get; set; } = default!;
    /// <summary>
    /// Captured once when the component is created, so every value on the note refers to the same
    /// moment and does not advance on re-render.
    /// </summary>
    private readonly System.DateTime _simdi = System.DateTime.Now;
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The sequence numbers 0–11 are fixed literals that Blazor's diffing relies on; they must
        // stay unique and in order.
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "alert alert-info d-flex align-items-start gap-2 py-2 px-3 mb-3");
        __builder.AddAttribute(2, "role", "note");
        __builder.AddMarkupContent(3, "<i class=\"bi bi-info-circle-fill mt-1 flex-shrink-0\"></i>\n    ");
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "small lh-sm");
        __builder.OpenElement(6, "div");
        __builder.AddContent(7, (string)L["Policy.Rule"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(8, "\n        ");
        __builder.OpenElement(9, "div");
        __builder.AddAttribute(10, "class", "mt-1 text-body-secondary");
        // The three formatted dates fill format slots 0, 1 and 2 of Policy.Current in this order.
        // The valid-day value is computed from the date part of SonrakiIlan.
        __builder.AddContent(11, string.Format(L["Policy.Current"].Value, BultenTakvimi.GecerliBultenGunu(_simdi).ToString("dd.MM.yyyy"), BultenTakvimi.SonrakiIlan(_simdi).ToString("dd.MM.yyyy HH:mm"), BultenTakvimi.IlanGecerliGunu(System.DateOnly.FromDateTime(BultenTakvimi.SonrakiIlan(_simdi))).ToString("dd.MM.yyyy")));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
