namespace ZalvoTo.Shared.Services;

/// <summary>
/// A recorded business result for one Task step, with its evidence,
/// source and status.
/// </summary>
public sealed record TaskBusinessOutcomeEntry(
    string Id,
    Guid RootId,
    Guid StepId,
    string Kind,
    string Label,
    string Value,
    string Evidence,
    string Source,
    string RecordedAtUtc,
    string Status);
