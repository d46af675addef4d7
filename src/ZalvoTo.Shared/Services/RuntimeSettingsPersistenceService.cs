/*
 * Reads and writes four settings groups as JSON in browser localStorage through JS interop, under
 * the keys AiSettings, SystemSettings, GeneralSettings and AgentSettings. AI and system settings
 * are also pushed into the shared AgentRuntimeSettingsStore, whose current values serve as the
 * fallback when storage has nothing usable, and on load they are mirrored to a file store. General
 * and agent settings live only in localStorage and fall back to new default instances. A failed
 * storage read or JSON parse leads to the fallback instead of an exception, and a failed storage
 * write is swallowed.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.JSInterop;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services;

public sealed class RuntimeSettingsPersistenceService
{
    private readonly IJSRuntime _jsRuntime;
    private readonly AgentRuntimeSettingsStore _runtimeSettingsStore;

    public RuntimeSettingsPersistenceService(IJSRuntime jsRuntime, AgentRuntimeSettingsStore runtimeSettingsStore)
    {
        _jsRuntime = jsRuntime;
        _runtimeSettingsStore = runtimeSettingsStore;
    }

    public async Task<AiSettings> LoadAiSettingsAsync()
    {
        // The store's current AI settings fill blank fields in the stored copy and are also the
        // result whenever localStorage yields nothing usable.
        var baseline = _runtimeSettingsStore.GetAiSettings();
        try
        {
            var json = await _jsRuntime.InvokeAsync<string>("localStorage.getItem", "AiSettings");
            // A missing key, a blank value or a JSON null all fall through to the baseline path
            // below; malformed JSON throws and the outer catch leads to the same path.
            if (!string.IsNullOrWhiteSpace(json))
            {
                var loaded = JsonSerializer.Deserialize<AiSettings>(json);
                if (loaded != null)
                {
                    // Blank fields are filled from the baseline before the release policy
                    // normalizes the whole object, so a stored OllamaModel of "" ends up as
                    // baseline.OllamaModel.
                    loaded = VelleLinReleasePolicy.NormalizeSettings(MergeAiSettingsWithBaseline(loaded, baseline));
                    // The merged object goes through the task AI restore before it is saved to the
                    // file store and published to the runtime store, so those two steps see any
                    // change the restore makes.
                    await TaskAiSettingsPersistence.RestoreAsync(_jsRuntime, loaded);
                    AiSettingsFileStore.TrySave(loaded);
                    // If the restore, file save or store update throws, control leaves through the
                    // outer catch and the baseline path runs instead, even if some of these steps
                    // have already run.
                    _runtimeSettingsStore.UpdateAiSettings(loaded);
                    // This writes the merged, normalized form back over the raw stored JSON. It
                    // has its own catch so that a failed write still returns the loaded settings.
                    try
                    {
                        var sanitizedJson = JsonSerializer.Serialize(loaded);
                        await _jsRuntime.InvokeVoidAsync("localStorage.setItem", "AiSettings", sanitizedJson);
                    }
                    catch
                    {
                        // ignorieren
                    }
                    return loaded;
                }
            }
        }
        catch
        {
            // ignorieren
        }

        // This call sits outside any try. The baseline is published and written to localStorage
        // only when the task AI restore reports true; otherwise it is returned without touching
        // the store or storage.
        var restored = await TaskAiSettingsPersistence.RestoreAsync(_jsRuntime, baseline);
        if (restored)
        {
            _runtimeSettingsStore.UpdateAiSettings(baseline);
            try
            {
                var sanitizedJson = JsonSerializer.Serialize(baseline);
                await _jsRuntime.InvokeVoidAsync("localStorage.setItem", "AiSettings", sanitizedJson);
            }
            catch
            {
                // ignorieren
            }
        }

        return baseline;
    }

    public async Task PersistAiSettingsAsync(AiSettings settings)
    {
        // Normalizing first means task AI storage, the runtime store and localStorage all receive
        // the same normalized object.
        settings = VelleLinReleasePolicy.NormalizeSettings(settings);
        // Only the localStorage write is guarded, so an exception from this call or from the store
        // update reaches the caller and skips the storage write.
        await TaskAiSettingsPersistence.PersistAsync(_jsRuntime, settings.TaskAi);
        _runtimeSettingsStore.UpdateAiSettings(settings, forcePersist: true);
        try
        {
            var json = JsonSerializer.Serialize(settings);
            await _jsRuntime.InvokeVoidAsync("localStorage.setItem", "AiSettings", json);
        }
        catch
        {
            // ignorieren
        }
    }

    /// <summary>
    /// Mutates and returns loaded. Each listed string that is null, empty or whitespace takes the
    /// baseline value. Reasoning efforts and the Codex model are normalized after that choice, so a
    /// blank loaded value yields the normalized baseline value. Properties not listed here keep
    /// their loaded value.
    /// </summary>
    private static AiSettings MergeAiSettingsWithBaseline(AiSettings loaded, AiSettings baseline)
    {
        loaded.OllamaEndpoint = string.IsNullOrWhiteSpace(loaded.OllamaEndpoint) ? baseline.OllamaEndpoint : loaded.OllamaEndpoint;
        loaded.OllamaModel = string.IsNullOrWhiteSpace(loaded.OllamaModel) ? baseline.OllamaModel : loaded.OllamaModel;
        loaded.UserApiKey = string.IsNullOrWhiteSpace(loaded.UserApiKey) ? baseline.UserApiKey : loaded.UserApiKey;
        loaded.ManagedCloudTextModel =
            string.IsNullOrWhiteSpace(loaded.ManagedCloudTextModel) ? baseline.ManagedCloudTextModel : loaded.ManagedCloudTextModel;
        loaded.ManagedCloudReasoningEffort = AiReasoningEffort.Normalize(
            string.IsNullOrWhiteSpace(loaded.ManagedCloudReasoningEffort)
                ? baseline.ManagedCloudReasoningEffort
                : loaded.ManagedCloudReasoningEffort);
        loaded.ByokTextModel = string.IsNullOrWhiteSpace(loaded.ByokTextModel) ? baseline.ByokTextModel : loaded.ByokTextModel;
        loaded.ByokReasoningEffort = AiReasoningEffort.Normalize(
            string.IsNullOrWhiteSpace(loaded.ByokReasoningEffort)
                ? baseline.ByokReasoningEffort
                : loaded.ByokReasoningEffort);
        loaded.CodexTextModel = AiSettings.NormalizeCodexTextModel(
            string.IsNullOrWhiteSpace(loaded.CodexTextModel)
                ? baseline.CodexTextModel
                : loaded.CodexTextModel);
        loaded.CodexReasoningEffort = AiReasoningEffort.NormalizeCodexCli(
            string.IsNullOrWhiteSpace(loaded.CodexReasoningEffort)
                ? baseline.CodexReasoningEffort
                : loaded.CodexReasoningEffort);
        // TaskAi takes the baseline's value only when loaded has none, and Copy is called on
        // whichever is chosen; if both are null, the result stays null.
        loaded.TaskAi = (loaded.TaskAi ?? baseline.TaskAi)?.Copy();
        loaded.GeminiTextModel =
            string.IsNullOrWhiteSpace(loaded.GeminiTextModel) ? baseline.GeminiTextModel : loaded.GeminiTextModel;
        loaded.ImageRouterApiKey =
            string.IsNullOrWhiteSpace(loaded.ImageRouterApiKey) ? baseline.ImageRouterApiKey : loaded.ImageRouterApiKey;
        loaded.ImageRouterImageModel =
            string.IsNullOrWhiteSpace(loaded.ImageRouterImageModel) ? baseline.ImageRouterImageModel : loaded.ImageRouterImageModel;
        loaded.ImageRouterVideoModel =
            string.IsNullOrWhiteSpace(loaded.ImageRouterVideoModel) ? baseline.ImageRouterVideoModel : loaded.ImageRouterVideoModel;
        loaded.ImageRouterImageAspectPresetId =
            string.IsNullOrWhiteSpace(loaded.ImageRouterImageAspectPresetId) ? baseline.ImageRouterImageAspectPresetId : loaded.ImageRouterImageAspectPresetId;
        loaded.ImageRouterVideoAspectPresetId =
            string.IsNullOrWhiteSpace(loaded.ImageRouterVideoAspectPresetId) ? baseline.ImageRouterVideoAspectPresetId : loaded.ImageRouterVideoAspectPresetId;
        return loaded;
    }

    public async Task<SystemSettings> LoadSystemSettingsAsync()
    {
        try
        {
            var json = await _jsRuntime.InvokeAsync<string>("localStorage.getItem", "SystemSettings");
            if (!string.IsNullOrWhiteSpace(json))
            {
                var loaded = JsonSerializer.Deserialize<SystemSettings>(json);
                if (loaded != null)
                {
                    // Unlike AI settings, system settings are used as stored, with no merge or
                    // normalization. They are mirrored to the file store and runtime store but not
                    // rewritten to localStorage.
                    SystemSettingsFileStore.TrySave(loaded);
                    _runtimeSettingsStore.UpdateSystemSettings(loaded);
                    return loaded;
                }
            }
        }
        catch
        {
            // ignorieren
        }

        // The fallback is the runtime store's current system settings rather than a new default
        // instance.
        return _runtimeSettingsStore.GetSystemSettings();
    }

    public async Task PersistSystemSettingsAsync(SystemSettings settings)
    {
        // forcePersist is passed only on this save path; loading updates the store without it.
        _runtimeSettingsStore.UpdateSystemSettings(settings, forcePersist: true);
        try
        {
            var json = JsonSerializer.Serialize(settings);
            await _jsRuntime.InvokeVoidAsync("localStorage.setItem", "SystemSettings", json);
        }
        catch
        {
            // ignorieren
        }
    }

    /// <summary>
    /// General settings are kept only in localStorage, with no runtime or file store involved.
    /// </summary>
    public async Task<GeneralSettings> LoadGeneralSettingsAsync()
    {
        try
        {
            var json = await _jsRuntime.InvokeAsync<string>("localStorage.getItem", "GeneralSettings");
            if (!string.IsNullOrWhiteSpace(json))
            {
                var loaded = JsonSerializer.Deserialize<GeneralSettings>(json);
                if (loaded != null)
                {
                    return loaded;
                }
            }
        }
        catch
        {
            // ignorieren
        }

        return new GeneralSettings();
    }

    public async Task PersistGeneralSettingsAsync(GeneralSettings settings)
    {
        try
        {
            var json = JsonSerializer.Serialize(settings);
            await _jsRuntime.InvokeVoidAsync("localStorage.setItem", "GeneralSettings", json);
        }
        catch
        {
            // ignorieren
        }
    }

    /// <summary>
    /// Follows the same pattern as general settings, under the AgentSettings key.
    /// </summary>
    public async Task<AgentSettings> LoadAgentSettingsAsync()
    {
        try
        {
            var json = await _jsRuntime.InvokeAsync<string>("localStorage.getItem", "AgentSettings");
            if (!string.IsNullOrWhiteSpace(json))
            {
                var loaded = JsonSerializer.Deserialize<AgentSettings>(json);
                if (loaded != null)
                {
                    return loaded;
                }
            }
        }
        catch { }

        return new AgentSettings();
    }

    public async Task PersistAgentSettingsAsync(AgentSettings settings)
    {
        try
        {
            var json = JsonSerializer.Serialize(settings);
            await _jsRuntime.InvokeVoidAsync("localStorage.setItem", "AgentSettings", json);
        }
        catch { }
    }
}
