/*
 * Renders panel pages with bUnit over the application's own services. The Uygulama fixture's
 * provider is used as a fallback through a scope created per test and disposed with the bUnit
 * context. One test resets an inactive admin's password on the Users page and checks the stored
 * hash. The other drives the folder picker with the events a browser sends for a double click.
 */
using Bunit;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using TcmbKur.App.Auth;
using TcmbKur.App.Components.Pages;
using TcmbKur.App.Components.Shared;
using TcmbKur.Core.Domain;
using TcmbKur.Core.Security;

namespace TcmbKur.App.Tests;

/// <summary>Panel sayfaları, programın kendi hizmetleriyle (bUnit).</summary>
[Collection("uygulama")]
public sealed class SayfaTests : BunitContext, IClassFixture<Uygulama>
{
    private readonly IServiceScope _kapsam;

    public SayfaTests(Uygulama u)
    {
        // Loose mode lets components call JS interop without each call being set up in advance.
        JSInterop.Mode = JSRuntimeMode.Loose;
        _kapsam = u.Services.CreateScope();
        // Services not registered in the bUnit context resolve from this scope, so pages use the
        // real repositories.
        Services.AddFallbackServiceProvider(_kapsam.ServiceProvider);
    }

    [Fact]
    public void Pasif_yoneticinin_parolasi_tek_etkin_yonetici_varken_de_degisir()
    {
        var depo = _kapsam.ServiceProvider.GetRequiredService<AppUserRepository>();
        var pasif = new AppUser
        {
            Id = Guid.NewGuid(), Username = "pasif", PasswordHash = PasswordHasher.Hash("Eski.Parola1"), Role = "Admin",
            IsActive = false, CreatedUtc = DateTime.UtcNow,
        };
        depo.Insert(pasif);
        // Renders as an authorized user in the Admin role.
        AddAuthorization().SetAuthorized("admin").SetRoles("Admin");

        var c = Render<Users>();
        // Retries until the inactive user's row and its outline-secondary button have rendered,
        // then clicks that button.
        c.WaitForAssertion(() => c.Find("tr:contains('pasif') button.btn-outline-secondary").Click());
        c.Find(".row.g-3 input.font-monospace").Change("Yeni.Parola1");
        // Clicks the last primary button, which is expected to save the new password.
        c.FindAll("button.btn-primary").Last().Click();

        // Reads the user back through the repository and verifies the new password against the
        // stored hash.
        Assert.True(PasswordHasher.Verify(depo.GetById(pasif.Id)!.PasswordHash, "Yeni.Parola1"));
    }

    [Fact]
    public void Klasor_secicide_alt_klasore_cift_tiklama_o_klasoru_secer()
    {
        var kok = Directory.CreateTempSubdirectory("secici-").FullName;
        Directory.CreateDirectory(Path.Combine(kok, "a", "x"));
        Directory.CreateDirectory(Path.Combine(kok, "b"));
        string? secilen = null;
        var c = Render<CalsalorFolderPicker>(p => p.Add(x => x.Open, true).Add(x => x.BaslangicYolu, kok)
            .Add(x => x.OnSelected, y => secilen = y));

        // Tarayıcı çift tıklamayı iki tıklama ve bir dblclick olarak verir; ilki klasörü açtığından
        // sonrakiler aynı yerdeki yeni satıra düşer.
        c.Find(".list-group button").Click(new MouseEventArgs { Detail = 1 });
        c.Find(".list-group button").Click(new MouseEventArgs { Detail = 2 });
        c.Find(".list-group button").DoubleClick();

        Assert.Equal(Path.Combine(kok, "a"), secilen);
    }

    protected override void Dispose(bool disposing)
    {
        // The scope is disposed before the bUnit context is torn down.
        _kapsam.Dispose();
        base.Dispose(disposing);
    }
}
