/*
 * Keeps one board's embedding vectors in memory and ranks them against a query by cosine
 * similarity. InitializeAsync must run first: it clears the cache and loads each stored vector
 * with a non-empty blob, keyed by its document id. Search scans every cached vector, and
 * RemoveByNodeIdAsync evicts those whose stored document belongs to a given node. Embeddings are
 * stored as raw float bytes, which SerializeEmbedding and DeserializeEmbedding convert in both
 * directions.
 */
using ZalvoTo.Core.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics.Tensors;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace ZalvoTo.Shared.Services;

public class VectorService
{
    private readonly IDatabaseService _databaseService;
    /// <summary>
    /// Maps each vector document id to its floats, holding only the board last passed to
    /// InitializeAsync.
    /// </summary>
    private Dictionary<Guid, float[]> _vectorCache = new();

    public VectorService(IDatabaseService databaseService)
    {
        _databaseService = databaseService;
    }

    public async Task InitializeAsync(Guid boardId)
    {
        _vectorCache.Clear();
        var vectors = await _databaseService.GetVectorsByBoardAsync(boardId);
        foreach (var v in vectors)
        {
            if (v.EmbeddingBlob != null && v.EmbeddingBlob.Length > 0)
            {
                var floats = DeserializeEmbedding(v.EmbeddingBlob);
                _vectorCache[v.Id] = floats;
            }
        }
    }

    public List<Guid> Search(float[] queryVector, int topK = 3)
    {
        // An empty cache returns an empty list; otherwise the query must match each cached
        // vector's length, as TensorPrimitives.CosineSimilarity requires.
        if (_vectorCache.Count == 0) return new List<Guid>();

        var scores = new List<(Guid Id, float Score)>();
        foreach (var kvp in _vectorCache)
        {
            var score = TensorPrimitives.CosineSimilarity(queryVector, kvp.Value);
            scores.Add((kvp.Key, score));
        }

        // Highest similarity first; with fewer than topK entries, all are returned.
        return scores.OrderByDescending(x => x.Score)
                     .Take(topK)
                     .Select(x => x.Id)
                     .ToList();
    }

    public async Task RemoveByNodeIdAsync(string nodeId)
    {
        if (string.IsNullOrWhiteSpace(nodeId)) return;
        try
        {
            var keysToRemove = new List<Guid>();
            // Each cached id costs one database lookup, and matches are gathered first because
            // removing keys while enumerating a Dictionary throws.
            foreach (var key in _vectorCache.Keys)
            {
                var vectorDoc = await _databaseService.GetVectorDocumentAsync(key);
                if (vectorDoc?.NodeId == nodeId) keysToRemove.Add(key);
            }
            foreach (var key in keysToRemove) _vectorCache.Remove(key);
            Console.WriteLine($"[VectorService] Removed {keysToRemove.Count} vectors from cache for node: {nodeId}");
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed; a failed lookup leaves the cache unchanged, since
            // removal only happens after all lookups.
            Console.WriteLine($"[VectorService] Failed to remove from cache: {ex.Message}");
        }
    }

    private float[] DeserializeEmbedding(byte[] blob)
    {
        // Using a simple copy for safety and compatibility
        var floats = new float[blob.Length / sizeof(float)];
        // Four bytes per float in the machine's byte order, so a 12-byte blob becomes 3 floats.
        Buffer.BlockCopy(blob, 0, floats, 0, blob.Length);
        return floats;
    }

    public byte[] SerializeEmbedding(float[] vector)
    {
        var bytes = new byte[vector.Length * sizeof(float)];
        // Inverse of DeserializeEmbedding, so 3 floats give 12 bytes.
        Buffer.BlockCopy(vector, 0, bytes, 0, bytes.Length);
        return bytes;
    }
}
