using AmbientFlow.Core.Enums;
using AmbientFlow.Core.Models;

namespace AmbientFlow.Core.Interfaces;

/// <summary>
/// Ambient Profile Engine – Orchestrator für Berechnung und Anwendung von Farbmatrizen.
/// </summary>
public interface IAmbientProfileEngine
{
    Task<AmbientProfile> CalculateCurrentProfileAsync();
    bool IsActive { get; }
    Task StartAsync(CancellationToken cancellationToken = default);
    Task PauseAsync();
    Task ResumeAsync();
    Task StopAsync();
    void StopActiveFade();
    void ForceSnapOnNextCalculation();
    void ApplyIdentityMatrix();
    event EventHandler<AmbientProfile>? ProfileCalculated;
}
