using AmbientFlow.Core.Enums;

namespace AmbientFlow.Core.Models;

/// <summary>
/// Aktuelle Wetterdaten.
/// </summary>
public sealed class WeatherData
{
    /// <summary>
    /// Unknown gets factor 1.0 in ApplyWeatherModifier, so it leaves the matrix unchanged.
    /// </summary>
    public WeatherCondition Condition { get; set; } = WeatherCondition.Unknown;
}
