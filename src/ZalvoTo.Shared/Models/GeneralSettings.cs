namespace ZalvoTo.Shared.Models;

/// <summary>Canvas preferences of the General settings tab.</summary>
public class GeneralSettings
{
    public bool GridSnapEnabled { get; set; } = true;
    /// <summary>"dot" or "default" (lines).</summary>
    public string GridType { get; set; } = "dot";
    /// <summary>"center" or "lastNode": where a new node is placed.</summary>
    public string CursorMode { get; set; } = "lastNode";
    public string CursorDirection { get; set; } = "horizontal";
    /// <summary>"none" or "cursor".</summary>
    public string CameraTraceMode { get; set; } = "cursor";
    /// <summary>"default" or "original".</summary>
    public string ImageLoadSize { get; set; } = "default";
    public int AiNodeDefaultWidth { get; set; } = 400;
    public int AiNodeDefaultHeight { get; set; } = 200;
    public bool ShowFullAiResponse { get; set; }
    public bool MinimapEnabled { get; set; }
    public bool SwapWheelZoomControls { get; set; }
}

/// <summary>Settings of the Agent tab.</summary>
public class AgentSettings
{
    /// <summary>A name of AgentDirectInstructionQueueMode: "Append", "Next" or "ReplacePending".</summary>
    public string DirectInstructionQueueMode { get; set; } = "Append";
}

/// <summary>Settings of the System tab.</summary>
public class SystemSettings
{
    /// <summary>"Concept" or "PureLLM".</summary>
    public string ExecutionMode { get; set; } = "Concept";
}
