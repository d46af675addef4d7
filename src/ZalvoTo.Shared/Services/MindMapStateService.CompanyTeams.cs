/*
 * Builds the business views of a canvas space and the list of finished automation results. Team
 * views group AI business nodes by layout area and attach names, follow-up work, cost and
 * activity. A definition stamp hashed from those views lets a captured review be checked against
 * the live board before team assignments apply. Completed-result reads capture the board mutation
 * owner first, copy nodes under _lock, and then check the owner again, so a board that changed in
 * between yields an empty or null answer.
 */
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    public CanvasCompanyTeamView[] ReadCanvasCompanyTeams(string space)
    {
        // Proposal nodes are left out, so only committed business nodes in this space form teams.
        var business = AllNodes.Where(n => CanvasLayerPolicy.IsAiBusiness(n)
            && n.Metadata.GetValueOrDefault("CanvasBusinessSpaceV1") == space
            && !n.Metadata.ContainsKey("CanvasWorkspaceProposalV1")).ToArray();
        // ToDictionary throws if two stored roles share a key.
        var roles = ReadCanvasCompanyRoles(space).ToDictionary(t => t.Key, StringComparer.Ordinal);
        // Each layout area becomes one team; an area with no stored role gets a fallback title and
        // purpose.
        return business.GroupBy(n => Layout.CanvasCompanyLayout.Area(LayoutItem(n))).Select(g =>
        {
            var team = roles.GetValueOrDefault(g.Key) ?? CanvasCompanyTeams.Fallback(g.Key);
            // Follow-up nodes count as the team's tasks; the rest of the group is reported as
            // records.
            var team_work = g.Where(n => n.Metadata.ContainsKey("CanvasWorkspaceFollowUpV1")).ToArray();
            var team_follow_ups = team_work.Select(n => (
                Node: n,
                Operation: HasCanvasOperationExecution(n.Id) ? GetNodeClone(ResolveCanvasOperationTask(n.Id)) : null,
                State: ReadCanvasOperationWorkStatus(n.Id) ?? CanvasTaskOutcomePolicy.State(n))).ToArray();
            var automation = team_work.SelectMany(n => ReadCanvasOperationExecutionIds(n.Id)).Distinct()
                .Select(GetNodeClone).OfType<NodeModel>().ToArray();
            var automation_requests = automation.Select(operation => GetTaskRequestUsage(operation.Id)).ToArray();
            // Attempts without a cost add 0, so this total can undercount.
            var request_cost = automation_requests.Where(u => u is not null)
                .SelectMany(u => u!.Attempts).Sum(a => a.CostUsd ?? 0);
            // True only if every automation node's active attempt id parses and appears in its
            // request usage; with no automation it is true, so the first cost field is set only
            // when every run is accounted for.
            var request_state_complete = automation.Select((node, index) => (node, index))
                .All(item => Guid.TryParse(
                    item.node.Metadata.GetValueOrDefault("ActiveTaskExecutionAttemptV1"), out var id)
                    && automation_requests[item.index]?.Attempts.Any(a => a.RunId == id) == true);
            var team_busy = team_follow_ups.Select(item => item.Operation).OfType<NodeModel>()
                .Where(n => IsCanvasTaskBusy(n.Id)).ToArray();
            // The anchor is the leftmost node, and the higher Y value wins a tie.
            var anchor = g.OrderBy(n => n.PositionX).ThenByDescending(n => n.PositionY).First();
            var code_projects = team_work.Select(n => n.Metadata.GetValueOrDefault("CanvasCodeProjectV1"))
                .OfType<string>().Distinct().ToArray();
            return new CanvasCompanyTeamView(g.Key, team.Title, team.Purpose,
                team_work.Select(n => n.Id).ToArray(), g.Except(team_work).Select(n => n.Id).ToArray(),
                team_follow_ups.Where(p => p.State == MediaGenerationStatusCompleted && p.Operation is not null
                    && !IsCanvasTaskBusy(p.Operation.Id)
                    && CanvasTaskOutcomePolicy.State(p.Operation) == MediaGenerationStatusCompleted)
                    .Select(p => p.Operation!.Id).ToArray(), code_projects,
                team_busy.Sum(n => 1 + GetTaskTeams(n.Id).Sum(t => t.Agents.Count(
                    a => a.Status == "running"))),
                team_busy.Length,
                team_follow_ups.Count(p => p.State is MediaGenerationStatusFailed or "partial" or "waiting-recovery"),
                request_state_complete ? request_cost : null, request_cost, anchor.Id);
        }).ToArray();
    }

    /// <summary>
    /// Uses the placement template of the most recently updated node in the proposal's space; a
    /// missing proposal, space or placement gives "business-auto".
    /// </summary>
    public string GetCanvasWorkflowStyle(Guid proposalId)
    {
        var proposal = GetNodeClone(proposalId);
        var space = proposal?.Metadata.GetValueOrDefault("CanvasBusinessSpaceV1");
        return AllNodes.Where(n => space is not null
            && n.Metadata.GetValueOrDefault("CanvasBusinessSpaceV1") == space)
            .OrderByDescending(n => n.UpdatedAt)
            .Select(Layout.CanvasLayoutTemplates.ReadPlacement)
            .FirstOrDefault(p => p != null)?.TemplateId ?? "business-auto";
    }

    /// <summary>
    /// Plan teams overwrite stored roles with the same key; one role is written for each distinct
    /// area of the nodes and each assigned team, in first-seen order.
    /// </summary>
    private string CreateCanvasCompanyRoles(CanvasWorkspacePreview preview,
        IReadOnlyList<NodeModel> nodes, string space)
    {
        var prior = ReadCanvasCompanyRoles(space).ToDictionary(t => t.Key, StringComparer.Ordinal);
        foreach (var item in preview.Plan.Teams) prior[item.Key] = item;
        return global::System.Text.Json.JsonSerializer.Serialize(nodes
            .Select(n => Layout.CanvasCompanyLayout.Area(LayoutItem(n)))
            .Concat(preview.Plan.TeamAssignments.Select(a => a.Team))
            .Distinct().ToArray().Select(a => prior.GetValueOrDefault(a) ?? CanvasCompanyTeams.Fallback(a)),
            CanvasWorkspaceRevisionPolicy.Json);
    }

    private void RequireCanvasCompanyAssignments(CanvasBusinessExpansionContext? scope,
        CanvasWorkspacePlan plan)
    {
        // A changed stamp means team content differs from what the review saw, so even a plan with
        // no assignments is rejected.
        if (scope is not null && CompanyTeamDefinitionStamp(scope.Teams)
            != CompanyTeamDefinitionStamp(ReadCanvasCompanyTeams(scope.Space)))
            throw new InvalidOperationException(
                "Team responsibilities or membership changed. Review this business proposal again.");
        if (plan.TeamAssignments.Length == 0) return;
        if (scope is null) throw new InvalidOperationException(
            "Team changes require the existing business outline and an explicit review.");
        foreach (var assignment in plan.TeamAssignments)
        {
            // Guid.Parse throws FormatException on a malformed id.
            var id = Guid.Parse(assignment.NodeId);
            var target = scope.Targets.SingleOrDefault(t => t.Id == id)
                ?? throw new InvalidOperationException("The proposed team change is outside this business.");
            var node = GetNodeClone(id);
            // Each assigned node must still match its reviewed revision, be an AI business node,
            // and be idle, together with its operation.
            if (node is null || CanvasExpansionTargetRevision(node) != target.Revision
                || !CanvasLayerPolicy.IsAiBusiness(node) || IsCanvasTaskBusy(id)
                || IsCanvasTaskBusy(ResolveCanvasOperationTask(id)) || node.IsLoading)
                throw new InvalidOperationException("The work changed or is running. Review its team when it is idle.");
        }
    }

    /// <summary>
    /// Keys and lists are sorted before hashing, so order does not affect the stamp; counts and
    /// costs are left out, so running work does not change it.
    /// </summary>
    private static string CompanyTeamDefinitionStamp(IEnumerable<CanvasCompanyTeamView> teams)
        => CanvasBusinessPolicy.Hash(global::System.Text.Json.JsonSerializer.Serialize(teams.OrderBy(t => t.Key,
            StringComparer.Ordinal).Select(t => new { t.Key, t.Title, t.Purpose,
                Tasks = t.Tasks.Order(), Records = t.Records.Order(),
                Work = t.CodeProjects.Order(StringComparer.Ordinal) }), CanvasWorkspaceRevisionPolicy.Json));

    public CanvasCompletedResults ReadCanvasCompletedResults(int page = 0, int pageSize = 25)
    {
        var owner = CaptureBoardMutationOwner();
        // The page is clamped to the last page, e.g. 60 results at size 25 give at most page
        // (60-1)/25 = 2; no results give page 0.
        pageSize = Math.Clamp(pageSize, 1, 50);
        // An unsettled board or one with no id returns a not-ready result with no items.
        if (!owner.IsSettled || owner.BoardId is null)
            return new CanvasCompletedResults(owner.BoardId?.ToString("D") ?? "", owner.Epoch,
                false, 0, 0, pageSize, []);
        NodeModel[] nodes;
        int total;
        CanvasCompletedResult[] notices;
        lock (_lock)
        {
            var ordered = _allNodes.Where(IsCompletedResultRootLocked)
                .OrderByDescending(CompletedResultTime).ThenBy(n => n.Id).ToArray();
            total = ordered.Length;
            page = Math.Clamp(page, 0, Math.Max(0, (total - 1) / pageSize));
            // Clones are taken under the lock so notices can be built after it is released.
            nodes = ordered.Skip(page * pageSize).Take(pageSize).Select(n => n.Clone()).ToArray();
        }
        notices = nodes.Select(CompletedResultNotice).ToArray();
        // If the board changed during the read, the whole page is dropped.
        if (!IsBoardMutationOwnerCurrent(owner))
            return new CanvasCompletedResults("", owner.Epoch, false, 0, 0, pageSize, []);
        return new CanvasCompletedResults(owner.BoardId.Value.ToString("D"), owner.Epoch,
            true, total, page, pageSize, notices);
    }

    public CanvasCompletedResultDetail? ReadCanvasCompletedResult(
        string boardId, long epoch, Guid rootId, string noticeId)
    {
        var owner = CaptureBoardMutationOwner();
        // The caller's board id and epoch must match the current owner, or the request belongs to
        // a stale list.
        if (!owner.IsSettled || owner.Epoch != epoch || owner.BoardId?.ToString("D") != boardId)
            return null;
        NodeModel? node;
        lock (_lock)
        {
            var candidate = GetNodeLocked(rootId);
            node = candidate is not null && IsCompletedResultRootLocked(candidate) ? candidate.Clone() : null;
        }
        if (node is null) return null;
        var notice = CompletedResultNotice(node);
        // The notice id is a fingerprint, so a rerun that changes the output or run time makes an
        // old notice id return null.
        if (notice.Id != noticeId || !IsBoardMutationOwnerCurrent(owner)) return null;
        var text = CompletedResultText(node);
        return new CanvasCompletedResultDetail(notice,
            ProductionSpacePolicy.Clip(text, 256_000), text.Length > 256_000);
    }

    /// <summary>
    /// Callers hold _lock while it reads _canvasTaskRuns; a node with an active run or blank result
    /// text is excluded.
    /// </summary>
    private bool IsCompletedResultRootLocked(NodeModel node)
        => IsBusinessAutomationRootAiTaskNode(node)
            && !IsCanvasTaskPanelOnlyNode(node)
            && !node.Metadata.ContainsKey("CanvasWorkspaceProposalV1")
            && !node.Metadata.ContainsKey("IndependentTaskExecutionV1")
            && !_canvasTaskRuns.ContainsKey(node.Id)
            && !node.IsLoading
            && CanvasTaskOutcomePolicy.State(node) == MediaGenerationStatusCompleted
            && !string.IsNullOrWhiteSpace(CompletedResultText(node));

    /// <summary>
    /// The last output is preferred over the run summary.
    /// </summary>
    private static string CompletedResultText(NodeModel node)
        => FirstNonEmpty(
            TryGetNodeMetadata(node, "AutomationLastOutput"),
            TryGetNodeMetadata(node, "AutomationLastRunSummary"));

    /// <summary>
    /// A run time without an offset is read as UTC; if it cannot be parsed, CreatedAt is treated as
    /// UTC.
    /// </summary>
    private static DateTimeOffset CompletedResultTime(NodeModel node)
        => DateTimeOffset.TryParse(TryGetNodeMetadata(node, "AutomationLastRunAtUtc"),
            global::System.Globalization.CultureInfo.InvariantCulture,
            global::System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : new DateTimeOffset(DateTime.SpecifyKind(node.CreatedAt, DateTimeKind.Utc));

    private static CanvasCompletedResult CompletedResultNotice(NodeModel node)
    {
        var text = CompletedResultText(node);
        // The fingerprint covers the id, run time and text, so a new run or new output gives a new
        // notice id.
        var fingerprintSource = node.Id.ToString("N") + "\n"
            + TryGetNodeMetadata(node, "AutomationLastRunAtUtc") + "\n" + text;
        var fingerprint = Convert.ToHexString(global::System.Security.Cryptography.SHA256.HashData(
            global::System.Text.Encoding.UTF8.GetBytes(fingerprintSource))).ToLowerInvariant();
        // The preview keeps the first three non-empty lines of the first 700 characters, skipping
        // lines that start with an HTML comment.
        var preview = string.Join(" ", ProductionSpacePolicy.Clip(text, 700)
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Where(line => !line.TrimStart().StartsWith("<!--", StringComparison.Ordinal)).Take(3));
        return new CanvasCompletedResult(fingerprint, node.Id,
            ProductionSpacePolicy.Clip(node.Prompt ?? "Task result", 180),
            ProductionSpacePolicy.Clip(preview, 180), CompletedResultTime(node));
    }
}
