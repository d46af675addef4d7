/*
 * Immutable value-equality records holding production work state; no field is validated, so empty
 * strings and default Guids pass through unchanged.
 */
using System;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Optional fields default to empty strings and Kind to "event"; timestamps are kept as strings,
/// not parsed.
/// </summary>
public sealed record ProductionWorkTraceNode(
    string Id,
    string Title,
    string Status,
    string Detail = "",
    string ParentId = "",
    string Kind = "event",
    string StartedAtUtc = "",
    string UpdatedAtUtc = "");

public sealed record ProductionArtifact(
    string Id,
    string Title,
    string Kind,
    string SourceId,
    Guid NodeId,
    string Preview,
    string Path,
    string Text,
    bool Verified,
    bool Reviewed);

public sealed record ProductionTaskChoice(
    Guid Id,
    string Title,
    string Status,
    bool Busy);
