/*
 * Links a mind-map note to a company run on the CompanyCore backend. It starts a run from the
 * note's text, pushes later edits as a new goal, pulls snapshots back onto the note, and handles
 * pause, resume, archive, approvals, follow-up tasks and artifacts. Everything about the link
 * lives in the note's "CompanyCore.*" metadata entries, which CompanyBindingMetadata.Read reads
 * and SetMetadata writes. Backend results reach the note through ApplySnapshotMetadata. While the
 * graph overlay is open, RefreshOpenOverlayAsync shows them there by re-running
 * OpenCompanyGraphAsync. Sync, refresh, overlay and control actions return early until a start has
 * stored a company id on the note.
 */
using System.Globalization;
using System.Net;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services.CompanyCore;

public sealed class CompanyNodeBindingService
{
    /// <summary>
    /// Bridge to the backend, used for health, create/run, goal sync, snapshots, approvals,
    /// artifacts, summaries and lifecycle calls; exceptions from it propagate unless a method
    /// catches them below.
    /// </summary>
    private readonly CompanyCoreBridgeClient _companyCore;
    /// <summary>
    /// Mind-map state: supplies the current board id, node lookups, metadata writes and node
    /// creation.
    /// </summary>
    private readonly MindMapStateService _stateService;
    /// <summary>
    /// Graph overlay: holds the currently shown company (Current, whose RootNode is the bound
    /// note), the selected artifact and busy, notice and error text.
    /// </summary>
    private readonly CompanyGraphOverlayService _overlay;

    public CompanyNodeBindingService(
        CompanyCoreBridgeClient companyCore,
        MindMapStateService stateService,
        CompanyGraphOverlayService overlay)
    {
        _companyCore = companyCore;
        _stateService = stateService;
        _overlay = overlay;
    }

    /// <summary>
    /// Starts a company from the note. If the note is already linked, it hands off to
    /// SyncNodeCompanyGoalAsync. A linked id with the "pending:" prefix, or an Archived status,
    /// only writes a message. When the backend is unreachable or the note has no goal text, nothing
    /// is sent and the reason is written to LastMessage.
    /// </summary>
    public async Task RunNodeAsCompanyAsync(
        NodeModel node,
        string? executionMode = null,
        bool enableSubAgents = true,
        CancellationToken cancellationToken = default)
    {
        // A null node returns silently, because there is no node id to write a message against.
        if (node == null)
        {
            return;
        }

        var existing = CompanyBindingMetadata.Read(node);
        if (!string.IsNullOrWhiteSpace(existing.CompanyId))
        {
            // Ordinal prefix check, so "Pending:" would not match and would go on to sync.
            if (existing.CompanyId.StartsWith("pending:", StringComparison.Ordinal))
            {
                SetMetadata(node.Id, new Dictionary<string, string>
                {
                    ["CompanyCore.LastMessage"] = "This note is already starting a company. Refresh in a moment."
                });
                return;
            }

            // Status is compared case-insensitively. Clearing the link through RemoveCompanyAsync
            // or DetachCompanyAsync empties CompanyId, so the next run takes the create path.
            if (string.Equals(existing.Status, "Archived", StringComparison.OrdinalIgnoreCase))
            {
                SetMetadata(node.Id, new Dictionary<string, string>
                {
                    ["CompanyCore.LastMessage"] = "This note is linked to an archived company. Remove it first, then start a new company from the note."
                });
                return;
            }

            // The caller's executionMode is passed through unchanged; a null value lets the sync
            // fall back to the mode stored on the note.
            await SyncNodeCompanyGoalAsync(node, executionMode, enableSubAgents, cancellationToken);
            return;
        }

        // A null health result is treated as unreachable. Status becomes Failed, but no CompanyId
        // is stored, so running again retries the whole start.
        var health = await _companyCore.GetHealthAsync(cancellationToken);
        if (health == null)
        {
            SetMetadata(node.Id, new Dictionary<string, string>
            {
                ["CompanyCore.Status"] = "Failed",
                ["CompanyCore.LastMessage"] = "CompanyCore is not reachable. Start VelleLin local bridge with vellelin, then start CompanyCore."
            });
            return;
        }

        var goal = BuildGoalText(node);
        if (string.IsNullOrWhiteSpace(goal))
        {
            SetMetadata(node.Id, new Dictionary<string, string>
            {
                ["CompanyCore.LastMessage"] = "Write a goal in this note before running it as a Company."
            });
            return;
        }

        // An explicit mode is used as given (trimmed); null, blank or "Auto" makes the mode a
        // keyword guess from the goal text.
        var mode = ResolveExecutionMode(executionMode, goal);
        // The "D" format gives the hyphenated 36-character Guid form, with invariant culture so
        // the key text is stable.
        var boardId = _stateService.CurrentBoardId?.ToString("D", CultureInfo.InvariantCulture) ?? string.Empty;
        // The key ties board, note and mode together, e.g.
        // "zalvoto-node:<board>:<node>:ProductBuild". Re-running the same note in the same
        // mode reuses the key, while a different mode yields a new key. With no current board the
        // board part is empty.
        var idempotencyKey = $"zalvoto-node:{boardId}:{node.Id:D}:{mode}";
        var companyGoal = BuildCompanyGoal(goal, mode);
        var companyName = BuildCompanyName(node, goal);

        // This Queued state is written before the backend call, so the note shows progress while
        // it waits. If CreateAndRunAsync throws, the exception propagates and the note keeps this
        // Queued state. Booleans stringify as "True" or "False".
        SetMetadata(node.Id, new Dictionary<string, string>
        {
            ["CompanyCore.SourceNodeId"] = node.Id.ToString("D", CultureInfo.InvariantCulture),
            ["CompanyCore.BoardId"] = boardId,
            ["CompanyCore.ExecutionMode"] = mode,
            ["CompanyCore.SubAgentsEnabled"] = enableSubAgents.ToString(),
            ["CompanyCore.Status"] = "Queued",
            ["CompanyCore.LastMessage"] = $"CompanyCore queued a {GetExecutionModeLabel(mode)} run from this note.",
            ["CompanyCore.LastSnapshotAt"] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture)
        });

