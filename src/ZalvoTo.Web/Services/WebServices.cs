/*
 * Browser-side versions of three core services. WebVectorStore keeps one board's embeddings in an
 * in-memory dictionary. InitializeAsync fills it from LocalDatabaseService and Search ranks it by
 * cosine similarity, while SaveEmbeddingAsync and DeleteEmbeddingAsync write to the database first
 * and then patch the dictionary. WebWindowService answers desktop window calls with no-ops or log
 * lines, and WebWorkspaceService builds path strings under a virtual root.
 */
using System.Net.Http.Json;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Numerics.Tensors;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Supabase;
using Supabase.Gotrue;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Web.Services;

public class WebVectorStore : IVectorStore
{
    private readonly LocalDatabaseService _localDb;
    /// <summary>
    /// Keyed by vector document id, not node id, and holds only the board last passed to
    /// InitializeAsync.
    /// </summary>
    private Dictionary<Guid, float[]> _vectorCache = new();

    public WebVectorStore(LocalDatabaseService localDb)
    {
        _localDb = localDb;
    }

    public async Task InitializeAsync(Guid boardId)
    {
        // Cleared first so vectors from a previously loaded board cannot show up in Search
        // results.
        _vectorCache.Clear();
        var vectors = await _localDb.GetVectorsByBoardAsync(boardId);
        
        foreach (var vec in vectors)
        {
            if (vec.EmbeddingBlob != null && vec.EmbeddingBlob.Length > 0)
            {
                var floatArray = DeserializeEmbedding(vec.EmbeddingBlob);
                _vectorCache[vec.Id] = floatArray;
            }
        }
        Console.WriteLine($"[WebVectorStore] Loaded {_vectorCache.Count} vectors for board {boardId}");
    }

    public List<Guid> Search(float[] queryVector, int topK = 3)
    {
        if (_vectorCache.Count == 0) return new List<Guid>();

        // Cosine Similarity using TensorPrimitives (.NET SIMD)
        var scores = new List<(Guid Id, float Score)>();
        
        foreach (var kvp in _vectorCache)
        {
            // Every cached vector is scored against the query, so each must have the same length
            // as queryVector.
            float score = TensorPrimitives.CosineSimilarity(queryVector, kvp.Value);
            scores.Add((kvp.Key, score));
        }
        
        // Highest similarity comes first; if fewer than topK vectors are cached, all of them are
        // returned.
        return scores.OrderByDescending(x => x.Score).Take(topK).Select(x => x.Id).ToList();
    }

    public async Task SaveEmbeddingAsync(Guid boardId, string nodeId, string content, float[] vector)
    {
        var blob = SerializeEmbedding(vector);
        await _localDb.SaveVectorAsync(boardId, nodeId, content, blob);
        
        // Simple cache update
        var docId = await _localDb.GetVectorIdByNodeAsync(nodeId);
        // The cache key is the document id the database holds for this node; if that lookup
        // returns null, the cache stays unchanged until the next InitializeAsync.
        if (docId != null)
        {
            _vectorCache[docId.Value] = vector;
        }
    }

    public async Task DeleteEmbeddingAsync(Guid documentId)
    {
        await _localDb.DeleteVectorAsync(documentId);
        _vectorCache.Remove(documentId);
    }

    public float[] DeserializeEmbedding(byte[] blob)
    {
        // Four bytes per float, so a 12-byte blob yields 3 floats; the bytes are copied raw in the
        // platform's byte order, matching SerializeEmbedding.
        var floatArray = new float[blob.Length / 4];
        Buffer.BlockCopy(blob, 0, floatArray, 0, blob.Length);
        return floatArray;
    }

    public byte[] SerializeEmbedding(float[] vector)
    {
        var blob = new byte[vector.Length * 4];
        Buffer.BlockCopy(vector, 0, blob, 0, blob.Length);
        return blob;
    }
}

public class WebWindowService : IWindowService
{
    /// <summary>
    /// Dragging and maximizing have no browser counterpart, so these members do nothing and
    /// IsMaximized always reports false.
    /// </summary>
    public void StartDrag(int mouseX, int mouseY) { }
    public void DragMove(int mouseX, int mouseY, int messageId = 0) { }
    public void EndDrag() { }
    public void Minimize() { Console.WriteLine("[WebWindowService] Minimize not available in web"); }
    public void ToggleMaximize() { Console.WriteLine("[WebWindowService] ToggleMaximize not available in web"); }
    public bool IsMaximized() => false;
    public void RestoreFromMaximizedDrag(int mouseX, int mouseY, double mouseXRatio) { }
    public void Close() { Console.WriteLine("[WebWindowService] Close not available in web"); }
}

public class WebWorkspaceService : IWorkspaceService
{
    public string RootPath { get; private set; } = "/virtual";
    private const string DataRootPath = ".vellelin";
    /// <summary>
    /// Reports true even before Initialize is called; paths are then built under the default
    /// "/virtual" root, and no directory is created or checked.
    /// </summary>
    public bool IsInitialized => true;

    public void Initialize(string rootPath)
    {
        RootPath = rootPath;
        Console.WriteLine($"[WebWorkspaceService] Virtual workspace path: {rootPath} (no real directories in browser)");
    }

    public string GetAssetPath(string filename) => $"{RootPath}/{DataRootPath}/assets/{filename}";
    public string GetDbPath() => $"{RootPath}/.vellelin/.ai/knowledge.db";
    public string GetBoardPath(Guid boardId) => $"{RootPath}/{DataRootPath}/boards/{boardId}";
    public string GetAiPath() => $"{RootPath}/.vellelin/.ai";
}
