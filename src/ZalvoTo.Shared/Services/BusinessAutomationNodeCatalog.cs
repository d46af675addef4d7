/*
 * Holds the fixed set of node types for a business automation graph, and converts pins, edges and
 * run history to and from JSON. Each entry of All is built by Define, which normalizes the key,
 * trims the default body and fills in an empty results list. Resolve maps any stored key back to
 * one of these entries, falling back to the first one. The serialize and deserialize pairs share
 * one web-style JsonSerializerOptions instance. The deserializers turn blank, null-literal or
 * malformed JSON into an empty list rather than throwing, so callers can pass stored strings
 * straight in.
 */
using System.Text.Json;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Has no mutable state: the options object and the definition list are both set once, when the
/// type is initialized.
/// </summary>
public static class BusinessAutomationNodeCatalog
{
    /// <summary>
    /// Every serialize and deserialize call here shares this instance, so a round trip uses the
    /// same rules. JsonSerializerDefaults.Web writes camelCase property names and matches property
    /// names case-insensitively on read. Reusing one instance also lets System.Text.Json cache type
    /// metadata instead of building it again on each call.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Built once, in this order, when the class is first used. The order matters because Resolve
    /// returns All[0], the ai-task entry, for any unknown key. The seventeen keys are unique and
    /// pass through NormalizeKey in Define, so they are already lowercase and trimmed. Every entry
    /// except output uses the 500 by 300 size and has no result pins. The output entry is 520 by
    /// 320 and carries the one result-direction pin, its append-only history.
    /// </summary>
    public static IReadOnlyList<BusinessAutomationNodeDefinition> All { get; } =
    [
        Define(
            "ai-task",
            "AI Task",
            "할 일을 자연어로 적으면 필요한 실행 의도, 참고 맥락, 도구, 산출물 정책을 내부적으로 추론합니다.",
            "gray",
            "sparkles",
            """
            할 일:

            참고할 생각/문서:

            원하는 결과:

            근거나 링크가 필요하면 여기에 적어주세요:
            """,
            Inputs(
                Pin("input", "Input", "Text", "input", "Upstream node output, business context, or human instruction."),
                Pin("context", "Context", "BusinessContext", "input", "Optional reusable business context."),
                Pin("worker", "Worker", "WorkerTarget", "input", "Optional computer or monitor target for this AI Task.")),
            Outputs(
                Pin("result", "Flow", "Text", "output", "Task flow toward the next work item; the stored result pin ID is preserved.")),
            null,
            500,
            300),

        Define(
            "research",
            "Research",
            "조사할 목표나 질문을 받아 시장, 고객, 경쟁, 근거를 모읍니다.",
            "sky",
            "search",
            """
            Goal:

            What to research:

            Evidence needed:
            - Market
            - Customer
            - Competitor
            - Pricing or channel
            """,
            Inputs(
                Pin("goal", "Goal", "Text", "input", "Business goal, question, or brief."),
                Pin("context", "Context", "BusinessContext", "input", "Optional prior notes, constraints, or assets.")),
            Outputs(
                Pin("findings", "Findings", "SearchResult", "output", "Evidence, links, and raw findings."),
                Pin("brief", "Brief", "Text", "output", "Compact research brief for the next node.")),
            null,
            500,
            300),

        Define(
            "analyze",
            "Analyze",
            "입력 자료를 비교, 분류, 판단해서 사업적 의미를 뽑습니다.",
            "indigo",
            "chart",
            """
            Question:

            Analyze these inputs for:
            - Opportunity
            - Risk
            - Differentiation
            - Next action
            """,
            Inputs(
                Pin("source", "Source", "Text", "input", "Research, notes, or generated draft."),
                Pin("evidence", "Evidence", "SearchResult", "input", "Optional source-backed evidence.")),
            Outputs(
                Pin("analysis", "Analysis", "Text", "output", "Structured interpretation and recommendation.")),
            null,
            500,
            300),

        Define(
            "summarize",
            "Summarize",
            "긴 입력을 의사결정 가능한 짧은 요약으로 압축합니다.",
            "mint",
            "summary",
            """
            Summarize for:

            Include:
            - Key points
            - Evidence
            - Decision
            - Next action
            """,
            Inputs(Pin("source", "Source", "Text", "input", "Long text, research, or analysis.")),
            Outputs(Pin("summary", "Summary", "Text", "output", "Short structured summary.")),
            null,
            500,
            300),

        Define(
            "create",
            "Create",
            "조사와 분석을 바탕으로 카피, 문서, 기획안, 실행안을 생성합니다.",
            "rose",
            "sparkles",
            """
            Create:

            Audience:

            Style:

            Output format:
            """,
            Inputs(
                Pin("brief", "Brief", "Text", "input", "Instruction or creative brief."),
                Pin("context", "Context", "BusinessContext", "input", "Optional business context.")),
            Outputs(Pin("draft", "Draft", "Text", "output", "Generated business asset or content draft.")),
            null,
            500,
            300),

        Define(
            "execute",
            "Execute",
            "선택한 로컬 프로젝트나 파일 작업공간에서 코드를 수정하고 실제 작업을 수행합니다.",
            "indigo",
            "terminal",
            """
            Execute in workspace:

            Required change:

            Constraints:
            - Keep changes scoped
            - Do not publish or spend money
            - Report files changed and commands run
            """,
            Inputs(
                Pin("input", "Input", "Text", "input", "Implementation request or upstream plan."),
                Pin("context", "Context", "BusinessContext", "input", "Selected local file or directory context.")),
            Outputs(Pin("result", "Result", "Text", "output", "Actual local workspace execution result.")),
            null,
            500,
            300),

        Define(
            "validate",
            "Validate",
            "생성되거나 수정된 결과를 검사하고 빌드, 테스트, 일관성, 누락을 확인합니다.",
            "sage",
            "check",
            """
            Validate:

            Acceptance criteria:

            Check:
            - Correctness
            - Build or tests when relevant
            - Missing or weak results
            """,
            Inputs(
                Pin("input", "Input", "Text", "input", "Output or implementation to validate."),
                Pin("context", "Context", "BusinessContext", "input", "Optional local workspace or source context.")),
            Outputs(Pin("result", "Result", "Text", "output", "Validation findings and required fixes.")),
            null,
            500,
            300),

        Define(
            "revise",
            "Revise",
            "검증 결과를 반영해 산출물이나 로컬 프로젝트를 실제로 수정하고 개선합니다.",
            "rose",
            "wrench",
            """
            Revise based on feedback:

            Required fixes:

            Preserve:
            - Working behavior
            - User constraints
            - Existing useful output
            """,
            Inputs(
                Pin("input", "Input", "Text", "input", "Validation feedback or prior result."),
                Pin("context", "Context", "BusinessContext", "input", "Optional local workspace or source context.")),
            Outputs(Pin("result", "Result", "Text", "output", "Revised artifact or workspace result.")),
            null,
            500,
            300),

        Define(
            "web-search",
            "Web Search",
            "웹에서 최신 정보, 링크, 근거를 찾아 다음 노드로 넘깁니다.",
            "sage",
            "globe",
            """
            Search query:

            Region or market:

            Evidence rules:
            - Prefer primary sources
            - Keep URLs
            - Note uncertainty
            """,
            Inputs(Pin("query", "Query", "Text", "input", "Natural language search question.")),
            Outputs(
                Pin("results", "Results", "SearchResult", "output", "Search findings with links."),
                Pin("summary", "Summary", "Text", "output", "Search result summary.")),
            null,
            500,
            300),

        Define(
            "image-generate",
            "Image Generate",
            "텍스트 프롬프트와 참고 이미지를 받아 이미지를 생성합니다.",
            "amber",
            "image",
            """
            Image prompt:

            Reference image notes:

            Aspect or style:
            """,
            Inputs(
                Pin("prompt", "Prompt", "Text", "input", "Image generation prompt."),
                Pin("reference", "Reference", "Image", "input", "Optional reference image.")),
            Outputs(Pin("image", "Image", "Image", "output", "Generated image asset.")),
            null,
            500,
            300),

        Define(
            "video-generate",
            "Video Generate",
            "텍스트/이미지 입력을 받아 짧은 영상 산출물을 생성합니다.",
            "violet",
            "film",
            """
            Video prompt:

            Source image or scene:

            Duration / motion:
            """,
            Inputs(
                Pin("prompt", "Prompt", "Text", "input", "Video generation prompt."),
                Pin("image", "Image", "Image", "input", "Optional source image.")),
            Outputs(Pin("video", "Video", "Video", "output", "Generated video asset.")),
            null,
            500,
            300),

        Define(
            "decision",
            "Decision",
            "여러 후보를 비교하고 keep, kill, revise 같은 판단을 남깁니다.",
            "sun",
            "decision",
            """
            Decision to make:

            Criteria:
            - Revenue impact
            - Time to cash
            - Risk
            - Build effort
            """,
            Inputs(
                Pin("options", "Options", "Text", "input", "Choices or proposals."),
                Pin("evidence", "Evidence", "BusinessContext", "input", "Supporting business context.")),
            Outputs(Pin("decision", "Decision", "Text", "output", "Decision and rationale.")),
            null,
            500,
            300),

        Define(
            "human-review",
            "Human Review",
            "자동 실행 중 사람이 승인하거나 수정해야 할 지점을 표시합니다.",
            "slate",
            "user-check",
            """
            Review request:

            Approval criteria:

            What may run after approval:
            """,
            Inputs(Pin("proposal", "Proposal", "Text", "input", "AI proposal, draft, or action request.")),
            Outputs(Pin("approved", "Approved", "Text", "output", "Human-approved instruction or edits.")),
            null,
            500,
            300),

        Define(
            "external-action",
            "External Action",
            "실제 발송·게시·배포·결제·계정 변경 같은 외부 행동을 정확한 범위로 고정하고 수행 영수증을 기다립니다.",
            "slate",
            "paper-plane",
            """
            Exact reviewed external action:

            Target / destination:

            Payload / parameters:

            Amount / currency (or none):

            Completion evidence:
            - This step does not perform the action by itself
            - Record a receipt only after the exact action actually occurs
            """,
            Inputs(
                Pin("input", "Input", "Text", "input", "Prepared content or verified context for the external action.")),
            Outputs(
                Pin("receipt", "Receipt", "Text", "output", "Recorded external-action receipt for dependent work.")),
            null,
            500,
            300),

        Define(
            "external-observe",
            "Observe Public Result",
            "공개 HTTPS 페이지를 쿠키 없이 실제로 열어 검토한 title/description 조건을 확인합니다.",
            "slate",
            "eye",
            """
            Public URL to observe:

            Expected title text:

            Expected description text:

            Notes:
            - Read-only public web observation
            - No login cookies, form submission, payment, publishing or account action
            - A successful capture is technical evidence only, not customer or revenue proof
            """,
            Inputs(
                Pin("input", "Input", "Text", "input", "Prior external action receipt or context before observation.")),
            Outputs(
                Pin("result", "Observed", "Text", "output", "Tool-verified public-page observation.")),
            null,
            500,
            300),

        Define(
            "wait-external",
            "Wait for External Result",
            "외부 승인·답변·처리 결과가 실제로 관찰될 때까지 AI 호출 없이 기다립니다.",
            "slate",
            "clock",
            """
            What external result are we waiting for:

            Acceptable observed result:

            Notes:
            - This step does not send, publish, pay, or contact anyone
            - It wakes only after an observed result is recorded
            """,
            Inputs(
                Pin("input", "Input", "Text", "input", "Existing work or context before waiting.")),
            Outputs(
                Pin("result", "Observed", "Text", "output", "Recorded external observation for dependent work.")),
            null,
            500,
            300),

        Define(
            "output",
            "Report",
            "실행 그래프의 최종 산출물과 반복 실행 히스토리를 담습니다.",
            "gray",
            "output",
            """
            Final output:

            Run result policy:
            - Append each run
            - Keep inputs and outputs linked
            - Preserve date, cost, duration, and errors
            """,
            Inputs(
                Pin("final", "Final", "FinalOutput", "input", "Final graph output."),
                Pin("asset", "Asset", "Text", "input", "Optional generated text or asset reference.")),
            Outputs(Pin("report", "Report", "RunResult", "output", "Compiled run report.")),
            Results(Pin("history", "History", "RunResult", "result", "Append-only repeated run history.")),
            520,
            320),
    ];

