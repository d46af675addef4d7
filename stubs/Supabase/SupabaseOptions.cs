// Stand-in for the Supabase client library and its hosted backend (the client packages are not
// served here): the client's options.
using Supabase.Gotrue;
using Supabase.Gotrue.Interfaces;

namespace Supabase;

public class SupabaseOptions
{
    /// <summary>Where the auth client saves, loads and destroys its session.</summary>
    public IGotrueSessionPersistence<Session>? SessionHandler { get; set; }
}
