/*
 * Keeps the fleet's mission, work item, mailbox and approval bookkeeping, builds outcome artifacts
 * and evaluations, and prices agent runs against budgets, as nested helpers that read and change
 * collections held by the owning AgentFleetService. Creating a work item appends it to its mission
 * and recomputes the mission state, and a recompute that newly reaches a terminal state calls the
 * owner's MirrorMissionOutcomeRecordsLocked. An approval request shares its id with a mailbox
 * entry, so the approval and its mailbox are opened, reopened and completed together. Of the
 * methods here, only the two Get queries take the owner's lock themselves. Run accounting has two
 * steps: a charge is built from token and call counts plus a price quote, then added to an agent's
 * running budget totals.
 */
using ZalvoTo.Shared.Models;
using ZalvoTo.Shared.System;
using System.Text.Json;

namespace ZalvoTo.Shared.Services;

public sealed partial class AgentFleetService : IAsyncDisposable
{
    private sealed partial class ArtifactProjectionService
    {
        /// <summary>
        /// Owning service whose lock, ordered id lists and record dictionaries every query and
        /// mirror method here reads or writes.
        /// </summary>
        private readonly AgentFleetService _owner;

        public ArtifactProjectionService(AgentFleetService owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Returns up to limit artifacts, oldest first, taken from the newest end of the owner's
        /// artifact order; a filter that is null or Guid.Empty is ignored.
        /// </summary>
        public List<AgentFleetArtifactRecord> GetRecentArtifacts(Guid? missionId = null, Guid? workItemId = null, Guid? agentId = null, int limit = 128)
        {
            // A zero or negative limit still returns at most one record; for example, a limit of 0
            // becomes 1.
            var normalized = Math.Max(1, limit);
            lock (_owner._lock)
            {
                var snapshots = new List<AgentFleetArtifactRecord>(normalized);
                // Walks backwards so the newest matches are kept; with order [A, B, C] and limit
                // 2, it collects C then B and stops.
                for (var index = _owner._artifactOrder.Count - 1; index >= 0 && snapshots.Count < normalized; index--)
                {
                    var artifactId = _owner._artifactOrder[index];
                    // An id that is still in the order list but missing from the dictionary is
                    // skipped without counting toward the limit.
                    if (!_owner._artifacts.TryGetValue(artifactId, out var artifact))
                    {
                        continue;
                    }

                    if (missionId.HasValue && missionId.Value != Guid.Empty && artifact.MissionId != missionId.Value)
                    {
                        continue;
                    }

                    if (workItemId.HasValue && workItemId.Value != Guid.Empty && artifact.WorkItemId != workItemId.Value)
                    {
                        continue;
                    }

                    if (agentId.HasValue && agentId.Value != Guid.Empty && artifact.AgentId != agentId.Value)
                    {
                        continue;
                    }

                    // Callers get a copy built by CloneArtifactRecord rather than the stored
                    // record, which is only safe to read under the lock.
                    snapshots.Add(CloneArtifactRecord(artifact));
                }

                // Turns the newest-first collection order into oldest-first, so the [C, B] example
                // is returned as [B, C].
                snapshots.Reverse();
                return snapshots;
            }
        }

        /// <summary>
        /// Same newest-first walk, filtering and reversal as GetRecentArtifacts, applied to the
        /// evaluation order and evaluation dictionary.
        /// </summary>
        public List<AgentFleetEvaluationRecord> GetRecentEvaluations(Guid? missionId = null, Guid? workItemId = null, Guid? agentId = null, int limit = 128)
        {
            var normalized = Math.Max(1, limit);
            lock (_owner._lock)
            {
                var snapshots = new List<AgentFleetEvaluationRecord>(normalized);
                for (var index = _owner._evaluationOrder.Count - 1; index >= 0 && snapshots.Count < normalized; index--)
                {
                    var evaluationId = _owner._evaluationOrder[index];
                    if (!_owner._evaluations.TryGetValue(evaluationId, out var evaluation))
                    {
                        continue;
                    }

                    if (missionId.HasValue && missionId.Value != Guid.Empty && evaluation.MissionId != missionId.Value)
                    {
                        continue;
                    }

                    if (workItemId.HasValue && workItemId.Value != Guid.Empty && evaluation.WorkItemId != workItemId.Value)
                    {
                        continue;
                    }

                    if (agentId.HasValue && agentId.Value != Guid.Empty && evaluation.AgentId != agentId.Value)
                    {
                        continue;
                    }

                    snapshots.Add(CloneEvaluationRecord(evaluation));
                }

                snapshots.Reverse();
                return snapshots;
            }
        }

        /// <summary>
        /// Stores an artifact and an evaluation for a finished work item and applies the
        /// evaluation's score to its agent; this method does not take the owner's lock.
        /// </summary>
        public void MirrorWorkItemOutcomeRecords(WorkItemRecord workItem)
        {
            var artifact = BuildWorkItemArtifact(workItem);
            var evaluation = BuildWorkItemEvaluation(workItem);
            StoreArtifact(artifact);
            StoreEvaluation(evaluation);
            // Scores the agent with the evaluation just stored, so the agent's record points at an
            // evaluation id that already exists.
            _owner.ApplyAgentEvaluationLocked(evaluation.AgentId, evaluation.Id, evaluation.Score);

            // The extra evaluation step runs only when a structured task service is configured;
            // otherwise the evaluation built here is the final one.
            if (_owner._structuredTaskService != null)
            {
                var workItemSnapshot = _owner.CloneWorkItemSnapshotLocked(workItem);
                // A work item whose mission is no longer registered still gets its evaluation
                // step, with a null mission snapshot.
                var missionSnapshot = _owner._missions.TryGetValue(workItem.MissionId, out var mission)
                    ? _owner.CloneMissionSnapshotLocked(mission)
                    : null;
                var timeline = _owner.BuildWorkItemTimelineSnapshotLocked(workItem.Id);
                // The returned value is not awaited, so this method returns before the evaluation
                // step finishes; it is given snapshots rather than the live records.
                UpgradeWorkItemEvaluationAsync(evaluation, workItemSnapshot, missionSnapshot, timeline);
            }
        }

        /// <summary>
        /// Mission counterpart of MirrorWorkItemOutcomeRecords, storing the records and scoring the
        /// agent in the same order.
        /// </summary>
        public void MirrorMissionOutcomeRecords(MissionRecord mission)
        {
            var artifact = BuildMissionArtifact(mission);
            var evaluation = BuildMissionEvaluation(mission);
            StoreArtifact(artifact);
            StoreEvaluation(evaluation);
            _owner.ApplyAgentEvaluationLocked(evaluation.AgentId, evaluation.Id, evaluation.Score);

            if (_owner._structuredTaskService != null)
            {
                var missionSnapshot = _owner.CloneMissionSnapshotLocked(mission);
                // Ids in the mission's list that no longer resolve to a work item are dropped, so
                // the snapshot list can be shorter than WorkItemIds.
                var workItemSnapshots = mission.WorkItemIds
                    .Where(workItemId => _owner._workItems.ContainsKey(workItemId))
                    .Select(workItemId => _owner.CloneWorkItemSnapshotLocked(_owner._workItems[workItemId]))
                    .ToList();
                UpgradeMissionEvaluationAsync(evaluation, missionSnapshot, workItemSnapshots);
            }
        }
    }

