using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Feeds canvas nodes into the board's vector store so later prompts can retrieve them. The
/// text (title and body) is embedded by the registered embedding service; without one, a local
/// hashed word/trigram embedding is used so retrieval still works offline.
/// </summary>
public sealed class LocalRagService
{
    private const int LocalDimensions = 384;
    private const int MaxContentChars = 8000;

    private readonly IVectorStore _vectorStore;
    private readonly IEmbeddingService? _embeddingService;

    public LocalRagService(IVectorStore vectorStore, IEmbeddingService? embeddingService = null)
    {
        _vectorStore = vectorStore ?? throw new ArgumentNullException(nameof(vectorStore));
        _embeddingService = embeddingService;
    }

    /// <summary>Embeds the node's title and body and stores them under the node id; blank nodes are skipped.</summary>
    public async Task IngestNodeAsync(NodeModel node, Guid boardId, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(node);
        var content = string.Join("\n", new[] { node.Prompt, node.Response }.Where(part => !string.IsNullOrWhiteSpace(part))).Trim();
        if (content.Length == 0)
        {
            return;
        }

        if (content.Length > MaxContentChars)
        {
            content = content[..MaxContentChars];
        }

        var vector = _embeddingService != null
            ? await _embeddingService.EmbedAsync(content, cancellationToken)
            : EmbedLocally(content);
        await _vectorStore.SaveEmbeddingAsync(boardId, node.Id.ToString(), content, vector);
    }

    private static float[] EmbedLocally(string text)
    {
        var vector = new float[LocalDimensions];
        var lower = text.ToLowerInvariant();
        var separators = lower.Where(c => !char.IsLetterOrDigit(c)).Distinct().ToArray();
        foreach (var word in lower.Split(separators, StringSplitOptions.RemoveEmptyEntries))
        {
            vector[Bucket(word)] += 1f;
            var padded = $"#{word}#";
            for (var i = 0; i + 3 <= padded.Length; i++)
            {
                vector[Bucket(padded.Substring(i, 3))] += 0.5f;
            }
        }

        var norm = MathF.Sqrt(vector.Sum(value => value * value));
        if (norm > 0f)
        {
            for (var i = 0; i < vector.Length; i++)
            {
                vector[i] /= norm;
            }
        }

        return vector;
    }

    private static int Bucket(string feature)
    {
        var hash = 2166136261u;
        foreach (var c in feature)
        {
            hash = (hash ^ c) * 16777619u;
        }

        return (int)(hash % LocalDimensions);
    }
}