    /// <summary>
    /// Maps a stored or user-supplied key to its definition and never returns null. Example: "
    /// Web-Search " normalizes to "web-search" and finds that entry. Null or blank input reaches
    /// the ai-task entry through NormalizeKey's default, and an unknown key such as "missing"
    /// reaches it through the All[0] fallback.
    /// </summary>
    public static BusinessAutomationNodeDefinition Resolve(string key)
    {
        var normalized = NormalizeKey(key);
        // The comparison ignores case, although both sides are already lowercase after
        // normalization. Because of the ?? fallback, a removed or misspelled key turns into the
        // generic AI Task node instead of raising an error.
        return All.FirstOrDefault(definition => string.Equals(definition.Key, normalized, StringComparison.OrdinalIgnoreCase))
            ?? All[0];
    }

    /// <summary>
    /// Writes the pins as a JSON array with camelCase property names. A null list becomes "[]"
    /// rather than the JSON literal null, so the text this method stores is always an array.
    /// </summary>
    public static string SerializePins(IReadOnlyList<BusinessAutomationPin> pins)
    {
        return JsonSerializer.Serialize(pins ?? Array.Empty<BusinessAutomationPin>(), JsonOptions);
    }

    /// <summary>
    /// Reads text written by SerializePins. Blank or whitespace text, the JSON literal null and
    /// text that fails to parse all return an empty list, so the caller cannot tell a corrupt value
    /// from a missing one.
    /// </summary>
    public static IReadOnlyList<BusinessAutomationPin> DeserializePins(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<BusinessAutomationPin>();
        }

