namespace ZalvoTo.Core.Models;

/// <summary>
/// Text of one node with its embedding, as stored for vector search; NodeId is the node's id as
/// text and keys the record.
/// </summary>
public class VectorDocument
{
    public Guid Id { get; set; }
    public Guid BoardId { get; set; }
    public string NodeId { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public byte[]? EmbeddingBlob { get; set; }
}
