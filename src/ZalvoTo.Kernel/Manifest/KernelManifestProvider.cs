/*
 * Builds the kernel manifest once from KernelPrimitiveCatalog, caches it under a lock, and serves
 * that same instance to every later caller. ToJson and BuildIdIndex both go through GetManifest,
 * so whichever runs first triggers the build, and GeneratedUtc records that first build. FromJson
 * parses separately and never reads or replaces the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ZalvoTo.Core.Services.ConceptRuntime;

namespace ZalvoTo.Kernel.Manifest;

public static class KernelManifestProvider
{
    private static readonly object _gate = new();
    private static KernelManifest? _cached;

    public static KernelManifest GetManifest()
    {
        // Doing the check and the build under one lock means concurrent first callers end up
        // sharing a single manifest.
        lock (_gate)
        {
            if (_cached is not null)
            {
                return _cached;
            }

            var entries = new List<KernelManifestEntry>();

            foreach (var def in KernelPrimitiveCatalog.Definitions)
            {
                // The Id depends only on the signature string, so the same signature always gets
                // the same hex id.
                var hex = ConceptId.ToHex64(ConceptHash.Hash64(def.Signature));
                entries.Add(new KernelManifestEntry
                {
                    Category = def.Category,
                    Signature = def.Signature,
                    Id = hex,
                    Summary = def.Summary
                });
            }

            // Deterministic ordering: category then signature using ordinal comparisons.
            entries = entries
                .OrderBy(e => e.Category, StringComparer.Ordinal)
                .ThenBy(e => e.Signature, StringComparer.Ordinal)
                .ToList();

            _cached = new KernelManifest
            {
                Version = "core@v1",
                GeneratedUtc = DateTime.UtcNow,
                Entries = entries
            };

            return _cached;
        }
    }

    public static string ToJson(bool indented = true)
    {
        var m = GetManifest();
        return JsonSerializer.Serialize(m, new JsonSerializerOptions { WriteIndented = indented });
    }

    public static KernelManifest FromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) throw new ArgumentException("json is empty", nameof(json));
        var m = JsonSerializer.Deserialize<KernelManifest>(json);
        if (m is null) throw new InvalidOperationException("Failed to parse KernelManifest JSON.");
        // Manifest JSON with no entries, or with "Entries": null, yields an empty list instead of
        // null.
        m.Entries ??= new List<KernelManifestEntry>();
        return m;
    }

    /// <summary>
    /// Builds a new dictionary on every call. Ids that fail the hex check are skipped, and when two
    /// entries share an id the later one in sorted order wins.
    /// </summary>
    public static IReadOnlyDictionary<ulong, KernelManifestEntry> BuildIdIndex()
    {
        var m = GetManifest();
        var dict = new Dictionary<ulong, KernelManifestEntry>();
        foreach (var e in m.Entries)
        {
            if (!ConceptId.IsValidHex64(e.Id)) continue;
            dict[ConceptId.ParseHex64(e.Id)] = e;
        }
        return dict;
    }
}
