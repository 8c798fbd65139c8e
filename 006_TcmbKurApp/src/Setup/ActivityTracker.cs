namespace TcmbKur.App.Setup;

/// <summary>
/// Son etkinlik anını izler (<see cref="Touch"/> ile güncellenir) ve o andan beri
/// geçen süreyi verir.
/// </summary>
public sealed class ActivityTracker
{
    /// <summary>
    /// Ticks are kept as a long so that Interlocked gives atomic reads and writes across threads.
    /// </summary>
    private long _lastTicks = DateTime.UtcNow.Ticks;

    public void Touch() => Interlocked.Exchange(ref _lastTicks, DateTime.UtcNow.Ticks);

    public TimeSpan IdleFor =>
        DateTime.UtcNow - new DateTime(Interlocked.Read(ref _lastTicks), DateTimeKind.Utc);
}
