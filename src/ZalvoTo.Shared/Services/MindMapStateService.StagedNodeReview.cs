/*
 * Runs one Canvas node as a staged offline Node.js job. A Codex text model writes a script and
 * names its input and output files, the desktop host approves it and runs it in a temporary copy,
 * and the user reviews the file changes before they are applied to the Canvas. After each await
 * the code checks that the Task run is still current. The finally block clears the pending
 * decision and discards the staged job on success, rejection or failure.
 */
using System.Text.Json;
using System.Text;
using Microsoft.JSInterop;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    /// <summary>
    /// Returns an execution result only after the generated code has run, passed verification, had
    /// its changes accepted by the user and applied, and had a receipt written; every refusal along
    /// the way throws instead of returning.
    /// </summary>
    private async Task<BusinessAutomationExecutionResult> ReviewStagedNodeAsync(NodeModel node, string kind, string instruction, IReadOnlyList<string> inbound, IReadOnlyList<BusinessAutomationContextSource> sources, DateTime ranAtUtc, CancellationToken ct)
    {
        var owner = _canvasTaskRunOwner.Value ?? throw new IOException("A live Task owner is required.");
        // Any mismatch here throws, so work is never routed to another executor or provider.
        // Staged execution must be on, the executor must not be Claude, the provider must be
        // Codex, the board needs an id, and the Task must be independent.
        if (!owner.StagedNodeExecution || owner.CodeExecutor.IsClaude || owner.Provider != AiProvider.OpenAiCodex || owner.Board.BoardId is not Guid boardId || !IsIndependentTask(owner.RootId))
            throw new TaskWorkspaceInputReviewException("The staged Node preview keeps the selected Codex text model. It cannot silently substitute another code executor.");
        await RequireNoCodeWorkerReplayAsync(node, ct);
        if (!(await GetTaskStagedNodeStatusAsync()).Ready)
            throw new TaskWorkspaceInputReviewException("The staged Node preview is unavailable. No alternate executor was started.");
        // Prefers the run's scoped bridge, then the service-wide bridge; a null folder read
        // becomes an IOException.
        var workspace = await (owner.ScopedBridge as ICanvasWorkspaceBridge ?? _workspaceBridgeService as ICanvasWorkspaceBridge ?? throw new TaskWorkspaceInputReviewException("Save this Canvas into its independent folder before staging.")).ReadCanvasWorkspaceAsync(boardId, ct) ?? throw new IOException("Missing original Canvas folder.");
        // The same cwd is used for the Codex planning run, the code worker reservation and the
        // receipt write.
        string cwd = await RequireLaunchWorkspaceAsync(owner.RootId, owner.Board, null, ct); EnsureCanvasTaskRunCurrent(ct);
        var choice = TaskAiRouting.Resolve(owner.TextModels, TaskAiRouting.Role(kind, false));
        // The JSON schema makes all five fields required and allows no extra properties, so a
        // parsed plan always has supported, summary, inputs, outputs and code.
        var plan = await CodexSdkTaskRunner.RunPromptAsync($$"""
Prepare one bounded OFFLINE Node.js operation for the user's explicitly selected staged execution method.
Return JSON only according to the schema. You are generating code, NOT executing it. Use only Node built-ins.
No shell, package installation, network, credentials, .canvas/.git records, deletion or publishing.
inputs: exact existing relative files needed; outputs: exact relative files that may be created/modified.
Do not claim unknown file contents. Prefer supplied text for new files. Code runs with cwd at a temporary copy.
Create parent directories when needed. Include concrete checks for the requested result and throw on failure.
If the goal requires unsupported tools/dependencies, set supported=false and explain it in summary; code="".
A successful process is not proof of business value. Actual file changes are separately reviewed before application.
{{TaskWorkspaceOriginalGoal(node)}}
Step: {{instruction}}
Supplied upstream context:
{{FormatBusinessAutomationInputs(inbound, 23000, 6)}}
Selected context:
{{FormatBusinessAutomationContextSources(sources)}}
""", _bridgeService,
new CodexSdkTaskRunOptions(cwd, choice.Model, choice.Effort, null, "analyze", "staged-node-plan", "read_only", "never", false, "disabled",
"""{"type":"object","properties":{"supported":{"type":"boolean"},"summary":{"type":"string"},"inputs":{"type":"array","items":{"type":"string"}},"outputs":{"type":"array","items":{"type":"string"}},"code":{"type":"string"}},"required":["supported","summary","inputs","outputs","code"],"additionalProperties":false}"""), ct, owner.ScopedBridge.RunCodexThreadAsync);
        EnsureCanvasTaskRunCurrent(ct);
        if (!plan.Success) throw new TaskWorkspaceInputReviewException("Staged code generation did not finish. No code execution was started.");
        // A null model output is parsed as an empty string.
        var spec = TaskStagedNodePolicy.Parse(plan.Output ?? "");
        if (!spec.Supported) throw new TaskWorkspaceInputReviewException($"This work is outside the offline Node preview: {spec.Summary}");
        var id = Guid.NewGuid().ToString("D");
        // The fresh id is the key that links the approval, the worker reservation, the apply call,
        // the receipt file name and the final discard.
        var request = new TaskStagedNodeRequest(1, id, boardId.ToString("D"), owner.RootId.ToString("D"), node.Id.ToString("D"), owner.RunId.ToString("D"), workspace.WorkspaceToken, TaskUserFacing.Name(node.Prompt, "Staged Node work"), spec.Inputs, spec.Outputs, spec.Code);
        var stepId = $"staged-{id}";
        // Stamp taken before the approval prompt and compared after it, so Task edits made while
        // the user was deciding abort the run.
        var stamp = TaskRecoveryStamp(owner.RootId);
        var approval = await _jsRuntime.InvokeAsync<TaskCodeWorkerApproval>("velleLinDesktop.production.prepareStagedNode", ct, request);
        EnsureCanvasTaskRunCurrent(ct);
        // The approval counts only if it echoes this request's id, has status "approved" and
        // carries a token that parses as a Guid; a null approval fails the id check.
        if (approval?.Id != id || approval.Status != "approved" || !Guid.TryParse(approval.Token, out _)) throw new TaskWorkspaceInputReviewException("Staged execution was not approved. Source files were not changed.");
        if (stamp != TaskRecoveryStamp(owner.RootId)) throw new TaskWorkspaceInputReviewException("Task changed during execution review.");
        await ReserveCodeWorkerAsync(node, new TaskCodeWorkerRequest(1, id, request.RootId, request.StepId, request.RunId, "staged-node-offline", choice.Model, cwd, spec.Code, 0, 0, kind), cwd, owner.Board, ct);
        RecordTaskWorkTrace(node.Id, stepId, TaskWorkText("별도 작업공간에서 코드 실행", "Run code in a separate work copy"), "running", spec.Summary, "prepare", "event");
        // The run call below takes no token, so cancellation reaches it through this registration,
        // which stops AI generation for the node until the method exits.
        using var cancellation = ct.Register(() => CancelAiGenerationForNode(node.Id));
        try
        {
            var execution = await _jsRuntime.InvokeAsync<TaskStagedNodeResult>("velleLinDesktop.production.runStagedNode", approval.Token);
            EnsureCanvasTaskRunCurrent(ct);
            // Checked in the pre-apply mode here and after each further review round; the
            // final-mode check runs only once the loop has ended.
            TaskStagedNodePolicy.Verify(request, execution, false);
            RecordTaskWorkTrace(node.Id, stepId, TaskWorkText("코드 실행 완료 · 파일 반영 확인 대기", "Code finished · awaiting file review"), "recorded", string.Join(" · ", execution.Review.Changes.Select(c => c.Path)), "prepare", "event");
            // Each pass publishes the current review and waits for the user. An apply that comes
            // back "review-ready" starts another review round; any other status leaves the loop.
            while (true)
            {
                var review = execution.Review ?? throw new IOException("The native file review is missing.");
                var decision = new StagedNodeDecision(new TaskStagedNodePending(owner.RootId, node.Id, id, review.Token, request.Title, review.Changes, false), boardId);
                // Keyed by node id under the lock, so each round replaces the previous pending
                // decision; the event tells listeners to re-read it.
                lock (_lock) _stagedNodeDecisions[node.Id] = decision;
                TaskStagedNodeChanged?.Invoke();
                // WaitAsync(ct) lets cancellation end the wait even if the user never chooses.
                var accepted = await decision.Choice.Task.WaitAsync(ct);
                EnsureCanvasTaskRunCurrent(ct);
                if (!accepted) throw new TaskWorkspaceInputReviewException("Staged changes were kept out of the original Canvas. Code was not replayed.");
                execution = await _jsRuntime.InvokeAsync<TaskStagedNodeResult>("velleLinDesktop.production.applyStagedNode", new { id, reviewToken = decision.View.Token }); EnsureCanvasTaskRunCurrent(ct);
                if (execution.Status != "review-ready") break;
                TaskStagedNodePolicy.Verify(request, execution, false);
            }
            TaskStagedNodePolicy.Verify(request, execution, true);
            var receiptPath = $"{TaskProducedFiles.RootFolder(owner.RootId)}/staged-node/{id}.json";
            await WriteNewTaskBytesAsync(owner.RootId, cwd, receiptPath, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(execution, ProductionSpacePolicy.Json)), ct);
            // If the board-owner mutation does not run, the receipt is not recorded and the run is
            // treated as cancelled, even though the receipt file was already written.
            if (!TryExecuteBoardOwnerMutation(owner.Board, () => RecordStagedNodeReceipt(node.Id, id, receiptPath))) throw new OperationCanceledException(ct);
            await CheckpointProductionSpaceAsync(ct);
            // Lists each change as operation and path with its resulting text, or "[binary
            // output]" when AfterText is null.
            var text = "Actual isolated Node process finished with exit 0; host-reviewed files applied to this Canvas only. This is not a deployment or a full compiler/toolchain test.\n\n" + string.Join("\n\n", execution.Review.Changes.Select(c => $"{c.Operation}: {c.Path}\nVerified resulting content (bounded excerpt):\n{c.AfterText ?? "[binary output]"}"));
            RecordTaskWorkTrace(node.Id, stepId, TaskWorkText("확인한 파일 반영 완료", "Reviewed files applied"), MediaGenerationStatusCompleted, string.Join(" · ", execution.Review.Changes.Select(c => c.Path)), "prepare", "event");
            return BuildBusinessAutomationExecutionResult(NormalizeBusinessAutomationOutput(node, kind, text, ranAtUtc), "ai-generated", "Executed", "staged-node-offline", 0, false, false, "", ["Staged.NodeOffline", "Host.FileReview", "Host.FileApply"], "", text);
        }
        finally
        {
            // Runs on every exit path, so no stale decision stays visible and the host copy is
            // always discarded.
            lock (_lock) _stagedNodeDecisions.Remove(node.Id);
            TaskStagedNodeChanged?.Invoke();
            await DiscardStagedNodeAsync(id);
        }
    }
}
