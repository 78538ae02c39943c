using AmbientFlow.Core.Interfaces;
using AmbientFlow.Core.Models;

namespace AmbientFlow.Infrastructure.Services;

/// <summary>
/// Stub-Implementierung von IWeatherService.
///
/// Der Stub liefert neutrale Standard-Wetterdaten und hält keinen Cache.
/// </summary>
internal sealed class WeatherService : IWeatherService
{
    /// <summary>Immer false für den Stub — es gibt keinen Cache.</summary>
    public bool IsCacheValid => false;

    /// <inheritdoc />
    public void InvalidateCache() { /* Stub — kein Cache vorhanden. */ }

    /// <summary>Liefert neutrale Standard-Wetterdaten.</summary>
    public Task<WeatherData> GetCurrentWeatherAsync(
        CancellationToken cancellationToken = default)
    {
        // Each call returns a new default WeatherData; nothing is kept between calls, matching
        // IsCacheValid always being false.
        return Task.FromResult(new WeatherData());
    }
}
