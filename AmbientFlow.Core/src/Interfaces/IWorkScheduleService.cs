/*
 * Schedule service contract covering the current phase, season and schedule, saving a schedule,
 * and break state. These are the same queries as IWorktimeScheduler under other member names.
 */
using AmbientFlow.Core.Enums;
using AmbientFlow.Core.Models;

namespace AmbientFlow.Core.Interfaces;

public interface IWorkScheduleService
{
    Task<AmbientPhase> GetCurrentPhaseAsync(CancellationToken cancellationToken = default);
    Season GetCurrentSeason();
    WorkSchedule GetCurrentSchedule();
    Task SaveScheduleAsync(WorkSchedule schedule, CancellationToken cancellationToken = default);
    bool IsBreakActive { get; }
}
