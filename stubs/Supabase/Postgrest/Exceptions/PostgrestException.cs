// Stand-in for the Supabase client library and its hosted backend (the client packages are not
// served here): a refused data request, with the HTTP status and the error body.
namespace Supabase.Postgrest.Exceptions;

public class PostgrestException(string message) : Exception(message)
{
    public int StatusCode { get; init; }

    public string? Content { get; init; }
}
