/*
 * Runs on each request that arrives with the auth cookie and rejects the session when the name
 * claim is missing or the named user is gone or inactive, so deactivating an account takes effect
 * on that user's next request.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;

namespace TcmbKur.App.Auth;

public sealed class CookieAuthEvents : CookieAuthenticationEvents
{
    private readonly AppUserRepository _users;

    public CookieAuthEvents(AppUserRepository users) => _users = users;

    public override async Task ValidatePrincipal(CookieValidatePrincipalContext context)
    {
        var username = context.Principal?.Identity?.Name;
        if (username == null)
        {
            context.RejectPrincipal();
            // Signing out as well as rejecting clears the cookie, so the browser stops sending it.
            await context.HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            return;
        }

        var user = _users.GetByUsername(username);
        if (user == null || !user.IsActive)
        {
            context.RejectPrincipal();
            await context.HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        }
    }
}
