/*
 * Prepares and starts two kinds of reviewed work, independent production runs and
 * specialist-document revisions, in two phases. A prepare method validates the request, captures
 * the board owner, a settings stamp, a reference hash or graph stamp and the workspace, then
 * stores an approval under a random token with a 15-minute expiry. The start or apply method
 * removes that approval under a lock and re-checks everything before it launches work, so each
 * token can be used at most once. Each approval dictionary is guarded by locking the dictionary
 * itself, and independent starts are serialized through the `_independentAdmission` semaphore.
 */
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Kernel;
using ZalvoTo.Shared.Models;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Annotations;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.PageSegmenter;
using UglyToad.PdfPig.DocumentLayoutAnalysis.ReadingOrderDetector;
using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : ZalvoTo.Core.Interfaces.IMindMapService
{
    /// <summary>
    /// Drops empty and duplicate ids, allows at most 12, and throws if any id no longer resolves to
    /// a node. It accepts only text-like content types with at most 30,000 combined prompt and
    /// response characters, and returns detached note copies with AI disabled. A null sequence
    /// yields an empty list.
    /// </summary>
    private List<NodeModel> IndependentReferenceSnapshots(IEnumerable<Guid> references)
    {
        var ids = (references ?? []).Where(i => i != Guid.Empty).Distinct().ToArray();
        if (ids.Length > 12) throw new InvalidOperationException("Use at most 12 text references.");
        var snapshots = ids.Select(id => GetNodeClone(id) ?? throw new InvalidOperationException("A selected reference was removed.")).ToList();
        // A null ContentType makes the pattern `is not (...)` true, so such a node is rejected as
        // non-text.
        if (snapshots.Any(n => n.ContentType?.ToLowerInvariant() is not ("note" or "memo" or "code" or "text" or "markdown")) ||
            snapshots.Sum(n => (n.Prompt?.Length ?? 0) + (n.Response?.Length ?? 0)) > 30_000) throw new InvalidOperationException("Select only text references, up to 30,000 characters. Existing image import is not enabled in this mode.");
        // Null prompts become "Reference" and null responses become empty. Because the hash
        // comparisons re-run this same method, the normalized values are what gets compared.
        return snapshots.Select(n => new NodeModel { Id = n.Id, ContentType = "note", Prompt = n.Prompt ?? "Reference", Response = n.Response ?? "", IsAiEnabled = false }).ToList();
    }

    /// <summary>
    /// A change to task routing, the image model or image quality between prepare and start
    /// produces a different stamp and invalidates the approval.
    /// </summary>
    private string IndependentProductionSettingsStamp() => TaskAiRouting.Stamp(CurrentAiSettings) + "|" + ResolveCodexImageGenerationModel() + "|" + ResolveCodexImageQuality();

    public async Task<IndependentProductionPreview> PrepareIndependentProductionAsync(string goal, int maxImageRequests, IEnumerable<Guid>? references = null, CancellationToken ct = default)
    {
        // Length is checked after trimming, so a whitespace-only goal fails the range test below.
        goal = goal.Trim();
        // Both bounds are inclusive: the goal must be 1 to 12,000 characters and the image limit 0
        // to 6.
        if (goal.Length is < 1 or > 12000 || maxImageRequests is < 0 or > 6) throw new InvalidOperationException("Enter a goal and an image request limit between 0 and 6.");
        if (_independentTextRunner || _bridgeService is null || CurrentAiSettings.Provider != AiProvider.OpenAiCodex) throw new InvalidOperationException("Use the connected local Codex project for independent production.");
        // The owner is captured before any await so that later checks detect a board switch that
        // happens during the awaits.
        var owner = CaptureBoardMutationOwner();
        var refs = IndependentReferenceSnapshots(references);
        var stamp = IndependentProductionSettingsStamp();
        var models = TaskAiRouting.Snapshot(CurrentAiSettings);
        var imageModel = ResolveCodexImageGenerationModel();
        var quality = ResolveCodexImageQuality();
        var snapshot = await _bridgeService.GetWorkspaceAsync(ct);
        ct.ThrowIfCancellationRequested();
        // After the workspace await, the references are re-snapshotted by id and re-hashed, so an
        // edited, retyped or deleted reference fails here or throws from the snapshot itself.
        if (string.IsNullOrWhiteSpace(snapshot?.RootPath) || !IsBoardMutationOwnerCurrent(owner) || stamp != IndependentProductionSettingsStamp() || IndependentProductionPolicy.ReferenceHash(refs) != IndependentProductionPolicy.ReferenceHash(IndependentReferenceSnapshots(refs.Select(n => n.Id)))) throw new InvalidOperationException("The project or selected settings changed. Review the production request again.");
        var memory = await ReadProjectMemorySeedAsync(snapshot.RootPath, ct);
        // Reading memory is another await, so the owner, settings and reference checks are
        // repeated.
        if (!IsBoardMutationOwnerCurrent(owner) || stamp != IndependentProductionSettingsStamp() || IndependentProductionPolicy.ReferenceHash(refs) != IndependentProductionPolicy.ReferenceHash(IndependentReferenceSnapshots(refs.Select(n => n.Id)))) throw new InvalidOperationException("The project or references changed while reading memory. Review again.");
        // The token is a GUID in "N" format (32 hex digits), and the preview expires 15 minutes
        // after creation.
        var preview = new IndependentProductionPreview(Guid.NewGuid().ToString("N"), goal, snapshot.RootPath, refs.Count, maxImageRequests, models, imageModel, quality, DateTimeOffset.UtcNow.AddMinutes(15), memory);
        lock (_independentProductionApprovals)
        {
            // Expired previews are purged before the cap is checked, so they do not count toward
            // the limit of 16.
            foreach (var key in _independentProductionApprovals.Where(p => p.Value.Preview.ExpiresAt < DateTimeOffset.UtcNow).Select(p => p.Key).ToArray()) _independentProductionApprovals.Remove(key);
            if (_independentProductionApprovals.Count >= 16) throw new InvalidOperationException("Close old production previews first.");
            _independentProductionApprovals.Add(preview.Token, new IndependentProductionApproval(preview, owner, refs.Select(n => n.Id).ToArray(), IndependentProductionPolicy.ReferenceHash(refs), stamp));
        }
        return preview;
    }

    public void CancelIndependentProductionPreview(string token)
    {
        // Removing an unknown or already used token does nothing.
        lock (_independentProductionApprovals) _independentProductionApprovals.Remove(token);
    }

    public async Task<Guid> StartReviewedIndependentProductionAsync(string token, CancellationToken ct = default)
    {
        IndependentProductionApproval approval;
        // Removing the approval under the lock makes the token single-use: of two concurrent
        // starts, only one obtains it. Any later failure also consumes it, so the user has to
        // prepare again.
        lock (_independentProductionApprovals) if (!_independentProductionApprovals.Remove(token, out approval!)) throw new InvalidOperationException("Review this production request again before starting.");
        // Waiting for admission is cancellable. If it is cancelled, the approval has already been
        // removed.
        await _independentAdmission.WaitAsync(ct);
        try
        {
            // This check uses `<=`, while the purge in prepare removes only entries with
            // `ExpiresAt <` now, so an approval at exactly its expiry is rejected here.
            if (approval.Preview.ExpiresAt <= DateTimeOffset.UtcNow || !IsBoardMutationOwnerCurrent(approval.Board) || approval.SettingsStamp != IndependentProductionSettingsStamp() || approval.ReferenceHash != IndependentProductionPolicy.ReferenceHash(IndependentReferenceSnapshots(approval.References))) throw new InvalidOperationException("The reviewed request, references, model settings or board changed. Nothing was started.");
            var scope = new IndependentProductionScope(Guid.NewGuid(), DateTimeOffset.UtcNow, ProjectLaunchPolicy.WorkspaceToken(approval.Preview.Workspace), approval.ReferenceHash, approval.Preview.MaxImageRequests, approval.Preview.ImageModel, approval.Preview.ImageQuality);
            // The memory seed read during prepare is passed through; it is not read again at
            // start.
            return await StartIndependentTextTaskAsync(approval.Preview.Goal, approval.References, scope, approval.Preview.Models, approval.Preview.Memory, null, ct);
        }
        finally { _independentAdmission.Release(); }
    }

    /// <summary>
    /// Maps an artifact id of the form "agent-file-" plus an "N"-format GUID to the Task, the
    /// coordinator node, the team and the agent. It scans generated child nodes that carry
    /// TaskSubagentsV1 metadata and returns the first team containing that agent id. With
    /// requireComplete, the Task must be idle and completed with no image batch, and the agent must
    /// be a completed leaf (no agent lists it as Parent).
    /// </summary>
    private AgentRevisionSource ResolveAgentRevision(Guid rootId, string artifactId, bool requireComplete = true)
    {
        if (!artifactId.StartsWith("agent-file-", StringComparison.Ordinal) ||
            !Guid.TryParseExact(artifactId["agent-file-".Length..], "N", out var agentId))
            throw new InvalidOperationException("Select a specialist's saved document.");
        var task = GetCanvasTaskPanelSnapshot(rootId) ?? throw new InvalidOperationException("The Task is unavailable.");
        if (requireComplete && (task.Busy || task.Status != MediaGenerationStatusCompleted || GetCanvasImageBatch(rootId) is not null))
            throw new InvalidOperationException("Finish this Task before revising a specialist result.");
        foreach (var node in GetCanvasTaskGeneratedChildNodes(rootId))
        {
            var team = TaskSubagents.Read(node.Metadata.GetValueOrDefault("TaskSubagentsV1"), rootId, node.Id);
            if (team is null) continue;
            // SingleOrDefault throws if one team lists the same agent id twice.
            var agent = team.Agents.SingleOrDefault(a => a.Id == agentId);
            if (agent is not null)
            {
                if (requireComplete && (team.Phase != MediaGenerationStatusCompleted || agent.Status != MediaGenerationStatusCompleted || team.Agents.Any(a => a.Parent == agent.Key)))
                    throw new InvalidOperationException("Select one completed specialist document, rather than a combined group.");
                return new AgentRevisionSource(task, node, team, agent);
            }
        }
        throw new InvalidOperationException("The selected specialist result is no longer in this Task.");
    }

    private bool CanReviseAgentDocument(Guid root, string artifactId)
    {
        // Any exception, including a malformed id, counts as "cannot revise".
        try { ResolveAgentRevision(root, artifactId); return true; } catch { return false; }
    }

    private async Task CheckAgentRevisionAsync(AgentRevisionApproval approval, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The cheap in-memory checks run first, before any workspace or file access.
        if (!IsBoardMutationOwnerCurrent(approval.Board) || OutputRevisionGraphStamp(approval.Preview.RootId) != approval.GraphStamp)
            throw new InvalidOperationException("This Task or its references changed. Review the change again.");
        await RequireLaunchWorkspaceAsync(approval.Preview.RootId, approval.Board, ProjectLaunchPolicy.WorkspaceToken(approval.Workspace), ct);
        // Single throws unless exactly one team on the Task contains the agent. Only its StepId is
        // used here; the team itself is rebuilt from the JSON stored in the approval.
        var team = TaskSubagents.Read(approval.TeamJson, approval.Preview.RootId, GetTaskTeams(approval.Preview.RootId).Single(t => t.Agents.Any(a => a.Id == approval.AgentId)).StepId)!;
        var stored = TaskSubagents.Read(await ReadTaskCheckpointAsync(team.RootId, approval.Workspace, $"subagents-{team.StepId:N}.json", ct), team.RootId, team.StepId);
        // The stored checkpoint is re-serialized with the same options and compared as exact text
        // against the preview's team JSON.
        if (stored is null || JsonSerializer.Serialize(stored, ProductionSpacePolicy.Json) != approval.TeamJson)
            throw new InvalidOperationException("The saved specialist state differs from this preview. No request was started.");
        foreach (var file in approval.Files) await VerifyTaskFileAsync(file, approval.Workspace, ct);
        // The revision site is checked only when some affected step changes files.
        if (approval.Preview.Affected.Any(s => s.ChangesFiles)) await CheckRevisionSiteAsync(team.RootId, team.StepId, approval.Workspace, ct);
        ct.ThrowIfCancellationRequested();
        // File verification awaited, so the owner and graph stamp are checked again before
        // returning.
        if (!IsBoardMutationOwnerCurrent(approval.Board) || OutputRevisionGraphStamp(team.RootId) != approval.GraphStamp)
            throw new InvalidOperationException("The Task changed during file verification.");
    }

    private async Task<TaskOutputRevisionPreview> PrepareAgentRevisionAsync(Guid root, string artifactId, string feedback, CancellationToken ct)
    {
        // Feedback is normalized by `TaskOutputRevision.Feedback` before it is stored in the
        // preview.
        feedback = TaskOutputRevision.Feedback(feedback);
        var owner = CaptureBoardMutationOwner();
        var source = ResolveAgentRevision(root, artifactId);
        var stamp = OutputRevisionGraphStamp(root);
        var impact = TaskAgentRevision.Impact(source.Team, source.Agent.Key);
        var affected = TaskOutputRevision.Descendants(source.Node.Id, source.Task.Steps);
        var byId = source.Task.Steps.ToDictionary(s => s.Id);
        // Steps are ordered by their After dependencies using "D"-formatted ids, and then filtered
        // to affected descendants, so downstream keeps dependency order.
        var order = CanvasTaskDependencies.Order(source.Task.Steps.ToDictionary(s => s.Id.ToString("D"), s => new HashSet<string>(s.After.Select(a => a.ToString("D")), StringComparer.Ordinal)));
        var downstream = order.Select(id => byId[Guid.Parse(id)]).Where(step => affected.Contains(step.Id)).ToArray();
        // Only the exact metadata value "true" marks an isolated launch.
        var isolated = GetNodeClone(root).Metadata.GetValueOrDefault("TaskIsolatedLaunchV1") == "true";
        foreach (var step in downstream)
        {
            // Downstream media steps or other specialist teams reject the whole revision.
            if (step.Kind is "image-generate" or "video-generate" || GetNodeClone(step.Id).Metadata.ContainsKey("TaskSubagentsV1"))
                throw new InvalidOperationException("This edit affects media or another specialist team. Review that broader change in its own workflow.");
            // Allowed downstream kinds are document kinds, human-review and web-search, plus
            // execute, validate and revise when the launch is isolated.
            if (!TaskOutputRevision.IsDocumentKind(step.Kind) && step.Kind is not ("human-review" or "web-search") &&
                (!isolated || step.Kind is not ("execute" or "validate" or "revise")))
                throw new InvalidOperationException("This change would affect unrestricted code or unsupported work. No work was restarted.");
        }
        var provider = CurrentAiSettings.Provider;
        var code = downstream.Any(TaskOutputRevision.IsSandboxedWebsiteStep);
        // Sandboxed website steps can only be refreshed through Codex.
        if (code && provider != AiProvider.OpenAiCodex) throw new InvalidOperationException("The listed local website updates need Codex. Select it before reviewing this change.");
        // Passing a null token obtains the current workspace; later checks pass its token to
        // confirm it is unchanged.
        var workspace = await RequireLaunchWorkspaceAsync(root, owner, null, ct);
        // DistinctBy keeps the first entry per path, so produced files take precedence over
        // subagent files with the same path. The combined index is capped at 160.
        var files = GetTaskProducedFiles(root).Concat(GetTaskSubagentFiles(root)).DistinctBy(f => f.Path).ToArray();
        if (files.Length > 160) throw new InvalidOperationException("The Task output index is too large.");
        // `OrderBy(a.Key != source.Agent.Key)` sorts false first, which puts the selected agent
        // ahead of other impacted agents while keeping their original order. The coordinator step
        // follows, then the downstream steps.
        var revisionSteps = source.Team.Agents.Where(a => impact.Keys.Contains(a.Key)).OrderBy(a => a.Key != source.Agent.Key)
            .Select(a => new TaskOutputRevisionStep(a.Id, $"Specialist: {a.Title}", "specialist", false))
            .Append(new TaskOutputRevisionStep(source.Node.Id, source.Node.Prompt ?? "Combine team outputs", "coordinator", false))
            .Concat(downstream.Select(TaskOutputRevision.ToSupportedStep)).ToArray();
        // Scene ids cover the coordinator, its join, each impacted agent's scene, a join for
        // impacted agents that have children, and each downstream step.
        var taskScenes = new List<string> { source.Node.Id.ToString("D"), TaskSubagents.JoinId(source.Node.Id) };
        foreach (var agent in source.Team.Agents.Where(a => impact.Keys.Contains(a.Key)))
        {
            taskScenes.Add(TaskSubagents.SceneId(source.Node.Id, agent.Key));
            if (source.Team.Agents.Any(a => a.Parent == agent.Key)) taskScenes.Add("join-" + agent.Id.ToString("N"));
        }
        taskScenes.AddRange(downstream.Select(s => s.Id.ToString("D")));
        // The unaffected count adds untouched agents to untouched steps. For example, 5 agents
        // with 2 impacted and 8 steps with 3 affected gives 3 + 5 = 8.
        var preview = new TaskOutputRevisionPreview("agent-change-" + Guid.NewGuid().ToString("N"), root, source.Agent.Id, source.Agent.Title, feedback, revisionSteps,
            source.Team.Agents.Count - impact.Keys.Count + source.Task.Steps.Count - affected.Count,
            "Revises only this specialist document, recombines its ancestors, and refreshes the listed dependent work. Other specialists and previous files remain. " +
            (code ? "The approved local site path is " + TaskProducedFiles.SiteFolder(root) + ". " : "") +
            "No new agents, media requests, deployment, account changes or source-project merges are authorized.", DateTimeOffset.UtcNow.AddMinutes(15), taskScenes);
        // The team is serialized now so that apply can detect any later change to the saved
        // specialist state.
        var approval = new AgentRevisionApproval(preview, owner, workspace, stamp, provider, JsonSerializer.Serialize(source.Team, ProductionSpacePolicy.Json), source.Agent.Id, impact.Keys, downstream.Select(s => s.Id).ToArray(), files);
        // The full check runs before storing, so a preview that already fails never receives a
        // token.
        await CheckAgentRevisionAsync(approval, ct);
        lock (_agentRevisionApprovals)
        {
            foreach (var key in _agentRevisionApprovals.Where(p => p.Value.Preview.ExpiresAt < DateTimeOffset.UtcNow).Select(p => p.Key).ToArray()) _agentRevisionApprovals.Remove(key);
            // At most 24 live revision previews are kept; expired ones are purged first.
            if (_agentRevisionApprovals.Count >= 24) throw new InvalidOperationException("Close older previews and try again later.");
            _agentRevisionApprovals.Add(preview.Token, approval);
        }
        return preview;
    }

    private IReadOnlyList<TaskOutputVersion> GetAgentOutputVersions(Guid root, string artifactId)
    {
        // Skips the completion requirement so history stays viewable while a Task is busy. Any
        // failure yields an empty list.
        try { return ResolveAgentRevision(root, artifactId, false).Agent.Versions.ToArray(); } catch { return []; }
    }

    private async Task<string> ReadAgentOutputPreviousAsync(Guid root, string artifactId, Guid changeId, CancellationToken ct)
    {
        var owner = CaptureBoardMutationOwner();
        var source = ResolveAgentRevision(root, artifactId, false);
        // The change id must belong to this agent's own versions.
        var version = source.Agent.Versions.SingleOrDefault(v => v.ChangeId == changeId) ?? throw new InvalidOperationException("That version does not belong to this specialist.");
        var workspace = await RequireLaunchWorkspaceAsync(root, owner, null, ct);
        var text = await VerifyTaskFileAsync(version.Previous, workspace, ct);
        // The workspace is confirmed again with the token from before the file read, so a project
        // switch during the read fails instead of returning text.
        await RequireLaunchWorkspaceAsync(root, owner, ProjectLaunchPolicy.WorkspaceToken(workspace), ct);
        return global::System.Text.Encoding.UTF8.GetString(text);
    }

/// <summary>
/// Returns false for an unknown or already consumed token, unlike the independent start, which
/// throws. A known token is consumed even when a later check fails.
/// </summary>
private async Task<bool> ApplyAgentRevisionAsync(string previewToken, CancellationToken ct)
    {
        AgentRevisionApproval approval;
        lock (_agentRevisionApprovals) if (!_agentRevisionApprovals.Remove(previewToken, out approval!)) return false;
        var preview = approval.Preview;
        if (preview.ExpiresAt <= DateTimeOffset.UtcNow) throw new InvalidOperationException("This preview expired. Review the change again.");
        if (CurrentAiSettings.Provider != approval.Provider) throw new InvalidOperationException("The AI connection changed. Prepare a new preview.");
        if (IsCanvasTaskBusy(preview.RootId)) throw new InvalidOperationException("This Task is already working.");
        // Checked once before taking the task slot and again inside it with the run's token,
        // because the Task can change while the run is being acquired.
        await CheckAgentRevisionAsync(approval, ct);
        string? error = null;
        var result = await RunOwnedCanvasTaskAsync(preview.RootId, ct, async token =>
        {
            await CheckAgentRevisionAsync(approval, token);
            // The specialist document is revised and its dependents rerun by the revision worker.
            return await ApplyAgentRevisionAsync(preview, approval, token);
        }, false, true);
        if (error != null) throw new InvalidOperationException(error);
        return result;
    }
}
