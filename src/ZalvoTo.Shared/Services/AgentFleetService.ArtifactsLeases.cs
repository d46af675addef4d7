/*
 * Builds, stores and upgrades artifact and evaluation records for work items and missions, manages
 * work-item leases and handoffs between agents, and starts queued agents from the scheduler. All
 * three nested services work on the owning AgentFleetService's shared dictionaries, order lists
 * and lock rather than on state of their own. The store and lease methods take no lock and call
 * the owner's Locked helpers, so callers hold _owner._lock, as the upgrade methods do around
 * StoreEvaluation. A heuristic evaluation is built first from state alone, and an upgrade may
 * later replace it under the same Id.
 */
using ZalvoTo.Core;

namespace ZalvoTo.Shared.Services;

public sealed partial class AgentFleetService : IAsyncDisposable
{
    private sealed partial class ArtifactProjectionService
    {
        /// <summary>
        /// Replaces a heuristic work-item evaluation with one from the structured task service. The
        /// merged record keeps the heuristic Id, so StoreEvaluation overwrites that entry instead
        /// of adding a second one, and the agent's score is reapplied with the new value.
        /// </summary>
        public async Task UpgradeWorkItemEvaluationAsync(AgentFleetEvaluationRecord heuristicEvaluation, AgentFleetWorkItemSnapshot workItem, AgentFleetMissionSnapshot mission, IReadOnlyList<AgentFleetTimelineEntry> timeline)
        {
            // Without a structured service the heuristic evaluation already stored stays in place.
            if (_owner._structuredTaskService == null)
            {
                return;
            }

            try
            {
                List<AgentFleetArtifactRecord> artifacts;
                // The artifacts are copied under the lock and the lock is released before the
                // await, because C# does not allow an await inside a lock statement; the service
                // then works on clones only.
                lock (_owner._lock)
                {
                    artifacts = _owner._artifacts.Values.Where(a => a.WorkItemId == workItem.Id).Select(CloneArtifactRecord).ToList();
                }

                var structured = await _owner._structuredTaskService.TryEvaluateWorkItemAsync(workItem, mission, timeline, artifacts);
                // A null result means no structured evaluation is available, and the heuristic
                // record is left untouched.
                if (structured == null)
                {
                    return;
                }

                var evaluation = ApplyStructuredEvaluation(heuristicEvaluation, structured);
                // Storing and rescoring share one lock, so no reader sees the new evaluation
                // without the matching agent score.
                lock (_owner._lock)
                {
                    StoreEvaluation(evaluation);
                    _owner.ApplyAgentEvaluationLocked(evaluation.AgentId, evaluation.Id, evaluation.Score);
                }
            }
            catch
            {
                // Structured agents are optional; heuristic evaluations remain canonical.
            }
        }

        /// <summary>
        /// Follows the same upgrade path for a mission-level evaluation, but passes only the
        /// mission and its work-item snapshots and gathers no artifacts.
        /// </summary>
        public async Task UpgradeMissionEvaluationAsync(AgentFleetEvaluationRecord heuristicEvaluation, AgentFleetMissionSnapshot mission, IReadOnlyList<AgentFleetWorkItemSnapshot> workItems)
        {
            if (_owner._structuredTaskService == null)
            {
                return;
            }

            try
            {
                var structured = await _owner._structuredTaskService.TryEvaluateMissionAsync(mission, workItems);
                if (structured == null)
                {
                    return;
                }

                var evaluation = ApplyStructuredEvaluation(heuristicEvaluation, structured);
                lock (_owner._lock)
                {
                    StoreEvaluation(evaluation);
                    _owner.ApplyAgentEvaluationLocked(evaluation.AgentId, evaluation.Id, evaluation.Score);
                }
            }
            catch
            {
                // Structured agents are optional; heuristic evaluations remain canonical.
            }
        }

