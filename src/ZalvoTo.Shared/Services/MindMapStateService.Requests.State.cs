using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Codex request scoping and reporting: token counts kept only when plausible, project-inspection
/// runs held read-only, and a streamed chat answer painted into its note while Codex writes it.
/// </summary>
public partial class MindMapStateService : IMindMapService
{
    /// <summary>A reported token count, or null when it is missing, negative or beyond one billion.</summary>
    private static long? Clean(long? tokens) => tokens is >= 0 and <= 1_000_000_000 ? tokens : null;

    /// <summary>
    /// A run owned by a project connection inspects that project only: its folder, read-only,
    /// no approvals, no network and no web search.
    /// </summary>
    private void ApplyProjectInspectionRequest(BridgeCodexRunRequest request)
    {
        var connection = _canvasTaskRunOwner.Value?.ProjectRead;
        if (connection is null) return;
        request.WorkingDir = connection.Directory;
        request.WorkingDirectory = connection.Directory;
        request.Sandbox = "read_only";
        request.SandboxMode = "read-only";
        request.ApprovalPolicy = "never";
        request.NetworkAccessEnabled = false;
        request.WebSearchMode = "disabled";
    }

    /// <summary>
    /// Runs a canvas chat answer through Codex and paints each newer draft revision into the reply
    /// note while the run lasts; the final result is returned as Codex reported it.
    /// </summary>
    private async Task<BridgeCodexRunResult> RunCanvasChatWithProgressAsync(BridgeCodexRunRequest request, CancellationToken ct)
    {
        var owner = _chatReply.Value ?? throw new InvalidOperationException("The chat reply owner is missing.");
        if (string.IsNullOrEmpty(request.ProgressId)) request.ProgressId = Guid.NewGuid().ToString("D");
        var run = _bridgeService.RunCodexThreadAsync(request, ct);
        long cursor = 0, revision = 0;
        while (!run.IsCompleted)
        {
            await Task.WhenAny(run, Task.Delay(400, ct));
            ct.ThrowIfCancellationRequested();
            if (run.IsCompleted) break;
            var progress = await _bridgeService.GetCodexProgressPageAsync(request.ProgressId, cursor, ct);
            if (progress is null) continue;
            cursor = progress.NextCursor;
            var draft = progress.CanvasDraft;
            if (draft is null || draft.Rejected || draft.Revision <= revision || string.IsNullOrEmpty(draft.Text)) continue;
            revision = draft.Revision;
            await PaintChatReplyAsync(owner, draft.Text, true);
        }
        return await run;
    }
}
