/*
 * Renders the anonymous /login page with an empty layout. The page is a card with a localized
 * title, optional alerts picked from query-string values, and a plain HTML form that posts
 * username, password, returnUrl and an antiforgery token to /auth/login. Query values fill Error,
 * ReturnUrl and KurtarildiParam, and the cascaded HttpContext feeds Yerel. Yerel gates both the
 * first-login hint (together with IlkGirisMi over the injected user repository) and the link to
 * /kurtarma. The component does not handle the submission itself; that is left to whatever serves
 * the posted action.
 */
#pragma warning disable 1591

namespace TcmbKur.App.Components.Pages
{
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Authorization;
    using Microsoft.AspNetCore.Components.Forms;
    using Microsoft.AspNetCore.Components.Routing;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.AspNetCore.Components.Web.Virtualization;
    using Microsoft.Extensions.Localization;
    using Microsoft.JSInterop;
    using TcmbKur.App;
    using TcmbKur.App.Auth;
    using TcmbKur.App.Components;
    using TcmbKur.App.Components.Layout;
    using TcmbKur.App.Components.Pages;
    using Calsalor.Blazor;
    using Erp.Licensing.Client.Blazor;
    
    
    [Microsoft.AspNetCore.Authorization.AllowAnonymousAttribute()]
    [Microsoft.AspNetCore.Components.LayoutAttribute(typeof(EmptyLayout))]
    [Microsoft.AspNetCore.Components.ExcludeFromInteractiveRoutingAttribute]
    [Microsoft.AspNetCore.Components.RouteAttribute("/login")]
    public partial class Login : Microsoft.AspNetCore.Components.ComponentBase
    {
        #pragma warning disable 1998
        /// <summary>
        /// Writes the page as a flat sequence of render-tree frames. Each frame carries a fixed,
        /// increasing sequence number that lets the diff match frames across renders. Branches that
        /// are skipped simply leave gaps in the numbering, which is allowed.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<PageTitle>(0);
            // The browser title is assembled from two localized strings joined by a dash, for
            // example "Auth.Login" then " — " then "App.Title".
            __builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder =>
            {
                titleBuilder.AddContent(2, L["Auth.Login"].Value);
                titleBuilder.AddMarkupContent(3, " — ");
                titleBuilder.AddContent(4, L["App.Title"].Value);
            }));
            __builder.CloseComponent();
            __builder.AddMarkupContent(5, "\r\n\r\n");

            __builder.OpenElement(6, "div");
            __builder.AddAttribute(7, "class", "calsalor-login-card card shadow-lg border-0 rounded-4");
            __builder.AddAttribute(8, "style", "width:100%;max-width:400px;");
            __builder.OpenElement(9, "div");
            __builder.AddAttribute(10, "class", "card-body p-4 p-sm-5");

            __builder.OpenElement(11, "div");
            __builder.AddAttribute(12, "class", "text-center mb-4");
            // Static markup is emitted as one frame because none of its content depends on state
            // or localization.
            __builder.AddMarkupContent(13, "<div class=\"calsalor-login-brand mb-3\"><i class=\"ti ti-currency-lira\" style=\"font-size:2.5rem;color:var(--calsalor-primary,#4f46e5);\"></i></div>\r\n            ");
            __builder.OpenElement(14, "h1");
            __builder.AddAttribute(15, "class", "h4 fw-bold mb-0");
            __builder.AddContent(16, L["App.Title"].Value);
            __builder.CloseElement();
            __builder.AddMarkupContent(17, "\r\n            ");
            __builder.OpenElement(18, "p");
            __builder.AddAttribute(19, "class", "text-muted small mt-1 mb-0");
            __builder.AddContent(20, L["App.Tagline"].Value);
            __builder.CloseElement();
            __builder.AddMarkupContent(21, "\r\n            ");
            __builder.OpenElement(22, "p");
            __builder.AddAttribute(23, "class", "text-muted small mt-1");
            __builder.AddContent(24, L["Auth.Login"].Value);
            __builder.CloseElement();
            __builder.CloseElement();

            // The success alert appears only when the kurtarildi query value is exactly "1". Any
            // other value, or none at all, hides it.
            if (Kurtarildi)
            {
                __builder.OpenElement(25, "div");
                __builder.AddAttribute(26, "class", "alert alert-success d-flex align-items-center gap-2 py-2 mb-3");
                __builder.AddAttribute(27, "role", "alert");
                __builder.AddMarkupContent(28, "<i class=\"bi bi-check-circle-fill flex-shrink-0\"></i>\r\n                ");
                __builder.OpenElement(29, "span");
                __builder.AddContent(30, L["Auth.Recovered"].Value);
                __builder.CloseElement();
                __builder.CloseElement();
            }

            // IlkGiris is false whenever Yerel is false, so this hint never renders for a request
            // that YerelMi rejects.
            if (IlkGiris)
            {
                __builder.OpenElement(31, "div");
                __builder.AddAttribute(32, "class", "alert alert-info py-2 mb-3");
                __builder.AddAttribute(33, "role", "alert");
                __builder.OpenElement(34, "div");
                __builder.AddAttribute(35, "class", "fw-semibold mb-1");
                __builder.AddMarkupContent(36, "<i class=\"bi bi-info-circle-fill me-1\"></i>");
                __builder.AddContent(37, L["Auth.FirstLoginTitle"].Value);
                __builder.CloseElement();
                __builder.AddMarkupContent(38, "\r\n                ");
                __builder.OpenElement(39, "div");
                __builder.AddAttribute(40, "class", "small");
                __builder.AddContent(41, L["Auth.FirstLoginHint"].Value);
                __builder.CloseElement();
                __builder.AddMarkupContent(42, "\r\n                ");
                __builder.OpenElement(43, "div");
                __builder.AddAttribute(44, "class", "mt-2");
                // The two literal values are printed as fixed text inside this hint, so they
                // appear only while IlkGiris holds.
                __builder.OpenElement(45, "code");
                __builder.AddAttribute(46, "class", "fs-6");
                __builder.AddContent(47, "admin");
                __builder.CloseElement();
                __builder.AddMarkupContent(48, "\r\n                    ");
                __builder.AddMarkupContent(49, "<span class=\"mx-1 text-muted\">/</span>\r\n                    ");
                __builder.OpenElement(50, "code");
                __builder.AddAttribute(51, "class", "fs-6");
                __builder.AddContent(52, "admin");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }

            // Only the exact values "1" and "locked" produce an alert, and they are exclusive. A
            // null Error or any other string shows no error block.
            if (Error == "1")
            {
                __builder.OpenElement(53, "div");
                __builder.AddAttribute(54, "class", "alert alert-danger d-flex align-items-center gap-2 py-2 mb-3");
                __builder.AddAttribute(55, "role", "alert");
                __builder.AddMarkupContent(56, "<i class=\"bi bi-exclamation-triangle-fill flex-shrink-0\"></i>\r\n                ");
                __builder.OpenElement(57, "span");
                __builder.AddContent(58, L["Auth.BadCredentials"].Value);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else if (Error == "locked")
            {
                __builder.OpenElement(59, "div");
                __builder.AddAttribute(60, "class", "alert alert-warning d-flex align-items-center gap-2 py-2 mb-3");
                __builder.AddAttribute(61, "role", "alert");
                __builder.AddMarkupContent(62, "<i class=\"bi bi-lock-fill flex-shrink-0\"></i>\r\n                ");
                __builder.OpenElement(63, "span");
                __builder.AddContent(64, L["Auth.Locked"].Value);
                __builder.CloseElement();
                __builder.CloseElement();
            }

            // A native POST form rather than an EditForm, so submitting leaves this component and
            // sends a normal request to /auth/login.
            __builder.OpenElement(65, "form");
            __builder.AddAttribute(66, "method", "post");
            __builder.AddAttribute(67, "action", "/auth/login");
            __builder.AddAttribute(68, "autocomplete", "on");
            // Emits the antiforgery hidden field, so the posted form carries a token that the
            // receiving endpoint can validate.
            __builder.OpenComponent<AntiforgeryToken>(69);
            __builder.CloseComponent();
            __builder.AddMarkupContent(70, "\r\n            ");
            __builder.OpenElement(71, "input");
            __builder.AddAttribute(72, "type", "hidden");
            __builder.AddAttribute(73, "name", "returnUrl");
            // Echoes the returnUrl query value back into the post, so the login endpoint receives
            // the same value the page was opened with.
            __builder.AddAttribute(74, "value", ReturnUrl);
            __builder.CloseElement();
            __builder.AddMarkupContent(75, "\r\n\r\n            ");

            __builder.OpenElement(76, "div");
            __builder.AddAttribute(77, "class", "mb-3");
            __builder.OpenElement(78, "label");
            __builder.AddAttribute(79, "for", "username");
            __builder.AddAttribute(80, "class", "form-label fw-semibold");
            __builder.AddContent(81, L["Auth.Username"].Value);
            __builder.CloseElement();
            __builder.AddMarkupContent(82, "\r\n                ");
            __builder.OpenElement(83, "div");
            __builder.AddAttribute(84, "class", "input-group");
            __builder.AddMarkupContent(85, "<span class=\"input-group-text\"><i class=\"bi bi-person\"></i></span>\r\n                    ");
            // Built frame by frame rather than as static markup, because its placeholder comes
            // from the localizer.
            __builder.OpenElement(86, "input");
            __builder.AddAttribute(87, "id", "username");
            __builder.AddAttribute(88, "type", "text");
            __builder.AddAttribute(89, "name", "username");
            __builder.AddAttribute(90, "class", "form-control");
            __builder.AddAttribute(91, "autocomplete", "username");
            // Name-only attributes render as bare HTML boolean attributes, so the browser enforces
            // a non-empty username and focuses this field on load.
            __builder.AddAttribute(92, "required");
            __builder.AddAttribute(93, "autofocus");
            __builder.AddAttribute(94, "placeholder", L["Auth.Username"].Value);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(95, "\r\n\r\n            ");

            __builder.OpenElement(96, "div");
            __builder.AddAttribute(97, "class", "mb-4");
            __builder.OpenElement(98, "label");
            __builder.AddAttribute(99, "for", "password");
            __builder.AddAttribute(100, "class", "form-label fw-semibold");
            __builder.AddContent(101, L["Auth.Password"].Value);
            __builder.CloseElement();
            __builder.AddMarkupContent(102, "\r\n                ");
            // The password block contains nothing dynamic, so it is written as a single markup
            // string with a fixed placeholder.
            __builder.AddMarkupContent(103, "<div class=\"input-group\"><span class=\"input-group-text\"><i class=\"bi bi-lock\"></i></span>\r\n                    <input id=\"password\" type=\"password\" name=\"password\" class=\"form-control\" autocomplete=\"current-password\" required placeholder=\"••••••••\"></div>");
            __builder.CloseElement();
            __builder.AddMarkupContent(104, "\r\n\r\n            ");

            __builder.OpenElement(105, "button");
            __builder.AddAttribute(106, "type", "submit");
            __builder.AddAttribute(107, "class", "btn btn-primary w-100 fw-semibold");
            __builder.AddMarkupContent(108, "<i class=\"bi bi-box-arrow-in-right me-1\"></i>");
            __builder.AddContent(109, L["Auth.SignIn"].Value);
            __builder.CloseElement();
            __builder.CloseElement();

            // The recovery link is offered only when Yerel is true. Yerel is recomputed here
            // independently of the IlkGiris check above.
            if (Yerel)
            {
                __builder.OpenElement(110, "div");
                __builder.AddAttribute(111, "class", "text-center mt-3");
                __builder.OpenElement(112, "a");
                __builder.AddAttribute(113, "class", "small text-muted");
                __builder.AddAttribute(114, "href", "/kurtarma");
                __builder.AddMarkupContent(115, "<i class=\"bi bi-key me-1\"></i>");
                __builder.AddContent(116, L["Auth.CantSignIn"].Value);
                __builder.CloseElement();
                __builder.CloseElement();
            }

            __builder.CloseElement();
            __builder.CloseElement();
        }
        #pragma warning restore 1998
