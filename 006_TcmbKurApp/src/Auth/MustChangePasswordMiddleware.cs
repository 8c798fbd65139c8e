/*
 * Forces signed-in users whose cookie carries must_change_password="true" onto /change-password.
 * Requests are let through when their path starts with a listed prefix, ignoring case, or ends in
 * a listed static-file extension. Unauthenticated requests and users without the flag pass
 * straight to the next middleware.
 */
using System.IO;
using Microsoft.AspNetCore.Http;

namespace TcmbKur.App.Auth;

public sealed class MustChangePasswordMiddleware : IMiddleware
{
    /// <summary>
    /// Prefix matching is plain StartsWith, so "/auth/" covers logout and change-password and
    /// "/login" also matches "/loginx".
    /// </summary>
    private static readonly string[] WhitelistPrefixes =
    {
        "/change-password",
        "/auth/",
        "/login",
        "/kurtarma",
        "/_blazor",
        "/_framework",
        "/css",
        "/js",
        "/lib",
        "/health",
        "/set-culture",
        "/favicon",
    };

    private static readonly string[] StaticExtensions =
    {
        ".css", ".js", ".map", ".png", ".jpg", ".jpeg", ".gif", ".svg", ".ico", ".woff", ".woff2", ".ttf", ".eot", ".webp",
    };

    public async Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        if (context.User.Identity?.IsAuthenticated == true)
        {
            var mustChange = context.User.FindFirst("must_change_password")?.Value;
            if (mustChange == "true")
            {
                var path = context.Request.Path.Value ?? "/";
                bool whitelisted = false;

                foreach (var prefix in WhitelistPrefixes)
                {
                    if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        whitelisted = true;
                        break;
                    }
                }

                if (!whitelisted)
                {
                    // Path.GetExtension takes the last dot segment; for example, "/img/logo.PNG"
                    // gives ".PNG", which matches ".png" ignoring case.
                    var ext = Path.GetExtension(path);
                    if (!string.IsNullOrEmpty(ext))
                    {
                        foreach (var staticExt in StaticExtensions)
                        {
                            if (ext.Equals(staticExt, StringComparison.OrdinalIgnoreCase))
                            {
                                whitelisted = true;
                                break;
                            }
                        }
                    }
                }

                if (!whitelisted)
                {
                    // Ends the pipeline with a redirect without calling next.
                    context.Response.Redirect("/change-password");
                    return;
                }
            }
        }

        await next(context);
    }
}
