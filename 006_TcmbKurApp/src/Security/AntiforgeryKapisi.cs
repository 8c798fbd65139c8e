using Microsoft.AspNetCore.Antiforgery;

namespace TcmbKur.App.Security;

/// <summary>
/// Ham (minimal-API) uçlar için antiforgery kapısı. Blazor bileşenleri anti-CSRF'i
/// <c>&lt;form&gt;</c> üzerinden zaten alır;
/// yalnız <c>fetch</c>/<c>HttpClient</c> ile POST atan ham uçlarda açıkça gerekir.
/// </summary>
public static class AntiforgeryKapisi
{
    public const string RedMesaji = "Antiforgery belirteci eksik veya geçersiz.";

    public static RouteHandlerBuilder AntiforgeryZorunlu(this RouteHandlerBuilder uc)
    {
        // This metadata lets the antiforgery middleware validate first and set
        // IAntiforgeryValidationFeature, which the filter below reuses.
        uc.WithMetadata(new RequireAntiforgeryTokenAttribute());
        uc.AddEndpointFilter(async (ctx, next) =>
        {
            var http = ctx.HttpContext;
            // Middleware önceden doğruladıysa onun sonucu kullanılır; yoksa istek burada doğrulanır.
            var oncedenDogrulandi = http.Features.Get<IAntiforgeryValidationFeature>();
            bool gecerli = oncedenDogrulandi is not null
                ? oncedenDogrulandi.IsValid
                : await http.RequestServices.GetRequiredService<IAntiforgery>().IsRequestValidAsync(http);
            // A missing or invalid token ends the request with 400 text, and the route handler
            // never runs.
            if (!gecerli)
                return Results.Text(RedMesaji, statusCode: StatusCodes.Status400BadRequest);
            return await next(ctx);
        });
        return uc;
    }
}
