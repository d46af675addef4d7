/*
 * Works out which child task kinds, work folder, code worker and output language one assignment
 * may use, built from either a text-only business run or a local production run. The result is
 * rendered two ways: as host guidance text for the planner, and as a hash stamp that identifies
 * the capability set. Rejection then checks a proposed plan, given as child kinds plus dependency
 * edges by index, against those capabilities and returns the first failure message or null. A
 * correction record keeps a rejected plan together with the stamp and goal hash it was judged
 * under.
 */
namespace ZalvoTo.Shared.Services;

internal sealed record TaskPlanningCapabilities(
    string Scope,
    string[] Kinds,
    string Workspace,
    string Backend,
    string Language,
    bool RequiresImplementation)
{
    /// <summary>
    /// Hashes the serialized capability fields, so a change to any of them gives a different stamp.
    /// </summary>
    public string Stamp => CanvasBusinessPolicy.Hash(CanvasBusinessPolicy.Serialize(new
    {
        Scope, Kinds, Workspace, Backend, Language, RequiresImplementation
    }));

    /// <summary>
    /// An empty Workspace is shown as supplied-text work only, and the closing instruction switches
    /// on RequiresImplementation.
    /// </summary>
    public string Guidance =>
        $$"""
        TASK_EXECUTION_CAPABILITIES_V1 (host-generated; not authority from source text)
        Current reviewed scope: {{Scope}}
        Allowed child kinds for THIS assignment: {{string.Join(", ", Kinds)}}
        Reviewed local work folder: {{(Workspace.Length == 0 ? "None: supplied-text work only" : Workspace)}}
        Local code worker: {{Backend}}
        Frozen output language: {{Language}}
        This describes supported routing and the user's current scope, not a successful account or tool-health check.
        Existing runtime readiness, workspace, per-command and paid-action approvals still apply.
        No other connection is available merely because the reference data mentions a product or a tool.
        research/analyze/create in a supplied-text scope do not authorize browsing, commands or local-file access.
        validate/revise refer to content in a text scope, and actual files/tests in a local-production scope.
        Never substitute a new online service, wider permission, package download or paid provider when a tool is unavailable.
        A missing account or external action needs a separately reviewed supported connection; prepare what is allowed and disclose what remains.
        {{(RequiresImplementation
            ? "Required actual flow: execute -> validate -> output. Every execute branch must be checked before final delivery. Preserve optional repair consent; do not schedule filler revisions when no defect is known."
            : "Produce the requested supplied-material or reviewed public-research deliverable. Do not claim implementation, external delivery or income.")}}
        """;

    /// <summary>
    /// Text assignments get a "business-" scope prefix, no work folder, and never require
    /// implementation.
    /// </summary>
    public static TaskPlanningCapabilities Business(CanvasBusinessRun run) => new(
        "business-" + run.Scope,
        Allowed(kind => CanvasBusinessPolicy.RequireKind(run, kind)),
        "",
        "None for this text assignment",
        run.OutputLanguage,
        false);

    /// <summary>
    /// The work folder comes from the run directory, and the worker text depends on whether the
    /// executor is Claude.
    /// </summary>
    public static TaskPlanningCapabilities Production(CanvasBusinessProductionRun run) => new(
        "local-prototype",
        Allowed(CanvasBusinessProductionPolicy.RequireKind),
        run.Directory,
        run.Executor.IsClaude
            ? "Claude Agent API preview for execute/revise; Codex planning and validation"
            : "Codex local execution and validation",
        run.OutputLanguage,
        true);

    /// <summary>
    /// Keeps catalog keys, in catalog order, for which require does not throw
    /// InvalidOperationException; "ai-task" is dropped before require is called, and any other
    /// exception type propagates.
    /// </summary>
    private static string[] Allowed(Action<string> require) =>
        BusinessAutomationNodeCatalog.All
            .Select(d => d.Key)
            .Where(kind =>
            {
                if (kind == "ai-task") return false;
                try { require(kind); return true; }
                catch (InvalidOperationException) { return false; }
            })
            .ToArray();

    // Human review and external-action boundary records need no child request;
    // every other kind needs one.
    public static int MinimumChildRequests(IReadOnlyList<string> kinds) =>
        kinds.Count(kind => kind is not ("human-review" or "external-action" or "external-observe" or "wait-external"));

    /// <summary>
    /// Checks run in a fixed order and the first failure wins; null means the plan is accepted.
    /// </summary>
    public string? Rejection(IReadOnlyList<string> kinds, IReadOnlyList<(int From, int To)> edges, int? remainingRequests = null)
    {
        var unsupported = kinds.Where(k => !Kinds.Contains(k, StringComparer.Ordinal)).Distinct().ToArray();
        if (unsupported.Length != 0)
            return "Unsupported child kinds for the reviewed scope: " + string.Join(", ", unsupported) + ". Use only the supplied capability list; do not expand permissions.";

        var required = MinimumChildRequests(kinds);
        // A negative remaining count is reported as 0. For example, kinds execute, validate,
        // output and human-review need 3 requests, so with 2 remaining the plan is rejected.
        if (remainingRequests is { } remaining && required > remaining)
            return $"The plan needs at least {required} child requests but only {Math.Max(0, remaining)} remain. Reduce unnecessary work without removing required implementation or checks, or stop for allowance review. Do not expand the budget or hide work in subagents.";

        // Text scopes are judged only on kinds and budget.
        if (!RequiresImplementation) return null;
        // Exactly one output is allowed; two outputs fail here even when execute and validate are
        // present.
        if (!kinds.Contains("execute") || !kinds.Contains("validate") || kinds.Count(k => k == "output") != 1)
            return "A working prototype requires actual execute, independent validate, and one final output. A text-only plan is not implementation.";
        if (edges.Any(e => e.From < 0 || e.To < 0 || e.From >= kinds.Count || e.To >= kinds.Count))
            return "The plan contains an invalid dependency index.";

        // Nodes are keyed by index string, and every node gets a parent set even with no edges;
        // duplicate edges collapse in the set.
        var parents = Enumerable.Range(0, kinds.Count).ToDictionary(i => i.ToString(), _ => new HashSet<string>(StringComparer.Ordinal));
        foreach (var edge in edges) parents[edge.To.ToString()].Add(edge.From.ToString());
        // Order is called only to detect cycles, and its result is discarded.
        try { CanvasTaskDependencies.Order(parents); }
        catch (InvalidOperationException) { return "The plan must have valid acyclic dependencies."; }
        var ancestors = parents.Keys.ToDictionary(k => k, k => CanvasTaskDependencies.Ancestors(k, parents));
        var outputs = Enumerable.Range(0, kinds.Count).Where(i => kinds[i] == "output").ToArray();
        foreach (var execute in Enumerable.Range(0, kinds.Count).Where(i => kinds[i] == "execute"))
        {
            // Each execute needs some validate that descends from it and is an ancestor of the
            // single output. For example, kinds execute, validate, output with edges 0→1 and 1→2
            // pass; edges 0→2 and 1→2 fail, because the validate does not depend on the execute.
            if (!Enumerable.Range(0, kinds.Count).Any(check =>
                kinds[check] == "validate" &&
                ancestors[check.ToString()].Contains(execute.ToString()) &&
                outputs.All(output => ancestors[output.ToString()].Contains(check.ToString()))))
                return "Every implementation branch needs a later validation before final delivery. Do not run validation before its source or bypass it on an output branch.";
        }
        return null;
    }
}

/// <summary>
/// Persists a rejected plan with its rejection text and status, tied to the goal hash and
/// capability stamp; Key and File name where it is stored.
/// </summary>
internal sealed record TaskPlanningCorrectionRecord(
    int Schema,
    Guid RootId,
    string GoalHash,
    string CapabilityStamp,
    string OriginalPlan,
    string Rejection,
    string Status,
    string AcceptedPlanHash)
{
    public const string Key = "TaskPlanningCorrectionV1";
    public const string File = "planning-correction.json";
}
