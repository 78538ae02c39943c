namespace AmbientFlow.Core.Models;

/// <summary>
/// Arbeitszeit des Benutzers; Standard: 08:00–17:00 mit 30 Minuten Mittagspause.
/// </summary>
public sealed class WorkSchedule
{
    public TimeOnly WorkStart { get; set; } = new(8, 0);
    public TimeOnly WorkEnd { get; set; } = new(17, 0);
    /// <summary>
    /// Whole minutes; no range is enforced here.
    /// </summary>
    public int LunchBreakMinutes { get; set; } = 30;
}
