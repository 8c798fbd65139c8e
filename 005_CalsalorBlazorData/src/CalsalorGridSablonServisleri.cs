using Microsoft.Extensions.DependencyInjection;

namespace Calsalor.Blazor.Data;

public static class CalsalorGridSablonServisleri
{
    /// <summary>Görünüm şablonu deposunu SQL olarak kaydeder. <paramref name="onek"/>
    /// paketin table prefix'i olmalı (büyük harf, ör. "CALSALOR"), denetlenerek tabloya
    /// yerleşir. Kullanıcı bağlamdaki AuthenticationState'ten çözülür — deponun
    /// bütün kaynağı.</summary>
    public static IServiceCollection AddCalsalorSqlGridSablonDeposu(
        this IServiceCollection services, Func<IServiceProvider, string> baglanti, string onek)
    {
        // Validates the prefix at registration so a bad value fails at startup, not on first
        // resolution of the service.
        CalsalorSqlGridSablonDeposu.TabloAdi(onek); // önek fabrika kurulduğunda değil şimdi denetlenir
        services.AddScoped<ICalsalorGridSablonDeposu>(sp =>
        {
            // GetService returns null where no authentication provider is registered; the store
            // then sees every user as anonymous.
            var auth = sp.GetService<Microsoft.AspNetCore.Components.Authorization.AuthenticationStateProvider>();
            return new CalsalorSqlGridSablonDeposu(() => baglanti(sp), onek, async ct =>
            {
                if (auth is null)
                {
                    return null;
                }
                var durum = await auth.GetAuthenticationStateAsync();
                var kul = durum.User;
                return kul.Identity?.IsAuthenticated == true
                    ? kul.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? kul.Identity.Name
                    : null;
            });
        });
        return services;
    }
}
