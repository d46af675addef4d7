using ZalvoTo.Core;

namespace ZalvoTo.Shared.Services;

/// <summary>One schedule time choice: the UTC value and its display label.</summary>
public sealed record ScheduleTimeChoice(string Utc, string Label);
