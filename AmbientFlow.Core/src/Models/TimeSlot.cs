using AmbientFlow.Core.Enums;

namespace AmbientFlow.Core.Models;

/// <summary>
/// Zeitfenster des Tages mit seiner Phase. Endet es vor seinem Beginn, läuft es über Mitternacht.
/// </summary>
public sealed class TimeSlot
{
    public TimeOnly StartTime { get; set; }
    /// <summary>
    /// If this equals StartTime, WorktimeScheduler treats the slot as empty.
    /// </summary>
    public TimeOnly EndTime { get; set; }
    public AmbientPhase Phase { get; set; }
}
