using Erp.Licensing.Client;
using Erp.Licensing.Client.Blazor;
using Erp.Licensing.Client.Gate;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using TcmbKur.App.Config;

namespace TcmbKur.App.Lisans;

/// <summary>
/// Çevrimdışı lisans yüzeyinin hizmet kaydı: lisans seçenekleri, bildiren çevrimdışı depo
/// (<see cref="BildirenCevrimdisiDepo"/>; hem <see cref="IOfflineStore"/> hem <see cref="ICevrimdisiLisansOlaylari"/>
/// olarak aynı tekil örnek) ve lisans arayüzü.
/// </summary>
public static class CevrimdisiLisansYuzeyi
{
    public static IServiceCollection CevrimdisiLisansYuzeyiEkle(this IServiceCollection services,
        IConfiguration cfg)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(cfg);

        // TryAdd keeps any earlier registration, so calling this twice adds nothing new.
        services.TryAddSingleton(_ => Secenekler(cfg));

        // The FileOfflineStore logger is optional (GetService may return null); the decorator's
        // own logger is required.
        services.TryAddSingleton(sp => new BildirenCevrimdisiDepo(
            new FileOfflineStore(sp.GetRequiredService<ErpLicensingOptions>(),
                sp.GetService<Microsoft.Extensions.Logging.ILogger<FileOfflineStore>>()),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<BildirenCevrimdisiDepo>>()));
        // Both interfaces resolve to the same singleton, so writes through IOfflineStore raise
        // events seen by ICevrimdisiLisansOlaylari subscribers.
        services.TryAddSingleton<IOfflineStore>(sp => sp.GetRequiredService<BildirenCevrimdisiDepo>());
        services.TryAddSingleton<ICevrimdisiLisansOlaylari>(sp => sp.GetRequiredService<BildirenCevrimdisiDepo>());

        services.AddErpLicensingUi();

        return services;
    }

    /// <summary>
    /// "ErpLicensing" bölümünü <see cref="ErpLicensingOptions"/>'a bağlar; boş ürün kodu ve modül listesi
    /// varsayılanla doldurulur, sürüm uygulama sürümüne ayarlanır ve ApiKey temizlenir.
    /// </summary>
    internal static ErpLicensingOptions Secenekler(IConfiguration cfg)
    {
        var secenek = new ErpLicensingOptions();
        cfg.GetSection("ErpLicensing").Bind(secenek);
        if (secenek.ProductCode.Length == 0) secenek.ProductCode = "TCMBKUR";
        if (secenek.RequiredModules.Count == 0) secenek.RequiredModules.Add("TCMBKUR.LOGO.001");
        // The version always comes from the application, overriding anything in config.
        secenek.AppVersion = SurumBilgisi.Surum;
        // ApiKey is always cleared, whatever the "ErpLicensing" section supplies.
        secenek.ApiKey = "";
        return secenek;
    }
}
