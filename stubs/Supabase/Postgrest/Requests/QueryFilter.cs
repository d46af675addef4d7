// Stand-in for the Supabase client library and its hosted backend (the client packages are not
// served here): one column filter of a data request or a realtime subscription ("user_id=eq.x").
using Newtonsoft.Json.Linq;
using Supabase.Backend;
using static Supabase.Postgrest.Constants;

namespace Supabase.Postgrest.Requests;

public sealed class QueryFilter
{
    private readonly string _column;
    private readonly Operator _operator;
    private readonly string? _criterion;

    internal QueryFilter(string column, Operator op, object? criterion)
    {
        _column = column;
        _operator = op;
        _criterion = RowMapper.Text(criterion);
    }

    /// <summary>Reads the text form "column=eq.value".</summary>
    internal static QueryFilter Parse(string filter)
    {
        var parts = filter.Split('=', 2);
        if (parts.Length != 2 || !parts[1].StartsWith("eq.", StringComparison.Ordinal))
        {
            throw new NotSupportedException($"Filter '{filter}' is not supported; use column=eq.value.");
        }

        return new QueryFilter(parts[0], Operator.Equals, parts[1]["eq.".Length..]);
    }

    internal bool Matches(JObject row) => _operator switch
    {
        Operator.Equals => row.TryGetValue(_column, out var value) && RowMapper.TextEquals(value, _criterion),
        _ => false
    };
}
