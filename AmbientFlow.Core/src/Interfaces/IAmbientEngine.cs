/*
 * Contract for an engine that computes AmbientProfile values, runs through start, pause, resume
 * and stop, and announces new profiles through ProfileUpdated.
 */
using AmbientFlow.Core.Models;

namespace AmbientFlow.Core.Interfaces;

public interface IAmbientEngine
{
    Task<AmbientProfile> CalculateCurrentProfileAsync();
    bool IsRunning { get; }
    Task StartAsync(CancellationToken cancellationToken = default);
    Task PauseAsync();
    Task ResumeAsync();
    Task StopAsync();
    event EventHandler<AmbientProfile> ProfileUpdated;
}
