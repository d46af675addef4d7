/*
 * Schedules per-agent actor loops and a periodic background pump, keeps a deduplicated dispatch
 * queue of agents that have work, and restores mailbox items loaded from mission control into
 * agent goal queues and pending approvals. All of this state lives on the owning AgentFleetService
 * and is changed under its _lock, and the methods suffixed Locked touch that state without taking
 * the lock themselves. ScheduleAgentActor puts RunAgentActorLoopAsync on the actor queue, and that
 * loop starts the agent, awaits its running task and repeats while work remains. Mailbox hydration
 * loads a backlog outside the lock, then applies it under the lock, queuing goals and enqueuing
 * agents for dispatch.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using ZalvoTo.Core.Models;
using ZalvoTo.Kernel;
using ZalvoTo.Shared.System;

namespace ZalvoTo.Shared.Services;

public sealed partial class AgentFleetService : IAsyncDisposable
{
    private sealed partial class AgentRuntimeCoordinatorService
    {
        /// <summary>
        /// The enqueue task is discarded, so the continuation is the only place a queue failure is
        /// seen; it records the error on the agent's timeline and in the status message.
        /// </summary>
        public void ScheduleAgentActor(Guid agentId, CancellationToken ct = default)
        {
            _ = _owner._agentActorQueue.EnqueueAsync(
                    agentId,
                    innerCt => RunAgentActorLoopAsync(agentId, innerCt),
                    ct)
                .ContinueWith(
                    task =>
                    {
                        // Returns for a cancelled task or one with no exception, so only a real
                        // fault is reported.
                        if (task.IsCanceled || task.Exception is null)
                            return;

                        // The timeline entry and status message are written under the lock, and
                        // NotifyChanged runs only after it is released.
                        lock (_owner._lock)
                        {
                            if (_owner._agents.TryGetValue(agentId, out var record))
                            {
                                _owner.AddTimelineLocked(
                                    record,
                                    "error",
                                    "actor queue 오류: " + NormalizeSingleLine(task.Exception.GetBaseException().Message, 96));
                            }

                            _owner._statusMessage = "Actor queue error: " + NormalizeSingleLine(task.Exception.GetBaseException().Message, 120);
                        }

                        _owner.NotifyChanged();
                    },
                    CancellationToken.None,
                    TaskContinuationOptions.OnlyOnFaulted,
                    TaskScheduler.Default);
        }

        /// <summary>
        /// Keeps one agent running while it has goals: each pass starts it, awaits the runtime's
        /// task, then decides under the lock whether to go round again.
        /// </summary>
        public async Task RunAgentActorLoopAsync(Guid agentId, CancellationToken ct = default)
        {
            while (!ct.IsCancellationRequested)
            {
                var startResult = await _owner.StartAgentAsync(agentId, ct);
                Task? runningTask;
                lock (_owner._lock)
                {
                    // The running task is read under the lock so that the task matches the runtime
                    // as it was just after the start call.
                    runningTask = _owner._runtimes.TryGetValue(agentId, out var runtime)
                        ? runtime.RunningTask
                        : null;

                    // A deferred start is put back on the dispatch queue only if the agent still
                    // exists, is not archived, paused or stopped, and has an active or pending
                    // goal, so the scheduler can try it again later.
                    if (startResult == AgentActorStartResult.Deferred
                        && _owner._agents.TryGetValue(agentId, out var record)
                        && !record.IsArchived
                        && !record.PauseRequested
                        && !record.StopRequested
                        && (!string.IsNullOrWhiteSpace(record.ActiveGoal) || record.PendingGoals.Count > 0))
                    {
                        EnqueueAgentLocked(agentId);
                    }
                }

                // Ends the loop unless the start succeeded and a running task exists.
                if (startResult != AgentActorStartResult.Started || runningTask is null)
                    break;

                try
                {
                    // Failures of the agent's own task are swallowed here; the state check below
                    // decides what happens next. A cancellation that did not come from ct falls
                    // into the empty catch.
                    await runningTask.ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    break;
                }
                catch
                {
                }

                lock (_owner._lock)
                {
                    // Loops again only if the agent is still present, not archived, paused or
                    // stopped, not already running, and still has an active or pending goal.
                    if (!_owner._agents.TryGetValue(agentId, out var record)
                        || record.IsArchived
                        || record.PauseRequested
                        || record.StopRequested
                        || _owner.IsAgentRunningLocked(agentId)
                        || (string.IsNullOrWhiteSpace(record.ActiveGoal) && record.PendingGoals.Count == 0))
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Cancelling ct ends the timer wait and the method returns quietly; cycles are awaited one
        /// at a time, so they never overlap.
        /// </summary>
        public async Task RunBackgroundPumpAsync(CancellationToken ct)
        {
            try
            {
                using var timer = new PeriodicTimer(BackgroundPumpInterval);
                while (await timer.WaitForNextTickAsync(ct))
                {
                    await RunBackgroundPumpCycleAsync(ct);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
            }
        }

        public int GetRunningCountLocked()
        {
            // Counts runtimes whose RunningTask is set and not yet complete; a null task is not
            // counted.
            return _owner._runtimes.Values.Count(runtime => runtime.RunningTask is { IsCompleted: false });
        }

        /// <summary>
        /// Archived agents are refused, but an id with no agent record is still queued;
        /// TryDequeueAgentLocked drops it later.
        /// </summary>
        public void EnqueueAgentLocked(Guid agentId)
        {
            if (_owner._agents.TryGetValue(agentId, out var agent) && agent.IsArchived)
                return;

            // _dispatchSet keeps each agent in the queue at most once; enqueueing an id that is
            // already waiting does nothing.
            if (_owner._dispatchSet.Add(agentId))
                _owner._dispatchQueue.Enqueue(agentId);
        }

        /// <summary>
        /// Pops entries until one is eligible. Ineligible entries are dropped, not put back, so
        /// something must enqueue them again once they become ready.
        /// </summary>
        public bool TryDequeueAgentLocked(out Guid agentId)
        {
            while (_owner._dispatchQueue.Count > 0)
            {
                var candidate = _owner._dispatchQueue.Dequeue();
                // Removing from the set as the entry leaves the queue lets the agent be enqueued
                // again later.
                _owner._dispatchSet.Remove(candidate);

                if (!_owner._agents.TryGetValue(candidate, out var agent)
                    || agent.IsArchived
                    || agent.PauseRequested
                    || agent.StopRequested
                    || _owner._agentActorQueue.IsBusy(candidate))
                {
                    continue;
                }

                // An agent whose lease retry time is still in the future is skipped and dropped
                // from the queue.
                if (agent.LeaseRetryAvailableAtUtc is { } retryAvailableAt
                    && retryAvailableAt > DateTime.UtcNow)
                {
                    continue;
                }

                if (_owner.IsAgentRunningLocked(candidate))
                    continue;

                if (string.IsNullOrWhiteSpace(agent.ActiveGoal) && agent.PendingGoals.Count == 0)
                    continue;

                agentId = candidate;
                return true;
            }

            // When the queue is empty or holds no eligible agent, the result is false with
            // Guid.Empty.
            agentId = Guid.Empty;
            return false;
        }

        /// <summary>
        /// Touches the heartbeat and triggers the scheduler. Errors other than cancellation only
        /// set the status message, so the timer loop keeps ticking.
        /// </summary>
        private async Task RunBackgroundPumpCycleAsync(CancellationToken ct)
        {
            try
            {
                lock (_owner._lock)
                    _owner.TouchHeartbeatPumpLocked();

                await TriggerSchedulerAsync(true, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                lock (_owner._lock)
                    _owner._statusMessage = "Background scheduler error: " + NormalizeSingleLine(ex.Message, 120);

                _owner.NotifyChanged();
            }
        }
    }

    /// <summary>
    /// Copies the mission control mailbox backlog into the owner's in-memory mailbox and turns new
    /// items into queued goals or pending approvals.
    /// </summary>
    private sealed class MailboxHydrationService(AgentFleetService owner)
    {
        private readonly AgentFleetService _owner = owner;

        /// <summary>
        /// Does nothing without mission control. Unless force is set, it runs at most once per
        /// MailboxHydrationInterval.
        /// </summary>
        public async Task HydrateAvailableMailboxAsync(bool force = false, CancellationToken ct = default)
        {
            if (_owner._missionControl is null)
                return;

            List<Guid> agentIds;
            List<AgentFleetMailboxSnapshot> availableMailbox;
            bool changed;
            lock (_owner._lock)
            {
                var now = DateTime.UtcNow;
                if (!force && now - _owner._lastMailboxHydrationAtUtc < MailboxHydrationInterval)
                    return;

                // The timestamp is stored before the load, so a load that fails still counts
                // toward the interval.
                _owner._lastMailboxHydrationAtUtc = now;
                agentIds = _owner._agents.Values
                    .Where(agent => !agent.IsArchived)
                    .Select(agent => agent.Id)
                    .Distinct()
                    .ToList();
            }

            if (agentIds.Count == 0)
                return;

            // The load runs outside the lock with a limit of 256; an empty result changes nothing.
            availableMailbox = await _owner._missionControl.LoadWorkerMailboxBacklogAsync(agentIds, 256, ct);
            if (availableMailbox.Count == 0)
                return;

            changed = false;
            lock (_owner._lock)
            {
                changed = ApplyHydratedMailboxLocked(availableMailbox);
            }

            if (changed)
                _owner.NotifyChanged();
        }

        /// <summary>
        /// Applies snapshots in ascending Sequence order. It returns true if any new record was
        /// stored, even one whose agent is missing or archived.
        /// </summary>
        public bool ApplyHydratedMailboxLocked(IReadOnlyList<AgentFleetMailboxSnapshot> availableMailbox)
        {
            var changed = false;

            foreach (var item in availableMailbox.OrderBy(item => item.Sequence))
            {
                // Items with an empty Id or AgentId are skipped, as are ids already in the
                // mailbox, so reapplying the same backlog adds nothing.
                if (item.Id == Guid.Empty || item.AgentId == Guid.Empty)
                    continue;

                if (_owner._mailbox.ContainsKey(item.Id))
                    continue;

                var mailboxRecord = new MailboxRecord
                {
                    Id = item.Id,
                    Sequence = item.Sequence <= 0 ? ++_owner._mailboxSequence : item.Sequence,
                    AgentId = item.AgentId,
                    MissionId = item.MissionId,
                    WorkItemId = item.WorkItemId,
                    Kind = item.Kind,
                    Summary = item.Summary ?? "",
                    Payload = item.Payload ?? "",
                    CreatedAtUtc = DateTime.TryParse(item.CreatedAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var createdAt) ? createdAt : DateTime.UtcNow,
                    LeasedAtUtc = DateTime.TryParse(item.LeasedAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var leasedAt) ? leasedAt : null,
                    LeaseOwner = item.LeaseOwner,
                    ProcessedAtUtc = DateTime.TryParse(item.ProcessedAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var processedAt) ? processedAt : null,
                    Outcome = item.Outcome
                };

                _owner._mailboxSequence = Math.Max(_owner._mailboxSequence, mailboxRecord.Sequence);
                _owner._mailbox[mailboxRecord.Id] = mailboxRecord;
                changed = true;

                if (!_owner._agents.TryGetValue(mailboxRecord.AgentId, out var agent) || agent.IsArchived)
                    continue;

                // Approval requests go to pending approvals and never become goals.
                if (mailboxRecord.Kind == AgentMailboxKind.ApprovalRequest)
                {
                    UpsertRestoredApprovalLocked(mailboxRecord);
                    continue;
                }

                if (!CanMailboxDriveExecution(mailboxRecord))
                    continue;

                // Skips items the agent is already working on or already has queued as a goal.
                if (agent.CurrentMailboxId == mailboxRecord.Id
                    || agent.PendingGoals.Any(item => item.MailboxId == mailboxRecord.Id))
                {
                    continue;
                }

                // The payload is the instruction, with the summary used when the payload is blank.
                var instruction = string.IsNullOrWhiteSpace(mailboxRecord.Payload)
                    ? mailboxRecord.Summary
                    : mailboxRecord.Payload;
                agent.PendingGoals.Enqueue(new QueuedGoalRecord
                {
                    MailboxId = mailboxRecord.Id,
                    Instruction = instruction,
                    MissionId = mailboxRecord.MissionId,
                    WorkItemId = mailboxRecord.WorkItemId
                });
                _owner.UpdateMindForQueuedGoalLocked(agent, instruction);
                // The goal is queued even for paused or stopped agents, but they are not enqueued
                // for dispatch.
                if (!agent.PauseRequested && !agent.StopRequested)
                    _owner.EnqueueAgentLocked(agent.Id);
            }

            return changed;
        }

        /// <summary>
        /// An approval already pending under this id is left as it is.
        /// </summary>
        private void UpsertRestoredApprovalLocked(MailboxRecord mailboxRecord)
        {
            if (_owner._pendingApprovals.ContainsKey(mailboxRecord.Id))
                return;

            // Uses the approval serialized in the payload, or builds one from the mailbox record
            // when deserialization gives null.
            var approval = DeserializeApprovalRequestSnapshot(mailboxRecord.Payload) ?? new AgentFleetApprovalRequestSnapshot
            {
                Id = mailboxRecord.Id,
                AgentId = mailboxRecord.AgentId,
                MissionId = mailboxRecord.MissionId,
                WorkItemId = mailboxRecord.WorkItemId,
                ActionDisplayName = mailboxRecord.Summary,
                Summary = mailboxRecord.Summary,
                CreatedAtUtc = mailboxRecord.CreatedAtUtc.ToString("O")
            };

            // Id and AgentId are taken from the mailbox record, so the approval's own ids always
            // match the key it is stored under.
            approval.Id = mailboxRecord.Id;
            approval.AgentId = mailboxRecord.AgentId;
            _owner._pendingApprovals[mailboxRecord.Id] = approval;
        }
    }
}
