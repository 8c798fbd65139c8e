/*
 * Wraps a page in a full-viewport, centred flex container and puts an ErrorBoundary around its
 * Body, so an exception thrown while that page renders shows a localized error card in its place.
 * Unlike MainLayout it has no navigation, footer or confirm dialog, and its error card offers no
 * retry button and no error ID.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using TcmbKur.App.Resources;
using Calsalor.Blazor;

namespace TcmbKur.App.Components.Layout;

public class EmptyLayout : LayoutComponentBase
{
    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = default!;
    [Inject] private ICalsalorMarkaBaglami Marka { get; set; } = default!;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "calsalor-login-bg d-flex align-items-center justify-content-center min-vh-100");
        // The boundary covers only Body, so the outer div keeps its centring whether the page or
        // the error card is showing.
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Web.ErrorBoundary>(2);
        __builder.AddAttribute(3, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.AddContent(4, Body);
        }));
        // ErrorContent receives the caught exception as context but does not use it, so no
        // exception detail reaches the page. The card carries two localized texts, role alert
        // marks it for assistive technology, and the inline max-width keeps it narrow inside the
        // centred container.
        __builder.AddAttribute(5, "ErrorContent", (Microsoft.AspNetCore.Components.RenderFragment<System.Exception>)((context) => (__builder2) =>
        {
            __builder2.OpenElement(6, "div");
            __builder2.AddAttribute(7, "class", "card border-danger-subtle shadow-sm m-4");
            __builder2.AddAttribute(8, "style", "max-width:32rem");
            __builder2.AddAttribute(9, "role", "alert");
            __builder2.OpenElement(10, "div");
            __builder2.AddAttribute(11, "class", "card-body d-flex align-items-start gap-3");
            __builder2.AddMarkupContent(12, "<i class=\"bi bi-exclamation-octagon text-danger fs-3 lh-1\"></i>\n                    ");
            __builder2.OpenElement(13, "div");
            __builder2.OpenElement(14, "h5");
            __builder2.AddAttribute(15, "class", "card-title fw-semibold mb-2");
            __builder2.AddContent(16, (string)L["Error.Boundary.Title"]);
            __builder2.CloseElement();
            __builder2.AddMarkupContent(17, "\n                        ");
            __builder2.OpenElement(18, "p");
            __builder2.AddAttribute(19, "class", "text-body-secondary small mb-0");
            __builder2.AddContent(20, (string)L["Error.Boundary.Hint"]);
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
        __builder.CloseElement();
    }
}
