/*
 * Builds fallback automation plans in the objective's language for when the execution route is not
 * ready. It keeps per-Task project memory as JSON in the root node's metadata under
 * "TaskProjectMemoryV1" and runs an approval flow for automatic prototype repair. Memory is seeded
 * once per root, recorded on the run owner, and compared again before each prompt, so any change
 * stops the request. For repair, PrepareTaskPrototypeAutoRepairAsync validates the prototype and
 * stores a consent under a fresh token. BindTaskPrototypeAutoRepairRequestAsync re-validates that
 * consent without consuming it, ties the reviewed browser request to it, and replaces the
 * browser-check ticket with an auto-repair scope.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Collections.Generic;
using ZalvoTo.Kernel;
using ZalvoTo.Core.Models;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Models;
using System.Threading.Tasks;
using Microsoft.JSInterop;
using Microsoft.Extensions.Logging;
using System.IO.Compression;
using UglyToad.PdfPig.DocumentLayoutAnalysis;
using System.Threading;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    /// <summary>
    /// Builds the "human-review" node that opens a readiness-limited plan. The caller's reason is
    /// placed between a localized lead sentence and a request to restore the setting or connection,
    /// so it should be a complete sentence with no leading or trailing spaces.
    /// </summary>
    private BusinessAutomationGraphNodePlan ReadinessReviewNode(
        string objective,
        string reason)
    {
        string lang = ResolveBusinessAutomationGraphFallbackLanguageCode(objective);
        // Any code other than "ko", "ja" or "zh" falls through to the English text.
        return lang switch
        {
            "ko" => new BusinessAutomationGraphNodePlan(
                "human-review",
                "실행 환경 확인",
                "현재 선택된 실행 환경으로는 필요한 작업을 바로 수행할 수 없습니다. " +
                reason +
                " 설정이나 연결을 복구한 뒤 계속할지 확인하세요. 이 단계 전에는 파일 변경이나 외부 행동을 완료했다고 처리하지 않습니다."),
            "ja" => new BusinessAutomationGraphNodePlan(
                "human-review",
                "実行環境を確認",
                "現在選択されている実行環境では必要な作業をすぐ実行できません。 " +
                reason +
                " 設定または接続を復旧してから続行を確認してください。"),
            "zh" => new BusinessAutomationGraphNodePlan(
                "human-review",
                "确认执行环境",
                "当前选择的执行环境暂时无法直接完成所需工作。 " +
                reason +
                " 请先恢复设置或连接，再确认是否继续。"),
            _ => new BusinessAutomationGraphNodePlan(
                "human-review",
                "Confirm execution readiness",
                "The currently selected execution route cannot perform the required work yet. " +
                reason +
                " Restore the reviewed setting or connection, then confirm before file-changing work continues."),
        };
    }

    /// <summary>
    /// Returns a three-step chain, review then create then output, so the plan prepares only what
    /// current inputs allow and reports blockers instead of claiming unavailable work.
    /// </summary>
    private BusinessAutomationGraphPlan ReadinessLimitedPlan(
        string objective,
        string reason)
    {
        string lang = ResolveBusinessAutomationGraphFallbackLanguageCode(objective);
        // In every language branch the review node is first, the create node second and the output
        // node third; the edges below depend on that order.
        List<BusinessAutomationGraphNodePlan> nodes = lang switch
        {
            "ko" =>
            [
                ReadinessReviewNode(objective, reason),
                new BusinessAutomationGraphNodePlan(
                    "create",
                    "가능한 준비물 작성",
                    "현재 사용할 수 없는 기능을 실행했다고 주장하지 말고, 주어진 정보만으로 다음 실행에 필요한 사양·체크리스트·입력 자료를 준비하세요."),
                new BusinessAutomationGraphNodePlan(
                    "output",
                    "준비 결과와 차단 요인",
                    "실제로 준비한 내용, 아직 수행되지 않은 작업, 필요한 연결 또는 승인 상태를 명확히 구분해 전달하세요."),
            ],
            "ja" =>
            [
                ReadinessReviewNode(objective, reason),
                new BusinessAutomationGraphNodePlan(
                    "create",
                    "実行前の資料を準備",
                    "利用できない機能を実行済みと主張せず、現在の入力だけで次の実行に必要な仕様・チェック項目を準備してください。"),
                new BusinessAutomationGraphNodePlan(
                    "output",
                    "準備結果と未完了事項",
                    "実際に準備した内容、未実行の作業、必要な接続や承認を分けて報告してください。"),
            ],
            "zh" =>
            [
                ReadinessReviewNode(objective, reason),
                new BusinessAutomationGraphNodePlan(
                    "create",
                    "准备可执行资料",
                    "不要声称已经使用当前不可用的功能；仅根据现有输入准备下一次执行所需的规格、检查项和材料。"),
                new BusinessAutomationGraphNodePlan(
                    "output",
                    "交付准备结果与阻塞项",
                    "明确区分已准备的内容、尚未执行的工作以及仍需的连接或批准。"),
            ],
            _ =>
            [
                ReadinessReviewNode(objective, reason),
                new BusinessAutomationGraphNodePlan(
                    "create",
                    "Prepare the executable brief",
                    "Do not claim unavailable tools were used. Prepare only the specifications, checks, and inputs that can be completed from the current supplied information."),
                new BusinessAutomationGraphNodePlan(
                    "output",
                    "Deliver preparation and blockers",
                    "Separate what was actually prepared from work that remains blocked, including the exact connection or approval still required."),
            ],
        };
        // Edges refer to nodes by list index, so 0→1 and 1→2 wire each node's "result" port into
        // the next node's "input" port. Reordering the list would silently rewire the plan.
        return new BusinessAutomationGraphPlan(
            nodes,
            [
                new BusinessAutomationGraphEdgePlan(0, "result", 1, "input"),
                new BusinessAutomationGraphEdgePlan(1, "result", 2, "input"),
            ]);
    }
    /// <summary>
    /// Yields null when the root is missing or has no memory key; otherwise the stored JSON is
    /// parsed against this root id.
    /// </summary>
    public TaskProjectMemorySnapshot? GetTaskProjectMemory(Guid rootId) =>
        GetNodeClone(rootId)?.Metadata.GetValueOrDefault("TaskProjectMemoryV1") is { } raw
            ? ProjectTaskMemory.ReadSnapshot(raw, rootId) : null;

    /// <summary>
    /// Records the root's current raw memory JSON on the run so AppendTaskProjectMemory can later
    /// detect changes with an ordinal comparison. The parsed snapshot is not kept.
    /// </summary>
    private void LoadTaskProjectMemoryForRun(CanvasTaskRunOwner run)
    {
        string? raw = GetNodeClone(run.RootId)?.Metadata.GetValueOrDefault("TaskProjectMemoryV1");
        if (raw is not null)
            ProjectTaskMemory.ReadSnapshot(raw, run.RootId);
        // A null value is stored deliberately; it means "no memory", and later prompts expect the
        // metadata to still be absent.
        run.ProjectMemoryJson = raw;
    }

    /// <summary>
    /// Does nothing unless a run owner exists, the Task provider is OpenAiCodex and a production
    /// workspace is set. Memory is seeded from the workspace only when the root has none; an
    /// existing value is reloaded but never replaced.
    /// </summary>
    private async Task CaptureTaskProjectMemoryAsync(Guid rootId, CancellationToken ct)
    {
        CanvasTaskRunOwner? run = _canvasTaskRunOwner.Value;
        if (run is null || CurrentTaskAiProvider != AiProvider.OpenAiCodex || string.IsNullOrWhiteSpace(run.ProductionWorkspace))
            return;
        NodeModel source = GetNodeClone(rootId)
            ?? throw new global::System.IO.IOException("The Task root disappeared before memory capture.");
        if (!source.Metadata.ContainsKey("TaskProjectMemoryV1"))
        {
            TaskProjectMemorySnapshot seed = await ReadProjectMemorySeedAsync(
                run.ProductionWorkspace, ct);
            // Checked after the seed read's await and before anything is written, so a run that
            // stopped meanwhile writes nothing.
            EnsureCanvasTaskRunCurrent(ct);
            // Rebinds the seed to this root before it is serialized.
            TaskProjectMemorySnapshot snapshot = seed with { RootId = rootId };
            string json = JsonSerializer.Serialize(snapshot, ProductionSpacePolicy.Json);
            // The serialized JSON is parsed with the workspace token before it is stored; if
            // parsing throws, no metadata is written.
            ProjectTaskMemory.ReadSnapshot(json, rootId, ProjectLaunchPolicy.WorkspaceToken(run.ProductionWorkspace));
            // The root is read again inside the board-owner mutation. If memory appeared there
            // since the first check, the method throws instead of overwriting it. A refused
            // mutation is reported as cancellation.
            if (!TryExecuteBoardOwnerMutation(run.Board, () =>
            {
                NodeModel capturedRoot = GetNodeClone(rootId)
                    ?? throw new global::System.IO.IOException("The original Task disappeared.");
                if (capturedRoot.Metadata.ContainsKey("TaskProjectMemoryV1"))
                    throw new global::System.IO.IOException("The Task's memory was changed during initial capture.");
                capturedRoot.Metadata["TaskProjectMemoryV1"] = json;
                ReplaceNodeSnapshotWithoutUndo(capturedRoot, false, true, true);
            }))
                throw new OperationCanceledException(ct);
        }
        // Runs for both the newly seeded and the already existing case, so the run's recorded JSON
        // matches what is stored now.
        LoadTaskProjectMemoryForRun(run);
        await CheckpointIndependentExecutionAsync(ct);
    }

    /// <summary>
    /// Appends the saved project brief to a prompt. Without a run the prompt is returned unchanged.
    /// </summary>
    private string AppendTaskProjectMemory(string prompt)
    {
        CanvasTaskRunOwner? run = _canvasTaskRunOwner.Value;
        if (run is null)
            return prompt;
        string? current = GetNodeClone(run.RootId)?.Metadata
            .GetValueOrDefault("TaskProjectMemoryV1");
        // Any difference from the JSON recorded at load time throws, including memory being added
        // or removed. Both sides null means no memory and the prompt passes through.
        if (!string.Equals(current, run.ProjectMemoryJson, StringComparison.Ordinal))
            throw new global::System.IO.IOException(
                "The Task's captured project memory changed. Review this Task before sending another request.");
        if (current is null)
            return prompt;
        // Saved memory is parsed against the open workspace's token, so a run without a workspace
        // cannot send it.
        if (string.IsNullOrWhiteSpace(run.ProductionWorkspace))
            throw new global::System.IO.IOException(
                "Open this Task's original folder before sending its saved project context.");
        TaskProjectMemorySnapshot snapshot = ProjectTaskMemory.ReadSnapshot(
            current, run.RootId, ProjectLaunchPolicy.WorkspaceToken(run.ProductionWorkspace));
        return prompt + ProjectTaskMemory.Brief(snapshot);
    }

    /// <summary>
    /// Writes a seed into a root that is being built, rebinding RootId to that root. The seed's own
    /// workspace token is used for the parse, and the metadata is assigned only after that parse
    /// returns.
    /// </summary>
    private static void SeedIndependentProjectMemory(
        NodeModel root, TaskProjectMemorySnapshot seed)
    {
        string json = JsonSerializer.Serialize(seed with { RootId = root.Id }, ProductionSpacePolicy.Json);
        ProjectTaskMemory.ReadSnapshot(json, root.Id, seed.WorkspaceToken);
        root.Metadata["TaskProjectMemoryV1"] = json;
    }

    /// <summary>
    /// Closes a pending repair review. Later Require or Bind calls with this token then fail.
    /// </summary>
    public void DiscardTaskPrototypeAutoRepair(string token)
    {
        lock (_prototypeAutoRepairConsents)
            _prototypeAutoRepairConsents.Remove(token);
    }

    /// <summary>
    /// Tokens that are not 32-digit "N"-format GUIDs are ignored without a JS call. Any failure of
    /// the interop call is swallowed.
    /// </summary>
    private async Task DiscardNativePrototypeRecheckAsync(string token)
    {
        if (!Guid.TryParseExact(token, "N", out _))
            return;
        try
        {
            await _jsRuntime.InvokeAsync<bool>(
                "velleLinDesktop.production.discardBrowserRecheck", token);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Accepts a request only if a ticket with its id is active and still has the same root and
    /// step. The ticket is updated with a copy whose Files and Steps are fresh arrays, so the
    /// stored request does not share the caller's arrays.
    /// </summary>
    private TaskBrowserRequest ReplaceBrowserCheckTicketRequest(TaskBrowserRequest request)
    {
        lock (_browserCheckTickets)
        {
            if (!_browserCheckTickets.TryGetValue(request.Id, out BrowserCheckTicket? ticket) ||
                ticket.Request.RootId != request.RootId ||
                ticket.Request.StepId != request.StepId)
                throw new global::System.IO.IOException("The reviewed browser request is no longer active.");
            TaskBrowserRequest copy = request with
            {
                Files = request.Files.ToArray(),
                Steps = request.Steps.ToArray(),
            };
            _browserCheckTickets[request.Id] = ticket with { Request = copy };
            return copy;
        }
    }

    /// <summary>
    /// Validates that the source is this candidate's completed, idle local business prototype in
    /// the current project. It then reserves a new target folder and stores a consent that Bind and
    /// Require check later. RequireBusinessReady is repeated after each await because board state
    /// can change while waiting.
    /// </summary>
    public async Task<TaskPrototypeAutoRepairPreview> PrepareTaskPrototypeAutoRepairAsync(
        TaskPrototypeBrowserInputs inputs,
        string actions,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (inputs.CandidateId == Guid.Empty)
            throw new InvalidOperationException("A business candidate is required for automatic prototype repair.");
        await VerifyTaskPrototypeBrowserInputsAsync(inputs, inputs.Entry, ct);
        // Approval needs at least one parsed browser step; blank or unparseable actions are
        // rejected.
        if (TaskBrowserChecks.ParseSteps(actions).Length == 0)
            throw new InvalidOperationException("Review browser checks before authorizing repair.");
        BoardMutationOwner owner = CaptureBoardMutationOwner();
        RequireBusinessReady(owner);
        NodeModel source = GetNodeClone(inputs.RootId)
            ?? throw new global::System.IO.IOException("The source prototype is missing.");
        CanvasBusinessProductionRun run = CanvasBusinessProductionPolicy.Read(source)
            ?? throw new global::System.IO.IOException("The source is not a local business prototype.");
        // A board owner with no BoardId is compared as Guid.Empty, so it matches only a run
        // recorded with an empty board id.
        if (run.CandidateId != inputs.CandidateId || run.BoardId != (owner.BoardId ?? Guid.Empty) ||
            CanvasTaskOutcomePolicy.State(source) != MediaGenerationStatusCompleted ||
            IsCanvasTaskBusy(source.Id))
            throw new global::System.IO.IOException("Automatic repair requires this candidate's completed, idle prototype.");
        string project = await BusinessWorkspaceAsync(ct);
        RequireBusinessReady(owner);
        // Projects are compared by workspace token, not by raw path text.
        if (ProjectLaunchPolicy.WorkspaceToken(project) != ProjectLaunchPolicy.WorkspaceToken(run.Project))
            throw new global::System.IO.IOException("The prototype belongs to a different project.");
        TaskCodeExecutorChoice executor = TaskCodeExecutorPolicy.Snapshot(CurrentAiSettings);
        // A Claude executor is rejected here, before the backend check or any folder reservation.
        if (executor.IsClaude)
            throw new InvalidOperationException(
                "One-shot automatic browser repair currently requires the Codex local worker. Claude command approvals remain a separate manual flow.");
        await RequireBusinessProductionBackendAsync(executor, ct);
        RequireBusinessReady(owner);
        Guid target = Guid.NewGuid();
        string directory = CanvasBusinessProductionPolicy.Directory(project, target);
        // The path must exist neither as a directory nor as a file, so repair never writes into
        // existing content.
        if (await _bridgeService.DirectoryExistsAsync(directory, ct) ||
            await _bridgeService.FileExistsAsync(directory, ct))
            throw new global::System.IO.IOException("The reserved automatic-repair folder already exists. Prepare again.");
        // The 6 becomes MaxRequests in the native auto-repair scope that Bind builds. The expiry
        // is the current UTC time plus MindCanvasAgentReportHeightSafety minutes.
        TaskPrototypeAutoRepairPreview preview = new(Guid.NewGuid().ToString("N"), inputs.RootId,
            inputs.CandidateId, target, directory, 6,
            PrototypeAutoRepairMinutes,
            DateTimeOffset.UtcNow.AddMinutes(MindCanvasAgentReportHeightSafety));
        // The consent stores stamps of the actions and production settings, plus the board owner
        // and project, so Require can detect drift after review.
        PrototypeAutoRepairConsent consent = new(preview, inputs, actions,
            TaskBrowserRepair.ActionsStamp(actions), BusinessProductionSettingsStamp(),
            owner, project, "", "");
        lock (_prototypeAutoRepairConsents)
        {
            // Expired reviews are pruned before the cap is checked, so only live reviews count
            // toward the limit of 8.
            foreach (string expired in _prototypeAutoRepairConsents.Where(x =>
                x.Value.View.ExpiresAt < DateTimeOffset.UtcNow).Select(x => x.Key).ToArray())
                _prototypeAutoRepairConsents.Remove(expired);
            if (_prototypeAutoRepairConsents.Count >= 8)
                throw new global::System.IO.IOException("Close older automatic-repair reviews first.");
            _prototypeAutoRepairConsents[preview.Token] = consent;
        }
        return preview;
    }

    /// <summary>
    /// Looks up a consent and checks that it is still valid. With consume set, the token is removed
    /// inside the lock before validation, so it is gone even if a later check throws.
    /// </summary>
    private async Task<PrototypeAutoRepairConsent> RequirePrototypeAutoRepairConsentAsync(
        string token, bool consume, CancellationToken ct)
    {
        PrototypeAutoRepairConsent consent;
        lock (_prototypeAutoRepairConsents)
        {
            if (!_prototypeAutoRepairConsents.TryGetValue(token, out consent!))
                throw new global::System.IO.IOException("Automatic-repair approval expired or was already used.");
            if (consume)
                _prototypeAutoRepairConsents.Remove(token);
        }
        TaskPrototypeAutoRepairPreview view = consent.View;
        ct.ThrowIfCancellationRequested();
        // The consent fails if it has expired, if the board owner is no longer current, or if the
        // production settings stamp has changed since review.
        if (view.ExpiresAt < DateTimeOffset.UtcNow || !IsBoardMutationOwnerCurrent(consent.Board) ||
            consent.SettingsStamp != BusinessProductionSettingsStamp())
            throw new global::System.IO.IOException("Automatic-repair approval expired or its Task/settings changed.");
        if (ProjectLaunchPolicy.WorkspaceToken(await BusinessWorkspaceAsync(ct)) !=
            ProjectLaunchPolicy.WorkspaceToken(consent.Project))
            throw new global::System.IO.IOException("The current project changed after automatic-repair review.");
        // Browser inputs are verified again and the stored action text is stamped again, so
        // changes made after approval are caught.
        await VerifyTaskPrototypeBrowserInputsAsync(consent.Inputs, consent.Inputs.Entry, ct);
        if (TaskBrowserRepair.ActionsStamp(consent.Actions) != consent.ActionsStamp)
            throw new global::System.IO.IOException("The approved browser actions changed.");
        return consent;
    }

    /// <summary>
    /// Binds a concrete browser request to an approved review without consuming the approval. Every
    /// field of the request must match the reviewed inputs. The request id and source hash are then
    /// recorded on the consent.
    /// </summary>
    public async Task<TaskBrowserRequest> BindTaskPrototypeAutoRepairRequestAsync(
        string token,
        TaskBrowserRequest request,
        CancellationToken ct = default)
    {
        PrototypeAutoRepairConsent current = await RequirePrototypeAutoRepairConsentAsync(token, false, ct);
        TaskPrototypeAutoRepairPreview preview = current.View;
        TaskPrototypeBrowserInputs inputs = current.Inputs;
        // Root and step ids are compared as "D"-format strings, directories by workspace token,
        // and entry and files ordinally; files must also be in the same order.
        if (request.RootId != inputs.RootId.ToString("D") || request.StepId != inputs.StepId.ToString("D") ||
            ProjectLaunchPolicy.WorkspaceToken(request.Directory) !=
                ProjectLaunchPolicy.WorkspaceToken(inputs.Directory) ||
            !string.Equals(request.Entry, inputs.Entry, StringComparison.Ordinal) ||
            !request.Files.SequenceEqual(inputs.Files, StringComparer.Ordinal) ||
            TaskBrowserRepair.ActionsStamp(JsonSerializer.Serialize(request.Steps, ProductionSpacePolicy.Json)) !=
                current.ActionsStamp ||
            !TaskBrowserChecks.Hash(request.ExpectedSourceHash))
            throw new global::System.IO.IOException("The browser request differs from the reviewed automatic-repair scope.");
        PrototypeAutoRepairConsent updated = current with
        {
            BrowserRequestId = request.Id,
            ExpectedSourceHash = request.ExpectedSourceHash,
        };
        // Checked again under the lock because the review may have been discarded or consumed
        // while this method was awaiting.
        lock (_prototypeAutoRepairConsents)
        {
            if (!_prototypeAutoRepairConsents.ContainsKey(token))
                throw new global::System.IO.IOException("Automatic-repair approval was closed.");
            _prototypeAutoRepairConsents[token] = updated;
        }
        // The ticket receives the auto-repair scope: target root, target folder, request limit and
        // minutes from the preview. The ticket must still be active for the same root and step.
        return ReplaceBrowserCheckTicketRequest(request with
        {
            AutoRepair = new TaskBrowserAutoRepairNativeScope(
                preview.TargetRootId.ToString("D"),
                preview.TargetDirectory,
                preview.MaxRequests,
                preview.Minutes),
        });
    }
}
