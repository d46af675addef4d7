namespace ZalvoTo.Shared.Pages.Shared;

/// <summary>
/// Follows the prompts the canvas sends to a model, through MindMapStateService.OnPromptDebugInfo.
/// </summary>
public partial class PromptDebugPopup
{
    partial void SubscribePromptDebugInfo()
    {
        if (StateService != null) StateService.OnPromptDebugInfo += HandlePromptDebugInfo;
    }

    partial void UnsubscribePromptDebugInfo()
    {
        if (StateService != null) StateService.OnPromptDebugInfo -= HandlePromptDebugInfo;
    }
}
