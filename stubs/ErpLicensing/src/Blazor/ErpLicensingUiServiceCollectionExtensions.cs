// Stand-in for the maker's licensing client UI (Erp.Licensing.Client.Blazor): registers what the
// <CevrimdisiLisans/> component needs, keeping anything the host registered first.
using Erp.Licensing.Client.Gate;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace Erp.Licensing.Client.Blazor;

public static class ErpLicensingUiServiceCollectionExtensions
{
    public static IServiceCollection AddErpLicensingUi(this IServiceCollection services)
    {
        services.TryAddSingleton(new ErpLicensingOptions());
        services.TryAddSingleton<IOfflineStore>(sp => new FileOfflineStore(
            sp.GetRequiredService<ErpLicensingOptions>(), sp.GetService<ILogger<FileOfflineStore>>()));
        return services;
    }
}
