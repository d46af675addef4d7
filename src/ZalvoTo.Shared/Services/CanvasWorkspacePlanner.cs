/*
 * Records describing a planned workspace change and the preview that carries it. The preview wraps
 * a plan with its token, proposal id, sources, affected tasks and expiry, and callers set optional
 * parts through init-only properties.
 */
using ZalvoTo.Shared.Models;
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;

namespace ZalvoTo.Shared.Services;

public sealed record CanvasWorkspacePlan(string Summary, CanvasWorkspaceChange[] Changes, CanvasWorkspaceWork[] Work)
{
    /// <summary>
    /// Order -10 serializes Nodes ahead of the other properties, which keep the default order 0,
    /// and a null array is omitted from the JSON rather than written.
    /// </summary>
    [global::System.Text.Json.Serialization.JsonPropertyOrder(-10)]
    [global::System.Text.Json.Serialization.JsonIgnore(Condition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public CanvasNodeDeclaration[]? Nodes { get; init; }
    /// <summary>
    /// The empty-array default lets a plan built without visuals serialize as [] instead of null.
    /// </summary>
    public CanvasVisualDraft[] Visuals { get; init; } = [];
    [global::System.Text.Json.Serialization.JsonIgnore(Condition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public CanvasBusinessBrief? BusinessBrief { get; init; }
    public CanvasBusinessAttachment? Attachment { get; init; }
    public CanvasCodeProjectSpec[] CodeProjects { get; init; } = [];
    public CanvasCompanyTeam[] Teams { get; init; } = [];
    public CanvasCompanyReassignment[] TeamAssignments { get; init; } = [];
}

public sealed record CanvasWorkspaceImpact(Guid RootId, string Title, string Status, bool Running);
public sealed record CanvasWorkspacePreview(string Token, Guid ProposalId, string Request, CanvasWorkspaceSource[] Sources, CanvasWorkspacePlan Plan, CanvasWorkspaceImpact[] AffectedTasks, DateTimeOffset ExpiresAt)
{
    /// <summary>
    /// Applies whenever the creator of a preview sets no other template.
    /// </summary>
    public string LayoutTemplateId { get; init; } = "business-auto";
    public CanvasBusinessContinuationLink? Continuation { get; init; }
    public CanvasBusinessExpansionContext? Expansion { get; init; }
    public CanvasCodeProjectSelection[] CodeProjects { get; init; } = [];
}
