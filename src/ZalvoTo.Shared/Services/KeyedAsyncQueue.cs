/*
 * Runs asynchronous operations one at a time per key while different keys proceed in parallel.
 * Each EnqueueAsync call chains a new task onto the current tail for its key, and that new task
 * becomes the tail. When a task finishes, it removes itself only if it is still the tail, so the
 * dictionary does not keep finished chains.
 */
namespace ZalvoTo.Shared.Services;

internal sealed class KeyedAsyncQueue<TKey>
{
    private readonly object _lock = new();
    /// <summary>
    /// Latest queued task per key; every read and write happens under _lock.
    /// </summary>
    private readonly Dictionary<TKey, Task> _tails = new();

    public bool IsBusy(TKey key)
    {
        lock (_lock)
        {
            return _tails.TryGetValue(key, out var tail) && !tail.IsCompleted;
        }
    }

    /// <summary>
    /// The returned task completes after this operation. A failure or cancellation of earlier
    /// operations is swallowed, so the next operation still runs. The token is checked once before
    /// the start; if it is cancelled then, the task is canceled without running the operation.
    /// </summary>
    public Task EnqueueAsync(TKey key, Func<CancellationToken, Task> operation,
        CancellationToken ct = default)
    {
        if (operation == null) throw new ArgumentNullException(nameof(operation));
        Task current = Task.CompletedTask;
        lock (_lock)
        {
            var previous = _tails.TryGetValue(key, out var pending)
                ? pending
                : Task.CompletedTask;
            current = RunAsync();
            _tails[key] = current;

            // The lock is re-entrant, so if everything completes synchronously the finally block
            // runs inside the outer lock without deadlock. In that case current is not yet
            // assigned, so the stored task may stay; IsBusy therefore also checks IsCompleted.
            async Task RunAsync()
            {
                try
                {
                    try { await previous.ConfigureAwait(false); }
                    catch { }
                    ct.ThrowIfCancellationRequested();
                    await operation(ct).ConfigureAwait(false);
                }
                finally
                {
                    lock (_lock)
                    {
                        // A newer call may already have replaced the tail, so only the task that
                        // is still the tail removes the key.
                        if (_tails.TryGetValue(key, out var latest) && ReferenceEquals(latest, current))
                        {
                            _tails.Remove(key);
                        }
                    }
                }
            }
        }
        return current;
    }
}
