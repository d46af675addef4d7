namespace ZalvoTo.Shared.Services;

/// <summary>
/// The read side of the execution inspector: gathers what an agent, a mission or a work item has
/// done from the live fleet (timeline, artifacts, evaluations) and, when mission control is there,
/// from its saved history, which outlives the fleet's short in-memory timeline.
/// </summary>
public sealed class ExecutionObservatory
{
    private readonly AgentFleetService _fleet;
    private readonly MissionControlService? _missionControl;

    public ExecutionObservatory(AgentFleetService fleet, MissionControlService? missionControl = null)
    {
        _fleet = fleet;
        _missionControl = missionControl;
    }

    /// <summary>
    /// The agent's newest activity, artifacts and evaluations, oldest first. maxHistory is how many
    /// entries of each kind are read; the evaluations are cut to it as well.
    /// </summary>
    public async Task<ExecutionAgentReport> BuildAgentReportAsync(Guid agentId, int maxHistory = 12, int maxActivity = 8, int maxArtifacts = 8)
    {
        var snapshot = _fleet.GetSnapshot(includeArchived: true);
        var history = await LoadHistoryAsync(null, null, agentId, maxHistory);
        return new ExecutionAgentReport
        {
            Activity = MergeActivity(_fleet.GetRecentActivityEvents(agentId: agentId, limit: maxHistory), history.Activity, maxActivity),
            Artifacts = MergeArtifacts(snapshot.Artifacts.Where(item => item.AgentId == agentId), history.Artifacts, maxArtifacts),
            Evaluations = MergeEvaluations(snapshot.Evaluations.Where(item => item.AgentId == agentId), history.Evaluations, maxHistory)
        };
    }

    /// <summary>
    /// The mission as the snapshot holds it, with its activity (cut to maxHistory), artifacts and
    /// evaluations, and the browser plan that one of its work items carries. Mission stays null
    /// when the snapshot does not hold the mission.
    /// </summary>
    public async Task<ExecutionMissionReport> BuildMissionReportAsync(AgentFleetSnapshot snapshot, Guid missionId, int maxHistory = 12, int maxArtifacts = 6, int maxEvaluations = 6)
    {
        var mission = snapshot.Missions.FirstOrDefault(item => item.Id == missionId);
        if (mission is null)
        {
            return new ExecutionMissionReport();
        }

        var history = await LoadHistoryAsync(missionId, null, null, maxHistory);
        var hint = snapshot.WorkItems
            .Where(item => item.MissionId == missionId)
            .OrderByDescending(item => item.Id == mission.RootWorkItemId)
            .Select(item => ExecutionActionbookHintParser.TryParse(item.Goal))
            .FirstOrDefault(item => item is not null);
        return new ExecutionMissionReport
        {
            Mission = mission,
            Activity = MergeActivity(_fleet.GetRecentActivityEvents(missionId: missionId, limit: maxHistory), history.Activity, maxHistory),
            Artifacts = MergeArtifacts(snapshot.Artifacts.Where(item => item.MissionId == missionId), history.Artifacts, maxArtifacts),
            Evaluations = MergeEvaluations(snapshot.Evaluations.Where(item => item.MissionId == missionId), history.Evaluations, maxEvaluations),
            ActionbookHint = hint
        };
    }

    /// <summary>The work item counterpart of BuildMissionReportAsync; its browser plan comes from its own goal.</summary>
    public async Task<ExecutionWorkItemReport> BuildWorkItemReportAsync(AgentFleetSnapshot snapshot, Guid workItemId, int maxHistory = 12, int maxArtifacts = 6, int maxEvaluations = 6)
    {
        var workItem = snapshot.WorkItems.FirstOrDefault(item => item.Id == workItemId);
        if (workItem is null)
        {
            return new ExecutionWorkItemReport();
        }

        var history = await LoadHistoryAsync(null, workItemId, null, maxHistory);
        return new ExecutionWorkItemReport
        {
            WorkItem = workItem,
            Activity = MergeActivity(_fleet.GetRecentActivityEvents(workItemId: workItemId, limit: maxHistory), history.Activity, maxHistory),
            Artifacts = MergeArtifacts(snapshot.Artifacts.Where(item => item.WorkItemId == workItemId), history.Artifacts, maxArtifacts),
            Evaluations = MergeEvaluations(snapshot.Evaluations.Where(item => item.WorkItemId == workItemId), history.Evaluations, maxEvaluations),
            ActionbookHint = ExecutionActionbookHintParser.TryParse(workItem.Goal)
        };
    }

