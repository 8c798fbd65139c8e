namespace TcmbKur.Core.Scheduling;

/// <summary>
/// Zamanlayıcı çalışma biçimi.
/// </summary>
public enum ScheduleMode : byte
{
    /// <summary>Her N dakikada bir.</summary>
    Interval = 0,
    /// <summary>Günlük HH:MM.</summary>
    Daily = 1,
    /// <summary>Haftalık.</summary>
    Weekly = 2,
    /// <summary>Aylık.</summary>
    Monthly = 3,
}
