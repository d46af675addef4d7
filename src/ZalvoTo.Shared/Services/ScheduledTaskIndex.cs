/*
 * Holds a revisioned list of scheduled-task entries for one workspace token, each linking root,
 * execution and origin board ids with a fingerprint.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZalvoTo.Shared.Services;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ScheduledTaskIndexItem(Guid RootId, Guid ExecutionId, Guid OriginBoardId, string Fingerprint);

/// <summary>
/// Deserialization rejects unknown properties. A missing Version reads as 1 and a missing Items
/// reads as an empty list.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class ScheduledTaskIndex
{
    public int Version { get; set; } = 1;

    public int Revision { get; set; }

    public string WorkspaceToken { get; set; } = "";

    public List<ScheduledTaskIndexItem> Items { get; set; } = new();
}
