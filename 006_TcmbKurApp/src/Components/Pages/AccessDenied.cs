/*
 * Renders a standalone access-denied card at /access-denied inside EmptyLayout instead of the main
 * layout. The render tree is built by hand. It first sets a page title that joins the localized
 * denial text with the app title. It then builds a card with a warning icon, a heading, a message
 * and a link back to the site root. Every visible string comes from localizer keys.
 */
using Calsalor.Blazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using TcmbKur.App.Components.Layout;
using TcmbKur.App.Resources;

namespace TcmbKur.App.Components.Pages;

/// <summary>
/// AllowAnonymous lets the route view render this page without requiring the user to be authorized.
/// </summary>
[AllowAnonymous]
[Layout(typeof(EmptyLayout))]
[Route("/access-denied")]
public class AccessDenied : ComponentBase
{
    [Inject]
    private IStringLocalizer<AppStrings> L { get; set; } = default!;

    [Inject]
    private ICalsalorMarkaBaglami Marka { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // PageTitle sets the browser tab text, for example "<denied text> — <app title>".
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", new RenderFragment(title =>
        {
            // Sequence numbers are fixed literals so the renderer can match frames between
            // renders; they must not be computed.
            title.AddContent(2, L["Auth.AccessDenied"].Value);
            title.AddMarkupContent(3, " — ");
            title.AddContent(4, L["App.Title"].Value);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\r\n\r\n");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "calsalor-login-card card shadow-lg border-0 rounded-4");
        builder.AddAttribute(8, "style", "width:100%;max-width:400px;");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "card-body p-4 p-sm-5 text-center");
        // AddMarkupContent inserts raw, unescaped HTML, so it only takes literal markup here,
        // while localized text goes through AddContent, which encodes it.
        builder.AddMarkupContent(11, "<i class=\"bi bi-shield-exclamation fs-1 text-danger mb-3 d-block\"></i>\r\n        ");

        builder.OpenElement(12, "h1");
        builder.AddAttribute(13, "class", "h4 fw-bold mb-2");
        builder.AddContent(14, L["Auth.AccessDenied"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(15, "\r\n        ");

        builder.OpenElement(16, "p");
        builder.AddAttribute(17, "class", "text-muted mb-4");
        builder.AddContent(18, L["Auth.AccessDeniedMsg"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(19, "\r\n        ");

        builder.OpenElement(20, "a");
        builder.AddAttribute(21, "href", "/");
        builder.AddAttribute(22, "class", "btn btn-outline-primary");
        builder.AddMarkupContent(23, "<i class=\"bi bi-house me-1\"></i>");
        builder.AddContent(24, L["Auth.BackHome"].Value);
        builder.CloseElement();

        // These calls close the card body and then the outer card, in the reverse order they were
        // opened.
        builder.CloseElement();
        builder.CloseElement();
    }
}
