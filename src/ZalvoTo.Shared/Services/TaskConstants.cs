namespace ZalvoTo.Shared.Services;

/// <summary>Metadata keys that Task code reads from more than one place.</summary>
public static class TaskConstants
{
    /// <summary>How the last run got its source: "workspace-agent", "workspace-missing", …</summary>
    public const string AutomationLastRunSourceModeKey = "AutomationLastRunSourceMode";
}
