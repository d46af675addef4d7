// Stand-in for the Supabase client library and its hosted backend (the client packages are not
// served here): a realtime channel. Once joined, its handlers hear of every row written through
// From<T>() on a registered table (of any client on the same backend) that passes the filter.
using Newtonsoft.Json.Linq;
using Supabase.Postgrest.Exceptions;
using Supabase.Realtime.Interfaces;
using Supabase.Realtime.Models;
using Supabase.Realtime.PostgresChanges;

namespace Supabase.Realtime;

public delegate void PostgresChangesHandler(IRealtimeChannel sender, PostgresChangesResponse change);

public class RealtimeChannel : IRealtimeChannel
{
    private readonly RealtimeClient _client;
    private readonly List<PostgresChangesOptions> _options = new();
    private readonly List<(PostgresChangesOptions.ListenType ListenType, PostgresChangesHandler Handler)> _handlers = new();

    internal RealtimeChannel(RealtimeClient client, string name)
    {
        _client = client;
        Name = name;
    }

    internal string Name { get; }

    public bool IsJoined { get; private set; }

    public void Register(PostgresChangesOptions options)
    {
        lock (_options) _options.Add(options);
    }

    public void AddPostgresChangeHandler(PostgresChangesOptions.ListenType listenType, PostgresChangesHandler handler)
    {
        lock (_handlers) _handlers.Add((listenType, handler));
    }

    /// <summary>Joins at once over the open connection; the timeout is not needed in memory.</summary>
    public Task Subscribe(int timeoutMs)
    {
        var socket = _client.Socket ?? throw new InvalidOperationException("The realtime connection is not open; call ConnectAsync first.");
        try
        {
            _client.Backend.Authorize(_client.AccessToken);
        }
        catch (PostgrestException ex)
        {
            throw new InvalidOperationException($"Channel '{Name}' was refused: {ex.Message}", ex);
        }

        socket.Join(this);
        IsJoined = true;
        return Task.CompletedTask;
    }

    internal void Notify(string table, JObject record)
    {
        if (!IsJoined) return;
        List<PostgresChangesOptions> options;
        List<PostgresChangesHandler> handlers;
        lock (_options) options = _options.ToList();
        lock (_handlers) handlers = _handlers.Select(item => item.Handler).ToList();
        if (!options.Any(option => option.Table == table && (option.Filter is null || option.Filter.Matches(record))))
        {
            return;
        }

        foreach (var handler in handlers)
        {
            try
            {
                handler(this, new PostgresChangesResponse());
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[Realtime] Change handler on '{Name}' failed: {ex.Message}");
            }
        }
    }
}
