using System.Text.Json;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// The AI and system settings that running agents and services read. It starts from the settings
/// files when they exist and hands out copies, so a caller's edits reach it only through Update.
/// </summary>
public sealed class AgentRuntimeSettingsStore
{
    private readonly object _gate = new();
    private AiSettings _aiSettings;
    private SystemSettings _systemSettings;

    public AgentRuntimeSettingsStore()
    {
        _aiSettings = AiSettingsFileStore.TryLoad(out var ai) && ai is not null
            ? VelleLinReleasePolicy.NormalizeSettings(ai)
            : VelleLinReleasePolicy.NormalizeSettings(new AiSettings());
        _systemSettings = SystemSettingsFileStore.TryLoad(out var system) && system is not null
            ? system
            : new SystemSettings();
    }

    public AiSettings GetAiSettings()
    {
        lock (_gate) return Clone(_aiSettings);
    }

    public SystemSettings GetSystemSettings()
    {
        lock (_gate) return Clone(_systemSettings);
    }

    /// <summary>With forcePersist the settings are also written to their file (best effort).</summary>
    public void UpdateAiSettings(AiSettings settings, bool forcePersist = false)
    {
        ArgumentNullException.ThrowIfNull(settings);
        AiSettings copy;
        lock (_gate) _aiSettings = copy = Clone(settings);
        if (forcePersist) AiSettingsFileStore.TrySave(copy);
    }

    public void UpdateSystemSettings(SystemSettings settings, bool forcePersist = false)
    {
        ArgumentNullException.ThrowIfNull(settings);
        SystemSettings copy;
        lock (_gate) _systemSettings = copy = Clone(settings);
        if (forcePersist) SystemSettingsFileStore.TrySave(copy);
    }

    private static T Clone<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;
}
