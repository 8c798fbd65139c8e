/*
 * Serves as the root routing component. It wraps the Router in CascadingAuthenticationState so
 * that authentication state flows down to AuthorizeRouteView and the pages. On a matched route,
 * BuildFound renders the page through AuthorizeRouteView with MainLayout as the default layout. In
 * that case, unauthorized users get RedirectToLogin and a placeholder shows while authorization is
 * pending. When no route matches, BuildNotFound shows a localized title and message inside
 * MainLayout.
 */
using Calsalor.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using RouteData = Microsoft.AspNetCore.Components.RouteData;
using Microsoft.Extensions.Localization;
using TcmbKur.App.Components.Layout;
using TcmbKur.App.Components.Shared;
using TcmbKur.App.Resources;

namespace TcmbKur.App.Components;

public class Routes : ComponentBase
{
    [Inject]
    private IStringLocalizer<AppStrings> L { get; set; } = default!;

    [Inject]
    private ICalsalorMarkaBaglami Marka { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The cascading component has to enclose the Router, or route views and pages would
        // receive no authentication state.
        builder.OpenComponent<CascadingAuthenticationState>(0);
        builder.AddAttribute(1, "ChildContent", new RenderFragment(BuildRouter));
        builder.CloseComponent();
    }

    private void BuildRouter(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Router>(2);
        // The Router scans this assembly for components carrying a Route attribute, such as
        // AccessDenied at /access-denied.
        builder.AddComponentParameter(3, "AppAssembly", typeof(App).Assembly);
        builder.AddAttribute(4, "Found", new RenderFragment<RouteData>(BuildFound));
        // Gaps in the sequence numbers are harmless; the numbers only need to stay the same from
        // one render to the next.
        builder.AddAttribute(16, "NotFound", new RenderFragment(BuildNotFound));
        builder.CloseComponent();
    }

    private RenderFragment BuildFound(RouteData routeData) => builder =>
    {
        builder.OpenComponent<AuthorizeRouteView>(5);
        builder.AddComponentParameter(6, "RouteData", routeData);
        builder.AddComponentParameter(7, "DefaultLayout", typeof(MainLayout));
        // Any authorization failure renders RedirectToLogin in place of the page.
        builder.AddAttribute(8, "NotAuthorized", new RenderFragment<AuthenticationState>(context => inner =>
        {
            inner.OpenComponent<RedirectToLogin>(9);
            inner.CloseComponent();
        }));
        builder.AddAttribute(10, "Authorizing", new RenderFragment(inner =>
        {
            inner.AddMarkupContent(11, "<span class=\"text-muted small\">...</span>");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(12, "\n            ");
        builder.OpenComponent<FocusOnNavigate>(13);
        builder.AddComponentParameter(14, "RouteData", routeData);
        // The selector matches elements with autofocus. If the page has none, it matches h1
        // elements instead, so AccessDenied's heading receives focus after navigation.
        builder.AddComponentParameter(15, "Selector", "[autofocus], body:not(:has([autofocus])) h1");
        builder.CloseComponent();
    };

    private void BuildNotFound(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(17);
        builder.AddAttribute(18, "ChildContent", new RenderFragment(inner =>
        {
            inner.AddContent(19, L["Nav.NotFound"].Value);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(20, "\n            ");
        // LayoutView applies MainLayout explicitly here, because no routed page exists to supply a
        // layout.
        builder.OpenComponent<LayoutView>(21);
        builder.AddComponentParameter(22, "Layout", typeof(MainLayout));
        builder.AddAttribute(23, "ChildContent", new RenderFragment(inner =>
        {
            inner.OpenElement(24, "p");
            // The alert role makes screen readers announce the not-found message.
            inner.AddAttribute(25, "role", "alert");
            inner.AddContent(26, L["Nav.NotFoundMessage"].Value);
            inner.CloseElement();
        }));
        builder.CloseComponent();
    }
}
