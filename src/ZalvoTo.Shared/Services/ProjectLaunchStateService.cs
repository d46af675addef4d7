using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZalvoTo.Shared.Services
{
    /// <summary>
    /// Positional record, so two entries with the same stage, status, note, link and time compare
    /// as equal.
    /// </summary>
    public sealed record ProjectLaunchRecord(
        string Stage,
        string Status,
        string Note,
        string Link,
        DateTimeOffset UpdatedAt);

    /// <summary>
    /// Mutable class whose defaults are Version 1, Revision 0 and an empty Records list, so a fresh
    /// instance never holds a null list.
    /// </summary>
    public sealed class ProjectLaunchState
    {
        public int Version { get; set; } = 1;
        public int Revision { get; set; }
        public List<ProjectLaunchRecord> Records { get; set; } = new();
    }

    /// <summary>
    /// Record equality compares State by reference, because ProjectLaunchState is a plain class
    /// without its own equality.
    /// </summary>
    public sealed record ProjectLaunchSnapshot(
        Guid RootId,
        Guid? BoardId,
        string Workspace,
        string WorkspaceToken,
        ProjectLaunchState State,
        IReadOnlyList<string> ProjectMarkers,
        int VerifiedDocuments,
        string OutputFolder,
        string Notice,
        bool CanSave);

    /// <summary>
    /// Carryover defaults to null, so callers may leave it out.
    /// </summary>
    public sealed record ProjectLaunchDraft(
        Guid RootId,
        Guid? BoardId,
        string WorkspaceToken,
        int Revision,
        string Stage,
        string Prompt,
        bool LocalChanges,
        string Token,
        TaskCarryPreview? Carryover = null);
}