    /// <summary>
    /// Creates and registers missions, work items, mailbox entries and pending approvals, and
    /// recomputes a mission's state from its work items.
    /// </summary>
    private sealed class MissionRegistryService
    {
        private readonly AgentFleetService _owner;

        public MissionRegistryService(AgentFleetService owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Registers a new mission in the owner's dictionary and mirrors it; it starts Running when
        /// a target agent is given and Pending otherwise.
        /// </summary>
        public MissionRecord CreateMission(
            string objective,
            string normalizedInstruction,
            IReadOnlyList<CodeContextRef> contextRefs,
            AgentRole targetRole,
            Guid? targetAgentId,
            bool routeToChiefExecutive,
            bool createAgentIfNone,
            IReadOnlyList<string> skillIds)
        {
            var mission = new MissionRecord
            {
                Objective = string.IsNullOrWhiteSpace(objective)
                    ? AgentFleetService.TruncateForUi(normalizedInstruction, 120)
                    : objective.Trim(),
                NormalizedInstruction = normalizedInstruction,
                TargetRole = targetRole,
                TargetAgentId = targetAgentId,
                State = targetAgentId.HasValue ? AgentFleetMissionState.Running : AgentFleetMissionState.Pending,
                RouteToChiefExecutive = routeToChiefExecutive,
                CreateAgentIfNone = createAgentIfNone
            };
            // A null skill list is treated as empty; blank ids are dropped and the rest are
            // trimmed before they are stored.
            foreach (var skillId in (skillIds ?? Array.Empty<string>()))
            {
                if (!string.IsNullOrWhiteSpace(skillId))
                {
                    mission.SkillIds.Add(skillId.Trim());
                }
            }
            // Context refs are added as given, with no null or duplicate check.
            foreach (var contextRef in contextRefs ?? Array.Empty<CodeContextRef>())
            {
                mission.ContextRefs.Add(contextRef);
            }

            _owner._missions[mission.Id] = mission;
            _owner.MirrorMissionToMissionControlLocked(mission);
            return mission;
        }

        /// <summary>
        /// Creates a work item under a mission, creating that mission first when none is passed,
        /// and links the item into the mission's list.
        /// </summary>
        public WorkItemRecord CreateWorkItem(
            MissionRecord mission,
            string objective,
            string normalizedInstruction,
            IReadOnlyList<CodeContextRef> contextRefs,
            AgentRole roleHint,
            Guid? assignedAgentId,
            Guid? parentWorkItemId,
            string? explicitTitle)
        {
            if (mission == null)
            {
                // The implicit mission uses the role hint and assigned agent as its target and
                // turns off chief-executive routing, agent creation and skills.
                mission = CreateMission(objective, normalizedInstruction, contextRefs, roleHint, assignedAgentId, false, false, null);
            }

            var workItem = new WorkItemRecord
            {
                MissionId = mission.Id,
                ParentWorkItemId = parentWorkItemId,
                Title = string.IsNullOrWhiteSpace(explicitTitle)
                    ? AgentFleetService.BuildWorkItemTitle(objective, normalizedInstruction)
                    : explicitTitle.Trim(),
                Goal = normalizedInstruction,
                RoleHint = roleHint,
                AssignedAgentId = assignedAgentId,
                State = assignedAgentId.HasValue ? AgentFleetWorkItemState.Assigned : AgentFleetWorkItemState.Queued
            };
            foreach (var contextRef in contextRefs ?? Array.Empty<CodeContextRef>())
            {
                workItem.ContextRefs.Add(contextRef);
            }

            _owner._workItems[workItem.Id] = workItem;
            mission.WorkItemIds.Add(workItem.Id);
            // Only the first work item added to a mission becomes its root; later items leave
            // RootWorkItemId as it is.
            mission.RootWorkItemId ??= workItem.Id;
            mission.UpdatedAtUtc = DateTime.UtcNow;
            // This recompute replaces the state CreateMission chose. Adding a queued item to a
            // mission whose items were all Completed moves it out of Completed, and an assigned
            // item makes it Running.
            RefreshMissionState(mission.Id);
            _owner.MirrorWorkItemToMissionControlLocked(workItem);
            return workItem;
        }

        /// <summary>
        /// Adds a mailbox entry with the next sequence number; passing an existing mailboxId
        /// replaces the stored entry under that id.
        /// </summary>
        public MailboxRecord CreateMailbox(
            Guid agentId,
            string payload,
            Guid? missionId,
            Guid? workItemId,
            AgentMailboxKind kind,
            string summary,
            Guid? mailboxId = null)
        {
            var record = new MailboxRecord
            {
                Id = mailboxId ?? Guid.NewGuid(),
                Sequence = ++_owner._mailboxSequence,
                AgentId = agentId,
                MissionId = missionId,
                WorkItemId = workItemId,
                Kind = kind,
                Summary = string.IsNullOrWhiteSpace(summary) ? AgentFleetService.BuildMailboxSummary(payload) : summary.Trim(),
                Payload = payload ?? string.Empty
            };
            _owner._mailbox[record.Id] = record;
            _owner.MirrorMailboxToMissionControlLocked(record);
            return record;
        }

        /// <summary>
        /// Marks an entry as leased by the agent; an unknown id is ignored without error.
        /// </summary>
        public void LeaseMailbox(Guid mailboxId, Guid agentId)
        {
            if (!_owner._mailbox.TryGetValue(mailboxId, out var record))
            {
                return;
            }

            record.LeasedAtUtc = DateTime.UtcNow;
            record.LeaseOwner = agentId.ToString();
            // Clearing the processed time means leasing an already completed entry reopens it.
            record.ProcessedAtUtc = null;
            _owner.MirrorMailboxToMissionControlLocked(record);
        }

        /// <summary>
        /// Marks an entry processed and releases its lease; an unknown id is ignored.
        /// </summary>
        public void CompleteMailbox(Guid mailboxId, string? outcome)
        {
            if (!_owner._mailbox.TryGetValue(mailboxId, out var record))
            {
                return;
            }

            record.ProcessedAtUtc = DateTime.UtcNow;
            record.LeasedAtUtc = null;
            record.LeaseOwner = null;
            // A blank outcome keeps the entry's earlier outcome; others are reduced to one line of
            // at most 200 characters.
            if (!string.IsNullOrWhiteSpace(outcome))
            {
                record.Outcome = AgentFleetService.NormalizeSingleLine(outcome, 200);
            }

            _owner.MirrorMailboxToMissionControlLocked(record);
        }

        /// <summary>
        /// Creates or refreshes the single pending approval kept per agent and the mailbox entry
        /// that shares its id, reusing the id and creation time when one exists.
        /// </summary>
        public AgentFleetApprovalRequestSnapshot UpsertPendingApproval(ManagedAgentRecord agent, AgentStep step)
        {
            var existing = _owner._pendingApprovals.Values
                .FirstOrDefault(item => item.AgentId == agent.Id);
            var approvalId = existing?.Id ?? Guid.NewGuid();
            // The display name is the first non-empty value among the action display name, the
            // tool name and a fixed label.
            var displayName = AgentFleetService.FirstNonEmpty(step.ActionDisplayName, step.ToolName, "승인 필요 작업");
            var argumentsJson = AgentFleetService.SerializeApprovalToolArguments(step);
            var snapshot = new AgentFleetApprovalRequestSnapshot
            {
                Id = approvalId,
                AgentId = agent.Id,
                MissionId = agent.CurrentMissionId,
                WorkItemId = agent.CurrentWorkItemId,
                ToolName = step.ToolName ?? string.Empty,
                ActionDisplayName = displayName,
                Summary = "승인 필요 · " + displayName,
                Thought = AgentFleetService.NormalizeMultiLine(step.Thought, 2000),
                ToolArgumentsJson = argumentsJson,
                CreatedAtUtc = existing?.CreatedAtUtc ?? DateTime.UtcNow.ToString("O")
            };
            _owner._pendingApprovals[approvalId] = snapshot;

            // The mailbox is looked up by the approval id, because approval and mailbox use the
            // same Guid; ClearPendingApproval depends on this to complete the matching entry.
            if (!_owner._mailbox.TryGetValue(approvalId, out var mailbox))
            {
                // A new mailbox starts with an empty payload and gets its next sequence number
                // here; a refresh keeps the old sequence.
                mailbox = CreateMailbox(
                    agent.Id,
                    string.Empty,
                    agent.CurrentMissionId,
                    agent.CurrentWorkItemId,
                    AgentMailboxKind.ApprovalRequest,
                    snapshot.Summary,
                    approvalId);
            }

            // All fields are rewritten even on a fresh entry, so a reused mailbox follows the
            // agent's current mission and work item.
            mailbox.AgentId = agent.Id;
            mailbox.MissionId = agent.CurrentMissionId;
            mailbox.WorkItemId = agent.CurrentWorkItemId;
            mailbox.Kind = AgentMailboxKind.ApprovalRequest;
            mailbox.Summary = snapshot.Summary;
            mailbox.Payload = AgentFleetService.SerializeApprovalRequestSnapshot(snapshot);
            // Clearing the processed and lease fields reopens an entry that an earlier
            // ClearPendingApproval had completed.
            mailbox.ProcessedAtUtc = null;
            mailbox.LeasedAtUtc = null;
            mailbox.LeaseOwner = null;
            _owner.MirrorMailboxToMissionControlLocked(mailbox);
            return snapshot;
        }

        /// <summary>
        /// Removes every pending approval for the agent and completes each matching mailbox, using
        /// the outcome "Session ended" when none is given.
        /// </summary>
        public void ClearPendingApproval(Guid agentId, string? outcome = null)
        {
            // Ids are copied into a list first because removing from the dictionary while
            // enumerating its values would throw.
            var approvalIds = _owner._pendingApprovals.Values
                .Where(item => item.AgentId == agentId)
                .Select(item => item.Id)
                .ToList();
            foreach (var approvalId in approvalIds)
            {
                _owner._pendingApprovals.Remove(approvalId);
                CompleteMailbox(approvalId, outcome ?? "Session ended");
            }
        }

        /// <summary>
        /// Derives a mission's state from its resolvable work items; for an unknown mission id it
        /// does nothing.
        /// </summary>
        public void RefreshMissionState(Guid missionId)
        {
            if (!_owner._missions.TryGetValue(missionId, out var mission))
            {
                return;
            }

            var previousState = mission.State;
            var workItems = mission.WorkItemIds
                .Select(id =>
                {
                    return _owner._workItems.TryGetValue(id, out var workItem)
                        ? workItem
                        : null;
                })
                .Where(workItem => workItem != null)
                .Cast<WorkItemRecord>()
                .ToList();

            // With no resolvable items the mission returns to Pending and exits early, skipping
            // both the mirror call and the outcome check below.
            if (workItems.Count == 0)
            {
                mission.State = AgentFleetMissionState.Pending;
                mission.CompletedAtUtc = null;
                mission.UpdatedAtUtc = DateTime.UtcNow;
                return;
            }

            // Checks run in a fixed order: all Completed, all Archived, any active, all terminal,
            // otherwise Routed. For example, one Running and one Completed item give Running.
            if (workItems.All(item => item.State == AgentFleetWorkItemState.Completed))
            {
                mission.State = AgentFleetMissionState.Completed;
                // The ??= keeps the first completion time across repeated refreshes that stay
                // terminal.
                mission.CompletedAtUtc ??= DateTime.UtcNow;
                // The outcome comes from the last item in list order that has a non-blank
                // LastOutcome, or null if none has one.
                mission.LastOutcome = workItems.LastOrDefault(item => !string.IsNullOrWhiteSpace(item.LastOutcome))?.LastOutcome;
            }
            else if (workItems.All(item => item.State == AgentFleetWorkItemState.Archived))
            {
                mission.State = AgentFleetMissionState.Archived;
                mission.CompletedAtUtc ??= DateTime.UtcNow;
            }
            else if (workItems.Any(item => item.State is AgentFleetWorkItemState.Running or AgentFleetWorkItemState.Assigned
                or AgentFleetWorkItemState.WaitingApproval or AgentFleetWorkItemState.Blocked))
            {
                mission.State = AgentFleetMissionState.Running;
                mission.CompletedAtUtc = null;
            }
            else if (workItems.All(item => AgentFleetService.IsTerminalWorkItemState(item.State)))
            {
                mission.State = AgentFleetMissionState.Failed;
                mission.CompletedAtUtc ??= DateTime.UtcNow;
                mission.LastOutcome = workItems.LastOrDefault(item => !string.IsNullOrWhiteSpace(item.LastOutcome))?.LastOutcome;
            }
            else
            {
                mission.State = AgentFleetMissionState.Routed;
                mission.CompletedAtUtc = null;
            }

            mission.UpdatedAtUtc = DateTime.UtcNow;
            _owner.MirrorMissionToMissionControlLocked(mission);
            // Outcome records are written when the mission enters a terminal state or moves
            // between two different terminal states; refreshing at the same terminal state writes
            // none.
            if (AgentFleetService.IsTerminalMissionState(mission.State)
                && (!AgentFleetService.IsTerminalMissionState(previousState) || previousState != mission.State))
            {
                _owner.MirrorMissionOutcomeRecordsLocked(mission);
            }
        }
    }