        /// <summary>
        /// Inserts or replaces an artifact by Id and keeps at most MaxObservableArtifacts of them,
        /// evicting the oldest first. An empty Id is ignored.
        /// </summary>
        public void StoreArtifact(AgentFleetArtifactRecord artifact)
        {
            if (artifact.Id == Guid.Empty)
            {
                return;
            }

            // The Id enters the order list only on first insert, so replacing an artifact keeps
            // its original age. With a cap of 3 and order [A,B,C], storing A again leaves A
            // oldest, and storing D then evicts A.
            if (!_owner._artifacts.ContainsKey(artifact.Id))
            {
                _owner._artifactOrder.Add(artifact.Id);
            }

            // A clone is stored, so later changes to the caller's instance do not reach the shared
            // dictionary.
            _owner._artifacts[artifact.Id] = CloneArtifactRecord(artifact);

            // The loop trims from the front until the bound holds, even if the list was already
            // over it.
            while (_owner._artifactOrder.Count > MaxObservableArtifacts)
            {
                var oldest = _owner._artifactOrder[0];
                _owner._artifactOrder.RemoveAt(0);
                _owner._artifacts.Remove(oldest);
            }
        }

        /// <summary>
        /// Keeps the same bounded, insertion-ordered store for evaluations, capped at
        /// MaxObservableEvaluations, with the same rules for empty and repeated Ids.
        /// </summary>
        public void StoreEvaluation(AgentFleetEvaluationRecord evaluation)
        {
            if (evaluation.Id == Guid.Empty)
            {
                return;
            }

            if (!_owner._evaluations.ContainsKey(evaluation.Id))
            {
                _owner._evaluationOrder.Add(evaluation.Id);
            }

            _owner._evaluations[evaluation.Id] = CloneEvaluationRecord(evaluation);

            while (_owner._evaluationOrder.Count > MaxObservableEvaluations)
            {
                var oldest = _owner._evaluationOrder[0];
                _owner._evaluationOrder.RemoveAt(0);
                _owner._evaluations.Remove(oldest);
            }
        }

        /// <summary>
        /// Snapshots a work item as an artifact. The Id is derived from a fixed prefix, the item Id
        /// and its state, so each state of an item produces its own artifact Id.
        /// </summary>
        public AgentFleetArtifactRecord BuildWorkItemArtifact(WorkItemRecord workItem)
        {
            // When there is no outcome the summary falls back to the state text, and 200 is passed
            // as the single-line limit.
            var summary = NormalizeSingleLine(string.IsNullOrWhiteSpace(workItem.LastOutcome) ? GetWorkItemStateText(workItem.State) : workItem.LastOutcome, 200);
            // The content lists title, goal, state, agent and outcome; a null outcome becomes
            // empty text, and 8000 is passed as the limit.
            var content = NormalizeMultiLine($"Title: {workItem.Title}\nGoal: {workItem.Goal}\nState: {GetWorkItemStateText(workItem.State)}\nAgentId: {workItem.AssignedAgentId}\nOutcome:\n{workItem.LastOutcome ?? string.Empty}", 8000);
            return new AgentFleetArtifactRecord
            {
                Id = CreateDeterministicGuid("artifact:work-item", workItem.Id, workItem.State),
                MissionId = workItem.MissionId,
                WorkItemId = workItem.Id,
                AgentId = workItem.AssignedAgentId,
                Kind = MapWorkItemArtifactKind(workItem.State),
                Title = workItem.Title + " · " + GetWorkItemStateText(workItem.State),
                Summary = summary,
                Content = content,
                CreatedAtUtc = (workItem.CompletedAtUtc ?? DateTime.UtcNow).ToString("O")
            };
        }

        /// <summary>
        /// Produces the baseline evaluation from state alone through GetWorkItemEvaluation. The
        /// "fleet-heuristic" evaluator marks it as the record that UpgradeWorkItemEvaluationAsync
        /// may later replace.
        /// </summary>
        public AgentFleetEvaluationRecord BuildWorkItemEvaluation(WorkItemRecord workItem)
        {
            var (score, verdict) = GetWorkItemEvaluation(workItem.State);
            return new AgentFleetEvaluationRecord
            {
                Id = CreateDeterministicGuid("evaluation:work-item", workItem.Id, workItem.State),
                MissionId = workItem.MissionId,
                WorkItemId = workItem.Id,
                AgentId = workItem.AssignedAgentId,
                Evaluator = "fleet-heuristic",
                SubjectKind = "work-item",
                Verdict = verdict,
                Score = score,
                Notes = NormalizeMultiLine($"{workItem.Title} · {GetWorkItemStateText(workItem.State)}\n{workItem.LastOutcome ?? string.Empty}", 2000),
                CreatedAtUtc = (workItem.CompletedAtUtc ?? DateTime.UtcNow).ToString("O")
            };
        }

