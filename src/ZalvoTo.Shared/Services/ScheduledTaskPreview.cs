using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// What the owner reviews before a one-time schedule is saved: the frozen goal, project folder,
/// due time, models and project memory. The token confirms it once, until ExpiresAt.
/// </summary>
public sealed record ScheduledTaskPreview(
    string Token,
    string Goal,
    string Workspace,
    DateTimeOffset DueAt,
    string TimeZoneLabel,
    int ReferenceCount,
    TaskAiRunModels Models,
    TaskProjectMemorySnapshot Memory,
    DateTimeOffset ExpiresAt);

/// <summary>
/// What the owner reviews before a waiting schedule is started now instead of at its time.
/// </summary>
public sealed record ScheduledStartReview(
    string Token,
    Guid RootId,
    string Goal,
    string Workspace,
    DateTimeOffset DueAt,
    TaskAiRunModels Models,
    TaskProjectMemorySnapshot? Memory,
    DateTimeOffset ExpiresAt);
