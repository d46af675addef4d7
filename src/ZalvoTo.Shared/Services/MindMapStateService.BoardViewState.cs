using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.JSInterop;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;
using ZalvoTo.Shared.Services.AgentCommands;
using ZalvoTo.Shared.Services.UndoRedo.Commands;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Members that the storage, production-output, correction, recovery, business-copy,
/// independent-task, mind-canvas agent plan and tab-switch pieces call: reachability of generated
/// steps, correction links, agent plan steps and plan notes, verified production files, batch
/// image requests and reads, the business copy, and the view state kept when a board is left.
/// </summary>
public partial class MindMapStateService : IMindMapService
{
    // ---- independent local production (.IndependentScope.cs) ----

    /// <summary>The normalized kind of a generated step ("execute", "validate", "output", ...).</summary>
    private static string ObjectiveStep(NodeModel node) =>
        NormalizeBusinessAutomationKind(node.Metadata.GetValueOrDefault("AutomationInferredKind")
                                        ?? node.Metadata.GetValueOrDefault("AutomationNodeKind"));

    /// <summary>True when a path of flow edges leads from the node to any of the targets.</summary>
    private static bool Reaches(IReadOnlyList<BusinessAutomationEdge> edges, Guid from, IReadOnlyList<NodeModel> targets)
    {
        var goals = targets.Select(t => t.Id.ToString("D")).ToHashSet(StringComparer.Ordinal);
        var start = from.ToString("D");
        var seen = new HashSet<string>(StringComparer.Ordinal) { start };
        var queue = new Queue<string>();
        queue.Enqueue(start);
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            foreach (var edge in edges.Where(e => string.Equals(e.SourceNodeId, current, StringComparison.Ordinal)))
            {
                if (goals.Contains(edge.TargetNodeId)) return true;
                if (seen.Add(edge.TargetNodeId)) queue.Enqueue(edge.TargetNodeId);
            }
        }
        return false;
    }

    // ---- validation correction (.CorrectionCreation.cs) ----

    /// <summary>Links a step's result to the next step's input; a link that cannot be made stops the correction.</summary>
    private void AddProductionBusinessAutomationEdge(Guid from, Guid to)
    {
        if (CreateBusinessAutomationEdge(from, "result", to, "input", out var error) is null)
            throw new IOException(error);
    }

    // ---- task recovery (.RecoveryPreview.cs) ----

    /// <summary>The state of a step whose run was stopped.</summary>
    private const string MediaGenerationStatusCanceled = "cancelled";

    // ---- business prototype sources (AutomationGoal.cs) ----

    /// <summary>
    /// The most prototype source that one save reads, in bytes; one file may use half of it, the
    /// 20,000,000-byte ceiling that saved Task files are verified against.
    /// </summary>
    private const int TaskPrototypeMaxTotalBytes = 40_000_000;

    // ---- reviewed code correction (.CodeCorrection.cs) ----

    /// <summary>The revise step's instruction for a reviewed correction of failed local code work.</summary>
    private const string CodeCorrectionInstruction =
        "Correct the existing local implementation only where the failed check recorded a concrete unmet condition. " +
        "Keep the original goal, the approved work and unrelated files. Edit the actual project files in the recorded work folder, " +
        "run the relevant local checks, and report the observed commands and every remaining defect. Do not weaken tests or criteria.";

    // ---- mind-canvas agent plan (.GraphGeneration.cs) ----

    /// <summary>
    /// The plan steps shown on the card: read the objective, take in the operator's feedback, the
    /// work the mode and the planned tools call for, then the final report.
    /// </summary>
    private static List<string> BuildMindCanvasAgentPlanSteps(
        string objective,
        string operatorFeedback,
        AgentCommandMode mode,
        AgentRole requestedRole,
        IReadOnlyList<string> plannedSkills,
        IReadOnlyList<string> plannedTools,
        IReadOnlyList<string> plannedConcepts)
    {
        var steps = new List<string> { $"목표 확인 · {requestedRole}: {SummarizeMindCanvasAgentText(objective, 120)}" };
        if (!string.IsNullOrWhiteSpace(operatorFeedback))
            steps.Add($"운영자 피드백 반영: {SummarizeMindCanvasAgentText(operatorFeedback, 120)}");
        if (mode == AgentCommandMode.Coding)
        {
            steps.Add("Code Note로 변경 설계 정리");
            steps.Add("설계에 따라 코드 구현");
            steps.Add("테스트와 검증 실행");
        }
        if (plannedTools.Contains("Web.Search"))
            steps.Add(plannedConcepts.Contains("two-source-gate") ? "근거 자료 검색 · 최소 2개 출처 확인" : "근거 자료 검색");
        if (plannedTools.Contains("Web.FetchPage") || plannedTools.Contains("Browser.Actionbook"))
            steps.Add("출처 페이지 열람과 핵심 내용 추출");
        if (plannedTools.Contains("ExecuteShell"))
            steps.Add("명령 실행과 결과 로그 점검");
        if (plannedTools.Contains("ReadFile"))
            steps.Add("관련 파일 확인");
        if (plannedSkills.Contains("code-note-sync"))
            steps.Add("Code Note와 구현 결과 동기화");
        steps.Add(plannedTools.Contains("FinalAnswer") ? "최종 결과 정리 및 보고" : "결과 보고");
        return steps;
    }

    /// <summary>
    /// Writes the card's plan into its own plan note beside the card: the note it already links is
    /// updated, otherwise a new note is added and linked. Null when the card is gone.
    /// </summary>
    private NodeModel? UpsertMindCanvasAgentPlanNote(Guid nodeId, NodeModel agent)
    {
        var steps = GetMindCanvasAgentPlanSteps(agent);
        var body = new StringBuilder();
        var summary = GetMindCanvasAgentPlannerSummary(agent);
        if (summary.Length > 0) body.AppendLine(summary).AppendLine();
        for (var i = 0; i < steps.Count; i++) body.AppendLine($"{i + 1}. {steps[i]}");
        var title = $"{(string.IsNullOrWhiteSpace(agent.Prompt) ? "Agent" : agent.Prompt.Trim())} · Plan";
        var ownerKey = nodeId.ToString("D");

        NodeModel? before = null;
        lock (_lock)
        {
            if (GetNodeLocked(nodeId) is null) return null;
            if (Guid.TryParse(TryGetNodeMetadata(agent, AgentCommandKeys.LinkedPlanNoteNodeId), out var linked) &&
                GetNodeLocked(linked) is { } existing &&
                string.Equals(TryGetNodeMetadata(existing, AgentCommandKeys.PlanOwnerNodeId), ownerKey, StringComparison.OrdinalIgnoreCase))
                before = existing.Clone();
        }
        if (before is not null)
        {
            var after = before.Clone();
            after.Prompt = title;
            after.Response = body.ToString().TrimEnd();
            after.UpdatedAt = DateTime.UtcNow;
            if (!NodeSnapshotsEquivalent(before, after))
                _undoRedo.ExecuteCommand(new UpdateNodeSnapshotCommand(this, before, after, "Update mind-canvas agent plan note"));
            return GetNodeClone(before.Id);
        }

        var layout = new MindCanvasAgentPlanNoteLayout(
            NumberOrZero(agent.PositionX) + Math.Max(1, agent.Width) + 40,
            NumberOrZero(agent.PositionY),
            agent.PositionZ,
            AgentCommandService.DefaultNodeWidth,
            Math.Max(AgentCommandService.DefaultNodeHeight, 120 + steps.Count * 28));
        var now = DateTime.UtcNow;
        var note = new NodeModel
        {
            ContentType = "memo",
            Prompt = title,
            Response = body.ToString().TrimEnd(),
            PositionX = layout.X,
            PositionY = layout.Y,
            PositionZ = layout.Z,
            Width = layout.Width,
            Height = layout.Height,
            CreatedAt = now,
            UpdatedAt = now,
            Metadata = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                [AgentCommandKeys.PlanOwnerNodeId] = ownerKey,
                ["memoColor"] = "sky"
            }
        };
        AddNodesSyncWithUndo([note], "Add mind-canvas agent plan note");
        UpdateMindCanvasAgentNode(nodeId, node => node.Metadata[AgentCommandKeys.LinkedPlanNoteNodeId] = note.Id.ToString("D"),
            "Link mind-canvas agent plan note");
        return GetNodeClone(note.Id);
    }

    // ---- business copy (.BusinessExpansion.cs) ----

    /// <summary>
    /// Copies a saved business Canvas into a new Canvas: the target folder is planned, the copied
    /// board (presentation only, no live work) and its files are written with a recovery record,
    /// the board is saved, and only then is the copy marked complete. A copy that stops before the
    /// end stays "awaiting-board" and is finished by ResumeCanvasBusinessCopyAsync.
    /// </summary>
    private async Task<CanvasBusinessCopyResult> DuplicateCanvasBusinessCoreAsync(ICanvasWorkspaceBridge folders,
        ICanvasBusinessCopyBridge copier, ICanvasBusinessCopyRecoveryBridge snapshots, Guid sourceId, string title, CancellationToken ct)
    {
        var storage = _projectStorageSelectionService ?? throw new IOException("Business duplication requires the local Workspace storage.");
        var sourceFolder = await folders.ReadCanvasWorkspaceAsync(sourceId, ct)
            ?? throw new IOException("The original Canvas has no saved local Workspace.");
        var source = await storage.LoadBoardAsync(ProjectStorageMode.LocalWorkspace, sourceId)
            ?? throw new IOException("The original Canvas could not be read. No business copy was started.");
        var target = await snapshots.PlanCanvasBusinessCopyAsync(sourceFolder, Guid.NewGuid(), title, ct);
        var board = CanvasBusinessCopyPolicy.Copy(source, sourceFolder, target, title);
        var result = await snapshots.CopyCanvasBusinessSnapshotAsync(sourceFolder, target, board, ct);
        await storage.SaveBoardAsync(ProjectStorageMode.LocalWorkspace, board);
        result.Folder = await copier.CompleteCanvasBusinessCopyAsync(result.Folder, ct);
        return result;
    }

    // ---- production outputs (.LaunchRecords.cs) ----

    /// <summary>
    /// Writes the Task's production outputs (the copied results, workflow data, README and
    /// manifest) into its output folder now, for the open board.
    /// </summary>
    public Task SaveTaskProductionOutputsAsync(Guid rootId, CancellationToken ct = default) =>
        WriteProductionFilesAsync(rootId, CaptureBoardMutationOwner(), null, ct);

    /// <summary>Raised when the production files of a Task were written again.</summary>
    public event Action? MindMapGenerationChanged;

    /// <summary>
    /// Writes a production file through the bridge and reads it back; anything but the same text
    /// stops the export.
    /// </summary>
    private async Task WriteVerifiedProductionFileAsync(string path, string content, CancellationToken ct = default)
    {
        var folder = path[..path.LastIndexOf('/')];
        if (!await _bridgeService.CreateDirectoryAsync(folder, ct) ||
            !await _bridgeService.WriteFileAsync(path, content, ct) ||
            await _bridgeService.ReadFileAsync(path, ct) != content)
            throw new IOException("A production file could not be verified: " + path[(path.LastIndexOf('/') + 1)..]);
    }

    /// <summary>
    /// Shows a notice on the Task root (the snapshot shows it through ProductionSaveNotice). Runs
    /// inside a board mutation.
    /// </summary>
    private void CreateNotification(string title, string message, string color, Guid nodeId)
    {
        var node = GetNodeLocked(nodeId);
        if (node is null) return;
        var after = node.Clone();
        after.Metadata[ProductionSpacePolicy.SaveNoticeKey] = string.IsNullOrWhiteSpace(message) ? title : $"{title}: {message}";
        after.UpdatedAt = DateTime.UtcNow;
        ReplaceNodeSnapshotWithoutUndo(after, true, true);
        _ = LogToConsole($"[Production] {title}: {message}");
    }

    // ---- board view state kept when a board is left (.MixedImages.cs) ----

    /// <summary>The camera and cursor as the canvas script reports them.</summary>
    private sealed class CameraStateDto
    {
        public double x { get; set; }
        public double y { get; set; }
        public double z { get; set; }
        public double cursorX { get; set; }
        public double cursorY { get; set; }
    }

    private readonly record struct BoardViewState(double X, double Y, double Z, double CursorX, double CursorY);

    /// <summary>The last view saved for each board, to tell whether a view-only save is needed.</summary>
    private readonly Dictionary<Guid, BoardViewState> _persistedBoardViews = new();

    /// <summary>
    /// Keeps the view of the open board as the loaded view, so a later failed camera read falls
    /// back to it. The selection travels with the board's cached nodes.
    /// </summary>
    private void CacheBoardViewState(Guid boardId, double x, double y, double z, double cursorX, double cursorY, Guid? selectedNodeId)
    {
        if (CurrentBoardId != boardId) return;
        LastLoadedCameraX = x;
        LastLoadedCameraY = y;
        LastLoadedCameraZ = z;
        LastLoadedCursorX = cursorX;
        LastLoadedCursorY = cursorY;
    }

    /// <summary>The thumbnail the open board or its cached snapshot has; null when none is known.</summary>
    private string? GetKnownProjectThumbnailUrl(Guid boardId)
    {
        lock (_lock)
        {
            if (_mindBoard.Id == boardId && !string.IsNullOrWhiteSpace(_mindBoard.ThumbnailUrl)) return _mindBoard.ThumbnailUrl;
            return _boardCache.TryGetValue(boardId, out var cached) && !string.IsNullOrWhiteSpace(cached.ThumbnailUrl) ? cached.ThumbnailUrl : null;
        }
    }

    /// <summary>
    /// The full snapshot to save when the open board is left with unsaved content or layout; null
    /// when nothing changed since the last save. Runs under the lock.
    /// </summary>
    private TabExitBoardPersistenceRequest? CaptureTabExitBoardPersistenceRequest(Guid boardId, string? title,
        double x, double y, double z, double cursorX, double cursorY, string? bookmarks)
    {
        lock (_lock)
        {
            if (_mindBoard.Id != boardId || (!_hasContentChanges && !_hasLayoutChanges)) return null;
            var nodes = _allNodes.Select(n => n.Clone()).ToList();
            return new TabExitBoardPersistenceRequest(boardId, title ?? _mindBoard.Title, x, y, z, cursorX, cursorY, bookmarks,
                _mindBoard.ThumbnailUrl, _hasContentChanges, _hasLayoutChanges, nodes, nodes, nodes, Array.Empty<Guid>(),
                nodes.Select(n => new NodeLayoutModel { NodeId = n.Id, PositionX = n.PositionX, PositionY = n.PositionY, PositionZ = n.PositionZ, Width = n.Width, Height = n.Height }).ToList());
        }
    }

    /// <summary>True when the view moved since it was last saved (or loaded) for the board.</summary>
    private bool HasMeaningfulViewStateChange(Guid boardId, double x, double y, double z, double cursorX, double cursorY)
    {
        var saved = _persistedBoardViews.TryGetValue(boardId, out var view)
            ? view
            : new BoardViewState(LastLoadedCameraX, LastLoadedCameraY, LastLoadedCameraZ, LastLoadedCursorX, LastLoadedCursorY);
        return Math.Abs(saved.X - x) > 0.5 || Math.Abs(saved.Y - y) > 0.5 || Math.Abs(saved.Z - z) > 0.001 ||
               Math.Abs(saved.CursorX - cursorX) > 0.5 || Math.Abs(saved.CursorY - cursorY) > 0.5;
    }

    /// <summary>
    /// Saves the snapshot taken when the board was left, after the saves already queued for it. A
    /// failure is logged; the board stays in its cached snapshot.
    /// </summary>
    private async Task PersistTabExitBoardSnapshotBestEffortAsync(TabExitBoardPersistenceRequest request)
    {
        try
        {
            await EnqueueBoardPersistenceAsync(request.BoardId, async () =>
            {
                // The board keeps everything else it holds (cycles, metadata, sync state): the open
                // board's own snapshot, or the stored board once another board is open.
                BoardModel? board;
                lock (_lock) board = _mindBoard.Id == request.BoardId ? SnapshotBoardLocked() : null;
                board ??= await LoadBoardFromStorageAsync(request.BoardId)
                          ?? throw new IOException("The left board is no longer stored.");
                board.Title = request.Title;
                board.ThumbnailUrl = request.ThumbnailUrl ?? board.ThumbnailUrl;
                board.Nodes = request.PersistableNodes.Select(n => n.Clone()).ToList();
                board.LastCameraX = request.CameraX;
                board.LastCameraY = request.CameraY;
                board.LastCameraZ = request.CameraZ;
                board.LastCursorX = request.CursorX;
                board.LastCursorY = request.CursorY;
                board.CameraBookmarks = request.CameraBookmarks;
                board.UpdatedAt = DateTime.UtcNow;
                await WriteBoardToStorageAsync(board, null);
                return true;
            }, requireCurrentBoard: false);
            _persistedBoardViews[request.BoardId] = new BoardViewState(request.CameraX, request.CameraY, request.CameraZ, request.CursorX, request.CursorY);
        }
        catch (Exception ex)
        {
            await LogToConsole($"[TabSwitch] Saving {request.BoardId:D} on leave failed: {ex.Message}");
        }
    }

    /// <summary>Saves only the camera and cursor of a board; a failure is logged.</summary>
    private async Task PersistBoardViewStateToDatabaseAsync(Guid boardId, double x, double y, double z, double cursorX, double cursorY)
    {
        try
        {
            if (_projectStorageSelectionService != null)
                await _projectStorageSelectionService.UpdateBoardViewStateAsync(
                    await _projectStorageSelectionService.GetCurrentModeAsync(), boardId, x, y, z, cursorX, cursorY);
            else
                await RequireDatabase().UpdateBoardViewStateAsync(boardId, x, y, z, cursorX, cursorY);
            _persistedBoardViews[boardId] = new BoardViewState(x, y, z, cursorX, cursorY);
        }
        catch (Exception ex)
        {
            await LogToConsole($"[TabSwitch] Saving the view of {boardId:D} failed: {ex.Message}");
        }
    }

    // ---- image batch production (Storage.cs) ----

    /// <summary>
    /// Reads a batch image back from the project's assets folder (where the generated PNG was
    /// saved), after checking that the batch's project folder is still open; null when the file
    /// is missing.
    /// </summary>
    private async Task<byte[]?> ReadStoredImageBatchBytesAsync(CanvasImageBatch state, string assetPath, CancellationToken ct)
    {
        await RequireImageBatchWorkspaceAsync(state, ct);
        var workspace = await _bridgeService.GetWorkspaceAsync(ct);
        var assets = workspace?.AssetsPath?.Replace('\\', '/').TrimEnd('/') ?? "";
        if (assets.Length == 0 || !assetPath.StartsWith("assets/", StringComparison.Ordinal)) return null;
        var path = assets + "/" + assetPath["assets/".Length..];
        if (!await _bridgeService.FileExistsAsync(path, ct)) return null;
        return await _bridgeService.ReadFileBytesAsync(path, ct);
    }

    /// <summary>
    /// The results of the earlier analysis and human-review steps this workflow step runs after,
    /// one "title: result" block each; "(none)" when there are none.
    /// </summary>
    private static string CanvasTaskFlowInputs(CanvasImageBatch state, CanvasTaskFlowStep step)
    {
        var inputs = step.After
            .Select(id => state.Flow?.Steps.FirstOrDefault(s => s.Id == id))
            .Where(s => s is { Kind: "analyze" or "human-review" } && !string.IsNullOrWhiteSpace(s.Result))
            .Select(s => $"{s!.Title}: {s.Result}")
            .ToArray();
        return inputs.Length == 0 ? "(none)" : ProductionSpacePolicy.Clip(string.Join("\n", inputs), 16000);
    }

    /// <summary>
    /// Sends one batch image request to the Task's provider: Codex through the bridge, otherwise
    /// VelleLin AI (a Codex request from it switches to Codex). Failures come back as a result.
    /// </summary>
    private async Task<CodexImageGenerationResult> RunProductionImageAsync(Guid rootId, CanvasImageBatch state,
        CanvasImageBatchItem item, string prompt, string size, IReadOnlyList<CodexImageReference> references, CancellationToken ct)
    {
        RequireUsageProvider();
        var root = GetNodeClone(rootId) ?? throw new OperationCanceledException(ct);
        Task<CodexImageGenerationResult> RunCodexAsync() =>
            CodexSdkImageRunner.RunAsync(prompt, _bridgeService, state.Workspace, state.Model, size, state.Quality, ct, references,
                references.Count > 0 ? "edit" : "generate", (request, token) => DispatchTaskCodexImageAsync(root, request, token));
        if (CurrentTaskAiProvider == AiProvider.OpenAiCodex) return await RunCodexAsync();
        if (_calsaVex is null) return new(false, Array.Empty<byte>(), "VelleLin AI is not available. Nothing was sent.", null);
        try
        {
            JsonElement response = await _calsaVex.ExecuteAsync(
                new
                {
                    kind = "image",
                    model = "vellelin/image",
                    prompt,
                    size = "auto",
                    images = references.Select(r => BuildImageDataUrl(r.ImageBytes, r.MimeType)).ToArray()
                },
                ManagedScope(rootId), "image", ct, attemptId: item.AttemptId,
                onRequestCreated: id => RecordManagedRequest(_canvasTaskRunOwner.Value?.Board, rootId, id));
            var data = JsonSerializer.Deserialize<ImageRouterImageGenerationResponse>(response)?.Data?.FirstOrDefault();
            if (data is null) return new(false, Array.Empty<byte>(), "The provider returned no image.", null);
            var (bytes, _) = await ReadImageRouterImageAsync(data, "png", ct);
            return new(true, bytes, null, null);
        }
        catch (UseCodexRequestedException)
        {
            EnsureCanvasTaskRunCurrent(ct);
            if (_canvasTaskRunOwner.Value is { } run) run.Provider = AiProvider.OpenAiCodex;
            return await RunCodexAsync();
        }
    }
}
