using AmbientFlow.Core.Interfaces;
using AmbientFlow.Core.Models;

namespace AmbientFlow.Infrastructure.Services;

/// <summary>
/// JSON-basierter Benutzereinstellungs-Service.
/// 
/// Speicherort: %LOCALAPPDATA%\AmbientFlow\settings.json
/// </summary>
internal sealed class SettingsService : ISettingsService
{
    private readonly string _settingsDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "AmbientFlow");

    /// <summary>
    /// Replace assigns freshly built values to members, so collections read from the file are not
    /// merged into defaults from initializers.
    /// </summary>
    private readonly System.Text.Json.JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PreferredObjectCreationHandling = System.Text.Json.Serialization.JsonObjectCreationHandling.Replace
    };

    public UserSettings CurrentSettings { get; private set; } = new();
    private string SettingsPath => Path.Combine(_settingsDir, "settings.json");

    /// <summary>
    /// Wird ausgelöst, wenn sich Einstellungen ändern (z. B. über die GUI).
    /// </summary>
    public event EventHandler<UserSettings>? SettingsChanged;

    /// <summary>
    /// Feuert SettingsChanged-Event mit der aktuellen Settings-Instanz.
    /// </summary>
    public void FireSettingsChanged()
    {
        SettingsChanged?.Invoke(this, CurrentSettings);
    }

    public async Task<UserSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        // Any read or parse failure, cancellation included, yields defaults instead of throwing.
        try
        {
            if (File.Exists(SettingsPath))
            {
                var json = await File.ReadAllTextAsync(SettingsPath, cancellationToken);
                // A JSON null literal deserializes to null and falls through to defaults.
                var settings = System.Text.Json.JsonSerializer.Deserialize<UserSettings>(json, _jsonOptions);

                if (settings is not null)
                {
                    CurrentSettings = settings;
                    return CurrentSettings;
                }
            }
        }
        catch (Exception)
        {
            // Silent catch – Bei Exceptions Standard-Werte nutzen
        }

        // Fallback: Default-Werte
        CurrentSettings = new UserSettings();
        return CurrentSettings;
    }

    public async Task SaveAsync(UserSettings settings, CancellationToken cancellationToken = default)
    {
        // ⚠️ WICHTIG: Settings IMMER in-memory setzen, auch wenn Save fehlschlägt
        // Das macht die Live-GUI (LIVE brightness, aktive Lizenz, etc.) funktionsfähig
        // auch wenn der Dateischreibvorgang fehlschlägt.
        CurrentSettings = settings;

        // Failures, cancellation included, are swallowed, so callers cannot tell whether the file
        // was written.
        try
        {
            Directory.CreateDirectory(_settingsDir);
            // The temp file sits beside the target so the move stays on one volume; an interrupted
            // write leaves the previous settings.json untouched.
            var tempPath = SettingsPath + ".tmp";
            var json = System.Text.Json.JsonSerializer.Serialize(settings, _jsonOptions);

            // Atomic write: erst Temp-Datei, dann atomar umbenennen
            await File.WriteAllTextAsync(tempPath, json, cancellationToken);
            File.Move(tempPath, SettingsPath, overwrite: true);
        }
        catch (Exception)
        {
            // Silent catch – Settings sind bereits in-memory, UI bleibt funktionsfähig
        }
    }
}
