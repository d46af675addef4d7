/*
 * Holds storage configuration and declares a service that reads and updates it, announces changes
 * through SettingsChanged, and probes cloud and bridge availability.
 */
namespace ZalvoTo.Core.Interfaces;

public class StorageSettings
{
    public StorageMode Mode { get; set; }
    public string? CloudProxyUrl { get; set; }
    public string? CloudPublicBaseUrl { get; set; }
    /// <summary>
    /// Defaults to a loopback address on port 5147 when no bridge URL is configured.
    /// </summary>
    public string BridgeUrl { get; set; } = "http://127.0.0.1:5147";
    public string? LocalBasePath { get; set; }
}

public interface IStorageSettingsService
{
    StorageSettings Settings { get; }
    Task UpdateSettingsAsync(StorageSettings settings);
    Task<StorageMode> GetEffectiveStorageModeAsync();
    Task<bool> IsCloudAvailableAsync();
    Task<bool> IsBridgeAvailableAsync();
    event EventHandler<StorageSettings>? SettingsChanged;
    public Task<Action> PrepareCanvasModeCommitAsync(ProjectStorageMode expected, ProjectStorageMode target)
        => throw new NotSupportedException("This host cannot safely switch Canvas storage.");
}
