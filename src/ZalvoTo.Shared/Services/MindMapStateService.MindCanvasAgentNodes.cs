/*
 * Runs the lifecycle of mind-canvas agent memo nodes (plan, reset, execute, pause, cancel, resume
 * and auto-continue) and also applies ordinary content, scroll, memo and metadata edits to nodes.
 * Every start path funnels into StartMindCanvasAgentNodeExecutionAsync, which validates the node,
 * optionally replans it, and marks it Running. It then builds a goal from a scout brief, creates a
 * runtime through the factory with per-step callbacks, and runs the agent on a background task.
 * Node reads happen under _lock on clones. Most persistent edits are built as before/after
 * snapshots under the lock and applied afterwards through undo/redo commands. Per-node runtime
 * handles and pause/cancel flags are shared between the start, pause and cancel paths.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Markdig;
using Microsoft.JSInterop;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Core.Services;
using ZalvoTo.Shared.Services.AgentCommands;
using ZalvoTo.Shared.Services.UndoRedo;
using ZalvoTo.Shared.Services.UndoRedo.Commands;
using ZalvoTo.Shared.System;

namespace ZalvoTo.Shared.Services
{
    public partial class MindMapStateService : IMindMapService
    {
        /// <summary>
        /// Plans the agent inside one undo group and then drops the separate plan note; returns
        /// null when planning fails or the node is no longer a mind-canvas agent node.
        /// </summary>
        public async Task<MindCanvasAgentInlinePlanResult?> PlanMindCanvasAgentNodeInlineAsync(
            Guid nodeId,
            CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();

            // The group lives until the method returns, so the planning edits and the plan-note
            // removal, or only the planning edits on the early null return, fall under one undo
            // label.
            using var group = _undoRedo.BeginGroup("Plan mind-canvas agent");
            if (!await PlanMindCanvasAgentNodeAsync(nodeId, ct))
            {
                return null;
            }

            // The removed note's id is passed back so callers can react to the note disappearing
            // from the canvas.
            var removedPlanNoteId = RemoveMindCanvasAgentPlanNote(nodeId);
            var agentNode = GetMindCanvasAgentNodeClone(nodeId);
            return agentNode is null ? null : new MindCanvasAgentInlinePlanResult(agentNode, removedPlanNoteId);
        }
        /// <summary>
        /// Returns the agent to Draft while keeping its mode, requested role and linked mission id;
        /// plan summary, step and skill lists, logs, result links and per-run progress keys are all
        /// cleared.
        /// </summary>
        public async Task<MindCanvasAgentInlinePlanResult?> ResetMindCanvasAgentNodeAsync(
            Guid nodeId,
            CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            // Any pending pause request is discarded first, so an earlier pause cannot be applied
            // to a later run.
            ClearMindCanvasAgentPauseState(nodeId);
            using var group = _undoRedo.BeginGroup("Reset mind-canvas agent");
            var removedPlanNoteId = RemoveMindCanvasAgentPlanNote(nodeId);
            RemoveMindCanvasAgentExecutionNotes(nodeId);

            // UpdateMindCanvasAgentNode returns false when the node is not an agent node or the
            // edit changes nothing; the node clone is still returned in that case, only the log
            // line is skipped.
            if (UpdateMindCanvasAgentNode(nodeId, node =>
                {
                    // Same argument order as the Running update in
                    // StartMindCanvasAgentNodeExecutionAsync, where the final argument receives
                    // DateTime.UtcNow; here it is null and every planned list is emptied.
                    ApplyMindCanvasAgentMetadata(
                        node,
                        GetMindCanvasAgentMode(node),
                        AgentCommandStatus.Draft,
                        GetMindCanvasAgentRequestedRole(node),
                        string.Empty,
                        Array.Empty<string>(),
                        Array.Empty<string>(),
                        Array.Empty<string>(),
                        Array.Empty<string>(),
                        GetMindCanvasAgentLinkedMissionId(node),
                        Array.Empty<Guid>(),
                        null);
                    // Linked code notes are reset to an empty JSON array rather than removed,
                    // unlike the keys that follow.
                    node.Metadata["AgentCommandLinkedCodeNotes"] = "[]";
                    // Without a run id, a later resume falls back to a fresh Guid:
                    // GetMindCanvasAgentExecutionRunId yields null and the coalesce in the start
                    // path creates a new one.
                    node.Metadata.Remove("AgentCommandExecutionRunId");
                    node.Metadata.Remove("AgentCommandLastPublishedProgressReportPhase");
                    node.Metadata.Remove("AgentCommandLastPublishedProgressReportStep");
                    node.Metadata.Remove("AgentCommandLastPublishedResearchEvidenceCount");
                    node.Metadata.Remove("AgentCommandContinuationPending");
                    node.Metadata.Remove("AgentCommandTrancheIndex");
                    WriteMindCanvasAgentConsoleLogs(node, Array.Empty<string>());
                    WriteMindCanvasAgentResultLinks(
                        node,
                        Array.Empty<MindCanvasAgentResultLink>());
                },
                "Reset mind-canvas agent"))
            {
                await LogToConsole($"[MindCanvasAgent] Reset node {nodeId}.");
            }

            var result = GetMindCanvasAgentNodeClone(nodeId);
            return result is null ? null : new MindCanvasAgentInlinePlanResult(result, removedPlanNoteId);
        }

        /// <summary>
        /// Full run: replans inline, deletes earlier execution notes, gets a new run id and starts
        /// with empty console logs and result links.
        /// </summary>
        public Task<MindCanvasAgentExecutionResult?> ExecuteMindCanvasAgentNodeAsync(Guid nodeId, CancellationToken ct = default)
            => StartMindCanvasAgentNodeExecutionAsync(
                nodeId,
                replanInline: true,
                resetExecutionHistory: true,
                preserveConsoleLogs: false,
                preserveResultLinks: false,
                "실행 시작",
                "원형 agent 노드 없이 현재 카드에서 직접 실행합니다.",
                "Execute",
                ct);
        /// <summary>
        /// With no tracked runtime, nothing is running, so the node is returned unchanged without
        /// setting any pause flag.
        /// </summary>
        public async Task<NodeModel?> PauseMindCanvasAgentNodeAsync(Guid nodeId, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();

            if (!TryGetMindCanvasAgentRuntime(nodeId, out var handle) || handle is null)
            {
                return GetMindCanvasAgentNodeClone(nodeId);
            }

            // The pause flag is set before Cancel so it is already in place when the cancellation
            // takes effect.
            MarkMindCanvasAgentPauseRequested(nodeId);
            AppendMindCanvasAgentConsoleLog(nodeId, "일시정지 요청 · 현재 step 정리 후 멈춥니다.", realtime: true);

            try
            {
                // On failure the pause flag is cleared again, so a later stop or error is not
                // treated as a pause.
                handle.Cancel("Paused by user");
            }
            catch (Exception ex)
            {
                ClearMindCanvasAgentPauseState(nodeId);
                AppendMindCanvasAgentConsoleLog(nodeId, "일시정지 요청 실패 · " + SummarizeMindCanvasAgentText(ex.Message, 180), realtime: true);
                await LogToConsole($"[MindCanvasAgent] Pause request failed for node {nodeId}: {ex.Message}");
            }

            return GetMindCanvasAgentNodeClone(nodeId);
        }

        /// <summary>
        /// Stop wins over pause: the pause flag is cleared and the cancel flag set before the
        /// runtime is looked up.
        /// </summary>
        public async Task<NodeModel?> CancelMindCanvasAgentNodeAsync(Guid nodeId, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            ClearMindCanvasAgentPauseState(nodeId);
            MarkMindCanvasAgentCancelRequested(nodeId);
            AppendMindCanvasAgentConsoleLog(nodeId, "중지 요청 · 현재 실행을 취소합니다.", realtime: true);

            // With nothing running, the cancelled state is written directly and the cancel flag is
            // cleared, because no runtime is left to act on it.
            if (!TryGetMindCanvasAgentRuntime(nodeId, out var handle) || handle is null)
            {
                ApplyMindCanvasAgentCancelledState(nodeId, "중지됨 · 실행 중인 작업이 없어 상태만 정리했습니다.");
                ClearMindCanvasAgentCancelState(nodeId);
                return GetMindCanvasAgentNodeClone(nodeId);
            }

            try
            {
                // The cancel flag stays set after a successful Cancel; it is cleared only when
                // Cancel throws.
                handle.Cancel("Cancelled by user");
            }
            catch (Exception ex)
            {
                ClearMindCanvasAgentCancelState(nodeId);
                AppendMindCanvasAgentConsoleLog(nodeId, "중지 요청 실패 · " + SummarizeMindCanvasAgentText(ex.Message, 180), realtime: true);
                await LogToConsole($"[MindCanvasAgent] Stop request failed for node {nodeId}: {ex.Message}");
            }

            return GetMindCanvasAgentNodeClone(nodeId);
        }

        /// <summary>
        /// Resume keeps the plan, execution notes, logs, result links and the stored run id, and it
        /// is accepted only when the node status is Paused.
        /// </summary>
        public Task<MindCanvasAgentExecutionResult?> ResumeMindCanvasAgentNodeAsync(Guid nodeId, CancellationToken ct = default)
            => StartMindCanvasAgentNodeExecutionAsync(
                nodeId,
                replanInline: false,
                resetExecutionHistory: false,
                preserveConsoleLogs: true,
                preserveResultLinks: true,
                "실행 재개",
                "중단된 진행 기록을 유지한 채 현재 카드에서 다시 실행합니다.",
                "Resume",
                ct);
        /// <summary>
        /// Same as resume, but allowContinuationStart skips the Paused-status check, so a new pass
        /// can start from the status the finished pass left behind.
        /// </summary>
        private Task<MindCanvasAgentExecutionResult?> ContinueMindCanvasAgentNodeAsync(Guid nodeId, CancellationToken ct = default)
            => StartMindCanvasAgentNodeExecutionAsync(nodeId,
                replanInline: false,
                resetExecutionHistory: false,
                preserveConsoleLogs: true,
                preserveResultLinks: true,
                "다음 Pass 시작",
                "이전 Pass 결과를 바탕으로 자동으로 연구를 이어갑니다.",
                "AutoContinue",
                ct,
                allowContinuationStart: true);
        /// <summary>
        /// Returns null only when the node cannot be found. Otherwise the result's flag is true
        /// only once a runtime has been created and its background run scheduled, not when the run
        /// finishes.
        /// </summary>
        private async Task<MindCanvasAgentExecutionResult?> StartMindCanvasAgentNodeExecutionAsync(
            Guid nodeId,
            bool replanInline,
            bool resetExecutionHistory,
            bool preserveConsoleLogs,
            bool preserveResultLinks,
            string startLabel,
            string startDescription,
            string logActionName,
            CancellationToken ct = default,
            bool allowContinuationStart = false)
        {
            ct.ThrowIfCancellationRequested();
            // Stays null unless inline replanning removed a plan note.
            Guid? removedPlanNoteId = null;

            // Without a runtime factory no run can start; the call is logged and a false result is
            // returned.
            if (_executionAgentRuntimeFactory is null)
            {
                await LogToConsole("[MindCanvasAgent] " + logActionName + " failed: ExecutionAgentRuntimeFactory is unavailable.");
                var unavailableNode = GetMindCanvasAgentNodeClone(nodeId);
                return unavailableNode is null
                    ? null
                    : new MindCanvasAgentExecutionResult(false, unavailableNode, removedPlanNoteId);
            }

            // At most one runtime per node: a second start while one is tracked is rejected rather
            // than queued.
            if (TryGetMindCanvasAgentRuntime(nodeId, out _))
            {
                await LogToConsole($"[MindCanvasAgent] {logActionName} skipped: node {nodeId} is already running.");
                AppendMindCanvasAgentConsoleLog(nodeId, "실행 중입니다. 기존 작업이 끝난 뒤 다시 시도하세요.");
                var runningNode = GetMindCanvasAgentNodeClone(nodeId);
                return runningNode is null
                    ? null
                    : new MindCanvasAgentExecutionResult(false, runningNode, removedPlanNoteId);
            }

            var node = GetMindCanvasAgentNodeClone(nodeId);
            if (node is null)
            {
                await LogToConsole($"[MindCanvasAgent] {logActionName} failed: node not found ({nodeId}).");
                return null;
            }

            // The node's Response holds the objective; empty or whitespace-only text blocks any
            // start.
            if (string.IsNullOrWhiteSpace((node.Response ?? string.Empty).Trim()))
            {
                await LogToConsole($"[MindCanvasAgent] {logActionName} skipped: objective is empty for node {nodeId}.");
                return new MindCanvasAgentExecutionResult(false, node, removedPlanNoteId);
            }

            // Replanning reuses the inline planner. When it returns null, the node is re-read,
            // because planning may still have changed it or removed it.
            if (replanInline)
            {
                var plan = await PlanMindCanvasAgentNodeInlineAsync(nodeId, ct);
                if (plan is not null)
                {
                    removedPlanNoteId = plan.RemovedPlanNoteId;
                    node = plan.AgentNode;
                }
                else
                {
                    node = GetMindCanvasAgentNodeClone(nodeId);
                    if (node is null)
                    {
                        await LogToConsole($"[MindCanvasAgent] {logActionName} failed: node not found after planning ({nodeId}).");
                        return null;
                    }
                }

                // A status still at Draft after planning means the plan did not advance the node,
                // so execution is not started.
                if (GetMindCanvasAgentStatus(node) == AgentCommandStatus.Draft)
                {
                    await LogToConsole($"[MindCanvasAgent] {logActionName} skipped: planning failed for node {nodeId}.");
                    return new MindCanvasAgentExecutionResult(false, node, removedPlanNoteId);
                }
            }
            else if (!allowContinuationStart && GetMindCanvasAgentStatus(node) != AgentCommandStatus.Paused)
            {
                await LogToConsole($"[MindCanvasAgent] {logActionName} skipped: node {nodeId} is not paused.");
                AppendMindCanvasAgentConsoleLog(nodeId, "재개할 수 있는 중단 상태가 아닙니다.");
                return new MindCanvasAgentExecutionResult(false, node, removedPlanNoteId);
            }

            // A stale pause request would otherwise stop the new run as soon as it began.
            ClearMindCanvasAgentPauseState(nodeId);

            if (resetExecutionHistory)
            {
                RemoveMindCanvasAgentExecutionNotes(nodeId);
            }

            // Example: Execute always creates a new id; Resume reuses a stored id such as one set
            // by an earlier Execute, or creates one if Reset removed it.
            var executionRunId = resetExecutionHistory
                ? Guid.NewGuid().ToString("D")
                : (GetMindCanvasAgentExecutionRunId(node) ?? Guid.NewGuid().ToString("D"));

            // The requested role selects both the runtime profile and the workspace path used for
            // this run.
            var requestedRole = GetMindCanvasAgentRequestedRole(node);
            var runtimeProfile = BuildMindCanvasAgentRuntimeProfile(requestedRole);
            var workspacePath = BuildMindCanvasAgentWorkspacePath(nodeId, requestedRole);

            // Marks the node Running with the current plan kept. If this update fails, nothing is
            // started and the current node is returned with a false result.
            if (!UpdateMindCanvasAgentNodeTransient(nodeId, current =>
            {
                ApplyMindCanvasAgentMetadata(
                    current,
                    GetMindCanvasAgentMode(current),
                    AgentCommandStatus.Running,
                    GetMindCanvasAgentRequestedRole(current),
                    GetMindCanvasAgentPlannerSummary(current),
                    GetMindCanvasAgentPlanSteps(current),
                    ReadStringListMetadata(current, "AgentCommandPlannedSkills"),
                    ReadStringListMetadata(current, "AgentCommandPlannedTools"),
                    ReadStringListMetadata(current, "AgentCommandPlannedConcepts"),
                    null,
                    Array.Empty<Guid>(),
                    DateTime.UtcNow);

                // Resume and continue append to a copy of the existing log; Execute starts a new
                // list with only the two start lines.
                var consoleLogs = preserveConsoleLogs
                    ? [.. GetMindCanvasAgentConsoleLogs(current)]
                    : new List<string>();
                consoleLogs.Add(FormatMindCanvasAgentConsoleLine($"{startLabel} · {requestedRole} · workspace={workspacePath}"));
                consoleLogs.Add(FormatMindCanvasAgentConsoleLine(startDescription));
                WriteMindCanvasAgentConsoleLogs(current, consoleLogs);
                if (!preserveResultLinks)
                {
                    WriteMindCanvasAgentResultLinks(
                        current,
                        Array.Empty<MindCanvasAgentResultLink>());
                }

                // Per-run progress markers are cleared on every start so progress reporting
                // restarts for this run.
                current.Metadata?.Remove("AgentCommandLastExplorationPhase");
                current.Metadata["AgentCommandExecutionRunId"] = executionRunId;
                current.Metadata.Remove("AgentCommandLastPublishedProgressReportPhase");
                current.Metadata.Remove("AgentCommandLastPublishedProgressReportStep");
                current.Metadata.Remove("AgentCommandLastPublishedResearchEvidenceCount");
                current.Metadata.Remove("AgentCommandContinuationPending");
                current.Metadata.Remove("AgentCommandResearchPearlStopReason");
                current.Metadata.Remove("AgentCommandResearchPearlDuplicateRejectCount");

                // Tranche index, stall count and research index are cleared only on a fresh
                // Execute, so resume and continuation keep counting from the previous pass.
                if (resetExecutionHistory)
                {
                    current.Metadata.Remove("AgentCommandTrancheIndex");
                    current.Metadata.Remove("AgentCommandResearchPearlStallCount");
                    current.Metadata.Remove("AgentCommandResearchPearlIndex");
                }
            }, forceOriginSnapshot: true))
            {
                return new MindCanvasAgentExecutionResult(false, GetMindCanvasAgentNodeClone(nodeId) ?? node, removedPlanNoteId);
            }

            string goal;
            try
            {
                // A scout brief failure goes through OnMindCanvasAgentFailed, because the node has
                // already been marked Running and must leave that state.
                var scoutBrief = await BuildMindCanvasAgentParallelScoutBriefAsync(nodeId, node, requestedRole, runtimeProfile, workspacePath, ct);
                goal = BuildMindCanvasAgentGoal(node, scoutBrief);
            }
            catch (Exception ex)
            {
                OnMindCanvasAgentFailed(nodeId, ex.Message);
                await LogToConsole($"[MindCanvasAgent] Scout brief failed for node {nodeId}: {ex.Message}");
                return new MindCanvasAgentExecutionResult(false,
                    GetMindCanvasAgentNodeClone(nodeId) ?? node,
                    removedPlanNoteId);
            }
            // Each callback ignores the runtime's first argument and forwards the fixed nodeId, so
            // events are routed to this node.
            ExecutionAgentRuntimeHandle? executionRuntime = null;
            try
            {
                executionRuntime = _executionAgentRuntimeFactory.Create(
                    nodeId,
                    requestedRole,
                    workspacePath,
                    (_, step) =>
                    {
                        OnMindCanvasAgentStepStarted(nodeId, step);
                    },
                    (_, step) =>
                    {
                        OnMindCanvasAgentStepCompleted(nodeId, step);
                    },
                    (_, step) =>
                    {
                        OnMindCanvasAgentApprovalRequired(nodeId, step);
                    },
                    agent =>
                    {
                        OnMindCanvasAgentCompleted(nodeId, agent);
                    },
                    (_, error) =>
                    {
                        OnMindCanvasAgentFailed(nodeId, error);
                    });
            }
            catch (Exception ex)
            {
                // Creation failures take the same failure path as scout errors, with no handle
                // tracked.
                OnMindCanvasAgentFailed(nodeId, ex.Message);
                await LogToConsole($"[MindCanvasAgent] Runtime creation failed for node {nodeId}: {ex.Message}");
                return new MindCanvasAgentExecutionResult(false,
                    GetMindCanvasAgentNodeClone(nodeId) ?? node,
                    removedPlanNoteId);
            }
            // The profile is applied and the handle tracked before the run starts. From here on,
            // pause, cancel and the already-running guard can find this runtime.
            executionRuntime.Runner.ApplyRuntimeProfile(runtimeProfile);
            TrackMindCanvasAgentRuntime(nodeId, executionRuntime);

            try
            {
                // A bridge connection failure is only logged on the node; the run still proceeds.
                await executionRuntime.Runner.ConnectBridgeAsync();
            }
            catch (Exception bridgeEx)
            {
                AppendMindCanvasAgentConsoleLog(nodeId, "브리지 연결 확인 실패 · " + SummarizeMindCanvasAgentText(bridgeEx.Message, 180));
            }

            // CancellationToken.None means the caller's token cannot stop the run; stopping goes
            // through the handle's Cancel. The method returns right after this is scheduled.
            executionRuntime.RunningTask = Task.Run(async () =>
            {
                AgentInstance? completedAgent = null;
                try
                {
                    try
                    {
                        completedAgent = await executionRuntime.Runner.StartAgentAsync(
                            goal,
                            maxIterations: GetMindCanvasAgentRecommendedMaxIterations(node));
                    }
                    catch (Exception ex)
                    {
                        OnMindCanvasAgentFailed(nodeId, ex.Message);
                    }
                }
                finally
                {
                    // The runtime is released in finally even after a failure. Continuation is
                    // attempted only when StartAgentAsync returned an agent, never after an
                    // exception.
                    await ReleaseMindCanvasAgentRuntimeAsync(nodeId, executionRuntime);
                    if (completedAgent is not null)
                    {
                        await ContinueMindCanvasAgentIfNeededAsync(nodeId);
                    }
                }
            }, CancellationToken.None);

            // Reaching this point counts as a successful start, whatever the background run later
            // does.
            await LogToConsole($"[MindCanvasAgent] {logActionName} started for node {nodeId}. Role={requestedRole}, Workspace={workspacePath}");
            var result = GetMindCanvasAgentNodeClone(nodeId) ?? node;
            return new MindCanvasAgentExecutionResult(true, result, removedPlanNoteId);
        }
        // =========================================================================
        // Update Methods
        // =========================================================================

        [JSInvokable]
        public void UpdateNodeContent(string nodeId, string content)
        {
            // Called from JavaScript. A malformed id is silently ignored.
            if (!Guid.TryParse(nodeId, out var id)) return;
            
            bool updated = false;
            NodeModel? updatedNode = null;
            string? previousContent = null;

            // Only note, text, directory, memo and code nodes accept edits; other types fall
            // through with nothing changed.
            lock (_lock)
            {
                var node = GetNodeLocked(id);
                if (node != null)
                {
                    // Allow notes, text, and directory content editing
                    if (node.ContentType == "note" || node.ContentType == "text" || node.ContentType == "directory" || node.ContentType == "memo" || node.ContentType == "code")
                    {
                        // Identical text on a node that is not loading returns at once, with no
                        // undo entry, notification or background work.
                        if (string.Equals(node.Response, content, StringComparison.Ordinal) && !node.IsLoading)
                        {
                            return;
                        }

                        previousContent = node.Response;
                        node.Response = content;
                        node.IsLoading = false; // Ensure loading is off
                        node.UpdatedAt = DateTime.UtcNow;
                        MarkNodeSearchIndexDirtyLocked();
                        QueueSearchWorkerUpsertLocked(node);
                        updated = true;
                        updatedNode = node;
                    }
                }
            }

            // Record Undo History OUTSIDE lock to avoid deadlocks
            if (updated && previousContent != content)
            {
                var cmd = new EditContentCommand(this, id, previousContent, content);
                _undoRedo.RecordCommand(cmd);
            }

            if (updated)
            {
                NotifyStateChanged(markDirty: true, dirtyKind: DirtyChangeKind.Content);
            }

            // Note and memo nodes are excluded from OnNodeUpdated, although they still trigger the
            // state change and the background refresh.
            if (updatedNode != null && updatedNode.ContentType != "note" && updatedNode.ContentType != "memo")
            {
                OnNodeUpdated?.Invoke(updatedNode);
            }

            // [Trigger] Async Token & Context Update (Background)
            if (updatedNode != null)
            {
                // Fire-and-forget: exceptions are caught and written to the console, so the edit
                // itself never fails because of token counting.
                _ = Task.Run(async () => 
                {
                    try
                    {
                        // Starting estimate is length divided by 3, e.g. 900 characters gives 300;
                        // it stays in use when there is no token service or the text is 10,000
                        // characters or longer.
                        int count = content.Length / 3;
                        if (_tokenService != null && content.Length < 10000)
                        {
                             count = await _tokenService.CountTokensAsync(content);
                        }
                        else if (content.Length >= 10000)
                        {
                            // 10,000자 초과 시 타겟팅 제외 (성능 보호)
                            Console.WriteLine($"[MindMapStateService] Text too long ({content.Length} chars). Using estimated tokens to save performance.");
                        }
                        
                        // The cache is built from the node's current Response under the lock,
                        // which may be newer than the content counted above if another edit
                        // arrived.
                        lock (_lock)
                        {
                            updatedNode.TokenCount = count;
                            // [Poor Man's RAG] Update Context Cache
                            if (updatedNode.Response != null && updatedNode.Response.Length < 10000)
                            {
                                // The Prompt, or "Note" when absent, becomes the id attribute of
                                // the cached context block.
                                var source = updatedNode.Prompt ?? "Note";
                                updatedNode.CachedContextString = $"\n<Node id='{source}'>\n{updatedNode.Response}\n</Node>\n";
                            }
                            else 
                            {
                                updatedNode.CachedContextString = string.Empty;
                            }
                        }

                        // [Critical] Trigger Global Context Visualization Update
                        await BroadcastLiveContextDebugInfo();
                    }
                    catch (Exception ex) { Console.WriteLine("[Background] Token/Context update failed: " + ex.Message); }
                });
            }
        }

        /// <summary>
        /// Scroll changes bypass undo and state notifications; only the autosave timer is
        /// restarted, even when the node is not found.
        /// </summary>
        [JSInvokable]
        public void UpdateNodeScroll(string nodeId, double scrollOffset)
        {
            if (!Guid.TryParse(nodeId, out var id)) return;
            lock (_lock)
            {
                var n = GetNodeLocked(id);
                if (n != null) n.ScrollOffset = scrollOffset;
            }
            TriggerAutoSaveTimer();
        }

        /// <summary>
        /// Null title or content is treated as empty. Returns false for non-memo nodes (type
        /// compared case-insensitively) and when both fields are unchanged.
        /// </summary>
        public bool UpdateMemoNodeFields(Guid nodeId, string title, string content)
        {
            NodeModel? before = null;
            NodeModel? after = null;
            var humanReviewWaiting = false;
            if (title is null) title = string.Empty;
            if (content is null) content = string.Empty;

            lock (_lock)
            {
                var node = GetNodeLocked(nodeId);
                if (node is null || !string.Equals(node.ContentType, "memo", StringComparison.OrdinalIgnoreCase)) return false;

                if (string.Equals(node.Prompt ?? string.Empty, title, StringComparison.Ordinal) &&
                    string.Equals(node.Response ?? string.Empty, content, StringComparison.Ordinal))
                {
                    return false;
                }

                // Both snapshots are taken under the lock, but the command is executed outside it.
                // The human-review check runs on the edited snapshot.
                before = node.Clone();
                after = node.Clone();
                after.Prompt = title;
                after.Response = content;
                after.IsLoading = false;
                after.UpdatedAt = DateTime.UtcNow;
                humanReviewWaiting = IsCanvasTaskHumanReviewWaiting(after);
            }

            if (before is null || after is null) return false;

            _undoRedo.ExecuteCommand(new UpdateNodeSnapshotCommand(this, before, after, "Edit memo"));
            // Derived-state refresh and the human-review resume run fire-and-forget after the edit
            // has been applied.
            _ = RefreshNodeDerivedStateAsync(nodeId, title, content);
            if (humanReviewWaiting)
            {
                _ = TryResumeCanvasTaskFromHumanReviewEditAsync(nodeId, content);
            }
            return true;
        }

        /// <summary>
        /// A null value removes the key. Because a missing key reads as null, removing an absent
        /// key is a no-op that returns false.
        /// </summary>
        public bool UpdateNodeMetadata(Guid nodeId, string key, string? value, string description = "Update node style")
        {
            if (string.IsNullOrWhiteSpace(key))
                return false;

            NodeModel? before = null;
            NodeModel? after = null;

            lock (_lock)
            {
                var node = GetNodeLocked(nodeId);
                if (node is null)
                    return false;

                var currentValue = node.Metadata is not null && node.Metadata.TryGetValue(key, out var existing)
                    ? existing
                    : null;

                if (string.Equals(currentValue, value, StringComparison.Ordinal))
                    return false;

                before = node.Clone();
                after = node.Clone();
                // target and after are the same clone; Metadata is created here so the writes
                // below cannot hit a null dictionary.
                var target = after;
                target.Metadata ??= new Dictionary<string, string>();
                if (value is null)
                {
                    after.Metadata.Remove(key);
                    // On agent nodes, memoColor edits also set or clear the custom-color flag, so
                    // it follows whether a color is explicitly set.
                    if (IsMindCanvasAgentNode(node) &&
                        string.Equals(key, "memoColor", StringComparison.Ordinal))
                    {
                        after.Metadata.Remove(MindCanvasAgentCustomColorMetadataKey);
                    }
                }
                else
                {
                    after.Metadata[key] = value;
                    if (IsMindCanvasAgentNode(node) &&
                        string.Equals(key, "memoColor", StringComparison.Ordinal))
                    {
                        after.Metadata[MindCanvasAgentCustomColorMetadataKey] = bool.TrueString;
                    }
                }

                after.UpdatedAt = DateTime.UtcNow;
            }

            if (before is null || after is null)
                return false;

            _undoRedo.ExecuteCommand(new UpdateNodeSnapshotCommand(this, before, after, description));
            // Only successful edits request a state sync for the node.
            OnNodeStatesSyncRequested?.Invoke(new[] { nodeId });
            return true;
        }

        /// <summary>
        /// Returns null both for a missing node and for a node that is not a mind-canvas agent, so
        /// callers cannot tell the two apart.
        /// </summary>
        private NodeModel? GetMindCanvasAgentNodeClone(Guid nodeId)
        {
            lock (_lock)
            {
                var node = GetNodeLocked(nodeId);
                if (!IsMindCanvasAgentNode(node))
                    return null;

                return node?.Clone();
            }
        }

        private bool UpdateMindCanvasAgentNode(Guid nodeId, Action<NodeModel> apply, string description)
        {
            // Limits the generic updater to mind-canvas agent nodes; the overload below also
            // accepts AgentCommand nodes.
            return UpdateAgentCommandNode(nodeId, IsMindCanvasAgentNode, apply, description);
        }

        private bool UpdateAgentCommandNode(Guid nodeId, Action<NodeModel> apply, string description)
        {
            return UpdateAgentCommandNode(nodeId, IsAgentCommandLikeNode, apply, description);
        }

        /// <summary>
        /// The apply delegate edits a clone, never the live node; the change reaches the model only
        /// through the undo command. Returns false when the predicate rejects the node or the
        /// snapshots are equivalent.
        /// </summary>
        private bool UpdateAgentCommandNode(
            Guid nodeId,
            Func<NodeModel?, bool> predicate,
            Action<NodeModel> apply,
            string description)
        {
            NodeModel? before = null;
            NodeModel? after = null;
            var nodesChanged = false;

            lock (_lock)
            {
                var node = GetNodeLocked(nodeId);
                if (!predicate(node))
                    return false;

                before = node.Clone();
                after = node.Clone();
                apply(after);
                // Every agent edit also clears the loading flag and stamps UpdatedAt before the
                // equivalence check.
                after.IsLoading = false;
                after.UpdatedAt = DateTime.UtcNow;

                nodesChanged = !NodeSnapshotsEquivalent(before, after);
            }

            if (before is null || after is null)
                return false;

            if (!nodesChanged)
                return false;

            _undoRedo.ExecuteCommand(new UpdateNodeSnapshotCommand(this, before, after, description));
            return true;
        }

        /// <summary>
        /// Requires a memo node (type case-insensitive) whose SemanticType metadata is exactly
        /// "MindCanvasAgent" (case-sensitive).
        /// </summary>
        private static bool IsMindCanvasAgentNode(NodeModel? node)
        {
            return node is not null &&
                   string.Equals(node.ContentType, "memo", StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(TryGetNodeMetadata(node, "SemanticType"), "MindCanvasAgent", StringComparison.Ordinal);
        }

        /// <summary>
        /// Same memo check, but SemanticType "AgentCommand" is accepted as well.
        /// </summary>
        private static bool IsAgentCommandLikeNode(NodeModel? node)
        {
            return node is not null &&
                   string.Equals(node.ContentType, "memo", StringComparison.OrdinalIgnoreCase) &&
                   (string.Equals(TryGetNodeMetadata(node, "SemanticType"), "MindCanvasAgent", StringComparison.Ordinal) ||
                    string.Equals(TryGetNodeMetadata(node, "SemanticType"), "AgentCommand", StringComparison.Ordinal));
        }

        /// <summary>
        /// The generic ai-task template returns its body as is; other templates are wrapped with a
        /// task heading and a desired-result section built from the description.
        /// </summary>
        private static string BuildAiTaskTemplateInstruction(BusinessAutomationNodeDefinition template)
        {
            if (string.Equals(template.Key, "ai-task", StringComparison.OrdinalIgnoreCase))
            {
                return template.DefaultBody;
            }

            return ("할 일:\n" + template.DefaultBody + "\n\n원하는 결과:\n" + template.Description).Trim();
        }

        /// <summary>
        /// Picks an intent in fixed precedence. A declared kind other than ai-task or automation
        /// wins, then an explicit template key, then keyword checks in order (review, video, image,
        /// output, web search, create, analyze, research), then a stored inferred kind. The default
        /// is ai-task.
        /// </summary>
        private static BusinessAutomationIntent InferBusinessAutomationIntent(
            NodeModel? node,
            string? declaredKind,
            string? instruction)
        {
            var declared = NormalizeBusinessAutomationKind(declaredKind);
            if (!string.Equals(declared, "ai-task", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(declared, "automation", StringComparison.OrdinalIgnoreCase))
            {
                // Only this branch passes the instruction unchanged; every later branch passes the
                // lowercased prompt-plus-instruction text.
                return BuildBusinessAutomationIntent(declared, instruction);
            }

            var templateKey = NormalizeBusinessAutomationKind(TryGetNodeMetadata(node, "AutomationTemplateKey"));
            if (IsExplicitBusinessAutomationTemplateKind(templateKey))
            {
                return BuildBusinessAutomationIntent(templateKey, instruction);
            }

            var inferredKind = NormalizeBusinessAutomationKind(TryGetNodeMetadata(node, "AutomationInferredKind"));
            // Prompt and instruction are joined and lowercased once, so each keyword check sees
            // the same text.
            var combined = ((node!.Prompt ?? string.Empty) + "\n" + (instruction ?? string.Empty)).ToLowerInvariant();
            // Order matters: text that matches both the video and image checks resolves to video
            // because that check runs first.
            if (LooksLikeBusinessAutomationReviewTask(combined))
            {
                return BuildBusinessAutomationIntent("human-review", combined);
            }

            if (LooksLikeBusinessAutomationVideoTask(combined))
            {
                return BuildBusinessAutomationIntent("video-generate", combined);
            }

            if (LooksLikeBusinessAutomationImageTask(combined))
            {
                return BuildBusinessAutomationIntent("image-generate", combined);
            }

            if (LooksLikeBusinessAutomationFinalOutputTask(combined))
            {
                return BuildBusinessAutomationIntent("output", combined);
            }

            if (LooksLikeBusinessAutomationWebSearchTask(combined))
            {
                return BuildBusinessAutomationIntent("web-search", combined);
            }

            if (LooksLikeBusinessAutomationCreateTask(combined))
            {
                return BuildBusinessAutomationIntent("create", combined);
            }

            if (LooksLikeBusinessAutomationAnalyzeTask(combined))
            {
                return BuildBusinessAutomationIntent("analyze", combined);
            }

            if (LooksLikeResearch(combined))
            {
                return BuildBusinessAutomationIntent("research", combined);
            }

            // A stored inferred kind is used only after every keyword check has failed, and never
            // when it is "automation".
            if (!string.IsNullOrWhiteSpace(inferredKind) &&
                !string.Equals(inferredKind, "automation", StringComparison.OrdinalIgnoreCase))
            {
                return BuildBusinessAutomationIntent(inferredKind, combined);
            }

            return BuildBusinessAutomationIntent("ai-task", combined);
        }

    }
}
