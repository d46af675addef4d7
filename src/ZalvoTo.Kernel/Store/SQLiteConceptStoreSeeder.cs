/*
 * Fills the concept database from JSON files in a sources folder when it holds fewer rows than
 * expected. It always initializes the store first, then stops if the folder is missing. Otherwise
 * it works out a target count, either the caller's minimum or the number of valid signatures in
 * the files, compares it with the stored row count, and runs the folder import when the target is
 * not met.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;

namespace ZalvoTo.Kernel.Store;

public static class SQLiteConceptStoreSeeder
{
    public static string DefaultSourcesFolder => Path.Combine(AppContext.BaseDirectory, "Resources", "Sources");

    /// <summary>
    /// If the SQLite concept DB exists but is empty (or incomplete), seed it from the legacy JSON archive files.
    /// </summary>
    public static async Task EnsureSeededAsync(
        SQLiteConceptStore store,
        string sourcesFolder,
        int minExpectedCount = 0,
        CancellationToken cancellationToken = default)
    {
        if (store == null) throw new ArgumentNullException(nameof(store));
        if (string.IsNullOrWhiteSpace(sourcesFolder)) throw new ArgumentException("sourcesFolder is empty", nameof(sourcesFolder));

        // Initialization runs before the folder check, so the table exists even when there is
        // nothing to import.
        await store.InitializeAsync(cancellationToken);

        if (!Directory.Exists(sourcesFolder)) return;

        // A positive minExpectedCount replaces counting the files. For example, with 0 passed and
        // two files holding 3 and 1 valid signatures, the target is 4, and a database already
        // holding 4 rows is left alone.
        int expectedCount = minExpectedCount > 0 ? minExpectedCount : TryComputeExpectedCountFromSources(sourcesFolder);

        try
        {
            var rows = await store.ListAllAsync(cancellationToken);
            // When the target is 0, because no signatures were found or counting failed, this test
            // never returns early, so the import runs on every call.
            if (expectedCount > 0 && rows.Count >= expectedCount) return;
        }
        catch
        {
            // If listing fails, treat the DB as needing import.
        }

        await Importer.SQLiteConceptImporter.ImportFolderAsync(store, sourcesFolder, cancellationToken);
    }

    /// <summary>
    /// The count is taken over top-level .json files only. Any exception, such as an unreadable
    /// file or invalid JSON, makes the whole count 0 rather than a partial total.
    /// </summary>
    private static int TryComputeExpectedCountFromSources(string sourcesFolder)
    {
        try
        {
            var files = Directory.GetFiles(sourcesFolder, "*.json", SearchOption.TopDirectoryOnly);
            int total = 0;

            foreach (var f in files)
            {
                string? json = File.ReadAllText(f);
                if (string.IsNullOrWhiteSpace(json)) continue;

                using var doc = JsonDocument.Parse(json);
                // An array root counts each object element whose "signature" is a non-blank
                // string. An object root counts at most one. Any other root kind adds nothing.
                if (doc.RootElement.ValueKind == JsonValueKind.Array)
                {
                    foreach (var el in doc.RootElement.EnumerateArray())
                    {
                        if (el.ValueKind != JsonValueKind.Object) continue;
                        if (!el.TryGetProperty("signature", out var sig)) continue;
                        if (sig.ValueKind != JsonValueKind.String) continue;
                        var s = sig.GetString();
                        if (!string.IsNullOrWhiteSpace(s)) total++;
                    }
                }
                else if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    if (doc.RootElement.TryGetProperty("signature", out var sig) && sig.ValueKind == JsonValueKind.String)
                    {
                        var s = sig.GetString();
                        if (!string.IsNullOrWhiteSpace(s)) total++;
                    }
                }
            }

            return total;
        }
        catch
        {
            return 0;
        }
    }
}
