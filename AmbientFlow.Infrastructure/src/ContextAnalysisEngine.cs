using Microsoft.Extensions.Logging;
using AmbientFlow.Core.Enums;
using AmbientFlow.Core.Interfaces;
using AmbientFlow.Core.Models;
using AmbientFlow.Infrastructure.Win32;

namespace AmbientFlow.Infrastructure.Services;

/// <summary>
/// Kontext-Analyseservice mit adaptivem Polling und Performance-Airbag.
///
/// ## Architektur
/// Ein Hintergrund-Task läuft mit adaptivem Intervall (Normal/Throttled).
/// Der Task ruft zunächst <see cref="CpuUsageMonitor"/> auf (Airbag-Prüfung),
/// danach <see cref="WindowDetectionService"/> und aktualisiert den Kontext-Cache.
///
/// ## Performance-Airbag (Selbstschutz)
/// CPU-Messung erfolgt höchstens alle 5 Sekunden (12×/Minute),
/// NICHT in jedem 500ms-Polling-Zyklus (120×/Minute).
///
/// Throttle-Bedingungen (synchron, bei jeder 5s-Messung):
///   1. **CPU > 85%**: Polling → ThrottledInterval
///   2. **BatterySaver aktiv**: Polling → ThrottledInterval
/// Rückkehr zum NormalInterval erst nach 3 Messungen unter 80% (Hysterese).
///
/// ## API
/// <see cref="GetCurrentWindowContextAsync"/> liefert den gecachten Kontext (bei Fehlern → Unknown).
/// Fallback: direkter Detector-Aufruf wenn Polling noch nicht gestartet.
/// </summary>
public sealed class ContextAnalysisEngine : IContextAnalysisEngine, IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Normales Polling-Intervall.
    /// </summary>
    public static readonly TimeSpan NormalInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Gedrosseltes Intervall bei Performance-Airbag-Aktivierung.
    /// 10× langsamer als NormalInterval → spürbare Entlastung.
    /// </summary>
    public static readonly TimeSpan ThrottledInterval = TimeSpan.FromMilliseconds(5000);

    // ── Dependencies ──────────────────────────────────────────────────────────

    private readonly WindowDetectionService _detector;
    private readonly CpuUsageMonitor _cpuMonitor;
    private readonly ISettingsService _settingsService;
    private readonly ILogger<ContextAnalysisEngine> _logger;

    // ── Polling-State ─────────────────────────────────────────────────────────

    private CancellationTokenSource? _pollCts;
    /// <summary>
    /// A non-null task marks the engine as started. It switches GetCurrentWindowContextAsync to the
    /// cache and makes StartAsync refuse. StopAsync does not clear it.
    /// </summary>
    private Task? _pollTask;
    private bool _isDisposed;

    // Volatile für lock-freien Zugriff aus Polling-Thread UND aus API-Aufrufen.
    private volatile WindowContextType _cachedContext = WindowContextType.Unknown;
    /// <summary>
    /// Written only by the polling loop and read by API callers.
    /// </summary>
    private volatile bool _isThrottled = false;

    // Airbag-Recovery-Zähler: Ende der Throttle-Periode erst nach N ruhigen Messungen.
    private int _consecutiveLowCpuCount = 0;
    /// <summary>
    /// Recovery needs three straight measurements below 80% at the 5 s cadence, which is at least
    /// about 15 s after the load drops.
    /// </summary>
    private const int    ThrottleRecoveryCount     = 3;
    /// <summary>
    /// While throttled, readings between 80% and 85% neither throttle again nor count toward
    /// recovery; they reset the streak.
    /// </summary>
    private const double ThrottleRecoveryThreshold = 0.80; // < 80% statt 85% → Hysterese

    /// <summary>
    /// Empty rather than null when no process is known.
    /// </summary>
    private volatile string _cachedProcessName = string.Empty;

    // CPU-Messintervall: Nur alle 5 Sekunden messen (12×/Minute) statt alle 500ms (120×/Minute).
    private static readonly TimeSpan CpuMeasureInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// MinValue would make the first check measure at once; StartAsync overwrites it after taking
    /// the baseline.
    /// </summary>
    private DateTimeOffset _lastCpuMeasureAt = DateTimeOffset.MinValue;

    // ── Constructor ───────────────────────────────────────────────────────────

    public ContextAnalysisEngine(
        ISettingsService settingsService,
        ILogger<ContextAnalysisEngine> logger,
        ILogger<WindowDetectionService> detectorLogger,
        ILogger<CpuUsageMonitor> cpuLogger)
    {
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _detector = new WindowDetectionService(detectorLogger);
        _cpuMonitor = new CpuUsageMonitor(cpuLogger);
    }

    // -------------------------------------------------------------------------
    // Lifecycle
    // -------------------------------------------------------------------------

    /// <summary>
    /// Startet den asynchronen Polling-Thread.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (_pollTask is not null)
        {
            _logger.LogWarning("ContextAnalysisEngine bereits gestartet.");
            return;
        }

        // Baseline einmalig beim Start setzen.
        await _cpuMonitor.MeasureAsync(cancellationToken);
        // Stamped after the baseline so the loop's first airbag measurement comes one
        // CpuMeasureInterval later.
        _lastCpuMeasureAt = DateTimeOffset.UtcNow;

        // Linked, so either cancelling the caller's token or calling StopAsync ends the loop.
        _pollCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Not awaited here; the task is kept so StopAsync can wait for the loop to end.
        _pollTask = RunPollingLoopAsync(_pollCts.Token);

        _logger.LogInformation(
            "ContextAnalysisEngine gestartet. Normal={Normal}ms | Throttled={Throttled}ms",
            NormalInterval.TotalMilliseconds,
            ThrottledInterval.TotalMilliseconds);
    }

    /// <summary>
    /// Stoppt das Polling sicher und wartet auf den Hintergrund-Task.
    /// </summary>
    public async Task StopAsync()
    {
        // A repeated StopAsync skips the cancel and only awaits the already finished task.
        if (_pollCts is not null && !_pollCts.IsCancellationRequested)
        {
            await _pollCts.CancelAsync();
        }

        if (_pollTask is not null)
        {
            // The loop catches cancellation only around detection and the delay. A cancellation
            // thrown during the CPU measurement leaves the task and is caught here.
            try { await _pollTask; }
            catch (OperationCanceledException) { /* Erwartet */ }
        }

        _logger.LogInformation("ContextAnalysisEngine gestoppt.");
    }

    // -------------------------------------------------------------------------
    // IContextAnalysisEngine Implementation
    // -------------------------------------------------------------------------

    /// <summary>
    /// Gibt den gecachten Kontext sofort zurück (ohne API-Latenz).
    /// Fallback: direkter Detector-Aufruf wenn Polling noch nicht gestartet.
    /// </summary>
    public Task<WindowContextType> GetCurrentWindowContextAsync(CancellationToken cancellationToken = default)
    {
        // Before StartAsync, every call runs a detection directly and also refreshes the cache.
        if (_pollTask is null)
        {
            return DetectOnDemandAsync(cancellationToken);
        }

        // The cached value is at most one polling interval old (500 ms, or 5 s when throttled),
        // plus the time a detection takes.
        return Task.FromResult(_cachedContext);
    }

    /// <summary>
    /// Prüft ob ein Prozessname auf der Blacklist der aktuellen Settings steht.
    /// Case-insensitiv. Gibt <c>false</c> zurück wenn Settings nicht geladen.
    /// </summary>
    public bool IsProcessBlacklisted(string processName)
    {
        // Null and empty names are never blacklisted.
        if (string.IsNullOrEmpty(processName))
        {
            return false;
        }

        var currentSettings = _settingsService.CurrentSettings;
        if (currentSettings?.BlacklistedProcessNames is not { Count: > 0 } blacklist)
        {
            return false;
        }

        // Exact ordinal match ignoring case, with no trimming or extension handling, so "game" and
        // "game.exe" do not match.
        return blacklist.Any(blacklisted =>
            string.Equals(blacklisted, processName, StringComparison.OrdinalIgnoreCase));
    }

    /// <inheritdoc />
    public string GetCurrentProcessName() => _cachedProcessName;

    /// <summary>
    /// Gibt an ob der Performance-Airbag aktiv ist.
    /// Nutzung: Logging, UI-Diagnosen, Testzwecke.
    /// </summary>
    public bool IsThrottled => _isThrottled;

    /// <summary>
    /// Gibt das aktuell aktive Polling-Intervall zurück.
    /// NormalInterval wenn kein Throttling, ThrottledInterval wenn Airbag aktiv.
    /// </summary>
    public TimeSpan CurrentInterval => _isThrottled ? ThrottledInterval : NormalInterval;

    // -------------------------------------------------------------------------
    // Private Helpers – Polling
    // -------------------------------------------------------------------------

    private async Task RunPollingLoopAsync(CancellationToken cancellationToken)
    {
        _logger.LogDebug("Polling-Loop gestartet.");

        // The airbag check runs before detection, so the delay at the end of the same iteration
        // already uses the new throttle state.
        while (!cancellationToken.IsCancellationRequested)
        {
            // --- Performance-Airbag-Prüfung (nur alle CpuMeasureInterval Sekunden) ---
            // Eine CPU-Messung in jedem 500ms-Zyklus wäre selbst ein Performance-Problem.
            // Daher nur alle 5 Sekunden messen.
            await UpdateAirbagStateAsync(cancellationToken);

            // --- Fenstererkennung ---
            try
            {
                var detection = await _detector.DetectCurrentWindowAsync(cancellationToken);
                UpdateCache(detection);
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the loop without resetting the cache to Unknown.
                break;
            }
            catch (Exception ex)
            {
                // Fehler → Unknown. Pipeline soll nie blockiert werden.
                _logger.LogDebug(ex, "Fenstererkennungs-Fehler im Loop → Unknown.");
                // Both fields are reset so a stale process name or blacklist match does not
                // outlive a failed detection.
                _cachedContext = WindowContextType.Unknown;
                _cachedProcessName = string.Empty;
            }

            var interval = _isThrottled ? ThrottledInterval : NormalInterval;

            try
            {
                await Task.Delay(interval, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        _logger.LogDebug("Polling-Loop beendet.");
    }

    /// <summary>
    /// Performance-Airbag: Misst CPU höchstens einmal alle <see cref="CpuMeasureInterval"/> (5s).
    /// Dazwischen wird die Prüfung übersprungen.
    /// </summary>
    private async Task UpdateAirbagStateAsync(CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;
        // At 500 ms polling about every tenth iteration measures; at 5000 ms every iteration does.
        if (now - _lastCpuMeasureAt < CpuMeasureInterval)
        {
            return; // Noch nicht lange genug her → überspringen
        }

        // Stamped before the await, so a slow or failing measurement still waits a full interval
        // before the next try.
        _lastCpuMeasureAt = now;

        var cpuValue = await _cpuMonitor.MeasureAsync(cancellationToken);
        var isBatterySaver = CpuUsageMonitor.IsBatterySaverActive();

        // CPU is a fraction where 0.85 means 85%, the same scale as ThrottleRecoveryThreshold and
        // the P1 log format. Battery saver throttles regardless of CPU.
        var shouldThrottle = cpuValue > 0.85 || isBatterySaver;

        if (shouldThrottle)
        {
            // Any throttle condition, including battery saver alone, restarts the recovery streak.
            _consecutiveLowCpuCount = 0; // Reset bei erneutem Peak

            // Logged only on the switch, not on every throttled measurement.
            if (!_isThrottled)
            {
                _isThrottled = true;
                _logger.LogWarning(
                    "⚠ Performance-Airbag AKTIV: CPU={Cpu:P1} | BatterySaver={BS} | Polling: {Old}ms → {New}ms",
                    cpuValue, isBatterySaver,
                    NormalInterval.TotalMilliseconds,
                    ThrottledInterval.TotalMilliseconds);
            }
        }
        else if (_isThrottled)
        {
            // Airbag aktiv — Recovery-Zähler nur bei CPU unter der Hysterese-Schwelle erhöhen
            if (cpuValue < ThrottleRecoveryThreshold)
            {
                // The streak is counted only while throttled; outside throttling it stays 0.
                _consecutiveLowCpuCount++;

                if (_consecutiveLowCpuCount >= ThrottleRecoveryCount)
                {
                    _isThrottled = false;
                    // Reset so the next throttle period starts its recovery from zero.
                    _consecutiveLowCpuCount = 0;
                    _logger.LogInformation(
                        "✅ Performance-Airbag DEAKTIVIERT: CPU={Cpu:P1} | Polling: {Throttled}ms → {Normal}ms",
                        cpuValue,
                        ThrottledInterval.TotalMilliseconds,
                        NormalInterval.TotalMilliseconds);
                }
                else
                {
                    _logger.LogDebug(
                        "Airbag Recovery: {Count}/{Target} (CPU={Cpu:P1})",
                        _consecutiveLowCpuCount, ThrottleRecoveryCount, cpuValue);
                }
            }
            else
            {
                // A reading that is not high enough to throttle but not below 80% still breaks the
                // streak.
                _consecutiveLowCpuCount = 0;
            }
        }
    }

    private void UpdateCache(WindowDetectionResult detection)
    {
        var context = detection.ContextType;

        // The blacklist is read from the current settings on every detection, so edits take effect
        // on the next poll. A match overrides the detector's context and skips the change log.
        if (!string.IsNullOrEmpty(detection.ProcessName) && IsProcessBlacklisted(detection.ProcessName))
        {
            _logger.LogDebug("Prozess '{Process}' auf Blacklist — Context: Blacklisted.",
                detection.ProcessName);
            _cachedContext = WindowContextType.Blacklisted;
            _cachedProcessName = detection.ProcessName;
            return;
        }

        // Logging only on change keeps a 500 ms loop from flooding the log.
        if (context != _cachedContext)
        {
            _logger.LogInformation(
                "Kontext-Wechsel: {Old} → {New} (Prozess: {Process}) [Throttled={Throttled} | Intervall={Interval}ms]",
                _cachedContext, context, detection.ProcessName,
                _isThrottled, CurrentInterval.TotalMilliseconds);
        }

        _cachedContext = context;
        // A null process name is stored as empty.
        _cachedProcessName = detection.ProcessName ?? string.Empty;
    }

    // -------------------------------------------------------------------------
    // Private Helpers – On-Demand-Fallback
    // -------------------------------------------------------------------------

    /// <summary>
    /// Direkter Detector-Aufruf wenn das Polling noch nicht gestartet ist.
    /// </summary>
    private async Task<WindowContextType> DetectOnDemandAsync(CancellationToken cancellationToken)
    {
        _logger.LogDebug("On-Demand-Erkennung (Polling nicht aktiv).");

        try
        {
            var detection = await _detector.DetectCurrentWindowAsync(cancellationToken);
            // The detector's context is stored as it is; no blacklist check is applied on this
            // path.
            _cachedContext = detection.ContextType;
            _cachedProcessName = detection.ProcessName ?? string.Empty;
            return _cachedContext;
        }
        catch
        {
            // Any failure, including cancellation, returns Unknown and leaves the cache as it was.
            return WindowContextType.Unknown;
        }
    }

    // -------------------------------------------------------------------------
    // IAsyncDisposable / IDisposable
    // -------------------------------------------------------------------------

    public async ValueTask DisposeAsync()
    {
        // Both dispose paths share this flag, so whichever runs first does the work and the other
        // becomes a no-op.
        if (_isDisposed)
            return;

        // The loop is stopped and awaited before its token source is disposed.
        await StopAsync();
        _pollCts?.Dispose();
        _isDisposed = true;

        _logger.LogDebug("ContextAnalysisEngine disposed (async).");
    }

    public void Dispose()
    {
        if (_isDisposed)
            return;

        // Cancels the loop without waiting for it to finish.
        _pollCts?.Cancel();
        _pollCts?.Dispose();
        _isDisposed = true;

        _logger.LogDebug("ContextAnalysisEngine disposed (sync).");
    }
}
