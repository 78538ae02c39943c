/*
 * Contract implemented by WorktimeScheduler. It covers phase lookup, reading and updating the
 * schedule, the season, break state, the next transition time, and a PhaseTransitioned event
 * raised when the phase actually changes.
 */
using AmbientFlow.Core.Enums;
using AmbientFlow.Core.Models;

namespace AmbientFlow.Core.Interfaces;

public interface IWorktimeScheduler
{
    Task<AmbientPhase> GetCurrentPhaseAsync(CancellationToken cancellationToken = default);
    WorkSchedule GetActiveSchedule();
    Task UpdateScheduleAsync(WorkSchedule schedule, CancellationToken cancellationToken = default);
    Season GetCurrentSeason();
    bool IsBreakCurrentlyActive { get; }
    DateTimeOffset? NextPhaseTransitionAt { get; }
    event EventHandler<AmbientPhase>? PhaseTransitioned;
}
