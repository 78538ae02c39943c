namespace AmbientFlow.Core.Models;

/// <summary>
/// Sonnenzeiten eines Tages (Ortszeit).
/// </summary>
public sealed class SolarData
{
    public TimeOnly Sunrise { get; set; }
    /// <summary>
    /// Compared as time of day only, with no date and no midnight wrap.
    /// </summary>
    public TimeOnly Sunset { get; set; }
    public TimeOnly SolarNoon { get; set; }

    /// <summary>True, wenn die Sonne vor dem Arbeitsende untergeht.</summary>
    public bool SunsetBeforeWorkEnd(TimeOnly workEnd) => Sunset < workEnd;
}
