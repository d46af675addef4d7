/*
 * Holds private nested types for the service's task-work handling: a record bundling video consent
 * data, a lease that frees two semaphores once, mutable per-run trace state, and a parsed trace
 * wrapper.
 */
using ZalvoTo.Core.Models;
using ZalvoTo.Core.Interfaces;
using Markdig;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Supabase;
using Newtonsoft.Json.Linq;
using Microsoft.JSInterop;
using System.Net.Http.Json;
using System.Collections.Concurrent;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
private sealed record VideoConsent(
        TaskVideoPreview Preview,
        VelleLinVideoQuote Quote,
        BoardMutationOwner Board,
        string Workspace,
        string Stamp,
        string StateHash,
        string ImageId);
/// <summary>
/// Dispose frees the service semaphore before the task semaphore, and the Interlocked.Exchange on
/// _released makes every later Dispose return without releasing again.
/// </summary>
private sealed class TaskWorkLease : IDisposable
    {
        private readonly SemaphoreSlim _task;
        private readonly SemaphoreSlim _service;
        private int _released;

        public TaskWorkLease(SemaphoreSlim task, SemaphoreSlim service)
        {
            _task = task;
            _service = service;
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) != 0)
            {
                return;
            }
            _ = _service.Release();
            _ = _task.Release();
        }
    }
private sealed class TaskWorkTraceState
    {
        public TaskWorkTraceState(CanvasTaskRunOwner owner)
        {
            Owner = owner;
            // Each instance gets its own prefix: a 32-character hex GUID followed by a slash.
            Scope = $"{Guid.NewGuid():N}/";
            // The ordinal comparer matches node keys by exact characters, so keys differing only
            // in case are separate entries.
            Nodes = new Dictionary<string, ProductionWorkTraceNode>(StringComparer.Ordinal);
            // SavedRevision starts at -1 while Revision starts at 0, so the two never match on a
            // fresh instance.
            SavedRevision = -1;
        }

        public CanvasTaskRunOwner Owner { get; }
        public string Scope { get; }
        public Dictionary<string, ProductionWorkTraceNode> Nodes { get; }
        public int Revision { get; set; }
        public int SavedRevision { get; set; }
        public IReadOnlyList<ProductionWorkTraceNode>? Snapshot { get; set; }
    }
private sealed record ParsedTaskTrace(IReadOnlyList<ProductionWorkTraceNode> Nodes);
}
