using ZalvoTo.Core.Models;

namespace ZalvoTo.Core.Interfaces
{
    /// <summary>
    /// Node edits on the mind map.
    /// </summary>
    public interface IMindMapService
    {
        Task AddNodeAsync(NodeModel node);
        Task DeleteNodeAsync(Guid nodeId);
        /// <summary>
        /// Passing null clears the selection.
        /// </summary>
        Task SelectNodeAsync(Guid? nodeId);
        /// <summary>
        /// Synchronous, unlike the other members here, so it can run on every drag step.
        /// </summary>
        void UpdateNodePosition(Guid nodeId, double x, double y);
        /// <summary>
        /// Stops any AI generation still running for the node.
        /// </summary>
        void CancelAiGenerationForNode(Guid nodeId);
    }
}
