/*
 * Resolves a root node's task workspace and synchronizes pending canvas template frames with a
 * JavaScript layout module. ResolveTaskWorkspaceAsync returns an approved directory stored in the
 * node's metadata, or the launch workspace if no approval matches. The layout repair captures the
 * board's canvas, sends the pending frames' states and positions, and clears them once
 * synchronization succeeds. After each awaited call it stops if the repair scope is no longer
 * current.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Core.Services;
using Microsoft.JSInterop;

namespace ZalvoTo.Shared.Services
{
    public partial class MindMapStateService : IMindMapService
    {
        public async Task<string> ResolveTaskWorkspaceAsync(Guid rootId, CancellationToken ct)
        {
            BoardMutationOwner owner = CaptureBoardMutationOwner();
            string workspace = await RequireLaunchWorkspaceAsync(rootId, owner, null, ct);
            NodeModel node = GetNodeClone(rootId);
            // A null node passes null to ReadApproval, so a missing node falls back to the
            // workspace.
            TaskWorkspaceApproval approval = TaskRecovery.ReadApproval(node?.Metadata.GetValueOrDefault("TaskApprovedWorkspaceV1"));
            // Both sides are compared as workspace tokens, so an approval recorded for another
            // project is ignored.
            return approval != null && ProjectLaunchPolicy.WorkspaceToken(approval.Project) == ProjectLaunchPolicy.WorkspaceToken(workspace)
                ? approval.Directory
                : workspace;
        }

        private async Task EnterCanvasTemplateLayoutRepairExclusiveAsync(BoardMutationOwner owner, long sequence)
        {
            CanvasTemplateLayoutRepairScope repair = new CanvasTemplateLayoutRepairScope();
            repair.Service = this;
            repair.Owner = owner;
            repair.Sequence = sequence;
            try
            {
                await using (IJSObjectReference module = await _jsRuntime.InvokeAsync<IJSObjectReference>("import", "./_content/ZalvoTo.Shared/js/canvas-template-layout.mjs"))
                {
                    // A stale scope returns before touching the pending frames, which leaves them
                    // for a newer repair.
                    if (module == null || !repair.IsCurrent())
                    {
                        return;
                    }

                    string boardId = repair.Owner.BoardId?.ToString("D") ?? "";
                    double captured = await module.InvokeAsync<double>("capture", boardId);
                    if (!repair.IsCurrent())
                    {
                        return;
                    }

                    Guid[] frameIds;
                    lock (_lock)
                    {
                        // The set is copied under the lock so the JavaScript call works on a fixed
                        // list; frames added later stay pending.
                        frameIds = _canvasTemplatePendingFrames.Where(repair.BelongsToBoard).ToArray();
                    }

                    bool synchronized = await module.InvokeAsync<bool>("synchronize", boardId, captured, repair.Sequence, GetNodeSyncStates(frameIds), GetNodeFrames(frameIds));
                    if (!repair.IsCurrent())
                    {
                        return;
                    }

                    // This throw is caught below and reported through the sync error message.
                    if (!synchronized)
                    {
                        throw new InvalidOperationException("Canvas rendering changed before layout synchronization.");
                    }

                    lock (_lock)
                    {
                        foreach (Guid frameId in frameIds)
                        {
                            // Frames are removed only after a successful synchronize, so a failed
                            // run keeps them pending.
                            _canvasTemplatePendingFrames.Remove(frameId);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Errors from a superseded repair are dropped instead of overwriting the current
                // state.
                if (repair.IsCurrent())
                {
                    _canvasTemplateFrameSyncError = "The layout is recorded, but the current Canvas display could not be refreshed. Reopen the Canvas to restore the saved positions.";
                }
            }
        }
    }
}
