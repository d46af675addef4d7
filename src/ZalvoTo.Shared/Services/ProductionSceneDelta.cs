using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Incremental display frame. A full frame carries every object; otherwise
/// only changed objects are sent, and header, artifacts and tasks are present
/// only when they changed.
/// </summary>
public sealed record ProductionSceneDelta(
    string Channel,
    long Sequence,
    long BaseSequence,
    bool Full,
    Guid RootId,
    Guid? BoardId,
    string SceneMode,
    Services.ProductionSnapshot? State,
    IReadOnlyList<ProductionObject> ChangedObjects,
    IReadOnlyList<ProductionArtifact>? Artifacts,
    IReadOnlyList<ProductionTaskChoice>? Tasks);

/// <summary>Pure diff rules for the display contract.</summary>
public static class ProductionSceneDeltaPolicy
{
    /// <summary>
    /// Emptying the lists leaves only scalar fields for record equality. Record equality would
    /// compare list members by reference, so the lists are compared separately with SequenceEqual.
    /// </summary>
    private static ProductionSnapshot Header(ProductionSnapshot value) =>
        value with { Objects = [], Artifacts = [], Tasks = [] };

    /// <summary>
    /// Compare object state, with list members compared by content
    /// rather than by reference.
    /// </summary>
    public static bool SameObject(ProductionObject left, ProductionObject right) =>
        ReferenceEquals(left, right) || (left with
        {
            After = right.After,
            Components = right.Components,
            WorkTrace = right.WorkTrace,
        } == right &&
            left.After.SequenceEqual(right.After) &&
            left.Components.SequenceEqual(right.Components) &&
            (ReferenceEquals(left.WorkTrace, right.WorkTrace) ||
                (left.WorkTrace ?? []).SequenceEqual(right.WorkTrace ?? [])));

    /// <summary>
    /// Null means nothing changed: header, artifacts, tasks and objects
    /// are all the same.
    /// </summary>
    public static ProductionSceneDelta? Create(
        ProductionSnapshot? previous,
        ProductionSnapshot next,
        string channel,
        long sequence,
        bool forceFull = false)
    {
        // A sequence of at least 1 keeps BaseSequence, which is sequence minus 1, at zero or
        // above.
        if (string.IsNullOrWhiteSpace(channel) || sequence < 1)
            throw new ArgumentException("A display update requires its channel and increasing sequence.");

        // Any change of root, board, mode, or the ordered list of object ids forces a full frame,
        // because a partial one could not be applied by position.
        var suppliedFull = forceFull || previous is null ||
            previous.RootId != next.RootId ||
            previous.BoardId != next.BoardId ||
            previous.SceneMode != next.SceneMode ||
            !previous.Objects.Select(o => o.Id).SequenceEqual(next.Objects.Select(o => o.Id));
        // Short-circuit keeps previous from being dereferenced when it is null, because
        // suppliedFull is already true then. A header-only change sends State without marking the
        // frame Full.
        var needsFull = suppliedFull ||
            Header(previous!) != Header(next);
        var artifacts = suppliedFull || !previous!.Artifacts.SequenceEqual(next.Artifacts);
        var tasks = suppliedFull || !previous!.Tasks.SequenceEqual(next.Tasks);
        // Comparing by position is valid only because, when not full, both snapshots hold the same
        // object ids in the same order. Example: ids [a,b] and [a,b] with only b changed sends
        // [b].
        var objects = suppliedFull ?
            next.Objects :
            next.Objects.Where((o, n) => !SameObject(previous!.Objects[n], o)).ToArray();

        // Returns null only when the header, artifacts, tasks and every object are unchanged.
        return !suppliedFull && !needsFull && !artifacts && !tasks &&
            objects.Count == 0
                ? null
                : new(channel, sequence, sequence - 1, suppliedFull, next.RootId,
                    next.BoardId, next.SceneMode,
                    needsFull ? Header(next) : null, objects,
                    artifacts ? next.Artifacts : null, tasks ? next.Tasks : null);
    }
}

/// <summary>
/// Display shape of one task on the board.
/// </summary>
public sealed record ProductionObject(
    string Id,
    string Title,
    string Kind,
    string Status,
    string Instruction,
    string Result,
    string Error,
    IReadOnlyList<string> After,
    IReadOnlyList<string> Components,
    string Agent = "",
    string Activity = "",
    string DetailId = "",
    string ParentId = "",
    IReadOnlyList<ProductionWorkTraceNode>? WorkTrace = null);
