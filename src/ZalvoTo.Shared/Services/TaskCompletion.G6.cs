using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.Services;

public static partial class TaskCompletion
{
    /// <summary>
    /// The observed check report of a site validation: each reported check bound to the command
    /// actually run, a failed check for every supplied image the page does not link, and a failed
    /// check for every earlier baseline criterion the validation did not repeat. It passes only
    /// when the reply passed and every check was observed and exited with 0.
    /// </summary>
    internal static TaskCheckReport ReadReport(string? output, IReadOnlyList<BridgeCodexCommandLog>? commands,
        IReadOnlyList<TaskProducedFile> site, IReadOnlyList<string> missingImages, TaskCheckReport? baseline)
    {
        static string Cut(string? value, int max) => value is null ? "" : value.Length > max ? value[..max] : value;
        var parsed = CanvasTaskValidation.ReadChecks(output, true, commands, null);
        var checks = (parsed?.Checks ?? []).Take(32)
            .Select(c => new TaskObservedCheck(Cut(c.Criterion, 500), c.Passed && c.Observed && c.ExitCode == 0,
                Cut(c.Evidence, 5000), Cut(c.Command, 4000), c.ExitCode, c.Observed, Cut(c.CommandId, 200)))
            .ToList();
        foreach (var image in missingImages.Take(4))
            checks.Add(new(Cut("Supplied image is used by the page: " + image, 500), false,
                "index.html does not link this supplied image.", "", null, false));
        if (baseline is not null)
        {
            var repeated = checks.Select(c => Normalize(c.Criterion)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var earlier in baseline.Checks.Where(c => !repeated.Contains(Normalize(c.Criterion))).Take(4))
                checks.Add(new(earlier.Criterion, false, "This earlier check was not run again.", "", null, false));
        }
        var valid = parsed is not null && checks.Count > 0;
        var passed = valid && parsed!.Value.Passed && checks.All(c => c.Passed);
        return new TaskCheckReport(passed, valid, checks, Cut(parsed?.Summary ?? "The validation reply was not readable.", 5000),
            SiteHash(site), DateTimeOffset.UtcNow);
    }
}