        /// <summary>
        /// Mission artifacts carry the root work item as WorkItemId and no AgentId. That is why
        /// filtering artifacts by the root item's Id, as UpgradeWorkItemEvaluationAsync does, also
        /// picks up the mission's artifacts.
        /// </summary>
        public AgentFleetArtifactRecord BuildMissionArtifact(MissionRecord mission)
        {
            var summary = NormalizeSingleLine(string.IsNullOrWhiteSpace(mission.LastOutcome) ? GetMissionStateText(mission.State) : mission.LastOutcome, 200);
            var content = NormalizeMultiLine($"Objective: {mission.Objective}\nState: {GetMissionStateText(mission.State)}\nWorkItems: {mission.WorkItemIds.Count}\nOutcome:\n{mission.LastOutcome ?? string.Empty}", 8000);
            return new AgentFleetArtifactRecord
            {
                Id = CreateDeterministicGuid("artifact:mission", mission.Id, mission.State),
                MissionId = mission.Id,
                WorkItemId = mission.RootWorkItemId,
                Kind = MapMissionArtifactKind(mission.State),
                Title = TruncateForUi(mission.Objective, 96) + " · " + GetMissionStateText(mission.State),
                Summary = summary,
                Content = content,
                CreatedAtUtc = (mission.CompletedAtUtc ?? DateTime.UtcNow).ToString("O")
            };
        }

        /// <summary>
        /// Builds an artifact for a file in a work item's workspace. The content is a "Path:" line,
        /// a blank line, then the trimmed content, each added only when present. Path "docs/a.md"
        /// with content "hi" gives "Path: docs/a.md", "", "hi" joined by Environment.NewLine.
        /// </summary>
        public AgentFleetArtifactRecord BuildWorkspaceFileArtifact(WorkItemWorkspacePersistenceContext context, string path, string title, string summary, string? content = null, string? kind = null)
        {
            // A null path becomes empty. A blank title falls back to the file name part of the
            // path, so "docs/report.md" yields "report.md", and an empty path yields an empty
            // title.
            var safePath = (path ?? string.Empty).Trim();
            var safeTitle = string.IsNullOrWhiteSpace(title) ? Path.GetFileName(safePath) : title.Trim();
            var safeSummary = NormalizeSingleLine(summary, 160);
            var safeContentLines = new List<string>();
            if (!string.IsNullOrWhiteSpace(safePath))
            {
                safeContentLines.Add("Path: " + safePath);
            }

            if (!string.IsNullOrWhiteSpace(content))
            {
                // The blank separator is added only when a Path line comes before the content.
                if (safeContentLines.Count > 0)
                {
                    safeContentLines.Add(string.Empty);
                }

                safeContentLines.Add(content.Trim());
            }

            // The Id is derived from the work item, the path and the title. The same file stored
            // again under the same title therefore gets the same inputs, while a new title gives
            // different ones.
            return new AgentFleetArtifactRecord
            {
                Id = CreateDeterministicGuid("artifact:workspace-file", context.WorkItemId, safePath, safeTitle),
                MissionId = context.MissionId,
                WorkItemId = context.WorkItemId,
                AgentId = context.AgentId,
                Kind = string.IsNullOrWhiteSpace(kind) ? ClassifyWorkspaceFileArtifactKind(safePath) : kind.Trim(),
                Title = NormalizeSingleLine(safeTitle, 120),
                Summary = safeSummary,
                Content = NormalizeMultiLine(string.Join(Environment.NewLine, safeContentLines), 4000),
                Path = safePath,
                CreatedAtUtc = DateTime.UtcNow.ToString("O")
            };
        }

        /// <summary>
        /// Builds the mission counterpart of BuildWorkItemEvaluation, scored from mission state
        /// alone and tied to the root work item.
        /// </summary>
        public AgentFleetEvaluationRecord BuildMissionEvaluation(MissionRecord mission)
        {
            var (score, verdict) = GetMissionEvaluation(mission.State);
            return new AgentFleetEvaluationRecord
            {
                Id = CreateDeterministicGuid("evaluation:mission", mission.Id, mission.State),
                MissionId = mission.Id,
                WorkItemId = mission.RootWorkItemId,
                Evaluator = "fleet-heuristic",
                SubjectKind = "mission",
                Verdict = verdict,
                Score = score,
                Notes = NormalizeMultiLine($"{mission.Objective}\n{GetMissionStateText(mission.State)}\n{mission.LastOutcome ?? string.Empty}", 2000),
                CreatedAtUtc = (mission.CompletedAtUtc ?? DateTime.UtcNow).ToString("O")
            };
        }

