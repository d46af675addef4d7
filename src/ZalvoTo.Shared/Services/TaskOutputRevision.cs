/*
 * Validates the inputs and stored history for replacing a Task's output. Descendants checks a
 * workflow's step list and walks breadth-first from the chosen step along After links, collecting
 * every step downstream of it. Feedback trims and length-checks the user's change description.
 * ReadVersions parses the stored version-history JSON and re-validates each Previous/Replacement
 * pair through TaskProducedFiles.Read. Every rejection throws InvalidOperationException with a
 * user-facing message.
 */
using System.Text.Json;

namespace ZalvoTo.Shared.Services;

/// <summary>Immutable, server-issued one-time confirmation for a Task output replacement.</summary>
public sealed record TaskOutputRevisionPreview(
    string Token,
    Guid RootId,
    Guid StepId,
    string Title,
    string Feedback,
    IReadOnlyList<TaskOutputRevisionStep> Affected,
    int PreservedSteps,
    string Scope,
    DateTimeOffset ExpiresAt,
    IReadOnlyList<string> SceneIds = null);

/// <summary>User-visible claim record. Concrete files live only on the Task Output.</summary>
public sealed record TaskOutputVersion(
    Guid ChangeId,
    DateTimeOffset ChangedAt,
    string Feedback,
    TaskProducedFile Previous,
    TaskProducedFile Replacement);

/// <summary>Pure, device-independent Task Output revision rules.</summary>
public static class TaskOutputRevision
{
    public const string VersionsKey = "TaskOutputVersionsV1";
    public const string LatestChangeKey = "TaskOutputLatestChangeV1";
    /// <summary>
    /// ReadVersions rejects any history holding more than 12 entries.
    /// </summary>
    public const int HistoryLimit = 12;

    public static bool IsDocumentKind(string kind)
        => kind is "analyze" or "summarize" or "create" or "research" or "decision" or "output";

    /// <summary>Execute, validate and revise steps change the Task's local website files.</summary>
    public static bool IsSandboxedWebsiteStep(MindMapStateService.CanvasTaskPanelStep step)
        => step.Kind is "execute" or "validate" or "revise";

    public static TaskOutputRevisionStep ToSupportedStep(MindMapStateService.CanvasTaskPanelStep step)
        => new(step.Id, step.Title, step.Kind, IsSandboxedWebsiteStep(step));

    /// <summary>The selected Task and every Task downstream of it.</summary>
    public static IReadOnlySet<Guid> Descendants(
        Guid start, IReadOnlyList<MindMapStateService.CanvasTaskPanelStep> steps)
    {
        // Accepts only 1 to 24 steps with unique ids that include start. For example, 25 steps or
        // two steps sharing an id both throw.
        if (steps.Count is < 1 or > 24 ||
            steps.Select(s => s.Id).Distinct().Count() != steps.Count ||
            !steps.Any(s => s.Id == start))
        {
            throw new InvalidOperationException("This Task does not have a supported workflow.");
        }

        var known = steps.Select(s => s.Id).ToHashSet();
        if (steps.Any(s => s.After.Any(p => !known.Contains(p))))
        {
            throw new InvalidOperationException("A required workflow step is missing.");
        }
        // Keys and predecessor sets are passed as "D"-format strings. The return value is
        // discarded, so the call matters only for its effect, including any exception it throws.
        CanvasTaskDependencies.Order(steps.ToDictionary(
            s => s.Id.ToString("D"),
            s => s.After.Select(p => p.ToString("D")).ToHashSet()));

        // The result includes start itself. Add returns false for a step already collected, so a
        // step is queued at most once. For A→B, A→C, B→D, C→D, D is enqueued a single time.
        var result = new HashSet<Guid> { start };
        var queue = new Queue<Guid>();
        queue.Enqueue(start);
        while (queue.TryDequeue(out var id))
        {
            // Each dequeue scans the whole list for steps whose After contains id.
            foreach (var next in steps.Where(s => s.After.Contains(id)))
            {
                if (result.Add(next.Id)) queue.Enqueue(next.Id);
            }
        }
        return result;
    }

    public static string Feedback(string text)
    {
        // Null becomes an empty string and then fails the length check. The bounds apply after
        // trimming.
        var value = (text ?? "").Trim();
        if (value.Length is < 3 or > 2000 || ProjectLaunchPolicy.ContainsSecret(value))
            throw new InvalidOperationException(
                "Describe the change in 3–2,000 characters. Do not include passwords or API keys.");
        return value;
    }

    public static IReadOnlyList<TaskOutputVersion> ReadVersions(
        string json, Guid root, Guid step)
    {
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<TaskOutputVersion>();
        // The size cap is checked before any deserialization work.
        if (json.Length > 70_000)
            throw new InvalidOperationException("Output history is too large.");
        var versions = JsonSerializer.Deserialize<List<TaskOutputVersion>>(json, ProductionSpacePolicy.Json)
            ?? throw new InvalidOperationException("Output history is unreadable.");
        if (versions.Count > HistoryLimit || versions.Any(v =>
                v == null || v.ChangeId == Guid.Empty || v.Feedback == null || v.Feedback.Length > 2000))
        {
            throw new InvalidOperationException("Output history has an unsupported format.");
        }
        foreach (var version in versions)
        {
            // Each pair is serialized back to JSON so TaskProducedFiles.Read can apply its checks
            // for this root and step. Any file that is not a "document" or exceeds 1,000,000 bytes
            // fails the whole history.
            if (TaskProducedFiles.Read(JsonSerializer.Serialize(
                    new[] { version.Previous, version.Replacement }, ProductionSpacePolicy.Json),
                    root, step).Any(
                    f => f.Kind != "document" || f.Bytes > 1_000_000))
                throw new InvalidOperationException("Output history is not a document version.");
        }
        return versions;
    }
}
