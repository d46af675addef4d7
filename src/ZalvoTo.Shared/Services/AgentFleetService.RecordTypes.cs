/*
 * Holds the private record and helper types behind AgentFleetService's in-memory state: agents,
 * missions, work items, mailbox entries and queued goals, plus workspace folder bundles and a
 * snapshot passed to workspace persistence. It also fixes the shared timing values and a text
 * normalizer. BudgetGuardService keeps a reference to its owning service and works on the owner's
 * private lock, agent map, state setter, timeline and change notification.
 * ConfigureBudgetPolicyAsync writes limits under that lock, may pause an agent, records a timeline
 * entry, and notifies only after the lock is released. EvaluateBudgetStatus is used by both policy
 * configuration and ShouldPauseForBudget, so both write the same warning, exceeded and status
 * fields.
 */
using System.Linq;
using System.Text.Json;
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services;

public sealed partial class AgentFleetService : IAsyncDisposable
{
    /// <summary>
    /// Null or whitespace input gives an empty string. Otherwise line endings become LF and the
    /// text is trimmed; text longer than maxLength is cut, end-trimmed and given "...". The result
    /// can therefore be up to maxLength + 3 characters long. For example, with maxLength 5, "abc
    /// defg" is cut to "abc  ", trimmed to "abc" and returned as "abc...".
    /// </summary>
    private static string NormalizeMultiLine(string? text, int maxLength = 4000)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // CRLF pairs are replaced before lone CRs so that each pair becomes a single newline
        // rather than two.
        var normalized = text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Trim();
        if (normalized.Length <= maxLength)
        {
            return normalized;
        }

