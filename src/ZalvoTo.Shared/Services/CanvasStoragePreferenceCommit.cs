/*
 * Prepares a storage-mode switch as a deferred commit: Prepare snapshots both stored preference
 * values and builds the new settings, and the returned action later checks that neither value
 * changed in between, writes both, and publishes the new settings only after both writes succeed.
 * A failed write triggers a restore of both earlier values.
 */
using System.Text.Json;
namespace ZalvoTo.Shared.Services;

public static class CanvasStoragePreferenceCommit
{
    public const string ProjectKey = "MindCanvas.ProjectStorageMode.v1";
    public const string SettingsKey = "zalvoto_storage_settings";

    public static Action Prepare(
        Func<string, string> read,
        Action<string, string> write,
        ZalvoTo.Core.Interfaces.ProjectStorageMode target,
        ZalvoTo.Core.Interfaces.StorageSettings settings,
        Action<ZalvoTo.Core.Interfaces.StorageSettings> publish,
        bool guardOnly = false)
    {
        var projectBefore = read(ProjectKey);
        var settingsBefore = read(SettingsKey);
        // The serialize round trip yields a separate copy, so setting Mode never alters the
        // caller's settings object.
        var updated = JsonSerializer.Deserialize<ZalvoTo.Core.Interfaces.StorageSettings>(
                          JsonSerializer.Serialize(settings));
        // Local maps to Local and every other target maps to Supabase.
        updated.Mode = target == ZalvoTo.Core.Interfaces.ProjectStorageMode.Local
            ? ZalvoTo.Core.Interfaces.StorageMode.Local
            : ZalvoTo.Core.Interfaces.StorageMode.Supabase;
        var settingsAfter = JsonSerializer.Serialize(updated);
        return () =>
        {
            if (read(ProjectKey) != projectBefore || read(SettingsKey) != settingsBefore)
            {
                throw new InvalidOperationException(
                    "Storage preferences changed while opening the Canvas.");
            }
            // With guardOnly the action only verifies that nothing changed since Prepare.
            if (guardOnly) return;
            try
            {
                write(SettingsKey, settingsAfter);
                write(ProjectKey, target.ToString());
            }
            catch (Exception error)
            {
                // The original error is rethrown alone when both restores succeed; if either
                // restore fails, all errors are raised together.
                var failures = new List<Exception> { error };
                try { write(ProjectKey, projectBefore); } catch (Exception ex) { failures.Add(ex); }
                try { write(SettingsKey, settingsBefore); } catch (Exception ex) { failures.Add(ex); }
                if (failures.Count > 1)
                {
                    throw new AggregateException(
                        "Storage preferences could not be restored; keep the original runtime routing.",
                        failures);
                }
                throw;
            }
            publish(updated);
        };
    }
}
