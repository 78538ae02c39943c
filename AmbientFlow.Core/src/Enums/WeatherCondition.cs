/*
 * Weather states that ApplyWeatherModifier can use to adjust a color matrix.
 */
namespace AmbientFlow.Core.Enums;

public enum WeatherCondition
{
    Unknown,
    Sunny,
    PartlyCloudy,
    Overcast,
    Rainy,
    Thunderstorm,
    ManualOverride
}
