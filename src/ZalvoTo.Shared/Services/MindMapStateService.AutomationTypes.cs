/*
 * Declares private immutable records nested in the mind map service that carry business automation
 * data: planned graph edges, context sources, worker targets and execution results. They hold
 * values only, with value equality from the record form.
 */
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using System.Text.Json;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Service to handle MindMap state.
/// </summary>
public partial class MindMapStateService : IMindMapService
{
    /// <summary>
    /// Edge endpoints are stored as integer indexes paired with pin names, not node ids.
    /// </summary>
    private sealed record BusinessAutomationGraphEdgePlan(
        int FromIndex,
        string FromPin,
        int ToIndex,
        string ToPin);

    private sealed record BusinessAutomationContextSource(
        string NodeId,
        string Title,
        string ContentType,
        string Excerpt,
        bool Truncated);

    private sealed record BusinessAutomationWorkerTarget(
        string NodeId,
        string Title,
        string ContentType,
        string State,
        string Details);

    /// <summary>
    /// The last two parameters default to null, so callers may leave out Codex metadata and
    /// verification.
    /// </summary>
    private sealed record BusinessAutomationExecutionResult(
        string Summary,
        string HandoffOutput,
        string Status,
        string StatusLabel,
        string SourceMode,
        int EvidenceCount,
        bool IsFallback,
        bool IsPartial,
        string ErrorMessage,
        IReadOnlyList<string> ToolsUsed,
        string ToolWarnings,
        BusinessAutomationCodexMetadata? CodexMetadata = null,
        TaskCheckReport? Verification = null);

    private sealed partial record BusinessAutomationLlmResult(
        string Text,
        BusinessAutomationCodexMetadata? CodexMetadata = null);
}
