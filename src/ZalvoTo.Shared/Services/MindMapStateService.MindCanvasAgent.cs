using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Services.AgentCommands;
using ZalvoTo.Shared.System;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Mind-canvas agent cards: the card's metadata (mode, status, role, plan, console, result links),
/// the live runtime per card with its pause and stop marks, and the runner callbacks that move the
/// card through Running, Paused, Completed, Failed and Cancelled.
/// </summary>
public partial class MindMapStateService : IMindMapService
{
    /// <summary>A link the card shows under its results: what it is called and where it points.</summary>
    public sealed record MindCanvasAgentResultLink(string Title, string Target);

    private static readonly JsonSerializerOptions MindCanvasAgentJsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>The live runtime of each running card; at most one per card.</summary>
    private readonly ConcurrentDictionary<Guid, ExecutionAgentRuntimeHandle> _mindCanvasAgentRuntimes = new();
    /// <summary>Cards whose next cancellation is a pause, not a stop.</summary>
    private readonly ConcurrentDictionary<Guid, bool> _mindCanvasAgentPauseRequests = new();
    /// <summary>Cards whose next cancellation is a user stop.</summary>
    private readonly ConcurrentDictionary<Guid, bool> _mindCanvasAgentCancelRequests = new();

    // ---- card metadata ----

    private static AgentCommandMode GetMindCanvasAgentMode(NodeModel? node) =>
        Enum.TryParse(TryGetNodeMetadata(node, AgentCommandKeys.Mode), true, out AgentCommandMode mode) ? mode : AgentCommandMode.Auto;

    private static AgentCommandStatus GetMindCanvasAgentStatus(NodeModel? node) =>
        Enum.TryParse(TryGetNodeMetadata(node, AgentCommandKeys.Status), true, out AgentCommandStatus status) ? status : AgentCommandStatus.Draft;

    private static AgentRole GetMindCanvasAgentRequestedRole(NodeModel? node) =>
        Enum.TryParse(TryGetNodeMetadata(node, AgentCommandKeys.RequestedRole), true, out AgentRole role) ? role : AgentRole.Ceo;

    private static Guid? GetMindCanvasAgentLinkedMissionId(NodeModel? node) =>
        Guid.TryParse(TryGetNodeMetadata(node, AgentCommandKeys.LinkedMissionId), out var id) ? id : null;

    private static string GetMindCanvasAgentPlannerSummary(NodeModel? node) =>
        TryGetNodeMetadata(node, AgentCommandKeys.PlannerSummary) ?? string.Empty;

    private static IReadOnlyList<string> GetMindCanvasAgentPlanSteps(NodeModel? node) =>
        ReadStringListMetadata(node, AgentCommandKeys.PlanStepsJson);

    private static IReadOnlyList<string> GetMindCanvasAgentConsoleLogs(NodeModel? node) =>
        ReadStringListMetadata(node, AgentCommandKeys.ConsoleLogsJson);

    /// <summary>The work items stored as a JSON array of ids; entries that are not ids are skipped.</summary>
    private static IReadOnlyList<Guid> GetMindCanvasAgentLinkedWorkItemIds(NodeModel? node) =>
        ReadStringListMetadata(node, AgentCommandKeys.LinkedWorkItemIdsJson)
            .Select(raw => Guid.TryParse(raw, out var id) ? id : Guid.Empty).Where(id => id != Guid.Empty).ToList();

    private static DateTime? GetMindCanvasAgentLastExecutedAtUtc(NodeModel? node) =>
        DateTime.TryParse(TryGetNodeMetadata(node, AgentCommandKeys.LastExecutedAtUtc), null,
            global::System.Globalization.DateTimeStyles.RoundtripKind, out var last) ? last : null;

    /// <summary>The run id kept on the card, or null when none is stored.</summary>
    private static string? GetMindCanvasAgentExecutionRunId(NodeModel? node) =>
        string.IsNullOrWhiteSpace(TryGetNodeMetadata(node, AgentCommandKeys.ExecutionRunId)) ? null : TryGetNodeMetadata(node, AgentCommandKeys.ExecutionRunId);

