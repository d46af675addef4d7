namespace ZalvoTo.Kernel.Store;

/// <summary>
/// Universe/library row: signature + content stored as text + category FK-ish text.
/// </summary>
public sealed class ConceptConcept
{
    public long Id { get; set; }

    /// <summary>
    /// Written as empty text when null; the column is NOT NULL, and rows read back with a NULL
    /// signature come back as "".
    /// </summary>
    public string Signature { get; set; } = "";
    public string? Body { get; set; }

    /// <summary>
    /// Stored as NULL when null, but read back as "" so the property is never null after a load.
    /// </summary>
    public string Category { get; set; } = "";

    // --- Optional legacy / external metadata (kept for compatibility) ---
    public string? ConceptType { get; set; }
    /// <summary>
    /// Kept as opaque text; the store never parses or fills these timestamps.
    /// </summary>
    public string? CreatedUtc { get; set; }
    public string? UpdatedUtc { get; set; }
    public string? Description { get; set; }
    public byte[]? Embedding { get; set; }
    public string? EmbeddingModel { get; set; }
    public string? EmbeddingUpdatedUtc { get; set; }
}
