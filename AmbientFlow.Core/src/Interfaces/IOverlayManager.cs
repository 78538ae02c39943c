/*
 * Lifecycle of the display overlays: initialize them, apply profiles, suspend, resume with a fade,
 * and rebuild after the monitor layout changes.
 */
using AmbientFlow.Core.Models;

namespace AmbientFlow.Core.Interfaces;

public interface IOverlayManager
{
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task ApplyProfileAsync(AmbientProfile profile, CancellationToken cancellationToken = default);
    Task SuspendAsync();
    Task ResumeWithFadeAsync(TimeSpan fadeDuration);
    Task RefreshMonitorLayoutAsync(CancellationToken cancellationToken = default);
    void Dispose();
}
