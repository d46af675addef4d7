using System.Text.Json;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService
{
    /// <summary>
    /// The goal review a Task's output step is asked for when its completion record requires one
    /// (with the host-observed workflow of a creative Task), and the nonce its marker line must
    /// carry; ("", "") for any other step.
    /// </summary>
    private (string Prompt, string Nonce) TaskGoalReviewRequest(NodeModel node, string kind)
    {
        if (kind != "output" || GetTaskCompletion(TaskRootFor(node)) is not { GoalReviewRequired: true } completion) return ("", "");
        var nonce = Guid.NewGuid().ToString("N");
        var observation = BuildCreativeFinalWorkflowEvidence(node);
        return ("\n\n" + observation + TaskGoalReview.Prompt(completion.Goal, nonce, observation.Length > 0), nonce);
    }

    /// <summary>
    /// Keeps the review on the answer's last marker line that carries this nonce as the Task's goal
    /// review, bound to the output recorded from that answer; an answer without one stays unreviewed.
    /// </summary>
    private async Task RecordTaskGoalReviewAsync(NodeModel output, string answer, string nonce, CancellationToken ct)
    {
        var text = GetNodeClone(output.Id)?.Metadata.GetValueOrDefault(BusinessAutomationNodeKeys.LastOutput) ?? "";
        var line = answer.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.StartsWith(TaskGoalReview.Marker, StringComparison.Ordinal) && l.EndsWith("-->", StringComparison.Ordinal));
        JsonElement review;
        try { review = JsonSerializer.Deserialize<JsonElement>(line is null ? "null" : line[TaskGoalReview.Marker.Length..^3]); }
        catch (JsonException) { return; }
        string Text(string name) => review.ValueKind == JsonValueKind.Object && review.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
        if (Text("nonce") != nonce || await LoadTaskCompletionAsync(TaskRootFor(output), ct) is not { } completion) return;
        completion.GoalReview = new TaskGoalReviewState
        {
            Status = Text("status"), Summary = ProductionSpacePolicy.Clip(Text("summary"), 1199), Evidence = ProductionSpacePolicy.Clip(Text("evidence"), 1199),
            Missing = review.TryGetProperty("missing", out var missing) && missing.ValueKind == JsonValueKind.Array
                ? missing.EnumerateArray().Select(item => item.ValueKind == JsonValueKind.String ? item.GetString()!.Trim() : "").Where(item => item.Length > 0).Take(16).Select(item => ProductionSpacePolicy.Clip(item, 499)).ToList()
                : [],
            OutputStepId = output.Id, OutputHash = CanvasImageBatchPolicy.Hash(text), CheckedAt = DateTimeOffset.UtcNow
        };
        // A review the record refuses (a pass without evidence, missing results without items) is not kept.
        try { await SaveTaskCompletionAsync(completion, ct); }
        catch (InvalidOperationException ex) { await LogToConsole("[CanvasTask] The goal review was not recorded: " + ex.Message); return; }
        // An output that misses requested results is partly finished: the partial step the
        // completion path's goal review (ReviewOriginalGoalBeforeCompletionAsync) acts on.
        if (completion.GoalReview.Status == "missing" && GetNodeClone(output.Id) is { } partial)
        {
            partial.Metadata[BusinessAutomationNodeKeys.LastRunIsPartial] = "true";
            ReplaceNodeSnapshotWithoutUndo(partial, true, true, true);
        }
    }

    /// <summary>A step's answer without goal review marker lines: the result as shown and handed on.</summary>
    private static string WithoutGoalReviewLine(string text) =>
        text.Contains(TaskGoalReview.Marker, StringComparison.Ordinal)
            ? string.Join('\n', text.Split('\n').Where(l => !l.TrimStart().StartsWith(TaskGoalReview.Marker, StringComparison.Ordinal))).TrimEnd()
            : text;
}
