namespace ZalvoTo.Shared.Services;

internal static partial class CanvasTaskOutcomePolicy
{
    /// <summary>The state of a job whose run failed (what ResultState gives for a failure).</summary>
    public const string Failed = "failed";

    /// <summary>
    /// Jobs the independent scheduler does not start again: finished ones (IsTerminal) and ones
    /// parked for a person, an external action or an external observation. An "uncertain" external
    /// action may already have happened, so it is never repeated automatically.
    /// </summary>
    public static bool TerminalForIndependentScheduler(string state) =>
        IsTerminal(state) || state is "waiting-user" or "waiting-action" or "waiting-external" or "uncertain";

    /// <summary>A job may start only once each job it depends on has completed.</summary>
    public static bool AllowsBusinessAutomationDependent(string state) => state == "completed";
}
