using AmbientFlow.Core.Engine;
using AmbientFlow.Core.Services;
using AmbientFlow.Infrastructure.Services;
using AmbientFlow.Infrastructure.Win32;
using Microsoft.Extensions.Logging;

// Start von AmbientFlow: erzeugt die Dienste, prüft die Lizenz und lässt die Engine
// bis Strg+C jede Sekunde das Profil berechnen.
LocalizationService.InitializeSystemCulture();

using var loggerFactory = LoggerFactory.Create(builder => builder.AddConsole().SetMinimumLevel(LogLevel.Information));
var logger = loggerFactory.CreateLogger("AmbientFlow");

var settingsService = new SettingsService();
var settings = await settingsService.LoadAsync();

using var httpClient = new HttpClient();
var licensing = new LemonSqueezyLicensingService(httpClient, loggerFactory.CreateLogger<LemonSqueezyLicensingService>(), settingsService);

// Exactly two arguments in the form "--activate <key>" trigger activation only. The program then
// exits without starting any engine.
if (args is ["--activate", var licenseKey])
{
    bool activated = await licensing.ActivateLicenseAsync(licenseKey);
    Console.WriteLine(activated
        ? LocalizationService.Localize("Lizenz aktiviert.", "Licence activated.")
        : LocalizationService.Localize("Lizenz nicht aktiviert.", "Licence not activated."));
    return;
}

// Validation only logs its result. A null result is logged as "unbekannt", and startup continues
// whatever the outcome.
if (!string.IsNullOrWhiteSpace(settings.LicenseKey))
{
    bool? valid = await licensing.ValidateLicenseAsync(settings.LicenseKey);
    logger.LogInformation("Lizenzprüfung: {Valid}", valid?.ToString() ?? "unbekannt");
}

var worktimeScheduler = new WorktimeScheduler(settingsService, loggerFactory.CreateLogger<WorktimeScheduler>());
var contextEngine = new ContextAnalysisEngine(
    settingsService,
    loggerFactory.CreateLogger<ContextAnalysisEngine>(),
    loggerFactory.CreateLogger<WindowDetectionService>(),
    loggerFactory.CreateLogger<CpuUsageMonitor>());
using var engine = new AmbientProfileEngine(
    new ColorMatrixFactory(),
    worktimeScheduler,
    new WeatherService(),
    contextEngine,
    settingsService,
    loggerFactory.CreateLogger<AmbientProfileEngine>());

engine.ProfileCalculated += (_, profile) => Console.WriteLine(
    $"{profile.ActivePhase} R={profile.FinalMatrix.M11:F3} G={profile.FinalMatrix.M22:F3} B={profile.FinalMatrix.M33:F3} " +
    $"Rendering={profile.IsRenderingEnabled} Blacklist={profile.IsBlacklistActive} NightLight={profile.IsNightLightActive}");

// Restzeit des Override-Timers für das Ausblenden in der letzten Minute (ab der nächsten Berechnung).
engine.ProfileCalculated += (_, _) => engine.BioTimeRemainingSeconds =
    settingsService.CurrentSettings.OverrideUntil is { } until ? Math.Max(0, (until - DateTimeOffset.UtcNow).TotalSeconds) : 0;

// SystemEvents gibt es nur unter Windows.
using var sessionTracker = OperatingSystem.IsWindows()
    ? new SystemEventTracker(loggerFactory.CreateLogger<SystemEventTracker>())
    : null;
if (sessionTracker is not null)
{
    // Pause and resume are fire-and-forget, so the session event handler never waits on a profile
    // calculation.
    sessionTracker.SessionLocked += (_, _) => _ = engine.PauseAsync();
    sessionTracker.SessionUnlocked += (_, _) => _ = engine.ResumeAsync();
    sessionTracker.StartListening();
}

using var cts = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    // Setting Cancel keeps the process alive, so the delay below ends through the token and the
    // stop sequence still runs.
    e.Cancel = true;
    cts.Cancel();
};

// The context engine starts first because engine.StartAsync runs its first calculation right away,
// and that calculation queries the window context.
await contextEngine.StartAsync(cts.Token);
await engine.StartAsync(cts.Token);

try
{
    // Blocks until Ctrl+C cancels the token.
    await Task.Delay(Timeout.Infinite, cts.Token);
}
catch (OperationCanceledException)
{
    // Strg+C: regulär beenden.
}

// Stops in reverse start order, so the profile loop ends before the context engine it queries.
await engine.StopAsync();
await contextEngine.StopAsync();
