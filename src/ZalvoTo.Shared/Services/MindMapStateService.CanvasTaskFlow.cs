/*
 * Turns a Canvas request into a previewed plan and applies it only when it adds new work. It also
 * saves moved template frames in a background loop and builds the presentation elements drawn over
 * board records. Finally, it chooses the bridge that file work goes through for the current
 * Canvas. Most entry points capture a board mutation owner first and recheck it after each await,
 * so work computed against a board that has since changed is rejected. Pending frames, the frame
 * sequence, revision tickets and the node list are read and written under _lock. A frame sync
 * started by QueueCanvasTemplateFrameSync is observed through
 * WaitForCanvasTemplateLayoutSyncAsync.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Services.Layout;
namespace ZalvoTo.Shared.Services;

/// <summary>
/// Canvas Task Flow, the Canvas visual language and revision application.
/// Mutations revalidate the original board owner and read the revision-ticket
/// store under the private lock.
/// </summary>
public partial class MindMapStateService : IMindMapService
{
    /// <summary>
    /// Proposes Canvas business work for the request and the selected records,
    /// then applies the proposal when it only adds new work.
    /// </summary>
    public async Task<CanvasWorkspaceApplied> SubmitCanvasTaskFlowAsync(string request, IEnumerable<Guid>? selectedIds = null, CancellationToken ct = default)
    {
        // The owner is captured before any await so the check after the proposal can tell whether
        // the board changed while the plan was being prepared.
        var owner = CaptureBoardMutationOwner();
        RequireBusinessReady(owner);
        // A null selection is treated as empty, Guid.Empty ids are dropped and duplicates are
        // removed before target resolution.
        var selected = (selectedIds ?? Array.Empty<Guid>()).Where(id => id != Guid.Empty).Distinct().ToArray();
        var targetId = ResolveCanvasBusinessExpansionTarget(selected);
        // Guid.Empty from the resolver means there is no expansion target, so a fresh task flow is
        // proposed; any other id expands that record.
        var preview = targetId == Guid.Empty
            ? await ProposeCanvasTaskFlowAsync(request, selected, ct, "workflow-company")
            : await ProposeCanvasBusinessExpansionAsync(targetId, request, ct: ct);
        ct.ThrowIfCancellationRequested();
        if (!IsBoardMutationOwnerCurrent(owner))
            throw new OperationCanceledException("The original Canvas changed. No plan was applied.");
        // Only plans made purely of "add" changes with no team assignments are applied here;
        // anything else is refused before the token is used.
        if (preview.Plan.TeamAssignments.Length > 0)
            throw new InvalidOperationException("Review the proposed team changes in the business editor before applying them.");
        if (preview.Plan.Changes.Any(c => c.Operation != "add"))
            throw new InvalidOperationException("This input creates new Canvas work only. Existing records require an explicit edit review.");
        return await ApplyCanvasWorkspaceRevisionAsync(preview.Token, ct);
    }

    private void QueueCanvasTemplateFrameSync(BoardMutationOwner owner, IEnumerable<Guid> ids)
    {
        // Pending ids from a different or absent owner are discarded, while ids queued for the
        // same owner accumulate until a sync pass takes them.
        lock (_lock)
        {
            if (_canvasTemplateFrameOwner is not { } current || !current.Equals(owner))
                _canvasTemplatePendingFrames.Clear();
            _canvasTemplateFrameOwner = owner;
            foreach (var id in ids) _canvasTemplatePendingFrames.Add(id);
            // Each call bumps the sequence, which lets a running sync notice that more ids arrived
            // while it was saving.
            var sequence = ++_canvasTemplateFrameSequence;
            _canvasTemplateFrameSyncError = "";
            _canvasTemplateFrameSync = SyncCanvasTemplateFramesAsync(owner, sequence);
        }
    }
    public async Task WaitForCanvasTemplateLayoutSyncAsync()
    {
        // Only the most recently started sync task is awaited; its failure is surfaced from the
        // stored message rather than from the task itself.
        await _canvasTemplateFrameSync;
        if (_canvasTemplateFrameSyncError is { Length: > 0 } error) throw new InvalidOperationException(error);
    }

    /// <summary>
    /// Each pass snapshots and clears the pending ids under the lock, then saves outside it. For
    /// example, ids A and B are queued at sequence 5, and C is queued during the save, making it 6.
    /// After the save, 6 differs from 5, so the owner stays set and the next pass picks up C.
    /// </summary>
    private async Task SyncCanvasTemplateFramesAsync(BoardMutationOwner owner, long sequence)
    {
        string error = "";
        var nodes = new List<NodeModel>();
        try
        {
            while (true)
            {
                nodes.Clear();
                BoardMutationOwner snapshotOwner;
                long observedSequence;
                lock (_lock)
                {
                    // The loop ends when the owner was replaced or cleared, the board moved on, or
                    // nothing is pending.
                    if (_canvasTemplateFrameOwner is not { } current ||
                        !current.Equals(owner) || !IsBoardMutationOwnerCurrent(owner) ||
                        _canvasTemplatePendingFrames.Count == 0)
                        break;
                    snapshotOwner = current;
                    observedSequence = _canvasTemplateFrameSequence;
                    foreach (var id in _canvasTemplatePendingFrames)
                    {
                        // Only frames still on the board are saved.
                        if (GetNodeLocked(id) is { } node) nodes.Add(node);
                    }
                    _canvasTemplatePendingFrames.Clear();
                }
                // With nothing to save, loop back: the lock check above breaks once the pending
                // set is empty, so this cannot spin.
                if (nodes.Count == 0) continue;
                // The frames already stand at their new places on the board; saving the board
                // commits them.
                if (!await SaveBoardCoreAsync(persistTrigger: BoardPersistTrigger.AutoSave, requireCommittedCurrentBoard: true))
                    throw new InvalidOperationException("The Canvas layout could not be saved.");
                lock (_lock)
                {
                    // The owner is released only if no queue call happened during the save;
                    // otherwise the newly added ids keep it set.
                    if (_canvasTemplateFrameSequence == observedSequence)
                    {
                        _canvasTemplateFrameOwner = null;
                        _canvasTemplatePendingFrames.Clear();
                    }
                }
            }
        }
        catch (Exception ex) { error = ex.Message; }
        // Final cleanup applies only when this task's sequence is still the latest. The error is
        // always written, and an empty message clears an earlier failure.
        lock (_lock)
        {
            if (_canvasTemplateFrameOwner is { } current && current.Equals(owner) && _canvasTemplateFrameSequence == sequence)
            {
                _canvasTemplateFrameOwner = null;
                _canvasTemplatePendingFrames.Clear();
            }
            _canvasTemplateFrameSyncError = error;
        }
    }

    /// <summary>
    /// The result is a JSON fingerprint of the spatial descriptions that touch the given sources.
    /// Documents are ordered by CreatedAt then ProposalId, and each slot keeps its last element. An
    /// element is kept only if every one of its sources is in the allowed set. The output is then
    /// sorted by slot ordinally.
    /// </summary>
    private string ReadCanvasVisualContext(IReadOnlyList<CanvasWorkspaceSource> sources)
    {
        var allowed = sources.Select(s => s.Id).ToHashSet();
        lock (_lock)
        {
            // GroupBy keeps elements in encounter order, so Last picks the element from the latest
            // document for that slot.
            var json = JsonSerializer.Serialize(_allNodes
                .Select(CanvasVisualLanguage.Read).OfType<CanvasVisualDocument>()
                .OrderBy(d => d.CreatedAt).ThenBy(d => d.ProposalId)
                .SelectMany(d => d.Elements.Select(e => (d, e)))
                .GroupBy(p => CanvasVisualSlot(p.e)).Select(g => g.Last())
                .Where(p => p.e.Sources.All(s => allowed.Contains(s.NodeId)))
                .OrderBy(p => CanvasVisualSlot(p.e), StringComparer.Ordinal)
                .Select(p => new { p.d.ProposalId, p.d.CreatedAt, p.e.Key, p.e.Kind, p.e.Title, p.e.Text, p.e.Items,
                    Records = p.e.Sources.Select(s => s.NodeId.ToString("D")).ToArray() }).ToArray(),
                CanvasWorkspaceRevisionPolicy.Json);
            // Oversized context is rejected instead of truncated, so the stored fingerprint always
            // covers every matching element.
            if (json.Length > 18_000)
                throw new InvalidOperationException("Select fewer records to review their existing spatial descriptions without truncation.");
            return json;
        }
    }
    private void RequireCanvasVisualContext(IReadOnlyList<CanvasWorkspaceSource> sources, string expected)
    {
        // Plain string equality means any edited, added or removed matching element invalidates
        // the prepared revision.
        if (ReadCanvasVisualContext(sources) != expected)
            throw new InvalidOperationException("A selected spatial description changed. Prepare a new revision from the current Canvas.");
    }
    /// <summary>
    /// A slot is the first source's id in "D" format joined to the kind. For example, an "items"
    /// element anchored on record R maps to "R:items", so two documents describing R's items
    /// compete for one slot.
    /// </summary>
    private static string CanvasVisualSlot(CanvasVisualDefinition e) => e.Sources[0].NodeId.ToString("D") + ":" + e.Kind;
    /// <summary>
    /// The count is of distinct slots, not elements. Existing elements count only while their
    /// anchor node still exists. With 95 occupied slots, a candidate adding one new slot and
    /// reusing an old one reaches 96 and passes, while two new slots reach 97 and fail.
    /// </summary>
    private void RequireCanvasVisualCapacity(CanvasVisualDocument candidate)
    {
        var slots = _allNodes.Select(CanvasVisualLanguage.Read).OfType<CanvasVisualDocument>()
            .SelectMany(d => d.Elements).Where(e => GetNodeLocked(e.Sources[0].NodeId) != null)
            .Select(CanvasVisualSlot).ToHashSet(StringComparer.Ordinal);
        foreach (var element in candidate.Elements) slots.Add(CanvasVisualSlot(element));
        if (slots.Count > 96)
            throw new InvalidOperationException("This Canvas already has 96 presentation elements. Revise existing headings or lists instead of adding more.");
    }
    /// <summary>
    /// If the owner is unsettled or stale, the growth view is unsettled, or the epochs differ, an
    /// unsettled snapshot with no elements is returned instead of a partial one.
    /// </summary>
    public CanvasVisualSnapshot ReadCanvasVisualLanguage(bool korean)
    {
        var owner = CaptureBoardMutationOwner();
        var growth = ReadCanvasGrowthPresentation();
        // Both locks are taken in this order, ownership lock outside _lock.
        lock (_boardOwnershipLock)
        lock (_lock)
        {
            if (!owner.IsSettled || !IsBoardMutationOwnerCurrent(owner) || !growth.Settled || owner.Epoch != growth.Epoch)
                return new(owner.BoardId?.ToString("D") ?? "", owner.Epoch, false, korean, Array.Empty<CanvasVisualElement>(), 0);

            var all = _allNodes.Where(n => !IsCanvasTaskPanelOnlyNode(n)).ToDictionary(n => n.Id);
            var states = growth.Nodes.ToDictionary(n => n.Id);
            int unavailable = 0;
            var parsed = new Dictionary<string, (CanvasVisualDocument Document, CanvasVisualDefinition Definition)>(StringComparer.Ordinal);
            var documents = all.Values.Where(n => n.Metadata.ContainsKey("CanvasVisualLanguageV1")).Select(CanvasVisualLanguage.Read).ToArray();
            // Nodes carrying the metadata key whose document cannot be read are counted as
            // unavailable rather than skipped silently.
            unavailable += documents.Count(d => d == null);
            // Preserve the real proposal order while retaining only each
            // Canvas slot's most recent element.
            foreach (var document in documents.OfType<CanvasVisualDocument>().OrderBy(d => d.CreatedAt).ThenBy(d => d.ProposalId))
            foreach (var element in document.Elements)
                parsed[CanvasVisualSlot(element)] = (document, element);

            // Placement starts from every visible node's box, and each placed element is appended
            // so later elements avoid it.
            var frames = all.Values.Select(Frame).ToList();
            var result = new List<CanvasVisualElement>();
            foreach (var (document, element) in parsed.Values)
            {
                // Elements beyond 96 are counted as unavailable, matching the capacity limit
                // enforced when adding.
                if (result.Count >= 96) { unavailable++; continue; }
                var sources = element.Sources.Where(s => all.ContainsKey(s.NodeId)).Select(s => all[s.NodeId]).ToArray();
                // Without its first source, which serves as the anchor, an element cannot be
                // positioned and is counted unavailable.
                if (!all.TryGetValue(element.Sources[0].NodeId, out var anchor)) { unavailable++; continue; }
                var key = document.ProposalId.ToString("D") + ":" + element.Key;
                // The first 16 bytes of the SHA-256 of "proposalId:key" give a stable id, so the
                // same element maps to the same Guid on every read.
                var id = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(key))[..16]);
                var rows = element.Sources.Select(s =>
                {
                    // A missing source still yields a row flagged as missing, so the element shows
                    // the gap instead of shrinking.
                    if (!all.TryGetValue(s.NodeId, out var n)) return new CanvasVisualRow(s.NodeId, "", "missing", "missing", true);
                    // Root automation task nodes report their growth status, or "unknown" without
                    // a state; other records are labelled "record".
                    bool root = IsBusinessAutomationRootAiTaskNode(n);
                    return CanvasVisualMedia.Describe(new(n.Id, n.Prompt ?? "", root ? "task" : "record",
                        root ? states.GetValueOrDefault(n.Id)?.Status ?? "unknown" : "record", false), n);
                }).ToArray();
                var box = element.Kind == "gallery" ? CanvasVisualMedia.GallerySize(element.Title, rows) : CanvasVisualLanguage.Size(element);
                var frame = CanvasVisualPlacement.Place(id, sources.Select(Frame).ToArray(), frames, box.W, box.H);
                // A null frame means placement found no room, and the element is counted
                // unavailable.
                if (frame == null) { unavailable++; continue; }
                frames.Add(frame);
                // Text kinds are routed to the panel when a source is gone or its current revision
                // differs from the one the element was written against.
                var panelSource = element.Kind is "heading" or "annotation" or "items" &&
                    element.Sources.Any(s => !all.TryGetValue(s.NodeId, out var n) || CanvasWorkspaceRevisionPolicy.Revision(n) != s.Revision);
                result.Add(new(key, anchor.Id, anchor.PositionX, anchor.PositionY,
                    states.GetValueOrDefault(anchor.Id)?.Space ?? "", element.Kind, element.Title, element.Text, element.Items.ToArray(), rows, panelSource,
                    frame.X, frame.Y, frame.Width, frame.Height));
            }
            return new(owner.BoardId?.ToString("D") ?? "", owner.Epoch, true, korean, result.ToArray(), unavailable);
        }
        // Width and height are clamped to at least 1 so zero-size nodes still occupy a frame.
        CanvasSpaceFrame Frame(NodeModel n) => new(n.Id, n.PositionX, n.PositionY,
            Math.Max(1, n.Width), Math.Max(1, n.Height), false);
    }

    private IBridgeService _bridgeService
    {
        get
        {
            // The current run's scoped bridge, set by PrepareOwnedCanvasFolderAsync, takes
            // precedence over everything else.
            if (_canvasTaskRunOwner.Value?.ScopedBridge is { } scoped) return scoped;
            if (_workspaceBridgeService is not ICanvasWorkspaceBridge factory || factory.ScopedCanvasId is not null)
                return _workspaceBridgeService;
            var owner = CaptureBoardMutationOwner();
            // Without a settled owner and a non-empty board id, the unscoped workspace bridge is
            // used.
            if (!owner.IsSettled || owner.BoardId is not { } boardId || boardId == Guid.Empty)
                return _workspaceBridgeService;
            // The cache is cleared wholesale once it passes the limit, and entries are keyed by
            // board and epoch so a new epoch gets a fresh client.
            if (_canvasBridgeClients.Count > DeltaSaveMaxChangedNodes) _canvasBridgeClients.Clear();
            return _canvasBridgeClients.GetOrAdd((boardId, owner.Epoch), k => factory.ForCanvas(k.Item1, "task"));
        }
    }

    /// <summary>
    /// Scopes the run to the bridge of its own Canvas folder. A primary Canvas
    /// without a folder is saved into one first; the folder being executed
    /// remains the only mutation authority.
    /// </summary>
    private async Task PrepareOwnedCanvasFolderAsync(CanvasTaskRunOwner run, CancellationToken ct)
    {
        if (_workspaceBridgeService is not ICanvasWorkspaceBridge factory) return;
        // Without a scoped id or a run board id, the run fails with an IOException before any
        // folder is read.
        var id = factory.ScopedCanvasId ?? run.Board.BoardId ??
            throw new IOException("Open a Canvas before running work.");
        var manifest = await factory.ReadCanvasWorkspaceAsync(id, ct);
        // The run is rechecked after each await so a cancelled or superseded run stops before
        // touching the folder.
        EnsureCanvasTaskRunCurrent(ct);
        if (manifest is null)
        {
            // An explicitly scoped bridge must already have its folder.
            if (factory.ScopedCanvasId is not null)
                throw new IOException("The independent Task's original Canvas folder is missing. Nothing was replayed.");
            // An unscoped Canvas with no folder is persisted once. The folder is then re-read, and
            // a missing folder or a "Save Failed" status aborts the run.
            await PersistProductionBoardOnSettleAsync(run.RootId, run.Board);
            EnsureCanvasTaskRunCurrent(ct);
            if (await factory.ReadCanvasWorkspaceAsync(id, ct) is null || SyncStatus == "Save Failed")
                throw new IOException("Save this Canvas into its independent folder before running work. Shared Workspace execution is disabled.");
        }
        run.ScopedBridge = factory.ForCanvas(id, "task");
    }
    /// <summary>
    /// For example, "img.png" becomes "assets/canvas/&lt;id&gt;/img.png" under a scoped bridge, and
    /// "assets/img.png" otherwise.
    /// </summary>
    private string OwnedCanvasAssetPath(string fileName) =>
        _bridgeService is ICanvasWorkspaceBridge { ScopedCanvasId: { } id }
            ? $"assets/canvas/{id:D}/{fileName}"
            : "assets/" + fileName;

    public CanvasWorkspaceApplied ApplyCanvasWorkspaceRevision(string token) => ApplyCanvasWorkspaceRevision(token, null);
    private CanvasWorkspaceApplied ApplyCanvasWorkspaceRevision(string token, CanvasBusinessWorkflowGeometry? businessLayout)
    {
        CanvasRevisionTicket ticket;
        // The ticket is looked up under the lock, but its JSON is deserialized and its expiry
        // checked outside it.
        lock (_lock)
            ticket = _canvasRevisionTickets.GetValueOrDefault(token) ?? throw new InvalidOperationException("This revision preview is missing or was already applied.");
        var preview = JsonSerializer.Deserialize<CanvasWorkspacePreview>(ticket.PreviewJson, CanvasWorkspaceRevisionPolicy.Json)!;
        if (preview.ExpiresAt < DateTimeOffset.UtcNow) throw new InvalidOperationException("This revision preview expired.");
        // Re-check admission at the mutation boundary; a request may have been
        // held in flight since it was submitted.
        EnsureDesktopTaskAdmission();
        CanvasWorkspaceApplied? applied = null;
        // The mutation runs under the ticket's board owner. A false result means that board is no
        // longer current, which becomes OperationCanceledException.
        if (!TryExecuteBoardOwnerMutation(ticket.Board, () =>
        {
            lock (_lock)
            {
                var current = _canvasRevisionTickets.GetValueOrDefault(token);
                // Comparing by reference rejects a concurrent apply, and a token now mapped to a
                // different ticket, even when the token string matches.
                if (current is null || !ReferenceEquals(ticket, current)) throw new InvalidOperationException("This revision preview is missing or was already applied.");
                applied = ApplyCanvasWorkspacePreviewLocked(token, ticket, preview, businessLayout);
            }
        })) throw new OperationCanceledException("The Canvas changed before application.");
        return applied!;
    }
}
