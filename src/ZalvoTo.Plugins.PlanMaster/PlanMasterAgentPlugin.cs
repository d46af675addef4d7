/*
 * Connects PlanMaster tooling to the agent. Tools are built only when both state services come
 * through the two-argument constructor. A fixed prompt fragment describes those tools, and the
 * plugin turns on solely for the "PlanMaster" execution mode.
 */
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Plugins.PlanMaster;

public sealed class PlanMasterAgentPlugin : IAgentPlugin
{
    private readonly MindMapStateService? _mindMapService;
    private readonly PlanMasterStateService? _planMasterService;

    public string PluginId => "PlanMaster";
    public string DisplayName => "PlanMaster Tools";
    public int PromptPriority => 50;

    /// <summary>
    /// With parameterless construction both services stay null, so GetTools returns an empty
    /// collection.
    /// </summary>
    public PlanMasterAgentPlugin()
    {
    }

    public PlanMasterAgentPlugin(MindMapStateService? mindMapService, PlanMasterStateService? planMasterService)
    {
        _mindMapService = mindMapService;
        _planMasterService = planMasterService;
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public IEnumerable<IAgentTool> GetTools()
    {
        // Both services are required; if either is null, no tools are returned rather than a
        // partial set.
        if (_mindMapService is not null && _planMasterService is not null)
        {
            return AgentPlanExecutionTools.CreateForPlanMaster(_mindMapService, _planMasterService);
        }

        return Array.Empty<IAgentTool>();
    }

    public string? GetPromptFragment()
    {
        return "PlanMaster Tools:\r\n" +
               "- Use Plan.ListSteps to view current plan steps.\r\n" +
               "- Use Plan.SetStepStatus to update step status (Pending, Running, Done, Failed).\r\n" +
               "- Use Plan.CreateNote to record execution results on the PlanMaster canvas.\r\n" +
               "- Use Canvas.ListMindMapNodes to view nodes from the source MindMap board.";
    }

    public bool IsActiveForMode(string? executionMode)
    {
        // A null, empty or whitespace mode counts as inactive. Otherwise the comparison ignores
        // case, so "planmaster" also activates the plugin.
        if (string.IsNullOrWhiteSpace(executionMode)) return false;
        return executionMode.Equals("PlanMaster", StringComparison.OrdinalIgnoreCase);
    }
}
