/*
 * Immutable record of a connection's ids, workspace token, directory, label, mode, machine and
 * creation time.
 */
namespace ZalvoTo.Shared.Services;

/// <summary>
/// ReadScope falls back to "project-only" when a caller omits it, and CreatedAt stays plain text
/// without parsing.
/// </summary>
public sealed record CanvasProjectReadConnection(
    Guid Id,
    Guid CanvasId,
    string WorkspaceToken,
    string Directory,
    string Label,
    string Mode,
    string Machine,
    string CreatedAt,
    string ReadScope = "project-only");
