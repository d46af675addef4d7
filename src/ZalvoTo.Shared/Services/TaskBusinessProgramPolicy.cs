/*
 * Defines and enforces a bounded business program: typed blocks, optionally nested under group or
 * repeat blocks, linked by flow or choice edges. Read and Serialize wrap JSON storage with a
 * character cap and a full Validate pass. Create builds a program from task steps, and NewBlock
 * builds one block with default text and control settings; both validate before returning.
 * Validate checks identity and bounds, then each block (with kind-specific settings checked by
 * ValidateControl), then the parent hierarchy, edges, acyclicity within each scope, and decision
 * routing. Rule violations throw InvalidOperationException, except an unknown kind in NewBlock,
 * which throws ArgumentOutOfRangeException.
 */
using System.Text.RegularExpressions;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Canonical business-program contract. It deliberately supports only
/// deterministic finite control: no arbitrary code or unbounded recursion
/// is accepted.
/// </summary>
public static class TaskBusinessProgramPolicy
{
    public const string Key = "TaskBusinessProgramV1";
    public const string LayoutKey = "TaskBusinessProgramLayoutV1";
    public static readonly string[] BlockKinds = ["work", "group", "decision", "repeat", "event-wait", "human-review"];
    public static readonly string[] EdgeKinds = ["flow", "choice"];
    /// <summary>
    /// The same cap is checked in two places: on the raw text before Read deserializes it, and on
    /// the produced text after Serialize writes it.
    /// </summary>
    public const int MaxSavedCharacters = 360_000;
    /// <summary>
    /// Validate enforces both counts on every program. Create trims its input to MaxBlocks, so an
    /// oversized step list cannot fail the count check.
    /// </summary>
    public const int MaxBlocks = 384;
    public const int MaxEdges = 1152;
    /// <summary>
    /// Choice ids are a lowercase letter followed by up to 39 lowercase letters, digits,
    /// underscores or hyphens, so 1–40 characters. For example, "continue" matches and "Continue"
    /// does not.
    /// </summary>
    private static readonly Regex ChoiceIdRegex = new("^[a-z][a-z0-9_-]{0,39}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static TaskBusinessProgram Read(string json, Guid rootId)
    {
        // The length test runs before deserializing, so an oversized payload is rejected without
        // being parsed.
        if (string.IsNullOrWhiteSpace(json) || json.Length > MaxSavedCharacters)
            throw new InvalidOperationException("The business program is missing or too large.");
        var program = global::System.Text.Json.JsonSerializer.Deserialize<TaskBusinessProgram>(
            json,
            ProductionSpacePolicy.Json);
        if (program is null)
            throw new InvalidOperationException("The business program is unreadable.");
        // The caller's rootId must match the stored RootId. This ties a loaded program to the task
        // it was read for.
        Validate(program, rootId);
        return program;
    }

    public static string Serialize(TaskBusinessProgram program)
    {
        // The program is checked against its own RootId, so this catches internal inconsistencies
        // but not a program attached to the wrong root.
        Validate(program, program.RootId);
        var json = global::System.Text.Json.JsonSerializer.Serialize(
            program,
            ProductionSpacePolicy.Json);
        // The program can pass the block and edge limits and still produce JSON over
        // MaxSavedCharacters, so the serialized length is checked separately.
        if (json.Length > MaxSavedCharacters)
            throw new InvalidOperationException(
                "The business program is too large to save.");
        return json;
    }

    public static TaskBusinessProgram Create(Guid rootId, string goal,
        IReadOnlyList<MindMapStateService.CanvasTaskPanelStep>? steps = null)
    {
        // The trimmed goal is what gets stored, so surrounding whitespace never reaches the saved
        // program.
        goal = Text(goal, 12_000, "Business program goal");
        var now = DateTimeOffset.UtcNow;
        var p = new TaskBusinessProgram { RootId = rootId, ProgramId = Guid.NewGuid(), Goal = goal, CreatedAt = now, UpdatedAt = now };
        if (steps is { Count: > 0 })
        {
            // Only the first MaxBlocks steps become blocks. Dependencies on dropped steps are
            // filtered out by the id set below. Edges are added only for the kept steps, so a
            // step past the limit adds no edges.
            foreach (var s in steps.Take(MaxBlocks))
                p.Blocks.Add(new TaskBusinessProgramBlock { Id = s.Id, Kind = "work",
                    Title = Text(s.Title, 160, "Block title"),
                    Instruction = Text(s.Instruction, 6_000, "Block instruction") });
            // Only ids of steps that became blocks are kept here. For example, with 400 steps, a
            // dependency on step 390 is silently dropped instead of producing an edge to a missing
            // block.
            var ids = p.Blocks.Select(block => block.Id).ToHashSet();
            foreach (var s in steps.Take(MaxBlocks))
                foreach (var prior in s.After.Where(ids.Contains))
                    p.Edges.Add(new TaskBusinessProgramEdge(prior, s.Id, "flow"));
        }
        // Validation still runs after filtering. Duplicate step ids, or dependencies that form a
        // cycle among the kept steps, make Create throw.
        Validate(p, rootId);
        return p;
    }

    public static void Validate(TaskBusinessProgram program, Guid rootId)
    {
        // A single combined guard covers identity (non-empty ids, matching root), the 1–1,000,000
        // revision range, timestamp order, and collection nullness and size. Later loops can then
        // iterate Blocks and Edges without null checks on the collections themselves.
        if (program is null || program.Version != 1 || rootId == Guid.Empty ||
            program.RootId != rootId || program.ProgramId == Guid.Empty ||
            program.Revision < 1 || program.Revision > 1_000_000 ||
            program.CreatedAt == default || program.UpdatedAt < program.CreatedAt ||
            program.Blocks is null || program.Blocks.Count > MaxBlocks ||
            program.Edges is null || program.Edges.Count > MaxEdges)
            throw new InvalidOperationException("The business program identity or bounds are invalid.");
        // The discard pattern appears throughout Validate. Text is called only for its length
        // check, and the stored value is left as it is, even if it has surrounding whitespace.
        _ = Text(program.Goal, 12_000, "Business program goal");
        var ids = new HashSet<Guid>();
        foreach (var block in program.Blocks)
        {
            // ids.Add returns false for a repeated id. That makes this one condition reject both
            // empty and duplicate block ids, and it also lets the ToDictionary call below run
            // without a duplicate-key failure.
            if (block is null || block.Id == Guid.Empty || !ids.Add(block.Id) ||
                !BlockKinds.Contains(block.Kind))
                throw new InvalidOperationException("The business program has an invalid or duplicate block.");
            if (block.ParentId == block.Id) throw new InvalidOperationException("A business program block cannot contain itself.");
            _ = Text(block.Title, 160, "Block title");
            _ = Text(block.Instruction, 6_000, "Block instruction");
            ValidateControl(block);
        }
        // byId is built only after uniqueness is proven, and the hierarchy and edge checks below
        // use it for lookups.
        var byId = program.Blocks.ToDictionary(block => block.Id);
        foreach (var block in program.Blocks.Where(block => block.ParentId != Guid.Empty))
        {
            // A parent must exist and be a group or repeat. Decision, work, event-wait and
            // human-review blocks cannot contain other blocks.
            if (!byId.TryGetValue(block.ParentId, out var parent) ||
                parent.Kind is not ("group" or "repeat"))
                throw new InvalidOperationException("Nested business work must belong to a group or repeat block.");
            // This walks up from the parent, recording each visited id, and throws if an id
            // repeats or an ancestor is missing. For example, with A under B and B under A: seen
            // starts {A}, B is added, the lookup returns A, and adding A again fails.
            var seen = new HashSet<Guid> { block.Id };
            var current = parent;
            while (current.ParentId != Guid.Empty)
                if (!seen.Add(current.Id) || !byId.TryGetValue(current.ParentId, out current))
                    throw new InvalidOperationException("The business program contains a hierarchy cycle.");
        }
        var edgeKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var edge in program.Edges)
        {
            // from.ParentId must equal to.ParentId, so edges connect only siblings in the same
            // scope. A nested block can never be wired to a block outside its container.
            if (edge is null || edge.FromId == Guid.Empty || edge.ToId == Guid.Empty ||
                edge.FromId == edge.ToId || !byId.TryGetValue(edge.FromId, out var from) ||
                !byId.TryGetValue(edge.ToId, out var to) || from.ParentId != to.ParentId ||
                !EdgeKinds.Contains(edge.Kind))
                throw new InvalidOperationException("The business program has an invalid cross-scope or unsupported edge.");
            // A null CaseId is treated as empty, and surrounding spaces are ignored for the choice
            // checks and the duplicate key.
            var caseId = (edge.CaseId ?? "").Trim();
            if (edge.Kind == "choice")
            {
                // The case id must name a choice declared on the source decision. The comparison
                // against from.Decision's choices is exact and ordinal.
                if (from.Kind != "decision" || !ChoiceIdRegex.IsMatch(caseId) ||
                    from.Decision?.Choices.Any(choice => choice.Id == caseId) != true)
                    throw new InvalidOperationException("Choice edges must use a declared decision option.");
            }
            else
            {
                // A decision may leave only through choice edges. Any plain flow edge out of a
                // decision is rejected, even if it has no case id.
                if (from.Kind == "decision")
                    throw new InvalidOperationException("A decision must route through a named choice, not an unlabeled flow.");
                if (caseId.Length > 0)
                    throw new InvalidOperationException("Only choice edges may name a decision option.");
            }
            // The key joins both ids, the kind and the trimmed case id, for example
            // "…|…|choice|continue". Identical edges collide even when their CaseId differs only
            // by surrounding spaces.
            if (!edgeKeys.Add($"{edge.FromId:D}|{edge.ToId:D}|{edge.Kind}|{caseId}"))
                throw new InvalidOperationException("The business program contains a duplicate edge.");
        }
        // Each distinct parent id forms one scope, and Guid.Empty is always added so that
        // top-level blocks are checked even when every block is nested.
        foreach (var scope in program.Blocks.Select(block => block.ParentId)
                     .Append(Guid.Empty).Distinct())
        {
            var scoped = program.Blocks.Where(block => block.ParentId == scope)
                .Select(block => block.Id).ToHashSet();
            // Only edges with both ends in this scope are used. Multiple edges between the same
            // pair, such as several choices leading to one block, collapse to one target.
            var outgoing = program.Edges
                .Where(edge => scoped.Contains(edge.FromId) && scoped.Contains(edge.ToId))
                .GroupBy(edge => edge.FromId)
                .ToDictionary(group => group.Key,
                    group => group.Select(edge => edge.ToId).Distinct().ToArray());
            // 0 unvisited, 1 exploring, 2 complete. This rejects ordinary
            // recursion; only a separately validated repeat block may loop.
            var state = new Dictionary<Guid, byte>();
            // This is a depth-first search. Reaching a block whose state is still 1 means the
            // search came back to a block on the current path, which is a cycle. A state of 2 lets
            // shared successors be skipped after their first full visit.
            bool Visit(Guid id)
            {
                var value = state.GetValueOrDefault(id);
                if (value == 1) return false;
                if (value == 2) return true;
                state[id] = 1;
                foreach (var next in outgoing.GetValueOrDefault(id) ?? Array.Empty<Guid>())
                    if (!Visit(next)) return false;
                state[id] = 2;
                return true;
            }
            // Every block in the scope is used as a start, so disconnected parts of the graph are
            // checked too. Recursion depth is at most the number of blocks in the scope, which is
            // bounded by MaxBlocks.
            if (scoped.Any(id => !Visit(id)))
                throw new InvalidOperationException("Ordinary business program edges must stay acyclic. Use a repeat block instead of a reverse dependency.");
        }
        foreach (var decision in program.Blocks.Where(block => block.Kind == "decision"))
        {
            // The edge-key check only catches identical edges. This step also rejects one case id
            // routed to two different targets, for example "stop" leading to both X and Y.
            var routes = program.Edges.Where(edge => edge.FromId == decision.Id && edge.Kind == "choice")
                .Select(edge => edge.CaseId).ToArray();
            if (routes.Distinct(StringComparer.Ordinal).Count() != routes.Length)
                throw new InvalidOperationException("Each decision option may route to at most one next block.");
        }
    }

