/*
 * Turns a loosely shaped collection-state JSON value into one of five normalized states and a
 * short label, with Korean or English text. IsConfirmedEmpty uses the normalized state so that an
 * empty list is reported as empty only when the collection says it is ready.
 */
using System.Text.Json;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// User-facing state for the shared document collection.
/// Users should see collection initialization, not a failed shared-document list.
/// </summary>
public static class KnowledgeCollectionPresentation
{
    /// <summary>
    /// Accepts a bare string, or an object whose first string-valued property among state,
    /// dataState and status supplies the value. Any other kind maps to "unknown". Example:
    /// {"status":" Migrating "} trims and lowercases to "migrating", which maps to "initializing".
    /// A non-string "state" is skipped in favour of the next name.
    /// </summary>
    public static string State(JsonElement value)
    {
        string? state = null;
        if (value.ValueKind == JsonValueKind.String)
        {
            state = value.GetString();
        }
        else if (value.ValueKind == JsonValueKind.Object)
        {
            foreach (var name in new[] { "state", "dataState", "status" })
            {
                if (value.TryGetProperty(name, out var candidate) &&
                    candidate.ValueKind == JsonValueKind.String)
                {
                    state = candidate.GetString();
                    break;
                }
            }
        }
        return state?.Trim().ToLowerInvariant() switch
        {
            "ready" => "ready",
            "partial" => "partial",
            "pending" or "initializing" or "migrating" => "initializing",
            "error" or "failed" or "unavailable" => "unavailable",
            _ => "unknown"
        };
    }

    /// <summary>
    /// Every flag must agree. A loaded, non-stale, error-free list with 0 items still returns false
    /// while the source reports "initializing".
    /// </summary>
    public static bool IsConfirmedEmpty(JsonElement source, int itemCount,
        bool loaded, bool loading, bool stale, bool hasError) =>
        loaded && !loading && !stale && !hasError && itemCount == 0 &&
        State(source) == "ready";

    /// <summary>
    /// "ready" and any unrecognized value return an empty label. When ko is true, the Korean
    /// strings are returned.
    /// </summary>
    public static string Label(string state, bool ko) => state switch
    {
        "initializing" => ko ? "자료 준비 중" : "Preparing collection",
        "partial" => ko ? "일부 자료 준비됨" : "Partial collection",
        "unavailable" => ko ? "자료 연결 지연" : "Collection delayed",
        "unknown" => ko ? "자료 상태 확인 중" : "Checking collection",
        _ => string.Empty
    };
}
