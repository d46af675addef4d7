/*
 * Defines the data used to retry a task run: a recovery preview and a stored workspace approval.
 * TaskRecovery sorts run states and step kinds into retryable or not, detects two blocked
 * conditions from node metadata, and parses an approval from JSON, returning null for anything
 * malformed. TaskRecoveryFolderDraft tracks a folder value together with an edit counter.
 */
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;

public sealed record TaskRecoveryPreview(
    string Token,
    Guid RootId,
    string Directory,
    string Project,
    bool WorkspaceNeeded,
    bool ChangesFiles,
    int Preserved,
    IReadOnlyList<TaskOutputRevisionStep> Steps,
    DateTimeOffset ExpiresAt,
    bool Planning = false,
    bool CorrectsValidation = false);

public sealed record TaskWorkspaceApproval(
    Guid RootId,
    string Project,
    string Directory,
    string RequestHash);

public static class TaskRecovery
{
    public const string WorkspaceKey = "TaskApprovedWorkspaceV1";

    /// <summary>
    /// Only these four states count as retryable, and any other string, including an empty one,
    /// returns false.
    /// </summary>
    public static bool RetryableState(string value) => value is "failed" or "partial" or "validation-failed" or "cancelled";

    /// <summary>
    /// A null node makes the left side null, so the comparison is false rather than throwing.
    /// </summary>
    public static bool MissingWorkspace(NodeModel? node) => node?.Metadata.GetValueOrDefault(TaskConstants.AutomationLastRunSourceModeKey) == "workspace-missing";

    /// <summary>
    /// Both conditions must hold: the outcome state is "waiting-user" and the source-mode metadata
    /// matches the review marker.
    /// </summary>
    public static bool EnvironmentReview(NodeModel? node) =>
        node is not null && CanvasTaskOutcomePolicy.State(node) == "waiting-user" && node.Metadata.GetValueOrDefault("AutomationLastRunSourceMode") == "canvas-environment-review";

    public static TaskWorkspaceApproval? ReadApproval(string json)
    {
        // Blank input or input over 10,000 characters is rejected before parsing ever starts.
        if (string.IsNullOrWhiteSpace(json) || json.Length > 10_000) return null;
        try
        {
            var value = global::System.Text.Json.JsonSerializer.Deserialize<TaskWorkspaceApproval>(json, ProductionSpacePolicy.Json);
            // Requires a non-empty RootId, a Project and a Directory of 1 to 2000 characters each,
            // and a RequestHash of exactly 64 characters, so a 63-character hash returns null.
            return value is not null && value.RootId != Guid.Empty &&
                   value.Project?.Length is > 0 and <= 2000 &&
                   value.Directory?.Length is > 0 and <= 2000 &&
                   value.RequestHash?.Length == 64
                ? value : null;
        }
        catch { return null; }
    }

    public static bool SafeRetryKind(string kind) =>
        TaskOutputRevision.IsDocumentKind(kind) || kind is "execute" or "validate" or "revise" or "web-search";
}

/// <summary>Editor-session memory for a draft task folder. Every edit bumps the
/// revision, so a suggestion only applies when no edit happened since it was
/// requested.</summary>
internal sealed class TaskRecoveryFolderDraft
{
    public string Value { get; private set; } = "";

    public int Revision { get; private set; }

    public void Set(string? value)
    {
        Value = value ?? "";
        // Bumps the revision even when the value is unchanged.
        Revision++;
    }

    public bool AcceptSuggestion(int expectedRevision, string? value)
    {
        // A suggestion requested at revision 3 applies only while Revision is still 3, and the
        // revision is not bumped afterwards.
        if (Revision != expectedRevision) return false;
        Value = value ?? "";
        return true;
    }

    public bool IsCurrent(int revision) => Revision == revision;
}
