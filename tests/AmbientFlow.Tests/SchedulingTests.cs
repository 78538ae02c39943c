/*
 * Tests how WorktimeScheduler picks a phase from the saved day slots and falls back when no slot
 * applies, how CircadianEngine maps a time of day to a zone and a zone to a phase, and how colour
 * matrices are blended over a transition. Scheduler slots come from TestSettings.Slot, which sets
 * them relative to the local time at which the test runs, so the expected slot holds whenever it
 * runs. Circadian tests use fixed solar times, and matrix tests follow the M22 entry, which is 1
 * in the identity matrix and 0.74 in the relax matrix.
 */
using AmbientFlow.Core.Engine;
using AmbientFlow.Core.Enums;
using AmbientFlow.Core.Models;
using Microsoft.Extensions.Logging.Abstractions;
using static AmbientFlow.Tests.TestSettings;

namespace AmbientFlow.Tests;

public sealed class SchedulingTests
{
    /// <summary>
    /// The settings are saved before the scheduler is built, so it reads them through the service
    /// like any other saved state.
    /// </summary>
    private static async Task<WorktimeScheduler> CreateSchedulerAsync(UserSettings settings) =>
        new(await CreateAsync(settings), NullLogger<WorktimeScheduler>.Instance);

    [Fact]
    public async Task WorktimeScheduler_GivesPhaseOfSlotHoldingNow()
    {
        // The Relax slot starts an hour from now, and the Kreativ slot runs from an hour ago to an
        // hour ahead, so only Kreativ holds now; switching into it is expected to start a
        // transition.
        var scheduler = await CreateSchedulerAsync(new UserSettings
        {
            CurrentDaySlots = [Slot(AmbientPhase.Relax, 60, 120), Slot(AmbientPhase.Kreativ, -60, 60)],
        });

        Assert.Equal(AmbientPhase.Kreativ, await scheduler.GetCurrentPhaseAsync());
        Assert.True(scheduler.IsTransitionActive);
    }

    [Fact]
    public async Task WorktimeScheduler_Disabled_SwitchesToLinearWithoutFade()
    {
        // With the flow turned off the phase is Linear, and the switch is expected to start no
        // transition.
        var scheduler = await CreateSchedulerAsync(new UserSettings { IsAmbientFlowActive = false });

        Assert.Equal(AmbientPhase.Linear, await scheduler.GetCurrentPhaseAsync());
        Assert.False(scheduler.IsTransitionActive);
    }

    [Fact]
    public async Task WorktimeScheduler_SlotEndingBeforeItsStart_RunsPastMidnight()
    {
        // From now + 2 min round the clock to now + 1 min.
        var scheduler = await CreateSchedulerAsync(new UserSettings { CurrentDaySlots = [Slot(AmbientPhase.EveningBalance, 2, 1)] });

        // With now at 10:00 the slot runs from 10:02 round the clock to 10:01 the next day, so the
        // current time falls inside it.
        Assert.Equal(AmbientPhase.EveningBalance, await scheduler.GetCurrentPhaseAsync());
    }

    [Fact]
    public async Task WorktimeScheduler_WithoutSlotHoldingNow_FallsBack()
    {
        // The only slot starts an hour from now, so none holds now: with automation on the
        // fallback is Linear, and with automation off it is Relax.
        var later = Slot(AmbientPhase.Kreativ, 60, 120);
        var automatic = await CreateSchedulerAsync(new UserSettings { CurrentDaySlots = [later] });
        var manual = await CreateSchedulerAsync(new UserSettings { IsAutomationActive = false, CurrentDaySlots = [later] });

        Assert.Equal(AmbientPhase.Linear, await automatic.GetCurrentPhaseAsync());
        Assert.Equal(AmbientPhase.Relax, await manual.GetCurrentPhaseAsync());
    }

    [Fact]
    public async Task WorktimeScheduler_KeepsAndSavesUpdatedSchedule()
    {
        // The service is kept so the schedule can be loaded again; Assert.Same checks that the
        // scheduler holds the very object passed in, and the reload checks that it was also saved.
        var settingsService = Create(out _);
        var scheduler = new WorktimeScheduler(settingsService, NullLogger<WorktimeScheduler>.Instance);
        var schedule = new WorkSchedule { WorkStart = new(7, 0), WorkEnd = new(15, 30), LunchBreakMinutes = 45 };

        await scheduler.UpdateScheduleAsync(schedule);

        Assert.Same(schedule, scheduler.GetActiveSchedule());
        var saved = (await settingsService.LoadAsync()).WorkSchedule;
        Assert.Equal((new TimeOnly(7, 0), new TimeOnly(15, 30), 45), (saved.WorkStart, saved.WorkEnd, saved.LunchBreakMinutes));
    }

