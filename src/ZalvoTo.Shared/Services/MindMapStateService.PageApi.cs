using System.Text.Json;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Services.Layout;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// The members the pages and components call on the service: business controls, work plans,
/// copied workflows, Program revisions and document revision checks.
/// </summary>
public partial class MindMapStateService : IMindMapService
{
    // ---- business controls ----
    /// <summary>Raised when a business card asks the Canvas tools to show its controls.</summary>
    public event Action<CanvasBusinessControlsSelection>? CanvasBusinessControlsOpened;

    /// <summary>
    /// Opens the controls of a business plan for the board and epoch the caller read; a stale
    /// board, epoch or a plan that is no longer a business program opens nothing.
    /// </summary>
    public void OpenCanvasBusinessControls(string boardId, long epoch, Guid planId)
    {
        var selection = new CanvasBusinessControlsSelection(boardId, epoch, planId);
        if (IsCanvasOperationViewCurrent(selection)) CanvasBusinessControlsOpened?.Invoke(selection);
    }

    /// <summary>
    /// The business work plans on the board (all, or the one given), oldest first, with their
    /// latest run. A plan without a run can start when the start checks pass; otherwise the first
    /// failing check is its hold reason.
    /// </summary>
    public CanvasBusinessWorkPlanRow[] ReadCanvasBusinessWorkPlans(Guid? planId = null)
    {
        var owner = CaptureBoardMutationOwner();
        if (!owner.IsSettled) return [];
        var rows = new List<CanvasBusinessWorkPlanRow>();
        foreach (var node in AllNodes.Where(n => (planId is null || n.Id == planId) && n.Metadata.ContainsKey("CanvasBusinessWorkBindingV1"))
                     .OrderBy(n => n.CreatedAt).ThenBy(n => n.Id))
        {
            TaskBusinessProgram? program;
            try { program = GetTaskBusinessProgram(node.Id); }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException) { continue; }
            if (program is null) continue;
            var run = GetTaskBusinessProgramRuns(node.Id).OrderBy(r => r.StartedAt).LastOrDefault();
            var hold = "";
            if (run is null)
            {
                try { ValidateCanvasBusinessWorkStart(program); }
                catch (Exception ex) when (ex is InvalidOperationException or JsonException or ArgumentException) { hold = ex.Message; }
            }
            rows.Add(new CanvasBusinessWorkPlanRow(node.Id,
                string.IsNullOrWhiteSpace(node.Prompt) ? program.Goal : node.Prompt,
                run?.Status ?? "not-run", program.Blocks.Count,
                run?.Blocks.Count(b => b.Status == MediaGenerationStatusCompleted) ?? 0,
                run?.Blocks.Count(b => b.Status is "running" or "starting") ?? 0,
                run is null && hold.Length == 0, hold, run?.Id));
        }
        return IsBoardMutationOwnerCurrent(owner) ? rows.ToArray() : [];
    }

    // ---- copied workflows ----
    /// <summary>The reviewed structure of a copied workflow, pinned by the node's fingerprint.</summary>
    public CanvasCopiedWorkflowPreview PreviewCopiedWorkflow(Guid nodeId)
    {
        var owner = CaptureBoardMutationOwner();
        if (!owner.IsSettled) throw new InvalidOperationException("The Canvas is still loading. Try again.");
        var node = GetNodeClone(nodeId) ?? throw new InvalidOperationException("The copied note was removed.");
        var draft = CanvasCopiedWorkflowPolicy.Read(node);
        return new CanvasCopiedWorkflowPreview(owner.BoardId, node.Id, node.Prompt ?? draft.Program.Goal,
            CanvasCopiedWorkflowPolicy.Fingerprint(node), draft);
    }

    /// <summary>
    /// Turns the previewed copy into an idle Task definition (nothing runs) and saves it, only
    /// while the board and the copy are the ones the owner reviewed.
    /// </summary>
    public async Task PrepareCopiedWorkflowAsync(Guid? boardId, Guid nodeId, string fingerprint)
    {
        var owner = CaptureBoardMutationOwner();
        if (!owner.IsSettled || owner.BoardId != boardId)
            throw new InvalidOperationException("The Canvas changed. Review the copied workflow again.");
        if (!TryExecuteBoardOwnerMutation(owner, () =>
        {
            var node = GetNodeClone(nodeId) ?? throw new InvalidOperationException("The copied note was removed.");
            ReplaceNodeSnapshotWithoutUndo(CanvasCopiedWorkflowPolicy.Prepare(node, fingerprint), true, true, true);
        })) throw new OperationCanceledException("The Canvas changed.");
        await PersistTaskBusinessProgramAsync(nodeId, owner, CancellationToken.None);
    }

    // ---- Program revision ----
    /// <summary>
    /// Applies a reviewed Program revision by its preview token, once: the source is re-checked
    /// against the board, permission and AI settings it was prepared with.
    /// </summary>
    public CanvasProgramRevisionApplied ApplyCanvasProgramRevision(string token)
    {
        CanvasProgramTicket ticket;
        lock (_lock)
            ticket = _canvasProgramTickets.GetValueOrDefault(token) ?? throw new InvalidOperationException("This business-flow preview is missing or was already applied.");
        var preview = JsonSerializer.Deserialize<CanvasProgramRevisionPreview>(ticket.PreviewJson, CanvasProgramRevisionPolicy.Json)!;
        if (preview.ExpiresAt < DateTimeOffset.UtcNow) throw new InvalidOperationException("This business-flow preview expired.");
        if (ticket.Settings != BusinessSettingsStamp()) throw new InvalidOperationException("AI settings changed. Review again.");
        CanvasProgramRevisionApplied? applied = null;
        if (!TryExecuteBoardOwnerMutation(ticket.Board, () =>
        {
            lock (_lock)
            {
                if (!ReferenceEquals(_canvasProgramTickets.GetValueOrDefault(token), ticket))
                    throw new InvalidOperationException("This business-flow preview is missing or was already applied.");
                RequireCanvasProgramRevisionSource(ticket.Board, ticket.Permission, preview.Source, preview.References);
                var program = CanvasProgramRevisionPolicy.BuildNext(preview.Source, preview.Plan);
                var root = GetNodeClone(preview.Source.RootId)!;
                root.Metadata["TaskBusinessProgramV1"] = TaskBusinessProgramPolicy.Serialize(program);
                ReplaceNodeSnapshotWithoutUndo(root, true, true, true);
                _canvasProgramTickets.Remove(token);
                applied = new CanvasProgramRevisionApplied(root.Id, program.Revision,
                    preview.Impact.Count(i => i.Changed), preview.Impact.Count(i => !i.Changed), preview.PreservedBlocks);
            }
        })) throw new OperationCanceledException("The Canvas changed before application.");
        return applied!;
    }

    // ---- output revision ----
    /// <summary>Whether the document (or specialist result) can be revised; only an availability check.</summary>
    public bool CanReviseTaskDocument(Guid rootId, string artifactId)
    {
        if (artifactId.StartsWith("agent-file-", StringComparison.Ordinal)) return CanReviseAgentDocument(rootId, artifactId);
        try { ResolveRevisionDocument(rootId, artifactId); return true; } catch { return false; }
    }

    // ---- canvas search, prompt context, cursor direction ----
    /// <summary>The chat's chosen reference nodes; a prompt sent without its own selection uses them.</summary>
    private Guid[] _promptContextNodeIds = [];

    /// <summary>Remembers the reference nodes the chat has chosen (empty ids and repeats dropped).</summary>
    public void SetPromptContextNodeIds(IEnumerable<Guid> nodeIds)
    {
        var ids = nodeIds.Where(id => id != Guid.Empty).Distinct().ToArray();
        lock (_lock) _promptContextNodeIds = ids;
    }

    /// <summary>
    /// Searches the canvas in this process (the fallback when the search worker is unavailable);
    /// a stale index is rebuilt first. Returns copies of the best matching nodes.
    /// </summary>
    public List<NodeModel> SearchNodeSnapshots(string query, int limit)
    {
        lock (_lock)
        {
            if (_nodeSearchIndexDirty)
            {
                _nodeSearchIndex.Clear();
                foreach (var node in _allNodes) _nodeSearchIndex.Upsert(node);
                _nodeSearchIndexDirty = false;
            }
            return _nodeSearchIndex.Search(query, limit).Select(hit => GetNodeLocked(hit.NodeId)?.Clone())
                .OfType<NodeModel>().ToList();
        }
    }

    /// <summary>Switches where new nodes are placed (to the right or below) and stores the choice.</summary>
    public Task ToggleCursorDirectionAsync()
    {
        CurrentGeneralSettings.CursorDirection = CurrentGeneralSettings.CursorDirection == "vertical" ? "horizontal" : "vertical";
        return PersistGeneralSettingsAsync(CurrentGeneralSettings);
    }

    // ---- desktop update, gallery ----
    /// <summary>
    /// Whether the desktop app may install an update now: not while it is closing its work, while
    /// independent Tasks hold every slot, or while a schedule is being written.
    /// </summary>
    public DesktopUpdateReadiness GetDesktopUpdateReadiness()
    {
        lock (_lock)
        {
            if (DesktopTaskExitPending) return new(false, "Running Tasks are still stopping.");
            if (_independentAdmission.CurrentCount == 0) return new(false, "Independent Tasks are running.");
            if (HasScheduleWrite) return new(false, "A schedule is being saved.");
            return new(true, "");
        }
    }

    /// <summary>
    /// Saves the open board when it has unsaved changes, so the project gallery reads its current
    /// record (title, nodes and thumbnail).
    /// </summary>
    public async Task RefreshCurrentProjectThumbnailForGalleryAsync()
    {
        bool changed;
        lock (_lock) changed = CurrentBoardIdLocked() != null && (_hasContentChanges || _hasLayoutChanges);
        if (changed) await SaveBoardAsync(null, null, true, false);
    }

    // ---- newsletter example ----
    /// <summary>
    /// Puts the newsletter example memos on the open, empty board and saves it. The callback sees
    /// the placed nodes before the save; the result is the status text shown beside the button.
    /// </summary>
    public async Task<string> OpenNewsletterExampleAsync(Action<IReadOnlyList<NodeModel>> placed)
    {
        if (Interlocked.CompareExchange(ref _newsletterOpening, 1, 0) != 0) return "The example is already opening.";
        try
        {
            var owner = CaptureBoardMutationOwner();
            if (!owner.IsSettled || owner.BoardId is null || AllNodes.Count != 0)
                return "Open an empty Canvas to add the newsletter example.";
            var now = DateTime.UtcNow;
            (string Title, string Body)[] memos =
            [
                ("Newsletter: this week", "Who it is for, and the one thing readers should take away this week."),
                ("Main story", "The headline news, in three short paragraphs: what happened, why it matters, what comes next."),
                ("Useful tips", "Three practical tips readers can use today."),
                ("Call to action", "One clear next step: reply, sign up, or share with a friend."),
            ];
            var width = Math.Max(1, CurrentGeneralSettings.AiNodeDefaultWidth);
            var height = Math.Max(1, CurrentGeneralSettings.AiNodeDefaultHeight);
            var nodes = memos.Select((m, i) => new NodeModel
            {
                Id = Guid.NewGuid(), ContentType = "memo", Prompt = m.Title, Response = m.Body,
                PositionX = i * (width + 40), PositionY = 0, Width = width, Height = height,
                OriginalHeight = height, CreatedAt = now, UpdatedAt = now,
            }).ToList();
            if (!TryExecuteBoardOwnerMutation(owner, () =>
            {
                if (AllNodes.Count != 0) throw new InvalidOperationException("The Canvas is no longer empty.");
                AddNodesSyncWithUndo(nodes, "Add newsletter example");
            })) return "The Canvas changed. The example was not added.";
            placed(nodes);
            await SaveBoardAsync(null, null, true, false);
            return $"Newsletter example added: {nodes.Count} memos.";
        }
        finally { Interlocked.Exchange(ref _newsletterOpening, 0); }
    }

    // ---- business programs ----
    /// <summary>
    /// Records the owner's choice on a manual Decision block as one completed decision
    /// occurrence; the choice must be one of the block's saved choices.
    /// </summary>
    public async Task<TaskBusinessProgramOccurrence> RecordTaskBusinessProgramDecisionAsync(
        Guid programRootId, int expectedProgramRevision, Guid blockId, string choiceId, CancellationToken ct = default)
    {
        var choice = GetTaskBusinessProgram(programRootId)?.Blocks.SingleOrDefault(b => b.Id == blockId)?.Decision?.Choices
            .FirstOrDefault(c => c.Id == (choiceId ?? "").Trim())
            ?? throw new InvalidOperationException("The selected case is not one of the saved choices.");
        var (_, _, occurrence) = await ReserveTaskBusinessProgramOccurrenceAsync(
            programRootId, expectedProgramRevision, blockId, "decision", "", Guid.Empty, "manual", "", ct);
        occurrence = await UpdateTaskBusinessProgramOccurrenceAsync(programRootId, occurrence.Id, current =>
        {
            current.Status = MediaGenerationStatusCompleted;
            current.ChoiceId = choice.Id;
            current.Result = TaskBusinessProgramRuntimePolicy.Clip(choice.Label, 12000);
            current.FinishedAt = DateTimeOffset.UtcNow;
            return current;
        }, CancellationToken.None);
        await FlushTaskBusinessProgramAsync(programRootId, CancellationToken.None);
        return occurrence;
    }

    /// <summary>
    /// Proposes a rebuild of an existing business workflow with the selected Playbook cases: the
    /// same grounded proposal as a new business, told to keep the existing outcomes.
    /// </summary>
    public Task<CanvasWorkspacePreview> ProposeKnowledgeWorkflowRebuildAsync(KnowledgeBoardContext context, Guid businessId,
        string direction, CancellationToken ct)
    {
        if (!IsCanvasBusinessWorkProgram(businessId)) throw new InvalidOperationException("Choose an existing business workflow to rebuild.");
        return ProposeKnowledgeBusinessAsync(context, ((direction ?? "").Trim() + "\nRebuild the existing business workflow "
            + businessId.ToString("D") + " with the selected Playbook method. Keep its completed outcomes; change only the work the method changes.").Trim(), true, ct);
    }

    // ---- launch guides ----
    private const string ProductionGuideChecksKey = "vellelin.productionGuideChecks.v1";

    /// <summary>The stored check of a guide's source: its content hash and when it was read.</summary>
    private sealed record ProductionGuideSourceState(string Id, string? Sha256, DateTime? CheckedAt, bool Changed, string Status);

    /// <summary>
    /// Reads each visible guide's official source at most once a day (or now when forced) and
    /// flags a source whose content changed since the last check. A failed read keeps the last
    /// known check and reports "check-unavailable".
    /// </summary>
    public async Task<IReadOnlyList<ProductionGuideCheck>> CheckProductionGuidesAsync(bool force, CancellationToken ct)
    {
        var saved = (_localStorage is null ? null : await _localStorage.GetJsonAsync<ProductionGuideSourceState[]>(ProductionGuideChecksKey)) ?? [];
        var result = new List<ProductionGuideSourceState>();
        foreach (var guide in ProductionLaunchGuideCatalog.VisibleGuides)
        {
            var last = saved.FirstOrDefault(s => s.Id == guide.Id);
            if (!force && last?.CheckedAt is { } at && at.Date == DateTime.UtcNow.Date) { result.Add(last); continue; }
            try
            {
                var hash = CanvasImageBatchPolicy.Hash(await _httpClient.GetStringAsync(guide.Source, ct));
                result.Add(new(guide.Id, hash, DateTime.UtcNow, last?.Sha256 is { } old && old != hash, "checked"));
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !ct.IsCancellationRequested)
            {
                result.Add(new(guide.Id, last?.Sha256, last?.CheckedAt, last?.Changed == true, "check-unavailable"));
            }
        }
        if (_localStorage is not null) await _localStorage.SetJsonAsync(ProductionGuideChecksKey, result);
        return result.Select(s => new ProductionGuideCheck(s.Id, s.Status, s.CheckedAt, s.Changed)).ToArray();
    }

    // ---- AI business layer ----
    /// <summary>
    /// The AI business layer of the open board: one group per business (its flow root or plan
    /// with the AI-authored records and Tasks placed in its space), plus the planning drafts still
    /// streaming, and the expanded workflows of its Tasks. Unsettled boards give an empty, unsettled snapshot.
    /// </summary>
    public CanvasTaskActivitySnapshot ReadCanvasAiLayer(bool korean)
    {
        var owner = CaptureBoardMutationOwner();
        var boardId = owner.BoardId?.ToString("D") ?? "";
        if (!owner.IsSettled) return new(boardId, owner.Epoch, false, true, korean, [], 0, 0);
        var plans = ReadCanvasBusinessWorkPlans().ToDictionary(p => p.Id);
        var groups = new List<CanvasTaskActivityGroup>();
        foreach (var draft in ReadCanvasPlanningDrafts())
        {
            var root = GetNodeClone(draft.RootId);
            if (root is null) continue;
            var items = draft.Items.Take(CanvasTaskActivityPolicy.MaxItemsPerRoot).Select((d, i) => new CanvasTaskActivityItem(
                d.Key, d.Title, d.Kind, "draft", CanvasTaskActivityPolicy.PreviewText(d.Text), [], true,
                root.PositionX + root.Width + 40, root.PositionY + i * 250)).ToArray();
            groups.Add(Group(root.Id, root.Prompt ?? "", "planning", true, true, items, draft.Items.Length));
        }
        var business = AllNodes.Where(CanvasLayerPolicy.IsAiBusiness).ToArray();
        var byGroup = business.GroupBy(n => Guid.TryParse(n.Metadata.GetValueOrDefault("CanvasBusinessSpaceV1"), out var space) ? space : n.Id)
            .OrderBy(g => g.Min(n => n.CreatedAt)).ToArray();
        foreach (var group in byGroup.Take(CanvasTaskActivityPolicy.MaxRoots))
        {
            // A flow root still being planned is shown as its planning draft above.
            if (groups.Any(g => g.RootId == group.Key)) continue;
            var nodes = group.OrderBy(n => n.CreatedAt).ThenBy(n => n.Id).ToArray();
            var items = nodes.Take(CanvasTaskActivityPolicy.MaxItemsPerRoot).Select(n =>
            {
                var flowRoot = CanvasBusinessFlow.IsRoot(n) || plans.ContainsKey(n.Id);
                var task = IsBusinessAutomationRootAiTaskNode(n);
                var status = plans.TryGetValue(n.Id, out var plan) ? plan.Status
                    : task ? CanvasTaskActivityPolicy.ObservedStatus(CanvasTaskOutcomePolicy.State(n), IsCanvasTaskBusy(n.Id)) : "recorded";
                // A flow or revision root is described by its request: its body is the internal planning prompt.
                var described = flowRoot || n.Metadata.ContainsKey("CanvasWorkspaceProposalV1");
                return new CanvasTaskActivityItem(n.Id.ToString("D"), n.Prompt ?? "", flowRoot ? "flow-root" : task ? "task" : "record",
                    status, CanvasTaskActivityPolicy.PreviewText(described ? CanvasBusinessFlow.Description(n, status, korean) : n.Response ?? "", CanvasTaskActivityPolicy.MaxBusinessTextLength), [],
                    false, n.PositionX, n.PositionY, n.Width, n.Height);
            }).ToArray();
            var head = items.FirstOrDefault(i => i.Kind == "flow-root") ?? items[0];
            var busy = nodes.Any(n => IsBusinessAutomationRootAiTaskNode(n) && IsCanvasTaskBusy(n.Id));
            groups.Add(Group(group.Key, head.Title, head.Status, busy, false, items, nodes.Length) with { BusinessLayer = true });
        }
        var snapshot = new CanvasTaskActivitySnapshot(boardId, owner.Epoch, true, groups.Count == 0, korean, groups.ToArray(),
            Math.Max(0, byGroup.Length - CanvasTaskActivityPolicy.MaxRoots), 0)
        {
            Workflows = ReadExpandedCanvasWorkflows(groups.Where(g => g.BusinessLayer).SelectMany(g => g.Items)
                .Where(i => i.Kind == "task").Select(i => Guid.Parse(i.Id)))
        };
        return IsBoardMutationOwnerCurrent(owner) ? snapshot : new(boardId, owner.Epoch, false, true, korean, [], 0, 0);

        static CanvasTaskActivityGroup Group(Guid rootId, string title, string status, bool busy, bool draft,
            CanvasTaskActivityItem[] items, int total)
        {
            // The plane is Y-up with Y the top edge: the frame's top is the highest Y, its bottom the lowest Y - Height.
            double left = items.Length == 0 ? 0 : items.Min(i => i.X), top = items.Length == 0 ? 0 : items.Max(i => i.Y);
            double right = items.Length == 0 ? 0 : items.Max(i => i.X + i.Width), bottom = items.Length == 0 ? 0 : items.Min(i => i.Y - i.Height);
            return new CanvasTaskActivityGroup(rootId, title, status, busy, draft, left, top, left, top,
                (int)Math.Ceiling(right - left), (int)Math.Ceiling(top - bottom), items, total, Math.Max(0, total - items.Length), "");
        }
    }

    /// <summary>
    /// The full text of one AI business item, only for the board and epoch the caller read; null
    /// when the board moved on or the node is not in the AI business layer.
    /// </summary>
    public CanvasAiLayerDetail? ReadCanvasAiLayerDetail(string boardId, long epoch, Guid nodeId)
    {
        var owner = CaptureBoardMutationOwner();
        if (!owner.IsSettled || owner.BoardId?.ToString("D") != boardId || owner.Epoch != epoch) return null;
        var node = GetNodeClone(nodeId);
        if (!CanvasLayerPolicy.IsAiBusiness(node)) return null;
        const int MaxDetail = 24_000;
        var text = node!.Response ?? "";
        var detail = new CanvasAiLayerDetail(boardId, epoch, nodeId, node.Prompt ?? "", text.Length > MaxDetail ? text[..MaxDetail] : text,
            IsBusinessAutomationRootAiTaskNode(node), text.Length > MaxDetail);
        return IsBoardMutationOwnerCurrent(owner) ? detail : null;
    }

    /// <summary>
    /// Resizes an AI business card to the compact, fitted or large size, in place, only on the
    /// board and epoch the caller read and only where it overlaps no other business item.
    /// </summary>
    public void ResizeCanvasBusinessCard(string boardId, long epoch, Guid nodeId, string mode)
    {
        var owner = CaptureBoardMutationOwner();
        if (!owner.IsSettled || owner.BoardId?.ToString("D") != boardId || owner.Epoch != epoch)
            throw new OperationCanceledException("The Canvas changed.");
        if (!TryExecuteBoardOwnerMutation(owner, () =>
        {
            var node = GetNodeClone(nodeId);
            if (!CanvasLayerPolicy.IsAiBusiness(node)) throw new InvalidOperationException("Choose a business card on this Canvas.");
            var (width, height) = CanvasBusinessCardPolicy.Suggested(mode, node!.Prompt ?? "", node.Response ?? "");
            CanvasBusinessCardPolicy.RequireRoom(new CanvasSpaceFrame(node.Id, node.PositionX, node.PositionY, width, height),
                AllNodes.Where(CanvasLayerPolicy.IsAiBusiness).Select(n => new CanvasSpaceFrame(n.Id, n.PositionX, n.PositionY, n.Width, n.Height)).ToArray());
            node.Width = width;
            node.Height = height;
            node.UpdatedAt = DateTime.UtcNow;
            ReplaceNodeSnapshotWithoutUndo(node, true, true);
        })) throw new OperationCanceledException("The Canvas changed.");
    }
}
