using AmbientFlow.Core.Models;

namespace AmbientFlow.Core.Engine;

/// <summary>
/// Interpolates between two AmbientColorMatrix instances using linear interpolation (lerp).
///
/// Perceptual note: pure RGB lerp between strongly differing temperatures (e.g. 5800K → 1700K)
/// can produce a momentary "sickly" green/brown intermediate. For this use case we mitigate
/// this by keeping the lerp duration short (5 min) and relying on the fact that the matrix
/// itself is a scaling + depression operation, not a full color replacement.
/// </summary>
public static class MatrixInterpolator
{
    /// <summary>
    /// Interpolates between two matrices at position t (0.0 = source, 1.0 = target).
    /// Computes each field independently: result[i] = lerp(source[i], target[i], t).
    /// </summary>
    public static AmbientColorMatrix Lerp(
        AmbientColorMatrix source,
        AmbientColorMatrix target,
        float t)
    {
        // Clamping first keeps the early returns and the per-field blend inside the segment, so t
        // = 1.7 behaves as 1 and t = -0.3 as 0.
        t = Math.Clamp(t, 0f, 1f);

        // Early returns for edge cases — no interpolation needed
        if (t <= float.Epsilon) return source.Clone();
        // Both ends hand back Clone() rather than the argument itself, in line with the new object
        // the blending path builds.
        if (t >= 1f) return target.Clone();

        // Each of the 20 fields is blended on its own. For example, M11 going from 1.0 to 0.6 at t
        // = 0.25 gives 1.0 + (0.6 - 1.0) * 0.25 = 0.9.
        var result = new AmbientColorMatrix
        {
            M11 = LerpScalar(source.M11, target.M11, t),
            M12 = LerpScalar(source.M12, target.M12, t),
            M13 = LerpScalar(source.M13, target.M13, t),
            M14 = LerpScalar(source.M14, target.M14, t),
            M21 = LerpScalar(source.M21, target.M21, t),
            M22 = LerpScalar(source.M22, target.M22, t),
            M23 = LerpScalar(source.M23, target.M23, t),
            M24 = LerpScalar(source.M24, target.M24, t),
            M31 = LerpScalar(source.M31, target.M31, t),
            M32 = LerpScalar(source.M32, target.M32, t),
            M33 = LerpScalar(source.M33, target.M33, t),
            M34 = LerpScalar(source.M34, target.M34, t),
            M41 = LerpScalar(source.M41, target.M41, t),
            M42 = LerpScalar(source.M42, target.M42, t),
            M43 = LerpScalar(source.M43, target.M43, t),
            M44 = LerpScalar(source.M44, target.M44, t),
            M51 = LerpScalar(source.M51, target.M51, t),
            M52 = LerpScalar(source.M52, target.M52, t),
            M53 = LerpScalar(source.M53, target.M53, t),
            M54 = LerpScalar(source.M54, target.M54, t)
        };

        // Clamping runs once, after every field of the blend has been set.
        result.ApplyClamping();
        return result;
    }

    /// <summary>
    /// Convenience: interpolated matrix of a transition at a given point in time.
    /// </summary>
    public static AmbientColorMatrix GetMatrixAtTime(
        MatrixTransition transition,
        DateTimeOffset at)
    {
        if (transition is null)
            throw new ArgumentNullException(nameof(transition));

        var elapsed = at - transition.StartedAt;
        var total = transition.Duration.TotalSeconds;
        // A time before StartedAt gives 0 and a time past the end gives 1. For example, 150 s into
        // a 300 s transition gives 0.5. total is never zero, because the constructor replaces
        // non-positive durations with 5 minutes.
        var rawT = (float)Math.Clamp(elapsed.TotalSeconds / total, 0.0, 1.0);

        // Use the same easing as MatrixTransition.GetCurrentMatrix() for consistency
        var easedT = EaseInOutSine(rawT);
        return Lerp(transition.Source, transition.Target, easedT);
    }

    // ── Easing Functions (perceptual smoothing) ─────────────────

    /// <summary>Organic S-curve: slow start, even middle, slow end. Default for transitions.</summary>
    public static float EaseInOutSine(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        // (1 - cos(πt)) / 2 maps 0 to 0, 0.25 to about 0.146, 0.5 to 0.5 and 1 to 1.
        return (float)(-(Math.Cos(Math.PI * t) - 1.0) / 2.0);
    }

    /// <summary>Fast start, slow end. Good for exit/shutdown animations.</summary>
    public static float EaseOutCubic(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        // Cubic ease-out: t = 0.5 gives 1 - 0.125 = 0.875.
        return 1f - (1f - t) * (1f - t) * (1f - t);
    }

    /// <summary>Slow start, fast end. Good for entry animations.</summary>
    public static float EaseInQuadratic(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        // t = 0.5 gives 0.25.
        return t * t;
    }

    // ── Helpers ─────────────────────────────────────────────────

    public static float LerpScalar(float a, float b, float t) =>
        a + (b - a) * t;

    /// <summary>
    /// Computes the maximum delta between the diagonal fields (M11, M22, M33, M44) of two matrices.
    /// Useful for deciding whether an interpolation is necessary (early-out if delta is tiny).
    /// </summary>
    public static float MaxDiagonalDifference(AmbientColorMatrix a, AmbientColorMatrix b)
    {
        // Only the four diagonal fields are compared. A change confined to off-diagonal fields or
        // M51–M54 yields 0.
        return Math.Max(
            Math.Max(Math.Abs(a.M11 - b.M11), Math.Abs(a.M22 - b.M22)),
            Math.Max(Math.Abs(a.M33 - b.M33), Math.Abs(a.M44 - b.M44)));
    }
}
