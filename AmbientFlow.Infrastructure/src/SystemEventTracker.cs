using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace AmbientFlow.Infrastructure.Services;

/// <summary>
/// Beobachtet Windows-Session-Ereignisse (Sperren, Entsperren, Remote-/Konsolen-Verbindung, Logoff)
/// und meldet sie über typisierte .NET-Events.
///
/// Arbeitsweise:
/// Der Tracker hört auf die <see cref="SystemEvents.SessionSwitch"/>-
/// Events aus dem <c>Microsoft.Win32</c>-Namespace. Diese Events werden
/// nicht im Main-Thread gefeuert. Wir leiten sie typisiert weiter. Der Aufrufer
/// muss dafür sorgen, dass Folge-Aktionen im passenden Thread ablaufen — der
/// Tracker selbst kümmert sich nicht um das Thread-Marshalling.
/// </summary>
public sealed class SystemEventTracker : IDisposable
{
    private readonly ILogger<SystemEventTracker> _logger;
    private bool _isListening;
    private bool _isDisposed;

    /// <summary>Wird ausgelöst, wenn die Workstation gesperrt wurde.</summary>
    public event EventHandler<SessionEventArgs>? SessionLocked;

    /// <summary>Wird ausgelöst, wenn die Workstation entsperrt wurde.</summary>
    public event EventHandler<SessionEventArgs>? SessionUnlocked;

    /// <summary>Wird ausgelöst, wenn eine Remote- oder Konsolen-Sitzung getrennt wurde.</summary>
    public event EventHandler<SessionEventArgs>? RemoteSessionDisconnected;

    /// <summary>Wird ausgelöst, wenn eine Remote- oder Konsolen-Sitzung verbunden wurde.</summary>
    public event EventHandler<SessionEventArgs>? RemoteSessionConnected;

    /// <summary>Wird ausgelöst, wenn sich ein Benutzer abgemeldet hat.</summary>
    public event EventHandler<SessionEventArgs>? UserLoggedOff;

    /// <summary>
    /// Gibt an, ob die Windows-Session derzeit gesperrt (locked) ist.
    /// Wird intern bei jedem Session-Ereignis aktualisiert.
    /// </summary>
    public bool IsSessionLocked { get; private set; }

    /// <summary>
    /// Wann die Session zuletzt gesperrt wurde. Null, falls noch nie gesperrt oder
    /// der Zustand unbekannt ist (z.B. nach einem Programm-Neustart).
    /// </summary>
    public DateTimeOffset? LastLockedAt { get; private set; }

    /// <summary>Erstellt den Tracker. Startet KEIN Überwachen — das erfolgt per StartListening().</summary>
    public SystemEventTracker(ILogger<SystemEventTracker> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Startet das Überwachen von Session-Ereignissen. Hooks in SystemEvents.SessionSwitch ein.
    /// Darf mehrfach aufgerufen werden — NOP, wenn bereits aktiv.
    /// </summary>
    public void StartListening()
    {
        // Guards against a second subscription, which would make each session switch raise every
        // event twice.
        if (_isListening)
        {
            _logger.LogWarning("SystemEventTracker: StartListening bereits aufgerufen.");
            return;
        }

        // SystemEvents is static and keeps a reference to this handler, so the tracker stays
        // reachable until StopListening or Dispose removes it.
        SystemEvents.SessionSwitch += OnSessionSwitch;
        _isListening = true;

        _logger.LogInformation(
            "SystemEventTracker gestartet — lauscht auf SessionLock/Unlock-Events.");
    }

    /// <summary>
    /// Stoppt das Überwachen.
    /// Darf mehrfach aufgerufen werden — NOP, wenn nicht aktiv.
    /// </summary>
    public void StopListening()
    {
        if (!_isListening)
            return;

        // Reached only after a matching subscription, so the handler is removed exactly once.
        SystemEvents.SessionSwitch -= OnSessionSwitch;
        _isListening = false;

        _logger.LogInformation("SystemEventTracker gestoppt.");
    }

    /// <summary>
    /// Interner Event-Handler für SystemEvents.SessionSwitch.
    ///
    /// WICHTIG: Dieses Event wird NICHT im Main-Thread ausgelöst. Der Handler leitet
    /// die Events typisiert an Abonnenten weiter.
    /// </summary>
    private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        // One args instance is shared by every event raised for this switch.
        var args = new SessionEventArgs(e.Reason);

        _logger.LogInformation(
            "Session-Ereignis: {Reason} um {Time:HH:mm:ss}",
            e.Reason, args.OccurredAt.LocalDateTime);

        switch (e.Reason)
        {
            case SessionSwitchReason.SessionLock:
                IsSessionLocked = true;
                // Kept on unlock, so it still reports the last lock time while the session is
                // unlocked.
                LastLockedAt = DateTimeOffset.UtcNow;
                RaiseEvent(SessionLocked, args);
                break;

            // A console disconnect counts as a lock; SessionLocked fires before
            // RemoteSessionDisconnected, the reverse of the remote case.
            case SessionSwitchReason.ConsoleDisconnect:
                IsSessionLocked = true;
                LastLockedAt = DateTimeOffset.UtcNow;
                RaiseEvent(SessionLocked, args);
                RaiseEvent(RemoteSessionDisconnected, args);
                break;

            case SessionSwitchReason.RemoteDisconnect:
                IsSessionLocked = true;
                LastLockedAt = DateTimeOffset.UtcNow;
                RaiseEvent(RemoteSessionDisconnected, args);
                RaiseEvent(SessionLocked, args);
                break;

            case SessionSwitchReason.SessionUnlock:
                IsSessionLocked = false;
                RaiseEvent(SessionUnlocked, args);
                break;

            // SessionUnlocked fires first here, while a remote connect raises
            // RemoteSessionConnected first.
            case SessionSwitchReason.ConsoleConnect:
                IsSessionLocked = false;
                RaiseEvent(SessionUnlocked, args);
                RaiseEvent(RemoteSessionConnected, args);
                break;

            case SessionSwitchReason.RemoteConnect:
                IsSessionLocked = false;
                RaiseEvent(RemoteSessionConnected, args);
                RaiseEvent(SessionUnlocked, args);
                break;

            // Logoff marks the session locked but neither updates LastLockedAt nor raises
            // SessionLocked.
            case SessionSwitchReason.SessionLogoff:
                IsSessionLocked = true;
                RaiseEvent(UserLoggedOff, args);
                break;

            // Other reasons leave IsSessionLocked unchanged.
            default:
                _logger.LogDebug(
                    "SessionSwitch-Ereignis ignoriert: {Reason}", e.Reason);
                break;
        }
    }

    /// <summary>
    /// Sichere Event-Auslösung. Fängt alle Exceptions ab — ein fehlerhafter Handler
    /// darf nicht die Engine beschädigen.
    /// </summary>
    private void RaiseEvent(EventHandler<SessionEventArgs>? handler, SessionEventArgs args)
    {
        // Null when nothing is subscribed.
        if (handler is null) return;

        // If a subscriber throws, later subscribers of the same event are skipped, but the next
        // RaiseEvent in the same case still runs.
        try
        {
            handler(this, args);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Fehler in SessionEvent-Handler für {Reason} — ignoriert.", args.Reason);
        }
    }

    /// <summary>Deregistriert Event-Handler und stoppt das Überwachen.</summary>
    public void Dispose()
    {
        if (_isDisposed)
            return;

        StopListening();
        _isDisposed = true;
    }
}
