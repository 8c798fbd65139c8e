/*
 * Code-behind for TopBar that injects navigation, localized strings and the branding context;
 * Blazor assigns them before the component runs, so the null! placeholders are never read.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using TcmbKur.App.Resources;

namespace TcmbKur.App.Components.Layout;

/// <summary>
/// TopBar bileseninin C# arka sinifi — <c>[Inject]</c> property'leri.
/// </summary>
public partial class TopBar
{
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = null!;
    [Inject] private Calsalor.Blazor.ICalsalorMarkaBaglami Marka { get; set; } = null!;
}