        /// <summary>
        /// Copies an artifact and fills null fields with defaults: Kind becomes "result", the text
        /// fields become empty and CreatedAtUtc becomes the current time. Every artifact stored
        /// through StoreArtifact passes through here, so the stored records have none of these
        /// fields null.
        /// </summary>
        public static AgentFleetArtifactRecord CloneArtifactRecord(AgentFleetArtifactRecord artifact)
        {
            return new AgentFleetArtifactRecord
            {
                Id = artifact.Id,
                MissionId = artifact.MissionId,
                WorkItemId = artifact.WorkItemId,
                AgentId = artifact.AgentId,
                Kind = artifact.Kind ?? "result",
                Title = artifact.Title ?? string.Empty,
                Summary = artifact.Summary ?? string.Empty,
                Content = artifact.Content ?? string.Empty,
                Path = artifact.Path ?? string.Empty,
                CreatedAtUtc = artifact.CreatedAtUtc ?? DateTime.UtcNow.ToString("O")
            };
        }

        /// <summary>
        /// Copies an evaluation with defaults for null fields: Evaluator becomes "fleet-heuristic",
        /// SubjectKind becomes "work-item", the text fields become empty and a missing timestamp
        /// becomes the current time.
        /// </summary>
        public static AgentFleetEvaluationRecord CloneEvaluationRecord(AgentFleetEvaluationRecord evaluation)
        {
            return new AgentFleetEvaluationRecord
            {
                Id = evaluation.Id,
                MissionId = evaluation.MissionId,
                WorkItemId = evaluation.WorkItemId,
                AgentId = evaluation.AgentId,
                Evaluator = evaluation.Evaluator ?? "fleet-heuristic",
                SubjectKind = evaluation.SubjectKind ?? "work-item",
                Verdict = evaluation.Verdict ?? string.Empty,
                Score = evaluation.Score,
                Notes = evaluation.Notes ?? string.Empty,
                CreatedAtUtc = evaluation.CreatedAtUtc ?? DateTime.UtcNow.ToString("O")
            };
        }

        /// <summary>
        /// Takes identity, subject kind and creation time from the heuristic record and the
        /// evaluator name from the structured result. A blank verdict or blank notes fall back to
        /// the heuristic values. The score is clamped to 0..1, so 1.3 becomes 1 and -0.2 becomes 0.
        /// </summary>
        private static AgentFleetEvaluationRecord ApplyStructuredEvaluation(AgentFleetEvaluationRecord heuristicEvaluation, MissionStructuredTaskService.StructuredEvaluationResult structured)
        {
            return new AgentFleetEvaluationRecord
            {
                Id = heuristicEvaluation.Id,
                MissionId = heuristicEvaluation.MissionId,
                WorkItemId = heuristicEvaluation.WorkItemId,
                AgentId = heuristicEvaluation.AgentId,
                Evaluator = structured.Evaluator,
                SubjectKind = heuristicEvaluation.SubjectKind,
                Verdict = string.IsNullOrWhiteSpace(structured.Verdict) ? heuristicEvaluation.Verdict : structured.Verdict,
                Score = Math.Clamp(structured.Score, 0d, 1d),
                Notes = NormalizeMultiLine(string.IsNullOrWhiteSpace(structured.Notes) ? heuristicEvaluation.Notes : structured.Notes, 2000),
                CreatedAtUtc = heuristicEvaluation.CreatedAtUtc
            };
        }

        private static string ClassifyWorkspaceFileArtifactKind(string path)
        {
            // Lowercasing makes ".MD" count as a document. A path with no extension or an unlisted
            // one falls through to "result".
            var extension = Path.GetExtension(path ?? string.Empty)?.Trim().ToLowerInvariant();
            return extension switch
            {
                ".md" or ".markdown" or ".txt" or ".pdf" or ".html" => "document",
                ".csv" or ".json" or ".yaml" or ".yml" or ".xml" => "data",
                ".cs" or ".razor" or ".js" or ".ts" or ".tsx" => "code",
                ".png" or ".jpg" or ".jpeg" or ".gif" or ".webp" => "image",
                _ => "result"
            };
        }
    }

