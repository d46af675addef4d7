/*
 * Validates a stored per-task record of request attempts against approved allowances, decides
 * whether a new request may start, and renders a Markdown usage report. Read parses the JSON and
 * rejects any record that breaks the format, grant-history or attempt-field rules. Denial then
 * checks the returned state for unconfirmed attempts, an exhausted count or a passed deadline, and
 * returns a pause code. Message and Label turn codes and statuses into the text that Report
 * writes. Denial and Report index Grants[^1] and walk Attempts, and only a state accepted by Read
 * guarantees these lists are non-null and non-empty.
 */
using ZalvoTo.Core.Models;
namespace ZalvoTo.Shared.Services;
public static class TaskRequestUsagePolicy
{
    public const string Key = "TaskRequestUsageV1", EnabledKey = "TaskRequestAllowanceV1", File = "request-usage.json";
    /// <summary>
    /// Caps the stored attempts and every grant's cumulative RequestLimit at 256.
    /// </summary>
    public const int Capacity = 256;
    public const string Description = "Limits count actual Codex bridge request attempts, including planning, subagents, retries, images, code and checks. They are not token, tool-call, credit or dollar limits. The time window starts with the first request; requests already started may finish after it. Existing permissions still apply.";
    /// <summary>
    /// Bounds one new approval to the same per-grant range that Read enforces on stored history:
    /// 1–128 added requests and 1–120 minutes.
    /// </summary>
    public static void ValidateLimits(TaskRequestLimits value)
    {
        if (value.Requests is < 1 or > 128 || value.Minutes is < 1 or > 120) throw new InvalidOperationException("Choose 1–128 requests and 1–120 minutes.");
    }
    public static TaskRequestUsageState Read(string json, Guid root)
    {
        // The length cap applies before deserializing, so an oversized record is rejected without
        // being parsed.
        if (string.IsNullOrWhiteSpace(json) || json.Length > 260_000) throw new InvalidOperationException("The request allowance record is missing or too large. No new request was sent.");
        var state = global::System.Text.Json.JsonSerializer.Deserialize<TaskRequestUsageState>(json, ProductionSpacePolicy.Json) ?? throw new InvalidOperationException("The request allowance record is unreadable.");
        // Guid.Empty is rejected as a root even when the record matches it. Both hashes must be
        // exactly 64 lowercase hex characters. Attempt ids must be unique. PauseReason must be
        // empty or one of the codes that Message handles.
        if (state.Version != 1 || state.RootId != root || root == Guid.Empty || state.Revision is < 1 or > 2_000_000 || state.GoalHash is null || !global::System.Text.RegularExpressions.Regex.IsMatch(state.GoalHash, "^[a-f0-9]{64}$") || state.WorkspaceToken is null || !global::System.Text.RegularExpressions.Regex.IsMatch(state.WorkspaceToken, "^[a-f0-9]{64}$") || state.Grants is null || state.Grants.Count is < 1 or > 32 || state.Attempts is null || state.Attempts.Count > Capacity || state.Attempts.Any(a => a is null) || state.Attempts.Select(a => a.Id).Distinct().Count() != state.Attempts.Count || state.PauseReason is not ("" or "request_limit" or "time_limit" or "unconfirmed_request" or "provider_changed" or "independent_image_limit")) throw new InvalidOperationException("The request allowance has an unsupported format.");
        // Holds the previous grant's cumulative limit, starting from zero.
        int previous = 0;
        foreach (var g in state.Grants)
        {
            // RequestLimit is a running total that must strictly increase. Each grant may add
            // 1–128 requests, counted above the larger of the previous limit and its StartCount.
            // For example, with a previous limit of 10 and a StartCount of 12, a limit of 20 adds
            // 8 and passes, while a limit of 12 adds 0 and fails.
            if (g == null || g.Id == Guid.Empty || g.RequestLimit is < 1 or > Capacity || g.StartCount is < 0 || g.StartCount > state.Attempts.Count || g.RequestLimit <= previous || g.RequestLimit - Math.Max(previous, g.StartCount) is < 1 or > 128 || g.Minutes is < 1 or > 120) throw new InvalidOperationException("Invalid request allowance history.");
            previous = g.RequestLimit;
        }
        if (state.Grants.Select(g => g.Id).Distinct().Count() != state.Grants.Count || state.Grants.Any(g => g.ApprovedAt == default)) throw new InvalidOperationException("Invalid allowance approvals.");
        // After the loop, previous holds the last grant's limit, which is the total number of
        // attempts approved.
        if (state.Attempts.Count > previous) throw new InvalidOperationException("The recorded requests exceed their approval.");
        // Attempts marked response or failed must be settled, and no attempt may settle before it
        // started. Reserved or uncertain attempts may stay unsettled. Null token and cost values
        // pass these range checks.
        foreach (var r in state.Attempts)
            if (r.Id == Guid.Empty || r.RunId == Guid.Empty || r.Kind is null || r.Kind.Length > 80 || r.Model is null || r.Model.Length > 160 || r.Mode is not ("text" or "image") || r.Status is not ("reserved" or "response" or "failed" or "uncertain") || r.StartedAt == default || r.DurationMs is < 0 or > 604_800_000 || (r.SettledAt is { } settled && settled < r.StartedAt) || (r.Status is "response" or "failed" && r.SettledAt is null) || r.InputTokens is < 0 or > 1_000_000_000_000 || r.OutputTokens is < 0 or > 1_000_000_000_000 || r.CachedInputTokens is < 0 or > 1_000_000_000_000 || r.CachedInputTokens > r.InputTokens || r.CostUsd is < 0 or > 1_000_000) throw new InvalidOperationException("Invalid request attempt record.");
        return state;
    }
    public static string? Denial(TaskRequestUsageState state, DateTimeOffset now, Guid currentRun)
    {
        // This check runs first, so an unconfirmed attempt takes priority over the count and time
        // limits. Unreviewed uncertain attempts block, and so do reserved attempts from other
        // runs. Reserved attempts from the current run do not block.
        if (state.Attempts.Any(a => !a.ReviewedAt.HasValue && (a.Status == "uncertain" || (a.Status == "reserved" && a.RunId != currentRun)))) return "unconfirmed_request";
        // For example, 20 recorded attempts against a last-grant limit of 20 returns
        // request_limit.
        if (state.Attempts.Count >= state.Grants[^1].RequestLimit) return "request_limit";
        // With no deadline the window has not started, so time_limit never applies.
        if (state.Deadline is { } deadline && now >= deadline) return "time_limit";
        return null;
    }
    /// <summary>
    /// Any unknown or empty code falls back to the generic verification message.
    /// </summary>
    public static string Message(string code) => code switch
    {
        "independent_image_limit" => "The reviewed independent PNG request limit is used, including retries. Existing files are kept. A general request extension does not grant more images; start a new reviewed production Task for additional images.",
        "request_limit" => "The approved request count is used. Completed work is kept. Review an additional allowance before continuing.",
        "time_limit" => "The approved start window ended. No new requests can start until you approve another allowance.",
        "unconfirmed_request" => "A previous request is unconfirmed. Check it before approving another request; it may already have completed.",
        "provider_changed" => "This allowance covers Codex only. It does not authorize switching to a paid provider.",
        _ => "The request allowance could not be verified. No new request was sent."
    };
    /// <summary>
    /// Every other status, uncertain included, is shown as unconfirmed.
    /// </summary>
    public static string Label(string status) => status switch { "response" => "Response received", "failed" => "Failure returned", "reserved" => "In progress / may have been sent", _ => "Outcome unconfirmed" };
    public static string Report(TaskRequestUsageState s)
    {
        var b = new global::System.Text.StringBuilder("# Task request usage\n\n"); b.AppendLine($"Task: {s.RootId:D}\nRecorded at: {s.UpdatedAt:O}\nConnection: Codex\nAttempts reserved/sent: {s.Attempts.Count} / {s.Grants[^1].RequestLimit}\nRequest-start window ends: {s.Deadline?.ToString("O") ?? "Not started"}\n");
        b.AppendLine("Limits count actual Codex bridge request attempts, including planning, subagents, retries, images, code and checks. They are not token, tool-call, credit or dollar limits. The time window starts with the first request; requests already started may finish after it. Existing permissions still apply.\n\nA response is not proof of correct output or free usage. Token totals are shown only when directly reported by the provider; missing tokens or dollars are not estimated. Prompts, credentials and provider response bodies are not included.\n");
        if (s.PauseReason.Length > 0) b.AppendLine(Message(s.PauseReason) + "\n");
        b.AppendLine("| Started (UTC) | Type | Work | Model | State | Input tokens | Output tokens | Reported USD | Request elapsed |\n|---|---|---|---|---|---|---|---|---|");
        // Pipes and newlines in Kind and Model are replaced so free text cannot break the table
        // row. Elapsed time appears only once an attempt is settled, converted from milliseconds
        // with invariant culture, so 1530 becomes "1.5s".
        foreach (var r in s.Attempts) b.AppendLine($"| {r.StartedAt:yyyy-MM-dd HH:mm:ss} | {r.Mode} | {r.Kind.Replace('|', '/').Replace('\n', ' ')} | {r.Model.Replace('|', '/').Replace('\n', ' ')} | {Label(r.Status)} | {r.InputTokens?.ToString() ?? "Not reported"} | {r.OutputTokens?.ToString() ?? "Not reported"} | {r.CostUsd?.ToString("0.######", global::System.Globalization.CultureInfo.InvariantCulture) ?? "Not reported"} | {(r.SettledAt == null ? "Unconfirmed" : (r.DurationMs / 1000.0).ToString("0.0", global::System.Globalization.CultureInfo.InvariantCulture) + "s")} |");
        b.AppendLine("\nParallel request durations overlap; adding them is not total elapsed time. A reserved record is deliberately kept when dispatch/response cannot be proved, and is not proof of an invoice. Opening this report never repeats requests."); return b.ToString();
    }
}
/// <summary>
/// Carries the pause code as both the exception message and Code.
/// </summary>
internal sealed class TaskRequestLimitException(string code) : InvalidOperationException(code) { public string Code { get; } = code; }
public sealed record TaskRequestExtension(string Token, Guid RootId, int AddedRequests, int Minutes, int PreviousAttempts, int Unconfirmed, DateTimeOffset ExpiresAt);
