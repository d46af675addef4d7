/*
 * Defines code note kinds, statuses and sync states, plus the string keys under which a code
 * note's fields are looked up by name.
 */
namespace ZalvoTo.Shared.Services.CodeNotes;

public enum CodeNoteKind
{
    Feature,
    Refactor,
    Bugfix,
    Test,
    Resource,
    Source
}

public enum CodeNoteStatus
{
    Draft,
    Proposed,
    Approved,
    Implementing,
    Implemented,
    Reviewed,
    Blocked,
    Deprecated
}

/// <summary>
/// Draft, Ready, Synced and Drifted alias Unlinked, Planned, InSync and OutOfSync, so each pair
/// holds the same value and compares equal.
/// </summary>
public enum CodeNoteSyncState
{
    Unlinked,
    Planned,
    InSync,
    OutOfSync,
    NeedsReview,
    Orphaned,
    Draft = Unlinked,
    Ready = Planned,
    Synced = InSync,
    Drifted = OutOfSync
}

public static class CodeNoteKeys
{
    public const string SemanticType = "SemanticType";
    public const string CodeNoteId = "CodeNoteId";
    public const string CodeNoteKind = "CodeNoteKind";
    public const string Status = "CodeNoteStatus";
    public const string SyncState = "CodeNoteSyncState";
    public const string Why = "CodeNoteWhy";
    /// <summary>
    /// Json-suffixed constants drop the suffix in their key text, e.g. RelatedFilesJson is
    /// "CodeNoteRelatedFiles".
    /// </summary>
    public const string RelatedFilesJson = "CodeNoteRelatedFiles";
    public const string RelatedNamespacesJson = "CodeNoteRelatedNamespaces";
    public const string RelatedSymbolsJson = "CodeNoteRelatedSymbols";
    public const string AcceptanceCriteriaJson = "CodeNoteAcceptanceCriteria";
    public const string OutputArtifactsJson = "CodeNoteOutputArtifacts";
    public const string LinkedMissionId = "CodeNoteMissionId";
    public const string LinkedWorkItemId = "CodeNoteWorkItemId";
    public const string LastAppliedAtUtc = "CodeNoteLastAppliedAtUtc";
}
