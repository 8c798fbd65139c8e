// Stand-in for the maker's licensing client (Erp.Licensing.Client): service registration. The
// gate and the enrollment client it registers stand in for a licence server and always refuse.
using Erp.Licensing.Client.Gate;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Erp.Licensing.Client;

public static class ErpLicensingServiceCollectionExtensions
{
    public static IServiceCollection AddErpLicensing(this IServiceCollection services, Action<ErpLicensingOptions> ayarla)
    {
        var o = new ErpLicensingOptions();
        ayarla(o);
        return services.AddErpLicensing(o);
    }

    /// <summary>Kapı ilk çözümlemede seçenekleri denetler; hata varsa çözümleme istisna verir.</summary>
    public static IServiceCollection AddErpLicensing(this IServiceCollection services, ErpLicensingOptions secenekler)
    {
        services.TryAddSingleton(secenekler);
        services.TryAddSingleton<IOfflineStore>(sp => new FileOfflineStore(secenekler, sp.GetService<ILogger<FileOfflineStore>>()));
        services.TryAddSingleton<ILicenseGate>(sp =>
        {
            var hatalar = secenekler.Hatalar();
            if (hatalar.Count > 0)
                throw new InvalidOperationException(string.Join(" ", hatalar));
            return new SunucusuzLisansKapisi(secenekler, sp.GetService<TimeProvider>() ?? TimeProvider.System,
                sp.GetService<ILogger<SunucusuzLisansKapisi>>() ?? NullLogger<SunucusuzLisansKapisi>.Instance);
        });
        services.TryAddSingleton<IInstallationEnrollmentClient>(sp => new SunucusuzKayitIstemcisi(secenekler,
            sp.GetService<ILogger<SunucusuzKayitIstemcisi>>() ?? NullLogger<SunucusuzKayitIstemcisi>.Instance));
        return services;
    }
}
