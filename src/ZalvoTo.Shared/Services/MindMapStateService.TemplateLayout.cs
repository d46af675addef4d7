/*
 * Arranges a selection of Canvas nodes with a layout template in two steps: a preview that stores
 * a ticket, then an apply that redeems it. PrepareCanvasTemplateLayout reads links between the
 * selected nodes, plans new frames, makes room around them and stores the preview as JSON with the
 * board owner and a fingerprint of the current layout. ApplyCanvasTemplateLayout rejects the
 * ticket if that fingerprint no longer matches, then runs one undoable frame command. The last two
 * methods register a planning draft session and attach later run progress to it. All shared state
 * is guarded by _lock.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Kernel;
using ZalvoTo.Shared.Services.UndoRedo;
using ZalvoTo.Shared.Services.Layout;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    /// <summary>
    /// Nodes are sorted by Id so the hash ignores list order; a move, resize, prompt edit,
    /// arrangeability change, any of the four placement or source metadata entries, or a changed
    /// automation edge all give a different value.
    /// </summary>
    private string CanvasLayoutFingerprint() =>
        CanvasBusinessPolicy.Hash(JsonSerializer.Serialize(_allNodes.OrderBy(n => n.Id)
            .Select(n => new { n.Id, n.PositionX, n.PositionY, n.Width, n.Height, n.Prompt, n.ContentType, Arrange = CanArrangeCanvasTemplateNode(n), Placement = n.Metadata?.GetValueOrDefault("CanvasTemplatePlacementV1"), Sources = n.Metadata?.GetValueOrDefault("CanvasWorkspaceSourcesV1"), Business = n.Metadata?.GetValueOrDefault("CanvasBusinessAreaV1"), BusinessSubgroup = n.Metadata?.GetValueOrDefault("CanvasBusinessSubgroupV1") })) +
            "\n" + JsonSerializer.Serialize(GetBusinessAutomationEdgesLocked()));

    private CanvasLayoutLink[] ReadCanvasLayoutLinks(IReadOnlySet<Guid> ids)
    {
        var links = new HashSet<CanvasLayoutLink>();
        // Keeps only flow or context edges whose two ids parse, differ and both lie inside the
        // selection.
        foreach (var link in GetBusinessAutomationEdgesLocked())
            if (Guid.TryParse(link.SourceNodeId, out var a) && Guid.TryParse(link.TargetNodeId, out var b) && a != b && ids.Contains(a) && ids.Contains(b) && (IsBusinessAutomationFlowEdge(link) || IsBusinessAutomationContextEdge(link))) links.Add(new(a, b));
        foreach (var node in _allNodes.Where(n => ids.Contains(n.Id)))
        {
            // The metadata holds a JSON array of source node ids; values over 4096 characters are
            // skipped unread.
            var raw = node.Metadata?.GetValueOrDefault("CanvasWorkspaceSourcesV1"); if (raw is null || raw.Length > 4096) continue;
            // Malformed JSON is ignored, so one bad entry costs only that node's source links;
            // each valid source becomes a link from the source to this node.
            try { foreach (var source in JsonSerializer.Deserialize<Guid[]>(raw) ?? []) if (source != node.Id && ids.Contains(source)) links.Add(new(source, node.Id)); }
            catch (JsonException) { }
        }
        if (links.Count > 8192) throw new InvalidOperationException("Choose a smaller area for layout review.");
        // Sorting by From then To gives the planner the same input order for the same links.
        return [.. links.OrderBy(e => e.From).ThenBy(e => e.To)];
    }

    /// <summary>Builds a short-lived layout preview ticket for the selected nodes. Protected or locked placements stay fixed.</summary>
    public CanvasTemplateLayoutPreview PrepareCanvasTemplateLayout(string templateId, IEnumerable<Guid> selectedIds, string spatialStyle = "open", CanvasSpatialHints? hints = null)
    {
        // Called only for its effect of rejecting an unknown template id; the result is not used.
        CanvasLayoutTemplates.Get(templateId);
        if (!BusinessSpatialCatalog.Styles.Contains(spatialStyle)) throw new InvalidOperationException("Unknown spatial style.");
        var owner = CaptureBoardMutationOwner();
        // Only a settled board that is still the current owner can be previewed, and that owner is
        // stored in the ticket for apply.
        if (!owner.IsSettled || !IsBoardMutationOwnerCurrent(owner)) throw new InvalidOperationException("Open a settled Canvas before arranging it.");
        lock (_lock)
        {
            if (IsDragging || _resizeBeforeState.HasValue) throw new InvalidOperationException("Finish moving or resizing nodes first.");
            var ids = selectedIds.Distinct().ToArray();
            // Besides 1 to 512 distinct selected ids, the whole board must hold no more than 4096
            // nodes.
            if (ids.Length is < 1 or > 512 || _allNodes.Count > 4096) throw new InvalidOperationException("Select between 1 and 512 Canvas nodes for one layout review.");
            // Clones keep the preview unaffected by later edits to the live nodes.
            var originalNodes = ids.Select(id => GetNodeLocked(id)?.Clone() ?? throw new InvalidOperationException("A selected node was removed.")).ToArray();
            if (CanvasWorkflowStyles.IsTeamStyle(templateId) && originalNodes.Select(n => n.Metadata?.GetValueOrDefault("CanvasBusinessSpaceV1")).OfType<string>().Distinct(StringComparer.Ordinal).Count() > 1)
                throw new InvalidOperationException("Choose one business for a team workflow. Separate businesses retain their own teams.");
            // Protected nodes stay in the preview as fixed frames but are left out of planning.
            var nodes = originalNodes.Where(CanArrangeCanvasTemplateNode).ToArray(); if (nodes.Length == 0) throw new InvalidOperationException("Selected records are protected, manually positioned, or running. User records need Edit user records permission; locked placements stay fixed.");
            var movableIds = nodes.Select(n => n.Id).ToHashSet();
            var ids2 = ids.ToHashSet(); var links = ReadCanvasLayoutLinks(ids2);
            // The plan is anchored at the smallest X and largest Y of the movable nodes; for nodes
            // at (100, 40) and (300, 220) that is (100, 220).
            var plan = CanvasTemplateLayoutService.Plan(templateId, nodes.Select(LayoutItem).ToArray(), links.Where(e => movableIds.Contains(e.From) && movableIds.Contains(e.To)).ToArray(), nodes.Min(n => n.PositionX), nodes.Max(n => n.PositionY), hints ?? new CanvasSpatialHints(spatialStyle, []));
            // Picks one of three ways to fit the plan among every board node: team styles make
            // room by workflow, business templates resolve by each node's classified area, and
            // other templates use the generic expansion.
            var instanceExpansion = CanvasWorkflowStyles.IsTeamStyle(templateId) ? CanvasBusinessWorkflowLayout.MakeRoom(_allNodes.Select(n => LayoutFrame(n)).ToArray(), plan) : BusinessSpatialCatalog.IsBusiness(templateId) ? BusinessSpatialExpansion.Resolve(_allNodes.Select(n => LayoutFrame(n)).ToArray(), plan, nodes.ToDictionary(n => n.Id, n => BusinessSpatialCatalog.Classify(templateId, LayoutItem(n)).Id)) : CanvasExpansionLayoutService.Expand(_allNodes.Select(n => LayoutFrame(n)).ToArray(), plan);
            var selectedFrames = originalNodes.Select(n => LayoutFrame(n)).ToArray();
            // Any selected node missing from the expansion result keeps its current frame.
            var expanded = selectedFrames.Select(f => instanceExpansion.GetValueOrDefault(f.Id) ?? f).ToArray();
            var preview = new CanvasTemplateLayoutPreview(Guid.NewGuid().ToString("N"), templateId, selectedFrames, expanded, links,
                originalNodes.ToDictionary(n => n.Id, n => n.Prompt ?? ""), originalNodes.Where(n => !movableIds.Contains(n.Id)).Select(n => n.Id).ToArray(), DateTimeOffset.UtcNow.AddMinutes(MindCanvasAgentReportHeightSafety)) { SpatialStyle = spatialStyle,
                Areas = BusinessSpatialCatalog.IsBusiness(templateId) ? BusinessSpatialLayout.Describe(templateId, nodes.Select(LayoutItem).ToArray(), expanded) : []
            };
            // Expired tickets are removed before a new one is added.
            foreach (var old in _canvasLayoutTickets.Where(p => JsonSerializer.Deserialize<CanvasTemplateLayoutPreview>(p.Value.Json)!.ExpiresAt < DateTimeOffset.UtcNow).Select(p => p.Key).ToArray()) _canvasLayoutTickets.Remove(old);
            // Once 12 or more tickets remain, all are dropped, which invalidates older previews.
            if (_canvasLayoutTickets.Count >= 12) _canvasLayoutTickets.Clear();
            var stored = JsonSerializer.Serialize(preview);
            // The ticket keeps the serialized preview with the owner, edit generation and layout
            // fingerprint, so apply checks against the state seen here.
            _canvasLayoutTickets.Add(preview.Token, new(stored, owner, _canvasUserEditGeneration, CanvasLayoutFingerprint(), ids));
            // Returns a fresh copy of the stored JSON, so the caller sees exactly what apply will
            // read back.
            return JsonSerializer.Deserialize<CanvasTemplateLayoutPreview>(stored)!;
        }
    }

    /// <summary>Applies a fresh preview ticket after confirming the canvas epoch and movable-node geometry are unchanged. Locked records stay fixed.</summary>
    public int ApplyCanvasTemplateLayout(string token)
    {
        CanvasLayoutTicket ticket;
        // Only the lookup needs the lock; later checks run inside the owner mutation.
        lock (_lock) ticket = _canvasLayoutTickets.GetValueOrDefault(token) ?? throw new InvalidOperationException("The layout preview expired or was already applied.");
        var preview = JsonSerializer.Deserialize<CanvasTemplateLayoutPreview>(ticket.Json)!;
        if (preview.ExpiresAt < DateTimeOffset.UtcNow) throw new InvalidOperationException("The layout preview expired. Preview the current Canvas again.");
        var count = 0;
        // A false result means the ticket's board is no longer current, reported as a
        // cancellation.
        if (!TryExecuteBoardOwnerMutation(ticket.Owner, () =>
        {
            if (!_canvasLayoutTickets.ContainsKey(token)) throw new InvalidOperationException("The layout was already applied.");
            RequireCanvasRevisionPermission(ticket.Permission);
            // Any drift in the fingerprinted layout since preview aborts before anything is
            // written.
            if (IsDragging || _resizeBeforeState.HasValue || ticket.Fingerprint != CanvasLayoutFingerprint()) throw new InvalidOperationException("The Canvas geometry, source or permissions changed. Preview the layout again; nothing moved.");
            var protectedIds = preview.ProtectedIds.ToHashSet();
            var frames = preview.After.Where(f => !protectedIds.Contains(f.Id)).ToArray();
            var command = CreateCanvasTemplateFrameCommand(frames, preview.TemplateId, ticket.Owner, "Arrange selected Canvas area", preview.SpatialStyle);
            // The ticket is spent even when no frame changes.
            _canvasLayoutTickets.Remove(token);
            if (command is null) return;
            _undoRedo.ExecuteCommand(command);
            // Counts every non-protected frame passed to the command, including any it left
            // unchanged.
            count = frames.Length;
        })) throw new OperationCanceledException("The active Canvas changed. No layout was applied.");
        return count;
    }

    /// <summary>
    /// Builds before and after frame states for one undoable step; returns null when no frame
    /// differs.
    /// </summary>
    private CanvasTemplateFrameCommand? CreateCanvasTemplateFrameCommand(IEnumerable<CanvasSpaceFrame> frames, string templateId, BoardMutationOwner owner, string description, string spatialStyle = "open")
    {
        // One fallback space id is shared by every frame in this call whose node has no stored
        // space.
        string fallback = Guid.NewGuid().ToString("N"); var before = new Dictionary<Guid, TemplateFrameState>(); var after = new Dictionary<Guid, TemplateFrameState>();
        foreach (var frame in frames)
        {
            var node = GetNodeLocked(frame.Id) ?? throw new InvalidOperationException("A layout target was removed."); var old = new TemplateFrameState(node.PositionX, node.PositionY, node.Width, node.Height, node.Metadata?.GetValueOrDefault("CanvasTemplatePlacementV1"));
            var info = CanvasLayoutTemplates.ReadPlacement(node); var area = CanvasWorkflowStyles.IsTeamStyle(templateId) ? CanvasCompanyLayout.Area(LayoutItem(node)) : BusinessSpatialCatalog.IsBusiness(templateId) ? BusinessSpatialCatalog.Classify(templateId, LayoutItem(node)).Id : ""; var space = string.IsNullOrEmpty(info?.Space) ? fallback : info.Space;
            var next = new TemplateFrameState(frame.X, frame.Y, frame.Width, frame.Height, CanvasLayoutTemplates.Stamp(templateId, frame, area, space, spatialStyle));
            // Only frames whose state compares unequal enter the before and after maps.
            if (old != next) { before.Add(frame.Id, old); after.Add(frame.Id, next); }
        }
        return before.Count == 0 ? null : new CanvasTemplateFrameCommand(this, owner, before, after, description);
    }

    public event Action? CanvasPlanningDraftChanged;

    private void BeginCanvasPlanningDraft(Guid rootId, BoardMutationOwner board, long permission, CanvasWorkspaceSource[] sources, CancellationToken ct, bool staged = false)
    {
        lock (_lock)
        {
            // At most 8 draft sessions may be active at once.
            if (_canvasDraftSessions.Count >= 8) throw new InvalidOperationException("Too many active Canvas drafts.");
            _canvasDraftSessions.Add(rootId, new CanvasDraftSession(rootId, board, permission, sources, ct) { Staged = staged });
        }
        // Raised after leaving the lock so handlers can call back into the service.
        CanvasPlanningDraftChanged?.Invoke();
    }

    private void ConfigureCanvasDraftProgress(Guid stepId, BridgeCodexRunRequest request)
    {
        // The board ownership lock is taken before _lock.
        lock (_boardOwnershipLock) lock (_lock)
            {
                // Requests that are not canvas revisions, or whose session is missing, cancelled
                // or on a replaced board, are left unchanged.
                if (request.NodeKind != "canvas-revision" || !_canvasDraftSessions.TryGetValue(stepId, out var session) || session.Cancellation.IsCancellationRequested || !IsBoardMutationOwnerCurrent(session.Board)) return;
                session.RequestId = request.ProgressId ?? ""; session.TransportRevision = 0;
                // A seeded session keeps its items; otherwise the draft starts empty for the new
                // request.
                if (!session.HasSeed) session.Items = [];
                // Stores the elapsed session time at dispatch as the offset for this request.
                session.DispatchOffset = session.Clock.ElapsedMilliseconds;
                request.CanvasDraftStreaming = true;
            }
    }
}
