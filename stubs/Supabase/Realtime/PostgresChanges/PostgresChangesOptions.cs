// Stand-in for the Supabase client library and its hosted backend (the client packages are not
// served here): which table changes a realtime channel listens to.
using Supabase.Postgrest.Requests;

namespace Supabase.Realtime.PostgresChanges;

public class PostgresChangesOptions(string schema, string table, PostgresChangesOptions.ListenType eventType, string? filter = null)
{
    public enum ListenType
    {
        All
    }

    internal string Schema { get; } = schema;

    internal string Table { get; } = table;

    internal ListenType EventType { get; } = eventType;

    internal QueryFilter? Filter { get; } = filter is null ? null : QueryFilter.Parse(filter);
}
