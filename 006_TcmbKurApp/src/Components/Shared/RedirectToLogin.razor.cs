using Microsoft.AspNetCore.Components;

namespace TcmbKur.App.Components.Shared;

/// <summary>
/// Oturumu olmayan kullaniciyi, bulundugu adresi returnUrl olarak
/// tasiyarak giris sayfasina yonlendirir.
/// </summary>
public class RedirectToLogin : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private Calsalor.Blazor.ICalsalorMarkaBaglami Marka { get; set; } = null!;

    protected override void OnInitialized()
    {
        // Only path and query are carried, so returnUrl stays relative. forceLoad makes /login a
        // full page request.
        var donusAdresi = new Uri(Nav.Uri).PathAndQuery;
        Nav.NavigateTo("/login?returnUrl=" + Uri.EscapeDataString(donusAdresi), true);
    }
}
