/*
 * Reports the current window context type and checks whether a given process name is blacklisted.
 */
using AmbientFlow.Core.Enums;

namespace AmbientFlow.Core.Interfaces;

public interface IContextAnalysisEngine
{
    Task<WindowContextType> GetCurrentWindowContextAsync(CancellationToken cancellationToken = default);
    bool IsProcessBlacklisted(string processName);
}
