/*
 * Declares the data shapes for observing a public web page: the expected URL and text fragments, a
 * readiness status, a capture result, and a schema-versioned journal record that ties an
 * observation to a root, step and scope hash.
 */
using System.Text.Json;

namespace ZalvoTo.Shared.Services;

public sealed record TaskExternalObservationScope(string Url, string TitleContains, string DescriptionContains);
public sealed class TaskPublicWebObservationStatus
{
    public bool Ready { get; set; }
    public bool EndpointConfigured { get; set; }
    public bool SignedIn { get; set; }
    public string Message { get; set; } = "";
}
/// <summary>
/// The string properties default to empty, so an unset field serializes as "" rather than null.
/// </summary>
public sealed class TaskPublicWebObservationResult
{
    public bool Cached { get; set; }
    public string Status { get; set; } = "";
    public string SnapshotUrl { get; set; } = "";
    public string ThumbnailUrl { get; set; } = "";
    public string CapturedAt { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string Error { get; set; } = "";
}
public sealed record TaskExternalObservationJournal(int Schema, Guid RootId, Guid StepId, string ScopeHash, string Url,
    string TitleContains, string DescriptionContains, string ObservedTitle, string ObservedDescription,
    string CapturedAt, string SnapshotUrl, string Status, string Source, string ReceiptHash)
{
}
