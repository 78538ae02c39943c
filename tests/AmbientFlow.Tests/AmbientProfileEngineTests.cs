using AmbientFlow.Core.Engine;
using AmbientFlow.Core.Enums;
using AmbientFlow.Core.Interfaces;
using AmbientFlow.Core.Models;
using AmbientFlow.Core.Services;
using AmbientFlow.Infrastructure.Services;
using Microsoft.Extensions.Logging.Abstractions;
using static AmbientFlow.Tests.TestSettings;

namespace AmbientFlow.Tests;

public sealed class AmbientProfileEngineTests
{
    /// <summary>Window context of a foreground window, which only Windows can tell.</summary>
    private sealed class FixedContext(WindowContextType context) : IContextAnalysisEngine
    {
        public Task<WindowContextType> GetCurrentWindowContextAsync(CancellationToken cancellationToken = default) => Task.FromResult(context);
        public bool IsProcessBlacklisted(string processName) => false;
    }

    private static async Task<(AmbientProfileEngine Engine, SettingsService Settings)> CreateAsync(UserSettings settings, IContextAnalysisEngine? context = null)
    {
        var settingsService = await TestSettings.CreateAsync(settings);
        var engine = new AmbientProfileEngine(
            new ColorMatrixFactory(),
            new WorktimeScheduler(settingsService, NullLogger<WorktimeScheduler>.Instance),
            new WeatherService(),
            context ?? CreateContextEngine(settingsService),
            settingsService,
            NullLogger<AmbientProfileEngine>.Instance);
        return (engine, settingsService);
    }

    private static (float R, float G, float B) Diagonal(AmbientProfile profile) =>
        (profile.FinalMatrix.M11, profile.FinalMatrix.M22, profile.FinalMatrix.M33);

    [Fact]
    public async Task Automation_FollowsSlotHoldingNow_WithSliderPhaseCeilingAndBaseMatrix()
    {
        var (engine, _) = await CreateAsync(new UserSettings
        {
            RelaxIntensity = 0.8f,
            CurrentDaySlots = [Slot(AmbientPhase.Kreativ, 60, 120), Slot(AmbientPhase.Relax, -60, 60)],
        });
        engine.ForceSnapOnNextCalculation();

        var profile = await engine.CalculateCurrentProfileAsync();

        float strength = 0.01f + 0.8f * 0.5625f * 0.99f;
        Assert.Equal(AmbientPhase.Relax, profile.ActivePhase);
        Assert.True(profile.IsRenderingEnabled);
        Assert.Equal(1f, profile.FinalMatrix.M11, 4);
        Assert.Equal(1f - strength * (1f - 0.74f), profile.FinalMatrix.M22, 4);
        Assert.Equal(1f - strength * (1f - 0.53f), profile.FinalMatrix.M33, 4);
    }

    [Fact]
    public async Task ManualProfile_AppliesWithAutomationOff_FadesOutInLastMinute_AndExpiredTimerRestoresAutomation()
    {
        var (engine, settings) = await CreateAsync(new UserSettings
        {
            IsAutomationActive = false,
            IsProfileOverrideActive = true,
            ManualPhase = AmbientPhase.Kreativ,
            OverrideUntil = DateTimeOffset.UtcNow.AddHours(1),
            CurrentDaySlots = [Slot(AmbientPhase.Relax, -60, 60)],
        });

        engine.ForceSnapOnNextCalculation();
        var manual = await engine.CalculateCurrentProfileAsync();
        Assert.Equal(AmbientPhase.Kreativ, manual.ActivePhase);
        Assert.True(manual.IsManualOverrideActive);

        engine.BioTimeRemainingSeconds = 30;
        var fadingOut = await engine.CalculateCurrentProfileAsync();
        Assert.Equal(1f - (1f - manual.FinalMatrix.M22) / 2, fadingOut.FinalMatrix.M22, 4);

        settings.CurrentSettings.OverrideUntil = DateTimeOffset.UtcNow.AddMinutes(-1);
        var afterTimer = await engine.CalculateCurrentProfileAsync();

        Assert.Equal(AmbientPhase.Relax, afterTimer.ActivePhase);
        Assert.False(afterTimer.IsManualOverrideActive);
        var saved = await settings.LoadAsync();
        Assert.True(saved.IsAutomationActive);
        Assert.False(saved.IsProfileOverrideActive);
        Assert.Null(saved.OverrideUntil);
    }