#nullable restore
        /// <summary>
        /// Bound from the query key matching the property name. It stays null when the key is
        /// absent, despite the non-null initializer.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.SupplyParameterFromQueryAttribute() ]
        public string Error { get; set; } = default!;

        /// <summary>
        /// Copied unchanged into the hidden returnUrl field. The page does not inspect or alter it.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.SupplyParameterFromQueryAttribute() ]
        public string ReturnUrl { get; set; } = default!;

        /// <summary>
        /// Bound from the lowercase kurtarildi key and read only through Kurtarildi.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.SupplyParameterFromQueryAttribute(Name="kurtarildi") ]
        public string? KurtarildiParam { get; set; }

        /// <summary>
        /// Supplied as a cascading value during request rendering. Every use goes through
        /// null-conditional access, so a missing context passes nulls onward instead of throwing.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.CascadingParameter]
        private Microsoft.AspNetCore.Http.HttpContext? Ctx { get; set; }

        // Kurtarma ekranından dönüldüğünde gösterilecek onay
        private bool Kurtarildi => KurtarildiParam == "1";

        /// <summary>
        /// Recomputed on every read. It passes the remote address and the IletilmeIzi result for
        /// the request headers to YerelMi; with no context, both arguments are null.
        /// </summary>
        private bool Yerel => TcmbKur.App.Auth.Kurtarma.YerelMi(Ctx?.Connection.RemoteIpAddress,
            TcmbKur.App.Auth.Kurtarma.IletilmeIzi(Ctx?.Request.Headers));
        /// <summary>
        /// The &amp;&amp; short-circuit means IlkGirisMi queries the user repository only when
        /// Yerel is already true.
        /// </summary>
        private bool IlkGiris => Yerel && TcmbKur.App.Auth.Kurtarma.IlkGirisMi(Users);

        /// <summary>
        /// Used only as the argument to IlkGirisMi.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.InjectAttribute]
        private AppUserRepository Users { get; set; } = default!;

        /// <summary>
        /// Each L["key"].Value lookup resolves the text against the AppStrings resource type.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.InjectAttribute]
        private IStringLocalizer<TcmbKur.App.Resources.AppStrings> L { get; set; } = default!;

        [global::Microsoft.AspNetCore.Components.InjectAttribute]
        private ICalsalorMarkaBaglami Marka { get; set; } = default!;
    }
}
#pragma warning restore 1591
