namespace ZalvoTo.Shared.Services;

/// <summary>What a reviewer would review: the target, its files and the upstream work of the same mission.</summary>
public sealed class ReviewerEvidenceContext
{
    public string MissionObjective { get; init; } = string.Empty;
    public string ReviewTitle { get; init; } = string.Empty;
    public string ReviewStateText { get; init; } = string.Empty;
    public IReadOnlyList<string> TargetFiles { get; init; } = [];
    public IReadOnlyList<AgentFleetWorkItemSnapshot> UpstreamTerminalWorkItems { get; init; } = [];
    public IReadOnlyList<AgentFleetWorkItemSnapshot> UpstreamOpenWorkItems { get; init; } = [];
    public IReadOnlyList<AgentFleetArtifactRecord> UpstreamArtifacts { get; init; } = [];
    public IReadOnlyList<AgentFleetEvaluationRecord> UpstreamEvaluations { get; init; } = [];
}

public sealed record ReviewerEvidenceDecision(bool ShouldDefer, string Reason);

/// <summary>
/// Holds a reviewer back while the work it reviews is still being produced: as long as an
/// upstream work item of the mission is open, the review waits. With nothing open the review
/// runs, whatever evidence exists, so a reviewer can never wait forever.
/// </summary>
public sealed class ReviewerEvidenceGate
{
    public ReviewerEvidenceDecision Evaluate(ReviewerEvidenceContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (context.UpstreamOpenWorkItems.Count == 0)
        {
            return new ReviewerEvidenceDecision(false, string.Empty);
        }

        var waitingFor = string.Join(", ", context.UpstreamOpenWorkItems
            .Take(3)
            .Select(item => $"{item.Title} ({(string.IsNullOrWhiteSpace(item.StateText) ? item.State.ToString() : item.StateText)})"));
        var more = context.UpstreamOpenWorkItems.Count > 3 ? $" and {context.UpstreamOpenWorkItems.Count - 3} more" : string.Empty;
        return new ReviewerEvidenceDecision(true, $"Review of '{context.ReviewTitle}' waits for upstream work: {waitingFor}{more}.");
    }
}
