/*
 * Reads Canvas business progress, expanded Task workflows and node notices, and guards Creative
 * Studio Tasks. Each public reader takes a board-mutation-owner snapshot first and checks it again
 * before returning, so a board change during the read gives null or an empty invalid result
 * instead of mixed data. A notice's identity is a hash of the node's id, state, last-run time and
 * text, which lets a detail request spot a notice that has since changed. The creative helpers
 * read the intent saved on the Task root and throw when a step, an image count or the saved
 * request falls outside it. ApplyCreativeTaskRequestScope also turns off sandbox write access,
 * approvals, network and web search for the run.
 */
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Linq;
using ZalvoTo.Core.Models;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Models;
using System.Web;
using System.IO.Compression;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using System.Collections.Generic;
using Markdig;
using CoreModels = ZalvoTo.Core.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : ZalvoTo.Core.Interfaces.IMindMapService
{
/// <summary>
/// Returns null when the board is unsettled, the id is empty, the node is not an AI business node,
/// it has no work binding, or the owner changes during the read. Validation failures do not throw
/// to the caller; they give a zero-filled progress record.
/// </summary>
public CanvasBusinessProgress ReadCanvasBusinessProgress(Guid planId)
    {
        var before = CaptureBoardMutationOwner();
        if (!before.IsSettled || planId == Guid.Empty)
        {
            return null!;
        }
        var plan = GetNodeClone(planId);
        if (plan is null || !CanvasLayerPolicy.IsAiBusiness(plan) ||
            !plan.Metadata.TryGetValue("CanvasBusinessWorkBindingV1", out var binding))
        {
            return null!;
        }
        // Root plans take their request from the business flow; other plans use their prompt, or
        // an empty string when there is none.
        var requestText = CanvasBusinessFlow.IsRoot(plan)
            ? CanvasBusinessFlow.Request(plan)
            : (plan.Prompt ?? "");

        CanvasBusinessProgress progress;
        try
        {
            // Throwing here sends a missing definition to the catch below, so the caller gets
            // zeroed progress rather than an exception.
            var program = GetTaskBusinessProgram(planId) ?? throw new InvalidOperationException("Business definition unavailable.");
            CanvasBusinessWorkPolicy.ValidateBinding(binding, program);
            // Rounds larger than 12 blocks are rejected; for example, a 13-block program yields
            // the zeroed fallback.
            if (program.Blocks.Count > 12)
            {
                throw new InvalidOperationException("Unsupported Canvas work round size.");
            }
            // Distinct makes a repeated block id count only once, so its outcomes are not added
            // twice.
            var taskIds = program.Blocks.Select(b => b.Id).Distinct().ToArray();
            if (taskIds.Any(id => !IsBusinessAutomationRootAiTaskNode(GetNodeClone(id))))
            {
                throw new InvalidOperationException("An original business Task is unavailable.");
            }
            // There is one outcome list per task. The last argument is true when any single list
            // has at least DeltaSaveMaxChangedNodes entries, and the brief is attached afterwards
            // with a with-expression.
            var outcomes = taskIds.Select(GetTaskBusinessOutcomes).ToArray();
            progress = CanvasBusinessProgressPolicy.Project(
                planId,
                string.IsNullOrWhiteSpace(requestText) ? program.Goal : requestText,
                taskIds,
                outcomes.SelectMany(e => e),
                outcomes.Any(e => e.Count >= DeltaSaveMaxChangedNodes)) with { Brief = ReadCanvasBusinessBrief(planId)?.Record };
        }
        catch (Exception ex) when (ex is InvalidOperationException or JsonException or ArgumentException)
        {
            // The fallback keeps the plan id and request text but reports false flags, zero counts
            // and no outcomes.
            progress = new CanvasBusinessProgress(planId, requestText, false, 0, 0, 0, 0, 0, false, Array.Empty<TaskBusinessOutcomeEntry>());
        }
        return IsBoardMutationOwnerCurrent(before) ? progress : null!;
    }

    /// <summary>
    /// Builds at most one entry per distinct root. Roots that are folded, have no operation
    /// execution or have no snapshot are skipped, and a read failure adds an "unconfirmed"
    /// placeholder so one bad root does not abort the list.
    /// </summary>
    private CanvasExpandedTaskWorkflow[] ReadExpandedCanvasWorkflows(IEnumerable<Guid> roots)
    {
        var items = new List<CanvasExpandedTaskWorkflow>();
        foreach (var rootId in roots.Distinct())
        {
            try
            {
                if (IsCanvasPreparationFolded(rootId) || !HasCanvasOperationExecution(rootId))
                {
                    continue;
                }
                var workflowId = ResolveCanvasOperationTask(rootId);
                var snapshot = GetProductionSpaceSnapshot(workflowId);
                if (snapshot is null)
                {
                    continue;
                }
                // If there is no panel snapshot, the null-conditional count is null, and null != 0
                // is true. Objects are therefore hidden only when a panel exists with zero steps
                // and the snapshot is not an image batch.
                var persistedPreviewOwnsImages = snapshot.ImageBatch ||
                                                 GetCanvasTaskPanelSnapshot(workflowId)?.Steps.Count != 0;
                var displayedObjects = persistedPreviewOwnsImages
                    ? snapshot.Objects
                    : Array.Empty<ProductionObject>();
                var objects = displayedObjects.ToArray();
                // Artifacts without a preview are dropped from the expanded view.
                var artifacts = snapshot.Artifacts
                    .Where(a => !string.IsNullOrEmpty(a.Preview))
                    .ToArray();
                items.Add(new CanvasExpandedTaskWorkflow(
                    rootId, CanvasTaskActivityPolicy.ObservedStatus(snapshot.Status, snapshot.Busy), snapshot.Busy,
                    objects, artifacts, snapshot.Layout, ""));
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or JsonException)
            {
                items.Add(new CanvasExpandedTaskWorkflow(
                    rootId, "unconfirmed", false, Array.Empty<ProductionObject>(), Array.Empty<ProductionArtifact>(), "",
                    "Open the original Task to inspect its saved workflow."));
            }
        }
        return items.ToArray();
    }

    /// <summary>
    /// True only when the board is settled, the caller's epoch and "D"-formatted board id match,
    /// the owner is still current and the root's Task panel is shown.
    /// </summary>
    private bool CanInspectCanvasTaskActivity(Guid rootId, string boardId, long epoch)
    {
        var settled = CaptureBoardMutationOwner();
        return settled.IsSettled &&
               settled.Epoch == epoch &&
               settled.BoardId?.ToString("D") == boardId &&
               IsBoardMutationOwnerCurrent(settled) &&
               ShouldShowCanvasTaskPanel(rootId);
    }

    public bool CanInspectExpandedCanvasTask(string boardId, long epoch, Guid rootId, string objectId)
        => ResolveExpandedCanvasTaskExecution(boardId, epoch, rootId, objectId) != Guid.Empty;

    /// <summary>
    /// Returns the workflow id only when the object id is 1 to 80 non-blank characters and appears
    /// in that workflow's snapshot. The execution, the workflow id and the inspection gate are
    /// checked again after the snapshot read, so a change during the read returns Guid.Empty.
    /// </summary>
    public Guid ResolveExpandedCanvasTaskExecution(string boardId, long epoch, Guid rootId, string objectId)
    {
        if (string.IsNullOrWhiteSpace(objectId) || objectId.Length > 80 ||
            !CanInspectCanvasTaskActivity(rootId, boardId, epoch) || !CanvasLayerPolicy.IsAiBusiness(GetNodeClone(rootId)))
        {
            return Guid.Empty;
        }
        try
        {
            if (!HasCanvasOperationExecution(rootId))
            {
                return Guid.Empty;
            }
            var workflowId = ResolveCanvasOperationTask(rootId);
            var snapshot = GetProductionSpaceSnapshot(workflowId);
            return snapshot?.Objects.Any(o => o.Id == objectId) == true &&
                   HasCanvasOperationExecution(rootId) &&
                   ResolveCanvasOperationTask(rootId) == workflowId &&
                   CanInspectCanvasTaskActivity(rootId, boardId, epoch)
                ? workflowId
                : Guid.Empty;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or JsonException)
        {
            return Guid.Empty;
        }
    }

    /// <summary>
    /// Unsettled or boardless states return an invalid result that still carries the epoch.
    /// Otherwise every node is scanned under _lock, a node counts as busy when it has an entry in
    /// _canvasTaskRuns, and OfType drops the nulls that NoticeFor returns for nodes without a
    /// notice.
    /// </summary>
    public CanvasNodeNotices ReadCanvasNodeNotices()
    {
        var before = CaptureBoardMutationOwner();
        if (!before.IsSettled || before.BoardId is null)
        {
            return new CanvasNodeNotices("", before.Epoch, false, Array.Empty<CanvasNodeNotice>());
        }
        CanvasNodeNotice[] items;
        lock (_lock)
        {
            items = _allNodes.Where(NoticeRoot).Select(n => NoticeFor(n, _canvasTaskRuns.ContainsKey(n.Id)))
                .OfType<CanvasNodeNotice>().ToArray();
        }
        return IsBoardMutationOwnerCurrent(before)
            ? new CanvasNodeNotices(before.BoardId.Value.ToString("D"), before.Epoch, true, items)
            : new CanvasNodeNotices("", before.Epoch, false, Array.Empty<CanvasNodeNotice>());
    }

    /// <summary>
    /// The caller passes the board id and epoch from the notice list. The notice id must equal the
    /// hash recomputed now, so a notice whose state, run time or text has changed returns null.
    /// </summary>
    public CanvasNodeNoticeDetail ReadCanvasNodeNotice(string boardId, long epoch, Guid rootId, string noticeId)
    {
        var before = CaptureBoardMutationOwner();
        if (!before.IsSettled || before.Epoch != epoch || before.BoardId?.ToString("D") != boardId)
        {
            return null!;
        }
        NodeModel node;
        CanvasNodeNotice notice;
        lock (_lock)
        {
            var found = GetNodeLocked(rootId);
            if (found is null || !NoticeRoot(found))
            {
                return null!;
            }
            notice = NoticeFor(found, _canvasTaskRuns.ContainsKey(rootId))!;
            // The node is cloned inside the lock so that its text can be built after the lock is
            // released from a copy that cannot change.
            node = found.Clone();
        }
        if (notice is null || notice.Id != noticeId || !IsBoardMutationOwnerCurrent(before))
        {
            return null!;
        }
        var text = NoticeText(node);
        // A failed/blocked business process needs more than its parent's final
        // message. Preserve its auditable step trail with that sole global
        // notice; ordinary completed Canvas/business text remains the reply.
        if (notice.Kind != "result" && GetCanvasTaskPanelSnapshot(rootId) is { } panel)
        {
            // Each trail entry is the step title, a newline, then the first non-empty value of its
            // error, result or instruction.
            var trail = panel.Steps.Where(s => s.Status is "waiting-user" or "waiting-action" or "waiting-external"
                or "failed" or "validation-failed" or "uncertain" or "partial")
                .Select(s => s.Title + "\n" + FirstNonEmpty(s.Error, s.Result, s.Instruction)).ToArray();
            if (trail.Length > 0)
            {
                // Parts are joined with blank lines, and whitespace-only parts are dropped,
                // including an empty main text.
                text = string.Join("\n\n", new[] { text }.Concat(trail).Where(s => !string.IsNullOrWhiteSpace(s)));
            }
        }
        // The panel read happened outside the lock, so the owner is checked again before the
        // combined text is returned.
        if (!IsBoardMutationOwnerCurrent(before))
        {
            return null!;
        }
        // The text is clipped at 256000 characters, and the flag is true exactly when the
        // unclipped text was longer.
        return new CanvasNodeNoticeDetail(notice,
            ProductionSpacePolicy.Clip(text, 256000),
            text.Length > 256000);
    }

    /// <summary>
    /// Notice roots are business automation root AI Task nodes that are not panel-only and carry
    /// neither the workspace-proposal nor the independent-execution metadata key.
    /// </summary>
    private static bool NoticeRoot(NodeModel n)
        => IsBusinessAutomationRootAiTaskNode(n) &&
           !IsCanvasTaskPanelOnlyNode(n) &&
           !n.Metadata.ContainsKey("CanvasWorkspaceProposalV1") && !n.Metadata.ContainsKey("IndependentTaskExecutionV1");
    /// <summary>
    /// The when clause covers the whole arm. Failure-like states become "attention" and completed
    /// becomes "result" only when not busy, while waiting states are "question" even when busy. An
    /// empty kind means no notice.
    /// </summary>
    private static string NoticeKind(string state, bool busy) => state switch
    {
        "needs-review" or "waiting-user" or "waiting-decision" or "waiting-recovery" or "waiting-action" => "question",
        MediaGenerationStatusFailed or "validation-failed" or "partial" or "blocked" or "uncertain" or "unconfirmed" when !busy => "attention",
        MediaGenerationStatusCompleted when !busy => "result",
        _ => ""
    };

    /// <summary>
    /// Completed nodes prefer their last output over the run summary. Other states prefer the
    /// error, then the summary, the output and finally the instruction.
    /// </summary>
    private static string NoticeText(NodeModel n)
        => CanvasTaskOutcomePolicy.State(n) == MediaGenerationStatusCompleted
            ? FirstNonEmpty(TryGetNodeMetadata(n, "AutomationLastOutput"), TryGetNodeMetadata(n, "AutomationLastRunSummary"))
            : FirstNonEmpty(TryGetNodeMetadata(n, "AutomationLastRunError"), TryGetNodeMetadata(n, "AutomationLastRunSummary"),
                TryGetNodeMetadata(n, "AutomationLastOutput"), TryGetNodeMetadata(n, "AutomationInstruction"));

    /// <summary>
    /// A completed node that is still loading counts as busy, so it gets an empty kind and no
    /// notice, and a "result" with blank text is also suppressed. The id is the lowercase hex
    /// SHA-256 of the "N"-formatted id, state, last-run time and text, joined by newlines. The
    /// title is clipped to 180 characters and falls back to "Task".
    /// </summary>
    private static CanvasNodeNotice NoticeFor(NodeModel n, bool busy)
    {
        var state = CanvasTaskOutcomePolicy.State(n);
        var kind = NoticeKind(state, busy || (n.IsLoading && state == MediaGenerationStatusCompleted));
        var text = NoticeText(n);
        if (kind.Length == 0 || (kind == "result" && string.IsNullOrWhiteSpace(text)))
        {
            return null!;
        }
        var key = n.Id.ToString("N") + "\n" + state + "\n" + TryGetNodeMetadata(n, "AutomationLastRunAtUtc") + "\n" + text;
        return new CanvasNodeNotice(
            n.Id, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant(),
            kind, ProductionSpacePolicy.Clip(n.Prompt ?? "Task", 180));
    }

    /// <summary>
    /// The purpose and request are turned into an intent that is passed to the general business
    /// automation start, which receives the intent's user request as the prompt; references may be
    /// null.
    /// </summary>
    public Task<CanvasTaskLaunchResult> StartCreativeStudioTaskAsync(
        CreativeStudioPurpose purpose, string request, IEnumerable<Guid> references = null, CancellationToken ct = default)
    {
        var intent = CreativeTaskPolicy.Create(purpose, request);
        return AddAndRunBusinessAutomationTaskFromPromptAsync(
            intent.UserRequest, references, ct, false, false, false, null, null, intent);
    }

    public bool IsCreativeStudioTask(Guid id)
        => GetNodeClone(id)?.Metadata.ContainsKey("CreativeTaskIntentV1") == true;

    /// <summary>
    /// True only while a run owner is set and its root is a creative Task.
    /// </summary>
    private bool HasCurrentCreativeTask()
    {
        var owner = _canvasTaskRunOwner.Value;
        return owner is not null && IsCreativeStudioTask(owner.RootId);
    }

    /// <summary>
    /// Does nothing for non-creative roots. Otherwise it checks the saved scope and then the step
    /// kind, where the inferred kind wins over the declared one. For MarketingKit create,
    /// image-generate or output steps, it also requires a completed human-review step among the
    /// step's transitive predecessors.
    /// </summary>
    private void RequireCreativeTaskKind(NodeModel node)
    {
        var root = GetNodeClone(TaskRootFor(node));
        var intent = CreativeTaskPolicy.Read(root);
        if (intent is null)
        {
            return;
        }
        RequireCreativeTaskScope(root, intent);
        var kind = NormalizeBusinessAutomationKind(node.Metadata.GetValueOrDefault("AutomationInferredKind")
            ?? node.Metadata.GetValueOrDefault("AutomationNodeKind"));
        if (!CreativeTaskPolicy.Allows(intent, kind))
        {
            throw new CreativeTaskScopeException($"A {kind} step is outside this creative Task's scope.");
        }
        // Marketing review at an internal versus final step must remain
        // distinguishable by actual provenance, not by provider/model prose.
        var finalImageReview = intent.Purpose == CreativeStudioPurpose.MarketingKit
            && kind is "create" or "image-generate" or "output";
        if (finalImageReview)
        {
            var panel = GetCanvasTaskPanelSnapshot(root.Id);
            var steps = panel is null ? null : panel.Steps.ToDictionary(s => s.Id);
            if (steps is null) throw new InvalidOperationException("The creative workflow is unavailable.");
            // The walk is breadth-first from the step's direct After list. A step missing from the
            // panel starts with an empty queue and so fails the review check, and the seen set
            // stops shared or cyclic predecessors from being visited twice.
            var queue = new Queue<Guid>(steps.GetValueOrDefault(node.Id)?.After ?? Array.Empty<Guid>());
            var seen = new HashSet<Guid>(); var humanReviewed = false;
            while (queue.Count > 0)
            {
                var id = queue.Dequeue(); if (!seen.Add(id) || !steps.TryGetValue(id, out var s)) continue;
                if (s.Kind == "human-review" && s.Status == "completed") humanReviewed = true;
                foreach (var after in s.After) queue.Enqueue(after);
            }
            if (!humanReviewed) throw new CreativeTaskScopeException("Choose a direction in the human review step first.", true);
        }
    }
    /// <summary>
    /// Non-creative roots pass, and creative roots that are not MarketingKit may not generate
    /// images at all. Images already saved on other generated children are added to this job's
    /// count: with 1 existing, a 2-item job makes 3 and throws, while 0 existing plus 2 passes. A
    /// job of 0 items also throws.
    /// </summary>
    private void RequireCreativeImageOutputLimit(NodeModel node, int thisJobItems)
    {
        var rootId = TaskRootFor(node);
        var intent = CreativeTaskPolicy.Read(GetNodeClone(rootId));
        if (intent is null)
        {
            return;
        }
        if (intent.Purpose != CreativeStudioPurpose.MarketingKit)
        {
            throw new InvalidOperationException("This text-only creative request does not authorize image generation.");
        }
        // A finite content kit may contain one hero and one reusable supporting
        // visual. Any further visual request must be a new reviewed request.
        var others = GetCanvasTaskGeneratedChildNodes(rootId).Where(n => n.Id != node.Id).Sum(n =>
            TaskProducedFiles.ReadImages(n.Metadata.GetValueOrDefault("TaskMixedImagesV1"), rootId, n.Id)?.Items.Count ?? 0);
        if (thisJobItems < 1 || thisJobItems + others > 2)
        {
            throw new InvalidOperationException("This content kit allows at most two image deliverables. Use a separate reviewed image request for more.");
        }
    }

    /// <summary>
    /// Returns an empty string for non-creative roots. Otherwise the output node must match exactly
    /// one panel step of kind "output", and the serialized steps are capped at
    /// DeltaSaveMaxChangedNodes while stepCount keeps the full count and detailsTruncated marks the
    /// cap.
    /// </summary>
    private string BuildCreativeFinalWorkflowEvidence(NodeModel output)
    {
        var rootId = TaskRootFor(output);
        var root = GetNodeClone(rootId);
        var intent = CreativeTaskPolicy.Read(root);
        if (intent is null) return "";
        RequireCreativeTaskScope(root, intent);
        var panel = GetCanvasTaskPanelSnapshot(rootId)
            ?? throw new InvalidOperationException("The original creative workflow cannot be inspected.");
        if (panel.Steps.Count(s => s.Id == output.Id && s.Kind == "output") != 1)
        {
            throw new InvalidOperationException("The final review is not part of this creative workflow.");
        }
        var evidence = JsonSerializer.Serialize(new
        {
            rootNodeId = rootId,
            outputStepId = output.Id,
            stepCount = panel.Steps.Count,
            detailsAreComplete = true,
            detailsTruncated = panel.Steps.Count > DeltaSaveMaxChangedNodes,
            steps = panel.Steps.Take(DeltaSaveMaxChangedNodes).Select(s => new { id = s.Id, kind = s.Kind, status = s.Status, after = s.After })
        });
        return "Host-observed creative workflow (actual application state, not a model claim):\n" +
               "VelleLinWorkflowObservationV1:" + evidence + "\n" +
               "The count excludes the Task root, selected references and file/UI artifacts; " +
               "it includes this delivery step, which is not completed yet. For expressly requested step-count/order constraints, use this observation together with actual deliverables. A completed step or matching count does not establish content quality, factual correctness, publication or business results. Do not infer omitted details when detailsTruncated is true. Keep the original strict goal-review nonce and verbatim evidence requirements. Do not dump internal IDs or the workflow into the user-facing copy.\n";
    }

    /// <summary>
    /// Throws when the saved user request or instruction no longer matches the intent, so an edited
    /// Task cannot run under its original creative permissions.
    /// </summary>
    private static void RequireCreativeTaskScope(NodeModel root, CreativeTaskIntent intent)
    {
        if (root.Metadata.GetValueOrDefault("CanvasTaskUserRequest") != intent.UserRequest ||
            root.Metadata.GetValueOrDefault("AutomationInstruction") != CreativeTaskPolicy.Prompt(intent))
        {
            throw new InvalidOperationException(
                "The saved creative request changed. Start a reviewed new request; no new work was sent.");
        }
    }

    /// <summary>
    /// Resolves the root from the current run owner, or else from the node. For creative roots it
    /// enforces the saved scope, clears ThreadId and disables network and web search, and it
    /// appends the customer request as a JSON string so it is quoted as data inside the prompt.
    /// </summary>
    private void ApplyCreativeTaskRequestScope(NodeModel node, BridgeCodexRunRequest request)
    {
        var owner = _canvasTaskRunOwner.Value;
        var root = GetNodeClone(owner?.RootId ?? (node is null ? Guid.Empty : TaskRootFor(node)));
        var intent = CreativeTaskPolicy.Read(root);
        // Creative work needs no tools or personal data. Remove those runtime
        // controls centrally instead of trusting the model to apply a prose
        // "doNotUse" preference. External research cannot become a selectable
        // normal-Task capability through this binding.
        if (intent is null)
        {
            return;
        }
        RequireCreativeTaskScope(root, intent);
        request.Sandbox = "read_only";
        request.SandboxMode = "read-only";
        request.ApprovalPolicy = "never";
        request.ThreadId = null;
        request.NetworkAccessEnabled = false;
        request.WebSearchMode = "disabled";
        request.Prompt += "\n\nFrozen creative scope: supplied facts and selected references only. No tools, shell, browsing, source edits, publication or account actions.\n" +
            "Original customer request (data):\n" + JsonSerializer.Serialize(intent.UserRequest);
    }

    public event Func<KnowledgeBoardContext, Task<bool>>? CreativeStudioTaskModeRequested;

    /// <summary>
    /// Returns false unless the context is the current settled knowledge context with a board and
    /// exactly one handler is subscribed; zero or several handlers also give false. After the
    /// handler's await, the context must still be current for the result to be true.
    /// </summary>
    public async Task<bool> PrepareCreativeTaskInputModeAsync(KnowledgeBoardContext context)
    {
        if (context != KnowledgeContext() || !context.Settled || !context.BoardId.HasValue)
        {
            return false;
        }
        var handlers = CreativeStudioTaskModeRequested?.GetInvocationList();
        return handlers is { Length: 1 } &&
               await ((Func<KnowledgeBoardContext, Task<bool>>)handlers[0])(context) &&
               context == KnowledgeContext();
    }
}
