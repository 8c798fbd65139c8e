/*
 * Maps the cookie login, logout, password-change and local recovery POST endpoints, and adds an
 * authorization requirement that lets Blazor hub traffic through. Login loads the user and checks
 * in this order: active state, then lock, then password. It records the outcome before signing in
 * with claims that MustChangePasswordMiddleware and CookieAuthEvents later read. Password change
 * re-issues the cookie with must_change_password set to "false", so the middleware stops
 * redirecting without a fresh login. Recovery hands validation and the account update to Kurtarma
 * and logs both a failed and a completed update.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using TcmbKur.App.Resources;
using TcmbKur.Core.Security;
using TcmbKur.App.Security;
using Serilog;

namespace TcmbKur.App.Auth;

/// <summary>
/// Cookie oturum uçları. Girişte 5 hatalı denemede 15 dk kilit uygulanır;
/// kilit süresince girilen parola doğru olsa da olmasa da reddedilir.
/// </summary>
public static class AuthEndpoints
{
    /// <summary>
    /// Returns the same app so the registration can be chained in startup.
    /// </summary>
    public static WebApplication MapAuthEndpoints(this WebApplication app)
    {
        app.MapPost("/auth/login", async (HttpContext ctx) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            // Only the username is trimmed; the password is used exactly as typed, including any
            // spaces.
            var username = form["username"].ToString().Trim();
            var password = form["password"].ToString();
            var returnUrl = form["returnUrl"].ToString();

            var users = ctx.RequestServices.GetRequiredService<AppUserRepository>();
            var user = users.GetByUsername(username);

            // Unknown and inactive users get the same error=1 as a wrong password and do not touch
            // any counter.
            if (user == null || !user.IsActive)
                return Results.Redirect("/login?error=1");

            // The lock is checked before the password. During a lock even a correct password is
            // rejected, and the failure counter is not increased.
            if (user.LockedUntilUtc.HasValue && user.LockedUntilUtc.Value > DateTime.UtcNow)
                return Results.Redirect("/login?error=locked");

            if (!PasswordHasher.Verify(user.PasswordHash, password))
            {
                // On the fifth consecutive failure this call also sets the 15-minute lock, so the
                // sixth attempt hits the check above.
                users.RecordFailedLogin(user.Id);
                return Results.Redirect("/login?error=1");
            }

            // The counter and lock are cleared before the cookie is issued, and LastLoginUtc is
            // set, which ends the IlkGirisMi first-setup state.
            users.RecordSuccessfulLogin(user.Id);

            // bool.ToString gives "True", so it is lowercased to the exact "true" that
            // MustChangePasswordMiddleware compares against.
            var claims = new List<Claim>
            {
                new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()),
                new Claim(ClaimTypes.Name, user.Username),
                new Claim(ClaimTypes.Role, user.Role),
                new Claim("must_change_password", user.MustChangePassword.ToString().ToLowerInvariant()),
            };
            var identity = new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme);
            var principal = new ClaimsPrincipal(identity);
            await ctx.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, principal);

            // A forced change ignores returnUrl and sends the user straight to the change form.
            if (user.MustChangePassword)
                return Results.Redirect("/change-password?required=1");

            // SafeLocal turns anything that is not a single-slash local path, such as "//host" or
            // an absolute URL, into "/".
            return Results.Redirect(SafeLocal(returnUrl));
        })
        .AllowAnonymous()
        .AntiforgeryZorunlu();

        app.MapPost("/auth/logout", async (HttpContext ctx) =>
        {
            await ctx.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            return Results.Redirect("/login");
        })
        .RequireAuthorization()
        .AntiforgeryZorunlu();

        app.MapPost("/auth/change-password", async (HttpContext ctx) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            var currentPassword = form["currentPassword"].ToString();
            var newPassword = form["newPassword"].ToString();
            var confirmPassword = form["confirmPassword"].ToString();

            var users = ctx.RequestServices.GetRequiredService<AppUserRepository>();
            // The name comes from the cookie, and the row is re-read so the current hash and flags
            // are used rather than the values in the claims.
            var username = ctx.User.Identity?.Name;
            if (string.IsNullOrEmpty(username))
                return Results.Redirect("/login");

            var user = users.GetByUsername(username);
            if (user == null)
                return Results.Redirect("/login");

            // The current password is required even on a forced change; for a seeded account that
            // is the initial password.
            if (!PasswordHasher.Verify(user.PasswordHash, currentPassword))
                return Results.Redirect("/change-password?error=1");

            // An empty new password fails the length check. The minimum is the same
            // Kurtarma.EnAzParolaUzunlugu that account recovery uses.
            if (newPassword != confirmPassword || newPassword.Length < Kurtarma.EnAzParolaUzunlugu)
                return Results.Redirect("/change-password?error=policy");

            // Passing false clears MustChangePassword in the database to match the new claim
            // issued below.
            users.UpdatePassword(user.Id, PasswordHasher.Hash(newPassword), false);

            var claims = new List<Claim>
            {
                new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()),
                new Claim(ClaimTypes.Name, user.Username),
                new Claim(ClaimTypes.Role, user.Role),
                new Claim("must_change_password", "false"),
            };
            var identity = new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme);
            var principal = new ClaimsPrincipal(identity);
            // Signing in again replaces the cookie, so the old must_change_password=true claim
            // stops reaching the middleware.
            await ctx.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, principal);

            return Results.Redirect("/?changed=1");
        })
        .RequireAuthorization()
        .AntiforgeryZorunlu();

        // Hesap kurtarma ucu: /kurtarma formundan gelen parolayı Kurtarma.Uygula ile işler.
        // Anonimdir, yalnız yerel bağlantıdan kabul edilir ve CSRF korumalıdır.
        app.MapPost("/auth/kurtarma", async (HttpContext ctx) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            // A blank or whitespace username falls back to Kurtarma.VarsayilanKullanici.
            var kullanici = Kurtarma.KullaniciAdi(form["kullanici"].ToString());
            var parola = form["parola"].ToString();
            var tekrar = form["tekrar"].ToString();

            // The returned code ("bos", "kisa" or "eslesmiyor") is passed unchanged into the query
            // string for the form to display.
            var sorun = Kurtarma.ParolaSorunu(parola, tekrar);
            if (sorun != null)
                return Results.Redirect("/kurtarma?hata=" + sorun);

            try
            {
                var users = ctx.RequestServices.GetRequiredService<AppUserRepository>();
                // Uygula creates the account or resets its password, activation, role and lock;
                // its returned message is not used here.
                Kurtarma.Uygula(users, kullanici, parola);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Kurtarma: hesap kurtarilamadi ({Kullanici})", kullanici);
                return Results.Redirect("/kurtarma?hata=sunucu");
            }

            Log.Warning("Kurtarma: {Kullanici} hesabi sunucu konsolundan kurtarildi", kullanici);

            return Results.Redirect("/login?kurtarildi=1");
        })
        .AllowAnonymous()
        .YalnizYerel()
        .AntiforgeryZorunlu()
        ;

        return app;
    }

    // Açık yönlendirme (open redirect) koruması: yalnız yerel göreli yol — örn. /export/excel/statement?x=1.
    private static string SafeLocal(string? url) =>
        !string.IsNullOrEmpty(url) && url.StartsWith('/') && !url.StartsWith("//") && !url.Contains('\\')
            ? url!
            : "/";
}

/// <summary>
/// Oturum açmış kullanıcıya ya da "/_blazor" hub yolundaki isteğe izin veren
/// yetkilendirme gereksinimi.
/// </summary>
public sealed class BlazorHubAllowRequirement : IAuthorizationRequirement { }

/// <summary>
/// Succeeds for any authenticated user. Otherwise it succeeds only when the request path is under
/// /_blazor, and it never calls Fail, so other handlers can still satisfy the policy.
/// </summary>
public sealed class BlazorHubAllowHandler : AuthorizationHandler<BlazorHubAllowRequirement>
{
    protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, BlazorHubAllowRequirement requirement)
    {
        if (context.User.Identity?.IsAuthenticated ?? false)
        {
            context.Succeed(requirement);
            return Task.CompletedTask;
        }

        // The resource is an HttpContext or an Endpoint depending on where authorization runs; if
        // neither yields a context, the requirement stays unmet.
        var httpContext = context.Resource as HttpContext
            ?? ((context.Resource as Endpoint)?.Metadata.GetMetadata<HttpContext>());
        // StartsWithSegments matches "/_blazor" and "/_blazor/negotiate" but not "/_blazorx".
        if (httpContext != null && httpContext.Request.Path.StartsWithSegments("/_blazor"))
            context.Succeed(requirement);
        return Task.CompletedTask;
    }
}
