using TcmbKur.App.Auth;

namespace TcmbKur.App.Security;

/// <summary>Yalnız-yerel istek kapısı: <see cref="Kurtarma.YerelMi"/> ile yerel olmayan istekleri reddeder.
/// Ham uçlarda <see cref="AntiforgeryKapisi"/> ile yan yana kullanılır.</summary>
public static class YerelKapisi
{
    /// <summary>
    /// The check runs as an endpoint filter, after routing and before the handler.
    /// </summary>
    public static RouteHandlerBuilder YalnizYerel(this RouteHandlerBuilder uc) =>
        uc.AddEndpointFilter(async (ctx, next) =>
        {
            var http = ctx.HttpContext;
            // İletilme izi de denetlenir: ters vekil/tünel arkasından gelen istek loopback görünse de yerel sayılmaz.
            // Ret yanıtı NotFound'dur (401/403 değil).
            if (!Kurtarma.YerelMi(http.Connection.RemoteIpAddress, Kurtarma.IletilmeIzi(http.Request.Headers)))
            {
                // The remote address is logged so rejected non-local calls show up among warnings.
                Serilog.Log.Warning("Kurtarma: yerel olmayan istek reddedildi ({Adres})", http.Connection.RemoteIpAddress);
                return Results.NotFound();
            }
            return await next(ctx);
        });
}
