using AmbientFlow.Core.Models;

namespace AmbientFlow.Core.Engine;

/// <summary>
/// Represents an in-progress matrix interpolation between two phases.
///
/// Thread-safe: progress is computed lazily from DateTimeOffset arithmetic,
/// no stored mutable state is shared between callers.
/// </summary>
public sealed class MatrixTransition
{
    private readonly AmbientColorMatrix _source;
    private readonly AmbientColorMatrix _target;
    private readonly DateTimeOffset _startedAt;

    public TimeSpan Duration { get; }
    public AmbientColorMatrix Source => _source.Clone();
    public AmbientColorMatrix Target => _target.Clone();
    public DateTimeOffset StartedAt => _startedAt;

    /// <summary>0.0f = at source, 1.0f = at target.</summary>
    public float Progress
    {
        get
        {
            var elapsed = DateTimeOffset.UtcNow - _startedAt;
            var totalSeconds = Duration.TotalSeconds;
            return (float)Math.Clamp(elapsed.TotalSeconds / totalSeconds, 0.0, 1.0);
        }
    }

    /// <summary>True when the transition has reached the target.</summary>
    public bool IsComplete => Progress >= 1.0f;

    public MatrixTransition(
        AmbientColorMatrix source,
        AmbientColorMatrix target,
        TimeSpan duration)
    {
        // The Clone() is stored, not the caller's reference. A null argument throws before any
        // clone is made.
        _source = source?.Clone() ?? throw new ArgumentNullException(nameof(source));
        _target = target?.Clone() ?? throw new ArgumentNullException(nameof(target));
        // A zero or negative duration falls back to 5 minutes, which also keeps the division in
        // Progress away from zero.
        Duration = duration > TimeSpan.Zero ? duration : TimeSpan.FromMinutes(5);
        // The clock starts at construction. Progress measures against UtcNow as well.
        _startedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Returns the current interpolated matrix.
    /// Progress is computed fresh on every call — no stored state.
    /// </summary>
    public AmbientColorMatrix GetCurrentMatrix()
    {
        // At or past the end, the target is returned directly and easing is skipped.
        if (IsComplete)
            return _target.Clone();

        // EaseInOutSine is the default — organic acceleration/deceleration
        var easedProgress = MatrixInterpolator.EaseInOutSine(Progress);
        return MatrixInterpolator.Lerp(_source, _target, easedProgress);
    }
}
