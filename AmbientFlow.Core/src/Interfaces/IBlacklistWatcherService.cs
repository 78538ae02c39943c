/*
 * Starts and stops watching, and reports whether a blacklist condition is active.
 */
namespace AmbientFlow.Core.Interfaces;

public interface IBlacklistWatcherService
{
    Task StartAsync(CancellationToken cancellationToken = default);
    Task StopAsync();
    bool IsBlacklistCurrentlyActive { get; }
}
