/*
 * Loads and saves UserSettings, exposes them as CurrentSettings, and raises SettingsChanged, which
 * can also be triggered on demand through FireSettingsChanged.
 */
using AmbientFlow.Core.Models;

namespace AmbientFlow.Core.Interfaces;

public interface ISettingsService
{
    Task<UserSettings> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(UserSettings settings, CancellationToken cancellationToken = default);
    UserSettings CurrentSettings { get; }
    event EventHandler<UserSettings> SettingsChanged;
    void FireSettingsChanged();
}
