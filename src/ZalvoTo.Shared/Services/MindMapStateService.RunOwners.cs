/*
 * Holds the nested types that MindMapStateService uses to track in-flight work and to report
 * results. CanvasTaskRunOwner bundles the state of one canvas task run: its root and run ids, the
 * board mutation owner, the cancellation source, run settings and per-node failure text.
 * ChatReplyOwner tracks one chat reply for a node, with its text, prompt, images and its own
 * cancellation. Both expose a Settled completion source that awaiting code can wait on.
 * CanvasTaskLaunchResult reports node counts grouped by outcome.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ZalvoTo.Shared.Models;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;

    public partial class MindMapStateService : IMindMapService
    {

        private sealed partial record CanvasTaskRunOwner(
            Guid RootId,
            Guid RunId,
            BoardMutationOwner Board,
            CancellationTokenSource Cancellation)
        {
            public AiProvider Provider { get; set; }
            public string ProductionWorkspace { get; set; }
            public IBridgeService ScopedBridge { get; set; }
            public string ProjectMemoryJson { get; set; }
            public CanvasProjectReadConnection ProjectRead { get; init; }
            public string Objective { get; set; }
            public TaskAiRunModels TextModels { get; init; }
            /// <summary>
            /// When an initializer leaves CodeExecutor out, it becomes a choice built from "codex",
            /// an empty string and two zeros; being init-only, it cannot change after construction.
            /// </summary>
            public TaskCodeExecutorChoice CodeExecutor { get; init; } = new("codex", "", 0, 0);
            public bool StagedNodeExecution { get; set; }
            public CanvasCodeProjectBinding CodeProject { get; set; }
            public TaskAiModelCatalog ModelCatalog { get; set; }
            public CanvasBusinessRun BusinessRun { get; set; }
            public CanvasBusinessProductionRun BusinessProduction { get; set; }
            public bool RequestAllowanceEnabled { get; set; }
            public string RequestAllowanceBoundary { get; set; }
            public int? ImageBatchRevision { get; set; }
            public bool ReviewWakeQueued { get; set; }
            public Exception NotificationFailure { get; set; }
            /// <summary>
            /// The concurrent dictionary lets several threads record failure text per node Guid
            /// without extra locking; it is created once and never replaced.
            /// </summary>
            public ConcurrentDictionary<Guid, string> FailureDetails { get; } = new();
            /// <summary>
            /// RunContinuationsAsynchronously keeps continuations of code awaiting Settled from
            /// running inline on the thread that completes it.
            /// </summary>
            public TaskCompletionSource<bool> Settled { get; } = new(
                TaskCreationOptions.RunContinuationsAsynchronously);
        }

        /// <summary>
        /// Deriving from IOException means any catch for IOException also catches this type.
        /// </summary>
        private sealed class TaskWorkspaceInputReviewException : IOException
        {
            public TaskWorkspaceInputReviewException(string message) : base(message)
            {
            }
        }
        private sealed class ChatReplyOwner
        {
            /// <summary>
            /// Strings start empty and Images starts as an empty list, so readers need no null
            /// checks before a reply arrives; each owner gets its own CancellationTokenSource.
            /// </summary>
            public ChatReplyOwner(Guid nodeId, BoardMutationOwner board)
            {
                NodeId = nodeId;
                Board = board;
                Cancellation = new CancellationTokenSource();
                Text = "";
                Prompt = "";
                ErrorDetail = "";
                Images = new List<BridgeCanvasChatImage>();
                Settled = new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
            }

            public Guid NodeId { get; }
            public BoardMutationOwner Board { get; }
            public CancellationTokenSource Cancellation { get; }
            public string Text { get; set; }
            public string Prompt { get; set; }
            public string ErrorDetail { get; set; }
            public long Revision { get; set; }
            public List<BridgeCanvasChatImage> Images { get; set; }
            public TaskCompletionSource<bool> Settled { get; }

            /// <summary>
            /// The ObjectDisposedException is swallowed, so calling Stop after the cancellation
            /// source has been disposed does nothing instead of throwing.
            /// </summary>
            public void Stop()
            {
                try
                {
                    Cancellation.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }
        /// <summary>
        /// Only the first five counts are required; the later ones default to 0, so callers can
        /// leave out the outcomes they do not track.
        /// </summary>
        public sealed record CanvasTaskLaunchResult(
            Guid RootNodeId,
            int GeneratedNodeCount,
            int CompletedNodeCount,
            int WaitingForUserCount,
            int BlockedNodeCount,
            int FailedNodeCount = 0,
            int PartialNodeCount = 0,
            int CancelledNodeCount = 0,
            int WaitingForExternalCount = 0,
            int WaitingForActionCount = 0,
            int UncertainNodeCount = 0);
    }
