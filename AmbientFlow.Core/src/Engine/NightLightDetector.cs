using Microsoft.Win32;

namespace AmbientFlow.Core.Engine;

/// <summary>
/// Reads the Night Light enabled/disabled state directly from the Windows Registry.
///
/// Rationale: AmbientFlow must NOT stack a color matrix on top of Night Light.
/// If Night Light is active, the OS is already emitting a warm gamma shift.
/// Adding a second warm matrix would double-darken the screen — destroying readability.
///
/// Night Light state is stored under:
///   HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\CloudStore\Store\DefaultAccount\Current
///   \default$windows.data.bluelightreduction.bluelightreductionstate\Current
///
/// We check a state byte in the binary Data blob. No process spawning is needed.
/// </summary>
public sealed class NightLightDetector
{
    // Registry path where Night Light state is stored in the CloudStore
    private const string NightLightStatePath =
        @"Software\Microsoft\Windows\CurrentVersion\CloudStore\Store\DefaultAccount\Current"
        + @"\default$windows.data.bluelightreduction.bluelightreductionstate\Current";

    // Fallback path holding the Night Light settings
    private const string NightLightSettingsPath =
        @"Software\Microsoft\Windows\CurrentVersion\CloudStore\Store\DefaultAccount\Current"
        + @"\default$windows.data.bluelightreduction.settings\Current";

    /// <summary>
    /// Returns true if Night Light is currently enabled (active).
    /// Returns false if the registry path is unreadable, the blob is absent, or the value cannot be determined.
    /// </summary>
    public bool IsNightLightEnabled()
    {
        // Any exception from the registry reads lands in the catch and yields false, so callers
        // never see an exception from this method.
        try
        {
            // Try the state path first
            var result = TryReadFromPath(NightLightStatePath);
            // A definite answer from the state path wins, even false. The settings path is
            // consulted only when the state path yields null.
            if (result.HasValue)
                return result.Value;

            // Fallback to the settings path
            var legacyResult = TryReadFromPath(NightLightSettingsPath);
            if (legacyResult.HasValue)
                return legacyResult.Value;
        }
        catch
        {
            // Registry access failed — assume Night Light is off
        }

        return false;
    }

    /// <summary>
    /// Returns true/false if readable, null if the path is absent or the blob is null or too short.
    /// </summary>
    private static bool? TryReadFromPath(string registryPath)
    {
        // The key is opened read-only. A missing key gives null here, which this method passes on
        // as "undetermined".
        using var key = Registry.CurrentUser.OpenSubKey(registryPath, writable: false);
        if (key is null)
            return null;

        // `as byte[]` gives null when the value is absent or is not binary.
        var dataBlob = key.GetValue("Data") as byte[];

        // A null or short blob means the state cannot be determined from this path
        if (dataBlob is null || dataBlob.Length < 20)
            return null;

        // The state byte sits at offset 0x12 (18); 0x13 or 0x15 there counts as enabled.
        var stateByte = dataBlob[18];
        // Any other value at this offset counts as disabled.
        return stateByte == 0x13 || stateByte == 0x15;
    }
}
