using System.Text.Json;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Rules for one-time scheduled text Tasks: when a time may be chosen, how long a due start may
/// wait for a slot, how the saved schedule and its index are checked, and the hashes that tie a
/// canvas root and the index to one confirmed grant.
/// </summary>
public static class ScheduledTaskPolicy
{
    /// <summary>A time must be at least this far ahead when it is reviewed and confirmed.</summary>
    private static readonly TimeSpan MinimumLead = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan MaximumLead = TimeSpan.FromDays(7);
    private const int MaxTimeZoneLabelLength = 120;
    private const int MaxReasonLength = 1_600;
    private const int MaxIndexItems = 32;

    /// <summary>A due start that finds no free slot within this window is held for review.</summary>
    public static readonly TimeSpan QueueWindow = TimeSpan.FromMinutes(10);

    /// <summary>
    /// The wake-up loop ticks every five seconds; a longer silence after the due time means the
    /// app was paused or restarted, and the start is held for review instead of caught up.
    /// </summary>
    public static readonly TimeSpan MaxPulseGap = TimeSpan.FromSeconds(30);

    private static readonly string[] States = { "scheduled", "needs-review", "claimed", "cancelled" };

    /// <summary>A schedule still waits to start: scheduled, or held for the owner's review.</summary>
    public static bool Pending(ScheduledTaskState? schedule) =>
        schedule?.State is "scheduled" or "needs-review";

    /// <summary>Refuses a due time outside 10 seconds to 7 days from now, or a blank time label.</summary>
    public static void ValidateDue(DateTimeOffset now, DateTimeOffset dueAt, string? timeZoneLabel)
    {
        if (dueAt < now + MinimumLead || dueAt > now + MaximumLead)
            throw new InvalidOperationException("Choose a time 10 seconds to 7 days ahead. Nothing was scheduled.");
        if (string.IsNullOrWhiteSpace(timeZoneLabel) || timeZoneLabel.Length > MaxTimeZoneLabelLength)
            throw new InvalidOperationException("The chosen time has no readable time zone. Nothing was scheduled.");
    }

    /// <summary>Checks a schedule before it is saved; any inconsistency throws.</summary>
    public static void Validate(ScheduledTaskState state)
    {
        if (!IsValid(state))
            throw new InvalidOperationException("The one-time schedule is invalid. Nothing was scheduled.");
    }

    /// <summary>
    /// Checks a schedule read back with its record: the state itself and the root's pointer to
    /// this very grant. Failures throw IOException so nothing is restarted from it.
    /// </summary>
    public static void ValidateRecord(IndependentTaskRecord record, NodeModel root)
    {
        if (record.Schedule is not { } schedule || !IsValid(schedule) ||
            root.Metadata.GetValueOrDefault("ScheduledIndependentTextV1") != GrantHash(schedule.Grant))
        {
            throw new IOException("The saved one-time schedule does not match its Task. It was not armed.");
        }
    }

    public static string GrantHash(ScheduledTaskGrant grant) =>
        CanvasImageBatchPolicy.Hash(JsonSerializer.Serialize(grant, ProductionSpacePolicy.Json));

    /// <summary>
    /// Hashes what the schedule was confirmed for: identity, goal, models, references and grant.
    /// The state, claim and reason are left out, so claiming or holding keeps the fingerprint.
    /// </summary>
    public static string Fingerprint(IndependentTaskRecord record) =>
        CanvasImageBatchPolicy.Hash(JsonSerializer.Serialize(new
        {
            record.RootId,
            record.ExecutionId,
            record.OriginBoardId,
            record.WorkspaceToken,
            record.Goal,
            record.Models,
            record.ReferenceIds,
            Grant = record.Schedule?.Grant
        }, ProductionSpacePolicy.Json));

    /// <summary>
    /// Reads the project's schedule index. A missing file is an empty index for this workspace;
    /// anything unreadable, for another workspace or inconsistent throws IOException.
    /// </summary>
    public static ScheduledTaskIndex ReadIndex(string? raw, string workspaceToken)
    {
        if (raw == null)
            return new ScheduledTaskIndex { WorkspaceToken = workspaceToken };

        ScheduledTaskIndex? index;
        try
        {
            index = JsonSerializer.Deserialize<ScheduledTaskIndex>(raw, ProductionSpacePolicy.Json);
        }
        catch (JsonException)
        {
            index = null;
        }

        if (index == null || index.Version != 1 || index.Revision < 0 ||
            index.WorkspaceToken != workspaceToken || index.Items == null ||
            index.Items.Count > MaxIndexItems ||
            index.Items.Any(item => item == null || item.RootId == Guid.Empty ||
                item.ExecutionId == Guid.Empty || item.Fingerprint?.Length != 64) ||
            index.Items.Select(item => item.RootId).Distinct().Count() != index.Items.Count)
        {
            throw new IOException("The schedule list is unreadable or belongs to another project. It was not replaced.");
        }

        return index;
    }

    /// <summary>
    /// The boundary a scheduled run works within: it runs once from its saved record, with the
    /// goal frozen at confirmation.
    /// </summary>
    public static string ReadRecordBasedFile(string goal) =>
        "This run was scheduled in advance and started from its saved record. Work only from the objective frozen at confirmation below and the references saved with it; nothing on the canvas changes it.\nObjective:\n" +
        (goal ?? string.Empty);

    private static bool IsValid(ScheduledTaskState? state)
    {
        var grant = state?.Grant;
        if (state == null || grant == null || grant.Id == Guid.Empty || grant.ApprovedAt == default ||
            grant.DueAt < grant.ApprovedAt + MinimumLead || grant.DueAt > grant.ApprovedAt + MaximumLead ||
            grant.StartBy != grant.DueAt + QueueWindow ||
            string.IsNullOrWhiteSpace(grant.TimeZoneLabel) || grant.TimeZoneLabel.Length > MaxTimeZoneLabelLength ||
            !States.Contains(state.State) || (state.Reason?.Length ?? 0) > MaxReasonLength)
        {
            return false;
        }

        // Only a claimed start carries a claim id and time.
        var claimed = state.ClaimId != Guid.Empty && state.ClaimedAt != null;
        return state.State == "claimed" ? claimed : state.ClaimId == Guid.Empty && state.ClaimedAt == null;
    }
}
