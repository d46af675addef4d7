using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZalvoTo.Core.Services.ConceptRuntime;

namespace ZalvoTo.Kernel.Store.Importer;

/// <summary>
/// Imports the legacy JSON archive: top-level *.json files holding one concept object or an array
/// of them ({"signature", "body", "category", "conceptType", "description"}). The row id is the
/// signature's concept id, so a re-import updates rows instead of adding them.
/// </summary>
public static class SQLiteConceptImporter
{
    public static async Task ImportFolderAsync(SQLiteConceptStore store, string sourcesFolder, CancellationToken cancellationToken = default)
    {
        if (store == null) throw new ArgumentNullException(nameof(store));
        if (!Directory.Exists(sourcesFolder)) return;

        var rows = new List<ConceptConcept>();
        var files = Directory.GetFiles(sourcesFolder, "*.json", SearchOption.TopDirectoryOnly);
        Array.Sort(files, StringComparer.Ordinal);

        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var json = await File.ReadAllTextAsync(file, cancellationToken);
            if (string.IsNullOrWhiteSpace(json)) continue;

            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in doc.RootElement.EnumerateArray()) AddRow(rows, el);
            }
            else
            {
                AddRow(rows, doc.RootElement);
            }
        }

        // The archive carries no creation time or embedding, so a row already stored keeps its own.
        var stored = new Dictionary<long, ConceptConcept>();
        foreach (var c in await store.ListAllAsync(cancellationToken)) stored[c.Id] = c;
        foreach (var row in rows)
        {
            if (!stored.TryGetValue(row.Id, out var old)) continue;
            row.CreatedUtc = old.CreatedUtc;
            row.Embedding = old.Embedding;
            row.EmbeddingModel = old.EmbeddingModel;
            row.EmbeddingUpdatedUtc = old.EmbeddingUpdatedUtc;
        }

        await store.UpsertManyAsync(rows, cancellationToken);
    }

    private static void AddRow(List<ConceptConcept> rows, JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.Object) return;

        var signature = ReadText(el, "signature")?.Trim();
        if (string.IsNullOrWhiteSpace(signature)) return;

        rows.Add(new ConceptConcept
        {
            Id = ConceptIdSql.ToSqlKey(ConceptHash.Hash64(signature)),
            Signature = signature,
            Body = ReadText(el, "body"),
            Category = ReadText(el, "category") ?? string.Empty,
            ConceptType = ReadText(el, "conceptType"),
            Description = ReadText(el, "description")
        });
    }

    /// <summary>
    /// A string value as is; an object or array (an IR body written inline) as its JSON text.
    /// </summary>
    private static string? ReadText(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var value)) return null;

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Object or JsonValueKind.Array => value.GetRawText(),
            _ => null
        };
    }
}
