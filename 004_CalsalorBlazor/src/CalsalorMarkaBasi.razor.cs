/*
 * Writes the active brand's head entries: a favicon link when a non-blank FaviconUrl exists, and a
 * style element when CalsalorMarkaBasiCss.Uret returns CSS for the primary colour. It renders
 * nothing when no ICalsalorMarkaBaglami is registered or its Aktif brand is null.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Calsalor.Blazor;

/// <summary>
/// <b>CalsalorMarkaBasi</b> — aktif markanın favicon bağlantısı ve birincil renk stili.
/// Kaynak: <c>ICalsalorMarkaBaglami</c>.
/// </summary>
public class CalsalorMarkaBasi : ComponentBase
{
    /// <summary>
    /// The service provider is injected in place of ICalsalorMarkaBaglami itself, so GetService can
    /// return null when no brand service is registered.
    /// </summary>
    [Inject]
    private IServiceProvider Hizmetler { get; set; } = null!;

    /// <summary>Aktif marka — <c>ICalsalorMarkaBaglami.Aktif</c>. Hizmet yoksa null.</summary>
    private CalsalorMarka? Marka => (Hizmetler.GetService(typeof(ICalsalorMarkaBaglami)) as ICalsalorMarkaBaglami)?.Aktif;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Reads the property once, so both branches use the same brand within a render.
        var marka = Marka;
        if (marka is null) return;

        if (!string.IsNullOrWhiteSpace(marka.FaviconUrl))
        {
            __builder.OpenElement(0, "link");
            __builder.AddAttribute(1, "rel", "icon");
            __builder.AddAttribute(2, "href", marka.FaviconUrl);
            __builder.CloseElement();
        }

        var css = CalsalorMarkaBasiCss.Uret(marka.PrimaryRenk);
        if (css != null)
        {
            __builder.OpenElement(3, "style");
            // MarkupString writes the CSS text as raw markup rather than encoded text.
            __builder.AddContent(4, new MarkupString(css));
            __builder.CloseElement();
        }
    }
}
