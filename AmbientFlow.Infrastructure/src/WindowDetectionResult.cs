using AmbientFlow.Core.Enums;

namespace AmbientFlow.Infrastructure.Services;

/// <summary>
/// Ergebnis eines einzelnen Erkennungslaufs. Alle erkannten Eigenschaften des
/// aktuellen Vordergrundfensters in einem einzigen Datensatz.
/// Interner Hilfsdatensatz — nicht Teil des öffentlichen Engine-Vertrags.
/// </summary>
public sealed class WindowDetectionResult
{
    /// <summary>Prozess-ID des Vordergrundfensters. 0 = unbekannt.</summary>
    internal uint ProcessId { get; set; }
    /// <summary>Prozessname ohne Pfad und ohne Endung (z.B. "chrome"). Leer = unbekannt.</summary>
    internal string ProcessName { get; set; } = string.Empty;
    /// <summary>Erkannter Kontexttyp des Fensters.</summary>
    internal WindowContextType ContextType { get; set; }
    /// <summary>Ob das Fenster als Vollbild erkannt wurde.</summary>
    internal bool IsFullscreen { get; set; }
    /// <summary>Zeitstempel der Erkennung.</summary>
    internal DateTimeOffset DetectedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>Ob der Windows-Systemmodus Dunkelmodus ist.</summary>
    internal bool IsSystemDarkMode { get; set; }
}