    /// <summary>
    /// Sunrise 07:00 and sunset 16:30 frame the day: 06:00 is PreDawn and 19:00 Night; at 15:30 the
    /// zone is EveningApproach without a schedule but ArtificialLightBridge with work ending at
    /// 17:00, and it stays so at 16:45 until PostSunset at 17:30.
    /// </summary>
    [Theory]
    [InlineData("06:00", true, CircadianZone.PreDawn)]
    [InlineData("07:15", true, CircadianZone.MorningRise)]
    [InlineData("10:00", true, CircadianZone.DayWork)]
    [InlineData("14:00", true, CircadianZone.AfternoonDecline)]
    [InlineData("15:30", false, CircadianZone.EveningApproach)]
    [InlineData("15:30", true, CircadianZone.ArtificialLightBridge)]
    [InlineData("16:45", true, CircadianZone.ArtificialLightBridge)]
    [InlineData("17:30", true, CircadianZone.PostSunset)]
    [InlineData("19:00", true, CircadianZone.Night)]
    public void CircadianEngine_DeterminesZone_WithArtificialLightBridgeUntilWorkEnd(string now, bool withSchedule, CircadianZone expected)
    {
        // Sunset 16:30 comes before work ends at 17:00.
        var solar = new SolarData { Sunrise = new(7, 0), SolarNoon = new(12, 0), Sunset = new(16, 30) };
        // A null schedule gives the engine no work end, so no bridge zone can be chosen.
        var schedule = withSchedule ? new WorkSchedule { WorkEnd = new(17, 0) } : null;

        Assert.Equal(expected, new CircadianEngine().DetermineZone(TimeOnly.Parse(now), solar, schedule));
    }

    [Fact]
    public void CircadianEngine_SunsetAfter22_NightDoesNotWrapIntoTheDay()
    {
        // High latitude in summer: sunset + 2 h lies past midnight.
        var solar = new SolarData { Sunrise = new(4, 0), SolarNoon = new(13, 15), Sunset = new(22, 30) };
        // Sunset 22:30 plus two hours is 00:30; 10:00 must still be DayWork and 23:30 PostSunset,
        // not Night.
        var engine = new CircadianEngine();

        Assert.Equal(CircadianZone.DayWork, engine.DetermineZone(new(10, 0), solar, null));
        Assert.Equal(CircadianZone.PostSunset, engine.DetermineZone(new(23, 30), solar, null));
    }

    [Fact]
    public void CircadianEngine_TranslatesZonesToPhases()
    {
        // The phase depends on the season and the third argument: PreDawn gives Regeneration in
        // winter and DeepRest in summer, and in summer AfternoonDecline gives Regeneration when
        // the flag is true and Factory when it is false.
        var engine = new CircadianEngine();

        Assert.Equal(AmbientPhase.Regeneration, engine.TranslateToPhase(CircadianZone.PreDawn, Season.Winter, false));
        Assert.Equal(AmbientPhase.DeepRest, engine.TranslateToPhase(CircadianZone.PreDawn, Season.Summer, false));
        Assert.Equal(AmbientPhase.Regeneration, engine.TranslateToPhase(CircadianZone.AfternoonDecline, Season.Summer, true));
        Assert.Equal(AmbientPhase.Factory, engine.TranslateToPhase(CircadianZone.AfternoonDecline, Season.Summer, false));
        Assert.Equal(AmbientPhase.Fokus, engine.TranslateToPhase(CircadianZone.ArtificialLightBridge, Season.Winter, true));
    }

    [Fact]
    public void MatrixInterpolator_LerpAndEasing_AtEndsAndMiddle()
    {
        // Halfway, M22 is 1 + (0.74 - 1) × 0.5 = 0.87; a factor of 2 still gives 0.74, so the
        // factor is held at 1, and the easing curve returns 0, 0.5 and 1 at its ends and middle.
        var identity = AmbientColorMatrix.CreateIdentity();
        var relax = AmbientColorMatrix.CreateRelax();

        Assert.Equal(1f, MatrixInterpolator.Lerp(identity, relax, 0f).M22);
        Assert.Equal(0.87f, MatrixInterpolator.Lerp(identity, relax, 0.5f).M22, 4);
        Assert.Equal(0.74f, MatrixInterpolator.Lerp(identity, relax, 1f).M22);
        Assert.Equal(0.74f, MatrixInterpolator.Lerp(identity, relax, 2f).M22);
        Assert.Equal((0f, 0.5f, 1f), (MatrixInterpolator.EaseInOutSine(0f), MatrixInterpolator.EaseInOutSine(0.5f), MatrixInterpolator.EaseInOutSine(1f)));
    }

    [Fact]
    public void MatrixTransition_AtEndsAndMiddle()
    {
        // A ten-minute transition just built is not complete and still shows the identity matrix,
        // checked to three places since some time passes; at five minutes M22 is 0.87 and at ten
        // 0.74.
        var transition = new MatrixTransition(AmbientColorMatrix.CreateIdentity(), AmbientColorMatrix.CreateRelax(), TimeSpan.FromMinutes(10));

        Assert.False(transition.IsComplete);
        Assert.Equal(1f, transition.GetCurrentMatrix().M22, 3);
        Assert.Equal(1f, MatrixInterpolator.GetMatrixAtTime(transition, transition.StartedAt).M22);
        Assert.Equal(0.87f, MatrixInterpolator.GetMatrixAtTime(transition, transition.StartedAt.AddMinutes(5)).M22, 4);
        Assert.Equal(0.74f, MatrixInterpolator.GetMatrixAtTime(transition, transition.StartedAt.AddMinutes(10)).M22);
    }
}
