/*
 * Declares private nested types for the mind-map state service: records for operation projections
 * keyed by Guid, cached approvals that pair a preview with its board owner and stamps, and a JS
 * runtime wrapper that passes through only one module import. The wrapper works alone, and its two
 * InvokeAsync overloads meet in a single filter.
 */
using System.Net.Http.Json;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;
using DiagnosticsProcess = System.Diagnostics.Process;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    private sealed record OperationAlias(
        Guid TaskId,
        Guid ReceiptId,
        string Status,
        Guid[] ExecutedIds);

    /// <summary>
    /// Items maps each Guid to its OperationAlias, so a duplicate key replaces the earlier alias.
    /// </summary>
    private sealed record OperationProjection(
        string Runtime,
        string Definition,
        Dictionary<Guid, OperationAlias> Items);

    // Local preview cache; the complete tuple is rechecked before application.
    private sealed record IndependentProductionApproval(
        IndependentProductionPreview Preview,
        BoardMutationOwner Board,
        Guid[] References,
        string ReferenceHash,
        string SettingsStamp);

    /// <summary>
    /// Stands in for the browser runtime: only a one-argument "import" of the exact module path
    /// below reaches the wrapped runtime, and every other call is absorbed.
    /// </summary>
    private sealed class IndependentProductionJs : Microsoft.JSInterop.IJSRuntime
    {
        private Microsoft.JSInterop.IJSRuntime _browser;

        public IndependentProductionJs(Microsoft.JSInterop.IJSRuntime browser)
        {
            _browser = browser;
        }

        /// <summary>
        /// Delegates with CancellationToken.None, so the cancellation check in the other overload
        /// can never throw on this path.
        /// </summary>
        public ValueTask<T> InvokeAsync<T>(
            string id,
            object?[]? args)
            => InvokeAsync<T>(id, CancellationToken.None, args);

        public ValueTask<T> InvokeAsync<T>(
            string id,
            CancellationToken ct,
            object?[]? args)
        {
            // Runs before the filter, so a cancelled token throws even for calls that would
            // otherwise be absorbed.
            ct.ThrowIfCancellationRequested();
            if (id == "import"
                && args is { Length: 1 }
                && args[0] is string module
                && module == "./_content/ZalvoTo.Shared/js/canvas-image-batch-media.js?v=20260918-task-production-v1")
            {
                return _browser.InvokeAsync<T>(id, ct, args);
            }
            // Completes synchronously with default(T): null for reference types, 0 for
            // InvokeAsync<int>("other", ...), so callers receive an empty result instead of an
            // error.
            return ValueTask.FromResult<T>(default!);
        }
    }

    private sealed record AgentRevisionSource(
        CanvasTaskPanelSnapshot Task,
        NodeModel Node,
        TaskSubagentState Team,
        TaskSubagent Agent);

    private sealed record AgentRevisionApproval(
        TaskOutputRevisionPreview Preview,
        BoardMutationOwner Board,
        string Workspace,
        string GraphStamp,
        ZalvoTo.Shared.Models.AiProvider Provider,
        string TeamJson,
        Guid AgentId,
        IReadOnlyList<string> AffectedKeys,
        IReadOnlyList<Guid> Downstream,
        IReadOnlyList<TaskProducedFile> Files);
}
