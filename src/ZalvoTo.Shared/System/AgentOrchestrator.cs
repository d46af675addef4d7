/*
 * Tracks agent runs as AgentWorker records in a locked list and caps how many of them may be
 * Running at once. StartWorkerAsync checks the cap, records a Running worker and raises
 * OnWorkerStarted. It then awaits AgentSystem.StartAgentAsync and marks the worker Completed or
 * Failed, raising the matching event. RunParallelAsync sends goals through StartWorkerAsync in
 * batches, with one new AgentSystem per goal from the factory. Every read or write of the list
 * goes through lockObj, while the workers' own properties are changed outside that lock.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System;
using System.Net.Http;
using System.Text.Json;

namespace ZalvoTo.Shared.System;

public class AgentOrchestrator
{
    /// <summary>
    /// Keeps every started worker, finished or not, until ClearCompleted removes the finished ones.
    /// </summary>
    private readonly List<AgentWorker> workers = new();
    private readonly object lockObj = new();
    /// <summary>
    /// Compared against the number of Running workers only; RunParallelAsync also uses it as its
    /// batch size.
    /// </summary>
    private readonly int maxConcurrentAgents;
    private readonly LogService log = LogService.Instance;
    private const string LOG_CAT = "Orchestrator";

    /// <summary>
    /// Handlers run inline on the thread executing StartWorkerAsync.
    /// </summary>
    public event Action<AgentWorker>? OnWorkerStarted;
    /// <summary>
    /// A handler that throws lands in the catch of StartWorkerAsync, which then marks the already
    /// completed worker as Failed.
    /// </summary>
    public event Action<AgentWorker>? OnWorkerCompleted;
    public event Action<AgentWorker, string>? OnWorkerFailed;

    public AgentOrchestrator(int maxConcurrent = 3)
    {
        maxConcurrentAgents = maxConcurrent;
        log.Info(LOG_CAT, "AgentOrchestrator initialized", $"MaxConcurrent={maxConcurrent}");
    }

    public async Task<AgentWorker> StartWorkerAsync(string goal, AgentSystem agentSystem, CancellationToken cancellationToken = default)
    {
        // A whitespace-only goal is rejected before any worker is recorded or any event fires.
        if (string.IsNullOrWhiteSpace(goal))
        {
            log.Error(LOG_CAT, "StartWorkerAsync called with empty goal");
            throw new ArgumentException("Goal cannot be empty", nameof(goal));
        }

        lock (lockObj)
        {
            // Finished workers stay in the list but do not hold a slot: with a cap of 3, two
            // Running and five Completed workers give 2, so a new start is allowed.
            var runningCount = workers.Count(w => w.Status == WorkerStatus.Running);
            if (runningCount >= maxConcurrentAgents)
            {
                log.Warning(LOG_CAT, "Max concurrent agents reached", $"Running={runningCount}, Max={maxConcurrentAgents}");
                throw new InvalidOperationException($"Maximum concurrent agents ({maxConcurrentAgents}) reached");
            }
        }

        // The Id is a 36-character Guid string, so the [..8] slices used in the log messages
        // always have enough characters.
        var worker = new AgentWorker
        {
            Id = Guid.NewGuid().ToString(),
            Goal = goal,
            Status = WorkerStatus.Running,
            StartedAt = DateTime.Now
        };

        lock (lockObj)
        {
            workers.Add(worker);
        }

        OnWorkerStarted?.Invoke(worker);
        // Math.Min keeps the slice in range for goals shorter than 50 characters.
        log.Info(LOG_CAT, $"Worker {worker.Id[..8]} started", $"Goal={goal[..Math.Min(goal.Length, 50)]}");

        try
        {
            // The step count is fixed at 10. StartAgentAsync takes no token, so once the run has
            // begun, cancelling the caller's token cancels it through CancelCurrentAgent.
            var run = agentSystem.StartAgentAsync(goal, 10);
            // The registration is disposed when the try block exits. If the token is already
            // cancelled, Register runs the callback at once, so CancelCurrentAgent is called
            // straight away.
            using var cancellation = cancellationToken.Register(() => agentSystem.CancelCurrentAgent());
            var result = await run;
            worker.Agent = result;
            // StartAgentAsync reports a failed or cancelled run through the agent's state, not by
            // throwing, so such a run is sent to the failure handling below.
            if (result.State == AgentState.Failed)
            {
                // Throwing here reuses the catch below, so failed runs and thrown exceptions are
                // recorded the same way; a null LastError becomes "Agent failed".
                throw new InvalidOperationException(result.LastError ?? "Agent failed");
            }
            worker.Status = WorkerStatus.Completed;
            worker.CompletedAt = DateTime.Now;
            log.Info(LOG_CAT, $"Worker {worker.Id[..8]} completed", $"Elapsed={worker.ElapsedTime.TotalSeconds:F2}s");
            OnWorkerCompleted?.Invoke(worker);
        }
        catch (Exception ex)
        {
            // Exceptions are recorded on the worker instead of rethrown, so agent failures never
            // fault the returned task.
            worker.Status = WorkerStatus.Failed;
            worker.Error = ex.Message;
            worker.CompletedAt = DateTime.Now;
            log.Error(LOG_CAT, $"Worker {worker.Id[..8]} failed", ex);
            OnWorkerFailed?.Invoke(worker, ex.Message);
        }

        // This is the same instance that is held in the list, so later status changes are visible
        // through GetAllWorkers.
        return worker;
    }

    public async Task<List<AgentWorker>> RunParallelAsync(List<string> goals, Func<AgentSystem> agentSystemFactory, CancellationToken cancellationToken = default)
    {
        // A null or empty list gives an empty result, and no worker or AgentSystem is created.
        if (goals == null || goals.Count == 0)
        {
            log.Warning(LOG_CAT, "RunParallelAsync called with empty goals");
            return new List<AgentWorker>();
        }

        log.Info(LOG_CAT, "Starting parallel execution", $"Goals={goals.Count}");
        var completedWorkers = new List<AgentWorker>();

        // Goals are started in batches of at most maxConcurrentAgents; each batch finishes before
        // the next one starts, so every goal is run.
        foreach (var batch in goals.Chunk(Math.Max(1, maxConcurrentAgents)))
        {
            var tasks = new List<Task<AgentWorker>>();
            foreach (var goal in batch)
            {
                // The factory is called once per goal, so the runs in a batch never share an
                // AgentSystem.
                var agentSystem = agentSystemFactory();
                var task = StartWorkerAsync(goal, agentSystem, cancellationToken);
                tasks.Add(task);
            }

            // Task.WhenAll returns results in task order, so completedWorkers follows the order of
            // goals. If StartWorkerAsync throws because other callers hold slots, WhenAll rethrows
            // and this method ends without returning any workers.
            completedWorkers.AddRange(await Task.WhenAll(tasks));
        }

        log.Info(LOG_CAT, "Parallel execution completed", $"Workers={completedWorkers.Count}");
        return completedWorkers;
    }

    public List<AgentWorker> GetAllWorkers()
    {
        lock (lockObj)
        {
            // The list is copied under the lock so callers can enumerate it freely, but the
            // AgentWorker objects inside it are shared and mutable.
            return new List<AgentWorker>(workers);
        }
    }

    public int RunningCount
    {
        get
        {
            lock (lockObj)
            {
                return workers.Count(w => w.Status == WorkerStatus.Running);
            }
        }
    }

    public void ClearCompleted()
    {
        lock (lockObj)
        {
            // Both Completed and Failed workers are removed.
            var removed = workers.RemoveAll(w => w.Status != WorkerStatus.Running);
            log.Debug(LOG_CAT, $"Cleared {removed} completed workers");
        }
    }

    public string GetStats()
    {
        lock (lockObj)
        {
            var running = workers.Count(w => w.Status == WorkerStatus.Running);
            var completed = workers.Count(w => w.Status == WorkerStatus.Completed);
            var failed = workers.Count(w => w.Status == WorkerStatus.Failed);
            return $"Running: {running}, Completed: {completed}, Failed: {failed}";
        }
    }
}

public class AgentWorker
{
    public string Id { get; set; } = "";
    public string Goal { get; set; } = "";
    public WorkerStatus Status { get; set; }
    public AgentInstance? Agent { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public string? Error { get; set; }

    /// <summary>
    /// While CompletedAt is null, the value keeps growing with the clock; after completion it is
    /// fixed.
    /// </summary>
    public TimeSpan ElapsedTime
    {
        get
        {
            var end = CompletedAt ?? DateTime.Now;
            return end - StartedAt;
        }
    }
}
