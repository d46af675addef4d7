// Stand-in for the Supabase client library and its hosted backend (the client packages are not
// served here): a data request on one table, built step by step and then run.
using System.Linq.Expressions;
using Supabase.Postgrest.Models;
using Supabase.Postgrest.Responses;
using static Supabase.Postgrest.Constants;

namespace Supabase.Postgrest.Interfaces;

public interface IPostgrestTable<T> where T : BaseModel, new()
{
    IPostgrestTable<T> Where(Expression<Func<T, bool>> predicate);

    IPostgrestTable<T> Filter(string columnName, Operator op, object? criterion);

    IPostgrestTable<T> Order(Expression<Func<T, object>> column, Ordering ordering);

    IPostgrestTable<T> Limit(int limit);

    /// <summary>Comma-separated column names, or "*".</summary>
    IPostgrestTable<T> Select(string columns);

    IPostgrestTable<T> Set(Expression<Func<T, object>> column, object? value);

    Task<ModeledResponse<T>> Get(CancellationToken cancellationToken = default);

    /// <summary>The one matching row; no row or several raise a PostgrestException (406).</summary>
    Task<T?> Single();

    Task<ModeledResponse<T>> Insert(T model);

    Task<ModeledResponse<T>> Upsert(T model);

    Task<ModeledResponse<T>> Upsert(ICollection<T> models);

    Task<ModeledResponse<T>> Update();

    Task Delete();
}
