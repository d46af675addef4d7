/*
 * Links Canvas tasks to business code projects and gathers company team context from node
 * metadata. A preview's project selections are checked against its reviewed plan. A task's project
 * is found by matching its projected metadata against its reviewed follow-up seed. Runs on the
 * same project take turns through a per-project slot whose gate stays held until the returned
 * lease is disposed. While a run holds a project, prompts get that project appended, and the
 * remaining methods pick recent results per layout area and read team records per business space.
 */
using System.Text.Json;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Services.Layout;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    /// <summary>
    /// Rejects the preview if its selections differ in count from the plan, name a key the plan
    /// lacks, or bind to another business. Reused programs must keep their id and stay registered,
    /// and new programs must keep every proposed field.
    /// </summary>
    private void RequireCanvasCodeProjectReview(CanvasWorkspacePreview preview)
    {
        if (preview.CodeProjects.Length != preview.Plan.CodeProjects.Length)
            throw new InvalidOperationException("The reviewed code project set changed.");

        // Follow-ups are checked against the root proposal's business, so a continuation's
        // projects must carry the root id, not the continuation's own id.
        var rootProposalId = preview.Continuation?.RootProposalId ?? preview.ProposalId;
        foreach (var selection in preview.CodeProjects)
        {
            // SingleOrDefault also throws if the plan holds the same key twice.
            var planned = preview.Plan.CodeProjects.SingleOrDefault(p => p.Key == selection.Key)
                          ?? throw new InvalidOperationException("An unreviewed code project was supplied.");
            var project = selection.Project;
            CanvasCodeProjectPolicy.ValidateBinding(project);
            if (project.BusinessId != rootProposalId)
                throw new InvalidOperationException("The code project belongs to another business.");
            // A non-empty ExistingId marks reuse of an existing program, compared as a hyphenated
            // "D" string.
            if (planned.ExistingId.Length > 0)
            {
                if (project.Id.ToString("D") != planned.ExistingId)
                    throw new InvalidOperationException("The selected existing program changed.");
                RequireRegisteredCanvasCodeProject(project);
            }
            else if (project.OwnerProposalId != preview.ProposalId || project.Key != planned.Key ||
                     project.Title != planned.Title || project.Purpose != planned.Purpose || project.Kind != planned.Kind)
                throw new InvalidOperationException("The proposed program definition changed.");
        }
    }

    /// <summary>
    /// Returns null when the task is gone or has neither metadata entry. Otherwise the projected
    /// project must equal the seed's project, and its proposal must still exist, belong to the same
    /// business and list that project among its selections.
    /// </summary>
    public CanvasCodeProjectBinding? GetCanvasTaskCodeProject(Guid taskId)
    {
        var task = GetNodeClone(taskId);
        if (task is null) return null;
        var projected = task.Metadata.GetValueOrDefault("CanvasCodeProjectV1");
        var seedText = task.Metadata.GetValueOrDefault("CanvasWorkspaceFollowUpV1");
        if (seedText is null)
        {
            if (projected is not null)
                throw new InvalidOperationException("This program has no reviewed Canvas Task.");
            return null;
        }
        // The length cap is checked before deserializing, so an oversized seed is never parsed.
        if (seedText.Length > 120000)
            throw new InvalidOperationException("The reviewed program assignment is too large.");
        var typed = JsonSerializer.Deserialize<CanvasFollowUpSeed>(seedText, CanvasWorkspaceRevisionPolicy.Json)
                    ?? throw new InvalidOperationException("This program has no reviewed Canvas Task.");
        var expected = projected is null ? null : CanvasCodeProjectPolicy.Read(projected);
        // Two nulls pass here and return null below, but a seed naming a project with no projected
        // entry fails.
        if (typed.CodeProject != expected)
            throw new InvalidOperationException("The Task program differs from its reviewed assignment. No folder was selected.");
        if (expected is null) return null;
        var proposal = GetNodeClone(typed.ProposalId)
                       ?? throw new InvalidOperationException("The reviewed program assignment was removed.");
        var result = ReadCanvasBusinessResultGroup(proposal.Id);
        if (result.Item2 != expected.BusinessId ||
            !ReadCanvasCodeProjectSelections(proposal).Any(s => s.Project == expected))
            throw new InvalidOperationException("The Task program is not part of its reviewed business work.");
        RequireRegisteredCanvasCodeProject(expected);
        return expected;
    }

    /// <summary>
    /// Returns null when the task has no project. Otherwise it waits on the project's gate and
    /// re-validates. It then creates the folder and returns a lease whose disposal frees the gate
    /// and the slot.
    /// </summary>
    private async Task<IDisposable?> PrepareCanvasCodeProjectAsync(CanvasTaskRunOwner run, CancellationToken ct)
    {
        var project = GetCanvasTaskCodeProject(run.RootId);
        if (project is null) return null;
        CodeProjectSlot slot;
        // Users is raised under _lock before waiting, so the slot stays registered while this run
        // is queued.
        lock (_lock)
        {
            if (!_canvasCodeProjectSlots.TryGetValue(project.Id, out slot!))
                _canvasCodeProjectSlots.Add(project.Id, slot = new CodeProjectSlot());
            slot.Users++;
        }
        var entered = false;
        // The gate is released only if it was entered, so a cancelled wait does not release a gate
        // it never took.
        void Release()
        {
            if (entered) slot.Gate.Release();
            ReleaseCanvasCodeProject(project.Id, slot);
        }
        try
        {
            await slot.Gate.WaitAsync(ct);
            entered = true;
            EnsureCanvasTaskRunCurrent(ct);
            // The assignment is read again after the wait, because it may have changed while this
            // run was queued.
            if (GetCanvasTaskCodeProject(run.RootId) != project)
                throw new InvalidOperationException("The program assignment changed while waiting for its folder.");
            // The run's scoped bridge is preferred over the service-wide one.
            var bridge = run.ScopedBridge ?? _bridgeService ??
                throw new IOException("The business file connection is unavailable.");
            var prepared = await bridge.CreateDirectoryAsync(project.RelativePath, ct);
            if (!prepared) throw new IOException($"The program folder could not be prepared: {project.RelativePath}");
            // This second check after the async folder creation keeps a cancelled or replaced run
            // from recording the project.
            EnsureCanvasTaskRunCurrent(ct);
            run.CodeProject = project;
            return new CodeProjectLease(Release);
        }
        catch
        {
            Release();
            throw;
        }
    }

    /// <summary>
    /// Leaves the prompt unchanged unless the current run holds a project. It re-checks the
    /// assignment, then appends the project as JSON with usage rules.
    /// </summary>
    private string WithCanvasCodeProjectInputs(string prompt)
    {
        var run = _canvasTaskRunOwner.Value;
        var project = run?.CodeProject;
        if (project is null) return prompt;
        EnsureCanvasTaskRunCurrent(run!.Cancellation.Token);
        if (GetCanvasTaskCodeProject(run.RootId) != project)
            throw new InvalidOperationException("The active program assignment changed.");
        var completedPrompt = prompt +
                              "\n\nASSIGNED BUSINESS CODE PROJECT:\n" +
                              JsonSerializer.Serialize(project, CanvasWorkspaceRevisionPolicy.Json) +
                              "\nUse this relative code folder for this program's source and configuration. Keep task receipts in their existing host storage. Do not move legacy src or write another program's files. The folder is organization, not a grant of shell, network, dependency installation, publishing or spending permission. Report unavailable execution honestly.";
        // The combined input is rejected rather than truncated once it passes 180000 characters.
        if (completedPrompt.Length > 180000)
            throw new InvalidOperationException("The complete program input is too large; it was not shortened.");
        return completedPrompt;
    }

    /// <summary>
    /// An explicit selection wins after removing duplicates. With nothing selected it falls back to
    /// the expansion targets of the resolved business, or an empty array when that resolves to
    /// Guid.Empty.
    /// </summary>
    public Guid[] ResolveCanvasWorkflowSelection(IEnumerable<Guid> selected)
    {
        var ids = selected.Distinct().ToArray();
        if (ids.Length > 0) return ids;
        var businessId = ResolveCanvasBusinessExpansionTarget(null);
        return businessId == Guid.Empty
            ? []
            : CaptureCanvasBusinessExpansion(businessId).Targets.Select(t => t.Id).ToArray();
    }

    /// <summary>
    /// Groups results by the layout area of their owner, keeps the two newest per area, then the
    /// twelve newest overall. Eight areas with three results each give 16 candidates, of which 12
    /// are returned.
    /// </summary>
    private Guid[] SelectCanvasCompanyMemory(Guid proposalId)
    {
        return ReadCanvasBusinessResultChoices(proposalId)
            .Select(r => (r.RootId, GetNodeClone(r.RootId)))
            .GroupBy(p => {
                var ownerText = p.Item2.Metadata.GetValueOrDefault("TaskBusinessProgramOccurrenceBlockId");
                // The owner is the occurrence block when its id parses and the node exists,
                // otherwise the result node itself.
                var owner = Guid.TryParse(ownerText, out var id) ? GetNodeClone(id) ?? p.Item2 : p.Item2;
                return CanvasCompanyLayout.Area(LayoutItem(owner));
            })
            .SelectMany(g => g.OrderByDescending(p => p.Item2.UpdatedAt).Take(2))
            .OrderByDescending(p => p.Item2.UpdatedAt).Take(12).Select(p => p.Item1).ToArray();
    }

    private string ReadCanvasCompanyContext(Guid proposalId)
    {
        // A proposal without space metadata serializes an empty array instead of failing.
        var space = GetNodeClone(proposalId)?.Metadata.GetValueOrDefault("CanvasBusinessSpaceV1");
        var memory = JsonSerializer.Serialize(space is null ? [] : ReadCanvasCompanyTeams(space), CanvasWorkspaceRevisionPolicy.Json);
        if (memory.Length > 60000)
            throw new InvalidOperationException("Choose a smaller business team history for this proposal.");
        return memory;
    }

    public Dictionary<string, CanvasCompanyTeamView> ReadCanvasCompanyHeadings()
    {
        // Only team-style nodes count, both as sources of spaces and as valid anchors.
        var nodes = AllNodes.Where(n => CanvasWorkflowStyles.IsTeamStyle(CanvasLayoutTemplates.ReadPlacement(n)?.TemplateId)).ToArray();
        var result = new Dictionary<string, CanvasCompanyTeamView>();
        foreach (var space in nodes.Select(n => n.Metadata.GetValueOrDefault("CanvasBusinessSpaceV1")).OfType<string>().Distinct())
        {
            try
            {
                foreach (var team in ReadCanvasCompanyTeams(space))
                {
                    // Teams whose anchor is not a team-style node are dropped, and a later space
                    // overwrites an earlier entry for the same anchor.
                    if (nodes.Any(n => n.Id == team.AnchorId)) result[team.AnchorId.ToString("D")] = team;
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or JsonException)
            {
                // The review entry is placed on the first team-style node carrying the failing
                // space.
                var anchor = nodes.First(n => n.Metadata.GetValueOrDefault("CanvasBusinessSpaceV1") == space);
                var detail = TaskFailureAlertPolicy.SafeDetail(ex.Message);
                result[anchor.Id.ToString("D")] = new("review-needed", "Team records need review", detail,
                    [], [], [], [], 0, 0, 0, null, 0m, anchor.Id) { Error = detail };
            }
        }
        return result;
    }

    /// <summary>
    /// Nodes are read oldest first, ties broken by Id, and the last team per key wins. If "sales"
    /// appears on nodes created at t1 and t2, the t2 version is kept.
    /// </summary>
    private CanvasCompanyTeam[] ReadCanvasCompanyRoles(string space) => AllNodes
        .Where(n => n.Metadata.GetValueOrDefault("CanvasBusinessSpaceV1") == space)
        .OrderBy(n => n.CreatedAt).ThenBy(n => n.Id)
        .SelectMany(n => CanvasCompanyTeams.Read(n.Metadata.GetValueOrDefault("CanvasCompanyTeamsV1")))
        .GroupBy(t => t.Key, StringComparer.Ordinal).Select(g => g.Last()).ToArray();
}
