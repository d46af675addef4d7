/*
 * Turns a reviewed Canvas plan of work items into a Task-owned Program, then checks that Program
 * later. ValidateDependencies checks lifecycle names and the After graph. Create calls it, then
 * builds one work Block per item plus a flow Edge from each dependency to its dependent. Bind
 * stores the Program id with a hash of its serialized form, and ValidateBinding recomputes that
 * hash, so any change to the Program after Bind makes it throw.
 */
using System.Text.Json;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;

/// <summary>Binds prompt assignments to one durable Task plan and its explicitly authored Program Block.</summary>
public static class CanvasBusinessWorkPolicy
{
    public const string BindingKey = "CanvasBusinessWorkBindingV1";
    public const string StartedKey = "CanvasBusinessWorkStartedV1";

    /// <summary>Validates reviewed lifecycle and dependency metadata before Task creation.</summary>
    public static void ValidateDependencies(IReadOnlyList<CanvasWorkspaceWork> work)
    {
        if (work.Any(w => w.RunPolicy is not null && !CanvasBusinessOperationsPolicy.Kinds.Contains(w.RunPolicy)))
            throw new InvalidOperationException("Unsupported work lifecycle; no operation was started.");
        // ToDictionary throws on duplicate keys, so every work Key must be unique before the
        // dependency checks run.
        var byKey = work.ToDictionary(w => w.Key, StringComparer.Ordinal);
        // Each item needs a non-null After list of at most 11 distinct keys, none of them its own
        // and all present in this plan; an empty list means no dependencies.
        foreach (var item in work)
            if (item.After is null || item.After.Length > 11 || item.After.Distinct(StringComparer.Ordinal).Count() != item.After.Length ||
                item.After.Any(key => key is null || key == item.Key || !byKey.ContainsKey(key)))
                throw new InvalidOperationException("A Canvas work dependency must name another work item in this proposal, once only.");
        // A depth-first search where state 0 is unvisited, 1 is on the current path and 2 is
        // finished; Cycle returns true when no cycle is reachable from the key.
        var states = new Dictionary<string, byte>(StringComparer.Ordinal);
        // Reaching a key in state 1 means the path looped back. For example, with A after B and B
        // after A, Walk(A) marks A, then Walk(B) marks B, then A is found in state 1, so false
        // propagates up and the method throws.
        bool Cycle(string key) => states.GetValueOrDefault(key) switch { 1 => false, 2 => true, _ => Walk(key) };
        bool Walk(string key)
        {
            states[key] = 1;
            foreach (var dependency in byKey[key].After)
                if (!Cycle(dependency)) return false;
            states[key] = 2;
            return true;
        }
        if (work.Any(item => !Cycle(item.Key)))
            throw new InvalidOperationException("Canvas work dependencies contain a cycle. Use a reviewed Program Repeat for recurring work.");
    }


    /// <summary>Builds the sole Task-owned Program from the exact reviewed Canvas content and task identities.</summary>
    public static TaskBusinessProgram Create(Guid proposalId, CanvasWorkspacePlan plan, IReadOnlyDictionary<string, Guid> taskIds)
    {
        ValidateDependencies(plan.Work);
        // Besides the count of 1 to 12, every work Key needs its own non-empty Task id, ids may
        // not repeat, and none may equal proposalId.
        if (plan.Work.Length is < 1 or > 12 || taskIds.Count != plan.Work.Length ||
            plan.Work.Any(w => !taskIds.TryGetValue(w.Key, out var id) || id == Guid.Empty) ||
            taskIds.Values.Distinct().Count() != taskIds.Count || taskIds.Values.Contains(proposalId))
            throw new InvalidOperationException("Canvas work must bind one unique existing Task to each reviewed assignment.");
        var program = TaskBusinessProgramPolicy.Create(proposalId, string.IsNullOrWhiteSpace(plan.Summary) ? "Complete the reviewed Canvas business work." : plan.Summary);
        foreach (var item in plan.Work)
        {
            var title = item.Title.Trim();
            // A title of 200 characters is cut to 159 plus the ellipsis, giving 160. If position
            // 158 holds a high surrogate, the cut moves to 158 so no half pair is left.
            if (title.Length > 160) { var i = char.IsHighSurrogate(title[158]) ? 158 : 159; title = title[..i] + "…"; }
            program.Blocks.Add(new() { Id = taskIds[item.Key], Kind = "work", Title = title.Length == 0 ? "Canvas work" : title,
                Instruction = "Execute the full reviewed instruction on the bound original Canvas Task, using its selected sources and required completion checks." });
            foreach (var dependency in item.After) program.Edges.Add(new(taskIds[dependency], taskIds[item.Key], "flow"));
        }
        TaskBusinessProgramPolicy.Validate(program, proposalId);
        return program;
    }

    /// <summary>Serializes the linked Program identity and its definition hash.</summary>
    public static string Bind(TaskBusinessProgram program)
        => JsonSerializer.Serialize(new CanvasBusinessWorkBinding(program.ProgramId, CanvasBusinessPolicy.Hash(TaskBusinessProgramPolicy.Serialize(program))), CanvasWorkspaceRevisionPolicy.Json);

    /// <summary>Requires the persisted binding to match a still-unchanged, ordinary linked Program.</summary>
    public static void ValidateBinding(string? bindingJson, TaskBusinessProgram program)
    {
        if (string.IsNullOrWhiteSpace(bindingJson) || bindingJson.Length > 1024)
            throw new InvalidOperationException("The Canvas business work binding is missing or invalid.");
        var b = JsonSerializer.Deserialize<CanvasBusinessWorkBinding>(bindingJson, CanvasWorkspaceRevisionPolicy.Json);
        // Besides a matching id and hash, the Program must still hold 1 to 12 Blocks, every one of
        // kind work with no parent.
        if (b is null || b.ProgramId != program.ProgramId ||
            b.DefinitionSha256 != CanvasBusinessPolicy.Hash(TaskBusinessProgramPolicy.Serialize(program)) || program.Blocks.Count is < 1 or > 12 ||
            program.Blocks.Any(b => b.Kind != "work" || b.ParentId != Guid.Empty))
            throw new InvalidOperationException("The linked business definition changed. Prepare a new reviewed Canvas revision before starting it.");
    }
}
