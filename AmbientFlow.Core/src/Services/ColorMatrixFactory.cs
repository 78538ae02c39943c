using AmbientFlow.Core.Engine;
using AmbientFlow.Core.Enums;
using AmbientFlow.Core.Interfaces;
using AmbientFlow.Core.Models;

namespace AmbientFlow.Core.Services;

/// <summary>
/// Liefert die Basis-Matrizen der Phasen und wendet Intensität, Wetter und Fensterkontext an.
/// </summary>
public sealed class ColorMatrixFactory : IColorMatrixFactory
{
    /// <summary>Basis-Matrix der Phase, wie sie der <see cref="WorktimeScheduler"/> zuordnet.</summary>
    public Task<AmbientColorMatrix> GetMatrixForProfileAsync(AmbientPhase phase) =>
        Task.FromResult(WorktimeScheduler.GetBaseMatrixForPhase(phase));

    /// <summary>Skaliert die R-, G- und B-Diagonale mit dem Faktor des manuellen Wetters.</summary>
    public AmbientColorMatrix ApplyWeatherModifier(AmbientColorMatrix baseMatrix, WeatherCondition condition)
    {
        // Heavier weather dims more. Under Rainy, for example, a green factor of 0.74 becomes
        // 0.555.
        float factor = condition switch
        {
            WeatherCondition.Overcast => 0.85f,
            WeatherCondition.Rainy => 0.75f,
            WeatherCondition.Thunderstorm => 0.65f,
            _ => 1.0f,
        };

        // The work is done on a copy so the caller's matrix stays unchanged.
        var result = baseMatrix.Clone();
        result.M11 *= factor;
        result.M22 *= factor;
        // Red is scaled as well, so weather darkens all three channels instead of shifting the
        // tint. Alpha and offsets are left as they are.
        result.M33 *= factor;
        return result;
    }

    /// <summary>Blacklist-Kontext: Overlay auf 0% (Identität); sonst unverändert.</summary>
    public AmbientColorMatrix ApplyContextModifier(AmbientColorMatrix baseMatrix, WindowContextType context) =>
        context == WindowContextType.Blacklisted ? AmbientColorMatrix.CreateIdentity() : baseMatrix.Clone();

    /// <summary>Blendet von der Identität (0) zur Matrix (1).</summary>
    public AmbientColorMatrix ApplyIntensity(AmbientColorMatrix matrix, float intensity) =>
        MatrixInterpolator.Lerp(AmbientColorMatrix.CreateIdentity(), matrix, intensity);
}
