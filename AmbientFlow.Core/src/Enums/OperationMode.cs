/*
 * Names the modes the application can run in.
 */
namespace AmbientFlow.Core.Enums;

public enum OperationMode
{
    Standard,
    WorkSchedule,
    SmartContext,
    CitrixFocus
}