    public static TaskBusinessProgramBlock NewBlock(string kind, string? title = null,
        Guid parentId = default)
    {
        // Only the six listed kinds are accepted. Any other string fails here before a block is
        // built.
        if (!BlockKinds.Contains(kind)) throw new ArgumentOutOfRangeException(nameof(kind));
        // parentId defaults to Guid.Empty, which places the block at the top level. Validate
        // checks a non-empty parent later, when the block is inside a program.
        var block = new TaskBusinessProgramBlock
        {
            Id = Guid.NewGuid(), ParentId = parentId, Kind = kind,
            Title = Text(string.IsNullOrWhiteSpace(title) ? DefaultTitle(kind) : title,
                160, "Block title"),
            Instruction = kind switch
            {
                "decision" => "Choose one reviewed path from the recorded business state.",
                "repeat" => "Run this work as a new occurrence while the reviewed continue condition remains true.",
                "event-wait" => "Wait without AI calls until the exact reviewed event condition is recorded.",
                "human-review" => "Ask for the business decision that cannot be made safely from the current evidence.",
                "group" => "A reusable group of business work.",
                _ => "Describe the concrete business work and its completion evidence."
            }
        };
        // The two default choices, "continue" and "stop", meet the minimum of two and match
        // ChoiceIdRegex.
        if (kind == "decision")
            block.Decision = new TaskBusinessProgramDecision { Choices =
            [
                new("continue", "Continue", "Continue this path."),
                new("stop", "Stop", "Stop this path.")
            ] };
        if (kind == "repeat")
            block.Repeat = new TaskBusinessProgramRepeat(12,
                "Continue only when the previous occurrence produced new evidence or scheduled work remains.",
                "Stop when the goal is met, the limit is reached, or there is no useful progress.",
                "Use the previous occurrence result as data for the next occurrence.");
        if (kind == "event-wait")
            block.Event = new TaskBusinessProgramEvent("user-reported",
                "Record the exact external result this branch is waiting for.",
                "Match the same business/work/customer/order context.", 720);
        // The assembled block goes through the same kind-specific rules used at save time, so
        // default arguments such as the repeat limit of 12 must fall inside the ranges
        // ValidateControl enforces.
        ValidateControl(block);
        return block;
    }

