using AmbientFlow.Core.Enums;
using AmbientFlow.Core.Models;

namespace AmbientFlow.Core.Engine;

/// <summary>
/// Determines the current circadian zone and the corresponding ambient phase.
///
/// The circadian clock is the macro-layer of AmbientFlow. It answers:
/// "Where is the user in their day?"
///
/// Zone boundaries are defined by solar data (sunrise/sunset) and work schedule,
/// so the rhythm adapts to the user's location AND personal schedule automatically.
/// </summary>
public sealed class CircadianEngine
{
    /// <summary>Minutes after sunrise before the zone transitions from MorningRise to DayWork.</summary>
    private const int MorningRiseWindowMinutes = 30;

    /// <summary>Minutes before sunset where EveningApproach begins.</summary>
    private const int EveningApproachLeadMinutes = 90;

    /// <summary>Minutes after solar noon where AfternoonDecline begins.</summary>
    private const int AfternoonOffsetMinutes = 90;

    /// <summary>Hours after sunset before the zone transitions to Night.</summary>
    private const int NightOffsetHours = 2; // Sunset + 2h = well into "night" in practice

    /// <summary>
    /// Determines the current circadian zone for a given time and solar context.
    /// </summary>
    /// <param name="now">Current local time.</param>
    /// <param name="solar">Solar data (sunrise, sunset, solar noon).</param>
    /// <param name="schedule">Work schedule for bridge detection.</param>
    public CircadianZone DetermineZone(
        TimeOnly now,
        SolarData solar,
        WorkSchedule? schedule)
    {
        // Solar data is required, while the schedule may be null.
        if (solar is null) throw new ArgumentNullException(nameof(solar));

        // TimeOnly.Add wraps at midnight. For example, sunset 22:30 plus 2 h gives nightStart
        // 00:30.
        var morningRiseEnd = AddMinutes(solar.Sunrise, MorningRiseWindowMinutes);
        var afternoonDeclineStart = AddMinutes(solar.SolarNoon, AfternoonOffsetMinutes);
        var eveningApproachStart = SubtractMinutes(solar.Sunset, EveningApproachLeadMinutes);
        var nightStart = AddHours(solar.Sunset, NightOffsetHours);

        // Work end, if a schedule is known
        TimeOnly? workEnd = schedule?.WorkEnd;

        // The checks run from earliest to latest boundary. Their order decides which zone wins
        // where windows overlap.
        if (now < solar.Sunrise)
            return CircadianZone.PreDawn;

        if (now < morningRiseEnd)
            return CircadianZone.MorningRise;

        // The second condition skips Night when nightStart wrapped past midnight. In that case
        // PostSunset holds until midnight, and PreDawn applies after that.
        if (now >= nightStart && nightStart > solar.Sunset)
            return CircadianZone.Night;

        if (now >= solar.Sunset)
            return DeterminePostSunsetZone(now, solar, workEnd);

        // Between the evening lead-in and sunset
        if (now >= eveningApproachStart)
            return DetermineEveningApproachZone(now, solar, workEnd);

        // For example, solar noon 13:00 starts AfternoonDecline at 14:30.
        if (now >= afternoonDeclineStart)
            return CircadianZone.AfternoonDecline;

        return CircadianZone.DayWork;
    }

    /// <summary>
    /// Translates a circadian zone and season into a base AmbientPhase.
    /// This is the primary output of the CircadianEngine — it replaces the
    /// Phase that the user would normally set manually.
    /// </summary>
    public AmbientPhase TranslateToPhase(CircadianZone zone, Season season, bool isWorkHours)
    {
        // Winter PreDawn gets Regeneration, other seasons DeepRest. AfternoonDecline depends on
        // isWorkHours.
        return zone switch
        {
            CircadianZone.PreDawn
                => season == Season.Winter ? AmbientPhase.Regeneration : AmbientPhase.DeepRest,

            CircadianZone.MorningRise
                => AmbientPhase.Activation,

            CircadianZone.DayWork
                => AmbientPhase.Fokus,

            CircadianZone.AfternoonDecline
                => isWorkHours ? AmbientPhase.Regeneration : AmbientPhase.Factory,

            CircadianZone.EveningApproach
                => AmbientPhase.Regeneration,

            CircadianZone.ArtificialLightBridge
                => AmbientPhase.Fokus, // Edge-case: stay focused until work ends

            CircadianZone.PostSunset
                => AmbientPhase.EveningBalance,

            CircadianZone.Night
                => AmbientPhase.EveningBalance,

            _ => AmbientPhase.Fokus
        };
    }

