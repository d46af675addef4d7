// Stand-in for the Supabase client library and its hosted backend (the client packages are not
// served here): one in-memory backend per project URL, shared by every Client made with that URL.
// It holds the auth store, the tables (rows as JSON objects keyed by column name) and the
// realtime channels that hear of row changes. In a browser it keeps its accounts and tables in
// the page origin's storage (BrowserStore), so they outlive a page load as a hosted backend's do.
using Newtonsoft.Json.Linq;
using Supabase.Postgrest.Exceptions;
using Supabase.Realtime;

namespace Supabase.Backend;

internal sealed class HostedBackend
{
    private static readonly Dictionary<string, HostedBackend> Backends = new(StringComparer.OrdinalIgnoreCase);

    private readonly object _gate = new();
    private readonly Dictionary<string, List<JObject>> _tables = new(StringComparer.Ordinal);
    private readonly List<RealtimeChannel> _joinedChannels = new();

    private readonly string _storeKey;

    private HostedBackend(string url)
    {
        _storeKey = "supabase-stand-in:" + url;
        if (BrowserStore.Get(_storeKey) is { } saved)
        {
            var state = JObject.Parse(saved);
            Auth.Import((JObject)state["auth"]!);
            foreach (var (table, rows) in (JObject)state["tables"]!)
                _tables[table] = rows!.Children<JObject>().Select(row => (JObject)row.DeepClone()).ToList();
        }

        Auth.Changed = Save;
    }

    public AuthStore Auth { get; } = new();

    private void Save()
    {
        var state = new JObject { ["auth"] = Auth.Export(), ["tables"] = new JObject() };
        lock (_gate)
        {
            foreach (var (table, rows) in _tables) state["tables"]![table] = new JArray(rows.Select(row => row.DeepClone()));
            BrowserStore.Set(_storeKey, state.ToString(Newtonsoft.Json.Formatting.None));
        }
    }

    public static HostedBackend For(string url)
    {
        lock (Backends)
        {
            var key = url.TrimEnd('/');
            if (!Backends.TryGetValue(key, out var backend))
            {
                backend = new HostedBackend(key);
                Backends[key] = backend;
            }

            return backend;
        }
    }

    /// <summary>
    /// Data requests go out with the anonymous key alone or with the user's access token; a token
    /// that is expired or not signed here is refused with 401.
    /// </summary>
    public void Authorize(string? accessToken)
    {
        if (accessToken is null || Auth.ValidateAccessToken(accessToken, out var failure) is not null)
        {
            return;
        }

        var code = failure == "JWT expired" ? "PGRST303" : "PGRST301";
        throw new PostgrestException(failure!)
        {
            StatusCode = 401,
            Content = new JObject { ["code"] = code, ["message"] = failure }.ToString(Newtonsoft.Json.Formatting.None)
        };
    }

    /// <summary>A copy of the table's rows, so readers never share row objects with the store.</summary>
    public List<JObject> Read(string table)
    {
        lock (_gate)
        {
            return _tables.TryGetValue(table, out var rows)
                ? rows.Select(row => (JObject)row.DeepClone()).ToList()
                : new List<JObject>();
        }
    }

    /// <summary>
    /// Runs one write on the table's rows under the lock. The work answers the rows it wrote (for
    /// deletes, the rows it removed); the joined channels hear of them once the lock is released.
    /// </summary>
    public List<JObject> Write(string table, Func<List<JObject>, List<JObject>> work)
    {
        List<JObject> changed;
        List<RealtimeChannel> listeners;
        lock (_gate)
        {
            if (!_tables.TryGetValue(table, out var rows))
            {
                rows = new List<JObject>();
                _tables[table] = rows;
            }

            changed = work(rows).Select(row => (JObject)row.DeepClone()).ToList();
            listeners = _joinedChannels.ToList();
        }

        Save();

        foreach (var channel in listeners)
        {
            foreach (var record in changed)
            {
                channel.Notify(table, record);
            }
        }

        return changed;
    }

    /// <summary>Runs the request at once; a refusal comes back in the task, as a remote call's would.</summary>
    public static Task<TResult> Completed<TResult>(Func<TResult> request)
    {
        try
        {
            return Task.FromResult(request());
        }
        catch (Exception ex)
        {
            return Task.FromException<TResult>(ex);
        }
    }

    public void Join(RealtimeChannel channel)
    {
        lock (_gate)
        {
            if (!_joinedChannels.Contains(channel)) _joinedChannels.Add(channel);
        }
    }
}
