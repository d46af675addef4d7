namespace ZalvoTo.Shared.Services.CodeNotes;

/// <summary>What a new code note starts with.</summary>
public sealed record CodeNoteDraft(
    string Title,
    string Body,
    CodeNoteKind Kind,
    string? Why,
    IReadOnlyList<string>? RelatedFiles,
    IReadOnlyList<string>? RelatedNamespaces,
    IReadOnlyList<string>? RelatedSymbols,
    IReadOnlyList<string>? AcceptanceCriteria);

/// <summary>
/// A change to a code note; null fields keep the stored value, empty strings and lists clear it.
/// </summary>
public sealed record CodeNotePatch(
    string? Title = null,
    string? Body = null,
    string? Why = null,
    CodeNoteKind? Kind = null,
    CodeNoteStatus? Status = null,
    CodeNoteSyncState? SyncState = null,
    IReadOnlyList<string>? RelatedFiles = null,
    IReadOnlyList<string>? RelatedNamespaces = null,
    IReadOnlyList<string>? RelatedSymbols = null,
    IReadOnlyList<string>? AcceptanceCriteria = null,
    IReadOnlyList<string>? OutputArtifacts = null,
    Guid? LinkedMissionId = null,
    Guid? LinkedWorkItemId = null,
    DateTime? LastAppliedAtUtc = null);

/// <summary>A request to preview one output artifact of a code note.</summary>
public sealed record CodeNoteArtifactOpenRequest(Guid NoteId, string ArtifactPath);
