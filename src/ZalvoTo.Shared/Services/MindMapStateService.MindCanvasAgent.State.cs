using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;

/// <summary>Mind-canvas agent cards: what planning, resetting and running an agent card hand back.</summary>
public partial class MindMapStateService : IMindMapService
{
    /// <summary>The planned agent card and the plan note written beside it.</summary>
    public sealed record MindCanvasAgentPlanMaterialization(NodeModel AgentNode, NodeModel PlanNote);

    /// <summary>The agent card after an inline plan or reset, and the plan note removed on the way, if any.</summary>
    public sealed record MindCanvasAgentInlinePlanResult(NodeModel AgentNode, Guid? RemovedPlanNoteId);

    /// <summary>Whether the run started, the agent card as it stands, and the plan note removed before the run, if any.</summary>
    public sealed record MindCanvasAgentExecutionResult(bool Started, NodeModel AgentNode, Guid? RemovedPlanNoteId);
}
