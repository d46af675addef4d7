// Stand-in for the Supabase client library and its hosted backend (the client packages are not
// served here): the realtime side of the client.
using Supabase.Backend;
using Supabase.Realtime.Socket;

namespace Supabase.Realtime;

public class RealtimeClient
{
    private readonly HostedBackend _backend;

    internal RealtimeClient(HostedBackend backend) => _backend = backend;

    internal string? AccessToken { get; private set; }

    internal RealtimeSocket? Socket { get; private set; }

    internal HostedBackend Backend => _backend;

    /// <summary>The access token that channels join with.</summary>
    public void SetAuth(string accessToken) => AccessToken = accessToken;

    public Task ConnectAsync()
    {
        Socket ??= new RealtimeSocket(_backend);
        return Task.CompletedTask;
    }

    public RealtimeChannel Channel(string channelName) => new(this, channelName);
}
