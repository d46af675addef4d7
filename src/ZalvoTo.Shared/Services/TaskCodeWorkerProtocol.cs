/*
 * Defines the request, approval and result shapes exchanged with a code worker, plus a policy that
 * checks a returned result against the request that produced it. Verify throws IOException on the
 * first failed group of checks. It first matches the result's backend and identifiers to the
 * request. It then checks that status, success flag, response size, numeric values and list counts
 * stay within fixed bounds.
 */
using ZalvoTo.Core.Interfaces;
using System.Text;

namespace ZalvoTo.Shared.Services;

public sealed record TaskCodeWorkerRequest(int Schema, string Id, string RootId, string StepId, string RunId,
    string Backend, string Model, string Directory, string Prompt, decimal MaxUsd, int MaxTurns,
    string Kind);
public sealed record TaskCodeWorkerApproval(string Id, string Status, string Token);
public sealed class TaskCodeWorkerResult
{
    public bool Success { get; set; }
    public string Backend { get; set; } = "";
    public string Id { get; set; } = "";
    public string RootId { get; set; } = "";
    public string StepId { get; set; } = "";
    public string RunId { get; set; } = "";
    /// <summary>
    /// The default "uncertain" is one of the statuses Verify accepts, and it agrees with the
    /// default Success of false.
    /// </summary>
    public string Status { get; set; } = "uncertain";
    public decimal? TotalCostUsd { get; set; }
    public long? InputTokens { get; set; }
    public long? OutputTokens { get; set; }
    public string FinalResponse { get; set; } = "";
    public string Error { get; set; } = "";
    public string SessionId { get; set; } = "";
    public string StartedAtUtc { get; set; } = "";
    public string CompletedAtUtc { get; set; } = "";
    public List<BridgeCodexChangedFile> ChangedFiles { get; set; } = [];
    public List<BridgeCodexCommandLog> CommandLogs { get; set; } = [];
    public List<BridgeCodexApprovalEvent> ApprovalEvents { get; set; } = [];
    public List<BridgeCodexToolEvent> ToolEvents { get; set; } = [];
    public BridgeCodexProgress? Progress { get; set; }
    public int RawEventCount { get; set; }
}
public static class TaskCodeWorkerPolicy
{
    public const string AttemptKey = "TaskCodeWorkerAttemptV1", ReceiptKey = "TaskCodeWorkerReceiptV1";
    /// <summary>
    /// The "N" format writes the Guid as 32 hex digits with no hyphens or braces, so the name holds
    /// only file-safe characters.
    /// </summary>
    public static string AttemptFile(Guid step) => $"code-worker-attempt-{step:N}.json";
    public static void Verify(TaskCodeWorkerRequest q, TaskCodeWorkerResult r)
    {
        // Identity check: a result with a null Progress yields a null ProgressId, which fails the
        // match for any non-null request Id.
        if (r.Backend != "claude-agent-sdk" ||
            r.Id != q.Id || r.RootId != q.RootId || r.StepId != q.StepId || r.RunId != q.RunId || r.Progress?.ProgressId != q.Id)
            throw new IOException("The worker returned another request's result. No result was attached.");
        // Success must be true exactly when Status is "completed". FinalResponse is measured in
        // UTF-8 bytes, so 40,000 three-byte characters (120,000 bytes) exceed the 98,304 limit.
        // Lifted comparisons on null cost or token counts are false, so missing values pass. Each
        // of the four lists may hold at most 400 entries.
        if (r.Status is not "completed" and not "failed" and not "uncertain" and not "cancelled" and not "budget-exceeded" and not "turn-limit" ||
            r.Success != (r.Status == "completed") ||
            Encoding.UTF8.GetByteCount(r.FinalResponse) > 98_304 ||
            r.Success && string.IsNullOrWhiteSpace(r.FinalResponse) ||
            r.TotalCostUsd < 0 || r.InputTokens < 0 || r.OutputTokens < 0 || r.SessionId.Length > 200 ||
            r.ChangedFiles.Count > 400 || r.CommandLogs.Count > 400 || r.ToolEvents.Count > 400 || r.ApprovalEvents.Count > 400)
            throw new IOException("The worker result is incomplete or outside its bounds. Inspect saved changes before continuing.");
    }
}
