using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.Services;

internal static partial class TaskLocalRepair
{
    /// <summary>
    /// The observed checks of a local validation reply, bound to the commands actually run and to
    /// the validation output they were recorded with (see <see cref="ReadObservation"/>). Null
    /// when the reply holds no readable check.
    /// </summary>
    public static LocalRepairObservation? Observe(string reply, string validationOutput,
        IReadOnlyList<BridgeCodexCommandLog>? commands)
    {
        var parsed = CanvasTaskValidation.ReadChecks(reply, true, commands, null);
        if (parsed is not { Checks.Count: > 0 } result) return null;
        var checks = result.Checks.Select(c => new LocalRepairCheck(
            ProductionSpacePolicy.Clip(c.Criterion, 1000), c.Passed, ProductionSpacePolicy.Clip(c.Evidence, 4000),
            ProductionSpacePolicy.Clip(c.Command, 4000), c.ExitCode, c.Observed, c.CommandId)).ToArray();
        return new LocalRepairObservation(CanvasImageBatchPolicy.Hash(validationOutput ?? ""), checks);
    }
}
