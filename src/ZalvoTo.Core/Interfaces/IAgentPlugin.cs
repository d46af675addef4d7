/*
 * Plugin contract that supplies tools, a prompt fragment with a priority value, and a per-mode
 * activity check.
 */
namespace ZalvoTo.Core.Interfaces;

public interface IAgentPlugin
{
    string PluginId { get; }
    string DisplayName { get; }
    int PromptPriority { get; }

    Task InitializeAsync();

    IEnumerable<IAgentTool> GetTools();

    string GetPromptFragment();
    bool IsActiveForMode(string executionMode);
}
