/*
 * Window context kinds reported by GetCurrentWindowContextAsync and taken by ApplyContextModifier.
 */
namespace AmbientFlow.Core.Enums;

public enum WindowContextType
{
    Unknown,
    DocumentWhiteSurface,
    DarkModeContent,
    VideoConferenceOrFullscreen,
    Standard,
    CitrixSession,
    Blacklisted
}
