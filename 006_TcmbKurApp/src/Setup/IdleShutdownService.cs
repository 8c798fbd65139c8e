using Microsoft.Extensions.Hosting;

namespace TcmbKur.App.Setup;

/// <summary>
/// Setup Kestrel süreci için boşta kapanma denetleyicisi: periyodik olarak
/// <see cref="ActivityTracker"/>'ı sorgular; belirlenen süre boyunca istek
/// gelmezse süreç kendini sonlandırır.
/// </summary>
public sealed class IdleShutdownService : BackgroundService
{
    private readonly ActivityTracker _tracker;
    private readonly IHostApplicationLifetime _lifetime;

    public IdleShutdownService(ActivityTracker tracker, IHostApplicationLifetime lifetime)
    {
        _tracker = tracker;
        _lifetime = lifetime;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the wait is a normal host stop, so the loop ends quietly.
                break;
            }

            // The check runs only every 30 seconds, so after the last request the process stops
            // somewhere between 5 and about 5.5 minutes.
            if (_tracker.IdleFor > SetupServiceConfig.IdleShutdown)
            {
                _lifetime.StopApplication();
                return;
            }
        }
    }
}
