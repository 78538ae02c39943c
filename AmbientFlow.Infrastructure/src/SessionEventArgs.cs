using Microsoft.Win32;

namespace AmbientFlow.Infrastructure.Services;

/// <summary>
/// Event arguments for a Windows session switch (e.g. lock/unlock),
/// carrying the switch reason and the UTC time it was observed.
/// </summary>
public sealed class SessionEventArgs : EventArgs
{
    public SessionSwitchReason Reason { get; }
    public DateTimeOffset OccurredAt { get; }

    public SessionEventArgs(SessionSwitchReason reason)
    {
        Reason = reason;
        // Stamped when the args are constructed, not when the session switch itself happened.
        OccurredAt = DateTimeOffset.UtcNow;
    }
}
