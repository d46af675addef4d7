// Stand-in for the Supabase client library and its hosted backend (the client packages are not
// served here): the notice a change handler gets when a listened-to row changes.
namespace Supabase.Realtime.Models;

public class PostgresChangesResponse;
