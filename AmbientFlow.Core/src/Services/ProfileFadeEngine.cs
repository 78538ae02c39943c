using AmbientFlow.Core.Engine;
using AmbientFlow.Core.Models;
using Microsoft.Extensions.Logging;

namespace AmbientFlow.Core.Services;

/// <summary>
/// Überblendet weich (EaseInOutSine) zwischen zwei Farbmatrizen über eine feste Dauer.
/// </summary>
public sealed class ProfileFadeEngine
{
    private readonly ILogger<ProfileFadeEngine> _logger;
    private AmbientColorMatrix _source = AmbientColorMatrix.CreateIdentity();
    private AmbientColorMatrix _target = AmbientColorMatrix.CreateIdentity();
    private DateTimeOffset _startedAt;
    private TimeSpan _duration;

    public ProfileFadeEngine(ILogger<ProfileFadeEngine> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>True, solange eine Überblendung läuft.</summary>
    public bool IsFading { get; private set; }

    /// <summary>Beginnt jetzt eine Überblendung von <paramref name="source"/> nach <paramref name="target"/>.</summary>
    public void StartFade(AmbientColorMatrix source, AmbientColorMatrix target, TimeSpan duration)
    {
        // Copies are stored so that later changes to the caller's matrices do not alter a running
        // fade.
        _source = source.Clone();
        _target = target.Clone();
        _duration = duration;
        // Timed in UTC so that local clock shifts do not make the fade jump.
        _startedAt = DateTimeOffset.UtcNow;
        IsFading = true;
        _logger.LogDebug("Fade gestartet ({Duration}s).", duration.TotalSeconds);
    }

    /// <summary>Matrix für den aktuellen Zeitpunkt; nach Ablauf der Dauer das Ziel (Fade beendet).</summary>
    public AmbientColorMatrix Tick()
    {
        var elapsed = DateTimeOffset.UtcNow - _startedAt;
        // This check also covers a zero or negative duration: the first Tick returns the target
        // and ends the fade, so the division below is never reached with zero.
        if (!IsFading || elapsed >= _duration)
        {
            IsFading = false;
            return _target.Clone();
        }

        // Elapsed time as a fraction in [0,1). At 2 s of an 8 s fade, t is 0.25 before easing.
        var t = (float)(elapsed / _duration);
        return MatrixInterpolator.Lerp(_source, _target, MatrixInterpolator.EaseInOutSine(t));
    }

    /// <summary>Tauscht das Ziel der laufenden Überblendung; Start und Dauer bleiben.</summary>
    public void UpdateTarget(AmbientColorMatrix target)
    {
        // The fade keeps its start time and t, so the very next Tick already blends toward the new
        // target.
        _target = target.Clone();
    }

    /// <summary>Beendet jede Überblendung direkt am Ziel.</summary>
    public void SnapToTarget(AmbientColorMatrix target)
    {
        _target = target.Clone();
        IsFading = false;
    }

    /// <summary>Lineare Interpolation zweier Matrizen (siehe <see cref="MatrixInterpolator.Lerp"/>).</summary>
    public static AmbientColorMatrix Lerp(AmbientColorMatrix a, AmbientColorMatrix b, float t) =>
        MatrixInterpolator.Lerp(a, b, t);
}
