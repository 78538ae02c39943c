/*
 * Decides which ambient phase applies now by matching the local time of day against the day's
 * configured slots in the user settings, falling back to a fixed phase when no slot matches or the
 * feature is switched off. Every decision in GetCurrentPhaseAsync goes through
 * HandlePhaseChangeAsync. That method ignores repeats, records the previous phase, and starts a
 * matrix blend toward the new phase's base matrix, beginning from the old phase's matrix or from a
 * still-running blend. It then raises PhaseTransitioned. The active blend is shared state that
 * GetActiveTransition and IsTransitionActive read, and schedule updates are written back through
 * the settings service.
 */
using AmbientFlow.Core.Enums;
using AmbientFlow.Core.Interfaces;
using AmbientFlow.Core.Models;
using Microsoft.Extensions.Logging;

namespace AmbientFlow.Core.Engine;

/// <summary>
/// WorktimeScheduler – Zeitplan- und Phasenverwaltungssystem
/// Bestimmt basierend auf konfigurierten Slot-Zeiten die aktuelle AmbientPhase.
/// </summary>
public sealed class WorktimeScheduler : IWorktimeScheduler, IDisposable
{
    private readonly ISettingsService _settingsService;
    private readonly CircadianEngine _circadianEngine;
    private readonly ILogger<WorktimeScheduler> _logger;

    /// <summary>
    /// Starts as Fokus, the enum's zero value, so a first decision of Fokus logs nothing, starts no
    /// blend and raises no event.
    /// </summary>
    private AmbientPhase _currentPhase;
    private AmbientPhase _previousPhase;
    private MatrixTransition? _activeTransition;
    private SolarData? _todaySolar;
    private bool _isDisposed;
    private DateTimeOffset? _lastShortBreakAt;
    
    private DateOnly _solarCacheDate = DateOnly.MinValue;

