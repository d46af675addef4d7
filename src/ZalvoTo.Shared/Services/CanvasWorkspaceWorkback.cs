/*
 * Declares immutable records for a canvas workspace: a source with a revision and editable flag, a
 * change aimed at a node, and a work item naming sources.
 */
using System;
using System.Text.Json.Serialization;

namespace ZalvoTo.Shared.Services;

public sealed record CanvasWorkspaceSource(
    Guid Id,
    string Title,
    string Content,
    string Revision,
    bool Editable)
{
    /// <summary>
    /// Defaults to "text" when no initializer sets it.
    /// </summary>
    public string Kind { get; init; } = "text";
}

public sealed record CanvasWorkspaceChange(
    string Key,
    string Operation,
    string NodeId,
    string Title,
    string Content,
    string[] Sources,
    string Area = "",
    string Subgroup = "");

public sealed record CanvasWorkspaceWork(
    string Key,
    string Title,
    string Instruction,
    string[] Sources,
    string Area = "",
    string Subgroup = "")
{
    /// <summary>
    /// Defaults to an empty array rather than null.
    /// </summary>
    public string[] After { get; init; } = Array.Empty<string>();

    public string CodeProject { get; init; } = "";

    /// <summary>
    /// Has no default, so it stays null unless set, and System.Text.Json then omits it when
    /// serializing.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string RunPolicy { get; init; }
}