    private sealed partial class BudgetGuardService
    {
        /// <summary>
        /// Builds a run's charge from clamped token and call counts; with no config it carries only
        /// tokens, and the points and cost stay unset when tokens, model or quote service are
        /// missing.
        /// </summary>
        public async Task<RunBudgetCharge> BuildRunBudgetChargeAsync(AgentService.AiConfigSnapshot? config, int tokensUsed, int llmCallCount, CancellationToken ct)
        {
            var normalizedTokens = Math.Max(0, tokensUsed);
            var normalizedCalls = Math.Max(0, llmCallCount);
            if (config == null)
            {
                return new RunBudgetCharge
                {
                    TokensUsed = normalizedTokens
                };
            }

            var normalizedModelId = (config.Model ?? string.Empty).Trim();
            // A blank reasoning effort stays null; any other value goes through
            // AiReasoningEffort.Normalize with "medium" as its second argument.
            var normalizedReasoning = string.IsNullOrWhiteSpace(config.ReasoningEffort)
                ? null
                : AiReasoningEffort.Normalize(config.ReasoningEffort, "medium");
            var charge = new RunBudgetCharge
            {
                Provider = config.Provider,
                ModelId = normalizedModelId,
                ReasoningEffort = normalizedReasoning,
                TokensUsed = normalizedTokens
            };
            if (normalizedTokens <= 0 || string.IsNullOrWhiteSpace(normalizedModelId) || _owner._pointQuoteService == null)
            {
                return charge;
            }

            VendorPricingSnapshot? pricing = null;
            // Local CLI providers and the ZalvoTo provider skip the catalog lookup, so they are
            // quoted without vendor pricing.
            if (_owner._modelCatalogService != null && !config.Provider.IsLocalCliProvider() && config.Provider != AiProvider.ZalvoTo)
            {
                // The catch has no filter, so failures in the catalog refresh, cancellation
                // included, leave pricing null instead of propagating.
                try
                {
                    var catalog = await _owner._modelCatalogService.RefreshTextModelsAsync(config.Provider, null, ct);
                    // The model id is matched against catalog ids without regard to case; no match
                    // also leaves pricing null.
                    pricing = catalog.FirstOrDefault(option => string.Equals(option.Id, normalizedModelId, StringComparison.OrdinalIgnoreCase))?.VendorPricing;
                }
                catch
                {
                    pricing = null;
                }
            }

            // Only for a paid gateway provider are 0 and the token count passed as the last two
            // arguments; other providers pass null for both.
            var quote = _owner._pointQuoteService.BuildQuote(
                GlobalAiInputMode.ChatbotText,
                config.Provider,
                normalizedModelId,
                normalizedReasoning,
                pricing,
                IsPaidGatewayProvider(config.Provider, pricing)
                    ? 0
                    : null,
                IsPaidGatewayProvider(config.Provider, pricing)
                    ? normalizedTokens
                    : null);
            // At least one call is charged, so a run that reports 0 calls is priced as one.
            var normalizedLlmCalls = Math.Max(1, normalizedCalls);
            // A subscription-reserved quote with reserved output tokens is charged once per run,
            // whatever the call count. For example, 5 display points over 3 calls give 5 with the
            // reservation and 15 without it.
            var usesFlatReservation = quote.BillingKind == BillingKind.SubscriptionReserved && quote.ReservedOutputTokens.HasValue;
            charge.EstimatedPoints = usesFlatReservation
                ? Math.Max(0, quote.DisplayPoints)
                : Math.Max(0, quote.DisplayPoints * normalizedLlmCalls);
            // A missing vendor cost counts as 0; a cost of 0.00123 over 3 calls gives 0.00369,
            // which rounds to 0.0037.
            charge.EstimatedCostUsd = decimal.Round(
                Math.Max(0m, (quote.VendorCostUsdSnapshot ?? 0m) * (usesFlatReservation ? 1m : normalizedLlmCalls)),
                4,
                MidpointRounding.AwayFromZero);
            return charge;
        }