    /// <summary>
    /// Both "work" and any unlisted kind fall through to "Business work".
    /// </summary>
    public static string DefaultTitle(string kind) => kind switch
    {
        "group" => "Business work group",
        "decision" => "Business decision",
        "repeat" => "Repeat with new evidence",
        "event-wait" => "Wait for event",
        "human-review" => "Owner decision",
        _ => "Business work"
    };

    private static void ValidateControl(TaskBusinessProgramBlock block)
    {
        // Each control kind must carry exactly its own settings object, with the other two null.
        // The plain kinds (work, group, human-review) must carry none, as the final check
        // enforces.
        if (block.Kind == "decision")
        {
            // double.IsFinite comes before the range pattern because NaN fails both "< 0.5" and ">
            // 0.99", so the range pattern alone would accept NaN.
            if (block.Decision is null || block.Repeat is not null || block.Event is not null ||
                block.Decision.Choices is not { Count: >= 2 and <= 8 } ||
                block.Decision.Fallback is not ("human-review" or "stop") ||
                block.Decision.Mode is not ("manual" or "ai") ||
                block.Decision.Provider is not ("codex" or "jev") ||
                !double.IsFinite(block.Decision.MinConfidence) ||
                block.Decision.MinConfidence is < 0.5 or > 0.99)
                throw new InvalidOperationException("A decision block needs 2–8 choices, a manual/AI mode, a supported judgment provider, a 0.50–0.99 confidence threshold, and a bounded fallback.");
            _ = Text(block.Decision.Question, 2_000, "Decision question");
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var choice in block.Decision.Choices)
            {
                // Choice ids are compared ordinally and must be unique within the decision.
                // Validate relies on this when it matches choice edges to declared options.
                if (choice is null || !ChoiceIdRegex.IsMatch(choice.Id) || !ids.Add(choice.Id))
                    throw new InvalidOperationException("Decision choice IDs must be unique bounded identifiers.");
                _ = Text(choice.Label, 80, "Decision choice");
                _ = Text(choice.Description, 500, "Decision choice description");
            }
            return;
        }
        if (block.Kind == "repeat")
        {
            if (block.Repeat is null || block.Decision is not null || block.Event is not null ||
                block.Repeat.MaxOccurrences is < 1 or > 1000 ||
                block.Repeat.Mode is not ("manual" or "ai") ||
                block.Repeat.Provider is not ("codex" or "jev") ||
                !double.IsFinite(block.Repeat.MinConfidence) ||
                block.Repeat.MinConfidence is < 0.5 or > 0.99)
                throw new InvalidOperationException("A repeat block needs a 1–1,000 occurrence limit, manual/AI mode, supported judgment provider, and 0.50–0.99 confidence threshold.");
            _ = Text(block.Repeat.ContinueCondition, 2_000, "Repeat continue condition");
            _ = Text(block.Repeat.StopCondition, 2_000, "Repeat stop condition");
            _ = Text(block.Repeat.NextInput, 2_000, "Repeat next input");
            return;
        }
        if (block.Kind == "event-wait")
        {
            if (block.Event is null || block.Decision is not null || block.Repeat is not null ||
                block.Event.Source is not ("user-reported" or "timer") ||
                block.Event.ExpiresAfterHours is < 1 or > 8_760)
                throw new InvalidOperationException("An event block needs a supported source and bounded expiry.");
            _ = Text(block.Event.Condition, 2_000, "Event condition");
            // A user-reported event requires a correlation and must not have a due time. A timer
            // may omit the correlation but needs a due time in the years 2000–2100 and the
            // "run-once" missed policy.
            if (block.Event.Source == "user-reported")
            { _ = Text(block.Event.Correlation, 1_000, "Event correlation");
                if (block.Event.DueAtUtc is not null) throw new InvalidOperationException("A user-reported event cannot contain a timer due time."); }
            else
            { _ = TextOptional(block.Event.Correlation, 1_000, "Event correlation");
                if (block.Event.DueAtUtc is null || block.Event.DueAtUtc.Value.Year is < 2000 or > 2100 ||
                    block.Event.MissedPolicy != "run-once")
                    throw new InvalidOperationException("A timer event needs a valid UTC due time and run-once missed policy."); }
            return;
        }
        if (block.Decision is not null || block.Repeat is not null || block.Event is not null)
            throw new InvalidOperationException("Only matching control blocks may contain control settings.");
    }

    private static string TextOptional(string? value, int maximum, string label)
    {
        // Unlike Text, this accepts a null, empty or all-whitespace value and returns it trimmed
        // to "", while still enforcing the upper length limit.
        var text = (value ?? "").Trim();
        if (text.Length > maximum)
            throw new InvalidOperationException($"{label} must contain at most {maximum:N0} characters.");
        return text;
    }
    private static string Text(string? value, int maximum, string label)
    {
        var text = (value ?? "").Trim();
        // Null becomes empty and the value is trimmed before measuring, so an all-whitespace value
        // fails the minimum of one character. The N0 format adds culture-dependent digit grouping,
        // for example "1–12,000".
        if (text.Length is < 1 || text.Length > maximum)
            throw new InvalidOperationException($"{label} must contain 1–{maximum:N0} characters.");
        return text;
    }
}
