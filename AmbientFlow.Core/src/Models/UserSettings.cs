using AmbientFlow.Core.Enums;

namespace AmbientFlow.Core.Models;

/// <summary>
/// Benutzereinstellungen, als JSON gespeichert (siehe SettingsService).
/// </summary>
public sealed class UserSettings
{
    /// <summary>
    /// Both flags default to on, so fresh settings use the slots and, when no slot matches, fall
    /// back to Linear.
    /// </summary>
    public bool IsAmbientFlowActive { get; set; } = true;
    public bool IsAutomationActive { get; set; } = true;
    public bool IsProfileOverrideActive { get; set; }
    /// <summary>
    /// Defaults to Fokus, the enum's zero value.
    /// </summary>
    public AmbientPhase ManualPhase { get; set; }
    public DateTimeOffset? OverrideUntil { get; set; }
    public int OverrideTimerDurationMinutes { get; set; }
    public float FocusIntensity { get; set; } = 0.5f;
    public float CreativeIntensity { get; set; } = 0.5f;
    public float RelaxIntensity { get; set; } = 0.5f;
    public bool IsWeatherOverrideActive { get; set; }
    public WeatherCondition ManualWeather { get; set; }
    public bool IsMorningWakeupEnabled { get; set; }
    public OperationMode ActiveMode { get; set; }
    public List<string> BlacklistedProcessNames { get; set; } = [];
    /// <summary>
    /// Defaults to an empty list, in which case WorktimeScheduler always takes its fallback phase.
    /// </summary>
    public List<TimeSlot> CurrentDaySlots { get; set; } = [];
    public WorkSchedule WorkSchedule { get; set; } = new();
    public string? LicenseType { get; set; }
    public string? LicenseKey { get; set; }
    public string? LicenseInstanceId { get; set; }
}
