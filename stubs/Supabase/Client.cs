// Stand-in for the Supabase client library and its hosted backend (the client packages are not
// served here): the client. Every Client made with the same project URL talks to the same
// in-memory backend, so they share accounts, tables and realtime channels.
using Supabase.Backend;
using Supabase.Gotrue;
using Supabase.Gotrue.Interfaces;
using Supabase.Interfaces;
using Supabase.Postgrest;
using Supabase.Postgrest.Interfaces;
using Supabase.Postgrest.Models;
using Supabase.Postgrest.Responses;
using Supabase.Realtime;

namespace Supabase;

public class Client : ISupabaseClient
{
    private readonly HostedBackend _backend;
    private readonly GotrueClient _auth;

    public Client(string supabaseUrl, string? supabaseKey, SupabaseOptions? options = null)
    {
        if (!Uri.TryCreate(supabaseUrl, UriKind.Absolute, out _))
        {
            throw new ArgumentException("An absolute Supabase project URL is required.", nameof(supabaseUrl));
        }

        BackendUrl = supabaseUrl.TrimEnd('/');
        _backend = HostedBackend.For(BackendUrl);
        _auth = new GotrueClient(_backend.Auth, options?.SessionHandler, BackendUrl);
        Realtime = new RealtimeClient(_backend);
    }

    public string BackendUrl { get; }

    public IGotrueClient<User, Session> Auth => _auth;

    public RealtimeClient Realtime { get; }

    public Task InitializeAsync()
    {
        _auth.LoadPersistedSession();
        return Task.CompletedTask;
    }

    public IPostgrestTable<T> From<T>() where T : BaseModel, new()
        => new PostgrestTable<T>(_backend, () => _auth.CurrentSession?.AccessToken);

    /// <summary>Runs one of the backend's SQL functions (BoardFunctions) once the token passes.</summary>
    public Task<BaseResponse> Rpc(string procedureName, object? parameters) => HostedBackend.Completed(() =>
    {
        var accessToken = _auth.CurrentSession?.AccessToken;
        _backend.Authorize(accessToken);
        return new BaseResponse { Content = BoardFunctions.Call(_backend, procedureName, parameters, accessToken) };
    });
}
