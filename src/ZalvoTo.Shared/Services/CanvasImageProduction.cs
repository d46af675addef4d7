/*
 * Holds image production data: a record for an expanded task workflow's state, and mutable batch,
 * reference and item classes. The property defaults describe a fresh batch in the planning stage
 * with low quality, and pending 512 by 512 items.
 */
namespace ZalvoTo.Shared.Services;

/// <summary>
/// Error defaults to an empty string, so it can be left out when there is no failure.
/// </summary>
public sealed record CanvasExpandedTaskWorkflow(
    Guid RootId,
    string Status,
    bool Busy,
    IReadOnlyList<ProductionObject> Objects,
    IReadOnlyList<ProductionArtifact> Artifacts,
    string Layout,
    string Error = "");

public sealed class CanvasImageBatch
{
    /// <summary>
    /// Version starts at 1 for every new batch.
    /// </summary>
    public int Version { get; set; } = 1;
    public string Title { get; set; } = "Image production";
    public string Objective { get; set; } = "";
    public string Style { get; set; } = "";
    public string Context { get; set; } = "";
    public string Workspace { get; set; } = "";
    public string Model { get; set; } = "";
    public string Quality { get; set; } = "low";
    public List<CanvasImageBatchReference> References { get; set; } = new();
    public string Stage { get; set; } = "planning";
    public string Error { get; set; } = "";
    public string SamplesApproval { get; set; } = "";
    public string ExportPath { get; set; } = "";
    public CanvasTaskFlow? Flow { get; set; }
    /// <summary>
    /// Revision, UsedRequests and AuthorizedRequests all start at zero.
    /// </summary>
    public int Revision { get; set; }
    public int UsedRequests { get; set; }
    public int AuthorizedRequests { get; set; }
    public List<CanvasImageBatchItem> Items { get; set; } = new();
}

public sealed class CanvasImageBatchReference
{
    public Guid NodeId { get; set; }
    public string Asset { get; set; } = "";
    public string Sha256 { get; set; } = "";
}

public sealed class CanvasImageBatchItem
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "other";
    public string Prompt { get; set; } = "";
    /// <summary>
    /// New items are 512 by 512 in category "other", with status "pending" and zero attempts.
    /// </summary>
    public int Width { get; set; } = 512;
    public int Height { get; set; } = 512;
    public bool Transparent { get; set; }
    public bool PixelArt { get; set; }
    public bool Sample { get; set; }
    public bool Approved { get; set; }
    public string Status { get; set; } = "pending";
    public bool Validated { get; set; }
    public string AssetPath { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Feedback { get; set; } = "";
    public string Warning { get; set; } = "";
    public string Error { get; set; } = "";
    public int Attempts { get; set; }
    /// <summary>
    /// AttemptId and OutputNodeId stay Guid.Empty until assigned.
    /// </summary>
    public Guid AttemptId { get; set; }
    public Guid OutputNodeId { get; set; }
}
