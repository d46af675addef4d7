/*
 * Lists kernel concept signatures and their IDs as a readable table or as JSON. ExecuteAsync tries
 * the database first: it opens a SQLiteConceptStore, seeds it, reads every row, then either
 * serializes the rows or passes them to FormatKernelHelpFromDb. If source is "manifest", or if
 * anything in the database path throws, it builds a similar table from KernelManifestProvider
 * instead. The async store calls are waited on synchronously, and every result is returned as an
 * already-completed Task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Kernel.Manifest;
using ZalvoTo.Kernel.Store;

namespace ZalvoTo.Plugins.Concept;

/// <summary>
/// DB-first help for the kernel: lists builtin kernel operations and their stable concept IDs.
/// This is the "map" generative mode ("What is the kernel?") can use to answer accurately without hardcoding.
/// </summary>
public sealed class ConceptKernelHelpTool : IAgentTool
{
    public string Name => "Concept.KernelHelp";
    public string Description => "List available built-in kernel signatures and their IDs (DB-first). Optional args: format ('pretty'|'json'), source ('db'|'manifest'), dbPath (string), sourcesFolder (string).";
    public bool RequiresApproval => false;

    public Task<string> ExecuteAsync(Dictionary<string, object> arguments, CancellationToken cancellationToken = default)
    {
        // Default to DB-first. Only fall back to code manifest if explicitly requested or DB read fails.
        string? source = arguments.TryGetValue("source", out var sObj) ? sObj?.ToString() : null;
        string? format = arguments.TryGetValue("format", out var fObj) ? fObj?.ToString() : null;

        // Any source other than "manifest" (case-insensitive) takes the database path first,
        // including null, "db" or an unknown value.
        if (!string.Equals(source, "manifest", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                string? dbPath = arguments.TryGetValue("dbPath", out var dbObj) ? dbObj?.ToString() : null;
                // A missing, empty or whitespace dbPath falls back to the store's default path.
                // sourcesFolder below is handled the same way.
                if (string.IsNullOrWhiteSpace(dbPath)) dbPath = SQLiteConceptStore.DefaultDatabasePath;

                string? sourcesFolder = arguments.TryGetValue("sourcesFolder", out var sfObj) ? sfObj?.ToString() : null;
                if (string.IsNullOrWhiteSpace(sourcesFolder)) sourcesFolder = SQLiteConceptStoreSeeder.DefaultSourcesFolder;

                var store = new SQLiteConceptStore(dbPath);
                // Ensure DB exists/seeded (no-op if already seeded).
                SQLiteConceptStoreSeeder.EnsureSeededAsync(store, sourcesFolder, cancellationToken: cancellationToken)
                    .GetAwaiter()
                    .GetResult();

                // Prefer listing ALL relevant rows for Kernel help (but keep default output compact and readable).
                var rows = store.ListAllAsync(cancellationToken).GetAwaiter().GetResult();

                // Only "json" (any case) gives raw serialized rows. Any other format, including
                // null, gives the grouped text table.
                if (string.Equals(format, "json", StringComparison.OrdinalIgnoreCase))
                {
                    var json = System.Text.Json.JsonSerializer.Serialize(
                        rows,
                        new System.Text.Json.JsonSerializerOptions { WriteIndented = true }
                    );
                    return Task.FromResult(json);
                }

                // This call is inside the try, so a formatting exception also falls through to the
                // manifest listing.
                return Task.FromResult(FormatKernelHelpFromDb(rows, dbPath));
            }
            catch
            {
                // Swallow and fall back to manifest below.
            }
        }

        // Fallback / explicit: code manifest.
        var manifest = KernelManifestProvider.GetManifest();

        // Manifest JSON comes from KernelManifestProvider.ToJson, not from serializing the local
        // manifest, so its shape can differ from the database JSON.
        if (string.Equals(format, "json", StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult(KernelManifestProvider.ToJson(indented: true));
        }

        var entries = manifest.Entries.ToList();
        // Categories are sorted ordinally, so the section order is the same on every run. GroupBy
        // keeps the manifest order of entries within each category.
        var groups = entries.GroupBy(e => e.Category, StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal).ToList();

        // The signature column width is the longest signature clamped to 32–96. For example, a
        // longest signature of 20 characters gives 32, and one of 150 characters gives 96.
        int maxSig = Math.Min(96, Math.Max(32, entries.Max(e => e.Signature.Length)));

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Kernel Manifest: {manifest.Version}");
        sb.AppendLine($"Entries: {manifest.Entries.Count}");
        sb.AppendLine();

        foreach (var g in groups)
        {
            sb.AppendLine($"[{g.Key}]");

            foreach (var e in g)
            {
                // Longer signatures are cut to maxSig-1 characters plus "…", so every printed
                // signature is exactly maxSig wide after PadRight. For example, 120 characters at
                // width 96 become 95 characters plus "…". This keeps the ID column aligned.
                string sig = e.Signature.Length <= maxSig ? e.Signature : (e.Signature.Substring(0, maxSig - 1) + "…");
                sb.Append("- ");
                sb.Append(sig.PadRight(maxSig));
                sb.Append("  ");
                sb.Append(e.Id);
                // The summary column is added only when the summary is not blank.
                if (!string.IsNullOrWhiteSpace(e.Summary))
                {
                    sb.Append("  ");
                    sb.Append(e.Summary);
                }
                sb.AppendLine();
            }

            sb.AppendLine();
        }

        sb.AppendLine("Tips:");
        sb.AppendLine("- Use Concept.Hash64 to compute IDs for your own signatures.");
        sb.AppendLine("- Use Concept.DefineComposite to register FLOW targets.");

        return Task.FromResult(sb.ToString());
    }

    /// <summary>
    /// Null categories and signatures are treated as empty strings, so grouping, sorting and width
    /// calculation never see null.
    /// </summary>
    private static string FormatKernelHelpFromDb(IReadOnlyList<ConceptConcept> rows, string dbPath)
    {
        var groups = rows.GroupBy(r => r.Category ?? string.Empty, StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal).ToList();

        // Compute a reasonable column size based on actual signatures.
        int maxSig = 96;
        // This guard is needed because Max throws on an empty sequence. With no rows the width
        // stays 96 and only the header and tips are printed.
        if (rows.Count > 0)
        {
            maxSig = Math.Min(96, Math.Max(32, rows.Max(r => (r.Signature ?? string.Empty).Length)));
        }

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Kernel DB Map");
        sb.AppendLine($"DB: {dbPath}");
        sb.AppendLine($"Rows: {rows.Count}");
        sb.AppendLine();

        foreach (var g in groups)
        {
            sb.AppendLine($"[{(string.IsNullOrWhiteSpace(g.Key) ? "(uncategorized)" : g.Key)}]");

            foreach (var r in g)
            {
                string sig = r.Signature ?? string.Empty;
                string sigPrint = sig.Length <= maxSig ? sig : (sig.Substring(0, maxSig - 1) + "…");

                // The stored SQL key is converted back to the 64-bit concept ID and shown as hex.
                // Unlike the manifest table, this table has no summary column.
                ulong id = ZalvoTo.Kernel.Store.ConceptIdSql.FromSqlKey(r.Id);
                string hex = ZalvoTo.Core.Services.ConceptRuntime.ConceptId.ToHex64(id);

                sb.Append("- ");
                sb.Append(sigPrint.PadRight(maxSig));
                sb.Append("  ");
                sb.Append(hex);
                sb.AppendLine();
            }

            sb.AppendLine();
        }

        // These tips name the arguments that switch to the manifest source or to JSON output.
        sb.AppendLine("Tips:");
        sb.AppendLine("- source=manifest to force code-based list");
        sb.AppendLine("- format=json to dump raw data");

        return sb.ToString();
    }
}
