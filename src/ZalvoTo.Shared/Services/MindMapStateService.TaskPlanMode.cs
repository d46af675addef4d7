/*
 * Stores the Task plan change record and parses requests for extra plan steps. The record is
 * checked by ReadTaskPlanAmendment, which throws on any invalid field. SaveTaskPlanAmendmentAsync
 * writes it both to a workspace file and to the root node's metadata. The save is a
 * compare-and-swap: both copies must still equal the caller's previous JSON before the new JSON is
 * written to disk, read back and swapped into metadata. Requests for extra steps go through
 * ParseTaskPlanAdditionalWork, which turns any fault into null.
 */
using System.Text.Json;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService
{
    private static TaskPlanAmendmentState? ReadTaskPlanAmendment(string json, Guid rootId)
    {
        // A blank record means no plan change exists yet, so null is returned instead of an error.
        if (string.IsNullOrWhiteSpace(json)) return null;
        // The size cap is checked before deserializing.
        if (json.Length > 12000)
            throw new InvalidOperationException("The Task plan change record is too large.");
        var state = JsonSerializer.Deserialize<TaskPlanAmendmentState>(json, ProductionSpacePolicy.Json);
        // Any failed rule throws rather than returning null. The root id must match and both
        // hashes must be 64 characters long. Status must be requested, applied or rejected, and
        // revision 1 to 3. There may be at most 3 added ids, none empty and no duplicates.
        if (state is null || state.RootId != rootId || state.GoalHash?.Length != 64 ||
            state.MissingHash?.Length != 64 || state.Status is not ("requested" or "applied" or "rejected") ||
            state.Revision is < 1 or > 3 ||
            state.AddedNodeIds is null || state.AddedNodeIds.Count > 3 ||
            state.AddedNodeIds.Any(id => id == Guid.Empty) || state.AddedNodeIds.Distinct().Count() != state.AddedNodeIds.Count)
            throw new InvalidOperationException("The Task plan change record is invalid.");
        return state;
    }

    private async Task SaveTaskPlanAmendmentAsync(TaskPlanAmendmentState state, string? previous,
        CanvasTaskRunOwner run, CancellationToken ct)
    {
        EnsureCanvasTaskRunCurrent(ct);
        var folder = run.ProductionWorkspace ?? throw new IOException("The original Task workspace is unavailable.");
        await RequireTaskFilesWorkspaceAsync(state.RootId, ct, folder);
        var current = GetNodeClone(state.RootId) ?? throw new OperationCanceledException(ct);
        // GetValueOrDefault yields null when no record exists, so a first save passes previous as
        // null. A changed goal hash also blocks the save, which stops a plan change from applying
        // to an edited objective.
        if (current.Metadata.GetValueOrDefault(TaskPlanAmendmentKey) != previous ||
            CanvasImageBatchPolicy.Hash(ResolveBusinessAutomationInstruction(current)) != state.GoalHash)
            throw new InvalidOperationException("The Task objective or plan change record changed.");
        // The workspace copy must agree with the same previous value, so metadata and file are
        // known to match before anything is written.
        if (await ReadTaskCheckpointAsync(state.RootId, folder, TaskPlanAmendmentFile, ct) != previous)
            throw new IOException("The saved plan change differs from the Task. No request was repeated.");
        var json = JsonSerializer.Serialize(state, ProductionSpacePolicy.Json);
        // The serialized form is validated again, with the result discarded, so the
        // 12000-character cap and field rules also hold for what gets written.
        ReadTaskPlanAmendment(json, state.RootId);
        // Trailing separators are trimmed to avoid a doubled slash, and the root id uses the "N"
        // format of 32 hex digits with no hyphens.
        var reserved = $"{folder.TrimEnd('/', '\\')}/.vellelin/tasks/{state.RootId:N}";
        if (!await _bridgeService.CreateDirectoryAsync(reserved, ct))
            throw new IOException("Could not save the Task plan change.");
        // The run is checked again after the awaits so a superseded run does not write the file.
        EnsureCanvasTaskRunCurrent(ct);
        // The write counts only if reading the file back returns exactly the same string.
        if (!await _bridgeService.WriteFileAsync(reserved + "/plan-amendment.json", json, ct) ||
            await _bridgeService.ReadFileAsync(reserved + "/plan-amendment.json", ct) != json)
            throw new IOException("Task plan change verification failed. No new work was started.");
        // Metadata changes only after the file is confirmed. previous is compared once more inside
        // the mutation because the node may have changed during the awaits, and a refused mutation
        // surfaces as cancellation.
        if (!TryExecuteBoardOwnerMutation(run.Board, () =>
        {
            var live = GetNodeClone(state.RootId) ?? throw new OperationCanceledException(ct);
            if (live.Metadata.GetValueOrDefault(TaskPlanAmendmentKey) != previous)
                throw new InvalidOperationException("The Task changed while saving its plan change.");
            live.Metadata[TaskPlanAmendmentKey] = json;
            ReplaceNodeSnapshotWithoutUndo(live, false, true, true);
        })) throw new OperationCanceledException(ct);
        await CheckpointIndependentExecutionAsync(ct);
    }

    private static IReadOnlyList<TaskPlanAdditionalWork>? ParseTaskPlanAdditionalWork(string? raw)
    {
        // Null or over 24000 characters gives null. Only the first JSON object in the text is
        // used.
        if (raw is null || raw.Length > 24000) return null;
        var json = ExtractFirstJsonObject(raw);
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // The object needs a "nodes" array of 1 to 3 entries.
            if (!doc.RootElement.TryGetProperty("nodes", out var nodes) ||
                nodes.ValueKind != JsonValueKind.Array || nodes.GetArrayLength() is < 1 or > 3)
                return null;
            var parsed = new List<TaskPlanAdditionalWork>();
            foreach (var item in nodes.EnumerateArray())
            {
                // Validation is all-or-nothing: one bad item rejects the whole list.
                if (item.ValueKind != JsonValueKind.Object) return null;
                // Kind is trimmed and lowercased first, so " Create " is accepted as "create".
                var kind = ReadJsonString(item, "kind").Trim().ToLowerInvariant();
                var title = ReadJsonString(item, "title").Trim();
                var instruction = ReadJsonString(item, "instruction").Trim();
                // Title must be 3–140 and instruction 3–2000 characters after trimming. Text
                // flagged by ProjectLaunchPolicy.ContainsSecret is rejected.
                if (kind is not ("analyze" or "summarize" or "create" or "research" or "decision") ||
                    title.Length is < 3 or > 140 || instruction.Length is < 3 or > 2000 ||
                    ProjectLaunchPolicy.ContainsSecret(title) || ProjectLaunchPolicy.ContainsSecret(instruction))
                    return null;
                parsed.Add(new(kind, title, instruction));
            }
            return parsed;
        }
        catch (JsonException) { return null; }
    }

    private void MarkTaskPlanReviewNeeded(Guid rootId, CanvasTaskRunOwner run, string reason)
    {
        // A refused mutation or a missing root node leaves the error unrecorded and is not
        // reported.
        TryExecuteBoardOwnerMutation(run.Board, () =>
        {
            var node = GetNodeClone(rootId); if (node is null) return;
            node.Metadata["AutomationLastRunError"] = reason;
            ReplaceNodeSnapshotWithoutUndo(node, true, true, true);
        });
    }

}
