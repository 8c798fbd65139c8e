using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Erp.Ajan.Guncelleme;

public static class AjanGuncelleyiciKaydi
{
    /// <summary>
    /// Ajanın güncelleyici parçalarını kaydeder: seçenekler ve ayar dosyası yazıcısı. Ürünün
    /// uyarlayıcıları (kurulum kaydı, elle anahtar, ek alanlar) önceden kaydedilmiş olmalıdır.
    /// <paramref name="hazir"/> ise (kurulum tamam) açılışta ayar dosyası bir kez yazılır; böylece
    /// güncelleyici kurulu sürümü ve güncel vekili görür.
    /// </summary>
    public static IServiceCollection AddAjanGuncelleyici(this IServiceCollection services, AjanSecenekleri secenekler, bool hazir)
    {
        services.TryAddSingleton(secenekler);
        services.TryAddSingleton<GuncelleyiciAyarYazici>();
        if (hazir)
            services.AddHostedService<AcilistaYaz>();
        return services;
    }

    /// <summary>Açılışta bir kez yazar; başlatmayı geciktirmez, hata servisi durdurmaz.</summary>
    private sealed class AcilistaYaz : BackgroundService
    {
        private readonly GuncelleyiciAyarYazici _y;
        private readonly ILogger<AcilistaYaz> _log;

        public AcilistaYaz(GuncelleyiciAyarYazici y, ILogger<AcilistaYaz> log)
        {
            _y = y;
            _log = log;
        }

        protected override async Task ExecuteAsync(CancellationToken ct)
        {
            try { await _y.YazAsync(ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogWarning(ex, "Güncelleyici ayar dosyası açılışta yazılamadı");
            }
        }
    }
}
