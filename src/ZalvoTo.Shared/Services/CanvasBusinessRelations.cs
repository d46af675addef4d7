/*
 * Declares two immutable records that carry run settings and generated candidate data, with value
 * equality and non-destructive copies via with-expressions.
 */
namespace ZalvoTo.Shared.Services;

public sealed record CanvasBusinessRun(
    int Schema,
    Guid BoardId,
    Guid RootId,
    string Phase,
    string Nonce,
    string Goal,
    CanvasBusinessSource[] Sources,
    Guid? CandidateId,
    string? CandidateRevision,
    Guid? ResultTaskId,
    string? ResultRevision,
    string Scope,
    string Workspace,
    int MaxRequests,
    int Minutes,
    string Prompt,
    DateTime CreatedAtUtc)
{
    /// <summary>
    /// This init-only property is outside the positional constructor, so it stays an empty string
    /// unless set explicitly.
    /// </summary>
    public string OutputLanguage { get; init; } = "";
    /// <summary>
    /// System.Text.Json leaves this property out of the output while it is null, instead of writing
    /// a null value.
    /// </summary>
    [global::System.Text.Json.Serialization.JsonIgnore(
        Condition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public TaskBusinessBrowserObservation? BrowserObservation { get; init; }
}

public sealed record CanvasBusinessCandidate(
    int Schema,
    Guid SessionId,
    int Index,
    string OutputHash,
    CanvasBusinessIdea Idea,
    DateTime CreatedAtUtc);
