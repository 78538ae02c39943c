/*
 * Computes the screen colour-filter profile that an overlay applies, about once per second, and
 * hands each result to subscribers through the ProfileCalculated event. StartAsync launches a
 * background loop that calls CalculateCurrentProfileAsync while IsActive is true, and settings
 * changes trigger an extra calculation. Each calculation reads the user settings, picks a phase
 * from the automation schedule or the manual override, scales that phase's base matrix by slider
 * strength and manual weather, and blends it through ProfileFadeEngine. Fields such as
 * _lastActivePhase, _lastAppliedMatrix and _snapOnNextCalculation carry state between calculations
 * to decide when a fade starts, continues or is skipped. Pause, Resume, Stop and
 * ApplyIdentityMatrix change that state or emit a neutral profile directly.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using AmbientFlow.Core.Enums;
using AmbientFlow.Core.Interfaces;
using AmbientFlow.Core.Models;
using AmbientFlow.Core.Services;

namespace AmbientFlow.Core.Engine;

/// <summary>
/// Implementation der <see cref="IAmbientProfileEngine"/>.
///
/// <para><b>Lebenszyklus:</b> Der Konstruktor richtet ausschliesslich die Abhaengigkeiten ein.
/// Der eigentliche Start erfolgt ueber <see cref="StartAsync"/>.</para>
///
/// <para><b>Logging:</b> Alle ILogger-Aufrufe nutzen strukturierte Vorlagen.</para>
///
/// <para><b>Phasen:</b> Die aktive Phase stammt aus dem Automatik-Zeitplan oder aus dem
/// manuellen Profil-Override. Uebergaenge werden ueber die Fade-Engine weich ueberblendet.</para>
/// </summary>
public sealed class AmbientProfileEngine : IAmbientProfileEngine, IDisposable
{
    // ------------------------------------------------------------------ Dependencies
    private readonly IColorMatrixFactory _matrixFactory;
    private readonly IWorktimeScheduler _worktimeScheduler;
    private readonly IWeatherService _weatherService;
    private readonly ISettingsService _settingsService;
    private readonly IContextAnalysisEngine _contextEngine;
    private readonly ILogger<AmbientProfileEngine> _logger;
    private readonly AutomationScheduler _automationScheduler;

    // ------------------------------------------------------------------ Engine-Lifecycle
    private CancellationTokenSource? _engineCts;
    /// <summary>
    /// Task of the periodic loop started in StartAsync; StopAsync awaits it after cancelling
    /// _engineCts.
    /// </summary>
    private Task? _engineLoopTask;
    private bool _isDisposed;

    // ------------------------------------------------------------------ Fade-Übergangssteuerung
    private readonly ProfileFadeEngine _fadeEngine;
    /// <summary>
    /// Phase of the previous full calculation; a new phase that differs from it starts a fade from
    /// _lastAppliedMatrix.
    /// </summary>
    private AmbientPhase _lastActivePhase;
    /// <summary>
    /// Records the automation flag of the last full calculation.
    /// </summary>
    private bool _lastAutomationState;
    /// <summary>
    /// One-shot flag set by StopActiveFade, ForceSnapOnNextCalculation, ApplyIdentityMatrix and
    /// override expiry; the next full calculation jumps straight to its target and clears it.
    /// </summary>
    private bool _snapOnNextCalculation;
    /// <summary>
    /// Matrix produced by the last calculation before clamping; it becomes the start point of the
    /// next phase fade.
    /// </summary>
    private AmbientColorMatrix _lastAppliedMatrix = AmbientColorMatrix.CreateIdentity();
    private AmbientColorMatrix _fadeSourceMatrix = AmbientColorMatrix.CreateIdentity();
    private bool _firstCalculation = true;
    /// <summary>
    /// Captured when the engine is constructed, not when StartAsync runs, so the morning wake-up
    /// ramp counts from construction.
    /// </summary>
    private readonly DateTime _engineStartTime = DateTime.Now;

    // ------------------------------------------------------------------ Engine-Loop-Intervall
    private static readonly TimeSpan EngineLoopInterval = TimeSpan.FromSeconds(1);

    // ------------------------------------------------------------------ Night Light
    private readonly NightLightDetector _nightLightDetector = new();

    // ------------------------------------------------------------------ Brightness floor
    private const float BrightnessFloor = 0.3f;

    /// <summary>
    /// Every dependency is required and null throws; the automation scheduler and fade engine are
    /// created here with null loggers, so their own log output is discarded.
    /// </summary>
    public AmbientProfileEngine(
        IColorMatrixFactory matrixFactory,
        IWorktimeScheduler worktimeScheduler,
        IWeatherService weatherService,
        IContextAnalysisEngine contextEngine,
        ISettingsService settingsService,
        ILogger<AmbientProfileEngine> logger)
    {
        _matrixFactory = matrixFactory ?? throw new ArgumentNullException(nameof(matrixFactory));
        _worktimeScheduler = worktimeScheduler ?? throw new ArgumentNullException(nameof(worktimeScheduler));
        _weatherService = weatherService ?? throw new ArgumentNullException(nameof(weatherService));
        _contextEngine = contextEngine ?? throw new ArgumentNullException(nameof(contextEngine));
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // The scheduler shares the same settings service, and its slot list is refreshed from
        // settings on each calculation.
        _automationScheduler = new AutomationScheduler(NullLogger<AutomationScheduler>.Instance, _settingsService);
        _fadeEngine = new ProfileFadeEngine(NullLogger<ProfileFadeEngine>.Instance);

        // Recalculates on any settings change only while the engine is active; the task is
        // discarded, so it runs independently of the one-second loop and its result reaches
        // subscribers only through the event.
        _settingsService.SettingsChanged += (s, e) => { if (IsActive) _ = CalculateCurrentProfileAsync(); };
    }

    /// <inheritdoc/>
    public bool IsActive { get; private set; }

    /// <inheritdoc/>
    public event EventHandler<AmbientProfile>? ProfileCalculated;

    /// <summary>
    /// Standardwert von 60s für den Bio-Override-Überblenden. Konfigurierbar.
    /// </summary>
    public int BioFadeDurationSeconds { get; set; } = 60;

    /// <summary>
    /// Verbleibende Zeit des manuellen Profil-Overrides in Sekunden.
    /// </summary>
    public double BioTimeRemainingSeconds { get; set; }

    /// <summary>
    /// Berechnet das aktuelle Profil und meldet es über ProfileCalculated.
    /// </summary>
    public async Task<AmbientProfile> CalculateCurrentProfileAsync()
    {
        // Any exception in the calculation is caught below and turned into a disabled profile,
        // which is returned but not raised through ProfileCalculated.
        try
        {
            // Uses the cached settings if present, otherwise loads them.
            UserSettings settings = _settingsService.CurrentSettings ?? await _settingsService.LoadAsync();

            // The schedule is re-read every time so edited day slots take effect on the next tick.
            if (_automationScheduler != null && settings?.CurrentDaySlots != null)
            {
                _automationScheduler.UpdateSchedule(settings.CurrentDaySlots);
            }

            // An OverrideUntil equal to DateTimeOffset.MaxValue never expires here; any other
            // value is compared against the current UTC time.
            if (settings.OverrideUntil.HasValue && settings.OverrideUntil.Value != DateTimeOffset.MaxValue)
            {
                if (DateTimeOffset.UtcNow >= settings.OverrideUntil.Value)
                {
                    _logger.LogInformation("Override-Timer abgelaufen ({ExpiresAt}). Alle Overrides werden zurückgesetzt.", settings.OverrideUntil.Value);
                    // Expiry saves a copy with all overrides cleared and automation on, then the
                    // settings are re-read so the rest of this calculation sees the reset values.
                    await ResetAllOverridesAsync(settings);
                    settings = _settingsService.CurrentSettings ?? await _settingsService.LoadAsync();
                }
            }

            // The Windows night-light state is sampled on every calculation and copied into
            // whichever profile is returned.
            bool isNightLight = _nightLightDetector.IsNightLightEnabled();

            // With the global toggle off, the fade state is reset to identity and the remembered
            // phase to Linear, so turning it back on fades from an unfiltered screen into the
            // scheduled phase.
            if (!settings.IsAmbientFlowActive)
            {
                _logger.LogDebug("Rendering deaktiviert (Global Toggle off).");
                _lastActivePhase = AmbientPhase.Linear;
                _lastAppliedMatrix = AmbientColorMatrix.CreateIdentity();
                _fadeSourceMatrix = AmbientColorMatrix.CreateIdentity();
                _fadeEngine.SnapToTarget(AmbientColorMatrix.CreateIdentity());
                AmbientProfile disabledProfile = BuildDisabledProfile(isNightLight);
                RaiseProfileCalculated(disabledProfile);
                return disabledProfile;
            }

            // Neither automation nor a manual override: an identity profile is emitted, and
            // _lastAppliedMatrix becomes identity so a later phase fade starts from no filter.
            if (!settings.IsAutomationActive && !settings.IsProfileOverrideActive)
            {
                AmbientProfile legacyProfile = new()
                {
                    FinalMatrix = AmbientColorMatrix.CreateIdentity(),
                    ActivePhase = AmbientPhase.Linear,
                    IsManualOverrideActive = false,
                    
                    HelpText = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? "No profile active: System defaults" : "Kein Profil aktiv: System-Standardwerte"
                };

                RaiseProfileCalculated(legacyProfile);
                _lastAppliedMatrix = legacyProfile.FinalMatrix.Clone();
                return legacyProfile;
            }

            AmbientPhase activePhase = await DeterminePhaseAsync(settings);
            _logger.LogDebug("Aktive Phase: {Phase}", activePhase);

            AmbientColorMatrix baseMatrix = await _matrixFactory.GetMatrixForProfileAsync(activePhase);
            _logger.LogDebug(
                "Basis-Matrix geladen: R={R:F3} G={G:F3} B={B:F3}",
                baseMatrix.M11, baseMatrix.M22, baseMatrix.M33);

            WindowContextType windowContext =
                await _contextEngine.GetCurrentWindowContextAsync();

            // Blacklisting needs both a non-empty process list and a window context reported as
            // Blacklisted.
            if (IsProcessBlacklisted(settings, windowContext))
            {
                _logger.LogDebug("Prozess auf Blacklist — Overlay auf 0% gesetzt.");

                // Here only Relax and Kreativ select their own slider; every other phase,
                // including Regeneration and EveningBalance, takes FocusIntensity, and the value
                // is passed on unclamped.
                float blacklistedIntensity = activePhase switch
                {
                    AmbientPhase.Relax => settings.RelaxIntensity,
                    AmbientPhase.Kreativ => settings.CreativeIntensity,
                    _ => settings.FocusIntensity
                };

                // The blacklisted profile carries the unscaled base matrix with opacity 0 and
                // leaves the fade state and _lastAppliedMatrix untouched.
                AmbientProfile blacklistedProfile = BuildBlacklistedProfile(
                    activePhase, baseMatrix, windowContext, blacklistedIntensity, isNightLight,
                    GetHelpText(activePhase));

                RaiseProfileCalculated(blacklistedProfile);
                return blacklistedProfile;
            }

            float sliderIntensity;
            // Each phase reads one of the three user sliders, clamped to 0..1; Fokus, Activation
            // and any unlisted phase use the focus slider.
            switch (activePhase)
            {
                case AmbientPhase.Relax:
                case AmbientPhase.Regeneration:
                case AmbientPhase.EveningBalance:
                    sliderIntensity = Math.Clamp(settings.RelaxIntensity, 0.0f, 1.0f);
                    break;
                case AmbientPhase.Kreativ:
                    sliderIntensity = Math.Clamp(settings.CreativeIntensity, 0.0f, 1.0f);
                    break;
                case AmbientPhase.Fokus:
                case AmbientPhase.Activation:
                default:
                    sliderIntensity = Math.Clamp(settings.FocusIntensity, 0.0f, 1.0f);
                    break;
            }

            // Phasenabhängige Obergrenze der Filterstärke
            float phaseCeilingFactor;
            switch (activePhase)
            {
                case AmbientPhase.Relax:
                case AmbientPhase.Regeneration:
                case AmbientPhase.EveningBalance:
                    phaseCeilingFactor = 0.5625f;
                    break;
                case AmbientPhase.Kreativ:
                    phaseCeilingFactor = 0.75f;
                    break;
                default:
                    phaseCeilingFactor = 1.0f;
                    break;
            }

            // Maps the slider into 0.01..(0.01 + 0.99 × ceiling); for example slider 0.5 in Relax
            // gives 0.01 + 0.5 × 0.5625 × 0.99 ≈ 0.288, while slider 1 in Fokus gives exactly 1.0.
            float mappedStrength = 0.01f + (sliderIntensity * phaseCeilingFactor * 0.99f);
            const float physicalFloor = 0.01f;
            // Keeps strength inside 0.01..1 so a zero slider still applies a minimal filter.
            float strength = Math.Clamp(mappedStrength, physicalFloor, 1.0f);

            // Weather is taken only from the manual override here; without it, or for an unlisted
            // ManualWeather value, the throttle stays 1.0 and the condition stays Unknown.
            WeatherCondition weatherCondition = WeatherCondition.Unknown;
            float weatherThrottle = 1.0f;

            // Manueller Wetter-Override überschreibt automatische Erkennung
            if (settings.IsWeatherOverrideActive)
            {
                switch (settings.ManualWeather)
                {
                    case WeatherCondition.Sunny:
                        weatherThrottle = 1.0f;
                        weatherCondition = WeatherCondition.Sunny;
                        break;
                    case WeatherCondition.Overcast:
                        weatherThrottle = 0.85f;
                        weatherCondition = WeatherCondition.Overcast;
                        break;
                    case WeatherCondition.Rainy:
                        weatherThrottle = 0.75f;
                        weatherCondition = WeatherCondition.Rainy;
                        break;
                    case WeatherCondition.Thunderstorm:
                        weatherThrottle = 0.65f;
                        weatherCondition = WeatherCondition.Thunderstorm;
                        break;
                }
            }

            AmbientColorMatrix microAdjustedMatrix = AmbientColorMatrix.CreateIdentity();
            // Moves each diagonal channel from 1 toward the base value by strength; with base M33
            // = 0.6 and strength 0.5, M33 becomes 1 − 0.5 × 0.4 = 0.8.
            microAdjustedMatrix.M11 = 1.0f - strength * (1.0f - baseMatrix.M11);
            microAdjustedMatrix.M22 = 1.0f - strength * (1.0f - baseMatrix.M22);
            microAdjustedMatrix.M33 = 1.0f - strength * (1.0f - baseMatrix.M33);

            // The throttle scales all three channels uniformly; with Overcast (0.85) the 0.8 above
            // becomes 0.68.
            microAdjustedMatrix.M11 *= weatherThrottle;
            microAdjustedMatrix.M22 *= weatherThrottle;
            microAdjustedMatrix.M33 *= weatherThrottle;

            AmbientColorMatrix targetMatrix = microAdjustedMatrix.Clone();

            if (settings.IsMorningWakeupEnabled)
            {
                // During the first two minutes after construction the target is ramped up from
                // identity; at one minute morningFade is 0.5, giving a matrix halfway between
                // identity and the computed target.
                TimeSpan sinceStart = DateTime.Now - _engineStartTime;
                if (sinceStart.TotalMinutes < 2.0)
                {
                    float morningFade = (float)(sinceStart.TotalMinutes / 2.0);
                    targetMatrix = ProfileFadeEngine.Lerp(AmbientColorMatrix.CreateIdentity(), targetMatrix, morningFade);
                }
            }

            // Opacity stays 1.0 on the full-calculation path; only the disabled and blacklisted
            // profiles use 0.
            float calculatedOpacity = 1.0f;

            AmbientColorMatrix blendedMatrix;

            // A requested snap wins over any fade: the fade engine jumps to the target and the
            // current phase is recorded so no new fade starts next tick.
            if (_snapOnNextCalculation)
            {
                _fadeEngine.SnapToTarget(targetMatrix);
                blendedMatrix = targetMatrix.Clone();
                _lastActivePhase = activePhase;
                _snapOnNextCalculation = false;
                _logger.LogInformation("UI-Aktion erkannt: 5-Minuten-Fade übersprungen, harter Snap ausgeführt.");
            }
            else if (settings.IsAutomationActive)
            {
                // Under automation a phase change fades over 120 seconds from whatever was last
                // applied, so a switch in mid-fade continues from the partly blended matrix.
                if (activePhase != _lastActivePhase)
                {
                    _fadeSourceMatrix = _lastAppliedMatrix.Clone();
                    _lastActivePhase = activePhase;
                    _fadeEngine.StartFade(_fadeSourceMatrix, targetMatrix, TimeSpan.FromSeconds(120));
                    blendedMatrix = _fadeEngine.Tick();
                }
                else if (_fadeEngine.IsFading)
                {
                    // While a fade runs, its target follows the freshly computed matrix, so slider
                    // or weather changes are absorbed without restarting the fade.
                    _fadeEngine.UpdateTarget(targetMatrix);
                    blendedMatrix = _fadeEngine.Tick();
                }
                else
                {
                    blendedMatrix = targetMatrix.Clone();
                }
            }
            else
            {
                // With a manual override the same logic applies but the fade lasts only one
                // second.
                if (activePhase != _lastActivePhase)
                {
                    _fadeSourceMatrix = _lastAppliedMatrix.Clone();
                    _lastActivePhase = activePhase;
                    _fadeEngine.StartFade(_fadeSourceMatrix, targetMatrix, TimeSpan.FromSeconds(1));
                    blendedMatrix = _fadeEngine.Tick();
                }
                else if (_fadeEngine.IsFading)
                {
                    _fadeEngine.UpdateTarget(targetMatrix);
                    blendedMatrix = _fadeEngine.Tick();
                }
                else
                {
                    blendedMatrix = targetMatrix.Clone();
                }
            }

            _lastAutomationState = settings.IsAutomationActive;
            
            // Over the last BioFadeDurationSeconds of a manual override the filter is faded back
            // toward identity; with 60 s configured and 30 s remaining the blend factor is 0.5. A
            // remaining time of zero or above the fade duration leaves the matrix unchanged, which
            // also avoids dividing by a zero duration.
            double timeRemaining = BioTimeRemainingSeconds;
            double overrideBlendFactor = 1.0;
            if (settings.IsProfileOverrideActive && timeRemaining <= BioFadeDurationSeconds && timeRemaining > 0)
            {
                overrideBlendFactor = timeRemaining / BioFadeDurationSeconds;
                blendedMatrix = ProfileFadeEngine.Lerp(AmbientColorMatrix.CreateIdentity(), blendedMatrix, (float)overrideBlendFactor);
            }

            // Stored before clamping, so the next fade starts from the unclamped blend.
            _lastAppliedMatrix = blendedMatrix.Clone();
            blendedMatrix.ApplyClamping();

            // Both slider-related fields carry the clamped slider value, not the mapped strength.
            AmbientProfile profile = new()
            {
                ActivePhase = activePhase,
                ActiveMode = settings.ActiveMode,
                BaseMatrix = baseMatrix.Clone(),
                FinalMatrix = blendedMatrix,
                SliderIntensity = sliderIntensity,
                WeatherCondition = weatherCondition,
                WindowContext = windowContext,
                WeatherModifierRed = 1.0f,
                WeatherModifierBlue = 1.0f,
                WeatherThrottleFactor = weatherThrottle,
                Intensity = sliderIntensity,
                CalculatedOpacity = calculatedOpacity,
                IsRenderingEnabled = true,
                IsManualOverrideActive = settings.IsProfileOverrideActive,
                IsBlacklistActive = false,
                IsNightLightActive = isNightLight,
                HelpText = GetHelpText(activePhase),
                ActiveSeason = _worktimeScheduler.GetCurrentSeason(),
                CalculatedAt = DateTimeOffset.UtcNow,
            };

            // Subscribers are notified before the summary log line and before the caller receives
            // the profile.
            RaiseProfileCalculated(profile);

            _logger.LogInformation(
                "Profil: Phase={Phase} | Fade={Fading} | Opacity={Opacity:P0}",
                activePhase, _fadeEngine.IsFading, calculatedOpacity);

            return profile;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fatale Ausnahme in CalculateCurrentProfileAsync gefangen. System-Lockup verhindert.");
            return BuildDisabledProfile(_nightLightDetector.IsNightLightEnabled());
        }
    }

    /// <inheritdoc/>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // A second start is ignored, so only one loop runs at a time.
        if (IsActive)
        {
            _logger.LogWarning("StartAsync aufgerufen obwohl Engine bereits läuft.");
            return;
        }

        _logger.LogInformation("AmbientProfileEngine wird gestartet...");

        // Linking to the caller's token lets either that token or StopAsync end the loop.
        _engineCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        // IsActive MUSS vor CalculateCurrentProfileAsync gesetzt sein, sonst überschreibt
        // der erste Berechnungsaufruf das restaurierte Pause-Profil mit einem disabled-Profil.
        IsActive = true;

        // Start the 1-second periodic calculation loop in the background.
        _engineLoopTask = RunEngineLoopAsync(_engineCts.Token);

        // Sofortige Initialberechnung (jetzt ist IsActive bereits gesetzt).
        await CalculateCurrentProfileAsync();

        // Reached after the first profile has been calculated and raised.
        _logger.LogInformation("AmbientProfileEngine gestartet.");
    }

    /// <inheritdoc/>
    public async Task PauseAsync()
    {
        // Pausing leaves the loop running; it simply skips calculations while IsActive is false,
        // and settings changes are ignored too.
        if (!IsActive) return;

        IsActive = false;
        _logger.LogInformation("AmbientProfileEngine pausiert. CPU/GPU-Last: 0%.");

        // Rendering deaktivieren
        AmbientProfile disabledProfile = BuildDisabledProfile(_nightLightDetector.IsNightLightEnabled());
        // Subscribers receive a disabled profile so the overlay turns off immediately instead of
        // at the next tick.
        RaiseProfileCalculated(disabledProfile);
        await Task.CompletedTask;
    }

    /// <inheritdoc/>
    public async Task ResumeAsync()
    {
        // Resume does not start a loop itself; periodic updates continue only if the loop from
        // StartAsync is still running.
        if (IsActive) return;

        IsActive = true;
        _logger.LogInformation("AmbientProfileEngine fortgesetzt.");

        // Sofortige erneute Berechnung
        await CalculateCurrentProfileAsync();
    }

    /// <inheritdoc/>
    public async Task StopAsync()
    {
        _logger.LogInformation("AmbientProfileEngine wird gestoppt...");

        // Cleared first so a tick or settings change racing with the stop does not calculate
        // again.
        IsActive = false;

        if (_engineCts is not null && !_engineCts.IsCancellationRequested)
        {
            // The check avoids cancelling an already cancelled source; Dispose may also have
            // nulled it.
            await _engineCts.CancelAsync();
        }

        if (_engineLoopTask is not null)
        {
            try
            {
                // The loop normally exits by itself after catching the cancellation from
                // Task.Delay, so this await usually completes without throwing.
                await _engineLoopTask;
            }
            catch (OperationCanceledException)
            {
                // Erwartet beim Abbruch.
            }
        }

        _logger.LogInformation("AmbientProfileEngine gestoppt.");
    }

    /// <inheritdoc/>
    public void StopActiveFade()
    {
        // Only sets the flag; the fade actually ends when the next calculation snaps to its
        // target.
        _snapOnNextCalculation = true;
        _logger.LogInformation("Fade-Übergang manuell abgebrochen. Nächster Frame wird direkt gesetzt (Snap).");
    }

    /// <inheritdoc/>
    public void ForceSnapOnNextCalculation()
    {
        // Same effect as StopActiveFade; also called after an override expires so the return to
        // automation is immediate.
        _snapOnNextCalculation = true;
        _logger.LogInformation("ForceSnap gesetzt: Nächste Engine-Berechnung überspringt jeden Fade.");
    }

    /// <summary>
    /// Wendet eine 100 % reine Identitätsmatrix sofort und ohne Fade an.
    /// </summary>
    public void ApplyIdentityMatrix()
    {
        // The identity profile shown here lasts only until the next calculation, which snaps to
        // whatever the current settings produce.
        _logger.LogInformation("ApplyIdentityMatrix aufgerufen: Erzwinge Standard-Identitätsmatrix ohne Filter.");
        
        // Der nächste Berechnungszyklus soll jeden laufenden Fade überspringen.
        _snapOnNextCalculation = true;

        // Resetting the fade source, fade engine and last applied matrix makes any later phase
        // fade start from identity.
        _fadeSourceMatrix = AmbientColorMatrix.CreateIdentity();
        _fadeEngine.SnapToTarget(AmbientColorMatrix.CreateIdentity());
        
        _lastAppliedMatrix = AmbientColorMatrix.CreateIdentity();

        // Only the matrix, phase and help text are set; every other profile property keeps its
        // default.
        AmbientProfile identityProfile = new()
        {
            FinalMatrix = AmbientColorMatrix.CreateIdentity(),
            ActivePhase = AmbientPhase.Linear,
            HelpText = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? "Default (No Filter)" : "Standard (kein Filter)"
        };

        RaiseProfileCalculated(identityProfile);
    }

    // =========================================================
    // Private Engine-Methoden
    // =========================================================

    /// <summary>
    /// Kern-Loop der Engine: Berechnet periodisch jede Sekunde das aktuelle Profil.
    /// </summary>
    private async Task RunEngineLoopAsync(CancellationToken cancellationToken)
    {
        // Waits one interval before each calculation, so the first tick follows the immediate
        // calculation in StartAsync by about a second.
        _logger.LogDebug("Engine-Loop gestartet (Intervall: {Interval}s).", EngineLoopInterval.TotalSeconds);

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Cancellation during the delay surfaces as OperationCanceledException and ends
                // the loop normally.
                await Task.Delay(EngineLoopInterval, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // Ticks while paused only wait; no calculation or event happens.
            if (IsActive)
            {
                try
                {
                    await CalculateCurrentProfileAsync();
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Other exceptions are logged and the loop continues, so one failing tick does
                    // not stop later ones.
                    _logger.LogError(ex, "Fehler in der Profilberechnung — Engine-Loop läuft weiter.");
                }
            }
        }

        _logger.LogDebug("Engine-Loop beendet.");
    }

    /// <summary>
    /// Zwingend: setzt alle Manuellen Overrides sofort bei Timer-Ablauf und etabliert exklusiv die Zeitmanagement-Automatik.
    /// </summary>
    private async Task ResetAllOverridesAsync(UserSettings settings)
    {
        // Wir greifen auf eine neue isolierte Settings-Instanz über eine Serialisierungs-Klonung,
        // statt den Cache im Service mutabler oder inkonsistent Observable zu belassen.
        string json = System.Text.Json.JsonSerializer.Serialize(settings);
        // The JSON round trip produces a separate UserSettings instance, so the cached settings
        // object is not mutated in place before SaveAsync.
        var updatedSettings = System.Text.Json.JsonSerializer.Deserialize<UserSettings>(json);

        updatedSettings!.IsProfileOverrideActive = false;
        updatedSettings.IsWeatherOverrideActive = false;
        updatedSettings.OverrideUntil = null;
        updatedSettings.OverrideTimerDurationMinutes = 0;
        updatedSettings.IsAutomationActive = true; // Zwingendes Wiedereinschalten der Automatik

        // The caller reloads settings after this, relying on the saved values being visible
        // through the service.
        await _settingsService.SaveAsync(updatedSettings);
        _logger.LogInformation("Alle Overrides erfolgreich zurückgesetzt. Automatik ECHT reaktiviert.");
        ForceSnapOnNextCalculation();
    }

    /// <summary>
    /// Bestimmt die aktive Farbphase: Automatik hat Vorrang vor dem manuellen Override.
    /// </summary>
    private async Task<AmbientPhase> DeterminePhaseAsync(UserSettings settings)
    {
        // Automation takes precedence: when it is on, the manual phase is ignored even if an
        // override is also flagged.
        if (settings.IsAutomationActive)
        {
            AmbientPhase scheduled = _automationScheduler.GetScheduledPhase();
            _logger.LogDebug("Automatik-Modus: Phase={Phase}", scheduled);
            return scheduled;
        }

        if (settings.IsProfileOverrideActive)
        {
            _logger.LogDebug("Manueller Profil-Override aktiv: {Phase}", settings.ManualPhase);
            return settings.ManualPhase;
        }

        return AmbientPhase.Linear;
    }

    /// <summary>
    /// The manual weather override wins; otherwise the condition comes from the weather service.
    /// </summary>
    private async Task<WeatherCondition> DetermineWeatherConditionAsync(UserSettings settings)
    {
        if (settings.IsWeatherOverrideActive)
        {
            _logger.LogDebug("Manueller Wetter-Override aktiv: {Condition}", settings.ManualWeather);
            return settings.ManualWeather;
        }

        WeatherData weatherData = await _weatherService.GetCurrentWeatherAsync();
        return weatherData.Condition;
    }

    /// <summary>
    /// Maps a weather condition to a brightness factor: sunny and unknown conditions keep 1.0,
    /// overcast gives 0.95, rainy gives 0.85.
    /// </summary>
    private static float CalculateWeatherThrottle(AmbientPhase phase, WeatherCondition condition)
    {
        return condition switch
        {
            WeatherCondition.Sunny => 1.0f,
            WeatherCondition.Overcast => 0.95f,
            WeatherCondition.Rainy => 0.85f,
            _ => 1.0f,
        };
    }

    /// <summary>
    /// A Blacklisted context counts only when the user has listed at least one process name.
    /// </summary>
    private static bool IsProcessBlacklisted(UserSettings settings, WindowContextType context)
    {
        if (settings.BlacklistedProcessNames == null || settings.BlacklistedProcessNames.Count == 0)
            return false;

        return context == WindowContextType.Blacklisted;
    }

    /// <summary>
    /// German help text per phase, with pairs of phases sharing one text; unlisted phases get an
    /// empty string.
    /// </summary>
    private static string GetHelpText(AmbientPhase phase)
    {
        return phase switch
        {
            AmbientPhase.Fokus or AmbientPhase.Activation =>
                "Liefert das volle, klare Lichtspektrum für maximale Konzentration und mentale Klarheit. Ideal für intensives Arbeiten, logisches Denken und die Hauptarbeitsstunden. Hält das Gehirn wach und fokussiert, sollte jedoch am späten Abend reduziert werden.",
            AmbientPhase.Relax or AmbientPhase.EveningBalance =>
                "Reduziert intensives Blaulicht, um überlastete Augen sofort spürbar zu entlasten, dem Nervensystem eine sanfte Regenerationsphase nach anstrengenden Aufgaben zu bieten oder den Körper optimal auf einen erholsamen Schlaf vorzubereiten.",
            AmbientPhase.Kreativ or AmbientPhase.Regeneration =>
                "Ein fein abgestimmter, ergonomischer Filter, der scharfe Lichtspitzen nimmt, um die visuelle Ausdauer bei langen Sessions zu stärken. Perfekt für kreatives Schaffen, Brainstorming oder als Übergang nach der Arbeit, um aktiv und gesellig in den Feierabend zu starten, ohne vorzeitig müde zu werden.",
            AmbientPhase.Linear =>
                "Deaktiviert alle Farbfilter. Der Monitor arbeitet mit seinen unveränderten Standard-Werkseinstellungen.",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Neutral profile with rendering disabled, identity matrices and zero opacity, intensity and
    /// throttle; used for the global toggle, pause and exceptions.
    /// </summary>
    private static AmbientProfile BuildDisabledProfile(bool isNightLight)
    {
        return new AmbientProfile
        {
            IsRenderingEnabled = false,
            CalculatedOpacity = 0.0f,
            FinalMatrix = AmbientColorMatrix.CreateIdentity(),
            BaseMatrix = AmbientColorMatrix.CreateIdentity(),
            ActivePhase = AmbientPhase.Fokus,
            WeatherCondition = WeatherCondition.Unknown,
            WindowContext = WindowContextType.Unknown,
            WeatherModifierRed = 1.0f,
            WeatherModifierBlue = 1.0f,
            WeatherThrottleFactor = 0.0f,
            Intensity = 0.0f,
            IsNightLightActive = isNightLight,
            HelpText = string.Empty,
            CalculatedAt = DateTimeOffset.UtcNow,
        };
    }

    /// <summary>
    /// Keeps the phase, base matrix and slider value for display but sets opacity 0 and the
    /// blacklist flag.
    /// </summary>
    private static AmbientProfile BuildBlacklistedProfile(
        AmbientPhase phase,
        AmbientColorMatrix baseMatrix,
        WindowContextType context,
        float intensity,
        bool isNightLight,
        string helpText)
    {
        return new AmbientProfile
        {
            IsRenderingEnabled = true,
            IsBlacklistActive = true,
            CalculatedOpacity = 0.0f,
            FinalMatrix = baseMatrix.Clone(),
            BaseMatrix = baseMatrix.Clone(),
            ActivePhase = phase,
            WeatherCondition = WeatherCondition.Unknown,
            WindowContext = context,
            WeatherModifierRed = 1.0f,
            WeatherModifierBlue = 1.0f,
            WeatherThrottleFactor = 1.0f,
            Intensity = intensity,
            IsNightLightActive = isNightLight,
            HelpText = helpText,
            CalculatedAt = DateTimeOffset.UtcNow,
        };
    }

    /// <summary>
    /// A throwing handler is logged instead of propagating into the calculation; as with any
    /// multicast delegate, handlers after it in the list are not invoked for that profile.
    /// </summary>
    private void RaiseProfileCalculated(AmbientProfile profile)
    {
        try
        {
            ProfileCalculated?.Invoke(this, profile);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler in einem ProfileCalculated-Event-Handler.");
        }
    }

    /// <summary>
    /// Cancels the loop token and releases the source without awaiting the loop; repeated calls do
    /// nothing.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed)
            return;

        _engineCts?.Cancel();
        _engineCts?.Dispose();
        _engineCts = null;
        _isDisposed = true;
        _logger.LogDebug("AmbientProfileEngine disposed.");
    }
}
