/*
 * Builds the main application shell: a sidebar NavMenu, a TopBar, a content area holding the
 * routed page, a footer, and one shared CalsalorConfirm dialog. The page Body sits inside an
 * ErrorBoundary, so a page exception is contained there and shown as a card with a short error ID,
 * a retry button and a link to the logs page, while the shell keeps working. The confirm dialog
 * and the boundary are captured by reference during rendering. The confirm instance is cascaded to
 * pages, and Kurtar uses the boundary to recover.
 */
using System;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using TcmbKur.App.Resources;
using Calsalor.Blazor;

namespace TcmbKur.App.Components.Layout;

public class MainLayout : LayoutComponentBase
{
    [Inject] private ILogger<MainLayout> Log { get; set; } = default!;
    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = default!;
    [Inject] private ICalsalorMarkaBaglami Marka { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;

    /// <summary>
    /// Base URI read once in OnInitialized, before the first render, and cascaded with IsFixed
    /// true, so pages see one value for the layout's lifetime and get no change notifications for
    /// it.
    /// </summary>
    private string _shell = "";
    protected override void OnInitialized() => _shell = Navigation.BaseUri ?? "/";

    /// <summary>
    /// Reference to the CalsalorConfirm rendered at the bottom of the shell. It reaches pages
    /// through a CascadingValue with IsFixed false, so the change from null to the captured
    /// instance is pushed down on a later render.
    /// </summary>
    private CalsalorConfirm _confirm = default!;
    private ErrorBoundary? _sinir;
    /// <summary>
    /// These two fields remember the last exception shown and the ID given to it, so repeated
    /// renders of the error card keep one stable ID.
    /// </summary>
    private Exception? _sonHata;
    private string _hataKimlik = "";

    /// <summary>Bir alt sayfada fırlayan istisna, TÜM devreyi (arayüzü)
    /// öldürüyordu. Sınır şimdi onu sayfa içine hapseder ve aygıt AYAKTA
    /// kalır; kullanıcı rota değiştirdiğinde ya da Yenile'ye bastığında
    /// sayfa yeniden kurulur ve düzelir. Hata günlüğe düşer; yüzeye yalnız
    /// ayıklama gereken kimlik çıkar, ham ileti DEĞİL (sızıntıya kapalı).</summary>
    private string HataKimligi(Exception hata)
    {
        // ErrorContent is rendered again on each render of the boundary, so this runs many times
        // for one failure. Comparing by reference gives each exception instance one ID and one log
        // entry. A different exception object gets a new ID even when its message is the same.
        if (!ReferenceEquals(hata, _sonHata))
        {
            _sonHata = hata;
            // The "N" format yields 32 hex digits without hyphens. Taking the first 8 and
            // upper-casing gives a short ID in the form A1B2C3D4, which the card shows and the log
            // entry repeats, so the two can be matched.
            _hataKimlik = Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
            Log.LogError(hata, "Arayüz hata sınırı yakaladı (kimlik {Kimlik}). Devre AYAKTA kaldı.", _hataKimlik);
        }
        return _hataKimlik;
    }

    /// <summary>
    /// Clearing _sonHata first means that if the rebuilt page throws again, even the same exception
    /// instance, a fresh ID is made and logged. The null-conditional call covers a boundary
    /// reference that has not been captured yet.
    /// </summary>
    private void Kurtar()
    {
        _sonHata = null;      // sınırı temiz bir durumda yeniden kur
        _sinir?.Recover();    // alt ağacı yeniden oluştur → sayfa tazelenir
    }

    /// <summary>
    /// Limited to the first render because calling StateHasChanged after every render would cause
    /// another render, and so another call, without end.
    /// </summary>
    protected override void OnAfterRender(bool firstRender)
    {
        // The CascadingValue was built before CalsalorConfirm existed, so it first passed null. One
        // more render pushes the captured instance down. Pages still see null during their own
        // first render.
        if (firstRender) StateHasChanged();
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "calsalor-shell");
        // NavMenu, TopBar and the footer lie outside the ErrorBoundary, so an exception from them
        // is not caught by this boundary.
        __builder.OpenComponent<TcmbKur.App.Components.Layout.NavMenu>(2);
        __builder.CloseComponent();
        // The onclick is a plain string, so it runs in the browser, not as a Blazor event. It
        // needs the calsalorDrawer script on the page.
        __builder.AddMarkupContent(3, "\r\n    <div class=\"calsalor-scrim\" id=\"calsalorScrim\" onclick=\"calsalorDrawer.closeOverlay()\"></div>\r\n    ");
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "calsalor-main-wrap");
        __builder.OpenComponent<TcmbKur.App.Components.Layout.TopBar>(6);
        __builder.CloseComponent();
        __builder.AddMarkupContent(7, "\r\n        ");
        __builder.OpenElement(8, "main");
        __builder.AddAttribute(9, "class", "calsalor-content");
        __builder.OpenElement(10, "div");
        __builder.AddAttribute(11, "class", "calsalor-content__inner");
        __builder.OpenComponent<CascadingValue<CalsalorConfirm>>(12);
        __builder.AddComponentParameter(13, "Value", _confirm);
        __builder.AddComponentParameter(14, "IsFixed", false);
        __builder.AddComponentParameter(15, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.OpenComponent<Microsoft.AspNetCore.Components.Web.ErrorBoundary>(16);
            __builder2.AddAttribute(17, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
            {
                // The shell string is cascaded inside the boundary, so when Recover rebuilds the
                // child content, pages receive the same value again.
                __builder3.OpenComponent<CascadingValue<string>>(72);
                __builder3.AddComponentParameter(73, "Value", _shell);
                __builder3.AddComponentParameter(74, "IsFixed", true);
                __builder3.AddComponentParameter(75, "ChildContent", Body);
                __builder3.CloseComponent();
            }));
            __builder2.AddAttribute(19, "ErrorContent", (Microsoft.AspNetCore.Components.RenderFragment<System.Exception>)((hata) => (__builder3) =>
            {
                __builder3.OpenElement(20, "div");
                __builder3.AddAttribute(21, "class", "card border-danger-subtle shadow-sm my-4");
                __builder3.AddAttribute(22, "role", "alert");
                __builder3.OpenElement(23, "div");
                __builder3.AddAttribute(24, "class", "card-body d-flex align-items-start gap-3");
                __builder3.AddMarkupContent(25, "<i class=\"bi bi-exclamation-octagon text-danger fs-3 lh-1\"></i>\r\n                                    ");
                __builder3.OpenElement(26, "div");
                __builder3.AddAttribute(27, "class", "flex-grow-1");
                __builder3.OpenElement(28, "h5");
                __builder3.AddAttribute(29, "class", "card-title fw-semibold mb-2");
                __builder3.AddContent(30, (string)L["Error.Boundary.Title"]);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(31, "\r\n                                        ");
                __builder3.OpenElement(32, "p");
                __builder3.AddAttribute(33, "class", "text-body-secondary small mb-3");
                __builder3.AddContent(34, (string)L["Error.Boundary.Hint"]);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(35, "\r\n                                        ");
                __builder3.OpenElement(36, "p");
                __builder3.AddAttribute(37, "class", "small mb-3");
                __builder3.OpenElement(38, "span");
                __builder3.AddAttribute(39, "class", "text-body-secondary");
                __builder3.AddContent(40, (string)L["Error.Boundary.Id"]);
                __builder3.AddContent(41, ":");
                __builder3.CloseElement();
                __builder3.AddMarkupContent(42, "\r\n                                            ");
                __builder3.OpenElement(43, "code");
                __builder3.AddAttribute(44, "class", "user-select-all ms-1");
                __builder3.AddContent(45, HataKimligi(hata));
                __builder3.CloseElement();
                __builder3.CloseElement();
                __builder3.AddMarkupContent(46, "\r\n                                        ");
                __builder3.OpenElement(47, "div");
                __builder3.AddAttribute(48, "class", "d-flex flex-wrap gap-2");
                __builder3.OpenElement(49, "button");
                __builder3.AddAttribute(50, "type", "button");
                __builder3.AddAttribute(51, "class", "btn btn-primary btn-sm");
                // Retry runs Kurtar as a Blazor event, so the layout re-renders afterwards and the
                // boundary draws its child content in place of the card.
                __builder3.AddAttribute(52, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Kurtar));
                __builder3.AddMarkupContent(53, "<i class=\"bi bi-arrow-clockwise me-1\"></i>");
                __builder3.AddContent(54, (string)L["Common.Retry"]);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(55, "\r\n                                            ");
                __builder3.OpenElement(56, "a");
                __builder3.AddAttribute(57, "class", "btn btn-outline-secondary btn-sm");
                // A plain anchor that leaves the failed page by normal navigation. The same path
                // appears in the Admin part of NavMenu.
                __builder3.AddAttribute(58, "href", "/logs");
                __builder3.AddMarkupContent(59, "<i class=\"bi bi-journal-text me-1\"></i>");
                __builder3.AddContent(60, (string)L["Error.Boundary.Logs"]);
                __builder3.CloseElement();
                __builder3.CloseElement();
                __builder3.CloseElement();
                __builder3.CloseElement();
                __builder3.CloseElement();
            }));
            // Sets _sinir once the boundary instance exists, so _sinir is null only before this
            // subtree first renders.
            __builder2.AddComponentReferenceCapture(61, (__value) =>
            {
                _sinir = (ErrorBoundary)__value;
            });
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(62, "\r\n        ");
        __builder.OpenElement(63, "footer");
        __builder.AddAttribute(64, "class", "calsalor-footer text-body-secondary small text-center py-2");
        // Added as text content, so it is HTML-encoded rather than inserted as markup.
        __builder.AddContent(65, TcmbKur.App.Config.SurumBilgisi.Kunye);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(66, "\r\n\r\n");
        // Rendered last, outside the shell div, as the one dialog instance for the layout. Its
        // button texts are localized on each render and passed in as parameters.
        __builder.OpenComponent<Calsalor.Blazor.CalsalorConfirm>(67);
        __builder.AddComponentParameter(68, "L_Confirm", (string)L["Common.Confirm"]);
        __builder.AddComponentParameter(69, "L_Yes", (string)L["Common.Yes"]);
        __builder.AddComponentParameter(70, "L_Cancel", (string)L["Common.Cancel"]);
        __builder.AddComponentReferenceCapture(71, (__value) =>
        {
            _confirm = (Calsalor.Blazor.CalsalorConfirm)__value;
        });
        __builder.CloseComponent();
    }
}
