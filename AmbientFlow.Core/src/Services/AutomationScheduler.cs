using AmbientFlow.Core.Enums;
using AmbientFlow.Core.Interfaces;
using AmbientFlow.Core.Models;
using Microsoft.Extensions.Logging;

namespace AmbientFlow.Core.Services;

/// <summary>
/// Automatik-Zeitplan: liefert die Phase des Tages-Slots, der die aktuelle Ortszeit enthält.
/// </summary>
public sealed class AutomationScheduler
{
    private readonly ILogger<AutomationScheduler> _logger;
    private IReadOnlyList<TimeSlot> _slots;

    public AutomationScheduler(ILogger<AutomationScheduler> logger, ISettingsService settingsService)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Holds the list reference taken at construction. If a new list is later assigned to
        // CurrentDaySlots, it is not seen until UpdateSchedule is called.
        _slots = settingsService.CurrentSettings.CurrentDaySlots ?? [];
    }

    /// <summary>Ersetzt die Slots des Zeitplans.</summary>
    public void UpdateSchedule(IReadOnlyList<TimeSlot> slots)
    {
        // The list must not be null, because GetScheduledPhase enumerates it.
        _slots = slots;
    }

    /// <summary>
    /// Phase des ersten Slots (nach Startzeit), der die aktuelle Ortszeit enthält
    /// (Start inklusive, Ende exklusive, über Mitternacht möglich); sonst <see cref="AmbientPhase.Linear"/>.
    /// </summary>
    public AmbientPhase GetScheduledPhase()
    {
        var now = TimeOnly.FromDateTime(DateTime.Now);
        // IsBetween treats an end before the start as wrapping past midnight. Ordering by start
        // makes the earliest-starting slot win when slots overlap.
        var slot = _slots.OrderBy(s => s.StartTime).FirstOrDefault(s => now.IsBetween(s.StartTime, s.EndTime));
        if (slot is null)
        {
            _logger.LogDebug("Kein Slot aktiv um {Now} — Phase Linear.", now);
            return AmbientPhase.Linear;
        }

        return slot.Phase;
    }
}
