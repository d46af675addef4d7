// Stand-in for the Supabase client library and its hosted backend (the client packages are not
// served here): the channel a change handler is called from.
namespace Supabase.Realtime.Interfaces;

public interface IRealtimeChannel
{
    bool IsJoined { get; }
}