        var envelope = await _companyCore.CreateAndRunAsync(
            companyName,
            companyGoal,
            enableSubAgents,
            idempotencyKey,
            mode,
            cancellationToken);
        // The company id comes from the company first, then from the job's company id. The run id
        // comes only from the job, and is empty when there is no job.
        var companyId = envelope?.Company?.Id ?? envelope?.Job?.CompanyId ?? string.Empty;
        var runId = envelope?.Job?.Id ?? string.Empty;
        // Without a company id the note stays unlinked, and a later run goes through the create
        // path again.
        if (string.IsNullOrWhiteSpace(companyId))
        {
            SetMetadata(node.Id, new Dictionary<string, string>
            {
                ["CompanyCore.Status"] = "Failed",
                ["CompanyCore.LastMessage"] = "CompanyCore did not return a company id."
            });
            return;
        }

        // Status prefers the job's status, then the company's, then "Queued". CoreBaseUrl is a
        // fixed loopback value written here, not read from the bridge client.
        SetMetadata(node.Id, new Dictionary<string, string>
        {
            ["CompanyCore.CompanyId"] = companyId,
            ["CompanyCore.RunId"] = runId,
            ["CompanyCore.CoreBaseUrl"] = "http://127.0.0.1:5147",
            ["CompanyCore.ExecutionMode"] = mode,
            ["CompanyCore.SubAgentsEnabled"] = enableSubAgents.ToString(),
            ["CompanyCore.Status"] = envelope?.Job?.Status ?? envelope?.Company?.Status ?? "Queued",
            ["CompanyCore.LastMessage"] = $"{GetExecutionModeLabel(mode)} is running from this note in the background.",
            ["CompanyCore.LastSnapshotAt"] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture)
        });

        // Re-reads the binding just written and replaces the provisional status and counts with
        // the first snapshot.
        await RefreshNodeBindingAsync(node, cancellationToken);
    }

    /// <summary>
    /// Pushes the note's current text as the goal of the already linked company. Null mode and
    /// sub-agent arguments fall back to the values stored on the note. An unlinked note, or one
    /// whose id has the "pending:" prefix, returns without writing anything.
    /// </summary>
    public async Task SyncNodeCompanyGoalAsync(
        NodeModel node,
        string? executionMode = null,
        bool? enableSubAgents = null,
        CancellationToken cancellationToken = default)
    {
        if (node == null)
        {
            return;
        }

        var binding = CompanyBindingMetadata.Read(node);
        if (string.IsNullOrWhiteSpace(binding.CompanyId) || binding.CompanyId.StartsWith("pending:", StringComparison.Ordinal))
        {
            return;
        }

        var health = await _companyCore.GetHealthAsync(cancellationToken);
        if (health == null)
        {
            SetMetadata(node.Id, new Dictionary<string, string>
            {
                ["CompanyCore.Status"] = "Failed",
                ["CompanyCore.LastMessage"] = "CompanyCore is not reachable. Start VelleLin local bridge with vellelin, then start CompanyCore."
            });
            return;
        }

        var goal = BuildGoalText(node);
        if (string.IsNullOrWhiteSpace(goal))
        {
            SetMetadata(node.Id, new Dictionary<string, string>
            {
                ["CompanyCore.LastMessage"] = "Write a goal in this note before syncing it to the Company."
            });
            return;
        }

        var mode = ResolveExecutionMode(executionMode ?? binding.ExecutionMode, goal);
        // With no current board, the stored BoardId is used. When board and mode are unchanged,
        // this rebuilds the same key the start used.
        var boardId = _stateService.CurrentBoardId?.ToString("D", CultureInfo.InvariantCulture) ?? binding.BoardId;
        var idempotencyKey = $"zalvoto-node:{boardId}:{node.Id:D}:{mode}";
        var companyGoal = BuildCompanyGoal(goal, mode);
        var subAgentsEnabled = enableSubAgents ?? binding.SubAgentsEnabled;

        // Status is left as stored ("Running" if blank), because only the goal changes here.
        SetMetadata(node.Id, new Dictionary<string, string>
        {
            ["CompanyCore.ExecutionMode"] = mode,
            ["CompanyCore.SubAgentsEnabled"] = subAgentsEnabled.ToString(),
            ["CompanyCore.Status"] = string.IsNullOrWhiteSpace(binding.Status) ? "Running" : binding.Status!,
            ["CompanyCore.LastMessage"] = "Syncing this note into the existing company goal...",
            ["CompanyCore.LastSnapshotAt"] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture)
        });

        // The binding id was checked non-blank above, hence the null-forgiving operator. Failures
        // propagate, leaving the "Syncing..." message on the note.
        await _companyCore.SyncGoalAsync(
            binding.CompanyId!,
            companyGoal,
            null,
            subAgentsEnabled,
            idempotencyKey,
            mode,
            cancellationToken);
        // The refresh writes LastMessage from the snapshot. The synced message is written after it
        // so that it is the one left on the note.
        await RefreshNodeBindingAsync(node, cancellationToken);
        SetMetadata(node.Id, new Dictionary<string, string>
        {
            ["CompanyCore.LastMessage"] = $"{GetExecutionModeLabel(mode)} goal synced from the latest note text."
        });
    }

    /// <summary>
    /// Copies the latest backend snapshot, open approvals, artifacts and optional summaries onto
    /// the note's metadata. A note without a company id, or a null snapshot, returns without
    /// changes. Only the two summary calls are guarded; any other failure propagates to the caller.
    /// </summary>
    public async Task RefreshNodeBindingAsync(NodeModel node, CancellationToken cancellationToken = default)
    {
        var binding = CompanyBindingMetadata.Read(node);
        if (string.IsNullOrWhiteSpace(binding.CompanyId))
        {
            return;
        }

        var snapshot = await _companyCore.GetSnapshotAsync(binding.CompanyId, cancellationToken);
        if (snapshot == null)
        {
            return;
        }

        // Resolved approvals are excluded, so the count below covers only open ones.
        var approvals = await _companyCore.GetApprovalsAsync(binding.CompanyId, includeResolved: false, cancellationToken);
        // Only the count of this list is used, in ApplySnapshotMetadata.
        var artifacts = await _companyCore.GetArtifactsAsync(binding.CompanyId, cancellationToken);
        CompanyCoreGrowthSummary? growthSummary = null;
        CompanyCoreRevenueSummary? revenueSummary = null;
        try
        {
            growthSummary = await _companyCore.GetGrowthSummaryAsync(binding.CompanyId, limit: 100, cancellationToken);
        }
        catch
        {
            // Growth summary is additive; base snapshot sync should not fail on an older backend.
        }
        try
        {
            revenueSummary = await _companyCore.GetRevenueSummaryAsync(binding.CompanyId, limit: 100, cancellationToken);
        }
        catch
        {
            // Revenue summary is additive; base snapshot sync should not fail on an older backend.
        }

        // Metadata is written first; the overlay notice is set only if the overlay currently shows
        // this note.
        ApplySnapshotMetadata(node.Id, binding, snapshot, approvals, artifacts, growthSummary, revenueSummary);
        ApplyRuntimeCompatibilityNotice(node, binding, snapshot);
    }

    /// <summary>
    /// Loads everything for the note's company and opens the overlay on it, also updating the
    /// note's metadata. RefreshOpenOverlayAsync uses it to reload after actions. Any exception is
    /// caught here and shown both as the overlay error and as the note's LastMessage.
    /// </summary>
    public async Task OpenCompanyGraphAsync(NodeModel node, CancellationToken cancellationToken = default)
    {
        var binding = CompanyBindingMetadata.Read(node);
        if (string.IsNullOrWhiteSpace(binding.CompanyId))
        {
            return;
        }

        try
        {
            var snapshot = await _companyCore.GetSnapshotAsync(binding.CompanyId, cancellationToken);
            if (snapshot == null)
            {
                _overlay.SetError("CompanyCore snapshot was empty.");
                return;
            }

            // The full list, including resolved approvals, goes to the overlay for display. The
            // pending-only list below drives the note's count and status.
            var approvals = await _companyCore.GetApprovalsAsync(binding.CompanyId, includeResolved: true, cancellationToken);
            var pendingApprovals = await _companyCore.GetApprovalsAsync(binding.CompanyId, includeResolved: false, cancellationToken);
            var artifacts = await _companyCore.GetArtifactsAsync(binding.CompanyId, cancellationToken);
            CompanyCoreGrowthSummary? growthSummary = null;
            CompanyCoreRevenueSummary? revenueSummary = null;
            try
            {
                growthSummary = await _companyCore.GetGrowthSummaryAsync(binding.CompanyId, limit: 100, cancellationToken);
            }
            catch
            {
                // Growth summary is additive; the company graph should still open on older backends.
            }
            try
            {
                revenueSummary = await _companyCore.GetRevenueSummaryAsync(binding.CompanyId, limit: 100, cancellationToken);
            }
            catch
            {
                // Revenue summary is additive; the company graph should still open on older backends.
            }

            // Written before the overlay opens, so the note and the overlay reflect the same
            // fetch.
            ApplySnapshotMetadata(node.Id, binding, snapshot, pendingApprovals, artifacts, growthSummary, revenueSummary);
            // The overlay model stores the node as passed in, and the current UTC time as its load
            // time.
            _overlay.Open(new CompanyGraphOverlayModel(node, snapshot, approvals, artifacts, growthSummary, revenueSummary, DateTimeOffset.UtcNow));
            ApplyRuntimeCompatibilityNotice(node, binding, snapshot);
        }
        catch (Exception ex)
        {
            _overlay.SetError(ex.Message);
            SetMetadata(node.Id, new Dictionary<string, string>
            {
                ["CompanyCore.LastMessage"] = ex.Message
            });
        }
    }

    /// <summary>
    /// Pauses the linked company and marks the note Paused locally. If the overlay is open, the
    /// reload that follows rewrites Status from the fresh snapshot, so the backend's own status
    /// replaces the local one.
    /// </summary>
    public async Task PauseCompanyAsync(NodeModel node, CancellationToken cancellationToken = default)
    {
        if (node == null)
        {
            return;
        }

        var binding = CompanyBindingMetadata.Read(node);
        if (string.IsNullOrWhiteSpace(binding.CompanyId))
        {
            return;
        }

        _overlay.SetBusy("Pausing company...");
        // A failing call propagates before the local Paused status is written.
        await _companyCore.PauseCompanyAsync(binding.CompanyId, cancellationToken);
        SetMetadata(node.Id, new Dictionary<string, string>
        {
            ["CompanyCore.Status"] = "Paused",
            ["CompanyCore.LastMessage"] = "Company paused from VelleLin.",
            ["CompanyCore.LastSnapshotAt"] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture)
        });
        await RefreshOpenOverlayAsync(cancellationToken);
    }

    /// <summary>
    /// Mirror of PauseCompanyAsync: sets Running locally, and an open overlay's reload then
    /// overwrites it from the snapshot.
    /// </summary>
    public async Task ResumeCompanyAsync(NodeModel node, CancellationToken cancellationToken = default)
    {
        if (node == null)
        {
            return;
        }

        var binding = CompanyBindingMetadata.Read(node);
        if (string.IsNullOrWhiteSpace(binding.CompanyId))
        {
            return;
        }

        _overlay.SetBusy("Resuming company...");
        await _companyCore.ResumeCompanyAsync(binding.CompanyId, cancellationToken);
        SetMetadata(node.Id, new Dictionary<string, string>
        {
            ["CompanyCore.Status"] = "Running",
            ["CompanyCore.LastMessage"] = "Company resumed from VelleLin.",
            ["CompanyCore.LastSnapshotAt"] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture)
        });
        await RefreshOpenOverlayAsync(cancellationToken);
    }

    /// <summary>
    /// Archives the linked company and marks the note Archived. After that, RunNodeAsCompanyAsync
    /// refuses to start from this note until the link is removed.
    /// </summary>
    public async Task ArchiveCompanyAsync(NodeModel node, CancellationToken cancellationToken = default)
    {
        if (node == null)
        {
            return;
        }

        var binding = CompanyBindingMetadata.Read(node);
        if (string.IsNullOrWhiteSpace(binding.CompanyId))
        {
            return;
        }

        _overlay.SetBusy("Archiving company...");
        try
        {
            await _companyCore.ArchiveCompanyAsync(binding.CompanyId, cancellationToken);
        }
        catch (CompanyCoreBridgeException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            _overlay.SetError("Connected CompanyCore runtime does not support archive yet. Deploy the latest CompanyCore build and restart the server.");
            SetMetadata(node.Id, new Dictionary<string, string>
            {
                ["CompanyCore.LastMessage"] = "Archive is unavailable on the connected CompanyCore runtime. Redeploy the latest backend build."
            });
            return;
        }
        SetMetadata(node.Id, new Dictionary<string, string>
        {
            ["CompanyCore.Status"] = "Archived",
            ["CompanyCore.LastMessage"] = "Company archived from VelleLin.",
            ["CompanyCore.LastSnapshotAt"] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture)
        });
        await RefreshOpenOverlayAsync(cancellationToken);
    }

    /// <summary>
    /// Unlinks the note locally without any backend call. Setting each known binding key to null
    /// leaves no company id, so every id-gated method returns early afterwards. Keys already absent
    /// are skipped by SetMetadata's comparison, because GetValueOrDefault gives null for them.
    /// </summary>
    public Task DetachCompanyAsync(NodeModel node, CancellationToken cancellationToken = default)
    {
        if (node == null)
        {
            return Task.CompletedTask;
        }

        // Closes the overlay only when it shows this note, so an overlay opened for another note
        // stays open.
        if (_overlay.Current?.RootNode.Id == node.Id)
        {
            _overlay.Close();
        }

        SetMetadata(node.Id, new Dictionary<string, string?>
        {
            ["CompanyCore.CompanyId"] = null,
            ["CompanyCore.RunId"] = null,
            ["CompanyCore.CoreBaseUrl"] = null,
            ["CompanyCore.SourceNodeId"] = null,
            ["CompanyCore.BoardId"] = null,
            ["CompanyCore.ExecutionMode"] = null,
            ["CompanyCore.SubAgentsEnabled"] = null,
            ["CompanyCore.Status"] = null,
            ["CompanyCore.PendingApprovalCount"] = null,
            ["CompanyCore.RunningAgentCount"] = null,
            ["CompanyCore.WorkItemCount"] = null,
            ["CompanyCore.ArtifactCount"] = null,
            ["CompanyCore.GrowthResultCount"] = null,
            ["CompanyCore.RevenueResultCount"] = null,
            ["CompanyCore.LastSnapshotAt"] = null,
            ["CompanyCore.LastMessage"] = null
        });

        return Task.CompletedTask;
    }

    /// <summary>
    /// Archives the company on the backend when that still applies, then detaches the note locally.
    /// </summary>
    public async Task RemoveCompanyAsync(NodeModel node, CancellationToken cancellationToken = default)
    {
        if (node == null)
        {
            return;
        }

        var binding = CompanyBindingMetadata.Read(node);
        // Archive is skipped for unlinked notes, "pending:" ids and companies already Archived
        // (case-insensitive).
        if (!string.IsNullOrWhiteSpace(binding.CompanyId)
            && !binding.CompanyId.StartsWith("pending:", StringComparison.Ordinal)
            && !string.Equals(binding.Status, "Archived", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                await _companyCore.ArchiveCompanyAsync(binding.CompanyId!, cancellationToken);
            }
            catch (CompanyCoreBridgeException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                // Older runtimes do not expose archive; local detach still removes the binding.
            }
        }

        await DetachCompanyAsync(node, cancellationToken);
    }

    /// <summary>
    /// Approves an approval, reloads an open overlay and then sets a notice describing what the
    /// approval executed. The notice is set after the reload, so it is the last overlay update. A
    /// null approval or blank id is ignored.
    /// </summary>
    public async Task ApproveAndRunAsync(CompanyCoreApproval approval, CancellationToken cancellationToken = default)
    {
        if (approval == null || string.IsNullOrWhiteSpace(approval.Id))
        {
            return;
        }

        _overlay.SetBusy($"Approving {approval.Action}...");
        var result = await _companyCore.ApproveAsync(approval.Id, cancellationToken);
        await RefreshOpenOverlayAsync(cancellationToken);
        _overlay.SetNotice(BuildApprovalExecutionMessage(approval, result));
    }

    /// <summary>
    /// Like ApproveAndRunAsync, but it sets no notice after the reload.
    /// </summary>
    public async Task RejectAsync(CompanyCoreApproval approval, CancellationToken cancellationToken = default)
    {
        if (approval == null || string.IsNullOrWhiteSpace(approval.Id))
        {
            return;
        }

        _overlay.SetBusy($"Rejecting {approval.Action}...");
        await _companyCore.RejectAsync(approval.Id, cancellationToken);
        await RefreshOpenOverlayAsync(cancellationToken);
    }

    /// <summary>
    /// Sends a further instruction to the linked company, framed by the mode's continuation text.
    /// Blank instructions and unlinked notes return silently.
    /// </summary>
    public async Task SubmitFollowUpTaskAsync(
        NodeModel node,
        string instruction,
        bool runImmediately = true,
        CancellationToken cancellationToken = default)
    {
        if (node == null || string.IsNullOrWhiteSpace(instruction))
        {
            return;
        }

        var binding = CompanyBindingMetadata.Read(node);
        if (string.IsNullOrWhiteSpace(binding.CompanyId))
        {
            return;
        }

        // The stored mode is reused. If none is stored (or it is "Auto"), the mode is guessed from
        // the note's current text, which may differ from the mode guessed at start.
        var executionMode = ResolveExecutionMode(binding.ExecutionMode, BuildGoalText(node));
        var companyInstruction = BuildTaskInstruction(instruction.Trim(), executionMode);
        _overlay.SetBusy("Sending the next task to CompanyCore...");
        await _companyCore.SubmitTaskAsync(
            binding.CompanyId!,
            companyInstruction,
            runImmediately,
            binding.SubAgentsEnabled,
            executionMode,
            cancellationToken);
        // Status becomes Running only when the task runs immediately; otherwise the stored status
        // is kept.
        SetMetadata(node.Id, new Dictionary<string, string>
        {
            ["CompanyCore.ExecutionMode"] = executionMode,
            ["CompanyCore.SubAgentsEnabled"] = binding.SubAgentsEnabled.ToString(),
            ["CompanyCore.LastMessage"] = "Queued a follow-up task for this company.",
            ["CompanyCore.Status"] = runImmediately ? "Running" : binding.Status!,
            ["CompanyCore.LastSnapshotAt"] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture)
        });
        await RefreshOpenOverlayAsync(cancellationToken);
    }

    /// <summary>
    /// Fetches an artifact's content for the overlay. The shown text falls back from content, to
    /// the response message, to the artifact's own summary, so a null response still shows the
    /// summary.
    /// </summary>
    public async Task PreviewArtifactAsync(CompanyCoreArtifact artifact, CancellationToken cancellationToken = default)
    {
        if (artifact == null || string.IsNullOrWhiteSpace(artifact.Id))
        {
            return;
        }

        _overlay.SetBusy($"Loading artifact {artifact.Type}...");
        var content = await _companyCore.GetArtifactContentAsync(artifact.Id, cancellationToken);
        _overlay.SetSelectedArtifact(artifact, content?.Content ?? content?.Message ?? artifact.Summary);
    }

    /// <summary>
    /// Copies the overlay's selected artifact into a new note beside the overlay's root note. It
    /// does nothing unless the overlay is open and an artifact is selected. Content already loaded
    /// by PreviewArtifactAsync is reused, and the backend is asked only when that content is blank.
    /// </summary>
    public async Task AddSelectedArtifactToCanvasAsync(CancellationToken cancellationToken = default)
    {
        var current = _overlay.Current;
        var artifact = _overlay.SelectedArtifact;
        if (current == null || artifact == null)
        {
            return;
        }

        var content = _overlay.SelectedArtifactContent;
        if (string.IsNullOrWhiteSpace(content))
        {
            var remote = await _companyCore.GetArtifactContentAsync(artifact.Id, cancellationToken);
            content = remote?.Content ?? remote?.Message ?? artifact.Summary;
        }

        var root = current.RootNode;
        // The new note is a child of the root, placed 460 units right and 160 down at the same
        // depth, at 460 by 320. For example, a root at (100, 50) yields a note at (560, 210). The
        // Source* keys record where it came from; they are not "CompanyCore.*" binding keys, so
        // DetachCompanyAsync leaves them.
        var artifactNode = new NodeModel
        {
            ContentType = "note",
            Prompt = "Company artifact: " + artifact.Type,
            Response = string.IsNullOrWhiteSpace(content) ? artifact.Summary : content,
            ParentId = root.Id,
            PositionX = root.PositionX + 460,
            PositionY = root.PositionY + 160,
            PositionZ = root.PositionZ,
            Width = 460,
            Height = 320,
            Metadata = new Dictionary<string, string>
            {
                ["CompanyCore.SourceArtifactId"] = artifact.Id,
                ["CompanyCore.SourceCompanyId"] = artifact.CompanyId,
                ["CompanyCore.SourceArtifactType"] = artifact.Type
            }
        };
        await _stateService.AddNodeAsync(artifactNode);
        // Clears the overlay's busy state once the node is added.
        _overlay.SetBusy(null);
    }

    /// <summary>
    /// Reloads the overlay for whatever note it currently shows, which can differ from the note an
    /// action was called with. It does nothing when no overlay is open.
    /// </summary>
    private async Task RefreshOpenOverlayAsync(CancellationToken cancellationToken)
    {
        var current = _overlay.Current;
        if (current == null)
        {
            return;
        }

        await OpenCompanyGraphAsync(current.RootNode, cancellationToken);
    }

    /// <summary>
    /// Turns one snapshot fetch into the note's summary metadata: status, counts, timestamp and
    /// message. Counts are written as invariant-culture strings. The approvals list passed in is
    /// expected to contain only pending entries.
    /// </summary>
    private void ApplySnapshotMetadata(
        Guid nodeId,
        CompanyBindingView binding,
        CompanyCoreSnapshot snapshot,
        IReadOnlyList<CompanyCoreApproval> approvals,
        IReadOnlyList<CompanyCoreArtifact> artifacts,
        CompanyCoreGrowthSummary? growthSummary,
        CompanyCoreRevenueSummary? revenueSummary)
    {
        // Any node whose type contains "work" in any case counts. "WorkItem" satisfies both tests,
        // so the equality test adds nothing beyond the substring test.
        var workItemCount = snapshot.Nodes.Count(node => string.Equals(node.Type, "WorkItem", StringComparison.OrdinalIgnoreCase)
            || node.Type.Contains("work", StringComparison.OrdinalIgnoreCase));
        // A missing summary contributes 0 per list. For example, 2 experiments and 3 signals with
        // all other lists empty gives 5.
        var growthResultCount = (growthSummary?.Experiments.Count ?? 0)
            + (growthSummary?.Signals.Count ?? 0)
            + (growthSummary?.Assets.Count ?? 0)
            + (growthSummary?.Metrics.Count ?? 0)
            + (growthSummary?.Decisions.Count ?? 0)
            + (growthSummary?.PainClusters.Count ?? 0)
            + (growthSummary?.MessageVariants.Count ?? 0)
            + (growthSummary?.DemoScenarios.Count ?? 0);
        // Sums six lists the same way; a null revenue summary gives 0.
        var revenueResultCount = (revenueSummary?.Experiments.Count ?? 0)
            + (revenueSummary?.Metrics.Count ?? 0)
            + (revenueSummary?.Decisions.Count ?? 0)
            + (revenueSummary?.SocialSignals.Count ?? 0)
            + (revenueSummary?.ViralPatterns.Count ?? 0)
            + (revenueSummary?.ContentAssets.Count ?? 0);
        // Any pending approval in the list shows the status as
        // WaitingForApproval instead of the snapshot status.
        var status = approvals.Count > 0 ? "WaitingForApproval" : snapshot.Status;

        // When the compatibility message applies, it replaces the usual "<name> <status>"
        // LastMessage.
        var runtimeCompatibilityMessage = BuildRuntimeCompatibilityMessage(binding, snapshot);
        // A snapshot without a mode writes null for ExecutionMode rather than an empty value.
        // RunningAgentCount takes the larger of the two sources, e.g. 2 and 5 active gives "5".
        SetMetadata(nodeId, new Dictionary<string, string?>
        {
            ["CompanyCore.CompanyId"] = snapshot.CompanyId,
            ["CompanyCore.ExecutionMode"] = string.IsNullOrWhiteSpace(snapshot.ExecutionMode) ? null : snapshot.ExecutionMode,
            ["CompanyCore.Status"] = status,
            ["CompanyCore.PendingApprovalCount"] = approvals.Count.ToString(CultureInfo.InvariantCulture),
            ["CompanyCore.RunningAgentCount"] = Math.Max(snapshot.RunningAgentCount, snapshot.Population?.ActiveAgents ?? 0).ToString(CultureInfo.InvariantCulture),
            ["CompanyCore.WorkItemCount"] = workItemCount.ToString(CultureInfo.InvariantCulture),
            ["CompanyCore.ArtifactCount"] = artifacts.Count.ToString(CultureInfo.InvariantCulture),
            ["CompanyCore.GrowthResultCount"] = growthResultCount.ToString(CultureInfo.InvariantCulture),
            ["CompanyCore.RevenueResultCount"] = revenueResultCount.ToString(CultureInfo.InvariantCulture),
            ["CompanyCore.LastSnapshotAt"] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            ["CompanyCore.LastMessage"] = runtimeCompatibilityMessage ?? snapshot.Name + " " + status
        });
    }

    /// <summary>
    /// Shows the compatibility warning on the overlay only when the overlay is showing this same
    /// note.
    /// </summary>
    private void ApplyRuntimeCompatibilityNotice(NodeModel node, CompanyBindingView binding, CompanyCoreSnapshot snapshot)
    {
        var message = BuildRuntimeCompatibilityMessage(binding, snapshot);
        if (!string.IsNullOrWhiteSpace(message) && _overlay.Current?.RootNode.Id == node.Id)
        {
            _overlay.SetNotice(message);
        }
    }

    /// <summary>
    /// Writes metadata keys for a node, but only those whose value differs (ordinal comparison).
    /// For example, with Status already "Running", updates {Status: "Running", LastMessage: "x"}
    /// write only LastMessage. An unknown node id or an empty update set does nothing.
    /// </summary>
    private void SetMetadata(Guid nodeId, IReadOnlyDictionary<string, string?> updates)
    {
        var existing = _stateService.GetNodeClone(nodeId);
        if (existing == null || updates.Count == 0)
        {
            return;
        }

        // Guarantees a dictionary to compare against; writes still go through SetNodeMetadata, not
        // through this object.
        existing.Metadata ??= new Dictionary<string, string>();
        var changedUpdates = new List<KeyValuePair<string, string?>>();
        foreach (var update in updates)
        {
            if (!string.Equals(existing.Metadata.GetValueOrDefault(update.Key), update.Value, StringComparison.Ordinal))
            {
                changedUpdates.Add(update);
            }
        }

        if (changedUpdates.Count == 0)
        {
            return;
        }

        // Begin and end bracket every write, so the changed keys are applied as one batch.
        _stateService.BeginBatchUpdate();
        foreach (var update in changedUpdates)
        {
            _stateService.SetNodeMetadata(nodeId, update.Key, update.Value);
        }

        _stateService.EndBatchUpdate();
    }

    /// <summary>
    /// Builds the goal from the trimmed prompt and response. If either is blank, the other is
    /// returned. If they match ignoring case, the prompt alone is returned, e.g. "Plan" and "plan"
    /// give "Plan". Otherwise both are joined by a blank line.
    /// </summary>
    private static string BuildGoalText(NodeModel node)
    {
        var prompt = (node.Prompt ?? string.Empty).Trim();
        var response = (node.Response ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(prompt))
        {
            return response;
        }

        if (string.IsNullOrWhiteSpace(response) || string.Equals(prompt, response, StringComparison.OrdinalIgnoreCase))
        {
            return prompt;
        }

        return prompt + "\n\n" + response;
    }

    /// <summary>
    /// Returns the explicit mode trimmed. Otherwise it guesses by substring from English and Korean
    /// keywords in the lowercased goal. The checks run in a fixed order (revenue, growth, build,
    /// research) and the first match wins. For example, "growth plan for revenue" becomes
    /// RevenueAffiliate, and text with no keyword becomes GeneralCompany.
    /// </summary>
    private static string ResolveExecutionMode(string? executionMode, string goal)
    {
        if (!string.IsNullOrWhiteSpace(executionMode) && !string.Equals(executionMode, "Auto", StringComparison.OrdinalIgnoreCase))
        {
            return executionMode.Trim();
        }

        var lower = goal.ToLowerInvariant();
        if (lower.Contains("affiliate", StringComparison.Ordinal)
            || lower.Contains("제휴", StringComparison.Ordinal)
            || lower.Contains("revenue", StringComparison.Ordinal)
            || lower.Contains("수익", StringComparison.Ordinal))
        {
            return "RevenueAffiliate";
        }

        if (lower.Contains("growth", StringComparison.Ordinal)
            || lower.Contains("marketing", StringComparison.Ordinal)
            || lower.Contains("홍보", StringComparison.Ordinal)
            || lower.Contains("sns", StringComparison.Ordinal))
        {
            return "GrowthValidation";
        }

        if (lower.Contains("build", StringComparison.Ordinal)
            || lower.Contains("implement", StringComparison.Ordinal)
            || lower.Contains("code", StringComparison.Ordinal)
            || lower.Contains("기능", StringComparison.Ordinal)
            || lower.Contains("구현", StringComparison.Ordinal))
        {
            return "ProductBuild";
        }

        if (lower.Contains("research", StringComparison.Ordinal)
            || lower.Contains("조사", StringComparison.Ordinal)
            || lower.Contains("분석", StringComparison.Ordinal))
        {
            return "ResearchOnly";
        }

        return "GeneralCompany";
    }

    /// <summary>
    /// Returns a warning only when the note has a mode stored but the snapshot reports none;
    /// otherwise it returns null.
    /// </summary>
    private static string? BuildRuntimeCompatibilityMessage(CompanyBindingView binding, CompanyCoreSnapshot snapshot)
    {
        if (string.IsNullOrWhiteSpace(binding.ExecutionMode))
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(snapshot.ExecutionMode))
        {
            return null;
        }

        return "Connected CompanyCore runtime looks older than this VelleLin build. Snapshot execution mode is missing, so deploy the latest CompanyCore publish and restart the backend.";
    }

    /// <summary>
    /// Puts a mode-specific framing paragraph before the note's goal. Any mode not listed,
    /// including custom explicit ones, gets the general paragraph.
    /// </summary>
    private static string BuildCompanyGoal(string goal, string executionMode)
    {
        var modeLine = executionMode switch
        {
            "GrowthValidation" => "Execution mode: Growth Validation Company. Turn this note into market-signal collection, message testing, approval-gated distribution drafts, metrics, and next growth experiments.",
            "RevenueAffiliate" => "Execution mode: Revenue/Affiliate Company. Turn this note into affiliate or revenue opportunity discovery, keyword and content assets, approval-gated publishing, metrics, and next revenue experiments.",
            "ProductBuild" => "Execution mode: Product Build Company. Turn this note into scoped product planning, implementation tasks, approval-gated code execution, artifacts, and validation loops.",
            "ResearchOnly" => "Execution mode: Research Company. Focus on investigation, evidence, synthesis, risks, and concrete next tasks without unnecessary execution.",
            _ => "Execution mode: General AI Company. Plan missions, execute practical work, produce artifacts, gather evidence, and recommend next actions."
        };

        return modeLine + "\n\nPrimary goal from the note:\n" + goal;
    }

    /// <summary>
    /// Same idea for follow-up tasks; unknown modes get the generic continuation prefix.
    /// </summary>
    private static string BuildTaskInstruction(string instruction, string executionMode)
    {
        var prefix = executionMode switch
        {
            "GrowthValidation" => "Continue as a growth validation company. Prefer the next practical marketing, distribution, approval, metric, or experiment step.",
            "RevenueAffiliate" => "Continue as a revenue and affiliate company. Prefer the next practical keyword, content, approval, metric, or monetization step.",
            "ProductBuild" => "Continue as a product build company. Prefer the next practical build, review, artifact, or validation step.",
            "ResearchOnly" => "Continue as a research company. Prefer evidence gathering, synthesis, and a strong recommendation.",
            _ => "Continue as a goal-driven AI company and choose the next practical step."
        };

        return prefix + "\n\n" + instruction;
    }

    /// <summary>
    /// A non-blank message from the backend always wins. Otherwise the fallback text depends on
    /// whether a tool actually ran, and a null result suggests refreshing.
    /// </summary>
    private static string BuildApprovalExecutionMessage(CompanyCoreApproval approval, CompanyCoreApprovalExecutionResult? result)
    {
        if (result == null)
        {
            return approval.Action + " was approved. Refresh the graph if execution details do not appear yet.";
        }

        if (result.Executed)
        {
            return !string.IsNullOrWhiteSpace(result.Message)
                ? result.Message!
                : approval.Action + " was approved and the requested tool run completed.";
        }

        return !string.IsNullOrWhiteSpace(result.Message)
            ? result.Message!
            : approval.Action + " was approved, but no tool execution occurred.";
    }

    /// <summary>
    /// Display label for messages; null or unknown modes read as General AI Company.
    /// </summary>
    private static string GetExecutionModeLabel(string? executionMode)
    {
        return executionMode switch
        {
            "GrowthValidation" => "Growth Validation Company",
            "RevenueAffiliate" => "Revenue/Affiliate Company",
            "ProductBuild" => "Product Build Company",
            "ResearchOnly" => "Research Company",
            _ => "General AI Company"
        };
    }

    /// <summary>
    /// Uses the prompt as the title unless it is blank or a placeholder name; otherwise it uses the
    /// goal. Line breaks become spaces, and titles longer than 48 characters are cut to 48,
    /// end-trimmed and given "...". A 60-character title therefore keeps at most 48 characters
    /// before the dots.
    /// </summary>
    private static string BuildCompanyName(NodeModel node, string goal)
    {
        var title = !string.IsNullOrWhiteSpace(node.Prompt) && !IsDefaultPrompt(node.Prompt)
            ? node.Prompt.Trim()
            : goal.Trim();
        title = title.Replace('\r', ' ').Replace('\n', ' ');
        if (title.Length > 48)
        {
            title = title[..48].TrimEnd() + "...";
        }

        // The fallback name applies only when the title is whitespace.
        return string.IsNullOrWhiteSpace(title)
            ? "VelleLin Note Company"
            : "Company from note: " + title;
    }

    /// <summary>
    /// Compares the untrimmed prompt to three placeholder names, ignoring case; surrounding spaces
    /// prevent a match.
    /// </summary>
    private static bool IsDefaultPrompt(string? value)
    {
        return string.Equals(value, "Note", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "Pasted Text", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "에이전트 메모", StringComparison.OrdinalIgnoreCase);
    }
}
