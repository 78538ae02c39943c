/*
 * Fetches the current weather through a cache whose validity can be checked and which can be
 * cleared.
 */
using AmbientFlow.Core.Models;

namespace AmbientFlow.Core.Interfaces;

public interface IWeatherService
{
    Task<WeatherData> GetCurrentWeatherAsync(CancellationToken cancellationToken = default);
    bool IsCacheValid { get; }
    void InvalidateCache();
}