        /// <summary>
        /// Copies the charge's provider, model and effort onto the agent when present, adds the run
        /// to the budget totals and logs a timeline entry when a threshold is newly crossed.
        /// </summary>
        public void ApplyRunBudgetAccounting(ManagedAgentRecord agent, RunBudgetCharge? charge)
        {
            if (charge.Provider is not null)
            {
                agent.Provider = charge.Provider;
            }
            if (!string.IsNullOrWhiteSpace(charge.ModelId))
            {
                agent.ModelId = charge.ModelId;
            }
            if (!string.IsNullOrWhiteSpace(charge.ReasoningEffort))
            {
                agent.ReasoningEffort = charge.ReasoningEffort;
            }

            var snapshot = agent.Budget;
            // The flags are saved before the totals change, so only a transition from not set to
            // set adds a timeline entry.
            var wasWarned = snapshot.WarningRaised;
            var wasExceeded = snapshot.LimitExceeded;
            snapshot.LastRunTokensUsed = Math.Max(0, charge.TokensUsed);
            snapshot.LastRunEstimatedPoints = Math.Max(0, charge.EstimatedPoints);
            snapshot.LastRunEstimatedCostUsd = Math.Max(0m, charge.EstimatedCostUsd);
            // Last-run values are clamped to non-negative before they are added, so a total never
            // drops because of a negative charge.
            snapshot.TotalTokensUsed = Math.Max(0, snapshot.TotalTokensUsed + snapshot.LastRunTokensUsed);
            snapshot.EstimatedPointsUsed = Math.Max(0, snapshot.EstimatedPointsUsed + snapshot.LastRunEstimatedPoints);
            snapshot.EstimatedCostUsd = decimal.Round(
                Math.Max(0m, snapshot.EstimatedCostUsd + snapshot.LastRunEstimatedCostUsd),
                4,
                MidpointRounding.AwayFromZero);

            var evaluation = EvaluateBudgetStatus(snapshot);
            snapshot.WarningRaised = evaluation.WarningRaised;
            snapshot.LimitExceeded = evaluation.LimitExceeded;
            snapshot.StatusText = evaluation.StatusText;
            snapshot.LastUpdatedAtUtc = DateTime.UtcNow.ToString("O");

            // Exceeding takes precedence: a run that crosses both thresholds at once logs one
            // exceeded entry, and a later warning-only state adds nothing.
            if (!wasExceeded && evaluation.LimitExceeded)
            {
                _owner.AddTimelineLocked(agent, "budget", evaluation.StatusText, agent.CurrentMissionId, agent.CurrentWorkItemId);
            }
            else if (!wasWarned && evaluation.WarningRaised)
            {
                _owner.AddTimelineLocked(agent, "budget", evaluation.StatusText, agent.CurrentMissionId, agent.CurrentWorkItemId);
            }
        }

