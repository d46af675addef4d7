// Stand-in for the Supabase client library and its hosted backend (the client packages are not
// served here): what a data request answers.
using Supabase.Postgrest.Models;

namespace Supabase.Postgrest.Responses;

public class BaseResponse
{
    /// <summary>The response body as JSON text; empty when the call answers nothing.</summary>
    public string? Content { get; init; }
}

public class ModeledResponse<T> : BaseResponse where T : BaseModel
{
    public List<T> Models { get; init; } = new();
}
