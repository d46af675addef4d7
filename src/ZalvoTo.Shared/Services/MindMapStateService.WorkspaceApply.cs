using System.Text.Json;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;
using ZalvoTo.Shared.Services.Layout;
using ZalvoTo.Shared.Services.UndoRedo.Commands;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    /// <summary>
    /// Applies a planned link. An "agent-input" link records the target (the information card) on
    /// the source question, where the question reads its linked card.
    /// </summary>
    private void ApplyTopologyPlan(CanvasTopologyPlan plan)
    {
        if (plan.Kind != "agent-input") throw new InvalidOperationException("This link kind is not supported.");
        var source = GetNodeClone(plan.SourceId) ?? throw new InvalidOperationException("The linked node was removed.");
        if (GetNodeClone(plan.TargetId) is null) throw new InvalidOperationException("The linked node was removed.");
        source.Metadata[CanvasBusinessInformation.LinkKey] = plan.TargetId.ToString("D");
        ReplaceNodeSnapshotWithoutUndo(source, true, true);
    }

    /// <summary>
    /// A media step outside a Task has no Task folder to hold a paid result, so its prompt is
    /// prepared from the instruction and upstream material and left for review; nothing is sent.
    /// </summary>
    private Task<BusinessAutomationExecutionResult> ExecuteBusinessAutomationMediaPromptAsync(NodeModel node, string kind, string instruction, IReadOnlyList<string> inbound, IReadOnlyList<BusinessAutomationContextSource> context, DateTime ranAt, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var prompt = $"{kind} request for \"{node.Prompt}\"\nInstructions:\n{instruction}\nCompleted upstream material:\n{FormatBusinessAutomationInputs(inbound, 0, 6)}\nSelected context:\n"
            + string.Join("\n", context.OrderBy(c => c.NodeId).Select(c => c.NodeId + ":" + c.Excerpt));
        return Task.FromResult(BuildBusinessAutomationExecutionResult(prompt, "needs-review", "Review media prompt", "media-prompt", context.Count, false, false, "", ["HumanReview.Gate"], "", prompt));
    }

    /// <summary>
    /// Copies one reference image into the video step's folder and records it on the state. The
    /// bytes must be a PNG, JPEG or WebP matching the given type; the same bytes are kept once.
    /// </summary>
    private async Task AddTaskVideoReferenceAsync(TaskVideoState state, string workspace, byte[] bytes, string mime, string name, CancellationToken ct)
    {
        if (bytes.Length is < 1 or > 5_500_000 || SniffImageMime(bytes) != mime) throw new InvalidOperationException("Use PNG, JPEG or WebP video references of at most 5.5 MB.");
        var hash = CanvasImageBatchPolicy.Hash(bytes);
        var id = "video-ref-" + hash[..16];
        if (state.References.Any(r => r.File.Id == id)) return;
        if (state.References.Count >= 4) throw new InvalidOperationException("Use up to four video reference images.");
        var extension = mime switch { "image/png" => ".png", "image/jpeg" => ".jpg", _ => ".webp" };
        var relative = TaskProducedFiles.RootFolder(state.RootId) + $"/video-{state.StepId:N}/reference-{hash[..16]}{extension}";
        await WriteNewTaskBytesAsync(state.RootId, workspace, relative, bytes, ct);
        state.References.Add(new TaskVideoReference(new TaskProducedFile(id, state.RootId, state.StepId, Guid.Empty, "image", ProductionSpacePolicy.Clip(name, 120), relative, hash, bytes.Length), mime));
    }

    private static string? SniffImageMime(byte[] bytes) =>
        bytes.Length >= 8 && bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }) ? "image/png"
        : bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF ? "image/jpeg"
        : bytes.Length >= 12 && global::System.Text.Encoding.ASCII.GetString(bytes, 0, 4) == "RIFF" && global::System.Text.Encoding.ASCII.GetString(bytes, 8, 4) == "WEBP" ? "image/webp"
        : null;

    /// <summary>
    /// The image nodes among the ids, in the given order, each with where its bytes are read:
    /// a project file path, or the data/web URL the node shows.
    /// </summary>
    private SelectedMediaContext BuildSelectedMediaContext(IEnumerable<Guid> nodeIds)
    {
        var assets = new List<SelectedMediaAsset>();
        foreach (var id in (nodeIds ?? []).Where(id => id != Guid.Empty).Distinct())
        {
            if (GetNodeClone(id) is not { ContentType: "image" } node) continue;
            var source = node.Metadata.GetValueOrDefault("OriginalPath") is { Length: > 0 } original ? original : node.Response ?? "";
            var isUrl = source.StartsWith("data:", StringComparison.Ordinal) || source.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || source.StartsWith("http://", StringComparison.OrdinalIgnoreCase);
            if (source.Length == 0) continue;
            var extension = Path.GetExtension(isUrl ? "" : source).ToLowerInvariant();
            assets.Add(new SelectedMediaAsset
            {
                NodeId = node.Id,
                StoragePath = isUrl ? null : source,
                DisplayUrl = isUrl ? source : node.Response ?? "",
                MimeType = extension switch { ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".webp" => "image/webp", _ => "application/octet-stream" }
            });
        }
        return new SelectedMediaContext { SelectedImages = assets };
    }

    /// <summary>Reads a selected image's bytes and its type, taken from the bytes when they show it.</summary>
    private async Task<(byte[] Bytes, string MimeType)> ResolveSelectedMediaBytesAsync(SelectedMediaAsset asset, CancellationToken ct)
    {
        byte[] bytes;
        if (!string.IsNullOrEmpty(asset.StoragePath))
        {
            if (_bridgeService is null) throw new InvalidOperationException("Open the project folder before using this image.");
            bytes = await _bridgeService.ReadFileBytesAsync(asset.StoragePath, ct) ?? throw new InvalidOperationException("The selected image could not be read.");
        }
        else if (asset.DisplayUrl.StartsWith("data:", StringComparison.Ordinal) && asset.DisplayUrl.IndexOf(";base64,", StringComparison.Ordinal) is > 0 and var marker)
            bytes = Convert.FromBase64String(asset.DisplayUrl[(marker + 8)..]);
        else if (Uri.TryCreate(asset.DisplayUrl, UriKind.Absolute, out var url) && (url.Scheme == Uri.UriSchemeHttps || url.Scheme == Uri.UriSchemeHttp))
            bytes = await _httpClient.GetByteArrayAsync(url, ct);
        else throw new InvalidOperationException("The selected image has no readable source.");
        if (bytes.Length == 0) throw new InvalidOperationException("The selected image is empty.");
        return (bytes, SniffImageMime(bytes) ?? asset.MimeType);
    }

    /// <summary>True while the video step's inputs still give the stamp taken earlier.</summary>
    private bool CanvasTaskSourceStampMatches(Guid root, Guid step, bool includeResponse, string stamp)
    {
        try { return VideoSourceStamp(root, step, includeResponse) == stamp; }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>Refuses a video quote once the board or the step's inputs changed after it was asked for.</summary>
    private void EnsureVideoQuoteCurrent(Guid root, Guid step, BoardMutationOwner board, string stamp)
    {
        if (!IsBoardMutationOwnerCurrent(board) || !CanvasTaskSourceStampMatches(root, step, true, stamp))
            throw new InvalidOperationException("The video step or its references changed while the quote was prepared. No request was sent.");
    }

    /// <summary>Waits while a board open or switch is still bringing its board in.</summary>
    private async Task WaitForBoardInitialLoadAsync()
    {
        while (CurrentBoardLoadTargetId is not null) await Task.Delay(50);
    }

    /// <summary>The failed checks that journaled local repairs already answered on this Task.</summary>
    private IEnumerable<Guid> LocalRepairHistoricalChecks(Guid rootId) =>
        LocalRepairStateFor(rootId)?.Rounds.Select(round => round.FailedId) ?? [];

    /// <summary>The folder approved for this Task's local work, or "" when none is approved for it.</summary>
    private string GetTaskTargetDirectory(Guid rootId) =>
        TaskRecovery.ReadApproval(GetNodeClone(rootId)?.Metadata.GetValueOrDefault(TaskRecovery.WorkspaceKey) ?? "") is { } approval && approval.RootId == rootId
            ? approval.Directory : "";

    /// <summary>The folder the Task's own request names, or "" when it names none.</summary>
    private string GetTaskWorkingDirectory(Guid rootId) =>
        GetNodeClone(rootId) is { } root ? ResolveCanvasTaskWorkingDirectory(root, [], ResolveBusinessAutomationInstruction(root)) : "";

    /// <summary>
    /// A folder path a Task may work in: 3 to 2000 characters, not a bare drive root, on one line
    /// and without "." or ".." segments.
    /// </summary>
    private static bool IsUsableTaskFolder(string? path)
    {
        var value = (path ?? "").Trim().TrimEnd('/', '\\');
        return value.Length is >= 3 and <= 2000 && !value.EndsWith(':') && !value.Contains('\n') && !value.Contains('\r') &&
            !value.Split(['/', '\\']).Any(segment => segment is "." or "..");
    }

    /// <summary>Runs one generated Task step; false when the step is gone or its result was not recorded.</summary>
    private async Task<bool> RunCanvasTaskGeneratedNodeAsync(Guid nodeId, CancellationToken ct) =>
        GetNodeClone(nodeId) is { } node && await ExecuteBusinessAutomationNodeAsync(node, ct);

    /// <summary>
    /// Runs one automation step: the results of the steps linked into it, its context records and
    /// its bound workers are read from the board, the step runs, and its result is recorded only
    /// while the step is still the one that started. True when the result was recorded.
    /// </summary>
    private async Task<bool> ExecuteBusinessAutomationNodeAsync(NodeModel node, CancellationToken ct)
    {
        EnsureCanvasTaskRunCurrent(ct);
        var board = CaptureBoardMutationOwner();
        Dictionary<Guid, NodeModel> all;
        List<BusinessAutomationEdge> edges;
        lock (_lock)
        {
            all = _allNodes.Select(n => n.Clone()).ToDictionary(n => n.Id);
            edges = GetBusinessAutomationEdgesLocked().Where(e =>
                Guid.TryParse(e.SourceNodeId, out var from) && all.ContainsKey(from) &&
                Guid.TryParse(e.TargetNodeId, out var to) && all.ContainsKey(to)).ToList();
        }
        var self = node.Id.ToString("D");
        var context = BuildBusinessAutomationContextSources(node, edges.Where(IsBusinessAutomationContextEdge).ToList(), all, new Dictionary<Guid, string>());
        var workers = BuildBusinessAutomationWorkerTargets(node, edges.Where(IsBusinessAutomationWorkerBindingEdge).ToList(), all)
            .Select(w => new BusinessAutomationContextSource(w.NodeId, w.Title, w.ContentType, $"State: {w.State}\n{w.Details}", false)).ToArray();
        var flow = edges.Where(IsBusinessAutomationFlowEdge).ToList();
        // Upstream results are read in link order; a step without a recorded output hands on its text.
        var inbound = flow.Where(e => string.Equals(e.TargetNodeId, self, StringComparison.OrdinalIgnoreCase))
            .Select(e => all[Guid.Parse(e.SourceNodeId)])
            .Select(n => FirstNonEmpty(n.Metadata.GetValueOrDefault(BusinessAutomationNodeKeys.LastOutput), n.Response).Trim())
            .Where(text => text.Length > 0).ToArray();
        var outbound = flow.Count(e => string.Equals(e.SourceNodeId, self, StringComparison.OrdinalIgnoreCase));
        var kind = NormalizeBusinessAutomationKind(node.Metadata.GetValueOrDefault(BusinessAutomationNodeKeys.InferredKind));
        var ranAt = DateTime.UtcNow;
        // A Task's output step also reviews its result against the original request (goal review);
        // the review's marker line is recorded apart, so what is shown and handed on is the result alone.
        var (goalReview, reviewNonce) = TaskGoalReviewRequest(node, kind);
        var result = await ExecuteBusinessAutomationStepAsync(node, kind, ResolveBusinessAutomationInstruction(node) + goalReview, inbound, context, workers, outbound, ranAt, ct);
        EnsureCanvasTaskRunCurrent(ct);
        var response = node.Clone();
        var m = response.Metadata;
        response.Response = WithoutGoalReviewLine(result.Summary);
        response.IsLoading = false;
        m[BusinessAutomationNodeKeys.RunState] = CanvasTaskOutcomePolicy.ResultState(result.Status, result.IsPartial);
        m[BusinessAutomationNodeKeys.LastRunStatus] = result.Status;
        m[BusinessAutomationNodeKeys.LastRunStatusLabel] = result.StatusLabel;
        m[BusinessAutomationNodeKeys.LastOutput] = WithoutGoalReviewLine(result.HandoffOutput);
        m[BusinessAutomationNodeKeys.LastRunSummary] = response.Response;
        m[BusinessAutomationNodeKeys.LastRunError] = result.ErrorMessage;
        m[BusinessAutomationNodeKeys.LastRunSourceMode] = result.SourceMode;
        m[BusinessAutomationNodeKeys.LastRunEvidenceCount] = result.EvidenceCount.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
        m[BusinessAutomationNodeKeys.LastRunIsFallback] = result.IsFallback ? "true" : "false";
        m[BusinessAutomationNodeKeys.LastRunIsPartial] = result.IsPartial ? "true" : "false";
        m[BusinessAutomationNodeKeys.LastRunToolsUsed] = string.Join(", ", result.ToolsUsed);
        m[BusinessAutomationNodeKeys.LastRunToolWarnings] = result.ToolWarnings;
        m[BusinessAutomationNodeKeys.LastRunContextSourceCount] = context.Count.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
        m[BusinessAutomationNodeKeys.LastRunContextSourceTitles] = string.Join(", ", context.Select(c => c.Title));
        m[BusinessAutomationNodeKeys.LastRunContextTruncated] = context.Any(c => c.Truncated) ? "true" : "false";
        m[BusinessAutomationNodeKeys.LastRunAtUtc] = ranAt.ToString("O", global::System.Globalization.CultureInfo.InvariantCulture);
        m[BusinessAutomationNodeKeys.RunCount] = ((int.TryParse(m.GetValueOrDefault(BusinessAutomationNodeKeys.RunCount), out var runs) ? runs : 0) + 1)
            .ToString(global::System.Globalization.CultureInfo.InvariantCulture);
        if (!ApplyCanvasTaskJobResult(board, node, response)) return false;
        // A finished text step keeps its document as a Task file, which the output revision revises.
        if (GetNodeClone(node.Id) is { } recorded) await SaveTaskTextArtifactAsync(recorded, ct);
        if (reviewNonce.Length > 0) await RecordTaskGoalReviewAsync(node, result.HandoffOutput, reviewNonce, ct);
        return true;
    }

    /// <summary>
    /// Applies a reviewed Canvas revision on this board as one undo group: records are revised or
    /// added, follow-up Tasks are created with their sources linked as context, and everything new
    /// is placed, with existing nodes moved aside only where AI may move them. Every check runs
    /// before anything changes; the ticket is removed just before the changes, so a token applies
    /// once. The caller holds the lock inside the ticket's board mutation.
    /// </summary>
    private CanvasWorkspaceApplied ApplyCanvasWorkspacePreviewLocked(string token, CanvasRevisionTicket ticket, CanvasWorkspacePreview preview, CanvasBusinessWorkflowGeometry? businessLayout)
    {
        RequireCanvasBusinessContinuation(preview.Continuation);
        var anchor = RequireCanvasBusinessAttachment(preview.Expansion, preview.Plan);
        RequireCanvasCodeProjectReview(preview);
        RequireCanvasCompanyAssignments(preview.Expansion, preview.Plan);
        RequireCanvasWorkspaceSources(ticket.Board, ticket.PermissionGeneration, preview.Sources);
        RequireCanvasVisualContext(preview.Sources, ticket.VisualContext);
        if (IsDragging || _resizeBeforeState != null) throw new InvalidOperationException("Finish moving or resizing nodes before applying this revision.");
        var original = GetNodeClone(preview.ProposalId) ?? throw new InvalidOperationException("The revision Task was removed.");
        if (original.Metadata.GetValueOrDefault("CanvasBusinessContinuationV1") != (preview.Continuation == null ? null : CanvasBusinessContinuationPolicy.Serialize(preview.Continuation)))
            throw new InvalidOperationException("The reviewed continuation link changed. Nothing was applied.");
        if (original.Metadata.GetValueOrDefault("CanvasWorkspaceProposalV1") != JsonSerializer.Serialize(preview.Plan, CanvasWorkspaceRevisionPolicy.Json) || original.Metadata.ContainsKey("CanvasWorkspaceAppliedV1"))
            throw new InvalidOperationException("The saved revision changed or was already applied.");
        // A Task that is running or planning on a record being revised blocks the whole apply.
        var impact = FindCanvasWorkspaceImpact(preview.Plan.Changes.Where(c => c.Operation == "update").Select(c => Guid.Parse(c.NodeId)));
        if (impact.Any(i => i.Running || i.Status is "running" or "planning"))
            throw new InvalidOperationException("A Task is using these records. Stop it before editing its inputs, or create revised copies instead. Its execution history was preserved.");

        // Keys name either a source (its id in "D" form) or another change or work item; a repeated key throws.
        var keyToId = preview.Sources.ToDictionary(src => src.Id.ToString("D"), src => src.Id, StringComparer.Ordinal);
        foreach (var change in preview.Plan.Changes) keyToId.Add(change.Key, change.Operation == "update" ? Guid.Parse(change.NodeId) : Guid.NewGuid());
        var updates = new List<(NodeModel Before, NodeModel Next)>();
        var reports = new List<NodeModel>();
        var works = new List<NodeModel>();
        var projections = new Dictionary<Guid, NodeModel>();
        var frameAnchor = anchor ?? (CanvasBusinessFlow.IsRoot(original) ? original : preview.Sources.Select(src => GetNodeClone(src.Id)).FirstOrDefault(n => n != null));
        var gap = businessLayout != null || CanvasWorkflowStyles.IsTeamStyle(preview.LayoutTemplateId) ? 320 : 96;
        double x = frameAnchor == null ? 0 : frameAnchor.PositionX + Math.Max(1, frameAnchor.Width) + gap, y = frameAnchor?.PositionY ?? 0;
        var generated = 0;
        foreach (var change in preview.Plan.Changes)
        {
            NodeModel next;
            if (change.Operation == "update")
            {
                var before = GetNodeClone(keyToId[change.Key]) ?? throw new InvalidOperationException("A revised record was removed. Nothing was applied.");
                if (!CanAiModifyCanvasNode(before.Id)) throw new InvalidOperationException("A user record is locked. Nothing was applied.");
                next = before.Clone();
                updates.Add((before, next));
            }
            else
            {
                // New records fill two columns 560 apart, stepping up 440 per row.
                next = new NodeModel { Id = keyToId[change.Key], ContentType = "text", Width = 460, Height = 320, PositionX = x + generated % 2 * 560, PositionY = y - generated / 2 * 440, CreatedAt = DateTime.UtcNow, Metadata = new() { ["CanvasWorkspaceAuthorV1"] = "ai" } };
                generated++;
                reports.Add(next);
                next.Metadata["CanvasBusinessAreaV1"] = change.Area;
                next.Metadata["CanvasBusinessSubgroupV1"] = change.Subgroup;
            }
            next.Prompt = change.Title;
            next.Response = change.Content;
            next.IsLoading = false;
            next.UpdatedAt = DateTime.UtcNow;
            next.RenderedHtml = null;
            next.TokenCount = change.Content.Length / 3;
            next.CachedContextString = string.Empty;
            next.Width = Math.Max(320, next.Width);
            next.Height = CanvasBusinessWorkflowLayout.TextHeight(change.Content, next.Height);
            next.Metadata["CanvasWorkspaceChangeV1"] = preview.ProposalId.ToString("D");
            next.Metadata["CanvasWorkspaceSourcesV1"] = JsonSerializer.Serialize(change.Sources.Select(key => keyToId[key]).ToArray());
            projections[next.Id] = next;
        }
        foreach (var work in preview.Plan.Work)
        {
            // A completed Task result is handed on as a fixed snapshot; other sources are read as
            // this apply leaves them, so a Task sees a record revised just above.
            var workSources = work.Sources.Select(key => keyToId[key]).Distinct().Select(id =>
            {
                var source = preview.Sources.FirstOrDefault(src => src.Id == id);
                if (source?.Kind == "completed-task-result") return source with { Editable = false };
                var projected = projections.GetValueOrDefault(id) ?? GetNodeClone(id) ?? throw new InvalidOperationException("A Task source was removed. Nothing was applied.");
                return new CanvasWorkspaceSource(id, projected.Prompt ?? "", projected.Response ?? "", CanvasWorkspaceRevisionPolicy.Revision(projected), false);
            }).ToArray();
            var taskRequest = work.Instruction + "\n\nRequested Canvas change:\n" + preview.Request + CanvasBusinessBriefPolicy.TaskContext(preview.Plan.BusinessBrief);
            if (preview.Continuation != null) taskRequest += "\n\nORIGINAL BUSINESS GOAL:\n" + preview.Continuation.Goal;
            if (taskRequest.Length > 90000) throw new InvalidOperationException("A follow-up assignment is too large. No revision was applied.");
            var task = CreateBusinessAutomationNode(BusinessAutomationNodeCatalog.Resolve("ai-task"), work.Title, taskRequest, x + generated % 2 * 560, y - generated / 2 * 440, DateTime.UtcNow);
            generated++;
            task.Metadata["AutomationNodeRole"] = "root";
            task.Metadata["AutomationInstruction"] = taskRequest;
            task.Metadata["CanvasTaskUserRequest"] = taskRequest;
            task.Metadata["AutomationRunState"] = "not-run";
            task.Metadata["CanvasWorkspaceAuthorV1"] = "ai";
            var codeProject = work.CodeProject.Length == 0 ? null : preview.CodeProjects.Single(p => p.Key == work.CodeProject).Project;
            if (codeProject != null) task.Metadata["CanvasCodeProjectV1"] = CanvasCodeProjectPolicy.Serialize(codeProject);
            task.Metadata["CanvasWorkspaceFollowUpV1"] = JsonSerializer.Serialize(new CanvasFollowUpSeed(preview.ProposalId, taskRequest, workSources) { CodeProject = codeProject }, CanvasWorkspaceRevisionPolicy.Json);
            if (task.Metadata["CanvasWorkspaceFollowUpV1"].Length > 120000) throw new InvalidOperationException("The complete assignment and result references are too large. No work was applied or shortened.");
            task.Metadata["CanvasWorkspaceSourcesV1"] = JsonSerializer.Serialize(workSources.Select(src => src.Id));
            task.Metadata["CanvasBusinessAreaV1"] = work.Area;
            task.Metadata["CanvasBusinessSubgroupV1"] = work.Subgroup;
            task.Metadata["CanvasWorkLifecycleV1"] = CanvasBusinessOperationsPolicy.Write(new CanvasWorkLifecycle(work.RunPolicy ?? "once", 1, false));
            works.Add(task);
            // A work key is known only once its Task exists, so later work and visuals can name it.
            keyToId.Add(work.Key, task.Id);
            projections[task.Id] = task;
        }

        var created = reports.Concat(works).ToArray();
        var program = works.Count == 0 ? null : CanvasBusinessWorkPolicy.Create(preview.ProposalId, preview.Plan, preview.Plan.Work.ToDictionary(w => w.Key, w => keyToId[w.Key], StringComparer.Ordinal));
        var businessSpace = preview.Expansion?.Space ?? preview.Sources.Select(src => GetNodeClone(src.Id)?.Metadata.GetValueOrDefault("CanvasBusinessSpaceV1")).FirstOrDefault(space => !string.IsNullOrEmpty(space)) ?? preview.ProposalId.ToString("N");
        foreach (var node in created) node.Metadata["CanvasBusinessSpaceV1"] = businessSpace;
        AttachNewCanvasBusinessWork(preview, created);
        if (businessLayout == null) ArrangeNewCanvasWorkspaceArtifacts(created, preview.LayoutTemplateId, x, y, program);
        else PlaceCanvasBusinessWorkflow(preview, created, keyToId, businessLayout, x, y);
        // Room is made per layer (AI business and the rest). Existing nodes move only when they are
        // not a selected source and AI may move them; incoming nodes keep their places.
        var selected = preview.Sources.Select(src => src.Id).ToHashSet();
        var space = new Dictionary<Guid, CanvasSpaceFrame>();
        foreach (var layer in projections.Values.GroupBy(CanvasLayerPolicy.IsAiBusiness))
        {
            var existing = _allNodes.Where(n => CanvasLayerPolicy.IsAiBusiness(n) == layer.Key)
                .Select(n => new CanvasSpaceFrame(n.Id, n.PositionX, n.PositionY, n.Width, n.Height, !selected.Contains(n.Id) && CanAiMoveCanvasNode(n))).ToArray();
            var incoming = layer.Select(n => new CanvasSpaceFrame(n.Id, n.PositionX, n.PositionY, n.Width, n.Height, false)).ToArray();
            foreach (var (id, frame) in businessLayout != null ? CanvasBusinessWorkflowLayout.MakeRoom(existing, incoming) : ResolveCanvasWorkspaceSpace(preview.LayoutTemplateId, businessSpace, existing, incoming))
                space.Add(id, frame);
        }
        foreach (var projected in projections.Values)
        {
            var frame = space[projected.Id];
            projected.PositionX = frame.X;
            projected.PositionY = frame.Y;
            StampCanvasWorkspaceLayout(projected, frame, preview.LayoutTemplateId);
        }
        // Existing nodes pushed aside move through one frame command, undone with the rest.
        var movedAside = space.Where(p => !projections.ContainsKey(p.Key)).ToArray();
        var frameCommand = CreateCanvasTemplateFrameCommand(movedAside.Select(p => p.Value), preview.LayoutTemplateId, ticket.Board, "Make room for Canvas work", "open");
        var appliedJson = JsonSerializer.Serialize(new
        {
            SchemaVersion = 1, preview.ProposalId, preview.Request, Layout = preview.LayoutTemplateId, AppliedAt = DateTimeOffset.UtcNow,
            Updated = updates.Select(e => new { e.Before.Id, e.Before.Prompt, e.Before.Response }), Changed = updates.Select(e => e.Next.Id),
            Added = reports.Select(n => n.Id), WorkIds = works.Select(n => n.Id), Impact = impact,
            Runs = "Canvas changed; existing runs and their receipts were not reset or replayed. New Tasks require explicit start."
        }, CanvasWorkspaceRevisionPolicy.Json);
        var visual = CanvasVisualLanguage.Resolve(preview.ProposalId, preview.Plan.Visuals, keyToId, id => projections.GetValueOrDefault(id) ?? GetNodeClone(id));
        RequireCanvasVisualCapacity(visual);
        var visualJson = CanvasVisualLanguage.Serialize(visual);
        var briefJson = preview.Plan.BusinessBrief == null ? null : JsonSerializer.Serialize(CanvasBusinessBriefPolicy.Resolve(preview.Plan.BusinessBrief, preview.Plan.Work, keyToId), CanvasWorkspaceRevisionPolicy.Json);
        var companyTeamsJson = CreateCanvasCompanyRoles(preview, created, businessSpace);
        // Team reassignments move existing nodes to another business area.
        var reassigned = preview.Plan.TeamAssignments.Select(a => GetNodeClone(Guid.Parse(a.NodeId)) is { } before
            ? (Before: before, Team: a.Team) : throw new InvalidOperationException("A reassigned team member was removed. Nothing was applied.")).ToArray();
        // Every fallible step outside the undo group is done; from here the token cannot apply twice.
        _canvasRevisionTickets.Remove(token);
        BeginBatchUpdate();
        try
        {
            using (_undoRedo.BeginGroup("Apply reviewed Canvas revision"))
            {
                // Undo or redo is refused once any created Task has started, so run work is never
                // removed or duplicated.
                var createdTaskIds = works.Select(task => task.Id).ToArray();
                _undoRedo.RecordCommand(new ReplayGuardCommand("Preserve started Canvas work", () => { lock (_lock) return createdTaskIds.All(id => !_canvasWorkspaceStartedTasks.Contains(id)); }));
                foreach (var (before, next) in updates) _undoRedo.ExecuteCommand(new UpdateNodeSnapshotCommand(this, before, next, "Revise Canvas record"));
                if (frameCommand != null) _undoRedo.ExecuteCommand(frameCommand);
                foreach (var (before, team) in reassigned)
                {
                    var next = before.Clone();
                    next.Metadata["CanvasBusinessAreaV1"] = team;
                    _undoRedo.ExecuteCommand(new UpdateNodeSnapshotCommand(this, before, next, "Review business team responsibilities"));
                }
                AddNodesSyncWithUndo(created, "Add Canvas artifacts and Tasks");
                // Links need both ends on the board, so they are made after the Tasks are added.
                foreach (var task in works)
                    foreach (var source in JsonSerializer.Deserialize<CanvasFollowUpSeed>(task.Metadata["CanvasWorkspaceFollowUpV1"], CanvasWorkspaceRevisionPolicy.Json)!.Sources)
                        CreateBusinessAutomationEdge(source.Id, "context", task.Id, "context", out _);
                // The proposal node is stamped last in the group, so the applied marker is undone with the changes.
                var afterOriginal = original.Clone();
                afterOriginal.Metadata["CanvasWorkspaceAppliedV1"] = appliedJson;
                afterOriginal.Metadata["CanvasBusinessSpaceV1"] = businessSpace;
                afterOriginal.Metadata["CanvasCompanyTeamsV1"] = companyTeamsJson;
                if (briefJson != null) afterOriginal.Metadata["CanvasBusinessBriefV1"] = briefJson;
                if (businessLayout != null) afterOriginal.Metadata["CanvasBusinessWorkflowLayoutV1"] = "task-workflow-v1";
                if (preview.CodeProjects.Length != 0) afterOriginal.Metadata["CanvasCodeProjectsV1"] = JsonSerializer.Serialize(preview.CodeProjects, CanvasWorkspaceRevisionPolicy.Json);
                if (preview.Plan.Attachment != null) afterOriginal.Metadata[CanvasBusinessAttachmentKey] = JsonSerializer.Serialize(preview.Plan.Attachment, CanvasWorkspaceRevisionPolicy.Json);
                if (program != null)
                {
                    afterOriginal.Metadata["TaskBusinessProgramV1"] = TaskBusinessProgramPolicy.Serialize(program);
                    afterOriginal.Metadata["CanvasBusinessWorkBindingV1"] = CanvasBusinessWorkPolicy.Bind(program);
                }
                if (visual.Elements.Length != 0) afterOriginal.Metadata["CanvasVisualLanguageV1"] = visualJson;
                _undoRedo.ExecuteCommand(new UpdateNodeSnapshotCommand(this, original, afterOriginal, "Record applied Canvas revision"));
            }
            NotifyStateChanged(true, null, DirtyChangeKind.Content);
        }
        finally { EndBatchUpdate(); }
        // Added nodes synced through the add itself; revised and pushed-aside nodes sync here.
        RequestNodeStatesSync(updates.Select(e => e.Next.Id).Concat(movedAside.Select(p => p.Key)).Concat(reassigned.Select(r => r.Before.Id)).ToArray());
        return new CanvasWorkspaceApplied(preview.ProposalId, updates.Select(e => e.Next.Id).ToArray(), reports.Select(n => n.Id).ToArray(), works.Select(n => n.Id).ToArray(), movedAside.Length);
    }
}