        try
        {
            // Deserializes into a concrete List, which also satisfies IReadOnlyList. For the input
            // "null", Deserialize returns null, which the next line turns into an empty array.
            IReadOnlyList<BusinessAutomationPin>? pins = JsonSerializer.Deserialize<List<BusinessAutomationPin>>(json, JsonOptions);
            return pins ?? Array.Empty<BusinessAutomationPin>();
        }
        catch
        {
            // The bare catch handles every exception type, not only JsonException. A single
            // malformed element therefore discards every pin in the text.
            return Array.Empty<BusinessAutomationPin>();
        }
    }

    /// <summary>
    /// Follows the same rules as SerializePins, for edges. The parameter is any sequence, so a lazy
    /// query is enumerated here, at the moment of serialization.
    /// </summary>
    public static string SerializeEdges(IEnumerable<BusinessAutomationEdge>? edges)
    {
        return JsonSerializer.Serialize(edges ?? Array.Empty<BusinessAutomationEdge>(), JsonOptions);
    }

    /// <summary>
    /// Mirrors DeserializePins: it returns an empty list for blank, null-literal or unparseable
    /// text, and otherwise returns the edges in the order they were stored.
    /// </summary>
    public static IReadOnlyList<BusinessAutomationEdge> DeserializeEdges(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<BusinessAutomationEdge>();
        }

        try
        {
            IReadOnlyList<BusinessAutomationEdge>? edges = JsonSerializer.Deserialize<List<BusinessAutomationEdge>>(json, JsonOptions);
            return edges ?? Array.Empty<BusinessAutomationEdge>();
        }
        catch
        {
            return Array.Empty<BusinessAutomationEdge>();
        }
    }

    /// <summary>
    /// A null sequence gives "[]", the same text as EmptyRunHistoryJson, so empty and missing
    /// histories are stored alike.
    /// </summary>
    public static string SerializeRunHistory(IEnumerable<BusinessAutomationRunRecord>? records)
    {
        return JsonSerializer.Serialize(records ?? Array.Empty<BusinessAutomationRunRecord>(), JsonOptions);
    }

    /// <summary>
    /// Uses the same fallback rules as the other readers. Records come back in their stored order,
    /// and nothing here trims, sorts or appends to them.
    /// </summary>
    public static IReadOnlyList<BusinessAutomationRunRecord> DeserializeRunHistory(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<BusinessAutomationRunRecord>();
        }

        try
        {
            IReadOnlyList<BusinessAutomationRunRecord>? records = JsonSerializer.Deserialize<List<BusinessAutomationRunRecord>>(json, JsonOptions);
            return records ?? Array.Empty<BusinessAutomationRunRecord>();
        }
        catch
        {
            return Array.Empty<BusinessAutomationRunRecord>();
        }
    }

    /// <summary>
    /// Matches what SerializeRunHistory writes for null or empty input. A fresh store can start
    /// from this value, and DeserializeRunHistory reads it as an empty list.
    /// </summary>
    public static string EmptyRunHistoryJson => "[]";

    /// <summary>
    /// Likewise matches SerializeEdges for null or empty input.
    /// </summary>
    public static string EmptyEdgesJson => "[]";

    /// <summary>
    /// Builds one catalog entry. The optional results, width and height have the same defaults that
    /// most entries above pass explicitly, so only the output entry actually overrides them.
    /// </summary>
    private static BusinessAutomationNodeDefinition Define(
        string key,
        string title,
        string description,
        string memoColor,
        string memoIcon,
        string defaultBody,
        IReadOnlyList<BusinessAutomationPin> inputs,
        IReadOnlyList<BusinessAutomationPin> outputs,
        IReadOnlyList<BusinessAutomationPin>? results = null,
        int width = 500,
        int height = 300)
    {
        // Normalizing here makes every stored Key lowercase and trimmed, which Resolve depends on.
        // Trim removes the whitespace and blank lines around the template body. A null results
        // argument becomes an empty array, so consumers never need to check that list for null.
        return new BusinessAutomationNodeDefinition(
            NormalizeKey(key),
            title,
            description,
            memoColor,
            memoIcon,
            defaultBody.Trim(),
            inputs,
            outputs,
            results ?? Array.Empty<BusinessAutomationPin>(),
            width,
            height);
    }

    /// <summary>
    /// Inputs, Outputs and Results each return the params array unchanged and differ only by name.
    /// They do not check pin direction, so a pin's direction is whatever string was passed to Pin.
    /// </summary>
    private static IReadOnlyList<BusinessAutomationPin> Inputs(params BusinessAutomationPin[] pins) => pins;

    private static IReadOnlyList<BusinessAutomationPin> Outputs(params BusinessAutomationPin[] pins) => pins;

    private static IReadOnlyList<BusinessAutomationPin> Results(params BusinessAutomationPin[] pins) => pins;

    /// <summary>
    /// A positional wrapper over the record constructor. In this catalog, direction is "input",
    /// "output" or "result", and contract is plain text describing what the pin carries.
    /// </summary>
    private static BusinessAutomationPin Pin(string id, string label, string type, string direction, string contract)
    {
        return new BusinessAutomationPin(id, label, type, direction, contract);
    }

    /// <summary>
    /// Null or whitespace falls back to "ai-task". Otherwise the surrounding whitespace is removed
    /// and the key is lowercased with the invariant culture, so "Research" and " RESEARCH " both
    /// become "research" whatever the machine's locale.
    /// </summary>
    private static string NormalizeKey(string? key)
    {
        return string.IsNullOrWhiteSpace(key) ? "ai-task" : key.Trim().ToLowerInvariant();
    }
}
