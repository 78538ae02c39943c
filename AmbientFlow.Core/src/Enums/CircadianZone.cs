/*
 * Zones of the day cycle, running from before dawn through night.
 */
namespace AmbientFlow.Core.Enums;

public enum CircadianZone
{
    PreDawn,
    MorningRise,
    DayWork,
    AfternoonDecline,
    EveningApproach,
    ArtificialLightBridge,
    PostSunset,
    Night
}