    private async Task<(List<AgentFleetActivityEvent> Activity, List<AgentFleetArtifactRecord> Artifacts, List<AgentFleetEvaluationRecord> Evaluations)> LoadHistoryAsync(
        Guid? missionId, Guid? workItemId, Guid? agentId, int maxHistory)
    {
        if (_missionControl is null)
        {
            return ([], [], []);
        }

        var limit = Math.Max(1, maxHistory);
        var activity = await _missionControl.GetActivityAsync(missionId: missionId, agentId: agentId, workItemId: workItemId, limit: limit);
        var artifacts = await _missionControl.GetArtifactsAsync(missionId: missionId, workItemId: workItemId, agentId: agentId, limit: limit);
        var evaluations = await _missionControl.GetEvaluationsAsync(missionId: missionId, workItemId: workItemId, agentId: agentId, limit: limit);
        return (activity, artifacts, evaluations);
    }

    // A live timeline line and its saved copy differ only in Id (the fleet hands out new ids when it
    // reads its timeline), so activity is matched on what it says and when.
    private static List<AgentFleetActivityEvent> MergeActivity(IEnumerable<AgentFleetActivityEvent> live, IEnumerable<AgentFleetActivityEvent> saved, int max) =>
        live.Concat(saved)
            .DistinctBy(item => (item.AgentId, item.Timestamp, item.Category, item.Message))
            .OrderBy(item => item.Timestamp)
            .TakeLast(Math.Max(1, max))
            .ToList();

    private static List<AgentFleetArtifactRecord> MergeArtifacts(IEnumerable<AgentFleetArtifactRecord> live, IEnumerable<AgentFleetArtifactRecord> saved, int max) =>
        live.Concat(saved)
            .DistinctBy(item => item.Id)
            .OrderBy(item => MissionControlService.ParseUtc(item.CreatedAtUtc) ?? DateTime.MinValue)
            .TakeLast(Math.Max(1, max))
            .ToList();

    private static List<AgentFleetEvaluationRecord> MergeEvaluations(IEnumerable<AgentFleetEvaluationRecord> live, IEnumerable<AgentFleetEvaluationRecord> saved, int max) =>
        live.Concat(saved)
            .DistinctBy(item => item.Id)
            .OrderBy(item => MissionControlService.ParseUtc(item.CreatedAtUtc) ?? DateTime.MinValue)
            .TakeLast(Math.Max(1, max))
            .ToList();
}

public sealed class ExecutionAgentReport
{
    public List<AgentFleetActivityEvent> Activity { get; init; } = [];
    public List<AgentFleetArtifactRecord> Artifacts { get; init; } = [];
    public List<AgentFleetEvaluationRecord> Evaluations { get; init; } = [];
}

public sealed class ExecutionMissionReport
{
    public AgentFleetMissionSnapshot? Mission { get; init; }
    public List<AgentFleetActivityEvent> Activity { get; init; } = [];
    public List<AgentFleetArtifactRecord> Artifacts { get; init; } = [];
    public List<AgentFleetEvaluationRecord> Evaluations { get; init; } = [];
    public ExecutionActionbookHintParser.ActionbookHint? ActionbookHint { get; init; }
}

public sealed class ExecutionWorkItemReport
{
    public AgentFleetWorkItemSnapshot? WorkItem { get; init; }
    public List<AgentFleetActivityEvent> Activity { get; init; } = [];
    public List<AgentFleetArtifactRecord> Artifacts { get; init; } = [];
    public List<AgentFleetEvaluationRecord> Evaluations { get; init; } = [];
    public ExecutionActionbookHintParser.ActionbookHint? ActionbookHint { get; init; }
}