    /// <summary>
    /// Checks if we're in the Artificial Light Bridge zone.
    /// True when: sunset happens before work ends AND we're still in work hours.
    /// </summary>
    public bool IsArtificialLightBridgeActive(
        TimeOnly now,
        SolarData solar,
        WorkSchedule? schedule)
    {
        if (schedule is null) return false;

        // True only between sunset and work end, on days where sunset falls before work end.
        var sunsetBeforeWorkEnd = solar.SunsetBeforeWorkEnd(schedule.WorkEnd);
        var afterSunset = now >= solar.Sunset;
        var beforeWorkEnd = now < schedule.WorkEnd;

        return sunsetBeforeWorkEnd && afterSunset && beforeWorkEnd;
    }

    /// <summary>
    /// Returns the exact DateTimeOffset when the ArtificialLightBridge should end.
    /// Combines the current date with the work end time and local timezone offset.
    /// Returns null if the bridge is not applicable.
    /// </summary>
    public DateTimeOffset? GetArtificialLightBridgeEnd(
        DateOnly date,
        SolarData solar,
        WorkSchedule? schedule)
    {
        // GetUtcOffset is evaluated for the combined date and time, so a daylight-saving switch on
        // that date is respected.
        if (schedule is null) return null;
        if (!solar.SunsetBeforeWorkEnd(schedule.WorkEnd)) return null;

        // Combine the date with the work end time to get a future timestamp
        var dt = date.ToDateTime(schedule.WorkEnd);
        // TimeZoneInfo.Local.GetUtcOffset returns the UTC offset for this DateTime
        return new DateTimeOffset(dt, TimeZoneInfo.Local.GetUtcOffset(dt));
    }

    // ── Private: Zone Logic ───────────────────────────────────────

    private CircadianZone DeterminePostSunsetZone(
        TimeOnly now,
        SolarData solar,
        TimeOnly? workEnd)
    {
        // Work-End Bridge: Does sunset happen before work leave?
        if (workEnd.HasValue &&
            solar.SunsetBeforeWorkEnd(workEnd.Value) &&
            now < workEnd.Value)
        {
            // After sunset the bridge holds only until work end, then the zone becomes PostSunset.
            return CircadianZone.ArtificialLightBridge;
        }

        return CircadianZone.PostSunset;
    }

    private CircadianZone DetermineEveningApproachZone(
        TimeOnly now,
        SolarData solar,
        TimeOnly? workEnd)
    {
        // Edge case: sunset happens before work end.
        // In this case we hold at Fokus rather than decline to Regeneration.
        if (workEnd.HasValue && solar.SunsetBeforeWorkEnd(workEnd.Value))
        {
            // Here the time is still before sunset, and sunset is before work end, so no separate
            // work-end check is needed.
            return CircadianZone.ArtificialLightBridge;
        }

        return CircadianZone.EveningApproach;
    }

    // ── Private: Time Arithmetic (TimeOnly-safe) ──────────────────

    private static TimeOnly AddMinutes(TimeOnly t, int minutes) =>
        t.Add(TimeSpan.FromMinutes(minutes));

    private static TimeOnly SubtractMinutes(TimeOnly t, int minutes) =>
        t.Add(TimeSpan.FromMinutes(-minutes));

    private static TimeOnly AddHours(TimeOnly t, int hours) =>
        t.Add(TimeSpan.FromHours(hours));
}
