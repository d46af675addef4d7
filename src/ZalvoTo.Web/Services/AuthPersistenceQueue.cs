/*
 * Runs writes of one stored string one at a time, in Enqueue order, and skips a payload equal to
 * the last one accepted. Each Enqueue chains a task onto _tail under _gate and bumps _version. A
 * task persists only if its version is still the newest when its turn comes. A write that fails or
 * returns false forgets the remembered value, so the same payload can be queued again.
 */
namespace ZalvoTo.Web.Services;

public sealed class AuthPersistenceQueue(
    Func<string?, Task<bool>> persist)
{
    private readonly Func<string?, Task<bool>> _persist = persist;
    private readonly object _gate = new();
    /// <summary>
    /// Starts completed with true, so the first write has nothing to wait for.
    /// </summary>
    private Task<bool> _tail = Task.FromResult(true);
    private long _version;
    private bool _hasValue;
    private string? _value;

    public bool IsCurrent(string? value)
    {
        lock (_gate)
            return _hasValue &&
                string.Equals(
                    _value,
                    value,
                    StringComparison.Ordinal);
    }

    public Task<bool> Settled
    {
        get
        {
            lock (_gate) return _tail;
        }
    }

    /// <summary>A null payload is a clear, queued like any other value.</summary>
    public Task<bool> Enqueue(string? payload)
    {
        long version;
        Task<bool> settled;

        lock (_gate)
        {
            // For a repeated payload the current tail is returned, so the caller still sees the
            // outcome of the write already queued.
            if (_hasValue &&
                string.Equals(
                    _value,
                    payload,
                    StringComparison.Ordinal))
                return _tail;

            _hasValue = true;
            _value = payload;
            version = ++_version;
            settled = _tail = PersistAfterAsync(
                _tail,
                version,
                payload);
        }

        return settled;
    }

    private async Task<bool> PersistAfterAsync(
        Task<bool> previous,
        long version,
        string? value)
    {
        try
        {
            // Persistence failures are reported to this caller instead
            // of blocking later replacement of a rejected browser item.
            await previous;
        }
        catch
        {
        }

        // Example: "a" gets version 1, then "b" gets version 2 before the first task resumes. That
        // task sees 1 != 2 and returns false without persisting, so only "b" is written.
        lock (_gate)
            if (version != _version)
                return false;

        try
        {
            bool stored = await _persist(value);
            if (!stored)
                ForgetFailedValue(version);
            return stored;
        }
        catch
        {
            ForgetFailedValue(version);
            throw;
        }
    }

    /// <summary>
    /// The version check stops a failure of an older write from clearing a value that a newer
    /// Enqueue has since set.
    /// </summary>
    private void ForgetFailedValue(long version)
    {
        lock (_gate)
        {
            if (version != _version)
                return;

            _hasValue = false;
            _value = null;
        }
    }
}
