using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.Services;

/// <summary>Scheduled Tasks: the project folder their index lives in, and the watcher's notice for the UI.</summary>
public partial class MindMapStateService : IMindMapService
{
    /// <summary>The last problem the schedule watcher met; "" when none. Shown beside the Task switch.</summary>
    public string ScheduledTasksNotice { get; private set; } = "";

    /// <summary>
    /// The open project folder, through the bridge. With expected given, the open folder must be
    /// that same folder (compared by workspace token), so a schedule never runs in another project.
    /// </summary>
    private async Task<string> RequireScheduleFolderAsync(string? expected, CancellationToken ct)
    {
        if (_bridgeService is null)
            throw new InvalidOperationException("Scheduled Tasks need the local bridge. Start the bridge and open the project folder.");
        var workspace = await _bridgeService.GetWorkspaceAsync(ct);
        ct.ThrowIfCancellationRequested();
        var folder = workspace?.RootPath?.Trim().TrimEnd('/', '\\') ?? "";
        if (folder.Length == 0)
            throw new InvalidOperationException("Open a project folder before scheduling Tasks.");
        if (expected != null && ProjectLaunchPolicy.WorkspaceToken(expected) != ProjectLaunchPolicy.WorkspaceToken(folder))
            throw new IOException("The scheduled Task belongs to another project folder. Open that folder first; nothing was moved.");
        return folder;
    }

    /// <summary>
    /// A waiting-for-an-outside-event step as the Task panel shows it: the compiled condition and
    /// its hash, the recorded observation with its hash, source and time, the business outcome,
    /// and the step's state.
    /// </summary>
    public sealed record TaskExternalWaitView(
        Guid RootId,
        Guid StepId,
        string Condition,
        string ConditionHash,
        string Observation,
        string ObservationHash,
        string ObservationSource,
        string ObservedAtUtc,
        string OutcomeKind,
        string OutcomeValue,
        string State);
}