        return normalized[..maxLength].TrimEnd() + "...";
    }

    /// <summary>
    /// These static readonly timing values are fixed for the life of the process and are shared by
    /// every instance of the partial class.
    /// </summary>
    private static readonly TimeSpan BackgroundPumpInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan DeferredPersistenceDelay = TimeSpan.FromMilliseconds(1500);
    private static readonly TimeSpan WorkItemLeaseTimeout = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan WorkItemLeaseHeartbeatInterval = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan MailboxHydrationInterval = TimeSpan.FromSeconds(4);
    private static readonly TimeSpan StaleRuntimeRequeueThreshold = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan MinLeaseRetryDelay = TimeSpan.FromMilliseconds(800);
    private static readonly TimeSpan MaxLeaseRetryDelay = TimeSpan.FromSeconds(6);
    private static readonly decimal BudgetWarningThresholdRatio = 0.8m;

    /// <summary>
    /// Returns a copy made by CloneArtifactRecord, not the stored entry. The id must already be in
    /// _artifacts, because lookup uses the indexer rather than TryGetValue.
    /// </summary>
    private AgentFleetArtifactRecord GetArtifactRecordCopy(Guid artifactId) => CloneArtifactRecord(_artifacts[artifactId]);

    private AgentFleetEvaluationRecord GetEvaluationRecordCopy(Guid evaluationId) => CloneEvaluationRecord(_evaluations[evaluationId]);

    /// <summary>
    /// Each of the four placement values may be null on its own. The explicit init-only properties
    /// take the positional arguments as their initial values.
    /// </summary>
    private readonly record struct MindNotePlacement(double? X, double? Y, int? Width, int? Height)
    {
        public double? X { get; init; } = X;
        public double? Y { get; init; } = Y;
        public int? Width { get; init; } = Width;
        public int? Height { get; init; } = Height;
    }

    private sealed partial class ManagedAgentRecord
    {
        /// <summary>
        /// Id is init-only, so an agent keeps its identity; every other field here is mutable state
        /// changed as the agent runs.
        /// </summary>
        public Guid Id { get; init; }
        public int Sequence { get; set; }
        public string Name { get; set; } = "";
        public AgentRole Role { get; set; } = AgentRole.Specialist;
        public AiProvider? Provider { get; set; }
        public string ModelId { get; set; } = "";
        public string? ReasoningEffort { get; set; }
        public string Goal { get; set; } = "";
        public string? ActiveGoal { get; set; }
        /// <summary>
        /// Goals wait here in first-in, first-out order; the property is get-only, so the queue
        /// instance itself is never replaced.
        /// </summary>
        public Queue<QueuedGoalRecord> PendingGoals { get; } = new();
        public Guid? CurrentMissionId { get; set; }
        public Guid? CurrentWorkItemId { get; set; }
        public Guid? CurrentMailboxId { get; set; }
        public AgentFleetState State { get; set; }
        public string ActivityLine { get; set; } = "대기 중";
        public string LastMessage { get; set; } = "";
        public int CurrentIteration { get; set; }
        /// <summary>
        /// Starts at DefaultMaxIterations unless it is set otherwise.
        /// </summary>
        public int MaxIterations { get; set; } = DefaultMaxIterations;
        public double XOffset { get; set; }
        public double Y { get; set; }
        public bool PauseRequested { get; set; }
        public bool StopRequested { get; set; }
        public string LastResult { get; set; } = "";
        public int CompletedRunCount { get; set; }
        public int FailedRunCount { get; set; }
        /// <summary>
        /// The score total and count are stored apart from the per-evaluation dictionary, so any
        /// average taken from them has to handle a count of zero.
        /// </summary>
        public double EvaluationScoreTotal { get; set; }
        public int EvaluationScoreCount { get; set; }
        public Dictionary<Guid, double> EvaluationScores { get; } = new();
        public DateTime? LeaseRetryAvailableAtUtc { get; set; }
        public int LeaseRetryAttempt { get; set; }
        public int LeaseRetryTicket { get; set; }
        /// <summary>
        /// Budget holds both the configured limits and the usage and status fields that
        /// BudgetGuardService rewrites.
        /// </summary>
        public AgentFleetBudgetSnapshot Budget { get; set; } = new();
        public AgentMindState MindState { get; set; } = new();
        public List<AgentFleetTimelineEntry> Timeline { get; } = new();
        public string LastExplorationPhaseKey { get; set; } = "";
        public bool IsArchived { get; set; }
        public DateTime? ArchivedAtUtc { get; set; }
        public DateTime? LastHeartbeatAtUtc { get; set; }
    }

    /// <summary>
    /// WarningRaised is also true whenever LimitExceeded is true, so an exceeded budget is always
    /// reported as a warning too.
    /// </summary>
    private sealed record BudgetStatusEvaluation(
        bool WarningRaised,
        bool LimitExceeded,
        string StatusText);

    /// <summary>
    /// Holds one run's provider, model, token count, points and cost as a single charge.
    /// </summary>
    private sealed class RunBudgetCharge
    {
        public AiProvider? Provider { get; set; }
        public string ModelId { get; set; } = "";
        public string? ReasoningEffort { get; set; }
        public int TokensUsed { get; set; }
        public int EstimatedPoints { get; set; }
        public decimal EstimatedCostUsd { get; set; }
    }

    private sealed partial class AgentDevelopmentWorkspace(
        string agentHome,
        string programRoot,
        string notesRoot,
        string artifactsRoot,
        string missionRoot,
        string workRoot,
        string sandboxRoot,
        string deliverablesRoot)
    {
        /// <summary>
        /// The values from the primary constructor are copied into get-only properties, so the set
        /// of paths cannot change after construction.
        /// </summary>
        public string AgentHome { get; } = agentHome;
        public string ProgramRoot { get; } = programRoot;
        public string NotesRoot { get; } = notesRoot;
        public string ArtifactsRoot { get; } = artifactsRoot;
        public string MissionRoot { get; } = missionRoot;
        public string WorkRoot { get; } = workRoot;
        public string SandboxRoot { get; } = sandboxRoot;
        public string DeliverablesRoot { get; } = deliverablesRoot;

        /// <summary>
        /// This is a lazy iterator. The first four roots are always yielded, even when empty, while
        /// the last four are yielded only when they are not null or whitespace.
        /// </summary>
        public IEnumerable<string> GetAllDirectories()
        {
            yield return AgentHome;
            yield return ProgramRoot;
            yield return NotesRoot;
            yield return ArtifactsRoot;
            if (!string.IsNullOrWhiteSpace(MissionRoot))
            {
                yield return MissionRoot;
            }
            if (!string.IsNullOrWhiteSpace(WorkRoot))
            {
                yield return WorkRoot;
            }
            if (!string.IsNullOrWhiteSpace(SandboxRoot))
            {
                yield return SandboxRoot;
            }
            if (!string.IsNullOrWhiteSpace(DeliverablesRoot))
            {
                yield return DeliverablesRoot;
            }
        }
    }

    /// <summary>
    /// Every link id is optional and all members are init-only, so a queued goal cannot change
    /// after it is enqueued.
    /// </summary>
    private sealed class QueuedGoalRecord
    {
        public Guid? MailboxId { get; init; }
        public Guid? MissionId { get; init; }
        public Guid? WorkItemId { get; init; }
        public string Instruction { get; init; } = "";
    }

    private sealed class MailboxRecord
    {
        public Guid Id { get; init; }
        public int Sequence { get; set; }
        public Guid AgentId { get; set; }
        public Guid? MissionId { get; set; }
        public Guid? WorkItemId { get; set; }
        public AgentMailboxKind Kind { get; set; }
        public string Summary { get; set; } = "";
        public string Payload { get; set; } = "";
        /// <summary>
        /// The creation time is stamped when the object is built and is init-only; the lease and
        /// processing fields stay null until they are set.
        /// </summary>
        public DateTime CreatedAtUtc { get; init; } = DateTime.UtcNow;
        public DateTime? LeasedAtUtc { get; set; }
        public string? LeaseOwner { get; set; }
        public DateTime? ProcessedAtUtc { get; set; }
        public string? Outcome { get; set; }
    }

    private sealed class MissionRecord
    {
        /// <summary>
        /// A new Guid is generated unless an object initializer supplies one.
        /// </summary>
        public Guid Id { get; init; } = Guid.NewGuid();
        public string Objective { get; set; } = "";
        public string NormalizedInstruction { get; set; } = "";
        public AgentRole TargetRole { get; set; } = AgentRole.Specialist;
        public Guid? TargetAgentId { get; set; }
        /// <summary>
        /// Defaults to true, so a new mission allows an agent to be created unless this is set to
        /// false.
        /// </summary>
        public bool CreateAgentIfNone { get; set; } = true;
        public bool RouteToChiefExecutive { get; set; }
        public AgentFleetMissionState State { get; set; }
        public List<string> SkillIds { get; } = new();
        public List<CodeContextRef> ContextRefs { get; } = new();
        public List<Guid> WorkItemIds { get; } = new();
        public Guid? RootWorkItemId { get; set; }
        public string? LastOutcome { get; set; }
        /// <summary>
        /// The creation and update times each read the clock on their own at construction, so the
        /// two values can differ by a few ticks.
        /// </summary>
        public DateTime CreatedAtUtc { get; init; } = DateTime.UtcNow;
        public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
        public DateTime? CompletedAtUtc { get; set; }
    }

    private sealed class WorkItemRecord
    {
        public Guid Id { get; init; } = Guid.NewGuid();
        /// <summary>
        /// MissionId is init-only, which ties a work item to one mission for its whole lifetime.
        /// </summary>
        public Guid MissionId { get; init; }
        public Guid? ParentWorkItemId { get; set; }
        public Guid? AssignedAgentId { get; set; }
        public Guid? LeaseOwnerAgentId { get; set; }
        public string Title { get; set; } = "";
        public string Goal { get; set; } = "";
        public AgentRole RoleHint { get; set; } = AgentRole.Specialist;
        public AgentFleetWorkItemState State { get; set; }
        public List<CodeContextRef> ContextRefs { get; } = new();
        public string? LastOutcome { get; set; }
        public DateTime? LeaseAcquiredAtUtc { get; set; }
        public DateTime? LeaseHeartbeatAtUtc { get; set; }
        public DateTime CreatedAtUtc { get; init; } = DateTime.UtcNow;
        public DateTime? StartedAtUtc { get; set; }
        public DateTime? CompletedAtUtc { get; set; }
        /// <summary>
        /// This flag is kept on the work item itself so that persistence state travels with the
        /// record.
        /// </summary>
        public bool WorkspacePersistenceScheduled { get; set; }
    }

    /// <summary>
    /// Gathers agent, mission and work item details into get-only properties, so persistence code
    /// receives them as one unchanging bundle. The timeline is exposed only as a read-only list.
    /// </summary>
    private sealed class WorkItemWorkspacePersistenceContext(
        Guid agentId,
        string agentName,
        string agentRoleLabel,
        string missionObjective,
        Guid? missionId,
        Guid workItemId,
        string workItemTitle,
        string workItemStateText,
        string? lastOutcome,
        string workItemFolderName,
        AgentDevelopmentWorkspace workspace,
        IReadOnlyList<AgentFleetTimelineEntry> timeline,
        bool shouldPromoteDeliverables)
    {
        public Guid AgentId { get; } = agentId;
        public string AgentName { get; } = agentName;
        public string AgentRoleLabel { get; } = agentRoleLabel;
        public string MissionObjective { get; } = missionObjective;
        public Guid? MissionId { get; } = missionId;
        public Guid WorkItemId { get; } = workItemId;
        public string WorkItemTitle { get; } = workItemTitle;
        public string WorkItemStateText { get; } = workItemStateText;
        public string? LastOutcome { get; } = lastOutcome;
        public string WorkItemFolderName { get; } = workItemFolderName;
        public AgentDevelopmentWorkspace Workspace { get; } = workspace;
        public IReadOnlyList<AgentFleetTimelineEntry> Timeline { get; } = timeline;
        public bool ShouldPromoteDeliverables { get; } = shouldPromoteDeliverables;
    }

    private sealed partial class BudgetGuardService
    {
        /// <summary>
        /// The owner is used to reach its private lock, agent map, state setter, timeline and
        /// change notification.
        /// </summary>
        private readonly AgentFleetService _owner;

        public BudgetGuardService(AgentFleetService owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Runs synchronously and returns a completed task. Empty and repeated ids are filtered
        /// out, and unknown or archived agents are skipped. Each matched agent has all three limits
        /// and the auto-pause flag overwritten on every call, through the normalizers.
        /// </summary>
        public Task ConfigureBudgetPolicyAsync(
            IEnumerable<Guid> agentIds,
            int? tokenBudgetLimit = null,
            int? pointBudgetLimit = null,
            decimal? costBudgetLimitUsd = null,
            bool autoPauseWhenLimitExceeded = true)
        {
            var changed = false;
            lock (_owner._lock)
            {
                foreach (var agentId in agentIds.Where(id => id != Guid.Empty).Distinct())
                {
                    if (!_owner._agents.TryGetValue(agentId, out var agent) || agent.IsArchived)
                    {
                        continue;
                    }

                    agent.Budget.TokenBudgetLimit = NormalizeBudgetLimit(tokenBudgetLimit);
                    agent.Budget.PointBudgetLimit = NormalizeBudgetLimit(pointBudgetLimit);
                    agent.Budget.CostBudgetLimitUsd = NormalizeCostBudgetLimit(costBudgetLimitUsd);
                    agent.Budget.AutoPauseWhenLimitExceeded = autoPauseWhenLimitExceeded;
                    agent.Budget.WarningRaised = false;
                    agent.Budget.LimitExceeded = false;
                    agent.Budget.LastUpdatedAtUtc = DateTime.UtcNow.ToString("O");

                    // The status is computed again from the new limits and the existing usage, so
                    // lowering a limit below current usage can count as exceeded right away.
                    var evaluation = EvaluateBudgetStatus(agent.Budget);
                    agent.Budget.WarningRaised = evaluation.WarningRaised;
                    agent.Budget.LimitExceeded = evaluation.LimitExceeded;
                    agent.Budget.StatusText = evaluation.StatusText;

                    // A pause happens only when the limit is exceeded and auto-pause is on;
                    // nothing here clears a pause when the agent is back within budget.
                    if (evaluation.LimitExceeded && autoPauseWhenLimitExceeded)
                    {
                        agent.PauseRequested = true;
                        _owner.SetAgentStateLocked(agent, AgentFleetState.Paused, evaluation.StatusText, "예산 한도로 일시중지됨");
                    }

                    // A timeline entry is added for every updated agent, whether or not it was
                    // paused.
                    _owner.AddTimelineLocked(agent, "budget", BuildBudgetPolicyTimelineMessage(agent.Budget), agent.CurrentMissionId, agent.CurrentWorkItemId);
                    changed = true;
                }
            }

            // Notification runs after the lock is released, at most once per call, and only when
            // at least one agent was updated.
            if (changed)
            {
                _owner.NotifyChanged();
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// The three metric checks can each add text to warnings or exceeded. An exceeded limit
        /// takes precedence: if tokens exceed their limit while cost only warns, the status is
        /// "Budget exceeded: ..." listing the exceeded metrics only, and warning texts are dropped.
        /// </summary>
        public BudgetStatusEvaluation EvaluateBudgetStatus(AgentFleetBudgetSnapshot budget)
        {
            var warnings = new List<string>();
            var exceeded = new List<string>();

            EvaluateBudgetMetric("tokens", budget.TotalTokensUsed, budget.TokenBudgetLimit, value => value.ToString("N0"), warnings, exceeded);
            EvaluateBudgetMetric("points", budget.EstimatedPointsUsed, budget.PointBudgetLimit, value => value.ToString("N0"), warnings, exceeded);
            // The cost format keeps up to four decimals, so 1.23456 is shown as "$1.2346".
            EvaluateBudgetMetric("cost", budget.EstimatedCostUsd, budget.CostBudgetLimitUsd, value => $"${value:0.####}", warnings, exceeded);

            if (exceeded.Count > 0)
            {
                return new BudgetStatusEvaluation(true, true, "Budget exceeded: " + string.Join(" · ", exceeded));
            }

            if (warnings.Count > 0)
            {
                return new BudgetStatusEvaluation(true, false, "Budget warning: " + string.Join(" · ", warnings));
            }

            // With no warnings, the status text only tells apart an agent that has some limit set
            // from one that only has usage tracked.
            var hasConfiguredLimit =
                budget.TokenBudgetLimit.HasValue || budget.PointBudgetLimit.HasValue || budget.CostBudgetLimitUsd.HasValue;

            return new BudgetStatusEvaluation(false, false, hasConfiguredLimit ? "Within budget" : "Tracking only");
        }

        /// <summary>
        /// Lists only the limits that are set, in the order tokens, points, cost. For example, a
        /// token limit of 50000 and a cost limit of 2.5 with auto-pause on give "Budget policy
        /// updated · tokens 50,000 / cost $2.5 · auto-pause on", where the group separator follows
        /// the current culture.
        /// </summary>
        public string BuildBudgetPolicyTimelineMessage(AgentFleetBudgetSnapshot budget)
        {
            var limits = new List<string>();
            if (budget.TokenBudgetLimit is int tokenLimit)
            {
                limits.Add($"tokens {tokenLimit:N0}");
            }
            if (budget.PointBudgetLimit is int pointLimit)
            {
                limits.Add($"points {pointLimit:N0}");
            }
            if (budget.CostBudgetLimitUsd is decimal costLimit)
            {
                limits.Add($"cost ${costLimit:0.####}");
            }

            if (limits.Count == 0)
            {
                return "Budget policy updated · tracking only · auto-pause " + (budget.AutoPauseWhenLimitExceeded ? "on" : "off");
            }

            return "Budget policy updated · " + string.Join(" / ", limits) + " · auto-pause " + (budget.AutoPauseWhenLimitExceeded ? "on" : "off");
        }

        /// <summary>
        /// Besides deciding, this refreshes the stored warning, exceeded and status fields and the
        /// update time. The reason is set even when the result is false, and the result is true
        /// only when a limit is exceeded and auto-pause is on.
        /// </summary>
        public bool ShouldPauseForBudget(ManagedAgentRecord agent, out string reason)
        {
            var evaluation = EvaluateBudgetStatus(agent.Budget);
            agent.Budget.WarningRaised = evaluation.WarningRaised;
            agent.Budget.LimitExceeded = evaluation.LimitExceeded;
            agent.Budget.StatusText = evaluation.StatusText;
            agent.Budget.LastUpdatedAtUtc = DateTime.UtcNow.ToString("O");

            reason = evaluation.StatusText;
            return evaluation.LimitExceeded && agent.Budget.AutoPauseWhenLimitExceeded;
        }
    }
}
