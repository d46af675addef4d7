// Stand-in for the Supabase client library and its hosted backend (the client packages are not
// served here): runs data requests on the in-memory tables of the backend. Filters, order, limit
// and column choice apply to the stored rows; writes change them and tell realtime channels.
using System.Linq.Expressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Supabase.Backend;
using Supabase.Postgrest.Exceptions;
using Supabase.Postgrest.Interfaces;
using Supabase.Postgrest.Models;
using Supabase.Postgrest.Requests;
using Supabase.Postgrest.Responses;
using static Supabase.Postgrest.Constants;

namespace Supabase.Postgrest;

internal sealed class PostgrestTable<T>(HostedBackend backend, Func<string?> accessToken) : IPostgrestTable<T>
    where T : BaseModel, new()
{
    private readonly string _table = RowMapper.TableName(typeof(T));
    private readonly List<Func<T, bool>> _predicates = new();
    private readonly List<QueryFilter> _filters = new();
    private readonly List<(string Column, Ordering Ordering)> _orderings = new();
    private readonly List<(string Column, JToken Value)> _sets = new();
    private int? _limit;
    private string[]? _columns;

    public IPostgrestTable<T> Where(Expression<Func<T, bool>> predicate)
    {
        // Any predicate is compiled here and run in memory against each stored row after it is
        // turned back into a model. The client library instead translates the expression into
        // filters that are sent with the request.
        _predicates.Add(predicate.Compile());
        return this;
    }

    public IPostgrestTable<T> Filter(string columnName, Operator op, object? criterion)
    {
        _filters.Add(new QueryFilter(columnName, op, criterion));
        return this;
    }

    public IPostgrestTable<T> Order(Expression<Func<T, object>> column, Ordering ordering)
    {
        _orderings.Add((RowMapper.ColumnOf(column), ordering));
        return this;
    }

    public IPostgrestTable<T> Limit(int limit)
    {
        _limit = limit;
        return this;
    }

    public IPostgrestTable<T> Select(string columns)
    {
        var names = columns.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // When rows are trimmed, these names are matched exactly against stored column names.
        // PostgREST also accepts renames such as alias:column, casts and embedded related tables
        // in this list. Entries like those match no column here and are dropped.
        _columns = names.Contains("*") ? null : names;
        return this;
    }

    public IPostgrestTable<T> Set(Expression<Func<T, object>> column, object? value)
    {
        _sets.Add((RowMapper.ColumnOf(column), value is null ? JValue.CreateNull() : JToken.FromObject(value, RowMapper.Serializer)));
        return this;
    }

    public Task<ModeledResponse<T>> Get(CancellationToken cancellationToken = default) => HostedBackend.Completed(() =>
    {
        cancellationToken.ThrowIfCancellationRequested();
        backend.Authorize(accessToken());
        IEnumerable<JObject> rows = backend.Read(_table).Where(Matches);
        IOrderedEnumerable<JObject>? ordered = null;
        foreach (var (column, ordering) in _orderings)
        {
            var comparer = Comparer<JToken?>.Create(RowMapper.Compare);
            ordered = ordering == Ordering.Descending
                ? ordered?.ThenByDescending(row => row[column], comparer) ?? rows.OrderByDescending(row => row[column], comparer)
                : ordered?.ThenBy(row => row[column], comparer) ?? rows.OrderBy(row => row[column], comparer);
        }

        rows = ordered ?? rows;
        if (_limit is { } limit) rows = rows.Take(limit);
        if (_columns is { } columns)
        {
            rows = rows.Select(row => new JObject(row.Properties().Where(property => columns.Contains(property.Name))));
        }

        return Respond(rows.ToList());
    });

    public async Task<T?> Single()
    {
        var response = await Get();
        if (response.Models.Count != 1)
        {
            throw new PostgrestException("JSON object requested, multiple (or no) rows returned")
            {
                StatusCode = 406,
                Content = new JObject
                {
                    ["code"] = "PGRST116",
                    ["details"] = $"The result contains {response.Models.Count} rows",
                    ["message"] = "JSON object requested, multiple (or no) rows returned"
                }.ToString(Formatting.None)
            };
        }

        return response.Models[0];
    }

    public Task<ModeledResponse<T>> Insert(T model) => HostedBackend.Completed(() =>
    {
        backend.Authorize(accessToken());
        var row = RowMapper.ToRow(model);
        var written = backend.Write(_table, rows =>
        {
            FillGeneratedKeys(row, rows);
            if (KeyColumns().Count > 0 && rows.Any(existing => SameKey(existing, row)))
            {
                throw new PostgrestException($"duplicate key value violates unique constraint \"{_table}_pkey\"")
                {
                    StatusCode = 409,
                    Content = new JObject { ["code"] = "23505", ["message"] = $"duplicate key value violates unique constraint \"{_table}_pkey\"" }.ToString(Formatting.None)
                };
            }

            rows.Add(row);
            return [row];
        });
        return Respond(written);
    });

    public Task<ModeledResponse<T>> Upsert(T model) => Upsert([model]);

    /// <summary>A row whose primary key is already stored replaces that row's columns; others are added.</summary>
    public Task<ModeledResponse<T>> Upsert(ICollection<T> models) => HostedBackend.Completed(() =>
    {
        backend.Authorize(accessToken());
        var incoming = models.Select(model => RowMapper.ToRow(model)).ToList();
        var written = backend.Write(_table, rows =>
        {
            var result = new List<JObject>();
            foreach (var row in incoming)
            {
                FillGeneratedKeys(row, rows);
                var existing = KeyColumns().Count > 0 ? rows.FirstOrDefault(candidate => SameKey(candidate, row)) : null;
                if (existing is null)
                {
                    rows.Add(row);
                    result.Add(row);
                    continue;
                }

                existing.Merge(row, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace, MergeNullValueHandling = MergeNullValueHandling.Merge });
                result.Add(existing);
            }

            return result;
        });
        return Respond(written);
    });

    public Task<ModeledResponse<T>> Update() => HostedBackend.Completed(() =>
    {
        backend.Authorize(accessToken());
        var written = backend.Write(_table, rows =>
        {
            var matched = rows.Where(Matches).ToList();
            foreach (var row in matched)
            {
                foreach (var (column, value) in _sets)
                {
                    row[column] = value.DeepClone();
                }
            }

            return matched;
        });
        return Respond(written);
    });

    public Task Delete() => HostedBackend.Completed(() =>
    {
        backend.Authorize(accessToken());
        return backend.Write(_table, rows =>
        {
            var matched = rows.Where(Matches).ToList();
            rows.RemoveAll(matched.Contains);
            return matched;
        });
    });

    private bool Matches(JObject row)
    {
        if (!_filters.All(filter => filter.Matches(row))) return false;
        if (_predicates.Count == 0) return true;
        var model = RowMapper.ToModel<T>(row);
        return _predicates.All(predicate => predicate(model));
    }

    private static ModeledResponse<T> Respond(List<JObject> rows) => new()
    {
        Models = rows.Select(RowMapper.ToModel<T>).ToList(),
        Content = new JArray(rows).ToString(Formatting.None)
    };

    private static List<(string Column, System.Reflection.PropertyInfo Property, Attributes.PrimaryKeyAttribute Key)> KeyColumns()
        => RowMapper.PrimaryKeys(typeof(T));

    private static bool SameKey(JObject left, JObject right)
        => KeyColumns().All(key => RowMapper.Compare(left[key.Column], right[key.Column]) == 0 &&
                                   left[key.Column] is { Type: not JTokenType.Null });

    /// <summary>Fills a database-generated key left at its default: a new id, or the next number.</summary>
    private static void FillGeneratedKeys(JObject row, List<JObject> rows)
    {
        foreach (var (column, property, key) in KeyColumns())
        {
            if (!key.DatabaseGenerated) continue;
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            var value = row[column];
            if (type == typeof(Guid) && (value is null || value.Type == JTokenType.Null || RowMapper.TextEquals(value, Guid.Empty.ToString())))
            {
                row[column] = Guid.NewGuid();
            }
            else if ((type == typeof(int) || type == typeof(long)) && (value is null || value.Type == JTokenType.Null || value.Value<long>() == 0))
            {
                // The new number is one above the largest integer stored, so after the top row is
                // deleted its number can be handed out again. A Postgres identity or serial column
                // draws from a sequence and does not reuse a number once it has been given out.
                row[column] = rows.Select(existing => existing[column]?.Type == JTokenType.Integer ? existing[column]!.Value<long>() : 0).DefaultIfEmpty(0).Max() + 1;
            }
        }
    }
}
