/*
 * Builds the color matrix for a phase and returns matrices adjusted for weather, window context
 * and intensity. Each Apply method takes one matrix and returns another, so the three can be
 * chained.
 */
using AmbientFlow.Core.Enums;
using AmbientFlow.Core.Models;

namespace AmbientFlow.Core.Interfaces;

public interface IColorMatrixFactory
{
    Task<AmbientColorMatrix> GetMatrixForProfileAsync(AmbientPhase phase);
    AmbientColorMatrix ApplyWeatherModifier(AmbientColorMatrix baseMatrix, WeatherCondition condition);
    AmbientColorMatrix ApplyContextModifier(AmbientColorMatrix baseMatrix, WindowContextType context);
    AmbientColorMatrix ApplyIntensity(AmbientColorMatrix matrix, float intensity);
}