    /// <summary>
    /// Tracks per-work-item leases as an owner agent plus acquisition and heartbeat times. Another
    /// agent can take a lease over once the owner has stopped working on the item or the heartbeat
    /// has gone stale.
    /// </summary>
    private sealed class AgentLeaseService
    {
        private readonly AgentFleetService _owner;

        public AgentLeaseService(AgentFleetService owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// An unknown work item has nothing to guard, so acquisition succeeds. When the same agent
        /// acquires again, it just refreshes the timestamps.
        /// </summary>
        public bool TryAcquireWorkItemLease(Guid workItemId, Guid agentId)
        {
            if (!_owner._workItems.TryGetValue(workItemId, out var item))
            {
                return true;
            }

            if (item.LeaseOwnerAgentId.HasValue && item.LeaseOwnerAgentId.Value != agentId)
            {
                var ownerId = item.LeaseOwnerAgentId.Value;
                // The heartbeat falls back to the acquisition time. When both are null the lease
                // never goes stale by time, and only the owner check below can free it.
                var heartbeatAt = item.LeaseHeartbeatAtUtc ?? item.LeaseAcquiredAtUtc;
                var leaseLooksStale = heartbeatAt.HasValue && (DateTime.UtcNow - heartbeatAt.Value) >= WorkItemLeaseTimeout;
                // The owner counts as gone if it is no longer registered, is archived, or is not
                // running and has moved off this item. An owner that is idle but still points at
                // this item keeps the lease.
                var ownerNoLongerWorks = !_owner._agents.TryGetValue(ownerId, out var owner)
                    || owner.IsArchived
                    || (!_owner.IsAgentRunningLocked(ownerId) && owner.CurrentWorkItemId != workItemId);
                if (ownerNoLongerWorks || leaseLooksStale)
                {
                    item.LeaseOwnerAgentId = null;
                    item.LeaseAcquiredAtUtc = null;
                    item.LeaseHeartbeatAtUtc = null;
                    // The cleared lease is mirrored first, and the new owner is mirrored again
                    // below.
                    _owner.MirrorWorkItemToMissionControlLocked(item);
                }
                else
                {
                    return false;
                }
            }

            item.LeaseOwnerAgentId = agentId;
            var now = DateTime.UtcNow;
            item.LeaseAcquiredAtUtc = now;
            item.LeaseHeartbeatAtUtc = now;
            // Acquiring a lease also assigns the item to the acquiring agent.
            item.AssignedAgentId = agentId;
            _owner.MirrorWorkItemToMissionControlLocked(item);
            return true;
        }

        /// <summary>
        /// Incrementing the ticket makes every retry already scheduled with the old ticket a no-op
        /// when its delay ends.
        /// </summary>
        public void ResetLeaseRetryBackoff(ManagedAgentRecord agent)
        {
            agent.LeaseRetryAttempt = 0;
            agent.LeaseRetryAvailableAtUtc = null;
            agent.LeaseRetryTicket++;
        }

        /// <summary>
        /// Re-enqueues the agent after a delay, but only if the ticket still matches, the agent is
        /// active and not stopping or pausing, and its retry window has passed. Cancelling the
        /// background pump token abandons the wait.
        /// </summary>
        public void ScheduleLeaseRetry(Guid agentId, int ticket, TimeSpan delay)
        {
            var cancellationToken = _owner._backgroundPumpCts.Token;
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(delay, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                var shouldTrigger = false;
                lock (_owner._lock)
                {
                    if (!_owner._agents.TryGetValue(agentId, out var candidate)
                        || candidate.IsArchived
                        || candidate.LeaseRetryTicket != ticket
                        || candidate.StopRequested
                        || candidate.PauseRequested)
                    {
                        return;
                    }

                    // If the retry window now ends later than this timer, this run ends without
                    // enqueueing.
                    if (candidate.LeaseRetryAvailableAtUtc.HasValue && candidate.LeaseRetryAvailableAtUtc.Value > DateTime.UtcNow)
                    {
                        return;
                    }

                    _owner.EnqueueAgentLocked(agentId);
                    shouldTrigger = true;
                }

                // The notification and the scheduler run happen outside the lock, because
                // TriggerSchedulerAsync is awaited and takes the lock itself.
                if (!shouldTrigger)
                {
                    return;
                }

                _owner.NotifyChanged();
                await _owner.TriggerSchedulerAsync(false, cancellationToken);
            }, cancellationToken);
        }

