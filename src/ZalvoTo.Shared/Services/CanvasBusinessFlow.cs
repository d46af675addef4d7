/*
 * Decides which canvas nodes are business-flow roots and derives the request, status and
 * description text shown for them from node metadata. IsRoot picks out root nodes. Request
 * recovers the owner's request. Status reduces an explicit business status or the last automation
 * run result to a small set of status strings. Description chooses text for that status and falls
 * back to Request. WithRoot attaches parentless nodes to a chosen root id.
 */
using System.Collections.Generic;
using System.Text.Json;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Canvas Business Flow presentation and business-operation semantics.
/// Execution, task dispatch, workspace authority and reviewed saves remain in
/// the established engines.
/// </summary>
public static class CanvasBusinessFlow
{
    public const string RootKey = "CanvasBusinessFlowRootV1";
    public const string RequestKey = "CanvasBusinessFlowRequestV1";
    public const string Kind = "flow-root";
    public const string Label = "Flow";

    /// <summary>
    /// A node is a root when its RootKey flag is exactly "true", or when it has AI-author metadata,
    /// a work binding and an applied workspace but no continuation marker. A null node or null
    /// metadata yields false.
    /// </summary>
    public static bool IsRoot(NodeModel node) =>
        node?.Metadata is not null
        && (node.Metadata.GetValueOrDefault(RootKey) == "true"
            || (node.Metadata.GetValueOrDefault("CanvasWorkspaceAuthorV1") == "ai"
                && node.Metadata.ContainsKey("CanvasBusinessWorkBindingV1")
                && node.Metadata.ContainsKey("CanvasWorkspaceAppliedV1")
                && !node.Metadata.ContainsKey("CanvasBusinessContinuationV1")));

    /// <summary>
    /// Lookup order is the explicit RequestKey value, then the "request" string in the
    /// applied-workspace JSON, then the node prompt, then an empty string.
    /// </summary>
    public static string Request(NodeModel node)
    {
        var explicitRequest = node.Metadata.GetValueOrDefault(RequestKey);
        if (!string.IsNullOrEmpty(explicitRequest)) return explicitRequest;
        var applied = node.Metadata.GetValueOrDefault("CanvasWorkspaceAppliedV1");
        // Only non-empty payloads of at most 400000 characters are parsed; anything else goes
        // straight to the prompt fallback.
        if (applied is { Length: > 0 and <= 400000 })
        {
            try
            {
                using var document = JsonDocument.Parse(applied);
                // Only a string-valued "request" is returned; a number, object or missing property
                // falls through to the prompt.
                if (document.RootElement.TryGetProperty("request", out var request)
                    && request.ValueKind == JsonValueKind.String)
                    return request.GetString() ?? "";
            }
            catch (JsonException)
            {
            }
        }
        // Malformed JSON is swallowed by the catch above, so it also ends here.
        return node.Prompt ?? "";
    }

    /// <summary>
    /// A non-empty businessStatus is returned unchanged, for example "running". Otherwise active
    /// yields "planning". Otherwise the last run status is mapped: "blocked" becomes "failed",
    /// "canceled" becomes "cancelled", and a missing or unrecognised value becomes "waiting-user".
    /// </summary>
    public static string Status(NodeModel node, string? businessStatus, bool active)
    {
        if (!string.IsNullOrEmpty(businessStatus)) return businessStatus;
        if (active) return "planning";
        var last = node.Metadata.GetValueOrDefault("AutomationLastRunStatus") ?? "";
        return last switch
        {
            "failed" or "blocked" or "validation-failed" or "error" => "failed",
            "needs-review" or "waiting-recovery" => "waiting-recovery",
            "cancelled" or "canceled" => "cancelled",
            "timeout" or "timed-out" => "timed-out",
            _ => "waiting-user" // Historical visit/run states are not automatic failures.
        };
    }

    /// <summary>
    /// "planning" gets a fixed localized sentence, the four failure-like statuses get failure
    /// detail, and every other status shows the request text.
    /// </summary>
    public static string Description(NodeModel node, string status, bool korean)
    {
        if (status == "planning") return korean
            ? "AI가 요청을 받아 사업 구조를 설계하고 있습니다."
            : "The request was received. AI is designing the business flow.";
        if (status is "failed" or "waiting-recovery" or "timed-out" or "cancelled")
        {
            var output = node.Metadata.GetValueOrDefault("AutomationLastOutput") ?? "";
            var file = node.Metadata.GetValueOrDefault("AutomationLastRunError") ?? "";
            // The output is preferred only when it starts with "Task failed:", compared ordinally
            // and case-sensitively; otherwise the run-error metadata is used. If both are blank, a
            // localized generic message goes through SafeDetail instead.
            var raw = output.StartsWith("Task failed:", global::System.StringComparison.Ordinal) ? output : file;
            // Task reports keep internal contract names for diagnostics. Users
            // see product language; retry/recovery identity stays in metadata.
            return TaskFailureAlertPolicy.SafeDetail(string.IsNullOrWhiteSpace(raw)
                ? korean ? "요청 처리가 중단되었습니다. 원인을 확인한 뒤 다시 진행해 주세요." : "The request stopped. Review its result before continuing."
                : raw);
        }
        return Request(node);
    }

    /// <summary>
    /// Example: with id "b", parents [] and rootId "r", the result is ["r"]. The root "r" itself, a
    /// node that already has parents, or any node when rootId is null keeps its own array.
    /// </summary>
    public static string[] WithRoot(string id, string[] parents, string? rootId) =>
        parents.Length == 0 && rootId is not null && id != rootId ? [rootId] : parents;
}
