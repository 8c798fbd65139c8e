using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Calsalor.Blazor;

/// <summary>Marka: favicon adresi ve birincil renk.</summary>
public sealed class CalsalorMarka
{
    public string? FaviconUrl { get; set; }
    public string? PrimaryRenk { get; set; }
}

/// <summary>Tek, sabit markalı bağlam.</summary>
public sealed class CalsalorMarkaBaglami(CalsalorMarka marka) : ICalsalorMarkaBaglami
{
    public CalsalorMarka Aktif { get; } = marka;
    public string UrunAdi(string urun) => urun;
}

public static class CalsalorMarkaServisleri
{
    /// <summary>ICalsalorMarkaBaglami'nı kaydeder; marka verilmezse boş marka (favicon/renk yok).</summary>
    public static IServiceCollection AddCalsalorMarka(this IServiceCollection services, CalsalorMarka? marka = null)
    {
        services.TryAddSingleton<ICalsalorMarkaBaglami>(new CalsalorMarkaBaglami(marka ?? new CalsalorMarka()));
        return services;
    }
}

public static partial class CalsalorMarkaBasiCss
{
    /// <summary>Birincil renk için :root değişkenleri; renk #rgb / #rrggbb değilse null.</summary>
    public static string? Uret(string? renk)
    {
        var r = renk?.Trim();
        if (r is null || !Renk().IsMatch(r)) return null;
        return $":root{{--calsalor-primary:{r};--bs-primary:{r};--bs-link-color:{r}}}";
    }

    [GeneratedRegex("^#(?:[0-9a-fA-F]{3}|[0-9a-fA-F]{6})$")]
    private static partial Regex Renk();
}