    /// <summary>
    /// Dauer des Übergangs zwischen zwei Phasen (Matrix-Interpolation).
    /// Kann pro Phasenwechsel überschrieben werden.
    /// </summary>
    public TimeSpan TransitionDuration { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>True solange eine kurze Arbeitspause läuft.</summary>
    public bool IsBreakCurrentlyActive { get; private set; }

    /// <summary>Aktueller Zeitpunkt des nächsten automatischen Phasenwechsels.</summary>
    public DateTimeOffset? NextPhaseTransitionAt { get; private set; }

    public event EventHandler<AmbientPhase>? PhaseTransitioned;

    public WorktimeScheduler(
        ISettingsService settingsService,
        ILogger<WorktimeScheduler> logger)
    {
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _circadianEngine = new CircadianEngine();
    }

    /// <summary>
    /// Ermittelt die aktuell anzuwendende Phase basierend auf den manuell konfigurierten Slots.
    /// </summary>
    public async Task<AmbientPhase> GetCurrentPhaseAsync(CancellationToken cancellationToken = default)
    {
        // Uses the already loaded settings when present; otherwise loads them first.
        var settings = _settingsService.CurrentSettings ?? await _settingsService.LoadAsync(cancellationToken);

        if (!settings.IsAmbientFlowActive)
        {
            // A zero duration means no blend object is created, so Linear applies at once.
            await HandlePhaseChangeAsync(AmbientPhase.Linear, "AmbientFlow deaktiviert", TimeSpan.Zero);
            return AmbientPhase.Linear;
        }

        var now = DateTime.Now.TimeOfDay;

        if (settings.CurrentDaySlots != null && settings.CurrentDaySlots.Count > 0)
        {
            // Slots are tried in start-time order, so where slots overlap the earliest-starting
            // matching slot wins.
            foreach (var slot in settings.CurrentDaySlots.OrderBy(s => s.StartTime))
            {
                var start = slot.StartTime.ToTimeSpan();
                var end = slot.EndTime.ToTimeSpan();

                bool isInSlot = false;
                // Start is inclusive and end exclusive; a slot whose start equals its end takes
                // this branch and never matches.
                if (start <= end)
                {
                    if (now >= start && now < end) isInSlot = true;
                }
                else
                {
                    // A slot whose start is after its end wraps past midnight. For 22:00–06:00,
                    // the time 23:30 matches through now >= start, and 05:00 matches through now <
                    // end.
                    if (now >= start || now < end) isInSlot = true;
                }

                if (isInSlot)
                {
                    await HandlePhaseChangeAsync(slot.Phase, "Manuell konfigurierter Slot aktiv");
                    return slot.Phase;
                }
            }
        }

        // With no matching slot, Linear is used while automation is active and Relax otherwise,
        // both blended over the default duration.
        var fallbackPhase = settings.IsAutomationActive ? AmbientPhase.Linear : AmbientPhase.Relax;
        await HandlePhaseChangeAsync(fallbackPhase, "Kein aktiver Slot gefunden (Fallback)");
        return fallbackPhase;
    }

    public WorkSchedule GetActiveSchedule() 
    { 
        // Without loaded settings, a new default schedule is returned; it is not stored, so
        // changes made to it are not saved.
        return _settingsService.CurrentSettings?.WorkSchedule ?? new WorkSchedule();
    }

    public async Task UpdateScheduleAsync(WorkSchedule schedule, CancellationToken cancellationToken = default)
    {
        if (schedule is null) throw new ArgumentNullException(nameof(schedule));

        var current = _settingsService.CurrentSettings ?? await _settingsService.LoadAsync(cancellationToken);
        current.WorkSchedule = schedule;
        await _settingsService.SaveAsync(current, cancellationToken);
        // Resetting the date to MinValue makes it differ from any real date after a schedule
        // change.
        _solarCacheDate = DateOnly.MinValue;
        _logger.LogInformation("WorkSchedule aktualisiert: {Start}-{End}, Pause {BreakMin}min.", schedule.WorkStart, schedule.WorkEnd, schedule.LunchBreakMinutes);
    }

    public Season GetCurrentSeason()
    {
        var month = DateTime.Now.Month;
        // Months 9, 10 and 11 fall through to the default arm and give Autumn.
        return month switch { 12 or 1 or 2 => Season.Winter, 3 or 4 or 5 => Season.Spring, 6 or 7 or 8 => Season.Summer, _ => Season.Autumn };
    }

    public MatrixTransition? GetActiveTransition()
    {
        if (_activeTransition == null) return null;
        // A finished blend is cleared here; IsTransitionActive only reports false for it and
        // leaves the field set.
        if (_activeTransition.IsComplete) { _activeTransition = null; return null; }
        return _activeTransition;
    }

    public bool IsTransitionActive => _activeTransition != null && !_activeTransition.IsComplete;

    private async Task HandlePhaseChangeAsync(AmbientPhase newPhase, string reason, TimeSpan? overrideDuration = null)
    {
        // Repeating the current phase does nothing: there is no log entry, no new blend and no
        // event, and a running blend continues.
        if (newPhase == _currentPhase) return;

        _logger.LogInformation("Phasenwechsel: {Old} -> {New} (Grund: {Reason}).", _currentPhase, newPhase, reason);

        _previousPhase = _currentPhase;
        _currentPhase = newPhase;

        var oldMatrix = GetBaseMatrixForPhase(_previousPhase);
        var newMatrix = GetBaseMatrixForPhase(newPhase);

        // Starting from the running blend's current matrix avoids a jump when the phase changes
        // mid-blend.
        if (_activeTransition is { IsComplete: false })
        {
            oldMatrix = _activeTransition.GetCurrentMatrix();
            _logger.LogDebug("Nahtloser Überblendungswechsel vom aktuellen Zwischenwert.");
        }

        var duration = overrideDuration ?? TransitionDuration;
        // A zero or negative duration leaves no active blend, so the new phase's matrix applies
        // directly.
        _activeTransition = duration > TimeSpan.Zero ? new MatrixTransition(oldMatrix, newMatrix, duration) : null;

        // Handlers run on a thread-pool thread, but the call is awaited, so callers wait for them
        // and any exception a handler throws reaches the awaiting caller.
        await Task.Run(() => PhaseTransitioned?.Invoke(this, newPhase));
    }

    /// <summary>
    /// Several phases share a base matrix, and ManualOverride, DeepRest and Factory fall through to
    /// the identity matrix.
    /// </summary>
    internal static AmbientColorMatrix GetBaseMatrixForPhase(AmbientPhase phase) => phase switch
    {
        AmbientPhase.Fokus => AmbientColorMatrix.CreateFocus(),
        AmbientPhase.Relax => AmbientColorMatrix.CreateRelax(),
        AmbientPhase.Kreativ => AmbientColorMatrix.CreateCreative(),
        AmbientPhase.Linear => AmbientColorMatrix.CreateLinear(),
        AmbientPhase.Activation => AmbientColorMatrix.CreateFocus(),
        AmbientPhase.Regeneration => AmbientColorMatrix.CreateCreative(),
        AmbientPhase.EveningBalance => AmbientColorMatrix.CreateRelax(),
        _ => AmbientColorMatrix.CreateIdentity()
    };

    public void Dispose()
    {
        // Calls after the first return here; disposing only drops the blend and solar references.
        if (_isDisposed) return;
        _activeTransition = null;
        _todaySolar = null;
        _isDisposed = true;
        _logger.LogDebug("WorktimeScheduler disposed.");
    }
}
