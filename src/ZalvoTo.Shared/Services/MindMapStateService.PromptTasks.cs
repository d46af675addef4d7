using System.Text.Json;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    /// <summary>The validated business brief saved on a plan node, or null when the plan has none.</summary>
    private CanvasBusinessBriefView? ReadCanvasBusinessBrief(Guid planId)
    {
        var json = GetNodeClone(planId)?.Metadata.GetValueOrDefault(CanvasBusinessBriefPolicy.Key);
        if (string.IsNullOrEmpty(json)) return null;
        var record = JsonSerializer.Deserialize<CanvasBusinessBriefRecord>(json, CanvasWorkspaceRevisionPolicy.Json);
        return record is null ? null : new CanvasBusinessBriefView(planId, record);
    }

    /// <summary>
    /// The local folder a Task run produces into: the bridge's open workspace, or null when no
    /// bridge serves one (as for InitializeProductionWorkspaceAsync). An independent runner
    /// refuses any folder but its own.
    /// </summary>
    private async Task<string?> ResolveAndRequireProductionSpaceAsync(Guid rootId, CancellationToken ct)
    {
        if (_bridgeService is null) return null;
        try
        {
            var workspace = await _bridgeService.GetWorkspaceAsync(ct);
            EnsureIndependentWorkspace(workspace?.RootPath);
            return workspace?.RootPath;
        }
        catch (OperationCanceledException) { throw; }
        catch when (!_independentTextRunner) { return null; }
    }

    /// <summary>Records a Task root's outcome: "error" keeps the reason the user sees.</summary>
    private void UpdateCanvasTaskState(Guid rootId, string status, string message)
    {
        if (status == "error") SetCanvasTaskRootFailure(rootId, message);
        else SetCanvasTaskRootStatus(rootId, status);
    }

    /// <summary>A link that leaves a Decision block under one of its choices (a case).</summary>
    private static bool IsChildDecisionConnector(TaskBusinessProgram frozen, TaskBusinessProgramEdge link) =>
        !string.IsNullOrEmpty(link.CaseId) && frozen.Blocks.Any(block => block.Id == link.FromId && block.Kind == "decision");

    /// <summary>A decision link whose decision already recorded a different choice.</summary>
    private static bool IsChildDecisionDisqualified(TaskBusinessProgram frozen, TaskBusinessProgramEdge link,
        IReadOnlyDictionary<Guid, string> choices) =>
        IsChildDecisionConnector(frozen, link) && !string.IsNullOrEmpty(choices.GetValueOrDefault(link.FromId))
        && choices[link.FromId] != link.CaseId;

    /// <summary>The next occurrence number of a block within one Program Run.</summary>
    private int NextProgramRunOccurrenceSequence(Guid programRootId, Guid runId, Guid blockId) =>
        (GetTaskBusinessProgramRuntime(programRootId)?.Occurrences
            .Count(item => item.ProgramRunId == runId && item.BlockId == blockId) ?? 0) + 1;

    /// <summary>
    /// Adds a Task root for the prompt to the canvas and runs it to the end in its own run: the
    /// references become its source records, reviewed input files are carried into it, and local
    /// repairs and an isolated local finish are allowed only when the caller asks for them.
    /// </summary>
    private async Task<CanvasTaskLaunchResult> AddAndRunBusinessAutomationTaskFromPromptAsync(
        string prompt,
        IEnumerable<Guid>? references,
        CancellationToken ct,
        bool returnToAdvancedReviewFirst = false,
        bool allowLocalRepairs = false,
        bool allowLocalFinish = false,
        TaskRequestLimits? requestLimits = null,
        TaskCarryPreview? carryover = null,
        CreativeTaskIntent? intent = null)
    {
        EnsureDesktopTaskAdmission();
        prompt = (prompt ?? "").Trim();
        if (prompt.Length == 0) throw new InvalidOperationException("Describe what this Task should do first.");
        var owner = CaptureBoardMutationOwner();
        var root = CreateBusinessAutomationNode(BusinessAutomationNodeCatalog.Resolve("ai-task"),
            BuildCanvasTaskRequestTitle(prompt), prompt, 0d, 0d, DateTime.UtcNow);
        root.Metadata["AutomationNodeRole"] = "root";
        // A creative Task keeps the user's request and runs the guarded instruction its scope check reads.
        var goal = intent is null ? prompt : CreativeTaskPolicy.Prompt(intent);
        root.Metadata["AutomationInstruction"] = goal;
        root.Metadata["CanvasTaskUserRequest"] = prompt;
        if (allowLocalRepairs) root.Metadata[TaskCompletion.ConsentKey] = "true";
        if (allowLocalFinish) root.Metadata["TaskIsolatedLaunchV1"] = "true";
        if (intent is not null) root.Metadata[CreativeTaskPolicy.Key] = JsonSerializer.Serialize(intent);
        PlaceBusinessNodes([root]);
        if (!TryExecuteBoardOwnerMutation(owner, () =>
        {
            AddNodesSyncWithUndo([root], "Add Task");
            NotifyStateChanged();
        })) throw new OperationCanceledException("The Canvas changed.");
        var sources = (references ?? []).Distinct().ToArray();
        return (await RunOwnedCanvasTaskAsync<CanvasTaskLaunchResult?>(root.Id, ct, async token =>
        {
            await InitializeCarriedInputsAsync(root.Id, carryover, token);
            return await ConfigureAndRunCanvasTaskAsync(root.Id, goal, sources, token,
                createProductionRun: carryover is not null || allowLocalFinish,
                sourceRelationshipsPreflightApproved: false, automaticTaskPreflightApproved: false,
                requestLimits: requestLimits);
        }))!;
    }
}
