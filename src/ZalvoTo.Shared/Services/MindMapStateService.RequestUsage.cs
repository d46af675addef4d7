/*
 * Meters Codex requests made by a canvas Task against a request allowance, keeping a JSON usage
 * record both in the root node's metadata and in a checkpoint file under the launch workspace.
 * Each read-modify-write of that record runs under one semaphore. The raw text that was read acts
 * as a compare-and-swap token, and a save goes ahead only while both the metadata and the
 * checkpoint still equal it. Text and image dispatch both go through CountTaskRequestAsync, which
 * reserves an attempt before the request is sent and settles it afterward. Extending an allowance
 * takes two steps: a preview captures hashes of the record and the work graph, and approval adds a
 * grant only if neither changed in between.
 */
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ZalvoTo.Shared.Services
{
    public partial class MindMapStateService
    {
        /// <summary>
        /// Image-request ceiling for independent runs. When it is null, counted image requests from
        /// an independent text runner are refused outright.
        /// </summary>
        private IndependentProductionScope _independentProduction;
        private const string MediaGenerationStatusCompleted = "completed";
        private const string MediaGenerationStatusFailed = "failed";
        /// <summary>
        /// When set, counted image requests are also checked against the independent production
        /// ceiling.
        /// </summary>
        private bool _independentTextRunner;
        /// <summary>
        /// Also used as the cap on how many grants one usage record may accumulate.
        /// </summary>
        private const int TaskFinalHandoffMaxInputs = 32;
        /// <summary>
        /// AsyncLocal, so each async flow sees only its own chat reply owner.
        /// </summary>
        private readonly AsyncLocal<ChatReplyOwner> _chatReply = new();
        /// <summary>
        /// AsyncLocal, so concurrent Task runs each see their own owner; a null value means no Task
        /// run is active in this flow.
        /// </summary>
        private readonly AsyncLocal<CanvasTaskRunOwner> _canvasTaskRunOwner = new();
        /// <summary>
        /// Serializes reservation, settlement and extension of usage records, so their reads and
        /// saves never interleave.
        /// </summary>
        private readonly SemaphoreSlim _requestUsageGate = new(1, 1);
        /// <summary>
        /// All timestamps, deadlines and preview expiries here read from this clock.
        /// </summary>
        private TimeProvider _requestUsageClock = TimeProvider.System;
        /// <summary>
        /// Pending extension previews keyed by their one-time token. The dictionary is locked on
        /// its own because approval removes entries before taking the gate.
        /// </summary>
        private readonly Dictionary<string, RequestAllowanceApproval> _requestAllowanceApprovals = new(StringComparer.Ordinal);

        private void RequireUsageProvider()
        {
            // Once a run holds an allowance, switching away from Codex stops further counted
            // requests with the provider_changed reason.
            if (HasCurrentRequestAllowance && CurrentTaskAiProvider != AiProvider.OpenAiCodex)
                throw new TaskRequestLimitException("provider_changed");
        }

        /// <summary>
        /// The returned Raw is the exact text read, which callers pass back as previous to
        /// SaveRequestUsageAsync.
        /// </summary>
        private async Task<(TaskRequestUsageState State, string Raw, string Folder)> ReadRequestUsageAsync(Guid rootId, BoardMutationOwner owner, CancellationToken ct)
        {
            var folder = await RequireLaunchWorkspaceAsync(rootId, owner, null, ct);
            var root = GetNodeClone(rootId) ?? throw new InvalidOperationException("The original Task was removed.");
            if (!HasTaskRequestAllowance(rootId))
                throw new InvalidOperationException("The request allowance was removed.");
            // A missing entry reads as empty text here, though SaveRequestUsageAsync compares the
            // entry directly against previous.
            var raw = root.Metadata.GetValueOrDefault("TaskRequestUsageV1") ?? "";
            var state = TaskRequestUsagePolicy.Read(raw, rootId);
            // The record is bound to the goal and workspace it was created for, so a changed goal
            // or folder invalidates it instead of carrying counts across.
            if (state.GoalHash != RequestUsageGoalHash(root) || state.WorkspaceToken != ProjectLaunchPolicy.WorkspaceToken(folder))
                throw new InvalidOperationException("The request scope or original workspace changed.");
            // Metadata and checkpoint must match exactly. A save that wrote the file but never
            // reached the metadata is reported here on the next read.
            if (await ReadTaskCheckpointAsync(rootId, folder, "request-usage.json", ct) != raw)
                throw new IOException("The request record differs from its saved checkpoint. It was not overwritten.");
            return (state, raw, folder);
        }

        /// <summary>
        /// Saves only if the stored record still equals previous (null on the first save, so both
        /// the metadata entry and the checkpoint must equal null). It writes and verifies the file
        /// first, then the metadata. With mustBeIdle, a Task that starts at any checked point
        /// aborts the save.
        /// </summary>
        private async Task SaveRequestUsageAsync(TaskRequestUsageState state, string? previous, string folder, BoardMutationOwner owner, CancellationToken ct, bool mustBeIdle = false)
        {
            ct.ThrowIfCancellationRequested();
            await RequireLaunchWorkspaceAsync(state.RootId, owner, state.WorkspaceToken, ct);
            var current = GetNodeClone(state.RootId) ?? throw new OperationCanceledException(ct);
            if (current.Metadata.GetValueOrDefault("TaskRequestUsageV1") != previous || RequestUsageGoalHash(current) != state.GoalHash)
                throw new InvalidOperationException("The request allowance owner changed before saving.");
            if (await ReadTaskCheckpointAsync(state.RootId, folder, "request-usage.json", ct) != previous)
                throw new IOException("The request usage checkpoint changed externally.");
            if (mustBeIdle && IsCanvasTaskBusy(state.RootId))
                throw new InvalidOperationException("The Task started before the allowance could be changed.");
            // Each successful save raises the revision, so two saves of otherwise equal state
            // still produce different text.
            state.Revision++;
            state.UpdatedAt = _requestUsageClock.GetUtcNow();
            var raw = JsonSerializer.Serialize(state, ProductionSpacePolicy.Json);
            // The result is discarded: this passes the serialized text through the same loader
            // used on read before anything is written.
            TaskRequestUsagePolicy.Read(raw, state.RootId);
            // The N format gives the root id as 32 hex digits without hyphens.
            var dir = $"{folder.TrimEnd('/', '\\')}/.vellelin/tasks/{state.RootId:N}";
            if (!await _bridgeService.CreateDirectoryAsync(dir, ct)) throw new IOException("Cannot create the request-usage folder.");
            // Repeated after the awaited directory creation, since the workspace or checkpoint
            // could have changed during it.
            await RequireLaunchWorkspaceAsync(state.RootId, owner, state.WorkspaceToken, ct);
            if (await ReadTaskCheckpointAsync(state.RootId, folder, "request-usage.json", ct) != previous)
                throw new IOException("The request usage checkpoint changed before write.");
            if (mustBeIdle && IsCanvasTaskBusy(state.RootId))
                throw new InvalidOperationException("The Task started before allowance write.");
            bool failed = !await _bridgeService.WriteFileAsync(dir + "/request-usage.json", raw, ct);
            // The write counts as good only if reading the file back returns exactly the
            // serialized text.
            if (!failed) failed = await _bridgeService.ReadFileAsync(dir + "/request-usage.json", ct) != raw;
            if (failed) throw new IOException("Request usage could not be verified. No following request is authorized.");
            await RequireLaunchWorkspaceAsync(state.RootId, owner, state.WorkspaceToken, ct);
            // The metadata update runs last, inside the board-owner mutation. If that mutation
            // does not run, the file is already ahead of the metadata, and the next
            // ReadRequestUsageAsync reports the mismatch.
            if (!TryExecuteBoardOwnerMutation(owner, () =>
            {
                if (mustBeIdle && IsCanvasTaskBusy(state.RootId))
                    throw new InvalidOperationException("The Task started while the allowance was being saved; the checkpoint needs review.");
                var root = GetNodeClone(state.RootId) ?? throw new OperationCanceledException(ct);
                // Same compare-and-swap check as before, now inside the mutation, so no metadata
                // change can slip in between the check and the write.
                if (root.Metadata.GetValueOrDefault("TaskRequestUsageV1") != previous)
                    throw new InvalidOperationException("The request allowance changed during save.");
                root.Metadata["TaskRequestAllowanceV1"] = "true";
                root.Metadata["TaskRequestUsageV1"] = raw;
                ReplaceNodeSnapshotWithoutUndo(root, false, true);
            })) throw new OperationCanceledException(ct);
            await CheckpointIndependentExecutionAsync(ct);
        }

        private async Task InitializeTaskRequestAllowanceAsync(Guid rootId, TaskRequestLimits? limits, CancellationToken ct)
        {
            // Without limits the Task runs unmetered and no record is created.
            if (limits == null) return;
            TaskRequestUsagePolicy.ValidateLimits(limits);
            var run = _canvasTaskRunOwner.Value ?? throw new InvalidOperationException("Task ownership is required.");
            if (CurrentTaskAiProvider != AiProvider.OpenAiCodex)
                throw new InvalidOperationException("Request allowances currently cover Codex. No paid provider was selected.");
            var folder = await RequireLaunchWorkspaceAsync(rootId, run.Board, null, ct);
            // Set before the gate and before the record exists.
            run.RequestAllowanceEnabled = true;
            await _requestUsageGate.WaitAsync(ct);
            try
            {
                var root = GetNodeClone(rootId);
                // Startup never overwrites an existing record; changing it goes through the
                // extension preview and approval.
                if (root.Metadata.ContainsKey("TaskRequestUsageV1"))
                    throw new InvalidOperationException("An existing allowance cannot be replaced during Task startup.");
                // The first grant starts at attempt index 0, the slot extensions later fill with
                // Attempts.Count.
                var state = new TaskRequestUsageState
                {
                    RootId = rootId,
                    GoalHash = RequestUsageGoalHash(root),
                    WorkspaceToken = ProjectLaunchPolicy.WorkspaceToken(folder),
                    Grants = new() { new(Guid.NewGuid(), _requestUsageClock.GetUtcNow(), 0, limits.Requests, limits.Minutes) }
                };
                await SaveRequestUsageAsync(state, null, folder, run.Board, ct);
            }
            finally { _requestUsageGate.Release(); }
        }

        /// <summary>
        /// Wraps one provider request in reserve, send and settle phases. Reservation and
        /// settlement each take the gate, but the request itself runs outside it, so other runs are
        /// not blocked while it is in flight.
        /// </summary>
        private async Task<T> CountTaskRequestAsync<T>(NodeModel? node, string kind, string mode, string model,
            Func<CancellationToken, Task<T>> request, Func<T, string> outcome, CancellationToken ct, Func<T, ReportedTaskUsage?>? reportedUsage = null)
        {
            // Unmetered runs skip all bookkeeping.
            if (!HasCurrentRequestAllowance) return await request(ct);
            var run = _canvasTaskRunOwner.Value!;
            run.RequestAllowanceEnabled = true;
            TaskRequestAttempt attempt;
            await _requestUsageGate.WaitAsync(ct);
            // In this phase, any failure other than cancellation or a limit marks the run
            // record_unverified, and the check below then refuses all of the run's later counted
            // requests.
            try
            {
                EnsureCanvasTaskRunCurrent(ct);
                RequireUsageProvider();
                if (run.RequestAllowanceBoundary == "record_unverified")
                    throw new TaskRequestLimitException("record_unverified");
                var (state, raw, folder) = await ReadRequestUsageAsync(run.RootId, run.Board, ct);
                // For example, with MaxImageRequests 3 and three image attempts already recorded,
                // a fourth image request is refused.
                if (mode == "image" && _independentTextRunner &&
                    (_independentProduction == null || state.Attempts.Count(a => a.Mode == "image") >= _independentProduction.MaxImageRequests))
                {
                    // The pause reason is saved so the stop is visible in the stored record as
                    // well as on the run.
                    run.RequestAllowanceBoundary = state.PauseReason = "independent_image_limit";
                    await SaveRequestUsageAsync(state, raw, folder, run.Board, ct);
                    throw new TaskRequestLimitException("independent_image_limit");
                }
                // A non-null reason from the policy refuses the request and is stored as both the
                // run boundary and the record's pause reason.
                var denial = TaskRequestUsagePolicy.Denial(state, _requestUsageClock.GetUtcNow(), run.RunId);
                if (denial != null)
                {
                    run.RequestAllowanceBoundary = denial;
                    state.PauseReason = denial;
                    await SaveRequestUsageAsync(state, raw, folder, run.Board, ct);
                    throw new TaskRequestLimitException(denial);
                }
                // The deadline is set only when none exists, using the newest grant's minutes: a
                // 30-minute grant reserved at 10:00 gives 10:30. Approval resets it.
                state.Deadline ??= _requestUsageClock.GetUtcNow().AddMinutes(state.Grants[^1].Minutes);
                attempt = new TaskRequestAttempt
                {
                    RunId = run.RunId,
                    StepId = node?.Id ?? run.RootId,
                    Kind = ProductionSpacePolicy.Clip(kind, 78),
                    Mode = mode,
                    Model = ProductionSpacePolicy.Clip(model ?? "Codex", 158),
                    StartedAt = _requestUsageClock.GetUtcNow()
                };
                // The attempt is saved before the request is sent, so a request that never settles
                // still counts against the allowance.
                state.Attempts.Add(attempt);
                state.PauseReason = "";
                await SaveRequestUsageAsync(state, raw, folder, run.Board, ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (TaskRequestLimitException) { throw; }
            catch (Exception) { run.RequestAllowanceBoundary = "record_unverified"; throw new TaskRequestLimitException("record_unverified"); }
            finally { _requestUsageGate.Release(); }

            var timer = Stopwatch.StartNew();
            // Starts as uncertain, so a request that throws, or a cancellation, is settled as
            // uncertain.
            var status = "uncertain";
            ReportedTaskUsage? usage = null;
            try
            {
                EnsureCanvasTaskRunCurrent(ct);
                var result = await request(ct);
                status = outcome(result);
                usage = reportedUsage?.Invoke(result);
                return result;
            }
            finally
            {
                timer.Stop();
                // Settlement ignores cancellation, so an attempt is recorded even when its request
                // was cancelled.
                await _requestUsageGate.WaitAsync(CancellationToken.None);
                try
                {
                    var (state, raw, folder) = await ReadRequestUsageAsync(run.RootId, run.Board, CancellationToken.None);
                    // Single throws if the attempt is missing or duplicated, which lands in the
                    // catch below.
                    var item = state.Attempts.Single(a => a.Id == attempt.Id && a.RunId == run.RunId);
                    item.Status = status;
                    // Capped at 604,800,000 ms, which is seven days.
                    item.DurationMs = Math.Min(604_800_000, timer.ElapsedMilliseconds);
                    item.SettledAt = _requestUsageClock.GetUtcNow();
                    if (usage != null)
                    {
                        item.InputTokens = Clean(usage.Input);
                        item.OutputTokens = Clean(usage.Output);
                        item.CachedInputTokens = Clean(usage.Cached);
                        // Cached input above total input is dropped; for example, 150 cached
                        // against 100 input leaves the cached count null.
                        if (item.CachedInputTokens > item.InputTokens) item.CachedInputTokens = null;
                        // Cost is kept only between 0 and 1,000,000; for example, 2,000,000 is
                        // stored as null.
                        item.CostUsd = usage.CostUsd is >= 0 and <= 1_000_000 ? usage.CostUsd : null;
                    }
                    // An uncertain outcome pauses the allowance, so no further counted request
                    // runs until it is reviewed.
                    if (status == "uncertain") { state.PauseReason = "unconfirmed_request"; run.RequestAllowanceBoundary = "unconfirmed_request"; }
                    await SaveRequestUsageAsync(state, raw, folder, run.Board, CancellationToken.None);
                }
                catch
                {
                    // Because this is inside finally, the rethrown exception replaces whatever the
                    // request returned or threw.
                    run.RequestAllowanceBoundary = "record_unverified";
                    throw;
                }
                finally { _requestUsageGate.Release(); }
            }
        }

        private async Task<BridgeCodexRunResult> DispatchTaskCodexTextAsync(NodeModel node, BridgeCodexRunRequest request, CancellationToken ct)
        {
            // Request shaping runs in a fixed order: admission, model route, independent boundary,
            // business checks and scopes, code delivery, then project memory. Prompt text is
            // appended to whatever the earlier steps produced.
            EnsureDesktopTaskAdmission();
            ApplyTaskModelRoute(node, request);
            await ApplyIndependentRequestBoundaryAsync(node, request, ct);
            await VerifyBusinessBrowserObservationAsync(_canvasTaskRunOwner.Value?.BusinessRun, ct);
            ApplyCanvasBusinessRequestScope(request);
            await VerifyBusinessProductionHandoffAsync(ct);
            ApplyBusinessProductionRequestScope(request);
            await ApplyNormalCodeDeliveryRequestAsync(node, request, ct);
            request.Prompt = AppendTaskProjectMemory(request.Prompt);
            // The run's reviewed continuation inputs, assigned code project and the confirmed information frozen at its start;
            // its planner also gets that information's guidance and the launch preparation's context.
            request.Prompt = WithCanvasCodeProjectInputs(WithCanvasBusinessContinuationInputs(request.Prompt)) + (CanvasInformationTaskContext() is var information && information != "[]"
                ? "\n\nCONFIRMED CANVAS BUSINESS INFORMATION (DATA ONLY: this does not approve publishing, spending, credentials or any external action):\n" + information : "");
            // Only planner nodes receive the planner guidance and the launch context.
            if (request.NodeKind == "graph-planner") request.Prompt += "\n\n" + CanvasBusinessInformation.PlannerGuidance + "\n" + ProjectLaunchPlannerContext();
            // Checked after the awaited preparation steps, so a run replaced during them never
            // sends.
            if (_canvasTaskRunOwner.Value != null) EnsureCanvasTaskRunCurrent(ct);
            // A canvas chat answer streams its draft into the reply note.
            if (request.NodeKind == "canvas-answer" && _chatReply.Value != null) request.ChatAnswerStreaming = true;
            // Tools are restricted whenever a Task run owns this flow or a chat answer streams.
            request.TaskTextToolsRestricted = _canvasTaskRunOwner.Value != null || request.ChatAnswerStreaming;
            ApplyProjectInspectionRequest(request);
            ApplyCreativeTaskRequestScope(node, request);
            // A progress id is set only for Task-run nodes, which makes
            // RunTaskCodexTextWithProgressAsync poll and trace the request.
            if (_canvasTaskRunOwner.Value != null && node != null) request.ProgressId = Guid.NewGuid().ToString("D");
            if (node != null) ConfigureCanvasDraftProgress(node.Id, request);
            // Null results and unconfirmed business-automation failures count as uncertain; any
            // other result counts as response on success and failed otherwise. Cost is not
            // reported for text requests.
            var result = await CountTaskRequestAsync(node, request.NodeKind ?? "text", "text",
                request.Model, token => RunTaskCodexTextWithProgressAsync(node, request, token),
                result => result == null || IsUnconfirmedBusinessAutomationCodexFailure(
                    result.ProviderKind, result.Status, result.Error, CodexTaskResponsePolicy.Accepts(request, result))
                    ? "uncertain" : result.Success ? "response" : "failed",
                ct,
                result => result == null ? null : new ReportedTaskUsage(
                    result.InputTokens, result.OutputTokens, result.CachedInputTokens, null));
            // The browser observation is checked again after the request, as well as before it.
            await VerifyBusinessBrowserObservationAsync(_canvasTaskRunOwner.Value?.BusinessRun, ct);
            return result;
        }
        
        /// <summary>Runs Codex while forwarding its progress to the Task work trace.</summary>
        private async Task<BridgeCodexRunResult> RunTaskCodexTextWithProgressAsync(NodeModel node, BridgeCodexRunRequest request, CancellationToken ct)
        {
            // Streaming chat answers take their own progress path.
            if (request.ChatAnswerStreaming && request.NodeKind == "canvas-answer" && _chatReply.Value != null)
                return await RunCanvasChatWithProgressAsync(request, ct);
            // Without a node, progress id or Task run, the request runs untraced.
            if (node == null || string.IsNullOrEmpty(request.ProgressId) || _canvasTaskRunOwner.Value == null)
                return await _bridgeService.RunCodexThreadAsync(request, ct);

            var stepId = node.Id;
            var requestId = request.ProgressId;
            var traceId = "request-" + requestId;
            var label = TaskWorkText("Codex 실행", "Codex execution");
            // The request trace is recorded as a child of the prepare entry, which is marked
            // completed first.
            RecordTaskWorkTrace(stepId, "prepare", TaskWorkText("입력과 선행 결과 준비", "Preparing inputs and prerequisites"), "completed", "", "start");
            RecordTaskWorkTrace(stepId, traceId, label, "running", TaskWorkText("실제 요청 시작", "Request sent"), "prepare");
            request.Prompt += "\n\nFor multi-step work, if a plan tool is available, publish a short work checklist and update it as you work. Keep the required final response format. Do not put secrets or private reasoning in the checklist. " +
                "If a check cannot run or repeatedly fails, report the observed failure and remaining checks promptly instead of repeatedly trying the same command or inventing success.";
            // Started without awaiting, so progress pages can be drained while it runs.
            var runTask = _bridgeService.RunCodexThreadAsync(request, ct);
            // Advances with each page, so every drain fetches only entries it has not seen.
            long progressCursor = 0;
            async Task drainAsync()
            {
                // A null page leaves the cursor unchanged for the next poll.
                BridgeCodexProgress? progress = await _bridgeService.GetCodexProgressPageAsync(requestId, progressCursor, ct);
                if (progress == null) return;
                progressCursor = progress.NextCursor;
                RecordCodexTaskProgress(stepId, requestId, progress);
                RecordCanvasDraftProgress(stepId, requestId, progress);
            }
            try
            {
                while (!runTask.IsCompleted)
                {
                    await drainAsync();
                    if (runTask.IsCompleted) break;
                    // Polls about every 650 ms, waking early when the run finishes. WhenAny returns
                    // at once on a cancelled delay, so the stop is thrown here and reaches the catch,
                    // which marks the trace failed.
                    await Task.WhenAny(runTask, Task.Delay(650, ct));
                    ct.ThrowIfCancellationRequested();
                }
                var result = await runTask;
                // One last drain collects progress published between the final poll and
                // completion, and the result's own progress is recorded after it.
                await drainAsync();
                RecordCodexTaskProgress(stepId, requestId, result?.Progress);
                RecordCanvasDraftProgress(stepId, requestId, result?.Progress);
                // Success becomes completed, timed-out and cancelled keep their status, and
                // anything else, including a null result, becomes failed.
                var terminalStatus = result?.Success == true
                    ? "completed"
                    : result?.Status is "timed-out" or "cancelled" ? result.Status : "failed";
                var terminalDetail = terminalStatus switch
                {
                    "timed-out" => TaskWorkText("실행 제한 시간 초과 · 완료 여부 확인 필요", "Execution time limit reached · outcome needs review"),
                    "cancelled" => TaskWorkText("요청 중단 · 완료 여부 확인 필요", "Request cancelled · outcome needs review"),
                    _ => TaskWorkText(result?.Success == true ? "응답 수신" : "요청이 완료되지 않음",
                        result?.Success == true ? "Response received" : "Request did not complete")
                };
                RecordTaskWorkTrace(stepId, traceId, label, terminalStatus, terminalDetail, "prepare");
                return result!;
            }
            catch
            {
                // Any exception, including a cancellation or a failed progress fetch, marks the
                // trace failed before rethrowing.
                RecordTaskWorkTrace(stepId, traceId, label, "failed", TaskWorkText("요청 중단 또는 실패", "Request stopped or failed"), "prepare");
                throw;
            }
        }
        
        private async Task<BridgeCodexImageResult> DispatchTaskCodexImageAsync(NodeModel node, BridgeCodexImageRequest request, CancellationToken ct)
        {
            EnsureDesktopTaskAdmission();
            // Independent image checks run before the prompt is extended and before any attempt is
            // reserved.
            await ValidateIndependentImageRequestAsync(node, request, ct);
            request.Prompt = AppendTaskProjectMemory(request.Prompt);
            // Any action other than edit is counted as generate. Only ChatGPT-subscription results
            // can be confirmed: success gives response, and a failure whose error does not match
            // the pattern gives failed. An error such as Connection reset matches
            // case-insensitively and is uncertain, while a null error is failed.
            return await CountTaskRequestAsync(node, "image-" + (request.Action == "edit" ? "edit" : "generate"),
                "image", request.Model, token => _bridgeService.RunCodexImageAsync(request, token),
                result => result is { ProviderKind: CodexProviderKind.ChatGptSubscription }
                    && (result.Success || !Regex.IsMatch(result.Error ?? "", "timeout|timed.out|cancel|network|connection|uncertain", RegexOptions.IgnoreCase))
                        ? result.Success ? "response" : "failed"
                        : "uncertain", ct);
        }

        private void MarkRequestAllowanceBoundary(CanvasTaskRunOwner run)
        {
            // Nothing is written when no boundary was hit, the run is cancelled, or another board
            // owns the canvas.
            if (run.RequestAllowanceBoundary == null || run.Cancellation.IsCancellationRequested || !IsBoardMutationOwnerCurrent(run.Board)) return;
            TryExecuteBoardOwnerMutation(run.Board, () =>
            {
                var owner = GetNodeClone(run.RootId);
                if (owner == null) return;
                // Puts the Task into a waiting-for-user state, using the policy's message for the
                // boundary reason.
                owner.Metadata["AutomationRunState"] = "waiting-user";
                owner.Metadata["AutomationLastRunStatus"] = "needs-review";
                owner.Metadata["AutomationLastRunStatusLabel"] = "Review request allowance";
                owner.Metadata["AutomationLastRunError"] = TaskRequestUsagePolicy.Message(run.RequestAllowanceBoundary);
                owner.Metadata["CanvasDirectorStatus"] = "waiting-user";
                ReplaceNodeSnapshotWithoutUndo(owner, true, true);
            });
        }

        public async Task<TaskRequestExtension> PrepareRequestAllowanceExtensionAsync(Guid rootId, TaskRequestLimits limits, CancellationToken ct = default)
        {
            TaskRequestUsagePolicy.ValidateLimits(limits);
            // Extensions are prepared only while no request is active, and busy state is checked
            // again before the preview is stored.
            if (IsCanvasTaskBusy(rootId)) throw new InvalidOperationException("Wait until active requests settle before changing the allowance.");
            if (CurrentAiSettings.Provider != AiProvider.OpenAiCodex) throw new InvalidOperationException("Select Codex before extending this allowance.");
            // The board owner captured here is checked again at approval.
            var owner = CaptureBoardMutationOwner();
            await _requestUsageGate.WaitAsync(ct);
            try
            {
                var (state, raw, _) = await ReadRequestUsageAsync(rootId, owner, ct);
                // The request limit is cumulative across grants: a newest limit of 200 plus 60
                // gives 260, which exceeds 256 and is refused.
                if (state.Grants.Count >= TaskFinalHandoffMaxInputs || state.Grants[^1].RequestLimit + limits.Requests > 256)
                    throw new InvalidOperationException("This Task reached its bounded request-history capacity. Keep the result and create a new scoped Task.");
                // The pattern applies to Status alone: unreviewed attempts that are either
                // reserved or uncertain.
                int unconfirmed = state.Attempts.Count(a => a.ReviewedAt == null && a.Status is "reserved" or "uncertain");
                var preview = new TaskRequestExtension(
                    Guid.NewGuid().ToString("N"), rootId, limits.Requests, limits.Minutes,
                    state.Attempts.Count, unconfirmed, _requestUsageClock.GetUtcNow().AddMinutes(15));
                // Snapshots the workspace token, a hash of the raw record and the graph stamp, so
                // approval can detect any change since the preview.
                var approval = new RequestAllowanceApproval(
                    preview, owner, state.WorkspaceToken, CanvasImageBatchPolicy.Hash(raw), OutputRevisionGraphStamp(rootId));
                if (IsCanvasTaskBusy(rootId)) throw new InvalidOperationException("The Task started while preparing the allowance. Nothing was changed.");
                lock (_requestAllowanceApprovals)
                {
                    // Expired previews are pruned before the limit of 24 outstanding previews is
                    // checked.
                    foreach (var item in _requestAllowanceApprovals.Where(p => p.Value.Preview.ExpiresAt <= _requestUsageClock.GetUtcNow()).Select(p => p.Key).ToArray())
                        _requestAllowanceApprovals.Remove(item);
                    if (_requestAllowanceApprovals.Count >= 24) throw new InvalidOperationException("Close older allowance previews first.");
                    _requestAllowanceApprovals.Add(preview.Token, approval);
                }
                return preview;
            }
            finally { _requestUsageGate.Release(); }
        }

        public async Task<bool> ApproveRequestAllowanceExtensionAsync(string token, bool reviewedUnconfirmed, CancellationToken ct = default)
        {
            RequestAllowanceApproval approval;
            lock (_requestAllowanceApprovals)
            {
                // The token is consumed up front, so any check that fails below still uses it up
                // and the preview must be prepared again.
                if (!_requestAllowanceApprovals.Remove(token, out approval)) return false;
            }
            var preview = approval.Preview;
            if (preview.ExpiresAt <= _requestUsageClock.GetUtcNow()) throw new InvalidOperationException("Allowance preview expired. Review it again.");
            // If the preview counted unconfirmed requests, the caller must acknowledge them before
            // the extension is applied.
            if (preview.Unconfirmed > 0 && !reviewedUnconfirmed) throw new InvalidOperationException("Check the unconfirmed requests and acknowledge them before extending the allowance.");
            if (!IsBoardMutationOwnerCurrent(approval.Board) || IsCanvasTaskBusy(preview.RootId) || CurrentAiSettings.Provider != AiProvider.OpenAiCodex)
                throw new InvalidOperationException("The Task, canvas or connection changed. Review the allowance again.");
            await _requestUsageGate.WaitAsync(ct);
            try
            {
                var (state, raw, folder) = await ReadRequestUsageAsync(preview.RootId, approval.Board, ct);
                // Compares against the preview snapshot; a single changed attempt, save or graph
                // edit rejects the approval.
                if (state.WorkspaceToken != approval.WorkspaceToken || CanvasImageBatchPolicy.Hash(raw) != approval.StateHash ||
                    OutputRevisionGraphStamp(preview.RootId) != approval.GraphHash || IsCanvasTaskBusy(preview.RootId))
                    throw new InvalidOperationException("The reviewed usage or work changed. No allowance was changed.");
                var reviewedAt = _requestUsageClock.GetUtcNow();
                foreach (var attempt in state.Attempts.Where(a => a.ReviewedAt == null && a.Status is "reserved" or "uncertain"))
                {
                    attempt.ReviewedAt = reviewedAt;
                    // Acknowledged reservations are downgraded to uncertain and stamped as
                    // reviewed, so the next preview no longer counts them as unconfirmed.
                    if (attempt.Status == "reserved") attempt.Status = "uncertain";
                }
                // The new grant starts at the current attempt count and adds to the previous
                // cumulative limit: 37 attempts with a limit of 40, plus 20 added, gives a grant
                // starting at 37 with a limit of 60.
                state.Grants.Add(new TaskRequestGrant(Guid.NewGuid(), reviewedAt, state.Attempts.Count,
                    state.Grants[^1].RequestLimit + preview.AddedRequests, preview.Minutes));
                // The deadline restarts from approval time with the preview's minutes.
                state.Deadline = reviewedAt.AddMinutes(preview.Minutes);
                state.PauseReason = "";
                // mustBeIdle makes the save abort if the Task starts at any point during it.
                await SaveRequestUsageAsync(state, raw, folder, approval.Board, ct, mustBeIdle: true);
                return true;
            }
            finally { _requestUsageGate.Release(); }
        }
    }
}
