using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// The four settings groups of the settings dialog. They are read once from the browser store
/// when the first board opens, and each Persist call makes the given settings current and stores
/// them.
/// </summary>
public partial class MindMapStateService : IMindMapService
{
    private bool _settingsLoaded;

    public AiSettings CurrentAiSettings { get; private set; } = new();
    public SystemSettings CurrentSystemSettings { get; private set; } = new();
    public GeneralSettings CurrentGeneralSettings { get; private set; } = new();
    public AgentSettings CurrentAgentSettings { get; private set; } = new();

    private async Task EnsureSettingsLoadedAsync()
    {
        if (_settingsLoaded || _settingsPersistence == null) return;
        _settingsLoaded = true;
        CurrentAiSettings = await _settingsPersistence.LoadAiSettingsAsync();
        CurrentSystemSettings = await _settingsPersistence.LoadSystemSettingsAsync();
        CurrentGeneralSettings = await _settingsPersistence.LoadGeneralSettingsAsync();
        CurrentAgentSettings = await _settingsPersistence.LoadAgentSettingsAsync();
    }

    public async Task PersistAiSettingsAsync(AiSettings settings)
    {
        CurrentAiSettings = settings;
        if (_settingsPersistence != null) await _settingsPersistence.PersistAiSettingsAsync(settings);
        NotifyStateChanged();
    }

    public async Task PersistSystemSettingsAsync(SystemSettings settings)
    {
        CurrentSystemSettings = settings;
        if (_settingsPersistence != null) await _settingsPersistence.PersistSystemSettingsAsync(settings);
        NotifyStateChanged();
    }

    public async Task PersistGeneralSettingsAsync(GeneralSettings settings)
    {
        CurrentGeneralSettings = settings;
        if (_settingsPersistence != null) await _settingsPersistence.PersistGeneralSettingsAsync(settings);
        NotifyStateChanged();
    }

    public async Task PersistAgentSettingsAsync(AgentSettings settings)
    {
        CurrentAgentSettings = settings;
        if (_settingsPersistence != null) await _settingsPersistence.PersistAgentSettingsAsync(settings);
        NotifyStateChanged();
    }

    /// <summary>Applies and stores the wheel-zoom swap at once, apart from the other general settings.</summary>
    public Task SetSwapWheelZoomControlsAsync(bool enabled)
    {
        CurrentGeneralSettings.SwapWheelZoomControls = enabled;
        return PersistGeneralSettingsAsync(CurrentGeneralSettings);
    }
}
