// Stand-in for the Supabase client library and its hosted backend (the client packages are not
// served here): what the client offers.
using Supabase.Gotrue;
using Supabase.Gotrue.Interfaces;
using Supabase.Postgrest.Interfaces;
using Supabase.Postgrest.Models;
using Supabase.Postgrest.Responses;
using Supabase.Realtime;

namespace Supabase.Interfaces;

public interface ISupabaseClient
{
    string BackendUrl { get; }

    IGotrueClient<User, Session> Auth { get; }

    RealtimeClient Realtime { get; }

    Task InitializeAsync();

    IPostgrestTable<T> From<T>() where T : BaseModel, new();

    Task<BaseResponse> Rpc(string procedureName, object? parameters);
}