    /// <summary>A JSON string array in the metadata; a missing or unreadable value is an empty list.</summary>
    private static IReadOnlyList<string> ReadStringListMetadata(NodeModel? node, string key)
    {
        var raw = TryGetNodeMetadata(node, key);
        if (string.IsNullOrWhiteSpace(raw)) return Array.Empty<string>();
        try
        {
            return (JsonSerializer.Deserialize<List<string?>>(raw, MindCanvasAgentJsonOptions) ?? new())
                .Where(item => !string.IsNullOrWhiteSpace(item)).Select(item => item!).ToList();
        }
        catch (JsonException) { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Writes the whole agent state of the card. A null mission or run time removes the stored
    /// value; the memo colour follows the status unless the user chose a colour.
    /// </summary>
    private static void ApplyMindCanvasAgentMetadata(
        NodeModel node,
        AgentCommandMode mode,
        AgentCommandStatus status,
        AgentRole requestedRole,
        string? plannerSummary,
        IEnumerable<string> planSteps,
        IEnumerable<string> plannedSkills,
        IEnumerable<string> plannedTools,
        IEnumerable<string> plannedConcepts,
        Guid? linkedMissionId,
        IEnumerable<Guid> linkedWorkItemIds,
        DateTime? lastExecutedAtUtc)
    {
        node.Metadata ??= new Dictionary<string, string>(StringComparer.Ordinal);
        node.Metadata[AgentCommandKeys.SemanticType] = AgentCommandKeys.MindCanvasSemanticTypeValue;
        if (string.IsNullOrWhiteSpace(TryGetNodeMetadata(node, AgentCommandKeys.AgentCommandId)))
            node.Metadata[AgentCommandKeys.AgentCommandId] = Guid.NewGuid().ToString("N");
        node.Metadata[AgentCommandKeys.Mode] = mode.ToString();
        node.Metadata[AgentCommandKeys.Status] = status.ToString();
        node.Metadata[AgentCommandKeys.RequestedRole] = requestedRole.ToString();
        node.Metadata[AgentCommandKeys.PlannerSummary] = plannerSummary ?? string.Empty;
        node.Metadata[AgentCommandKeys.PlanStepsJson] = JsonSerializer.Serialize(planSteps.ToList(), MindCanvasAgentJsonOptions);
        node.Metadata[AgentCommandKeys.PlannedSkillsJson] = JsonSerializer.Serialize(plannedSkills.ToList(), MindCanvasAgentJsonOptions);
        node.Metadata[AgentCommandKeys.PlannedToolsJson] = JsonSerializer.Serialize(plannedTools.ToList(), MindCanvasAgentJsonOptions);
        node.Metadata[AgentCommandKeys.PlannedConceptsJson] = JsonSerializer.Serialize(plannedConcepts.ToList(), MindCanvasAgentJsonOptions);
        node.Metadata[AgentCommandKeys.LinkedWorkItemIdsJson] = JsonSerializer.Serialize(linkedWorkItemIds.Select(id => id.ToString("D")).ToList(), MindCanvasAgentJsonOptions);
        if (linkedMissionId.HasValue) node.Metadata[AgentCommandKeys.LinkedMissionId] = linkedMissionId.Value.ToString("D");
        else node.Metadata.Remove(AgentCommandKeys.LinkedMissionId);
        if (lastExecutedAtUtc.HasValue) node.Metadata[AgentCommandKeys.LastExecutedAtUtc] = lastExecutedAtUtc.Value.ToUniversalTime().ToString("O");
        else node.Metadata.Remove(AgentCommandKeys.LastExecutedAtUtc);
        if (!node.Metadata.ContainsKey(MindCanvasAgentCustomColorMetadataKey))
        {
            node.Metadata["memoColor"] = status switch
            {
                AgentCommandStatus.Planned => mode == AgentCommandMode.Coding ? "violet" : "sky",
                AgentCommandStatus.Ready => "sky",
                AgentCommandStatus.Running or AgentCommandStatus.Paused => "amber",
                AgentCommandStatus.Completed => "mint",
                AgentCommandStatus.Failed or AgentCommandStatus.Cancelled => "rose",
                _ => "gray"
            };
        }
    }

    /// <summary>Keeps the newest <see cref="MindCanvasAgentConsoleLogLimit"/> lines.</summary>
    private static void WriteMindCanvasAgentConsoleLogs(NodeModel node, IEnumerable<string> logs)
    {
        var lines = logs.Where(line => !string.IsNullOrWhiteSpace(line)).ToList();
        if (lines.Count > MindCanvasAgentConsoleLogLimit) lines = lines.Skip(lines.Count - MindCanvasAgentConsoleLogLimit).ToList();
        node.Metadata ??= new Dictionary<string, string>(StringComparer.Ordinal);
        node.Metadata[AgentCommandKeys.ConsoleLogsJson] = JsonSerializer.Serialize(lines, MindCanvasAgentJsonOptions);
    }

    private static void WriteMindCanvasAgentResultLinks(NodeModel node, IEnumerable<MindCanvasAgentResultLink> links)
    {
        node.Metadata ??= new Dictionary<string, string>(StringComparer.Ordinal);
        node.Metadata[AgentCommandKeys.ResultLinksJson] = JsonSerializer.Serialize(links.ToList(), MindCanvasAgentJsonOptions);
    }

    /// <summary>A console line stamped with the local time, e.g. "[14:02:11] 실행 시작".</summary>
    private static string FormatMindCanvasAgentConsoleLine(string text) =>
        $"[{DateTime.Now:HH:mm:ss}] {(text ?? string.Empty).Trim()}";

    /// <summary>One line of at most maxLength characters, ending in "…" when cut.</summary>
    private static string SummarizeMindCanvasAgentText(string? text, int maxLength)
    {
        var line = string.Join(' ', (text ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return line.Length <= maxLength ? line : line[..Math.Max(0, maxLength - 1)] + "…";
    }

    /// <summary>More plan steps allow more iterations: three per step, between 10 and 30.</summary>
    private static int GetMindCanvasAgentRecommendedMaxIterations(NodeModel node) =>
        Math.Clamp(GetMindCanvasAgentPlanSteps(node).Count * 3, 10, 30);

    // ---- card updates ----

    /// <summary>
    /// Changes the card without an undo entry (run progress is not a user edit). Without
    /// forceOriginSnapshot an unchanged card is not written and false is returned.
    /// </summary>
    private bool UpdateMindCanvasAgentNodeTransient(Guid nodeId, Action<NodeModel> apply, bool forceOriginSnapshot = false)
    {
        NodeModel after;
        lock (_lock)
        {
            var node = GetNodeLocked(nodeId);
            if (!IsMindCanvasAgentNode(node)) return false;
            after = node!.Clone();
            apply(after);
            after.IsLoading = false;
            after.UpdatedAt = DateTime.UtcNow;
            if (!forceOriginSnapshot && NodeSnapshotsEquivalent(node, after)) return false;
        }
        ReplaceNodeSnapshotWithoutUndo(after, true, true, false);
        return true;
    }

    /// <summary>Adds one stamped line to the card console; realtime asks the canvas to redraw at once.</summary>
    private void AppendMindCanvasAgentConsoleLog(Guid nodeId, string text, bool realtime = false)
    {
        if (!UpdateMindCanvasAgentNodeTransient(nodeId, node =>
                WriteMindCanvasAgentConsoleLogs(node, GetMindCanvasAgentConsoleLogs(node).Append(FormatMindCanvasAgentConsoleLine(text)))))
            return;
        if (realtime) OnNodeStatesImmediateSyncRequested?.Invoke(new[] { nodeId });
    }

    /// <summary>Sets the card to a status, keeping its plan, and logs the line.</summary>
    private void SetMindCanvasAgentRunStatus(Guid nodeId, AgentCommandStatus status, string consoleLine, DateTime? lastExecutedAtUtc)
    {
        UpdateMindCanvasAgentNodeTransient(nodeId, node =>
        {
            ApplyMindCanvasAgentMetadata(node, GetMindCanvasAgentMode(node), status, GetMindCanvasAgentRequestedRole(node),
                GetMindCanvasAgentPlannerSummary(node), GetMindCanvasAgentPlanSteps(node),
                ReadStringListMetadata(node, AgentCommandKeys.PlannedSkillsJson), ReadStringListMetadata(node, AgentCommandKeys.PlannedToolsJson),
                ReadStringListMetadata(node, AgentCommandKeys.PlannedConceptsJson), GetMindCanvasAgentLinkedMissionId(node),
                GetMindCanvasAgentLinkedWorkItemIds(node), lastExecutedAtUtc ?? GetMindCanvasAgentLastExecutedAtUtc(node));
            WriteMindCanvasAgentConsoleLogs(node, GetMindCanvasAgentConsoleLogs(node).Append(FormatMindCanvasAgentConsoleLine(consoleLine)));
        }, forceOriginSnapshot: true);
        OnNodeStatesImmediateSyncRequested?.Invoke(new[] { nodeId });
    }

    private void ApplyMindCanvasAgentCancelledState(Guid nodeId, string message) =>
        SetMindCanvasAgentRunStatus(nodeId, AgentCommandStatus.Cancelled, message, null);

    /// <summary>Removes the card's separate plan note; returns its id, or null when there was none.</summary>
    private Guid? RemoveMindCanvasAgentPlanNote(Guid nodeId)
    {
        Guid? noteId;
        lock (_lock)
        {
            var agent = GetNodeLocked(nodeId);
            noteId = Guid.TryParse(TryGetNodeMetadata(agent, AgentCommandKeys.LinkedPlanNoteNodeId), out var id) ? id : null;
            // Only a note that names this card as its owner is removed.
            if (noteId.HasValue && TryGetNodeMetadata(GetNodeLocked(noteId.Value), AgentCommandKeys.PlanOwnerNodeId) is { } owner &&
                !string.Equals(owner, nodeId.ToString("D"), StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(owner, nodeId.ToString("N"), StringComparison.OrdinalIgnoreCase))
                noteId = null;
            if (noteId.HasValue && GetNodeLocked(noteId.Value) is null) noteId = null;
        }
        UpdateMindCanvasAgentNode(nodeId, node => node.Metadata.Remove(AgentCommandKeys.LinkedPlanNoteNodeId), "Remove mind-canvas agent plan note");
        if (noteId.HasValue) DeleteNode(noteId.Value);
        return noteId;
    }

    /// <summary>Removes the execution report notes that this card owns.</summary>
    private void RemoveMindCanvasAgentExecutionNotes(Guid nodeId)
    {
        List<Guid> reports;
        lock (_lock)
        {
            reports = _allNodes.Where(node => node.Id != nodeId &&
                    (string.Equals(TryGetNodeMetadata(node, AgentCommandKeys.ExecutionReportOwnerNodeId), nodeId.ToString("D"), StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(TryGetNodeMetadata(node, AgentCommandKeys.ExecutionReportOwnerNodeId), nodeId.ToString("N"), StringComparison.OrdinalIgnoreCase)))
                .Select(node => node.Id).ToList();
        }
        if (reports.Count > 0) DeleteNodes(reports);
    }

    // ---- runtime and its pause/stop marks ----

    private bool TryGetMindCanvasAgentRuntime(Guid nodeId, out ExecutionAgentRuntimeHandle? handle) =>
        _mindCanvasAgentRuntimes.TryGetValue(nodeId, out handle);

    private void TrackMindCanvasAgentRuntime(Guid nodeId, ExecutionAgentRuntimeHandle handle) =>
        _mindCanvasAgentRuntimes[nodeId] = handle;

    /// <summary>Forgets and disposes the runtime, unless a newer runtime already took the card.</summary>
    private async Task ReleaseMindCanvasAgentRuntimeAsync(Guid nodeId, ExecutionAgentRuntimeHandle handle)
    {
        _mindCanvasAgentRuntimes.TryRemove(new KeyValuePair<Guid, ExecutionAgentRuntimeHandle>(nodeId, handle));
        try { await handle.DisposeAsync(); }
        catch (Exception ex) { await LogToConsole($"[MindCanvasAgent] Runtime release failed for node {nodeId}: {ex.Message}"); }
    }

    private void MarkMindCanvasAgentPauseRequested(Guid nodeId) => _mindCanvasAgentPauseRequests[nodeId] = true;
    private void ClearMindCanvasAgentPauseState(Guid nodeId) => _mindCanvasAgentPauseRequests.TryRemove(nodeId, out _);
    private void MarkMindCanvasAgentCancelRequested(Guid nodeId) => _mindCanvasAgentCancelRequests[nodeId] = true;
    private void ClearMindCanvasAgentCancelState(Guid nodeId) => _mindCanvasAgentCancelRequests.TryRemove(nodeId, out _);

    /// <summary>The runner profile of the role, from the role catalog; with no catalog nothing is restricted.</summary>
    private AgentRuntimeProfile BuildMindCanvasAgentRuntimeProfile(AgentRole role) =>
        (_serviceProvider.GetService(typeof(RoleCatalogService)) as RoleCatalogService)?.GetRuntimeProfile(role) ?? AgentRuntimeProfile.AllowAll();

    /// <summary>Each card works in its own folder, e.g. development/mind-canvas-agents/researcher-1a2b3c4d.</summary>
    private static string BuildMindCanvasAgentWorkspacePath(Guid nodeId, AgentRole role) =>
        $"development/mind-canvas-agents/{role.ToString().ToLowerInvariant()}-{nodeId.ToString("N")[..8]}";

    /// <summary>
    /// Scouts the canvas around the card: the text of the code notes linked to it, of its parent and of
    /// its child nodes, so the runner starts with what the board already holds. Null when the
    /// card stands alone.
    /// </summary>
    private Task<string?> BuildMindCanvasAgentParallelScoutBriefAsync(Guid nodeId, NodeModel node, AgentRole role,
        AgentRuntimeProfile profile, string workspacePath, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var linked = ReadStringListMetadata(node, AgentCommandKeys.LinkedCodeNoteNodeIdsJson)
            .Select(raw => Guid.TryParse(raw, out var id) ? id : Guid.Empty).Where(id => id != Guid.Empty).ToHashSet();
        var sources = new List<string>();
        lock (_lock)
        {
            if (node.ParentId is { } parentId) linked.Add(parentId);
            foreach (var child in _allNodes.Where(other => other.ParentId == nodeId)) linked.Add(child.Id);
            foreach (var id in linked)
            {
                var other = GetNodeLocked(id);
                if (other is null || IsMindCanvasAgentNode(other) || string.IsNullOrWhiteSpace(other.Response)) continue;
                sources.Add($"- {SummarizeMindCanvasAgentText(other.Prompt ?? other.ContentType, 80)}: {SummarizeMindCanvasAgentText(other.Response, 600)}");
            }
        }
        return Task.FromResult(sources.Count == 0 ? null : "Canvas context (" + role + ", workspace " + workspacePath + "):\n" + string.Join("\n", sources.Take(8)));
    }

    /// <summary>The runner's goal: objective, constraints, the planned steps, then the scout brief.</summary>
    private static string BuildMindCanvasAgentGoal(NodeModel node, string? scoutBrief)
    {
        var goal = new StringBuilder((node.Response ?? string.Empty).Trim());
        var constraints = (TryGetNodeMetadata(node, AgentCommandKeys.Constraints) ?? string.Empty).Trim();
        if (constraints.Length > 0) goal.Append("\n\nConstraints:\n").Append(constraints);
        var steps = GetMindCanvasAgentPlanSteps(node);
        if (steps.Count > 0) goal.Append("\n\nPlan:\n").Append(string.Join("\n", steps.Select((step, index) => $"{index + 1}. {step}")));
        if (!string.IsNullOrWhiteSpace(scoutBrief)) goal.Append("\n\n").Append(scoutBrief.Trim());
        return goal.ToString();
    }

    // ---- runner callbacks ----

    private void OnMindCanvasAgentStepStarted(Guid nodeId, AgentStep step) =>
        AppendMindCanvasAgentConsoleLog(nodeId, $"step {step.StepNumber} 시작 · {step.ActionDisplayName}", realtime: true);

    private void OnMindCanvasAgentStepCompleted(Guid nodeId, AgentStep step) =>
        AppendMindCanvasAgentConsoleLog(nodeId, string.IsNullOrWhiteSpace(step.Error)
            ? $"step {step.StepNumber} 완료 · {SummarizeMindCanvasAgentText(step.Observation, 180)}"
            : $"step {step.StepNumber} 오류 · {SummarizeMindCanvasAgentText(step.Error, 180)}", realtime: true);

    private void OnMindCanvasAgentApprovalRequired(Guid nodeId, AgentStep step) =>
        AppendMindCanvasAgentConsoleLog(nodeId, $"승인 필요 · step {step.StepNumber} · {step.ActionDisplayName}", realtime: true);

    /// <summary>A run that ends after a pause or stop request ends as Paused or Cancelled, not Completed.</summary>
    private void OnMindCanvasAgentCompleted(Guid nodeId, AgentInstance agent)
    {
        if (FinishMindCanvasAgentInterruption(nodeId)) return;
        var answer = agent.Steps.LastOrDefault(step => !string.IsNullOrWhiteSpace(step.Observation))?.Observation;
        SetMindCanvasAgentRunStatus(nodeId, AgentCommandStatus.Completed,
            "완료 · " + (string.IsNullOrWhiteSpace(answer) ? $"step {agent.Steps.Count}개" : SummarizeMindCanvasAgentText(answer, 180)), DateTime.UtcNow);
        _ = LogToConsole($"[MindCanvasAgent] Node {nodeId} completed after {agent.Steps.Count} steps.");
    }

    private void OnMindCanvasAgentFailed(Guid nodeId, string? error)
    {
        if (FinishMindCanvasAgentInterruption(nodeId)) return;
        SetMindCanvasAgentRunStatus(nodeId, AgentCommandStatus.Failed, "실패 · " + SummarizeMindCanvasAgentText(error, 180), DateTime.UtcNow);
        _ = LogToConsole($"[MindCanvasAgent] Node {nodeId} failed: {error}");
    }

    /// <summary>Applies a pending stop (first) or pause to the card and clears the mark; false when none was pending.</summary>
    private bool FinishMindCanvasAgentInterruption(Guid nodeId)
    {
        if (_mindCanvasAgentCancelRequests.TryRemove(nodeId, out _))
        {
            ClearMindCanvasAgentPauseState(nodeId);
            ApplyMindCanvasAgentCancelledState(nodeId, "중지됨 · 사용자 요청으로 실행을 멈췄습니다.");
            return true;
        }
        if (_mindCanvasAgentPauseRequests.TryRemove(nodeId, out _))
        {
            SetMindCanvasAgentRunStatus(nodeId, AgentCommandStatus.Paused, "일시정지됨 · 재개하면 이어서 실행합니다.", null);
            return true;
        }
        return false;
    }

    /// <summary>Starts the next pass when the completed card asks for one (AgentCommandContinuationPending).</summary>
    private async Task ContinueMindCanvasAgentIfNeededAsync(Guid nodeId)
    {
        var node = GetMindCanvasAgentNodeClone(nodeId);
        if (node is null || GetMindCanvasAgentStatus(node) != AgentCommandStatus.Completed ||
            !bool.TryParse(TryGetNodeMetadata(node, AgentCommandKeys.ContinuationPending), out var pending) || !pending)
            return;
        UpdateMindCanvasAgentNodeTransient(nodeId, current => current.Metadata.Remove(AgentCommandKeys.ContinuationPending));
        await ContinueMindCanvasAgentNodeAsync(nodeId);
    }

    // ---- node edits (Cryptids.cs) ----

    /// <summary>Raised with the node after a user edit of its text (notes and memos excepted).</summary>
    public event Action<NodeModel>? OnNodeUpdated;

    /// <summary>Asks the views to redraw the live context shown for the nodes.</summary>
    private Task BroadcastLiveContextDebugInfo()
    {
        NotifyStateChanged();
        return Task.CompletedTask;
    }

    /// <summary>Marks the open board as changed and restarts the auto-save timer, with no undo entry or redraw.</summary>
    private void TriggerAutoSaveTimer()
    {
        lock (_lock) MarkBoardMutatedLocked(DirtyChangeKind.Layout);
        ScheduleAutoSave();
    }

    private CancellationTokenSource? _autoSaveCts;

    /// <summary>
    /// Saves the open board once its changes have rested for AutoSaveMovementDebounceMs and the
    /// canvas has been idle for AutoSaveIdleGraceWindow; a newer change restarts the wait.
    /// </summary>
    private void ScheduleAutoSave()
    {
        if (_independentTextRunner) return;
        var cts = new CancellationTokenSource();
        Interlocked.Exchange(ref _autoSaveCts, cts)?.Cancel();
        _ = AutoSaveWhenIdleAsync(cts.Token);
    }

    private async Task AutoSaveWhenIdleAsync(CancellationToken ct)
    {
        try
        {
            do await Task.Delay(AutoSaveMovementDebounceMs, ct);
            while (_isDragging || DateTime.UtcNow - _lastTransientInteractionUtc < AutoSaveIdleGraceWindow);
            bool changed;
            lock (_lock) changed = CurrentBoardIdLocked() != null && (_hasContentChanges || _hasLayoutChanges);
            if (changed) await SaveBoardCoreAsync(persistTrigger: BoardPersistTrigger.AutoSave, requireCommittedCurrentBoard: true);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Console.WriteLine("[AutoSave] " + ex.Message); }
    }

    /// <summary>
    /// After a memo edit: the token count (estimated as one per three characters when no token
    /// service exists or the text is 10,000 characters or longer) and the cached context text.
    /// </summary>
    private async Task RefreshNodeDerivedStateAsync(Guid nodeId, string title, string content)
    {
        try
        {
            var count = content.Length / 3;
            if (_tokenService != null && content.Length < 10000) count = await _tokenService.CountTokensAsync(content);
            lock (_lock)
            {
                var node = GetNodeLocked(nodeId);
                if (node is null || !string.Equals(node.Response ?? string.Empty, content, StringComparison.Ordinal)) return;
                node.TokenCount = count;
                node.CachedContextString = content.Length < 10000
                    ? $"\n<Node id='{(string.IsNullOrEmpty(title) ? "Note" : title)}'>\n{content}\n</Node>\n"
                    : string.Empty;
            }
            await BroadcastLiveContextDebugInfo();
        }
        catch (Exception ex) { Console.WriteLine("[Background] Token/Context update failed: " + ex.Message); }
    }

    /// <summary>Equal when the two snapshots serialize alike, ignoring IsLoading and UpdatedAt.</summary>
    private static bool NodeSnapshotsEquivalent(NodeModel before, NodeModel after)
    {
        var left = before.Clone();
        var right = after.Clone();
        left.IsLoading = right.IsLoading = false;
        left.UpdatedAt = right.UpdatedAt = default;
        return string.Equals(JsonSerializer.Serialize(left, MindCanvasAgentJsonOptions), JsonSerializer.Serialize(right, MindCanvasAgentJsonOptions), StringComparison.Ordinal);
    }

    // ---- workflow kind inference (Cryptids.cs InferBusinessAutomationIntent) ----

    /// <summary>A catalog template other than the generic ai-task (unknown keys resolve to ai-task).</summary>
    private static bool IsExplicitBusinessAutomationTemplateKind(string? kind) =>
        NormalizeBusinessAutomationKind(kind) is not ("ai-task" or "automation");

    private static bool LooksLikeBusinessAutomationReviewTask(string? text) => ContainsAnyTerm(text,
        "human review", "approve", "approval", "sign off", "sign-off", "confirm with", "ask me", "my review",
        "검토 요청", "승인", "확인받", "사람이 검토", "결재");

    private static bool LooksLikeBusinessAutomationVideoTask(string? text) => ContainsAnyTerm(text,
        "video", "clip", "animation", "footage", "영상", "동영상", "비디오", "애니메이션");

    private static bool LooksLikeBusinessAutomationImageTask(string? text) => ContainsAnyTerm(text,
        "image", "picture", "illustration", "logo", "poster", "thumbnail", "banner", "photo",
        "이미지", "그림", "일러스트", "로고", "포스터", "썸네일", "배너", "사진");

    private static bool LooksLikeBusinessAutomationFinalOutputTask(string? text) => ContainsAnyTerm(text,
        "final output", "final result", "deliver the final", "final report", "최종 결과", "최종 산출물", "최종 보고", "최종본");

    private static bool LooksLikeBusinessAutomationCreateTask(string? text) => ContainsAnyTerm(text,
        "write", "draft", "create", "compose", "generate", "design", "plan ", "작성", "만들", "초안", "생성", "기획", "디자인");

    private static bool LooksLikeBusinessAutomationAnalyzeTask(string? text) => ContainsAnyTerm(text,
        "analyze", "analyse", "analysis", "evaluate", "assess", "review the", "breakdown", "분석", "평가", "진단", "검토");

    // ---- delegated step team (TaskSubagents.cs, .SubagentSession.cs) ----

    /// <summary>What a delegated step was asked: the service, the step node, its instruction and full prompt, the caller's token.</summary>
    private sealed class TaskSubagentRequest
    {
        public MindMapStateService service = null!;
        public NodeModel node = null!;
        public string instruction = "";
        public string prompt = "";
        public CancellationToken ct;
    }

    /// <summary>
    /// One step's team while it runs: its saved state, the task root, the production workspace and
    /// the board that owns the run. Checkpoints are serialized through saveGate; owned is the run's
    /// own cancellation, linked to the caller's token.
    /// </summary>
    private sealed partial class TaskSubagentSession
    {
        public TaskSubagentRequest request = null!;
        public TaskSubagentState state = null!;
        public Guid root;
        public string inputHash = "";
        public string decisionContext = "";
        public string workspace = "";
        public BoardMutationOwner board;
        public SemaphoreSlim saveGate = null!;
        public CancellationTokenSource owned = null!;
        public TaskSubagentRun run = null!;
        /// <summary>Requests per worker and request text, so the repeat of an unusable answer is told so.</summary>
        private readonly Dictionary<(Guid, string), int> attempts = new();

        private NodeModel taskNode => request.node;
        private CancellationToken runCancellation => request.ct;
        private CancellationToken token => run.token;
        private MindMapStateService service => request.service;

        /// <summary>Stops when the token is cancelled or the board that started the run is no longer current.</summary>
        internal void ThrowIfStopped(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            if (!service.IsBoardMutationOwnerCurrent(board)) throw new OperationCanceledException("The original canvas is no longer active.", ct);
        }

        private void EnsureSessionActive(CancellationToken ct) => ThrowIfStopped(ct);
        internal Task PersistAsync(CancellationToken ct) => SaveTaskSubagentsAsync(ct);
        private Task SaveSessionStateAsync(CancellationToken ct) => PersistAsync(ct);
        /// <summary>Re-checks every saved agent file against its recorded hash before the results are combined.</summary>
        internal Task SyncAsync(CancellationToken ct) => VerifyAgentFilesAsync(ct);

        /// <summary>A worker may start once every agent it waits for has completed.</summary>
        private bool IsReadyToStart(TaskSubagent agent)
        {
            lock (state)
                return agent.After.All(key => state.Agents.Any(other => other.Key == key && other.Status == MediaGenerationStatusCompleted));
        }

        /// <summary>A worker completed in an earlier run keeps its saved result and is not asked again.</summary>
        private Task RunActivityAsync(TaskSubagent agent) =>
            agent.Status == MediaGenerationStatusCompleted ? Task.CompletedTask : run.RunSubagentAsync(agent);

        /// <summary>One bounded text request for a worker (or, without an activity, for the combining reviewer).</summary>
        private Task<string> RequestTaskTextAsync(Guid workerId, string role, Guid rootId, Guid stepId, string nodeType, string title,
            string request, string nonce, bool allowSplit, bool readOnly, Guid parentId, TaskSubagent? activity)
        {
            int attempt;
            lock (attempts) attempts[(workerId, request)] = attempt = attempts.GetValueOrDefault((workerId, request)) + 1;
            return new TaskSubagentWorkerCall
            {
                activity = activity, workerId = workerId, title = title, request = request, nonce = nonce,
                allowSplit = allowSplit, role = role, attempt = attempt, run = run
            }.AttemptAsync();
        }

        // The service members the team code calls.
        private IBridgeService _bridgeService => service._bridgeService;
        private Task<string> RequireTaskFilesWorkspaceAsync(Guid rootId, CancellationToken ct, string? expected = null) => service.RequireTaskFilesWorkspaceAsync(rootId, ct, expected);
        private bool TryExecuteBoardOwnerMutation(BoardMutationOwner owner, Action mutation) => service.TryExecuteBoardOwnerMutation(owner, mutation);
        private NodeModel? GetNodeClone(Guid id) => service.GetNodeClone(id);
        private void ReplaceNodeSnapshotWithoutUndo(NodeModel node, bool raiseChangeEvent, bool markBoardDirty, bool clearSelection) => service.ReplaceNodeSnapshotWithoutUndo(node, raiseChangeEvent, markBoardDirty, clearSelection);
        private Task<byte[]> VerifyTaskFileAsync(TaskProducedFile file, string folder, CancellationToken ct) => service.VerifyTaskFileAsync(file, folder, ct);
        private Task<T> WithTaskWorkSlotAsync<T>(Guid rootId, Func<Task<T>> work, CancellationToken ct) => service.WithTaskWorkSlotAsync(rootId, work, ct);
        private Task LogToConsole(string message) => service.LogToConsole(message);
        private bool RecordTaskWorkTrace(Guid stepId, string id, string title, string status, string detail, string parentId, string kind, bool notify, string startedAtUtc, string updatedAtUtc)
            => service.RecordTaskWorkTrace(stepId, id, title, status, detail, parentId, kind, notify, startedAtUtc, updatedAtUtc);
        private string TaskWorkText(string korean, string english) => service.TaskWorkText(korean, english);
        private Task WriteNewTaskBytesAsync(Guid rootId, string folder, string relativePath, byte[] bytes, CancellationToken ct) => service.WriteNewTaskBytesAsync(rootId, folder, relativePath, bytes, ct);
        private IReadOnlyList<ProductionWorkTraceNode> CaptureTaskWorkerTrace(Guid workerId, string settledStatus) => service.CaptureTaskWorkerTrace(workerId, settledStatus);
    }

    /// <summary>The workers of one session, run under the session's own token.</summary>
    private sealed partial class TaskSubagentRun
    {
        public TaskSubagentSession session = null!;
        public CancellationToken token;

        /// <summary>Runs the agents as their prerequisites complete; ones that can never start end blocked.</summary>
        private Task RunSubagentsAsync(IReadOnlyList<TaskSubagent> agents) => session.RunAgentsAsReadyAsync(agents);

        /// <summary>A usable answer for the worker, with one bounded retry.</summary>
        private Task<string> ExecuteChildAsync(Guid workerId, string role, string title, string request, string nonce, bool allowSplit, TaskSubagent? activity)
            => session.RequestUsableTextAsync(workerId, role, title, request, nonce, allowSplit, activity!);

        /// <summary>Saves the worker's result file and marks it completed.</summary>
        private Task CompleteSubagentAsync(TaskSubagent activity, string text) => session.SaveAgentResultAsync(activity, text);
    }
}
