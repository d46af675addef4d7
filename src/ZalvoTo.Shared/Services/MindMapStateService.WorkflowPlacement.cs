/*
 * Manages Canvas business work: it decides whether a saved task execution still matches its
 * reviewed request, blocks starts of tasks the business run owns, builds dispatch text for
 * business occurrences, places and arranges business workflow nodes, and reads saved code project
 * bindings. Layout geometry comes from the JavaScript module's layoutBusinessWorkflow export and
 * is checked with CanvasBusinessWorkflowLayout.Validate before use. Board changes go through
 * TryExecuteBoardOwnerMutation with a captured board owner, and a false result becomes
 * OperationCanceledException. Any awaited step is followed by checks that the board and its
 * sources are still current, because the Canvas can change while the code waits.
 */
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Services.Layout;
using ZalvoTo.Shared.Services.UndoRedo;
using Microsoft.JSInterop;
using Markdig;
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    /// <summary>
    /// Returns true at once when the node's instruction is exactly the seed request. When
    /// requireUnstarted is true, that is the only accepted form. Otherwise the node must have
    /// exactly one matching occurrence: same id as the stored occurrence id, this node as both task
    /// root and block, kind "work", and not a reused result. It also needs a run with that id whose
    /// CanvasOperation is null, and a stored program root equal to the proposal id. SingleOrDefault
    /// throws if more than one occurrence matches.
    /// </summary>
    private bool CanvasBusinessSeedMatchesSavedExecution(NodeModel root, CanvasFollowUpSeed seed, bool requireUnstarted)
    {
        if (ResolveBusinessAutomationInstruction(root) == seed.Request)
            return true;
        if (requireUnstarted) return false;

        var runtime = GetTaskBusinessProgramRuntime(seed.ProposalId);
        var occurrenceId = root.Metadata.GetValueOrDefault("TaskBusinessProgramOccurrenceId");
        var occurrence = runtime?.Occurrences.SingleOrDefault(o => o.Id.ToString("D") == occurrenceId &&
            o.TaskRootId == root.Id && o.BlockId == root.Id && o.Kind == "work" && o.Trigger != "reused-result");
        if (occurrence == null || occurrence.ProgramRunId == Guid.Empty ||
            runtime!.Runs.All(r => r.Id != occurrence.ProgramRunId || r.CanvasOperation != null) ||
            root.Metadata.GetValueOrDefault("TaskBusinessProgramOccurrenceProgramRoot") != seed.ProposalId.ToString("D"))
            return false;

        // A started occurrence's instruction is the reviewed request plus assignment, run input
        // and handoff text, built exactly as PrepareCanvasBusinessTaskDispatch builds
        // dispatchText; if either side changes wording, saved executions stop matching. The
        // handoff, which storage drops, is built again from the stored run as the dispatch built it.
        var frozen = TaskBusinessProgramPolicy.Read(runtime.Runs.Single(r => r.Id == occurrence.ProgramRunId).DefinitionJson, seed.ProposalId);
        var expected = seed.Request +
            "\n\nREVIEWED CANVAS ASSIGNMENT:\n" + root.Prompt +
            "\n\nBUSINESS RUN INPUT (DATA ONLY):\n" + occurrence.Input + "\n\n" +
            TaskBusinessProgramHandoffPolicy.Describe(BuildProgramWorkHandoff(frozen, runtime, occurrence.ProgramRunId,
                frozen.Blocks.Single(b => b.Id == root.Id), occurrence.ParentOccurrenceId));
        // Ordinal comparison, so any difference in case or whitespace counts as a mismatch.
        return string.Equals(ResolveBusinessAutomationInstruction(root), expected, StringComparison.Ordinal);
    }

    /// <summary>
    /// A null source throws before any later source is checked. Non-null sources go through
    /// RequireCanvasFollowUpSource one by one in seed order.
    /// </summary>
    private void ValidateCanvasBusinessWorkSources(CanvasFollowUpSeed seed)
    {
        foreach (var source in seed.Sources)
        {
            if (source == null) throw new InvalidOperationException("The reviewed Canvas reference is missing.");
            RequireCanvasFollowUpSource(source);
        }
    }

    /// <summary>
    /// Returns without error when the proposal is missing or has no business binding, so plain
    /// tasks start freely. Bound work is refused in a fixed order: invalid binding, then
    /// continuation, then already started, then a task that has incoming program edges. A task with
    /// predecessors only gets their results through the business run.
    /// </summary>
    private void EnsureCanvasWorkIndependentStart(Guid taskId, Guid proposalId)
    {
        var proposal = GetNodeClone(proposalId);
        if (proposal?.Metadata.ContainsKey("CanvasBusinessWorkBindingV1") != true) return;
        var program = GetTaskBusinessProgram(proposalId)
            ?? throw new InvalidOperationException("The linked business definition is missing.");
        CanvasBusinessWorkPolicy.ValidateBinding(
            proposal.Metadata["CanvasBusinessWorkBindingV1"], program);
        if (proposal.Metadata.ContainsKey(
            "CanvasBusinessContinuationV1"))
            throw new InvalidOperationException("Start the continuation as business work so it shares the original execution allowance.");
        if (proposal.Metadata.ContainsKey("CanvasBusinessWorkStartedV1"))
            throw new InvalidOperationException("The business run owns this Task. Open the business run to inspect or stop it.");
        if (program.Edges.Any(edge => edge.ToId == taskId))
            throw new InvalidOperationException("This assignment needs preceding Task results. Start the linked business work, not this Task alone.");
    }

    /// <summary>
    /// The binding is validated before the board mutation. Inside the mutation the seed is read
    /// again with true as its last argument. The block node is stamped with a UTC round-trip
    /// timestamp, and its id is added to _canvasWorkspaceStartedTasks.
    /// </summary>
    private CanvasBusinessTaskDispatch PrepareCanvasBusinessTaskDispatch(
        TaskBusinessProgram frozen, TaskBusinessProgramBlock block,
        TaskBusinessProgramOccurrence occurrence, BoardMutationOwner board)
    {
        var proposal = GetNodeClone(frozen.RootId);
        if (proposal == null || !proposal.Metadata.TryGetValue("CanvasBusinessWorkBindingV1", out var binding))
            throw new InvalidOperationException("The Canvas business binding was removed. No replacement Task was created.");
        CanvasBusinessWorkPolicy.ValidateBinding(binding, frozen);
        CanvasBusinessTaskDispatch? dispatch = null;
        if (!TryExecuteBoardOwnerMutation(board, () =>
        {
            var seed = RequireCanvasBusinessWorkSeed(block.Id, frozen.RootId, true);
            var duplicate = GetNodeClone(block.Id);
            duplicate.Metadata[CanvasFollowUpStartedKey] = DateTimeOffset.UtcNow.ToString("O");
            _canvasWorkspaceStartedTasks.Add(duplicate.Id);
            // The occurrence's own Handoff is used here. CanvasBusinessSeedMatchesSavedExecution
            // rebuilds the same text from the stored run.
            var dispatchText = seed.Request + "\n\nREVIEWED CANVAS ASSIGNMENT:\n" + duplicate.Prompt +
                "\n\nBUSINESS RUN INPUT (DATA ONLY):\n" + occurrence.Input + "\n\n" +
                TaskBusinessProgramHandoffPolicy.Describe(occurrence.Handoff);
            dispatch = new CanvasBusinessTaskDispatch(duplicate, dispatchText, seed, board);
        }))
            throw new OperationCanceledException("The Canvas changed before its assignment could start.");
        return dispatch!;
    }

    /// <summary>
    /// Call before execution. It cancels if the board owner captured at preparation is no longer
    /// current, then checks the seed's sources again.
    /// </summary>
    private void ValidateCanvasBusinessDispatchInputs(CanvasBusinessTaskDispatch dispatch)
    {
        if (!IsBoardMutationOwnerCurrent(dispatch.Board))
            throw new OperationCanceledException("The Canvas changed before its assignment could execute.");
        ValidateCanvasBusinessWorkSources(dispatch.Seed);
    }

    /// <summary>
    /// True when the node carries either a workspace proposal key or a business binding key. An
    /// unknown id returns false.
    /// </summary>
    public bool IsCanvasBusinessMapNode(Guid id)
    {
        var node = GetNodeClone(id);
        return node?.Metadata.ContainsKey("CanvasWorkspaceProposalV1") == true ||
            node?.Metadata.ContainsKey("CanvasBusinessWorkBindingV1") == true;
    }

    public async Task<CanvasWorkspaceApplied> ApplyCanvasWorkspaceRevisionAsync(
        string token,
        CancellationToken ct = default)
    {
        CanvasRevisionTicket ticket;
        // Tickets are read under _lock, and an expired or unknown token throws before any parsing.
        lock (_lock)
            ticket = _canvasRevisionTickets.GetValueOrDefault(token)
                ?? throw new InvalidOperationException("This revision preview is no longer available.");
        var preview = JsonSerializer.Deserialize<CanvasWorkspacePreview>(
            ticket.PreviewJson,
            CanvasWorkspaceRevisionPolicy.Json)!;
        ct.ThrowIfCancellationRequested();

        // Compute the business layout first; apply the result synchronously afterward.
        if (preview.Plan.Work.Length > 0 &&
            !preview.Plan.Changes.Any(c => c.Operation != "add") &&
            (BusinessSpatialCatalog.IsBusiness(preview.LayoutTemplateId) ||
             preview.LayoutTemplateId == "workflow-free"))
        {
            RequireCanvasWorkspaceSources(
                ticket.Board, ticket.PermissionGeneration, preview.Sources);
            var definition = BusinessAutomationNodeCatalog.Resolve("ai-task");
            var nodes = CanvasBusinessWorkflowLayout.NewNodes(preview.Plan, definition.Width, definition.Height);
            var layout = await CalculateCanvasBusinessWorkflowAsync(nodes, ct);
            ct.ThrowIfCancellationRequested();
            // Sources are checked again after the await, because permissions or the board may have
            // changed while JavaScript computed the layout.
            RequireCanvasWorkspaceSources(
                ticket.Board, ticket.PermissionGeneration, preview.Sources);
            return ApplyCanvasWorkspaceRevision(token, layout);
        }
        return ApplyCanvasWorkspaceRevision(token);
    }

    /// <summary>
    /// The module is imported on every call and disposed in finally, even when layout or validation
    /// throws. Geometry that fails Validate against the input nodes never reaches the caller.
    /// </summary>
    private async Task<CanvasBusinessWorkflowGeometry> CalculateCanvasBusinessWorkflowAsync(
        CanvasBusinessWorkflowNode[] nodes, CancellationToken ct)
    {
        var module = await _jsRuntime.InvokeAsync<IJSObjectReference>(
            "import", ct, "./_content/ZalvoTo.Shared/js/canvas-business-workflow.mjs");
        try
        {
            var geometry = await module.InvokeAsync<CanvasBusinessWorkflowGeometry>(
                "layoutBusinessWorkflow", ct, nodes);
            CanvasBusinessWorkflowLayout.Validate(nodes, geometry);
            return geometry;
        }
        finally { await module.DisposeAsync(); }
    }

    /// <summary>
    /// Rebuilds the layout input from the plan and validates the geometry against it, then maps
    /// plan keys to node ids. A key with no id throws KeyNotFoundException. Positions are relative
    /// to (x, y). For example, x = 100 and a layout X of 40 place the node at 140. A size mismatch
    /// aborts, even if earlier nodes in the loop were already moved.
    /// </summary>
    private void PlaceCanvasBusinessWorkflow(
        CanvasWorkspacePreview preview,
        IReadOnlyList<NodeModel> nodes,
        IReadOnlyDictionary<string, Guid> keyToId,
        CanvasBusinessWorkflowGeometry geometry,
        double x,
        double y)
    {
        var definition = BusinessAutomationNodeCatalog.Resolve("ai-task");
        var positions = CanvasBusinessWorkflowLayout.Validate(
            CanvasBusinessWorkflowLayout.NewNodes(preview.Plan, definition.Width, definition.Height), geometry)
            .ToDictionary(p => keyToId[p.Key], p => p.Value);

        // Cleared on every placement, so only this batch's areas stay pending.
        _pendingBusinessAreas.Clear();
        foreach (var node in nodes)
        {
            var position = positions[node.Id];
            if (position.Width != node.Width || position.Height != node.Height)
                throw new InvalidOperationException("An item changed size before the business layout was applied.");
            node.PositionX = x + position.X;
            node.PositionY = y + position.Y;
            node.Metadata["CanvasBusinessWorkflowLayoutV1"] = "task-workflow-v1";
            var area = BusinessSpatialCatalog.Classify(
                BusinessSpatialCatalog.IsBusiness(preview.LayoutTemplateId)
                    ? preview.LayoutTemplateId : "business-auto",
                LayoutItem(node)).Id;
            node.Metadata["CanvasBusinessAreaV1"] = area;
            _pendingBusinessAreas[node.Id] = area;
        }
    }

    public async Task ShowCanvasBusinessWorkflowAsync(Guid proposalId, CancellationToken ct = default)
    {
        var board = CaptureBoardMutationOwner();
        if (!board.IsSettled || !IsBoardMutationOwnerCurrent(board))
            throw new InvalidOperationException("Wait for the Canvas to finish loading.");
        EnsureDesktopTaskAdmission();
        // The expansion scope is captured before any await. Its revisions are compared later to
        // detect concurrent edits.
        var scope = CaptureCanvasBusinessExpansion(proposalId);

        // A team style keeps its own template layout instead of the business workflow.
        if (CanvasWorkflowStyles.IsTeamStyle(GetCanvasWorkflowStyle(proposalId)))
        {
            var layout = PrepareCanvasTemplateLayout(
                GetCanvasWorkflowStyle(proposalId),
                scope.Targets.Select(t => t.Id), "open", null);
            ApplyCanvasTemplateLayout(layout.Token);
            await WaitForCanvasTemplateLayoutSyncAsync();
            return;
        }

        // Every node must be AI business, movable by AI and not layout locked. If one fails, the
        // whole arrangement is refused and no node moves.
        var nodes = scope.Targets.Select(t => GetNodeClone(t.Id) ?? throw new InvalidOperationException("A business item was removed.")).ToArray();
        if (nodes.Any(n => !CanvasLayerPolicy.IsAiBusiness(n) || !CanAiMoveCanvasNode(n) || CanvasLayoutTemplates.IsLayoutLocked(n)))
            throw new InvalidOperationException("This business contains a manually positioned item. Its position was preserved; unlock that layout before rearranging the whole business.");
        var edges = ReadCanvasBusinessExpansionGroupIds(proposalId).SelectMany(id => GetTaskBusinessProgram(id)?.Edges ?? new()).ToArray();
        var documentIds = nodes.Select(n => n.Id).ToHashSet();
        // Dependencies for each node are its stored source ids (an empty JSON array when absent)
        // plus the sources of incoming program edges. Only other nodes in this set are kept, each
        // once. Root AI tasks are laid out as "execute" and all others as "create".
        var sizes = nodes.Select(n => new CanvasBusinessWorkflowNode(
            n.Id.ToString("D"),
            (JsonSerializer.Deserialize<Guid[]>(
                n.Metadata.GetValueOrDefault("CanvasWorkspaceSourcesV1")
                    ?? "[]") ?? Array.Empty<Guid>())
            .Concat(edges.Where(e => e.ToId == n.Id).Select(e => e.FromId))
            .Where(id => id != n.Id && documentIds.Contains(id))
            .Distinct().Select(id => id.ToString("D"))
            .ToArray(),
            n.Width, n.Height, IsBusinessAutomationRootAiTaskNode(n) ? "execute" : "create",
            n.Metadata.GetValueOrDefault("CanvasBusinessAreaV1") ?? "")).ToArray();
        var geometry = await CalculateCanvasBusinessWorkflowAsync(sizes, ct);

        ct.ThrowIfCancellationRequested();
        var frames = Array.Empty<CanvasSpaceFrame>();
        if (!TryExecuteBoardOwnerMutation(board, () =>
        {
            if (IsDragging || _resizeBeforeState.HasValue)
                throw new InvalidOperationException("Finish moving the Canvas item first.");

            // Validate the complete batch before mutating anything.
            foreach (var node in nodes)
            {
                var current = GetNodeClone(node.Id);
                var target = scope.Targets.Single(t => t.Id == node.Id);
                // Compares against clones taken before the layout await. Any change in revision,
                // position, size, movability or lock during that time aborts the batch.
                if (current == null ||
                    CanvasExpansionTargetRevision(current) != target.Revision ||
                    current.PositionX != node.PositionX || current.PositionY != node.PositionY ||
                    current.Width != node.Width || current.Height != node.Height ||
                    !CanAiMoveCanvasNode(current) || CanvasLayoutTemplates.IsLayoutLocked(current))
                    throw new InvalidOperationException("A business item changed while arranging. Nothing was moved.");
            }

            // The layout is anchored at the current top-left of the group. Nodes at (300,200) and
            // (500,150) give left 300 and top 150, so a layout node at (0,0) lands at (300,150).
            var left = nodes.Min(n => n.PositionX);
            var top = nodes.Min(n => n.PositionY);
            var proposed = geometry.Nodes.Select(p => new CanvasSpaceFrame(
                Guid.Parse(p.Id), left + p.X, top + p.Y, p.Width, p.Height, false)).ToArray();
            // Obstacles are all AI-business nodes, including the ones being moved, with width and
            // height at least 1. MakeRoom returns frames for both the proposed and the shifted
            // nodes.
            var obstacles = _allNodes.Where(CanvasLayerPolicy.IsAiBusiness)
                .Select(n => new CanvasSpaceFrame(
                    n.Id, n.PositionX, n.PositionY, Math.Max(1, n.Width), Math.Max(1, n.Height), false)).ToArray();
            frames = CanvasBusinessWorkflowLayout.MakeRoom(obstacles, proposed).Values.ToArray();
            var command = CreateCanvasTemplateFrameCommand(
                frames, "business-auto", board,
                "Arrange horizontal business map", "open");
            // Going through _undoRedo makes the arrangement one undoable step. A null command
            // records nothing, but listeners are still notified.
            if (command != null) _undoRedo.ExecuteCommand(command);
            NotifyStateChanged(true);
        }))
            throw new OperationCanceledException("The Canvas changed before the business map was arranged.");

        await WaitForCanvasTemplateLayoutSyncAsync();
        // After syncing, the view is shown only if the same board is still current. Otherwise the
        // arrangement stays and nothing is displayed.
        if (!IsBoardMutationOwnerCurrent(board)) return;
        var module = await _jsRuntime.InvokeAsync<IJSObjectReference>(
            "import", ct, "./_content/ZalvoTo.Shared/js/canvas-business-workflow.mjs");
        try
        {
            await module.InvokeAsync<bool>(
                "showBusinessWorkflow", ct, board.BoardId!.Value.ToString("D"),
                frames.Select(f => new
                {
                    id = f.Id.ToString("D"), x = f.X, y = f.Y, width = f.Width, height = f.Height
                }).ToArray());
        }
        finally { await module.DisposeAsync(); }
    }

    /// <summary>
    /// Returns an empty array when the board is unsettled or changes during the reads. Every
    /// project must belong to this proposal's business, and the same project id must not appear
    /// with a different binding; otherwise it throws. Each project is then checked against its
    /// owning proposal, and results are ordered by title using ordinal comparison.
    /// </summary>
    public CanvasCodeProjectBinding[] ReadCanvasBusinessCodeProjects(Guid proposalId)
    {
        var board = CaptureBoardMutationOwner();
        if (!board.IsSettled) return Array.Empty<CanvasCodeProjectBinding>();
        var businessId = ReadCanvasBusinessResultGroup(proposalId).Item2;
        var projects = new Dictionary<Guid, CanvasCodeProjectBinding>();
        foreach (var id in ReadCanvasBusinessExpansionGroupIds(proposalId))
        {
            foreach (var selection in ReadCanvasCodeProjectSelections(GetNodeClone(id)))
            {
                var project = selection.Project;
                if (project.BusinessId != businessId ||
                    projects.TryGetValue(project.Id, out var existing) && existing != project)
                    throw new InvalidOperationException("Conflicting or unrelated saved code projects were found.");
                projects[project.Id] = project;
            }
        }
        foreach (var project in projects.Values)
            RequireRegisteredCanvasCodeProject(project);
        if (!IsBoardMutationOwnerCurrent(board)) return Array.Empty<CanvasCodeProjectBinding>();
        return projects.Values.OrderBy(p => p.Title, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// A missing key yields an empty array. JSON over 120000 characters is rejected before parsing.
    /// More than 12 entries, null entries or projects, or repeated keys (compared ordinally) make
    /// the whole list invalid.
    /// </summary>
    private static CanvasCodeProjectSelection[] ReadCanvasCodeProjectSelections(NodeModel node)
    {
        if (!node.Metadata.TryGetValue("CanvasCodeProjectsV1", out var json))
            return Array.Empty<CanvasCodeProjectSelection>();
        if (json.Length > 120000)
            throw new InvalidOperationException("The saved code project list is too large.");
        var selections = JsonSerializer.Deserialize<CanvasCodeProjectSelection[]>(
            json, CanvasWorkspaceRevisionPolicy.Json);
        if (selections == null || selections.Length > 12 ||
            selections.Any(p => p == null || p.Project == null) ||
            selections.Select(p => p.Key).Distinct(StringComparer.Ordinal).Count() != selections.Length)
            throw new InvalidOperationException("The saved code project list is invalid.");
        foreach (var selection in selections)
            CanvasCodeProjectPolicy.ValidateBinding(selection.Project);
        return selections;
    }

    /// <summary>
    /// The binding must validate, its owner proposal must still exist in the same business, and
    /// that owner must still list an equal project. This blocks copied bindings that no longer
    /// match their source.
    /// </summary>
    private void RequireRegisteredCanvasCodeProject(CanvasCodeProjectBinding project)
    {
        CanvasCodeProjectPolicy.ValidateBinding(project);
        var owner = GetNodeClone(project.OwnerProposalId)
            ?? throw new InvalidOperationException("The original program definition was removed.");
        if (ReadCanvasBusinessResultGroup(owner.Id).Item2 != project.BusinessId ||
            !ReadCanvasCodeProjectSelections(owner).Any(s => s.Project == project))
            throw new InvalidOperationException("The code project no longer matches its original business definition.");
    }
}
