/*
 * Records for an approved scheduled task: when it is due and when it must start by, plus its
 * current state, claim and reason.
 */
using System;
using System.Text.Json.Serialization;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Unknown JSON properties make deserialization throw instead of being ignored.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ScheduledTaskGrant(Guid Id, DateTimeOffset ApprovedAt, DateTimeOffset DueAt,
                                        DateTimeOffset StartBy, string TimeZoneLabel);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ScheduledTaskState(ScheduledTaskGrant Grant, string State, Guid ClaimId,
                                        DateTimeOffset? ClaimedAt, string Reason);
