/*
 * Lists all monitors asynchronously; the primary-monitor lookup may return null, so callers must
 * handle that case.
 */
using AmbientFlow.Core.Models;

namespace AmbientFlow.Core.Interfaces;

public interface IMonitorEnumerator
{
    Task<IReadOnlyList<MonitorInfo>> GetAllMonitorsAsync(CancellationToken cancellationToken = default);
    Task<MonitorInfo?> GetPrimaryMonitorAsync(CancellationToken cancellationToken = default);
}
