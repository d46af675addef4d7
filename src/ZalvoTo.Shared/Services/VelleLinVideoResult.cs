using System.Text.Json;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Result is kept as a raw JsonElement, so callers must check its ValueKind before reading it.
/// </summary>
public sealed record VelleLinVideoResult(string Status, JsonElement Result)
{
    /// <summary>The service has not confirmed a finished video for the request.</summary>
    public bool IsUnconfirmed => Status != "completed";
}
