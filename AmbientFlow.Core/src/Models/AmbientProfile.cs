using AmbientFlow.Core.Enums;

namespace AmbientFlow.Core.Models;

/// <summary>
/// Ergebnis einer Profilberechnung der Engine: die Matrix für den Bildschirm und ihr Zustand.
/// </summary>
public sealed class AmbientProfile
{
    /// <summary>
    /// Both matrices default to identity, so an unfilled profile leaves colors unchanged.
    /// </summary>
    public AmbientColorMatrix FinalMatrix { get; set; } = AmbientColorMatrix.CreateIdentity();
    public AmbientColorMatrix BaseMatrix { get; set; } = AmbientColorMatrix.CreateIdentity();
    /// <summary>
    /// Defaults to Fokus, the enum's zero value.
    /// </summary>
    public AmbientPhase ActivePhase { get; set; }
    public OperationMode ActiveMode { get; set; }
    public bool IsManualOverrideActive { get; set; }
    /// <summary>
    /// Empty string rather than null when no help text is set.
    /// </summary>
    public string HelpText { get; set; } = string.Empty;
    public float SliderIntensity { get; set; }
    public WeatherCondition WeatherCondition { get; set; }
    public WindowContextType WindowContext { get; set; }
    public float WeatherModifierRed { get; set; }
    public float WeatherModifierBlue { get; set; }
    public float WeatherThrottleFactor { get; set; }
    public float Intensity { get; set; }
    public float CalculatedOpacity { get; set; }
    public bool IsRenderingEnabled { get; set; }
    public bool IsBlacklistActive { get; set; }
    public bool IsNightLightActive { get; set; }
    public Season ActiveSeason { get; set; }
    public DateTimeOffset CalculatedAt { get; set; }
}
