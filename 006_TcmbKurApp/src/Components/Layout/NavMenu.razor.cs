/*
 * Renders the sidebar: a brand header with the localized app title and tagline, then a list of
 * navigation links. NavItemClass is called for each item while rendering and compares the current
 * address with that item's path, adding an active class to the match. The links are plain anchors
 * whose onclick strings call a browser script rather than Blazor handlers. The items after the
 * divider sit inside an AuthorizeView for the Admin role, so only users in that role see them.
 */
using System;
using Microsoft.Extensions.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using TcmbKur.App.Resources;
using Calsalor.Blazor;

namespace TcmbKur.App.Components.Layout;

public class NavMenu : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = default!;
    [Inject] private ICalsalorMarkaBaglami Marka { get; set; } = default!;

    /// <summary>
    /// Takes the current address relative to the base URI and decides by path prefix, ignoring case
    /// and any leading slash on href. The empty href stands for the home page and is active only
    /// for an empty or "/" path, because a prefix test would match every page. Example: at base
    /// plus "kurlar/usd", mevcut is "kurlar/usd", so NavItemClass("kurlar") and
    /// NavItemClass("/Kurlar") both return the active class, while NavItemClass("") returns the
    /// plain one.
    /// </summary>
    private string NavItemClass(string href)
    {
        // Read from Nav.Uri at render time, so the highlight changes only when this component
        // renders again.
        var mevcut = Nav.ToBaseRelativePath(Nav.Uri);
        bool aktif = href == ""
            ? (mevcut == "" || mevcut == "/")
            : mevcut.StartsWith(href.TrimStart('/'), StringComparison.OrdinalIgnoreCase);
        return aktif ? "calsalor-nav-item calsalor-nav-item--active" : "calsalor-nav-item";
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "aside");
        __builder.AddAttribute(1, "class", "calsalor-sidebar");
        __builder.AddAttribute(2, "id", "calsalorSidebar");
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "calsalor-sidebar__brand");
        // The logo icon is fixed markup. Only the title and the tagline beneath it are localized
        // on each render.
        __builder.AddMarkupContent(5, "<span class=\"calsalor-sidebar__logo\"><i class=\"ti ti-currency-lira fs-4 text-primary\"></i></span>\n        ");
        __builder.OpenElement(6, "span");
        __builder.AddAttribute(7, "class", "calsalor-sidebar__title");
        __builder.AddContent(8, (string)L["App.Title"]);
        // The tagline sits in a small element inside the title span. d-block puts it on its own
        // line, and the inline style shrinks its font and line height.
        __builder.OpenElement(9, "small");
        __builder.AddAttribute(10, "class", "d-block fw-normal opacity-75");
        __builder.AddAttribute(11, "style", "font-size:.7rem;line-height:1.1");
        __builder.AddContent(12, (string)L["App.Tagline"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(13, "\n\n    ");
        __builder.OpenElement(14, "nav");
        __builder.AddAttribute(15, "class", "calsalor-sidebar__nav");
        // The nav landmark gets a localized accessible name, so assistive technology can tell it
        // apart from other navigation regions.
        __builder.AddAttribute(16, "aria-label", (string)L["Nav.MainMenu"]);
        __builder.OpenElement(17, "ul");
        __builder.AddAttribute(18, "class", "calsalor-nav-list");
        __builder.OpenElement(19, "li");
        // Home item: the empty string selects the exact-root rule in NavItemClass, while the link
        // itself points to "/".
        __builder.AddAttribute(20, "class", NavItemClass(""));
        __builder.OpenElement(21, "a");
        __builder.AddAttribute(22, "href", "/");
        __builder.AddAttribute(23, "class", "calsalor-nav-link");
        // The onclick is a plain string, so it becomes an HTML attribute. The browser runs
        // calsalorDrawer.onNavClick alongside normal link navigation. It is not a Blazor event and
        // depends on that script being loaded.
        __builder.AddAttribute(24, "onclick", "calsalorDrawer.onNavClick()");
        __builder.AddMarkupContent(25, "<i class=\"ti ti-layout-dashboard calsalor-nav-icon\"></i>\n                    ");
        __builder.OpenElement(26, "span");
        __builder.AddAttribute(27, "class", "calsalor-nav-label");
        __builder.AddContent(28, (string)L["Nav.Dashboard"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(29, "\n            ");
        __builder.OpenElement(30, "li");
        // Each item passes its path without the leading slash, though NavItemClass would accept
        // "/kurlar" too, since it trims leading slashes. The href and the path given to
        // NavItemClass must be kept in step by hand, because the active state is not derived from
        // the link.
        __builder.AddAttribute(31, "class", NavItemClass("kurlar"));
        __builder.OpenElement(32, "a");
        __builder.AddAttribute(33, "href", "/kurlar");
        __builder.AddAttribute(34, "class", "calsalor-nav-link");
        // Same browser-side onclick as the home link. Every link in this menu carries it.
        __builder.AddAttribute(35, "onclick", "calsalorDrawer.onNavClick()");
        __builder.AddMarkupContent(36, "<i class=\"ti ti-currency-lira calsalor-nav-icon\"></i>\n                    ");
        __builder.OpenElement(37, "span");
        __builder.AddAttribute(38, "class", "calsalor-nav-label");
        __builder.AddContent(39, (string)L["Nav.Rates"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(40, "\n            ");
        __builder.OpenElement(41, "li");
        __builder.AddAttribute(42, "class", NavItemClass("calismalar"));
        __builder.OpenElement(43, "a");
        __builder.AddAttribute(44, "href", "/calismalar");
        __builder.AddAttribute(45, "class", "calsalor-nav-link");
        __builder.AddAttribute(46, "onclick", "calsalorDrawer.onNavClick()");
        __builder.AddMarkupContent(47, "<i class=\"ti ti-history calsalor-nav-icon\"></i>\n                    ");
        __builder.OpenElement(48, "span");
        __builder.AddAttribute(49, "class", "calsalor-nav-label");
        __builder.AddContent(50, (string)L["Nav.Runs"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(51, "\n            ");
        __builder.OpenElement(52, "li");
        // "logo-kurlar" does not start with "kurlar", so the rates item stays inactive on this
        // page. StartsWith compares from the first character only.
        __builder.AddAttribute(53, "class", NavItemClass("logo-kurlar"));
        __builder.OpenElement(54, "a");
        __builder.AddAttribute(55, "href", "/logo-kurlar");
        __builder.AddAttribute(56, "class", "calsalor-nav-link");
        __builder.AddAttribute(57, "onclick", "calsalorDrawer.onNavClick()");
        __builder.AddMarkupContent(58, "<i class=\"ti ti-database-search calsalor-nav-icon\"></i>\n                    ");
        __builder.OpenElement(59, "span");
        __builder.AddAttribute(60, "class", "calsalor-nav-label");
        __builder.AddContent(61, (string)L["Nav.LogoRates"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(62, "\n            ");
        // AuthorizeView reads the cascaded authentication state and renders Authorized only for
        // users in the Admin role. No NotAuthorized content is given, so for other users the list
        // ends after the previous item, without the divider.
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Authorization.AuthorizeView>(63);
        __builder.AddComponentParameter(64, "Roles", "Admin");
        // context holds the authentication state but is not used here, because the items below are
        // fixed.
        __builder.AddAttribute(65, "Authorized", (Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.Authorization.AuthenticationState>)((context) => (__builder2) =>
        {
            // The divider is inside the Authorized content, so it appears only together with the
            // admin items.
            __builder2.AddMarkupContent(66, "<li class=\"calsalor-nav-divider\"></li>\n                    ");
            __builder2.OpenElement(67, "li");
            // Calls inside this fragment run when AuthorizeView renders it, and they use the same
            // current address as the items above.
            __builder2.AddAttribute(68, "class", NavItemClass("kurulum"));
            __builder2.OpenElement(69, "a");
            __builder2.AddAttribute(70, "href", "/kurulum");
            __builder2.AddAttribute(71, "class", "calsalor-nav-link");
            __builder2.AddAttribute(72, "onclick", "calsalorDrawer.onNavClick()");
            __builder2.AddMarkupContent(73, "<i class=\"ti ti-wand calsalor-nav-icon\"></i>\n                            ");
            __builder2.OpenElement(74, "span");
            __builder2.AddAttribute(75, "class", "calsalor-nav-label");
            __builder2.AddContent(76, (string)L["Nav.Setup"]);
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(77, "\n                    ");
            __builder2.OpenElement(78, "li");
            __builder2.AddAttribute(79, "class", NavItemClass("ayarlar"));
            __builder2.OpenElement(80, "a");
            __builder2.AddAttribute(81, "href", "/ayarlar");
            __builder2.AddAttribute(82, "class", "calsalor-nav-link");
            __builder2.AddAttribute(83, "onclick", "calsalorDrawer.onNavClick()");
            __builder2.AddMarkupContent(84, "<i class=\"ti ti-settings calsalor-nav-icon\"></i>\n                            ");
            __builder2.OpenElement(85, "span");
            __builder2.AddAttribute(86, "class", "calsalor-nav-label");
            __builder2.AddContent(87, (string)L["Nav.Settings"]);
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(88, "\n                    ");
            __builder2.OpenElement(89, "li");
            __builder2.AddAttribute(90, "class", NavItemClass("service"));
            __builder2.OpenElement(91, "a");
            __builder2.AddAttribute(92, "href", "/kurulum");
            __builder2.AddAttribute(93, "class", "calsalor-nav-link");
            __builder2.AddAttribute(94, "onclick", "calsalorDrawer.onNavClick()");
            __builder2.AddMarkupContent(95, "<i class=\"ti ti-server calsalor-nav-icon\"></i>\n                            ");
            __builder2.OpenElement(96, "span");
            __builder2.AddAttribute(97, "class", "calsalor-nav-label");
            __builder2.AddContent(98, (string)L["Nav.Service"]);
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(99, "\n                    ");
            __builder2.OpenElement(100, "li");
            __builder2.AddAttribute(101, "class", NavItemClass("guncelleme"));
            __builder2.OpenElement(102, "a");
            __builder2.AddAttribute(103, "href", "/guncelleme");
            __builder2.AddAttribute(104, "class", "calsalor-nav-link");
            __builder2.AddAttribute(105, "onclick", "calsalorDrawer.onNavClick()");
            __builder2.AddMarkupContent(106, "<i class=\"ti ti-refresh calsalor-nav-icon\"></i>\n                            ");
            __builder2.OpenElement(107, "span");
            __builder2.AddAttribute(108, "class", "calsalor-nav-label");
            __builder2.AddContent(109, (string)L["Nav.Update"]);
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(110, "\n                    ");
            __builder2.OpenElement(111, "li");
            // "logs" and "log-dosyalari" share the letters "log", but neither is a prefix of the
            // other, so each lights only on its own paths, and a page at "logo-kurlar" matches
            // neither.
            __builder2.AddAttribute(112, "class", NavItemClass("logs"));
            __builder2.OpenElement(113, "a");
            __builder2.AddAttribute(114, "href", "/logs");
            __builder2.AddAttribute(115, "class", "calsalor-nav-link");
            __builder2.AddAttribute(116, "onclick", "calsalorDrawer.onNavClick()");
            __builder2.AddMarkupContent(117, "<i class=\"ti ti-list calsalor-nav-icon\"></i>\n                            ");
            __builder2.OpenElement(118, "span");
            __builder2.AddAttribute(119, "class", "calsalor-nav-label");
            __builder2.AddContent(120, (string)L["Nav.Logs"]);
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(121, "\n                    ");
            __builder2.OpenElement(122, "li");
            __builder2.AddAttribute(123, "class", NavItemClass("log-dosyalari"));
            __builder2.OpenElement(124, "a");
            __builder2.AddAttribute(125, "href", "/log-dosyalari");
            __builder2.AddAttribute(126, "class", "calsalor-nav-link");
            __builder2.AddAttribute(127, "onclick", "calsalorDrawer.onNavClick()");
            __builder2.AddMarkupContent(128, "<i class=\"ti ti-file-text calsalor-nav-icon\"></i>\n                            ");
            __builder2.OpenElement(129, "span");
            __builder2.AddAttribute(130, "class", "calsalor-nav-label");
            __builder2.AddContent(131, (string)L["Nav.LogFiles"]);
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(132, "\n                    ");
            __builder2.OpenElement(133, "li");
            __builder2.AddAttribute(134, "class", NavItemClass("users"));
            __builder2.OpenElement(135, "a");
            __builder2.AddAttribute(136, "href", "/users");
            __builder2.AddAttribute(137, "class", "calsalor-nav-link");
            __builder2.AddAttribute(138, "onclick", "calsalorDrawer.onNavClick()");
            __builder2.AddMarkupContent(139, "<i class=\"ti ti-users calsalor-nav-icon\"></i>\n                            ");
            __builder2.OpenElement(140, "span");
            __builder2.AddAttribute(141, "class", "calsalor-nav-label");
            __builder2.AddContent(142, (string)L["Nav.Users"]);
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
        }));
        // Closes the AuthorizeView. The three element closes that follow end the list, the nav and
        // the aside, in that order.
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
