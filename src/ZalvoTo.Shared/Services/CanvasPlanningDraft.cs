using System;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Draft snapshot identified by RootId and Revision; timings are client-relative milliseconds, and
/// the nullable ones stay null until that first output or item happens.
/// </summary>
public sealed record CanvasPlanningDraft(
    Guid RootId,
    long Revision,
    CanvasPlanningDraftItem[] Items,
    long ElapsedMs,
    long? FirstOutputMs,
    long? FirstItemMs,
    bool Supported)
{
    /// <summary>
    /// Optional staging details; the defaults keep callers that use only the
    /// positional constructor working unchanged.
    /// </summary>
    public bool Staged { get; init; }
    /// <summary>
    /// Defaults to zero, so drafts built with only the positional constructor report no completed
    /// passes.
    /// </summary>
    public int CompletedPasses { get; init; }
    /// <summary>Client-relative time at which the first immutable Seed item was visible.</summary>
    public long? SeedReadyMs { get; init; }
}

/// <summary>
/// Durable measurement stored with the audit request. It deliberately contains
/// no prompt, source text, provider payload, credential, user identifier, or
/// mutable draft object.
/// </summary>
public sealed record CanvasPlanningTiming(
    long DurationMs,
    long? FirstOutputMs,
    long? FirstItemMs,
    int SnapshotUpdates,
    int CompleteItems,
    bool PreviewTransportObserved,
    string Outcome)
{
    /// <summary>
    /// Init-only defaults of false and zero keep timings recorded without staging valid.
    /// </summary>
    public bool Staged { get; init; }
    public int CompletedPasses { get; init; }
    /// <summary>Client-relative time for the durable Seed barrier.</summary>
    public long? SeedReadyMs { get; init; }
}
