/*
 * Chooses which queued goal an agent runs next, keeps its mind state in step with its goals, and
 * after each run records a reflection, publishes notes to the plan canvas and may queue a
 * follow-up instruction. Most methods work on the live ManagedAgentRecord: its MindState, its
 * PendingGoals queue, and the shared _workItems and _missions maps. Mind operations first call
 * EnsureMindStateConsistencyLocked so they never see a null MindState. The rest are thin helpers
 * over _mindLoopService, MissionRegistry and BudgetGuard, plus snapshot clones, JSON round-trips
 * that swallow errors, and the work-item state machine.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZalvoTo.Shared.Models;
using ZalvoTo.Shared.System;
using Supabase.Gotrue;
using Supabase.Realtime;
using Supabase.Realtime.PostgresChanges;
using Supabase.Realtime.Socket;
using ZalvoTo.Core.Models;
using static Supabase.Postgrest.Constants;
using Task = System.Threading.Tasks.Task;

namespace ZalvoTo.Shared.Services;

public sealed partial class AgentFleetService : IAsyncDisposable
{
    private QueuedGoalRecord TakeNextGoalLocked(ManagedAgentRecord agent)
    {
        // Runs first so the kernel scores candidates against a non-null mind state that reflects
        // the current queue.
        EnsureMindStateConsistencyLocked(agent);

        // The single-goal branch dequeues without checking, so callers must have at least one
        // pending goal. A lone goal is taken even if it would fail the survival gate.
        if (agent.PendingGoals.Count <= 1)
        {
            var initialGoal = agent.PendingGoals.Dequeue();
            var initialCandidate = _objectiveKernel.BuildCandidate(initialGoal.Instruction, agent.MindState, agent.Budget);
            RememberGoalSelectionLocked(agent, initialCandidate);
            AddGoalSelectionTimelineLocked(agent, initialGoal);
            return initialGoal;
        }

        // The queue is copied and emptied so the chosen goal can be pulled from any position, not
        // only the front.
        var goals = agent.PendingGoals.ToList();
        agent.PendingGoals.Clear();

        // Goals that pass the survival gate rank above those that fail, then higher score wins,
        // then the earlier queue position breaks ties. For example, A fails the gate with score
        // 0.9 while B and C both pass with 0.4: B wins because it passes and comes before C.
        var selected = goals
            .Select((item, index) => new
            {
                Goal = item,
                Index = index,
                Candidate = _objectiveKernel.BuildCandidate(item.Instruction, agent.MindState, agent.Budget)
            })
            .OrderByDescending(item => _objectiveKernel.PassSurvivalGate(item.Candidate, agent.MindState) ? 1 : 0)
            .ThenByDescending(item => _objectiveKernel.Score(item.Candidate, agent.MindState))
            .ThenBy(item => item.Index)
            .First();

        var selectedGoal = selected.Goal;
        // Every goal got a candidate for ranking, but only the winner's candidate is remembered in
        // the mind state.
        RememberGoalSelectionLocked(agent, selected.Candidate);
        AddGoalSelectionTimelineLocked(agent, selectedGoal);

        // The other goals go back in their original order. ReferenceEquals removes only the
        // selected record, so another goal with the same instruction text stays queued.
        foreach (var goal in goals)
        {
            if (!ReferenceEquals(goal, selectedGoal))
            {
                agent.PendingGoals.Enqueue(goal);
            }
        }

        return selectedGoal;
    }

    private void AddGoalSelectionTimelineLocked(ManagedAgentRecord agent, QueuedGoalRecord queuedGoal)
    {
        var message = BuildGoalSelectionTimelineMessage(agent.MindState, queuedGoal.Instruction);
        // No timeline entry is written when the mind loop returns a blank message.
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        // The entry is tagged with the goal's own mission and work item, not the agent's current
        // ones.
        AddTimelineLocked(agent, "decision", message, queuedGoal.MissionId, queuedGoal.WorkItemId);
    }

    private void RememberGoalSelectionLocked(ManagedAgentRecord agent, CandidateAction? candidate)
    {
        if (agent == null)
        {
            return;
        }

        _mindLoopService.RememberGoalSelection(agent.MindState, candidate);
    }

    private string? BuildGoalSelectionTimelineMessage(AgentMindState mind, string? selectedGoal)
    {
        return _mindLoopService.BuildGoalSelectionTimelineMessage(mind, selectedGoal);
    }

    private void EnsureMindStateConsistencyLocked(ManagedAgentRecord agent)
    {
        // A missing mind state is replaced with a fresh one before the mind loop reconciles it
        // with the goal, active goal, pending instructions in queue order, and last result.
        agent.MindState ??= new AgentMindState();
        _mindLoopService.EnsureMindStateConsistency(
            agent.MindState,
            agent.Goal,
            agent.ActiveGoal,
            agent.PendingGoals.Select(item => item.Instruction),
            agent.LastResult);
    }

    private void UpdateMindForQueuedGoalLocked(ManagedAgentRecord agent, string instruction)
    {
        EnsureMindStateConsistencyLocked(agent);
        _mindLoopService.UpdateMindForQueuedGoal(agent.MindState, instruction);
    }

    private void UpdateMindForActiveGoalLocked(ManagedAgentRecord agent, string goal)
    {
        EnsureMindStateConsistencyLocked(agent);
        _mindLoopService.UpdateMindForActiveGoal(agent.MindState, goal);
    }

    private void ApplyReflectionAndReplanLocked(ManagedAgentRecord agent, bool succeeded, string? failureMessage)
    {
        EnsureMindStateConsistencyLocked(agent);

        // The notes are fetched once and shared by the reflection input and the progress digest,
        // so both see the same canvas context.
        var relevantCanvasNotes = GetRelevantCanvasMemoryLocked(agent, limit: 6);
        var loopResult = _mindLoopService.ApplyReflectionAndReplan(agent.MindState, new AgentMindLoopReflectionInput
        {
            Goal = FirstNonEmpty(agent.MindState.Mission, agent.Goal),
            ActiveGoal = agent.ActiveGoal,
            LastResult = agent.LastResult,
            FailureMessage = failureMessage,
            Succeeded = succeeded,
            Budget = CloneBudgetSnapshot(agent.Budget),
            PendingGoalCount = agent.PendingGoals.Count,
            ArtifactCount = agent.MindState.ArtifactNodeIds.Count,
            HistoricalEvaluationScore = GetAverageEvaluationScoreLocked(agent),
            CanvasNotes = relevantCanvasNotes,
            PendingGoalInstructions = agent.PendingGoals.Select(item => item.Instruction).ToList()
        }, _completionJudge);

        // Kind and title are force-unwrapped here, so the loop result is expected to set them
        // whenever it sets note content.
        if (!string.IsNullOrWhiteSpace(loopResult.ArtifactNoteContent))
        {
            PublishMindNoteLocked(agent, loopResult.ArtifactNoteKind!, loopResult.ArtifactNoteTitle!, loopResult.ArtifactNoteContent!);
        }

        var digest = StepDigestService.BuildReflectionProgressReport(new AgentReflectionDigestInput
        {
            MindState = agent.MindState.Clone(),
            Reflection = loopResult.Reflection,
            Goal = FirstNonEmpty(agent.MindState.Mission, agent.Goal),
            ActiveGoal = agent.ActiveGoal,
            Succeeded = succeeded,
            CanvasNotes = relevantCanvasNotes
        });

        if (digest.ShouldPublish)
        {
            PublishMindNoteLocked(
                agent,
                "progress_report",
                digest.Title,
                digest.Content,
                digest.Metadata);
        }

        // Always attempted, but PublishMindNoteLocked skips it when the summary is blank.
        PublishMindNoteLocked(agent, "reflection", "반성 요약", loopResult.Reflection.Summary);

        // Auto-replanning happens only when nothing else is waiting, so a suggestion never pushes
        // ahead of goals already queued.
        if (loopResult.Reflection.ShouldAutoReplan &&
            agent.PendingGoals.Count == 0 &&
            !string.IsNullOrWhiteSpace(loopResult.SuggestedNextInstruction))
        {
            var nextInstruction = loopResult.SuggestedNextInstruction!;
            QueueGoalLocked(agent, nextInstruction, agent.CurrentMissionId, agent.CurrentWorkItemId,
                AgentDirectInstructionQueueMode.Next);

            // The instruction is queued either way; the flag only picks which counter, timeline
            // kind and note kind record it.
            if (loopResult.Reflection.ShouldStretchReview)
            {
                agent.MindState.StretchPassCount++;
                AddTimelineLocked(agent, "stretch", $"reflection requested stretch pass · {TruncateForUi(nextInstruction, 96)}", agent.CurrentMissionId, agent.CurrentWorkItemId);
                PublishMindNoteLocked(agent, "stretch_review", "초과 달성 검토", nextInstruction);
            }
            else
            {
                agent.MindState.AutoReplanCount++;
                AddTimelineLocked(agent, "replan", $"reflection generated next action · {TruncateForUi(nextInstruction, 96)}", agent.CurrentMissionId, agent.CurrentWorkItemId);
                PublishMindNoteLocked(agent, "next_action", "다음 행동", nextInstruction);
            }
        }

        // Runs again because queueing a goal and publishing notes may have changed state the mind
        // tracks.
        EnsureMindStateConsistencyLocked(agent);
    }

    private List<AgentCanvasMemoryNote> GetRelevantCanvasMemoryLocked(ManagedAgentRecord agent, int limit)
    {
        if (_planMaster == null)
        {
            return new List<AgentCanvasMemoryNote>();
        }

        // The first query is narrowed to this agent's notes for its current mission and work item.
        var notes = _planMaster.GetExecutionNotesSnapshot(
            ownerAgentId: agent.Id.ToString("D"),
            missionId: agent.CurrentMissionId,
            workItemId: agent.CurrentWorkItemId,
            kind: null,
            limit: limit);
        // If that finds nothing and a mission is known, it widens to the whole mission across all
        // owners and work items, with the same limit.
        if (notes.Count == 0 && agent.CurrentMissionId.HasValue)
        {
            notes = _planMaster.GetExecutionNotesSnapshot(
                ownerAgentId: null,
                missionId: agent.CurrentMissionId,
                workItemId: null,
                kind: null,
                limit: limit);
        }

        return notes.Select(node =>
        {
            // Metadata without a usable "kind" maps to "note". The node's prompt becomes the title
            // and its response the content, with null read as empty.
            node.Metadata.TryGetValue("kind", out var kind);
            return new AgentCanvasMemoryNote
            {
                NodeId = node.Id,
                Kind = string.IsNullOrWhiteSpace(kind) ? "note" : kind,
                Title = node.Prompt ?? string.Empty,
                Content = node.Response ?? string.Empty
            };
        }).ToList();
    }

    private Guid PublishMindNoteLocked(ManagedAgentRecord agent, string kind, string title, string content, Dictionary<string, string>? extraMetadata = null)
    {
        // Returns Guid.Empty and records nothing when there is no plan master or the content is
        // blank.
        if (_planMaster == null || string.IsNullOrWhiteSpace(content))
        {
            return Guid.Empty;
        }

        // Scores are formatted with two decimals in the current culture, so 0.756 is written as
        // "0.76".
        var metadata = new Dictionary<string, string>
        {
            ["agentId"] = agent.Id.ToString("D"),
            ["goalProgress"] = agent.MindState.MissionProgress.ToString("0.00"),
            ["survivalScore"] = agent.MindState.SurvivalScore.ToString("0.00"),
            ["profitScore"] = agent.MindState.ProfitScore.ToString("0.00")
        };

        if (extraMetadata != null)
        {
            foreach (var item in extraMetadata)
            {
                // Extra entries may overwrite the base score keys, but blank keys or values are
                // skipped, so they cannot erase them.
                if (string.IsNullOrWhiteSpace(item.Key) || string.IsNullOrWhiteSpace(item.Value))
                {
                    continue;
                }

                metadata[item.Key] = item.Value;
            }
        }

        // Mission and work-item ids are written after the extras, so they win over any extra entry
        // with the same key.
        if (agent.CurrentMissionId.HasValue)
        {
            metadata["missionId"] = agent.CurrentMissionId.Value.ToString("D");
        }

        if (agent.CurrentWorkItemId.HasValue)
        {
            metadata["workItemId"] = agent.CurrentWorkItemId.Value.ToString("D");
        }

        var placement = ResolveMindNotePlacementLocked(agent, kind);
        var nodeId = _planMaster.AddExecutionNote(new AgentExecutionNoteRequest
        {
            Kind = kind,
            Title = title,
            Content = content,
            Metadata = metadata,
            X = placement.X,
            Y = placement.Y,
            Width = placement.Width,
            Height = placement.Height
        });

        if (nodeId != Guid.Empty)
        {
            // The new id is appended and the list rebuilt without empty or duplicate ids.
            agent.MindState.ArtifactNodeIds = agent.MindState.ArtifactNodeIds
                .Concat(new[] { nodeId })
                .Where(id => id != Guid.Empty)
                .Distinct()
                .ToList();
        }

        return nodeId;
    }

    private MindNotePlacement ResolveMindNotePlacementLocked(ManagedAgentRecord agent, string kind)
    {
        if (_planMaster == null)
        {
            return default;
        }

        // Only progress reports get an explicit position; every other kind returns the zero
        // default placement.
        if (!string.Equals(kind, "progress_report", StringComparison.OrdinalIgnoreCase))
        {
            return default;
        }

        // Counting existing reports, up to 128, shifts each new card right by 30 units. With three
        // existing reports, X = XOffset + 180 + 90 at the agent's Y, in a fixed 280×188 card.
        var reportCount = _planMaster.GetExecutionNotesSnapshot(
            ownerAgentId: agent.Id.ToString("D"),
            missionId: agent.CurrentMissionId,
            workItemId: agent.CurrentWorkItemId,
            kind: "progress_report",
            limit: 128).Count;

        return new MindNotePlacement(
            X: agent.XOffset + 180 + (reportCount * 30),
            Y: agent.Y,
            Width: 280,
            Height: 188);
    }

    private string SerializeWorkspaceNodeMemory(AgentMindState mindState)
    {
        return _mindLoopService.SerializeWorkspaceNodeMemory(mindState);
    }

    private NodeMemoryState? DeserializeWorkspaceNodeMemory(string? raw)
    {
        return _mindLoopService.DeserializeWorkspaceNodeMemory(raw);
    }

    private async Task<NodeMemoryState?> TryReadWorkspaceNodeMemoryAsync(AgentService runner, string? path, CancellationToken ct)
    {
        // A blank path returns null without calling the runner.
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        var raw = await runner.ReadWorkspaceFileAsync(path, ct);
        return DeserializeWorkspaceNodeMemory(raw);
    }

    private void MergeWorkspaceNodeMemory(AgentMindState mindState, NodeMemoryState workspaceMemory)
    {
        _mindLoopService.MergeWorkspaceNodeMemory(mindState, workspaceMemory);
    }

    private string BuildMindPacketLocked(ManagedAgentRecord agent)
    {
        EnsureMindStateConsistencyLocked(agent);
        // A null active goal is sent as an empty string. The packet uses four canvas notes,
        // against six for reflection.
        return _mindLoopService.BuildMindPacket(new AgentMindLoopPacketInput
        {
            MindState = agent.MindState,
            Goal = agent.Goal,
            ActiveGoal = agent.ActiveGoal ?? string.Empty,
            CanvasNotes = GetRelevantCanvasMemoryLocked(agent, limit: 4)
        });
    }

    private static List<string> MergeDistinctFront(IEnumerable<string> existing, IEnumerable<string> incoming, int limit)
    {
        // Incoming items come first, so they keep their place and win case-insensitive duplicates;
        // blanks are dropped before the limit applies. For example, existing ["a","B"] and
        // incoming ["b","c"] with limit 2 give ["b","c"].
        return incoming
            .Concat(existing)
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(limit)
            .ToList();
    }

    private void SetPendingGoalStatesLocked(ManagedAgentRecord agent, AgentFleetWorkItemState state, string? outcome)
    {
        // Every pending goal's mailbox is completed and its work item moved to the given state,
        // but the goals stay in the queue.
        foreach (var pending in agent.PendingGoals)
        {
            if (pending.MailboxId.HasValue)
            {
                CompleteMailboxLocked(pending.MailboxId.Value, outcome);
            }

            if (pending.WorkItemId.HasValue)
            {
                SetWorkItemStateLocked(pending.WorkItemId.Value, state, assignedAgentId: agent.Id, lastOutcome: outcome);
            }
        }

        // Mirrored once after the loop instead of once per goal.
        MirrorAgentToMissionControlLocked(agent);
    }

    private MailboxRecord CreateMailboxLocked(Guid agentId, string payload, Guid? missionId, Guid? workItemId, AgentMailboxKind kind, string? summary, Guid? mailboxId = null)
    {
        return MissionRegistry.CreateMailbox(agentId, payload, missionId, workItemId, kind, summary, mailboxId);
    }

    private static bool CanMailboxDriveExecution(MailboxRecord mailbox)
    {
        // Only instruction mailboxes may start a run; any other kind returns false.
        return mailbox.Kind == AgentMailboxKind.Instruction;
    }

    private void LeaseMailboxLocked(Guid mailboxId, Guid agentId)
    {
        MissionRegistry.LeaseMailbox(mailboxId, agentId);
    }

    private void CompleteMailboxLocked(Guid mailboxId, string? outcome)
    {
        MissionRegistry.CompleteMailbox(mailboxId, outcome);
    }

    private AgentFleetApprovalRequestSnapshot UpsertPendingApprovalLocked(ManagedAgentRecord agent, AgentStep step)
    {
        return MissionRegistry.UpsertPendingApproval(agent, step);
    }

    private void ClearPendingApprovalLocked(Guid agentId, string? outcome = null)
    {
        MissionRegistry.ClearPendingApproval(agentId, outcome);
    }

    private static string SerializeApprovalToolArguments(AgentStep step)
    {
        // Any serialization failure becomes an empty string instead of an exception.
        try
        {
            return JsonSerializer.Serialize(step.ToolArguments);
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string SerializeApprovalRequestSnapshot(AgentFleetApprovalRequestSnapshot approval)
    {
        try
        {
            return JsonSerializer.Serialize(approval);
        }
        catch
        {
            return string.Empty;
        }
    }

    private static AgentFleetApprovalRequestSnapshot? DeserializeApprovalRequestSnapshot(string? payload)
    {
        // Blank or unparseable payloads both return null, so callers cannot tell the two apart.
        if (string.IsNullOrWhiteSpace(payload))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<AgentFleetApprovalRequestSnapshot>(payload);
        }
        catch
        {
            return null;
        }
    }

    private AgentFleetMailboxSnapshot CloneMailboxSnapshotLocked(MailboxRecord mailbox)
    {
        // Timestamps become round-trip "O" strings, and unset lease or processed times stay null.
        return new AgentFleetMailboxSnapshot
        {
            Id = mailbox.Id,
            Sequence = mailbox.Sequence,
            AgentId = mailbox.AgentId,
            MissionId = mailbox.MissionId,
            WorkItemId = mailbox.WorkItemId,
            Kind = mailbox.Kind,
            Summary = mailbox.Summary,
            Payload = mailbox.Payload,
            CreatedAtUtc = mailbox.CreatedAtUtc.ToString("O"),
            LeasedAtUtc = mailbox.LeasedAtUtc?.ToString("O"),
            LeaseOwner = mailbox.LeaseOwner,
            ProcessedAtUtc = mailbox.ProcessedAtUtc?.ToString("O"),
            Outcome = mailbox.Outcome
        };
    }

    private AgentFleetApprovalRequestSnapshot CloneApprovalSnapshotLocked(AgentFleetApprovalRequestSnapshot approval)
    {
        return CloneApprovalSnapshot(approval);
    }

    private static AgentFleetApprovalRequestSnapshot CloneApprovalSnapshot(AgentFleetApprovalRequestSnapshot approval)
    {
        // Null strings become empty. A missing creation time is filled with the current UTC time,
        // so cloning the same timestamp-less approval twice gives different values.
        return new AgentFleetApprovalRequestSnapshot
        {
            Id = approval.Id,
            AgentId = approval.AgentId,
            MissionId = approval.MissionId,
            WorkItemId = approval.WorkItemId,
            ToolName = approval.ToolName ?? string.Empty,
            ActionDisplayName = approval.ActionDisplayName ?? string.Empty,
            Summary = approval.Summary ?? string.Empty,
            Thought = approval.Thought ?? string.Empty,
            ToolArgumentsJson = approval.ToolArgumentsJson ?? string.Empty,
            CreatedAtUtc = approval.CreatedAtUtc ?? DateTime.UtcNow.ToString("O")
        };
    }

    private static AgentFleetBudgetSnapshot CloneBudgetSnapshot(AgentFleetBudgetSnapshot? budget)
    {
        // A null budget yields all-zero counters, no limits, auto-pause on, and the "Tracking
        // only" status.
        return new AgentFleetBudgetSnapshot
        {
            TotalTokensUsed = Math.Max(0, budget?.TotalTokensUsed ?? 0),
            LastRunTokensUsed = Math.Max(0, budget?.LastRunTokensUsed ?? 0),
            EstimatedPointsUsed = Math.Max(0, budget?.EstimatedPointsUsed ?? 0),
            LastRunEstimatedPoints = Math.Max(0, budget?.LastRunEstimatedPoints ?? 0),
            EstimatedCostUsd = Math.Max(0m, budget?.EstimatedCostUsd ?? 0m),
            LastRunEstimatedCostUsd = Math.Max(0m, budget?.LastRunEstimatedCostUsd ?? 0m),
            TokenBudgetLimit = NormalizeBudgetLimit(budget?.TokenBudgetLimit),
            PointBudgetLimit = NormalizeBudgetLimit(budget?.PointBudgetLimit),
            CostBudgetLimitUsd = NormalizeCostBudgetLimit(budget?.CostBudgetLimitUsd),
            AutoPauseWhenLimitExceeded = budget?.AutoPauseWhenLimitExceeded ?? true,
            WarningRaised = budget?.WarningRaised ?? false,
            LimitExceeded = budget?.LimitExceeded ?? false,
            StatusText = string.IsNullOrWhiteSpace(budget?.StatusText) ? "Tracking only" : budget!.StatusText,
            LastUpdatedAtUtc = budget?.LastUpdatedAtUtc
        };
    }

    /// <summary>
    /// Zero or negative limits mean no limit and normalize to null.
    /// </summary>
    private static int? NormalizeBudgetLimit(int? limit) => limit.HasValue && limit.Value > 0 ? limit.Value : null;

    /// <summary>
    /// Positive cost limits are rounded to four places away from zero, so 1.23455 becomes 1.2346.
    /// </summary>
    private static decimal? NormalizeCostBudgetLimit(decimal? limit) => limit.HasValue && limit.Value > 0m
        ? decimal.Round(limit.Value, 4, MidpointRounding.AwayFromZero)
        : null;

    private string BuildBudgetPolicyTimelineMessage(AgentFleetBudgetSnapshot budget)
    {
        return BudgetGuard.BuildBudgetPolicyTimelineMessage(budget);
    }

    private bool ShouldPauseForBudgetLocked(ManagedAgentRecord agent, out string reason)
    {
        return BudgetGuard.ShouldPauseForBudget(agent, out reason);
    }

    private void SyncRuntimeAiConfigLocked(Guid agentId, ManagedAgentRecord agent)
    {
        // An agent with no runtime entry keeps its current AI settings.
        if (_runtimes.TryGetValue(agentId, out var runtime))
        {
            UpdateAgentAiConfigLocked(agent, runtime.Runner.LastAiConfig);
        }
    }

    private static void UpdateAgentAiConfigLocked(ManagedAgentRecord agent, AgentService.AiConfigSnapshot? config)
    {
        // A null config leaves the agent unchanged. The model id is trimmed, and a blank reasoning
        // effort is stored as null.
        if (config == null)
        {
            return;
        }

        agent.Provider = config.Provider;
        agent.ModelId = (config.Model ?? string.Empty).Trim();
        agent.ReasoningEffort = string.IsNullOrWhiteSpace(config.ReasoningEffort)
            ? null
            : AiReasoningEffort.Normalize(config.ReasoningEffort);
    }

    private Task<RunBudgetCharge> BuildRunBudgetChargeAsync(AgentService.AiConfigSnapshot? config, int tokensUsed, int llmCallCount, CancellationToken ct)
    {
        return BudgetGuard.BuildRunBudgetChargeAsync(config, tokensUsed, llmCallCount, ct);
    }

    private void ApplyRunBudgetAccountingLocked(ManagedAgentRecord agent, RunBudgetCharge charge)
    {
        BudgetGuard.ApplyRunBudgetAccounting(agent, charge);
    }

    /// <summary>
    /// A null or unlisted provider gives an empty label.
    /// </summary>
    private static string BuildProviderLabel(AiProvider? provider) => provider switch
    {
        AiProvider.LocalOllama => "Ollama",
        AiProvider.BYOK => "BYOK",
        AiProvider.ManagedCloud => "Smart Managed Cloud",
        AiProvider.OpenAiCodex => "Codex CLI",
        AiProvider.GoogleGeminiCli => "Gemini CLI",
        _ => string.Empty
    };

    private void SetWorkItemStateLocked(Guid workItemId, AgentFleetWorkItemState state, Guid? assignedAgentId = null, string? lastOutcome = null)
    {
        // An unknown work-item id is ignored without error.
        if (!_workItems.TryGetValue(workItemId, out var workItem))
        {
            return;
        }

        var previousState = workItem.State;
        var wasTerminal = IsTerminalWorkItemState(previousState);

        workItem.State = state;
        // A null assignee keeps the existing one, and a blank outcome does not erase the previous
        // outcome.
        workItem.AssignedAgentId = assignedAgentId ?? workItem.AssignedAgentId;
        if (!string.IsNullOrWhiteSpace(lastOutcome))
        {
            workItem.LastOutcome = lastOutcome;
        }

        var now = DateTime.UtcNow;
        if (state == AgentFleetWorkItemState.Running)
        {
            // The start time is set only on the first move to Running, while the heartbeat is
            // refreshed on every such call.
            workItem.StartedAtUtc ??= now;
            workItem.LeaseHeartbeatAtUtc = now;
        }
        else
        {
            // Any state other than Running releases the lease entirely.
            workItem.LeaseOwnerAgentId = null;
            workItem.LeaseAcquiredAtUtc = null;
            workItem.LeaseHeartbeatAtUtc = null;
        }

        if (IsTerminalWorkItemState(state))
        {
            // The completion time is kept from the first time the item became terminal.
            workItem.CompletedAtUtc ??= now;
        }
        else
        {
            // Reopening an item clears the completion time and the persistence flag, so a later
            // terminal transition can schedule persistence again.
            workItem.CompletedAtUtc = null;
            workItem.WorkspacePersistenceScheduled = false;
        }

        if (_missions.TryGetValue(workItem.MissionId, out var mission))
        {
            mission.UpdatedAtUtc = now;
        }

        // The mission's derived state is recomputed after the work item changes, then the item is
        // mirrored.
        RefreshMissionStateLocked(workItem.MissionId);

        MirrorWorkItemToMissionControlLocked(workItem);
        if (IsTerminalWorkItemState(state))
        {
            // Outcome records and persistence are triggered on entering a terminal state or
            // switching to a different terminal state. Setting the same terminal state again does
            // not repeat them.
            var justBecameTerminal = !wasTerminal || previousState != state;
            if (justBecameTerminal)
            {
                MirrorWorkItemOutcomeRecordsLocked(workItem);
                ScheduleWorkItemWorkspacePersistenceLocked(workItem);
            }
        }
    }
}
