/*
 * Restores and saves the task AI settings through a JavaScript module, exchanging them as one JSON
 * string via its load and save functions.
 */
using System.Text.Json;
using Microsoft.JSInterop;

namespace ZalvoTo.Shared.Services;

internal static class TaskAiSettingsPersistence
{
    private const string ModulePath = "./_content/ZalvoTo.Shared/js/task-ai-settings-storage.js?v=20260923-task-models-v1";
    public static async Task<bool> RestoreAsync(Microsoft.JSInterop.IJSRuntime js,
        Models.AiSettings settings)
    {
        // Any failure in the import, the load call, JSON parsing or validation returns false and
        // leaves settings unchanged, because TaskAi is assigned only after validation passes.
        try
        {
            var module = await js.InvokeAsync<Microsoft.JSInterop.IJSObjectReference>("import", ModulePath);
            string? value;
            await using (module)
            {
                if (module is null) return false;
                value = await module.InvokeAsync<string?>("load");
            }

            // Blank values and values over 2,048 characters are rejected before parsing.
            if (string.IsNullOrWhiteSpace(value) || value.Length > 2048) return false;
            var loaded = JsonSerializer.Deserialize<Models.TaskAiSettings>(value);
            if (loaded is null) return false;
            var normalized = loaded.Copy();
            // The value claude-agent-sdk becomes codex on this copy, and validation then runs on
            // the copy.
            if (normalized.CodeExecutor == "claude-agent-sdk") normalized.CodeExecutor = "codex";
            Models.TaskAiRouting.Validate(normalized);
            settings.TaskAi = loaded.Copy();
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static async Task PersistAsync(Microsoft.JSInterop.IJSRuntime js,
        Models.TaskAiSettings settings)
    {
        if (settings is null) return;
        var module = await js.InvokeAsync<Microsoft.JSInterop.IJSObjectReference>("import", ModulePath);
        await using (module)
        {
            if (module is null) return;
            // Only an explicit false from save throws; null or true counts as saved, and a failed
            // import propagates because this method has no catch.
            if (await module.InvokeAsync<bool?>("save", JsonSerializer.Serialize(settings.Copy())) is false)
            {
                throw new InvalidOperationException("Task settings could not be retained for the next desktop launch. The settings window remains open.");
            }
        }
    }
}
