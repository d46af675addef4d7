/*
 * Declares immutable record shapes for a versioned canvas visual document tied to a proposal,
 * holding positioned elements whose rows carry node status and optional media details.
 */
using System.Text.Json;

namespace ZalvoTo.Shared.Services;

public sealed record CanvasVisualDocument(int Version, Guid ProposalId, DateTimeOffset CreatedAt,
    CanvasVisualDefinition[] Elements);

public sealed record CanvasVisualRow(Guid NodeId, string Title, string Kind, string Status, bool Missing)
{
    public string MediaKind { get; init; } = "";
    public string MediaState { get; init; } = "";
    public string MediaVersion { get; init; } = "";
    /// <summary>
    /// Media width and height default to 1, not 0, so a row created without media sizes still
    /// reports a nonzero extent.
    /// </summary>
    public int MediaWidth { get; init; } = 1;
    public int MediaHeight { get; init; } = 1;
}

public sealed record CanvasVisualElement(string Id, Guid AnchorId, double AnchorX,
    double AnchorY, string Space, string Kind, string Title, string Text, string[] Items,
    CanvasVisualRow[] Rows, bool Stale, double X, double Y, int Width, int Height);
