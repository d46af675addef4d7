// Stand-in for the Supabase client library and its hosted backend (the client packages are not
// served here): the open realtime connection to the backend, through which channels join.
using Supabase.Backend;

namespace Supabase.Realtime.Socket;

public sealed class RealtimeSocket
{
    private readonly HostedBackend _backend;

    internal RealtimeSocket(HostedBackend backend) => _backend = backend;

    internal void Join(RealtimeChannel channel) => _backend.Join(channel);
}
