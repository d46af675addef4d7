using System.Text.Json;
using System.Text.Json.Serialization;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CanvasDocumentStatus { Ready, NeedsApproval, Stale, Unsupported }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CanvasDocumentStaleReason { SourceChanged, Unreadable }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CanvasDocumentTruncation { Complete, Truncated }

/// <summary>
/// The cached text of a document node and the file it was read from: path, size, SHA-256 and the
/// node's time when the file was last read.
/// </summary>
public sealed record CanvasDocumentRecord(
    string SourcePath,
    long SourceBytes,
    string SourceSha256,
    DateTime SourceModifiedUtc,
    DateTimeOffset CheckedAt,
    CanvasDocumentStatus Status,
    string Text,
    CanvasDocumentTruncation Truncation,
    string Reason,
    CanvasDocumentStaleReason? StaleReason = null);

/// <summary>
/// Document text cached on a Canvas node for Chat. Only a Ready record's text is sent; a file
/// read again, changed or unreadable needs the user's explicit approval before Chat uses it.
/// </summary>
public static class CanvasDocumentCache
{
    public const string MetadataKey = "CanvasDocumentCacheV1";
    private static readonly HashSet<Guid> _blocked = new();

    public static bool IsAvailable(NodeModel? node) => node?.Metadata?.ContainsKey(MetadataKey) == true;

    /// <summary>The node's record, or null when it has none or it cannot be read.</summary>
    public static CanvasDocumentRecord? ParseAttachment(NodeModel node)
    {
        var raw = node.Metadata?.GetValueOrDefault(MetadataKey);
        if (string.IsNullOrWhiteSpace(raw) || raw.Length > 400_000) return null;
        try { return JsonSerializer.Deserialize<CanvasDocumentRecord>(raw) is { SourcePath.Length: > 0 } record ? record : null; }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// A record for freshly read file bytes. Its text is not confirmed yet, so it waits for
    /// approval; an unsupported file records why.
    /// </summary>
    public static CanvasDocumentRecord Build(string sourcePath, long sourceBytes, string sourceSha256, DateTime sourceModifiedUtc, DateTimeOffset checkedAt, bool support, string reason) =>
        new(sourcePath, sourceBytes, sourceSha256, sourceModifiedUtc, checkedAt,
            support ? CanvasDocumentStatus.NeedsApproval : CanvasDocumentStatus.Unsupported, "", CanvasDocumentTruncation.Complete, reason);

    /// <summary>The previous record marked stale, with its text dropped and the failure kept as the reason.</summary>
    public static CanvasDocumentRecord Stale(CanvasDocumentRecord baseline, CanvasDocumentStaleReason reason, Exception error) =>
        baseline with { Status = CanvasDocumentStatus.Stale, Text = "", Truncation = CanvasDocumentTruncation.Complete, StaleReason = reason, Reason = error.Message, CheckedAt = DateTimeOffset.UtcNow };

    public static string Serialize(CanvasDocumentRecord record) => JsonSerializer.Serialize(record);

    /// <summary>True when the node carries a record whose text is not Ready.</summary>
    public static bool NeedsExplicitApproval(NodeModel node) => IsAvailable(node) && ParseAttachment(node)?.Status != CanvasDocumentStatus.Ready;

    /// <summary>Remembers the selection that was stopped for approval.</summary>
    public static void BlockChat(IEnumerable<Guid> selectedIds)
    {
        lock (_blocked) foreach (var id in selectedIds) _blocked.Add(id);
    }

    /// <summary>A copy of the node whose Chat context is the cached text, marked when it was cut short.</summary>
    public static NodeModel Augment(NodeModel node, string text, bool truncated)
    {
        var copy = node.Clone();
        copy.CachedContextString = truncated ? text + "\n[Document text truncated]" : text;
        return copy;
    }
}
