using System.Collections.Generic;
using System.Text.Json;
using ZalvoTo.Shared.Services.Layout;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    public async Task<Guid> StartCanvasWorkspaceTaskAsync(Guid taskId, CancellationToken ct = default)
    {
        EnsureDesktopTaskAdmission();
        var board = CaptureBoardMutationOwner();
        // Complete and validate the immutable assignment while still editable. No Task status or
        // Activity/runtime event is changed until the saved source revision is verified below.
        var seedNode = GetNodeClone(taskId)
            ?? throw new InvalidOperationException("The new Task was removed.");
        // A missing seed deserializes as the JSON literal null, which is reported as not being a
        // follow-up Task.
        var seed = JsonSerializer.Deserialize<CanvasFollowUpSeed>(
            seedNode.Metadata.GetValueOrDefault("CanvasWorkspaceFollowUpV1") ?? "null",
            CanvasWorkspaceRevisionPolicy.Json) ?? throw new InvalidOperationException(
            "This is not a reviewed Canvas follow-up Task.");
        EnsureCanvasWorkIndependentStart(taskId, seed.ProposalId);
        if (seedNode.Metadata.ContainsKey(CanvasFollowUpStartedKey))
            throw new InvalidOperationException("This Task was already started. Open its Task view to inspect or resume it; it was not started again.");
        // More than 24 sources, or an instruction that differs from the reviewed request, means
        // the stored seed no longer matches this Task.
        if (seed.Sources.Length > 24 || ResolveBusinessAutomationInstruction(seedNode) != seed.Request)
            throw new InvalidOperationException("The reviewed Task assignment changed.");
        foreach (var source in seed.Sources) RequireCanvasFollowUpSource(source);
        // Resolving the code project here makes a missing assignment fail before any state is
        // written. The value is compared with the seed again inside the mutation.
        GetCanvasTaskCodeProject(taskId);
        // The source revision is evidence chosen before this Task existed. Refuse startup if it
        // is no longer the exact saved source, without rewriting or reinterpreting its contents.
        if (GetNodeClone(seed.ProposalId)?.Metadata.ContainsKey("CanvasWorkspaceAppliedV1") != true)
            throw new InvalidOperationException("The source Canvas revision was removed or undone.");
        var accepted = TryExecuteBoardOwnerMutation(board, () =>
        {
            var current = GetNodeClone(taskId);
            // Repeated inside the owner mutation because the board may have changed since the
            // checks above. Independence, the started marker and the program assignment are
            // verified again atomically before the marker is written.
            EnsureCanvasWorkIndependentStart(taskId, seed.ProposalId);
            if (current.Metadata.ContainsKey(CanvasFollowUpStartedKey))
                throw new InvalidOperationException("This Task already started.");
            if (GetCanvasTaskCodeProject(taskId) != seed.CodeProject)
                throw new InvalidOperationException("The reviewed program assignment changed before startup. Nothing was started.");
            // The started marker is written before the run begins, so a second start is refused
            // even if the run later fails or is canceled.
            current.Metadata[CanvasFollowUpStartedKey] = DateTimeOffset.UtcNow.ToString("O");
            ReplaceNodeSnapshotWithoutUndo(current, true,
                true);
        });
        // Returning false means the board owner was replaced during the check. Nothing was marked
        // started, so no run begins.
        if (!accepted) throw new OperationCanceledException("The Canvas changed.");
        await RunOwnedCanvasTaskAsync(taskId, ct, token =>
            ConfigureAndRunCanvasTaskAsync(taskId, seed.Request, seed.Sources.Select(s => s.Id).ToArray(),
                token, false, false, false, new TaskRequestLimits(
                    12,
                    PrototypeAutoRepairMinutes)));
        return taskId;
    }

    /// <summary>
    /// Reveal a newly accepted prototype in one deterministic pass. The layout is chosen before
    /// persistence and is applied to the current node instances here.
    /// </summary>
    private void ArrangeNewCanvasWorkspaceArtifacts(IReadOnlyList<NodeModel> nodes, string templateId, double x, double y, TaskBusinessProgram? program = null)
    {
        // Business areas pending from an earlier arrangement are discarded. Only the team branch
        // leaves this map empty.
        _pendingBusinessAreas.Clear();
        var ids = nodes.Select(n => n.Id).ToHashSet();
        var links = new HashSet<CanvasLayoutLink>();
        foreach (var node in nodes)
        {
            var sources = JsonSerializer.Deserialize<Guid[]>(
                node.Metadata.GetValueOrDefault("CanvasWorkspaceSourcesV1") ?? "[]") ?? Array.Empty<Guid>();
            // Self-references and sources outside this batch are dropped, so layout links only
            // join cards that are placed together.
            foreach (var source in sources)
                if (source != node.Id && ids.Contains(source))
                    links.Add(new CanvasLayoutLink(source, node.Id));
        }
        foreach (var edge in program?.Edges ?? [])
            links.Add(new CanvasLayoutLink(edge.FromId, edge.ToId));
        if (CanvasWorkflowStyles.IsTeamStyle(templateId))
        {
            // Existing teammates remain physically where the user placed them while the next
            // person is inserted without moving either adjacent node.
            var space = nodes.FirstOrDefault()?.Metadata.GetValueOrDefault("CanvasBusinessSpaceV1");
            // If the first node has no business space, nothing is anchored. Unapplied proposal
            // cards are left out so an earlier preview cannot anchor a new one.
            var anchored = _allNodes.Where(n => space is not null && n.Metadata.GetValueOrDefault("CanvasBusinessSpaceV1") == space
                && !n.Metadata.ContainsKey("CanvasWorkspaceProposalV1")).ToArray();
            var anchors = anchored.Select(n => (n, CanvasLayoutTemplates.ReadPlacement(n)))
                .Where(p => CanvasWorkflowStyles.IsTeamStyle(p.Item2?.TemplateId))
                .GroupBy(p => CanvasCompanyLayout.Area(LayoutItem(p.n))).ToDictionary(g => g.Key, g => g.First().Item2.Y);
            if (anchored.Length > 0)
            {
                // New team cards start at least 320 units right of the widest existing card in the
                // same business space, so the planner never overlaps a card the user placed.
                x = Math.Max(x, anchored.Max(n => n.PositionX + n.Width) + 320);
                // Anchored cards are measured as extending downward by their height (Y minus
                // Height), so the minimum is the lowest existing bottom edge. Taking the smaller
                // of that minus 320 and the requested y keeps new cards below every teammate
                // already in this space.
                y = Math.Min(y, anchored.Min(n => n.PositionY - n.Height) - 320);
            }
            var companyFrames = CanvasCompanyLayout.Plan(nodes.Select(LayoutItem).ToArray(), links.ToArray(), x, y, anchors)
                .ToDictionary(f => f.Id);
            foreach (var node in nodes)
            {
                node.PositionX = companyFrames[node.Id].X;
                node.PositionY = companyFrames[node.Id].Y;
                node.Metadata["CanvasBusinessAreaV1"] = CanvasCompanyLayout.Area(LayoutItem(node));
            }
            return;
        }
        var placements = CanvasTemplateLayoutService.Plan(templateId, nodes.Select(LayoutItem).ToArray(), links.ToArray(), x, y)
            .ToDictionary(frame => frame.Id);
        foreach (var node in nodes)
        {
            var frame = placements[node.Id];
            if (BusinessSpatialCatalog.IsBusiness(templateId))
            {
                var area = BusinessSpatialCatalog.Classify(templateId, LayoutItem(node)).Id;
                node.Metadata["CanvasBusinessAreaV1"] = area;
                _pendingBusinessAreas[node.Id] = area;
                var space = node.Metadata.GetValueOrDefault("CanvasBusinessSpaceV1");
                var existing = _allNodes.Where(n => n.Metadata.GetValueOrDefault("CanvasBusinessSpaceV1") == space
                    && n.Metadata.GetValueOrDefault("CanvasBusinessAreaV1") == area).ToArray();
                if (existing.Length > 0)
                {
                    // Existing nodes keep their already-placed local layout. The newly planned
                    // cards are inserted into an aligned free port below that footprint; nothing in
                    // the saved canvas moves and features may grow vertically by any amount.
                    var occupied = nodes.Where(n => BusinessSpatialCatalog.Classify(templateId, LayoutItem(n)).Id == area)
                        .Select(n => placements[n.Id]).ToArray();
                    frame = frame with
                    {
                        X = frame.X - occupied.Min(f => f.X) + existing.Min(n => n.PositionX),
                        Y = frame.Y - occupied.Max(f => f.Y) + existing.Min(n => n.PositionY - n.Height) - 280
                    };
                }
            }
            node.PositionX = frame.X;
            node.PositionY = frame.Y;
        }
    }

    private void StampCanvasWorkspaceLayout(NodeModel next, CanvasSpaceFrame frame, string templateId)
    {
        // Calm Flow owns every node's own geometry. Do not look for a source card or infer a
        // group position: each node geometry is already its self-contained feature footprint.
        var current = GetNodeLocked(next.Id);
        // A node that is not yet on the canvas is new, so it gets a fresh placement in the "open"
        // state.
        if (current is null)
        {
            next.Metadata["CanvasTemplatePlacementV1"] = CanvasLayoutTemplates.Stamp(
            templateId, frame,
            next.Metadata.GetValueOrDefault("CanvasBusinessAreaV1") ?? "",
            next.Metadata.GetValueOrDefault("CanvasBusinessSpaceV1") ?? "",
            "open");
            return;
        }
        var locked = CanvasLayoutTemplates.IsLayoutLocked(current);
        // A locked card may stay where it is but never move. Any shift over 0.1 units refuses the
        // whole stamp instead of relocating it.
        if (locked && (Math.Abs(current.PositionX - frame.X) > .1
                       || Math.Abs(current.PositionY - frame.Y) > .1))
            throw new InvalidOperationException("A manually placed source needs more room. Its position was preserved; use a revised copy or make room first.");
        // An unlocked card keeps its saved template, area, space and style, and only its frame is
        // updated. A card with no saved placement gets no stamp.
        if (!locked)
        {
            var existing = CanvasLayoutTemplates.ReadPlacement(current);
            if (existing is not null)
                next.Metadata["CanvasTemplatePlacementV1"] = CanvasLayoutTemplates.Stamp(
                    existing.TemplateId, frame, existing.Area, existing.Space, existing.Style);
        }
    }

    /// <summary>
    /// Read and bound the evidence that the user explicitly selected. The normal structural graph
    /// is supplemented, but no board-wide summaries or original files are added. A selected note
    /// that exceeds its workspace budget is refused instead of silently sent in part.
    /// </summary>
    private CanvasWorkspaceSource[] ReadCanvasWorkspaceSources(IEnumerable<Guid> ids)
    {
        // A null selection is treated as empty and duplicates are merged before the 24-note limit
        // applies, so the same note selected twice counts once.
        var selected = (ids ?? Array.Empty<Guid>()).Distinct().ToArray();
        if (selected.Length > 24)
            throw new InvalidOperationException("Select up to 24 notes for one focused Canvas revision.");
        var sources = selected.Select(id =>
        {
            var note = GetNodeClone(id) ?? throw new InvalidOperationException("A selected record is missing.");
            var media = CanvasVisualMedia.Kind(note).Length > 0;
            // Text records may change. Visual references are read-only so their unique identity
            // and original file remain attached; execution results are read-only too.
            if ((!CanvasWorkspaceRevisionPolicy.IsText(note) && !media) || IsBusinessAutomationRootAiTaskNode(note)
                || IsCanvasTaskPanelOnlyNode(note))
                throw new InvalidOperationException(
                    "Select text notes or image/video references. Existing Task and specialized media editing controls retain execution authority.");
            // Due to operator precedence, the 48,000 response limit applies only to non-media
            // notes, while the 1,000 prompt limit applies to every note.
            if (!media && (note.Response?.Length ?? 0) > 48_000
                || (note.Prompt?.Length ?? 0) > 1_000)
                throw new InvalidOperationException(
                    "A selected note is too large. No content was silently truncated.");
            return new CanvasWorkspaceSource(
                id, note.Prompt ?? "",
                media ? CanvasVisualMedia.Description(note)
                    : note.Metadata.ContainsKey("KnowledgeEvidenceV1")
                        ? KnowledgeEvidencePolicy.SourceText(KnowledgeEvidencePolicy.ReadSaved(note))
                        : note.Response ?? "",
                CanvasWorkspaceRevisionPolicy.Revision(note),
                !media && CanAiModifyCanvasNode(id)) { Kind = CanvasVisualMedia.SourceKind(note) };
        }).ToArray();
        // The total budget counts the content actually sent, such as the media description or the
        // evidence text, plus the titles. The response length itself is not counted.
        if (sources.Sum(s => s.Content.Length + s.Title.Length) > 60_000)
            throw new InvalidOperationException(
                "Selected notes exceed 60,000 characters. Narrow this edit; no hidden records are read.");
        return sources;
    }

    private void RequireCanvasWorkspaceSources(
        BoardMutationOwner board, long generation, IReadOnlyList<CanvasWorkspaceSource> sources)
    {
        // Board ownership is checked first so that a switched canvas is reported as a
        // cancellation, not as a content error.
        if (!IsBoardMutationOwnerCurrent(board))
            throw new OperationCanceledException("The active Canvas changed. No revision was applied.");
        RequireCanvasRevisionPermission(generation);
        foreach (var expected in sources)
        {
            // A completed task result has no saved revision to compare. It must never be marked
            // editable and is checked as a follow-up source instead.
            if (expected.Kind == "completed-task-result")
            {
                if (expected.Editable)
                    throw new InvalidOperationException("Execution results are always read-only.");
                RequireCanvasFollowUpSource(expected);
                continue;
            }
            var saved = GetNodeClone(expected.Id);
            // Any change to the revision, media kind or edit permission since reading invalidates
            // the preview. A removed note fails the same way.
            if (saved is null || CanvasWorkspaceRevisionPolicy.Revision(saved) != expected.Revision
                || expected.Kind != CanvasVisualMedia.SourceKind(saved)
                || expected.Editable != (CanvasVisualMedia.Kind(saved).Length == 0 && CanAiModifyCanvasNode(expected.Id)))
                throw new InvalidOperationException(
                    "A selected record or its editing permission changed. Create a new revision from the latest content.");
        }
    }

    /// <summary>
    /// Completely plan a new idea revision beside the original content without creating, applying,
    /// or saving anything. A normal idea re-layouts only its generated feature clusters; Calm Flow
    /// creates company-style zones below the entire selection and preserves every existing frame.
    /// The user applies the returned Preview later.
    /// </summary>
    public Task<CanvasWorkspacePreview> ProposeCanvasBusinessIdeaAsync(string idea, CancellationToken ct = default, string layoutTemplateId = "workflow-company", bool stagedPlanning = false)
        => ProposeCanvasWorkspaceRevisionCoreAsync(idea, null, ct, layoutTemplateId, stagedPlanning, true);

    /// <summary>
    /// Review an ambiguous Canvas instruction, or its Task-system continuation, without selecting a
    /// content mode and without writing anything. Selected records are already available as
    /// bounded source evidence; unselected design/task truth is intentionally excluded.
    /// </summary>
    public Task<CanvasWorkspacePreview> ProposeCanvasWorkspaceRevisionAsync(
        string request, IEnumerable<Guid>? selectedIds = null, CancellationToken ct = default,
        string layoutTemplateId = "business-auto", bool stagedPlanning = false)
        => ProposeCanvasWorkspaceRevisionCoreAsync(request, selectedIds, ct, layoutTemplateId, stagedPlanning, false);

    /// <summary>
    /// Append an execution continuation to the accepted Task system without writing it. The paid
    /// AI planning is cancelable; the caller must apply the returned preview before any post-action
    /// exists, completed work is reused, and undo can never silently remove active sibling work.
    /// </summary>
    public Task<CanvasWorkspacePreview> ProposeCanvasTaskFlowAsync(
        string request, IEnumerable<Guid>? selectedIds = null, CancellationToken ct = default,
        string layoutTemplateId = "workflow-company")
        => ProposeCanvasWorkspaceRevisionCoreAsync(request, selectedIds, ct,
            layoutTemplateId, false, false, taskFlow: true);
}