        /// <summary>
        /// Moves the source agent's current work item to another agent. A different, non-archived
        /// lease owner is preferred. Otherwise the idle candidate with the highest score wins, with
        /// ties broken by fewer pending goals, then by lower Sequence.
        /// </summary>
        public bool TryHandoffLeasedWorkItem(ManagedAgentRecord sourceAgent, out ManagedAgentRecord? targetAgent)
        {
            targetAgent = null;
            if (sourceAgent.CurrentWorkItemId == null || !_owner._workItems.TryGetValue(sourceAgent.CurrentWorkItemId.Value, out var workItem))
            {
                return false;
            }

            if (workItem.LeaseOwnerAgentId.HasValue
                && workItem.LeaseOwnerAgentId.Value != sourceAgent.Id
                && _owner._agents.TryGetValue(workItem.LeaseOwnerAgentId.Value, out var leaseOwner)
                && !leaseOwner.IsArchived)
            {
                targetAgent = leaseOwner;
            }

            // Candidates must be other agents that are not archived, not running and have no
            // active goal.
            targetAgent ??= _owner._agents.Values
                .Where(agent => agent.Id != sourceAgent.Id)
                .Where(agent => !agent.IsArchived)
                .Where(agent => !_owner.IsAgentRunningLocked(agent.Id))
                .Where(agent => string.IsNullOrWhiteSpace(agent.ActiveGoal))
                .Select(agent => new
                {
                    Agent = agent,
                    Score = ScoreHandoffCandidate(agent, sourceAgent, workItem)
                })
                .OrderByDescending(item => item.Score)
                .ThenBy(item => item.Agent.PendingGoals.Count)
                .ThenBy(item => item.Agent.Sequence)
                .Select(item => item.Agent)
                .FirstOrDefault();

            if (targetAgent == null)
            {
                return false;
            }

            // Only AssignedAgentId changes here, and the lease owner is left as it is.
            workItem.AssignedAgentId = targetAgent.Id;
            // The source's active goal is queued to run next only when the target neither holds
            // the item nor already has it pending, which keeps the goal from being queued twice.
            if (targetAgent.CurrentWorkItemId != workItem.Id
                && !targetAgent.PendingGoals.Any(item => item.WorkItemId == workItem.Id)
                && !string.IsNullOrWhiteSpace(sourceAgent.ActiveGoal))
            {
                _owner.QueueGoalLocked(targetAgent, sourceAgent.ActiveGoal, sourceAgent.CurrentMissionId, workItem.Id, AgentDirectInstructionQueueMode.Next);
            }

            // Both agents get a timeline entry, with the title truncated to 64 characters.
            _owner.AddTimelineLocked(sourceAgent, "handoff", AgentFleetService.TruncateForUi(workItem.Title, 64) + " -> " + targetAgent.Name, sourceAgent.CurrentMissionId, workItem.Id);
            _owner.AddTimelineLocked(targetAgent, "handoff", sourceAgent.Name + "로부터 " + AgentFleetService.TruncateForUi(workItem.Title, 64) + " 인계", sourceAgent.CurrentMissionId, workItem.Id);
            _owner._statusMessage = sourceAgent.Name + " 작업을 " + targetAgent.Name + "에게 인계했습니다.";
            _owner.MirrorWorkItemToMissionControlLocked(workItem);
            _owner.MirrorAgentToMissionControlLocked(targetAgent);
            return true;
        }

        /// <summary>
        /// Adds 2 for a shared mission, the pass rate times 4, and the average evaluation times 6,
        /// then subtracts 1.25 per pending goal and 4 while in retry backoff. For example, same
        /// mission, 3 completed and 1 failed, an average of 0.5 and 2 pending goals give 2 + 3 + 3
        /// - 2.5 = 5.5.
        /// </summary>
        public double ScoreHandoffCandidate(ManagedAgentRecord candidate, ManagedAgentRecord sourceAgent, WorkItemRecord workItem)
        {
            double score = 0;
            if (candidate.CurrentMissionId.HasValue
                && sourceAgent.CurrentMissionId.HasValue
                && candidate.CurrentMissionId.Value == sourceAgent.CurrentMissionId.Value)
            {
                score += 2;
            }

            // Negative counters count as zero. An agent with no runs gets a neutral pass rate of
            // 0.5, which adds 2.
            var completed = Math.Max(0, candidate.CompletedRunCount);
            var failed = Math.Max(0, candidate.FailedRunCount);
            var totalRuns = completed + failed;
            var passRate = totalRuns > 0 ? (double)completed / totalRuns : 0.5;
            score += passRate * 4;
            score += AgentFleetService.GetAverageEvaluationScoreLocked(candidate) * 6;
            score -= candidate.PendingGoals.Count * 1.25;
            if (candidate.LeaseRetryAvailableAtUtc.HasValue && candidate.LeaseRetryAvailableAtUtc.Value > DateTime.UtcNow)
            {
                score -= 4;
            }

            return score;
        }

