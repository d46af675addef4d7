// Stand-in for the Supabase client library and its hosted backend (the client packages are not
// served here): the query enums (callers import them with `using static`).
namespace Supabase.Postgrest;

public static class Constants
{
    public enum Operator
    {
        Equals
    }

    public enum Ordering
    {
        Ascending,
        Descending
    }
}