    [Fact]
    public async Task GlobalToggleOff_GivesDisabledProfile_AndNoAutomationNoOverride_GivesIdentity()
    {
        var (engine, settings) = await CreateAsync(new UserSettings
        {
            IsAmbientFlowActive = false,
            CurrentDaySlots = [Slot(AmbientPhase.Relax, -60, 60)],
        });

        var disabled = await engine.CalculateCurrentProfileAsync();
        Assert.False(disabled.IsRenderingEnabled);
        Assert.Equal(0f, disabled.CalculatedOpacity);
        Assert.Equal((1f, 1f, 1f), Diagonal(disabled));

        await settings.SaveAsync(new UserSettings { IsAutomationActive = false, CurrentDaySlots = [Slot(AmbientPhase.Relax, -60, 60)] });
        var noProfile = await engine.CalculateCurrentProfileAsync();
        Assert.Equal(AmbientPhase.Linear, noProfile.ActivePhase);
        Assert.Equal((1f, 1f, 1f), Diagonal(noProfile));
    }

    [Fact]
    public async Task ManualWeather_ScalesDiagonal()
    {
        var (engine, _) = await CreateAsync(new UserSettings
        {
            IsWeatherOverrideActive = true,
            ManualWeather = WeatherCondition.Rainy,
            CurrentDaySlots = [Slot(AmbientPhase.Fokus, -60, 60)],
        });
        engine.ForceSnapOnNextCalculation();

        var profile = await engine.CalculateCurrentProfileAsync();

        Assert.Equal(WeatherCondition.Rainy, profile.WeatherCondition);
        Assert.Equal(0.75f, profile.FinalMatrix.M11, 4);
    }

    [Fact]
    public async Task BlacklistedContext_SetsOpacityZero_OnlyWithABlacklist()
    {
        var slots = new List<TimeSlot> { Slot(AmbientPhase.Fokus, -60, 60) };
        var (engine, settings) = await CreateAsync(
            new UserSettings { BlacklistedProcessNames = ["game"], CurrentDaySlots = slots },
            new FixedContext(WindowContextType.Blacklisted));

        var blacklisted = await engine.CalculateCurrentProfileAsync();
        Assert.True(blacklisted.IsBlacklistActive);
        Assert.Equal(0f, blacklisted.CalculatedOpacity);

        await settings.SaveAsync(new UserSettings { CurrentDaySlots = slots });
        var withoutList = await engine.CalculateCurrentProfileAsync();
        Assert.False(withoutList.IsBlacklistActive);
        Assert.Equal(1f, withoutList.CalculatedOpacity);
    }

    [Fact]
    public async Task PhaseChange_Fades_SnapLandsOnTarget_AndPauseHoldsDisabledProfile()
    {
        var (engine, settings) = await CreateAsync(new UserSettings { RelaxIntensity = 1f, CurrentDaySlots = [Slot(AmbientPhase.Relax, -60, 60)] });
        engine.ForceSnapOnNextCalculation();
        var relax = await engine.CalculateCurrentProfileAsync();

        await settings.SaveAsync(new UserSettings { CreativeIntensity = 1f, CurrentDaySlots = [Slot(AmbientPhase.Kreativ, -60, 60)] });
        var fading = await engine.CalculateCurrentProfileAsync();
        engine.ForceSnapOnNextCalculation();
        var target = await engine.CalculateCurrentProfileAsync();

        Assert.Equal(AmbientPhase.Kreativ, fading.ActivePhase);
        Assert.InRange(fading.FinalMatrix.M22, relax.FinalMatrix.M22, target.FinalMatrix.M22 - 0.01f);
        Assert.Equal(1f - (0.01f + 0.75f * 0.99f) * (1f - 0.85f), target.FinalMatrix.M22, 4);

        await engine.StartAsync();
        AmbientProfile? paused = null;
        engine.ProfileCalculated += (_, profile) => paused = profile;
        await engine.PauseAsync();
        settings.FireSettingsChanged();
        await engine.StopAsync();

        Assert.False(engine.IsActive);
        Assert.NotNull(paused);
        Assert.False(paused.IsRenderingEnabled);
    }
}
