namespace AmbientFlow.Core.Models;

/// <summary>
/// Beschreibt einen Monitor (siehe IMonitorEnumerator).
/// </summary>
public sealed class MonitorInfo
{
}
