using AmbientFlow.Core.Enums;
using AmbientFlow.Core.Models;
using AmbientFlow.Infrastructure.Services;
using AmbientFlow.Infrastructure.Win32;
using Microsoft.Extensions.Logging.Abstractions;

namespace AmbientFlow.Tests;

/// <summary>
/// Real SettingsService, each on its own temporary folder: on Linux the service takes its folder
/// from XDG_DATA_HOME when it is created.
/// </summary>
internal static class TestSettings
{
    /// <summary>
    /// The environment variable is process-wide and tests run in parallel. The lock keeps it
    /// pointing at this folder until the service has read it.
    /// </summary>
    private static readonly object Gate = new();

    public static SettingsService Create(out string settingsFile)
    {
        lock (Gate)
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("ambientflow-").FullName);
            // On Linux, LocalApplicationData follows XDG_DATA_HOME, so this is the new service's
            // own file.
            settingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AmbientFlow", "settings.json");
            return new SettingsService();
        }
    }

    /// <summary>A new SettingsService that has saved <paramref name="settings"/>.</summary>
    public static async Task<SettingsService> CreateAsync(UserSettings settings)
    {
        var settingsService = Create(out _);
        await settingsService.SaveAsync(settings);
        return settingsService;
    }

    /// <summary>The ContextAnalysisEngine as the program creates it.</summary>
    public static ContextAnalysisEngine CreateContextEngine(SettingsService settings) =>
        new(settings, NullLogger<ContextAnalysisEngine>.Instance, NullLogger<WindowDetectionService>.Instance, NullLogger<CpuUsageMonitor>.Instance);

    /// <summary>A slot from <paramref name="fromMinutes"/> to <paramref name="toMinutes"/> relative to the local time now.</summary>
    public static TimeSlot Slot(AmbientPhase phase, int fromMinutes, int toMinutes)
    {
        // TimeOnly.AddMinutes wraps round midnight, so negative or large offsets still give valid
        // times.
        var now = TimeOnly.FromDateTime(DateTime.Now);
        return new TimeSlot { StartTime = now.AddMinutes(fromMinutes), EndTime = now.AddMinutes(toMinutes), Phase = phase };
    }
}