        /// <summary>
        /// Adds a "label current/limit" entry to exceeded when the value reaches the limit,
        /// otherwise to warnings when it reaches the warning threshold; a null limit adds nothing.
        /// </summary>
        private static void EvaluateBudgetMetric<T>(
            string label,
            T currentValue,
            T? limitValue,
            Func<T, string> formatter,
            List<string> warnings,
            List<string> exceeded)
            where T : struct, IComparable<T>
        {
            if (!limitValue.HasValue)
            {
                return;
            }

            var normalizedLimit = limitValue.Value;
            // Reaching the limit exactly counts as exceeded; for example, 1000 against a limit of
            // 1000 goes to exceeded, and the return keeps it out of warnings.
            if (currentValue.CompareTo(normalizedLimit) >= 0)
            {
                exceeded.Add($"{label} {formatter(currentValue)}/{formatter(normalizedLimit)}");
                return;
            }

            var warningThreshold = ComputeWarningThreshold(normalizedLimit);
            if (currentValue.CompareTo(warningThreshold) >= 0)
            {
                warnings.Add($"{label} {formatter(currentValue)}/{formatter(normalizedLimit)}");
            }
        }

        /// <summary>
        /// Pricing counts as a paid gateway only when both prompt and completion per-token prices
        /// are present. BYOK, ZalvoTo and local CLI providers never qualify.
        /// </summary>
        internal static bool IsPaidGatewayProvider(AiProvider provider, VendorPricingSnapshot? pricing)
        {
            // A nullable price matches "is decimal" only when it has a value, and null pricing
            // fails the first test, so the provider checks are never reached.
            return pricing?.PromptUsdPerToken is decimal
                && pricing.CompletionUsdPerToken is decimal
                && provider != AiProvider.BYOK
                && provider != AiProvider.ZalvoTo
                && !provider.IsLocalCliProvider();
        }
    }
}
