/*
 * Phases the scheduler chooses between, each mapped to a base color matrix.
 */
namespace AmbientFlow.Core.Enums;

public enum AmbientPhase
{
    Fokus,
    Relax,
    Kreativ,
    Linear,
    Activation,
    Regeneration,
    EveningBalance,
    ManualOverride,
    DeepRest,
    Factory,
}
