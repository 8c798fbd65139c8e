/*
 * Renders the access-recovery page as static server-side markup. It decides from the request's
 * remote address and forwarding headers whether the caller counts as local. A non-local caller
 * gets a warning and a link back to /login. A local caller gets a form that posts a username and
 * two password fields to /auth/kurtarma. A ?hata= code in the query string is mapped to a
 * localized message and shown above the form, so a redirect carrying that code reports the
 * problem; every render recomputes locality and the error text.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Localization;
using TcmbKur.App.Components.Layout;
using TcmbKur.App.Resources;

namespace TcmbKur.App.Components.Pages;

/// <summary>
/// Erişim kurtarma penceresi — fiziksel/yerel erişim gerektirir. Yerel değilse yalnızca
/// uyarı ve girişe dönüş bağlantısı gösterilir; yerelse yeni parola formu
/// <c>/auth/kurtarma</c> adresine gönderilir.
/// </summary>
[AllowAnonymous]
[Route("/kurtarma")]
[Layout(typeof(EmptyLayout))]
[ExcludeFromInteractiveRouting]
public class Kurtarma : ComponentBase
{
    /// <summary>
    /// The HttpContext is only supplied because the page is excluded from interactive routing and
    /// renders statically per request; when it is absent, the null-conditional operators in Yerel
    /// pass null for both the address and the headers.
    /// </summary>
    [CascadingParameter] private HttpContext? Ctx { get; set; }

    /// <summary>
    /// Hata kodu: <c>bos</c> (boş alan), <c>kisa</c> (en az 8 karakter), <c>eslesmiyor</c>
    /// (iki parola alanı uyuşmuyor) ya da <c>sunucu</c> (incele).
    /// Açık bir enum değil, ?hata= kodu; basit kaldı.
    /// </summary>
    [SupplyParameterFromQuery(Name = "hata")]
    public string? Hata { get; set; }

    /// <summary>
    /// Every visible string, including the error messages, is looked up here by resource key, and
    /// .Value is taken so that the localized text itself is emitted.
    /// </summary>
    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = default!;
    [Inject] private Calsalor.Blazor.ICalsalorMarkaBaglami Marka { get; set; } = default!;

    /// <summary>
    /// Recomputed on every access: the remote IP and whatever IletilmeIzi extracts from the request
    /// headers are handed to YerelMi, and YerelMi alone decides whether the caller counts as local.
    /// </summary>
    private bool Yerel => TcmbKur.App.Auth.Kurtarma.YerelMi(Ctx?.Connection.RemoteIpAddress, TcmbKur.App.Auth.Kurtarma.IletilmeIzi(Ctx?.Request.Headers));

    /// <summary>
    /// Only the four known codes produce text; any other value, including a missing or empty hata,
    /// yields null and no alert is rendered. Example: ?hata=kisa shows Kurtarma.ErrShort, while
    /// ?hata=xyz shows nothing.
    /// </summary>
    private string? HataMetni => Hata switch
    {
        "bos" => L["Kurtarma.ErrEmpty"].Value,
        "kisa" => L["Kurtarma.ErrShort"].Value,
        "eslesmiyor" => L["Kurtarma.ErrMismatch"].Value,
        "sunucu" => L["Kurtarma.ErrServer"].Value,
        _ => null,
    };

    /// <summary>
    /// Sequence numbers are fixed literals tied to each source position, as the render-tree diff
    /// requires. The two branches use disjoint ranges (17–28 for the denied view, 29–98 for the
    /// form), so a new element needs an unused number rather than a renumbering by output order.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The document title becomes the page title followed by the application title, separated
        // by a dash.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(baslik =>
        {
            baslik.AddContent(2, L["Kurtarma.Title"].Value);
            baslik.AddMarkupContent(3, " — ");
            baslik.AddContent(4, L["App.Title"].Value);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\n\n");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "calsalor-login-card card shadow-lg border-0 rounded-4");
        builder.AddAttribute(8, "style", "width:100%;max-width:440px;");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "card-body p-4 p-sm-5");

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "text-center mb-4");
        // The key icon sits above the heading as static markup; only the heading text is
        // localized.
        builder.AddMarkupContent(13, "<div class=\"calsalor-login-brand mb-2\"><i class=\"bi bi-key fs-1 text-primary\"></i></div>\n            ");
        builder.OpenElement(14, "h1");
        builder.AddAttribute(15, "class", "h4 fw-bold mb-0");
        builder.AddContent(16, L["Kurtarma.Title"].Value);
        builder.CloseElement();
        builder.CloseElement();

        // Locality is read once per render here, and a non-local caller never receives the form or
        // its antiforgery token, only the warning and a link to /login.
        if (!Yerel)
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "alert alert-warning d-flex align-items-start gap-2 py-2 mb-3");
            builder.AddAttribute(19, "role", "alert");
            builder.AddMarkupContent(20, "<i class=\"bi bi-shield-exclamation flex-shrink-0 mt-1\"></i>\n                ");
            builder.OpenElement(21, "span");
            builder.AddContent(22, L["Kurtarma.Denied"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(23, "\n            ");
            builder.OpenElement(24, "a");
            builder.AddAttribute(25, "class", "btn btn-outline-secondary w-100");
            builder.AddAttribute(26, "href", "/login");
            builder.AddMarkupContent(27, "<i class=\"bi bi-arrow-left me-1\"></i>");
            builder.AddContent(28, L["Kurtarma.BackToLogin"].Value);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(29, "p");
            builder.AddAttribute(30, "class", "text-muted small");
            builder.AddContent(31, L["Kurtarma.Lead"].Value);
            builder.CloseElement();

            // Held in a local so the switch and the localizer lookup run once for both the null
            // check and the output.
            var hataMetni = HataMetni;
            if (hataMetni != null)
            {
                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "class", "alert alert-danger d-flex align-items-center gap-2 py-2 mb-3");
                builder.AddAttribute(34, "role", "alert");
                builder.AddMarkupContent(35, "<i class=\"bi bi-exclamation-triangle-fill flex-shrink-0\"></i>\n                    ");
                builder.OpenElement(36, "span");
                builder.AddContent(37, hataMetni);
                builder.CloseElement();
                builder.CloseElement();
            }

            // A plain HTML form posting to /auth/kurtarma; the field names kullanici, parola and
            // tekrar are what the post carries, so renaming them here changes the submitted data.
            builder.OpenElement(38, "form");
            builder.AddAttribute(39, "method", "post");
            builder.AddAttribute(40, "action", "/auth/kurtarma");
            // Emits the hidden antiforgery field inside the form so the post carries a token.
            builder.OpenComponent<AntiforgeryToken>(41);
            builder.CloseComponent();
            builder.AddMarkupContent(42, "\n\n                ");

            // Kullanıcı adı
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "mb-3");
            builder.OpenElement(45, "label");
            builder.AddAttribute(46, "for", "kullanici");
            builder.AddAttribute(47, "class", "form-label fw-semibold");
            builder.AddContent(48, L["Kurtarma.Username"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(49, "\n                    ");
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "input-group");
            builder.AddMarkupContent(52, "<span class=\"input-group-text\"><i class=\"bi bi-person\"></i></span>\n                        ");
            builder.OpenElement(53, "input");
            builder.AddAttribute(54, "id", "kullanici");
            builder.AddAttribute(55, "type", "text");
            builder.AddAttribute(56, "name", "kullanici");
            builder.AddAttribute(57, "class", "form-control");
            builder.AddAttribute(58, "autocomplete", "username");
            builder.AddAttribute(59, "autofocus");
            // The username starts filled with admin but stays editable.
            builder.AddAttribute(60, "value", "admin");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(61, "\n                    ");
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "form-text calsalor-hint");
            builder.AddContent(64, L["Kurtarma.UsernameHint"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(65, "\n\n                ");

            // Yeni parola
            builder.OpenElement(66, "div");
            builder.AddAttribute(67, "class", "mb-3");
            builder.OpenElement(68, "label");
            builder.AddAttribute(69, "for", "parola");
            builder.AddAttribute(70, "class", "form-label fw-semibold");
            builder.AddContent(71, L["Kurtarma.NewPassword"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(72, "\n                    ");
            // Written as raw markup rather than builder calls; required and minlength=8 only
            // constrain the browser, and they match the eight-character rule that the kisa code
            // reports.
            builder.AddMarkupContent(73, "<div class=\"input-group\"><span class=\"input-group-text\"><i class=\"bi bi-lock-fill\"></i></span>\n                        <input id=\"parola\" type=\"password\" name=\"parola\" class=\"form-control\" autocomplete=\"new-password\" required minlength=\"8\" placeholder=\"••••••••\"></div>");
            builder.CloseElement();
            builder.AddMarkupContent(74, "\n\n                ");

            // Parola tekrarı
            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "class", "mb-4");
            builder.OpenElement(77, "label");
            builder.AddAttribute(78, "for", "tekrar");
            builder.AddAttribute(79, "class", "form-label fw-semibold");
            builder.AddContent(80, L["Kurtarma.Confirm"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(81, "\n                    ");
            // Same markup as the new-password field but named tekrar; per the error codes, a
            // difference between the two comes back as ?hata=eslesmiyor.
            builder.AddMarkupContent(82, "<div class=\"input-group\"><span class=\"input-group-text\"><i class=\"bi bi-lock-fill\"></i></span>\n                        <input id=\"tekrar\" type=\"password\" name=\"tekrar\" class=\"form-control\" autocomplete=\"new-password\" required minlength=\"8\" placeholder=\"••••••••\"></div>");
            builder.CloseElement();
            builder.AddMarkupContent(83, "\n\n                ");

            builder.OpenElement(84, "button");
            builder.AddAttribute(85, "type", "submit");
            builder.AddAttribute(86, "class", "btn btn-primary w-100 fw-semibold");
            builder.AddMarkupContent(87, "<i class=\"bi bi-check-circle me-1\"></i>");
            builder.AddContent(88, L["Kurtarma.Submit"].Value);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "class", "text-center mt-3");
            builder.OpenElement(91, "a");
            builder.AddAttribute(92, "class", "small text-muted");
            builder.AddAttribute(93, "href", "/login");
            builder.AddContent(94, L["Kurtarma.BackToLogin"].Value);
            builder.CloseElement();
            builder.CloseElement();

            // The closing note about local-only access appears only in the local branch, below the
            // form and the login link.
            builder.OpenElement(95, "p");
            builder.AddAttribute(96, "class", "text-muted small mt-3 mb-0");
            builder.AddMarkupContent(97, "<i class=\"bi bi-shield-check me-1\"></i>");
            builder.AddContent(98, L["Kurtarma.LocalOnly"].Value);
            builder.CloseElement();
        }

        // These close the card-body and outer card divs opened before the branch, so each branch
        // must leave its own elements balanced.
        builder.CloseElement();
        builder.CloseElement();
    }
}
