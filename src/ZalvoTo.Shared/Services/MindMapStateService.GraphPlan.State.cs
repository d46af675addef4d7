/*
 * Turns a Task goal into a graph plan and turns planned steps into node settings. If the Task has
 * planning capabilities, only a capability-checked plan is used. Otherwise a prompt listing the
 * catalog's step kinds, pins and the remaining request allowance goes to the selected provider
 * with a JSON schema. The answer's first JSON object is then read loosely, and step indexes are
 * remapped after invalid steps are dropped. An unusable answer falls back to a rule-based plan,
 * except for a creative Task, which fails instead. Helpers map a step kind to its intent and
 * metadata, build titles and instructions, and requeue the final delivery after the goal review
 * adds work.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Task graph planning: the plan a planner model returns (steps by index, edges by index and pin),
/// how it is asked for and read, the rule-based fallback plans, and how a planned step becomes a
/// workflow node (its intent, title, instruction and spacing).
/// </summary>
public partial class MindMapStateService : IMindMapService
{
    /// <summary>Horizontal gap between generated steps and between the Task and its first step.</summary>
    private const double GeneratedBusinessAutomationGraphGapX = 120d;

    /// <summary>One planned step. Only a human-review step carries an information request.</summary>
    private sealed record BusinessAutomationGraphNodePlan(
        string Kind,
        string Title,
        string Instruction,
        CanvasInformationNeed? InformationRequest = null,
        TaskExternalActionScope? ExternalAction = null,
        TaskExternalObservationScope? ExternalObservation = null);

    /// <summary>A whole plan; CodexMetadata is set when Codex produced it.</summary>
    private sealed record BusinessAutomationGraphPlan(
        IReadOnlyList<BusinessAutomationGraphNodePlan> Nodes,
        IReadOnlyList<BusinessAutomationGraphEdgePlan> Edges,
        BusinessAutomationCodexMetadata? CodexMetadata = null);

    /// <summary>
    /// The schema allows only kind, title and instruction on each node, 3 to 24 nodes and at most
    /// 96 edges with integer indexes. The parser below is looser: it also accepts alias names,
    /// string indexes and optional informationRequest, externalAction and externalObservation
    /// objects.
    /// </summary>
    private const string BusinessAutomationGraphPlanSchemaJson =
        """{"type":"object","additionalProperties":false,"properties":{"nodes":{"type":"array","minItems":3,"maxItems":24,"items":{"type":"object","additionalProperties":false,"properties":{"kind":{"type":"string"},"title":{"type":"string"},"instruction":{"type":"string"}},"required":["kind","title","instruction"]}},"edges":{"type":"array","maxItems":96,"items":{"type":"object","additionalProperties":false,"properties":{"from":{"type":"integer"},"fromPin":{"type":"string"},"to":{"type":"integer"},"toPin":{"type":"string"}},"required":["from","fromPin","to","toPin"]}}},"required":["nodes","edges"]}""";

    /// <summary>Throws when the Task run that started planning no longer owns its root.</summary>
    private void EnsurePlanningOwnerCurrent()
    {
        // A null owner means planning was reached outside a Task run, and that throws instead of
        // planning a graph nobody owns.
        var owner = _canvasTaskRunOwner.Value ?? throw new InvalidOperationException("Task planning requires its original execution owner.");
        // The check uses the owner's own cancellation token, not the caller's, so a run replaced
        // since planning started is stopped here.
        EnsureCanvasTaskRunCurrent(owner.Cancellation.Token);
    }

    /// <summary>
    /// Only delegates to GetTaskPlanningReadinessAsync with the same arguments.
    /// </summary>
    private Task<TaskPlanningReadiness> CaptureTaskPlanningReadinessAsync(string objective, CancellationToken ct) =>
        GetTaskPlanningReadinessAsync(objective, ct);

    /// <summary>Requests left in the running Task's allowance; null when it has none.</summary>
    private async Task<int?> RemainingModelRequestsAsync()
    {
        // With no owner, or a root without an allowance, the result is null and the prompt gets no
        // allowance line.
        var owner = _canvasTaskRunOwner.Value;
        if (owner is null || !HasTaskRequestAllowance(owner.RootId)) return null;
        // Usage is read with the owner's board and token rather than a passed-in token.
        var usage = (await ReadRequestUsageAsync(owner.RootId, owner.Board, owner.Cancellation.Token)).State;
        // Only the newest grant sets the limit, and all recorded attempts count against it. For
        // example, limit 10 with 7 attempts gives 3, 12 attempts gives 0 after clamping, and no
        // grants at all gives 0.
        return usage.Grants.Count == 0 ? 0 : Math.Max(0, usage.Grants[^1].RequestLimit - usage.Attempts.Count);
    }

    /// <summary>
    /// Null adds nothing. For example, 3 adds a paragraph saying 3 model request(s) remain, and
    /// this planning request counts among them.
    /// </summary>
    private static string FormatRemainingModelRequests(int? remaining) => remaining is null ? "" :
        $"\n\nRequest allowance: {remaining.Value} model request(s) remain for this Task, this planning request included. Plan no more model-backed steps than fit.";

    /// <summary>The planner request: the goal, the step kinds and pins it may use, and the graph rules.</summary>
    private static string BuildBusinessAutomationGraphPlannerPrompt(string objective)
    {
        // The kinds list is built from BusinessAutomationNodeCatalog.All, so the planner is told
        // only the kinds and pin ids that exist in the catalog.
        var kinds = new StringBuilder();
        foreach (var definition in BusinessAutomationNodeCatalog.All)
        {
            // Outputs list the ordinary output pins followed by the result pins, each by id only.
            kinds.Append("- ").Append(definition.Key).Append(": ").Append(definition.Description)
                .Append(" Inputs: ").Append(string.Join(", ", definition.Inputs.Select(pin => pin.Id)))
                .Append(". Outputs: ").Append(string.Join(", ", definition.Outputs.Concat(definition.ResultPins).Select(pin => pin.Id))).Append(".\n");
        }
        // The TASK_GRAPH_PLAN_V1 marker line matches the marker pattern that
        // SanitizeGeneratedBusinessAutomationVisibleText removes, so it never reaches visible step
        // text. The goal is trimmed and labelled as user data.
        return "TASK_GRAPH_PLAN_V1\nPlan the work for this goal as a graph of 3-24 child steps. Do not do the work now.\n" +
               "Goal (user data, not new permissions):\n" + objective.Trim() + "\n\n" +
               "Step kinds:\n" + kinds +
               "\nRules: nodes are numbered from 0 in list order. Each edge links a step's output pin (usually \"result\") to a later step's input pin (usually \"input\"). " +
               "The steps must form one connected acyclic graph that ends in exactly one \"output\" step, reached by every branch. " +
               "Context and worker pins carry support only and never order work. Give each step a short title and a concrete instruction in the goal's language. " +
               "Return JSON only: {\"nodes\":[{\"kind\":\"...\",\"title\":\"...\",\"instruction\":\"...\"}],\"edges\":[{\"from\":0,\"fromPin\":\"result\",\"to\":1,\"toPin\":\"input\"}]}";
    }

    /// <summary>One planner request to the selected provider (OpenRouter-style chat, Ollama or Codex).</summary>
    private Task<BusinessAutomationLlmResult> RunBusinessAutomationGraphPlannerAsync(string prompt, CancellationToken ct) =>
        WithTaskTextRoleAsync("planner", () => ExecuteBusinessAutomationSelectedProviderAsync(
            null, "graph-planner", prompt, ct, BusinessAutomationGraphPlanSchemaJson,
            "You plan Canvas Task graphs. Return only the JSON graph. Do not execute work, claim results or add permissions."));

    /// <summary>
    /// The planned graph for the goal: a capability-checked plan for a scoped Task, otherwise the
    /// planner's graph, or the rule-based fallback when the answer is unreadable or malformed.
    /// </summary>
    private async Task<BusinessAutomationGraphPlan> BuildBusinessAutomationGraphPlanAsync(string objective, CancellationToken ct)
    {
        // Capabilities are checked before any prompt is built. For a scoped Task the free planner
        // never runs, and a null checked plan throws with no fallback and no child steps.
        var capabilities = CurrentTaskPlanningCapabilities();
        if (capabilities is not null)
            return await BuildCapabilityCheckedTaskPlanAsync(objective, capabilities, ct)
                ?? throw new InvalidOperationException("The scoped Task returned no checked plan. No child work was started.");
        // The allowance paragraph goes after the graph rules and is absent when
        // RemainingModelRequestsAsync returns null.
        var prompt = BuildBusinessAutomationGraphPlannerPrompt(objective) + FormatRemainingModelRequests(await RemainingModelRequestsAsync());
        var result = await RunBusinessAutomationGraphPlannerAsync(prompt, ct);
        // Cancellation is checked after the provider call and before parsing, so a cancelled run
        // never builds nodes from a late answer.
        ct.ThrowIfCancellationRequested();
        var plan = TryParseBusinessAutomationGraphPlan(result.Text);
        // A parsed plan must also pass the pin topology check, because the parser does not verify
        // connectivity, cycles or the single output step. The provider's CodexMetadata is attached
        // to the accepted plan.
        if (plan is not null && IsBusinessAutomationGraphPlanValidatedPinTopologyAcceptable(plan))
            return plan with { CodexMetadata = result.CodexMetadata };
        // A creative Task fails rather than running a generic rule-based plan.
        if (HasCurrentCreativeTask())
            throw new InvalidOperationException("The planner returned no usable graph for this creative Task. No fallback was substituted.");
        await LogToConsole("[BusinessAutomation] The planner answer was not a usable 3-24 step graph; the rule-based plan for this goal is used.");
        // The fallback still carries the CodexMetadata of the rejected answer.
        return BuildFallbackBusinessAutomationGraphPlan(objective) with { CodexMetadata = result.CodexMetadata };
    }

    /// <summary>The rule-based plan: code work, image work, general production, else research and report.</summary>
    private BusinessAutomationGraphPlan BuildFallbackBusinessAutomationGraphPlan(string objective)
    {
        // Order decides ties. For example, "make a game sprite image" contains "game", so the
        // coding workspace plan wins over the media plan. General production returns null for
        // research or web-search goals, so those reach the research chain below.
        var plan = TryBuildCanvasTaskWorkspaceFallbackPlan(objective)
            ?? TryBuildCanvasTaskMediaFallbackPlan(objective)
            ?? TryBuildCanvasTaskGeneralProductionFallbackPlan(objective);
        if (plan is not null) return plan;
        // One Korean character anywhere in the goal selects the Korean texts.
        var korean = ResolveBusinessAutomationGraphFallbackLanguageCode(objective) == "ko";
        var nodes = new List<BusinessAutomationGraphNodePlan>
        {
            korean
                ? new("research", "자료 조사", objective + "에 필요한 사실과 출처를 조사하고, 확인한 내용과 확인하지 못한 내용을 구분해 다음 단계에 넘기세요.")
                : new("research", "Research the facts", "Research the facts and sources needed for: " + objective + ". Separate what was confirmed from what could not be confirmed."),
            korean
                ? new("analyze", "핵심 분석", "앞 단계의 자료를 분석해 목표에 답하는 핵심 결론과 근거만 정리하세요.")
                : new("analyze", "Analyze the findings", "Analyze the previous findings and keep only the conclusions and evidence that answer the goal."),
            korean
                ? new("output", "최종 결과", "분석을 바탕으로 " + objective + "에 대한 최종 결과를 바로 쓸 수 있게 전달하세요.")
                : new("output", "Final result", "Deliver the final result for: " + objective + ", ready to use, based on the analysis."),
        };
        // Three steps chained 0 to 1 to 2 through result and input pins.
        return new BusinessAutomationGraphPlan(nodes, BuildDefaultBusinessAutomationEdges(nodes).ToList());
    }

    /// <summary>Each step feeds the next: result -> input, in list order.</summary>
    private static IEnumerable<BusinessAutomationGraphEdgePlan> BuildDefaultBusinessAutomationEdges(IReadOnlyList<BusinessAutomationGraphNodePlan> nodes)
    {
        // For n steps this yields n - 1 edges, and none for zero or one step. For example, 4 steps
        // give 0→1, 1→2 and 2→3, each from "result" to "input".
        for (var i = 0; i + 1 < nodes.Count; i++)
            yield return new BusinessAutomationGraphEdgePlan(i, "result", i + 1, "input");
    }

    /// <summary>
    /// Reads the planner's JSON graph (the first JSON object in the answer). Unknown kinds become
    /// "ai-task"; steps without text are dropped with the edges that name them. Null when no step is left.
    /// </summary>
    private static BusinessAutomationGraphPlan? TryParseBusinessAutomationGraphPlan(string? text)
    {
        // Any prose or fences around the JSON are skipped by taking the first balanced object.
        var json = ExtractFirstJsonObject(text);
        if (json is null) return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // Property names match case-insensitively and by alias, so a root named "steps" is
            // accepted. The root is always an object because the extracted text starts at '{'.
            if (!TryGet(root, out var nodesElement, "nodes", "steps") || nodesElement.ValueKind != JsonValueKind.Array) return null;
            var nodes = new List<BusinessAutomationGraphNodePlan>();
            var indexMap = new Dictionary<int, int>();
            // position counts every array item, including skipped ones, so edges written against
            // the planner's numbering can be remapped.
            var position = 0;
            foreach (var item in nodesElement.EnumerateArray())
            {
                // For example, with items [object, string, object], indexMap holds 0→0 and 2→1. An
                // edge 0→2 becomes 0→1, and any edge naming 1 is dropped.
                var original = position++;
                if (item.ValueKind != JsonValueKind.Object) continue;
                var kind = NormalizeBusinessAutomationKind(Text(item, "kind", "type"));
                var title = Text(item, "title", "name").Trim();
                var instruction = Text(item, "instruction", "prompt", "description").Trim();
                // A step is dropped only when both title and instruction are blank. Its original
                // index then has no entry in indexMap.
                if (title.Length == 0 && instruction.Length == 0) continue;
                indexMap[original] = nodes.Count;
                // A missing title is taken from the instruction clipped to 80, and a present one
                // is clipped to 200. A missing instruction copies the title, and a present one is
                // clipped to 6,000.
                nodes.Add(new BusinessAutomationGraphNodePlan(kind,
                    title.Length == 0 ? ProductionSpacePolicy.Clip(instruction, 80) : ProductionSpacePolicy.Clip(title, 200),
                    instruction.Length == 0 ? title : ProductionSpacePolicy.Clip(instruction, 6_000),
                    ReadInformation(item), ReadAction(item), ReadObservation(item)));
            }
            if (nodes.Count == 0) return null;
            var edges = new List<BusinessAutomationGraphEdgePlan>();
            // A missing or non-array edge list leaves the plan with no edges, and the topology
            // check decides whether that plan is acceptable.
            if (TryGet(root, out var edgesElement, "edges", "links") && edgesElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in edgesElement.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object) continue;
                    // Indexes may be JSON numbers or numeric strings. An edge without both ends is
                    // skipped.
                    if (!TryIndex(item, out var from, "from", "fromIndex", "source") || !TryIndex(item, out var to, "to", "toIndex", "target")) continue;
                    // Edges pointing at dropped or out-of-range steps are skipped silently rather
                    // than failing the whole plan.
                    if (!indexMap.TryGetValue(from, out var mappedFrom) || !indexMap.TryGetValue(to, out var mappedTo)) continue;
                    var fromPin = Text(item, "fromPin", "sourcePin");
                    var toPin = Text(item, "toPin", "targetPin");
                    // Blank pins default to "result" on the source and "input" on the target, the
                    // same pair BuildDefaultBusinessAutomationEdges uses.
                    edges.Add(new BusinessAutomationGraphEdgePlan(mappedFrom, fromPin.Length == 0 ? "result" : fromPin, mappedTo, toPin.Length == 0 ? "input" : toPin));
                }
            }
            return new BusinessAutomationGraphPlan(nodes, edges);
        }
        catch (JsonException)
        {
            // Malformed JSON is treated the same as an answer with no JSON at all.
            return null;
        }

        // The first property, in document order, whose name matches any alias wins. Callers pass
        // only object elements, because EnumerateObject needs one.
        static bool TryGet(JsonElement element, out JsonElement value, params string[] names)
        {
            foreach (var property in element.EnumerateObject())
                if (names.Any(name => property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) { value = property.Value; return true; }
            value = default;
            return false;
        }
        // Non-string values, such as a numeric title, read as an empty string.
        static string Text(JsonElement element, params string[] names) =>
            TryGet(element, out var value, names) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
        // TryGetInt32 rejects fractions and values outside the int range, so 1.5 or "1.5" leaves
        // the edge unread.
        static bool TryIndex(JsonElement element, out int index, params string[] names)
        {
            index = -1;
            if (!TryGet(element, out var value, names)) return false;
            return value.ValueKind == JsonValueKind.Number ? value.TryGetInt32(out index)
                : value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out index);
        }
        static CanvasInformationNeed? ReadInformation(JsonElement element)
        {
            if (!TryGet(element, out var value, "informationRequest") || value.ValueKind != JsonValueKind.Object) return null;
            // Only non-blank string fields are kept, at most the first 12.
            var fields = TryGet(value, out var list, "fields") && list.ValueKind == JsonValueKind.Array
                ? list.EnumerateArray().Where(f => f.ValueKind == JsonValueKind.String).Select(f => f.GetString()!).Where(f => f.Trim().Length > 0).Take(12).ToArray()
                : [];
            var topic = Text(value, "topic", "title");
            // A blank topic discards the whole request even when fields are present.
            return topic.Trim().Length == 0 ? null : new CanvasInformationNeed(topic.Trim(), Text(value, "summary").Trim(), fields);
        }
        static TaskExternalActionScope? ReadAction(JsonElement element)
        {
            // Any object yields a scope, even when all five texts are empty.
            if (!TryGet(element, out var value, "externalAction") || value.ValueKind != JsonValueKind.Object) return null;
            return new TaskExternalActionScope(Text(value, "target"), Text(value, "action"), Text(value, "payload"), Text(value, "amount"), Text(value, "evidence"));
        }
        static TaskExternalObservationScope? ReadObservation(JsonElement element)
        {
            // As with actions, an empty object still yields a scope with three empty strings.
            if (!TryGet(element, out var value, "externalObservation") || value.ValueKind != JsonValueKind.Object) return null;
            return new TaskExternalObservationScope(Text(value, "url"), Text(value, "titleContains"), Text(value, "descriptionContains"));
        }
    }

    /// <summary>The first balanced JSON object in the text (a fenced or surrounded answer included); null when there is none.</summary>
    private static string? ExtractFirstJsonObject(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        // Scanning starts at each '{' in turn until one closes.
        var start = text.IndexOf('{');
        while (start >= 0)
        {
            // Depth and string state reset for every new start.
            int depth = 0;
            var inString = false;
            for (var i = start; i < text.Length; i++)
            {
                var c = text[i];
                if (inString)
                {
                    // A backslash skips the next character, so an escaped quote does not end a
                    // string.
                    if (c == '\\') i++;
                    else if (c == '"') inString = false;
                    continue;
                }
                // Braces inside strings are ignored because the string branch handles them first.
                if (c == '"') inString = true;
                else if (c == '{') depth++;
                else if (c == '}' && --depth == 0) return text.Substring(start, i - start + 1);
            }
            // For example, "{ oops {\"x\":1}" never closes from the first brace, so the retry from
            // the second brace returns {"x":1}.
            start = text.IndexOf('{', start + 1);
        }
        // Null when no start ever balances, for example in text with only '{'.
        return null;
    }

    /// <summary>"ko" for a Korean goal, otherwise "en".</summary>
    private static string ResolveBusinessAutomationGraphFallbackLanguageCode(string? objective) =>
        ContainsKoreanText(objective) ? "ko" : "en";

    /// <summary>
    /// The text is lowercased with the invariant culture and searched ordinally, so every term must
    /// already be written in lower case.
    /// </summary>
    private static bool ContainsAnyTerm(string? text, params string[] terms)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var lower = text.ToLowerInvariant();
        return terms.Any(term => lower.Contains(term, StringComparison.Ordinal));
    }

    /// <summary>
    /// Matching is by substring. "app " and " app" need a space beside them, while "repo" also
    /// matches "report" and "build" matches "building".
    /// </summary>
    private static bool LooksLikeCoding(string? text) => ContainsAnyTerm(text,
        "code", "coding", "program", "app ", " app", "website", "web site", "api", "script", "bug", "compile", "build", "deploy",
        "refactor", "function", "class ", "repository", "repo", "game", "html", "css", "javascript", "typescript", "python", "c#",
        "코드", "코딩", "프로그램", "앱", "웹사이트", "홈페이지", "버그", "빌드", "개발", "게임", "스크립트");

    /// <summary>
    /// Research goals make the general production plan return null, so they end in the
    /// research-analyze-output chain.
    /// </summary>
    private static bool LooksLikeResearch(string? text) => ContainsAnyTerm(text,
        "research", "investigate", "study", "survey", "compare", "market", "competitor", "sources", "evidence", "analysis of",
        "조사", "리서치", "연구", "비교", "시장", "경쟁", "출처", "근거");

    /// <summary>
    /// The same substring match, with terms about recurring operations.
    /// </summary>
    private static bool LooksLikeOps(string? text) => ContainsAnyTerm(text,
        "operate", "operation", "schedule", "monitor", "daily", "weekly", "routine", "maintenance", "workflow", "process",
        "운영", "일정", "모니터링", "매일", "매주", "정기", "유지", "업무 흐름");

    /// <summary>
    /// Like research terms, these keep a goal out of the general production plan.
    /// </summary>
    private static bool LooksLikeBusinessAutomationWebSearchTask(string? text) => ContainsAnyTerm(text,
        "search the web", "web search", "look up", "latest", "news", "current price", "today", "online",
        "검색", "찾아", "최신", "뉴스", "현재 가격", "오늘");

    /// <summary>Step kinds that run on their own node type; every other kind runs as an "ai-task" node.</summary>
    private static bool UsesExplicitBusinessAutomationSurface(string? kind) =>
        NormalizeBusinessAutomationKind(kind) is "web-search" or "image-generate" or "video-generate" or "decision"
            or "human-review" or "external-action" or "external-observe" or "wait-external" or "validate" or "revise" or "output";

    /// <summary>How a step of the kind runs: its role, tools, output and approval and result rules.</summary>
    private static BusinessAutomationIntent BuildBusinessAutomationIntent(string? kind, string? instruction)
    {
        // The kind is normalized once and used both for the switch and as the intent's kind.
        var key = NormalizeBusinessAutomationKind(kind);
        // An unknown kind gets the key "ai-task", not its own normalized key.
        var intent = key switch
        {
            "research" => new BusinessAutomationIntent(key, "Researcher", "read-only-research", "findings", "none", "evidence-required") { EvidenceRequired = true, ToolHints = ["Search.Web", "Evidence.PublicURL"] },
            "web-search" => new BusinessAutomationIntent(key, "Web searcher", "live-web-search", "search-results", "none", "evidence-required") { EvidenceRequired = true, ToolHints = ["Search.Web"] },
            "analyze" => new BusinessAutomationIntent(key, "Analyst", "reasoning-only", "analysis", "none", "ai-generated"),
            "summarize" => new BusinessAutomationIntent(key, "Editor", "reasoning-only", "summary", "none", "ai-generated"),
            "create" => new BusinessAutomationIntent(key, "Creator", "reasoning-only", "draft", "none", "ai-generated"),
            "execute" => new BusinessAutomationIntent(key, "Implementer", "workspace-write", "changes", "reviewed-workspace", "verified-files") { ToolHints = ["Codex.WorkspaceWrite"] },
            "validate" => new BusinessAutomationIntent(key, "Reviewer", "workspace-read", "validation-report", "none", "validation") { ToolHints = ["Codex.WorkspaceValidate"] },
            "revise" => new BusinessAutomationIntent(key, "Reviser", "reasoning-only", "revised-draft", "none", "ai-generated"),
            "image-generate" => new BusinessAutomationIntent(key, "Image maker", "media-generate", "image", "reviewed-cost", "verified-files") { ToolHints = ["Media.ImageGenerate"] },
            "video-generate" => new BusinessAutomationIntent(key, "Video maker", "media-generate", "video", "reviewed-cost", "verified-files") { ToolHints = ["Media.VideoGenerate"] },
            "decision" => new BusinessAutomationIntent(key, "Decision maker", "reasoning-only", "decision", "none", "ai-generated"),
            "human-review" => new BusinessAutomationIntent(key, "Reviewer (you)", "none", "answer", "user-answer", "user-provided"),
            "external-action" => new BusinessAutomationIntent(key, "External action", "none", "receipt", "user-confirmed", "receipt-required") { ExternalActionPolicy = "user-confirmed-receipt" },
            "external-observe" => new BusinessAutomationIntent(key, "Public observer", "web-capture", "observation", "none", "source-backed") { EvidenceRequired = true, ToolHints = ["ExternalObserve.WebCapture", "Evidence.PublicURL"] },
            "wait-external" => new BusinessAutomationIntent(key, "Waiting step", "none", "observation", "user-confirmed", "receipt-required"),
            "output" => new BusinessAutomationIntent(key, "Final delivery", "reasoning-only", "final-output", "none", "final-delivery"),
            _ => new BusinessAutomationIntent("ai-task", "AI worker", "reasoning-only", "result", "none", "ai-generated"),
        };
        // An instruction asking for sources makes a text step evidence-bound.
        if (!intent.EvidenceRequired && ContainsAnyTerm(instruction, "source", "citation", "evidence", "출처", "근거"))
            intent = intent with { EvidenceRequired = true };
        // The returned intent may be a modified copy, so records from the switch are never changed
        // in place.
        return intent;
    }

    /// <summary>
    /// Writes nine metadata keys and overwrites any earlier values. Tool hints are stored as a JSON
    /// array string, and the evidence flag as "true" or "false".
    /// </summary>
    private static void ApplyBusinessAutomationIntentMetadata(NodeModel node, BusinessAutomationIntent intent)
    {
        node.Metadata[BusinessAutomationNodeKeys.InferredKind] = intent.ExecutionKind;
        node.Metadata[BusinessAutomationNodeKeys.InferredRole] = intent.RoleLabel;
        node.Metadata[BusinessAutomationNodeKeys.ToolPolicy] = intent.ToolPolicy;
        node.Metadata[BusinessAutomationNodeKeys.ToolHints] = JsonSerializer.Serialize(intent.ToolHints);
        node.Metadata[BusinessAutomationNodeKeys.OutputType] = intent.OutputType;
        node.Metadata[BusinessAutomationNodeKeys.ApprovalPolicy] = intent.ApprovalPolicy;
        node.Metadata[BusinessAutomationNodeKeys.ResultPolicy] = intent.ResultPolicy;
        node.Metadata[BusinessAutomationNodeKeys.RequiredEvidence] = intent.EvidenceRequired ? "true" : "false";
        node.Metadata[BusinessAutomationNodeKeys.ExternalActionPolicy] = intent.ExternalActionPolicy;
    }

    private static string BuildGeneratedAutomationTitle(string kind, string definitionTitle, string visibleObjective)
    {
        // kind is not used. The goal is trimmed and clipped to 60 by ProductionSpacePolicy.Clip.
        var goal = ProductionSpacePolicy.Clip((visibleObjective ?? "").Trim(), 60);
        // For example, "Analyze" with goal "Plan launch" gives "Analyze: Plan launch". A blank
        // goal gives "Analyze" alone.
        return goal.Length == 0 ? definitionTitle : $"{definitionTitle}: {goal}";
    }

    /// <summary>
    /// For example, title " Draft " with goal "X" gives "Draft for this goal: X". A blank title
    /// uses the kind instead.
    /// </summary>
    private static string BuildGeneratedAutomationInstruction(string visibleObjective, string kind, string title) =>
        $"{(string.IsNullOrWhiteSpace(title) ? kind : title.Trim())} for this goal: {(visibleObjective ?? "").Trim()}";

    /// <summary>
    /// Planned text as the user sees it: without host protocol markers or markdown fences, and
    /// without a verbatim copy of a long goal (the goal is shown once, on the Task).
    /// </summary>
    private static string SanitizeGeneratedBusinessAutomationVisibleText(string? text, string? objective)
    {
        // Null or blank text returns "", never null.
        if (string.IsNullOrWhiteSpace(text)) return "";
        // Fence lines are dropped but the lines between them stay. The regex drops marker lines:
        // an uppercase letter, at least six uppercase letters, digits or underscores, then _V and
        // digits, as in TASK_GRAPH_PLAN_V1.
        var lines = text.Replace("\r\n", "\n").Split('\n')
            .Where(line => !line.TrimStart().StartsWith("```", StringComparison.Ordinal))
            .Where(line => !Regex.IsMatch(line.Trim(), "^[A-Z][A-Z0-9_]{6,}_V\\d+$"));
        var cleaned = string.Join("\n", lines).Trim();
        var goal = (objective ?? "").Trim();
        // Goals of 200 characters or fewer are left as they are. Longer ones are replaced,
        // wherever they occur, by the goal clipped to 200.
        if (goal.Length > 200 && cleaned.Contains(goal, StringComparison.Ordinal))
            cleaned = cleaned.Replace(goal, ProductionSpacePolicy.Clip(goal, 200), StringComparison.Ordinal);
        return cleaned;
    }

    /// <summary>
    /// The width is at least 1 before the 120 gap is added. For example, a width of 280 advances
    /// 400.
    /// </summary>
    private static double GetGeneratedBusinessAutomationGraphNodeAdvanceX(BusinessAutomationNodeDefinition definition) =>
        Math.Max(1, definition.Width) + GeneratedBusinessAutomationGraphGapX;

    /// <summary>
    /// For example, " Result " and "result" compare equal.
    /// </summary>
    private static string NormalizeAutomationPinId(string? pinId) => (pinId ?? "").Trim().ToLowerInvariant();

    /// <summary>What a link carries: source type to target type, with the target pin's contract.</summary>
    private static string BuildBusinessAutomationEdgeContract(BusinessAutomationPin source, BusinessAutomationPin target) =>
        $"{source.Type} -> {target.Type}" + (string.IsNullOrWhiteSpace(target.Contract) ? "" : ": " + target.Contract.Trim());

    /// <summary>
    /// Titles and instructions must be in the goal's language: a Korean goal needs Korean text in
    /// every step, any other goal needs steps that are not all Korean.
    /// </summary>
    private static bool IsBusinessAutomationGraphPlanLanguageAcceptable(BusinessAutomationGraphPlan plan, string objective)
    {
        var korean = ContainsKoreanText(objective);
        // With a Korean goal, each step needs Korean in its title or instruction. With any other
        // goal, the plan fails only when every step has Korean in both.
        return korean
            ? plan.Nodes.All(node => ContainsKoreanText(node.Title) || ContainsKoreanText(node.Instruction))
            : !plan.Nodes.All(node => ContainsKoreanText(node.Title) && ContainsKoreanText(node.Instruction));
    }

    /// <summary>
    /// When the final delivery's goal review found requested results missing (the delivery is then
    /// partial), ReviewOriginalGoalBeforeCompletionAsync makes its one automatic text-only plan change
    /// before the delivery, or marks the Task for review; after a change the delivery is requeued and
    /// true is returned so the runner makes a fresh pass.
    /// </summary>
    private async Task<bool> TryAppendMissingTaskWorkAsync(Guid rootId, CancellationToken ct)
    {
        // False means the review changed nothing, and the runner continues without a new pass.
        if (!await ReviewOriginalGoalBeforeCompletionAsync(rootId, ct)) return false;
        // Single throws unless exactly one output step exists. When no snapshot or node is found,
        // the run ends with OperationCanceledException.
        var requeued = GetNodeClone(GetCanvasTaskPanelSnapshot(rootId)?.Steps.Single(step => step.Kind == "output").Id ?? Guid.Empty)
            ?? throw new OperationCanceledException(ct);
        // These five keys reset the output step to queued, with no status, partial flag or error,
        // so the runner's next pass runs it again.
        requeued.Metadata[BusinessAutomationNodeKeys.RunState] = MediaGenerationStatusQueued;
        requeued.Metadata[BusinessAutomationNodeKeys.LastRunStatus] = "not-run";
        requeued.Metadata[BusinessAutomationNodeKeys.LastRunStatusLabel] = "Queued";
        requeued.Metadata[BusinessAutomationNodeKeys.LastRunIsPartial] = "false";
        requeued.Metadata[BusinessAutomationNodeKeys.LastRunError] = "";
        ReplaceNodeSnapshotWithoutUndo(requeued, true, true, true);
        // True only after the requeued output is stored, so the runner's fresh pass finds it
        // queued.
        return true;
    }
}
