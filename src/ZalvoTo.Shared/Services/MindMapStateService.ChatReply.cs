/*
 * Runs a chat reply for one canvas node and records task-completion checks for the current canvas
 * task run. ExecuteChatReplyAsync registers a per-node owner in _chatReplies under _lock and makes
 * it the ambient _chatReply value. It builds a prompt from a cloned node snapshot, sends it to the
 * selected provider and paints the reply. It then writes a final status into the node's metadata
 * and unwinds its registration. MarkTaskCompleteAsync saves a TaskCompletionState built from the
 * run owner and the task panel snapshot, and EnsureCompletionBudgetCheckpointAsync reconciles that
 * saved state with a checkpoint file in the run's production workspace.
 */
using ZalvoTo.Core;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Kernel;
using Microsoft.JSInterop;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ZalvoTo.Shared.Services
{
    public partial class MindMapStateService : IMindMapService
    {
        /// <summary>
        /// Returns without doing anything unless the board owner is settled, the node exists and no
        /// other reply is registered for that node; the reply text builds up in owner.Text through
        /// PaintChatReplyAsync.
        /// </summary>
        private async Task ExecuteChatReplyAsync(Guid nodeId, string prompt, Guid? selectedContextNodeId = null, IReadOnlyCollection<Guid>? selectedContextNodeIds = null)
        {
            var boardOwner = CaptureBoardMutationOwner();
            if (!boardOwner.IsSettled) return;
            var targetNode = GetNodeClone(nodeId);
            if (targetNode == null) return;
            // Text starts from the node's existing Response, so a failure message is appended
            // after earlier content rather than replacing it.
            var owner = new ChatReplyOwner(nodeId, boardOwner)
            {
                Text = targetNode.Response ?? "",
                Prompt = targetNode.Prompt
            };
            lock (_lock)
            {
                // A second reply for a node that already has one is refused; its unused owner's
                // cancellation source is disposed and the running reply continues untouched.
                if (!_chatReplies.TryAdd(nodeId, owner))
                {
                    owner.Cancellation.Dispose();
                    return;
                }
            }
            // The previous ambient owner is kept so the finally block can restore it once this
            // reply ends.
            var previousOwner = _chatReply.Value;
            _chatReply.Value = owner;
            // Each OnChange re-marks the node as processing while this owner still holds the
            // reply; the handler is removed in finally before the final status is written, so it
            // cannot re-mark a finished node.
            void UpdateProcessing() { if (!OwnsChatReply(owner)) return; var n = GetNodeClone(owner.NodeId); if (n != null) SetProcessingState(owner.Board, n, true); }
            OnChange += UpdateProcessing;
            // Stays completed unless a catch block sets cancelled or failed; the value ends up in
            // the node's ChatResponseStatus metadata.
            var status = MediaGenerationStatusCompleted;

            try
            {
                try
                {
                    EnsureDesktopTaskAdmission();

                    List<NodeModel> allNodesSnapshot;
                    // Clones are taken under the lock so the awaits that follow work on a stable
                    // copy rather than live nodes.
                    lock (_lock) { allNodesSnapshot = _allNodes.Select(n => n.Clone()).ToList(); }
                    allNodesSnapshot = await PrepareChatDocumentsAsync(owner, allNodesSnapshot, selectedContextNodeIds);
                    // A null selection is treated as empty; the images stay on the owner and are
                    // cleared in finally.
                    owner.Images = await PrepareSelectedCanvasChatImagesAsync(selectedContextNodeIds ?? Array.Empty<Guid>(), allNodesSnapshot, owner);

                    string systemInstruction;
                    string apiPrompt;
                    // Without a memory system the raw prompt is sent with a fixed Markdown
                    // instruction; both paths run the instruction through
                    // ApplyAiLanguageInstruction.
                    if (_memorySystem != null)
                    {
                        (systemInstruction, apiPrompt) = await _memorySystem.ConstructContextualPromptAsync(
                            prompt, allNodesSnapshot, nodeId, boardOwner.BoardId, null, selectedContextNodeId, selectedContextNodeIds, 10000);

                        systemInstruction = ApplyAiLanguageInstruction(systemInstruction);
                    }
                    else
                    {
                        systemInstruction = ApplyAiLanguageInstruction("You are a helpful assistant. Format your response in Markdown.");
                        apiPrompt = prompt;
                    }

                    // CRITICAL: Check if this specific reply was cancelled before sending to LLM
                    owner.Cancellation.Token.ThrowIfCancellationRequested();

                    if (OwnsChatReply(owner)) // Only update if not cancelled
                    {
                        if (OnPromptDebugInfo != null)
                        {
                            OnPromptDebugInfo(systemInstruction, apiPrompt);
                        }

                        // The owner's token is passed, so cancelling this reply surfaces as
                        // OperationCanceledException and sets status to cancelled.
                        var chatResult = await ExecuteBusinessAutomationSelectedProviderAsync(
                            targetNode, "canvas-answer", apiPrompt, owner.Cancellation.Token,
                            null, systemInstruction, "read_only", true, "live");
                        await PaintChatReplyAsync(owner, chatResult.Text, false);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Already cancelled — just mark as cancelled
                    status = "cancelled";
                }
                catch (Exception ex)
                {
                    status = MediaGenerationStatusFailed;
                    if (OwnsChatReply(owner))
                    {
                        var detail = TaskFailureAlertPolicy.SafeDetail(ex.Message);
                        // With owner.Text "Partial answer" the painted text becomes "Partial
                        // answer", a horizontal-rule separator, then the formatted error; with
                        // empty text only the error is shown.
                        var separator = owner.Text.Length > 0 ? "\n\n---\n\n" : "";
                        owner.ErrorDetail = detail;
                        await PaintChatReplyAsync(owner, owner.Text + separator + StudioAiConnectionMessage.Format(detail, _appLanguageService?.CurrentCode), false);
                    }
                }
            }
            finally
            {
                OnChange -= UpdateProcessing;

                try
                {
                    if (OwnsChatReply(owner))
                    {
                        var finished = false;
                        // Inside the mutation the registry entry and the node are checked again;
                        // if either no longer matches, finished stays false and no JS update or
                        // change notification follows.
                        TryExecuteBoardOwnerMutation(boardOwner, () =>
                        {
                            if (!ReferenceEquals(_chatReplies.GetValueOrDefault(owner.NodeId), owner) || GetNodeLocked(owner.NodeId) is not { } replyNode)
                                return;
                            replyNode.Metadata["ChatResponseStatus"] = status;
                            replyNode.IsLoading = false;
                            finished = true;
                        });

                        if (finished)
                        {
                            try
                            {
                                // A JSException from the client-side content update is swallowed,
                                // so the state notification below still runs.
                                await TryInvokeBoardOwnerJsMutationAsync(boardOwner, "mindMap.updateNodeContent", nodeId.ToString(), owner.Text, null, null, false);
                            }
                            catch (JSException)
                            {
                            }
                            if (IsBoardMutationOwnerCurrent(boardOwner)) NotifyStateChanged(true, null, DirtyChangeKind.Content);
                        }
                    }
                }
                finally
                {
                    // The entry is removed only while it still maps to this owner, leaving any
                    // other registration for the node in place.
                    lock (_lock)
                    {
                        if (_chatReplies.GetValueOrDefault(owner.NodeId) == owner)
                            _chatReplies.Remove(owner.NodeId);
                    }
                    _chatReply.Value = previousOwner;
                    // Settled is completed last, so code awaiting it sees the registry entry
                    // removed, the ambient owner restored and the token source disposed.
                    owner.Images.Clear();
                    owner.Cancellation.Dispose();
                    owner.Settled.TrySetResult(true);
                }
            }
        }

        /// <summary>
        /// Does nothing without an active canvas task run owner and throws when the task panel
        /// snapshot is missing; an applied follow-up seed replaces the panel request as the goal
        /// source.
        /// </summary>
        public async Task MarkTaskCompleteAsync(Guid root, bool allowRepairs = false, CancellationToken ct = default)
        {
            var owner = _canvasTaskRunOwner.Value;
            if (owner == null) return;
            var current = GetCanvasTaskPanelSnapshot(root) ?? throw new InvalidOperationException("Task not available.");
            var goalSource = current.Request; var reviewRequired = true;
            var node = GetNodeClone(root);
            if (node?.Metadata.TryGetValue("CanvasWorkspaceFollowUpV1", out var followUpJson) == true)
            {
                // The stored JSON is length-checked before deserializing; anything over 120000
                // characters is rejected.
                if (followUpJson.Length > 120000) throw new InvalidOperationException("The reviewed Canvas assignment is too large.");
                var seed = JsonSerializer.Deserialize<CanvasFollowUpSeed>(followUpJson, CanvasWorkspaceRevisionPolicy.Json); var marker = seed == null ? null : GetNodeClone(seed.ProposalId);
                // The seed counts only with a non-empty proposal id and request, and when the
                // proposal node carries CanvasWorkspaceAppliedV1.
                if (seed == null || seed.ProposalId == Guid.Empty || string.IsNullOrWhiteSpace(seed.Request) || marker?.Metadata.ContainsKey("CanvasWorkspaceAppliedV1") != true) throw new InvalidOperationException("The reviewed Canvas assignment is missing; completion requirements were not inferred from its results.");
                goalSource = seed.Request;
            }
            var run = owner.BusinessRun;
            // A business run in the "ideas" phase supplies the goal first, then a business
            // production; otherwise the request text is clipped to 9900 characters.
            var goal = run is not null && run.Phase == "ideas" ? CanvasBusinessPolicy.CompletionGoal(run) : owner.BusinessProduction != null ? CanvasBusinessProductionPolicy.CompletionGoal(owner.BusinessProduction) : ProductionSpacePolicy.Clip(goalSource, 9900);
            // Repairs need both the caller's flag and TaskIsolatedLaunchV1 set to "true" on the
            // root; only "validate" steps become criteria, with titles clipped to 170 and
            // instructions to 5900 characters.
            var state = new TaskCompletionState { RootId=root, AuthorizedRun=owner.RunId, Goal=goal, GoalReviewRequired=reviewRequired, RepairAllowed=allowRepairs && GetNodeClone(root)?.Metadata.GetValueOrDefault("TaskIsolatedLaunchV1")=="true", Criteria=current.Steps.Where(s=>s.Kind=="validate").Select(s=>new TaskCompletionCriterion(s.Id,ProductionSpacePolicy.Clip(s.Title,170),ProductionSpacePolicy.Clip(s.Instruction,5900))).ToList(),
                Notice="The original request is reviewed again at final delivery. Planned validation steps alone do not prove every requirement was met."};
            await SaveTaskCompletionAsync(state, ct);
        }

        /// <summary>
        /// Returns null when the root has no stored completion state, and the stored state when the
        /// run has no workspace. Otherwise a checkpoint that is missing or differs in run or goal
        /// throws. With metadata revision 3 and checkpoint revision 5, the checkpoint is returned;
        /// with checkpoint revision 2, the metadata state is returned.
        /// </summary>
        private async Task<TaskCompletionState?> EnsureCompletionBudgetCheckpointAsync(Guid root, CancellationToken ct)
        {
            var node = GetNodeClone(root); var current = TaskCompletion.Read(node?.Metadata.GetValueOrDefault("TaskCompletionChecksV1"), root); if (current == null) return null;
            var workspace = _canvasTaskRunOwner.Value?.ProductionWorkspace;
            if (string.IsNullOrWhiteSpace(workspace)) return current;
            var durable = TaskCompletion.Read(await ReadTaskCheckpointAsync(root, workspace, "completion-checks.json", ct), root);
            if (durable == null || durable.AuthorizedRun != current.AuthorizedRun || durable.Goal != current.Goal) throw new IOException("Completion budget checkpoint differs from the saved Task. No automatic repair was started.");
            if (durable.Revision >= current.Revision) current = durable;
            return current;
        }
    }
}
