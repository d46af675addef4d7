/*
 * Adds a prompt as a loading note node, resolves its context nodes and inserts it under the shared
 * lock, records it for undo, then awaits the chat reply and returns the node, board and final
 * reply status. Follow-up work and, for completed replies, RAG indexing start on the thread pool
 * without being awaited.
 */
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Services.UndoRedo.Commands;
using ZalvoTo.Shared.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZalvoTo.Shared.Services
{
    public partial class MindMapStateService : IMindMapService
    {
        /// <summary>
        /// Creates a loading note node for the prompt, resolves the prompt context from the
        /// selection, records the node for undo, and waits for the AI response.
        /// </summary>
        public async Task<CanvasChatSubmission> AddPromptNodeAsync(string prompt, IEnumerable<Guid>? selectedContextNodeIds = null)
        {
            var creativeRequest = CaptureCreativeStudioRequest(prompt);
            // Captured before any await, so the result names the board that was current when the
            // prompt was submitted.
            var boardId = CurrentBoardId;
            await LogToConsole($"Adding new prompt node: '{prompt}'");

            var newNode = new NodeModel
            {
                ContentType = "note",
                Prompt = prompt,
                IsLoading = true,
                PositionX = 0d,
                PositionY = 0d,
                Width = CurrentGeneralSettings.AiNodeDefaultWidth,
                Height = CurrentGeneralSettings.AiNodeDefaultHeight,
                TokenCount = 0
            };
            newNode.Metadata["IsNew"] = "true";

            var modelPrompt = creativeRequest.ModelPrompt;
            // The metadata tag is written only when the request carries a non-default purpose.
            if (creativeRequest.Purpose != default)
            {
                newNode.Metadata["CreativeStudioPurpose"] = CreativeStudioPolicy.Id(creativeRequest.Purpose);
            }

            List<Guid> contextNodeIds;
            Guid? primaryContextNodeId;
            lock (_lock)
            {
                // Context resolution and node insertion share one lock so both see the same node
                // set.
                contextNodeIds = ResolvePromptContextNodeIdsLocked(selectedContextNodeIds);
                primaryContextNodeId = contextNodeIds.FirstOrDefault();
                // An empty context list makes FirstOrDefault return Guid.Empty, which becomes
                // null: the reply then has no primary context node.
                if (primaryContextNodeId == Guid.Empty)
                {
                    primaryContextNodeId = null;
                }
                AddNodeLocked(newNode);
            }

            _undoRedo.RecordCommand(new AddNodeCommand(this, newNode));
            NotifyStateChanged(true, null, DirtyChangeKind.Content);
            SelectNode(newNode.Id, true);

            await Task.Delay(1);
            // The last argument tells promotion whether the caller passed an explicit selection or
            // left it null.
            await PromotePromptResponseIntoSelectionAsync(newNode.Id, contextNodeIds, selectedContextNodeIds != null);

            _ = Task.Run(() => RunPromptNodeBackgroundWorkAsync(newNode, prompt));

            await ExecuteChatReplyAsync(newNode.Id, modelPrompt, primaryContextNodeId, contextNodeIds);

            // If the node no longer exists, the clone is null and the status falls back to
            // "owner-changed".
            var status = GetNodeClone(newNode.Id)?.Metadata.GetValueOrDefault("ChatResponseStatus") ?? "owner-changed";
            if (_ragService != null && status == MediaGenerationStatusCompleted)
            {
                _ = Task.Run(() => IndexPromptNodeForRagAsync(newNode, prompt));
            }

            return new CanvasChatSubmission(newNode.Id, boardId, status);
        }
    }
}