        /// <summary>
        /// Records the agent's heartbeat and extends its lease heartbeat only when it owns the
        /// lease on its current item. This keeps TryAcquireWorkItemLease from treating the lease as
        /// stale.
        /// </summary>
        public void TouchAgentHeartbeat(ManagedAgentRecord agent, DateTime? nowOverride = null)
        {
            var now = nowOverride ?? DateTime.UtcNow;
            agent.LastHeartbeatAtUtc = now;
            if (agent.CurrentWorkItemId == null || !_owner._workItems.TryGetValue(agent.CurrentWorkItemId.Value, out var item))
            {
                return;
            }

            if (item.LeaseOwnerAgentId != agent.Id)
            {
                return;
            }

            item.LeaseHeartbeatAtUtc = now;
            _owner.MirrorWorkItemToMissionControlLocked(item);
        }

        /// <summary>
        /// Refreshes heartbeats for non-archived agents in Waiting, Running or Scheduled whose last
        /// heartbeat is missing or at least one WorkItemLeaseHeartbeatInterval old. A single
        /// timestamp is shared across the whole pass.
        /// </summary>
        public void TouchHeartbeatPump()
        {
            var now = DateTime.UtcNow;
            foreach (var agent in _owner._agents.Values)
            {
                if (agent.IsArchived || agent.State is not (AgentFleetState.Waiting or AgentFleetState.Running or AgentFleetState.Scheduled))
                {
                    continue;
                }

                if (agent.LastHeartbeatAtUtc.HasValue && now - agent.LastHeartbeatAtUtc.Value < AgentFleetService.WorkItemLeaseHeartbeatInterval)
                {
                    continue;
                }

                TouchAgentHeartbeat(agent, now);
                _owner.MirrorAgentToMissionControlLocked(agent);
            }
        }
    }

    private sealed partial class AgentRuntimeCoordinatorService
    {
        private readonly AgentFleetService _owner;

        public AgentRuntimeCoordinatorService(AgentFleetService owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Runs one scheduler pass at a time behind _schedulerGate. It hydrates the mailbox,
        /// recovers stale executions, then dequeues agents up to DefaultConcurrencyLimit and starts
        /// them outside the lock. With a limit of 4 and 3 agents running, at most one is dequeued.
        /// </summary>
        public async Task TriggerSchedulerAsync(bool forceHydrate = false, CancellationToken ct = default)
        {
            await _owner._schedulerGate.WaitAsync(ct);
            var changed = 0;
            try
            {
                await _owner.MailboxHydration.HydrateAvailableMailboxAsync(forceHydrate, ct);
                var toStart = new List<Guid>();
                lock (_owner._lock)
                {
                    // The recovery reason text differs when forceHydrate is set, and the returned
                    // count decides whether listeners are notified.
                    changed = _owner.RecoverStaleExecutionsLocked(
                        DateTime.UtcNow,
                        forceHydrate ? "탭 복귀/스케줄러 재동기화" : "스케줄러 재동기화");
                    var running = GetRunningCountLocked();
                    // Counting the agents already collected keeps one pass from exceeding the
                    // limit.
                    while (running + toStart.Count < DefaultConcurrencyLimit && TryDequeueAgentLocked(out var agentId))
                    {
                        toStart.Add(agentId);
                    }
                }

                foreach (var agentId in toStart)
                {
                    ScheduleAgentActor(agentId, ct);
                }
            }
            finally
            {
                // The gate is released even when hydration or recovery throws, so later passes are
                // not blocked.
                _owner._schedulerGate.Release();
            }

            if (changed > 0)
            {
                _owner.NotifyChanged();
            }
        }
    }
}
