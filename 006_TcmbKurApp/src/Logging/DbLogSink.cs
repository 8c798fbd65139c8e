using Serilog.Core;
using Serilog.Events;
using TcmbKur.Core.Data;

namespace TcmbKur.App.Logging;

/// <summary>Warning ve üstü olayları günlük tablosuna yazan Serilog hedefi. <see cref="Hazir"/> işaretlenene kadar yazmaz.</summary>
public sealed class DbLogSink : ILogEventSink
{
    private readonly DbOptions _dbOptions;

    /// <summary>Veritabanı hazır olduğunda açılır.</summary>
    public static volatile bool Hazir;

    public DbLogSink(DbOptions dbOptions) => _dbOptions = dbOptions;

    public void Emit(LogEvent logEvent)
    {
        // Events before Hazir is set are dropped, not queued; Information and lower never reach
        // the table.
        if (!Hazir || logEvent.Level < LogEventLevel.Warning) return;
        try
        {
            var sql = new SqlHelper(_dbOptions);
            sql.Execute(
                "INSERT INTO dbo.TCMBKUR_AppLog (TimestampUtc, Level, Message, Exception)\n" +
                "VALUES (@ts, @lvl, @msg, @ex)",
                ("@ts", logEvent.Timestamp.UtcDateTime),
                ("@lvl", logEvent.Level.ToString()),
                ("@msg", logEvent.RenderMessage(null)),
                ("@ex", (object?)logEvent.Exception?.ToString() ?? DBNull.Value));
        }
        catch
        {
            // Günlük yazımı hatası uygulamayı etkilemez.
        }
    }
}
