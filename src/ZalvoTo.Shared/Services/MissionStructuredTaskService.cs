/*
 * Builds plain-text prompts from mission data, sends each through AskJsonAsync to a
 * chat-completions endpoint that is asked for a JSON object, and turns the reply into a
 * MissionExecutionPlan or a StructuredEvaluationResult. The two evaluation entry points only
 * gather context lines and share EvaluateAsync, which puts the judging instructions in front.
 * AskJsonAsync owns the key lookup, the HTTP call and the cutting of the JSON object out of the
 * reply text. The JsonDocument it returns belongs to the caller, who disposes it. ReadString and
 * ReadRole read replies leniently, so missing or wrongly typed fields become empty text or the
 * Specialist role.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Asks the configured plan model (an OpenAI-compatible chat endpoint, OpenRouter by default)
/// for a structured mission plan and for structured evaluations of finished work. Every method
/// returns null when no model is configured or the reply cannot be used, so callers keep their
/// heuristic result.
/// </summary>
public sealed class MissionStructuredTaskService
{
    /// <summary>
    /// Endpoint and model are fixed constants; configuration supplies only the API key.
    /// </summary>
    private const string DefaultEndpoint = "https://openrouter.ai/api/v1/chat/completions";
    private const string DefaultModel = "openai/gpt-4o-mini";
    /// <summary>
    /// The Evaluator value every StructuredEvaluationResult carries unless it is set otherwise.
    /// </summary>
    private const string EvaluatorName = "structured-model";

    private readonly HttpClient _httpClient;
    private readonly IConfiguration? _configuration;

    public MissionStructuredTaskService(HttpClient httpClient, IConfiguration? configuration = null)
    {
        _httpClient = httpClient;
        _configuration = configuration;
    }

    public sealed class StructuredEvaluationResult
    {
        public string Evaluator { get; init; } = EvaluatorName;
        public string Verdict { get; init; } = string.Empty;
        public double Score { get; init; }
        public string Notes { get; init; } = string.Empty;
    }

    public async Task<MissionExecutionPlan?> TryBuildExecutionPlanAsync(
        MissionRequest request,
        IReadOnlyList<MissionSkillDefinition> skills,
        CancellationToken ct = default)
    {
        // A null request or a blank instruction ends here with null before any network call, which
        // is also what lets the null-forgiving request! below hold.
        var objective = (request?.UserInstruction ?? string.Empty).Trim();
        if (objective.Length == 0)
        {
            return null;
        }

        // Role names come from the enum so the model answers with names that ReadRole can parse
        // back, ignoring case.
        var roles = string.Join(", ", Enum.GetNames<AgentRole>());
        var prompt = new StringBuilder()
            .AppendLine("Split this mission into 1-6 work items for an agent team.")
            .AppendLine($"Roles: {roles}.")
            .AppendLine("Reply with JSON only: {\"entryRole\": role, \"workItems\": [{\"title\": text, \"goal\": text, \"role\": role, \"isRoot\": bool}]}. Exactly one item is the root that coordinates the others.")
            .AppendLine($"Mission: {objective}");
        // Each context ref adds one line, with '#' and the start line when one is set; a ref to
        // Foo.cs starting at 40 gives 'Code context: Foo.cs#40'.
        foreach (var contextRef in request!.ContextRefs ?? [])
        {
            prompt.AppendLine($"Code context: {contextRef.FilePath}{(contextRef.StartLine is int start ? $"#{start}" : string.Empty)}");
        }

        foreach (var skill in skills ?? [])
        {
            prompt.AppendLine($"Skill: {skill.DisplayName} - {skill.Description}");
        }

        using var document = await AskJsonAsync(prompt.ToString(), ct);
        // Without a workItems array the reply is unusable, and the whole plan is dropped rather
        // than partly built.
        if (document == null || !document.RootElement.TryGetProperty("workItems", out var items) || items.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var workItems = new List<MissionExecutionPlanItem>();
        foreach (var item in items.EnumerateArray())
        {
            // ReadString returns empty for non-object items too, so skipping on a blank goal also
            // keeps the isRoot lookup below from running on a non-object element.
            var goal = ReadString(item, "goal");
            if (string.IsNullOrWhiteSpace(goal))
            {
                continue;
            }

            // A blank title falls back to the goal and an unknown role becomes Specialist. Only a
            // JSON true sets IsRoot, so a string "true" counts as false, and the number of roots
            // is not checked here.
            workItems.Add(new MissionExecutionPlanItem
            {
                Title = ReadString(item, "title") is { Length: > 0 } title ? title : goal,
                Goal = goal,
                RoleHint = ReadRole(item, "role"),
                IsRoot = item.TryGetProperty("isRoot", out var isRoot) && isRoot.ValueKind == JsonValueKind.True
            });
        }

        // Every item lacked a goal, so null is returned and the caller keeps its heuristic plan.
        if (workItems.Count == 0)
        {
            return null;
        }

        // SkillIds lists every skill passed in, not the skills the model mentioned; EntryRole
        // falls back to Specialist like the item roles.
        return new MissionExecutionPlan
        {
            Objective = objective,
            EntryRole = ReadRole(document.RootElement, "entryRole"),
            SkillIds = (skills ?? []).Select(skill => skill.Id).ToList(),
            WorkItems = workItems
        };
    }

    public Task<StructuredEvaluationResult?> TryEvaluateWorkItemAsync(
        AgentFleetWorkItemSnapshot workItem,
        AgentFleetMissionSnapshot mission,
        IReadOnlyList<AgentFleetTimelineEntry> timeline,
        IReadOnlyList<AgentFleetArtifactRecord> artifacts,
        CancellationToken ct = default)
    {
        var prompt = new StringBuilder()
            .AppendLine($"Mission: {mission?.Objective}")
            .AppendLine($"Work item: {workItem?.Title} - {workItem?.Goal}")
            .AppendLine($"Outcome: {workItem?.LastOutcome}");
        // Only the last 12 timeline entries and the first 6 artifacts go into the prompt, with
        // each artifact summary cut to 300 characters, which bounds the prompt length.
        foreach (var entry in (timeline ?? []).TakeLast(12))
        {
            prompt.AppendLine($"[{entry.Category}] {entry.Message}");
        }

        foreach (var artifact in (artifacts ?? []).Take(6))
        {
            prompt.AppendLine($"Artifact {artifact.Title}: {Shorten(artifact.Summary, 300)}");
        }

        return EvaluateAsync(prompt.ToString(), ct);
    }

    public Task<StructuredEvaluationResult?> TryEvaluateMissionAsync(
        AgentFleetMissionSnapshot mission,
        IReadOnlyList<AgentFleetWorkItemSnapshot> workItems,
        CancellationToken ct = default)
    {
        var prompt = new StringBuilder()
            .AppendLine($"Mission: {mission?.Objective}")
            .AppendLine($"Outcome: {mission?.LastOutcome}");
        // One line per work item with its state and its outcome cut to 300 characters; a null list
        // leaves only the two mission lines.
        foreach (var item in workItems ?? [])
        {
            prompt.AppendLine($"- {item.Title} [{item.StateText}]: {Shorten(item.LastOutcome, 300)}");
        }

        return EvaluateAsync(prompt.ToString(), ct);
    }

    private async Task<StructuredEvaluationResult?> EvaluateAsync(string context, CancellationToken ct)
    {
        var prompt = "Judge how well this work met its goal. Reply with JSON only: {\"verdict\": \"pass\"|\"partial\"|\"fail\", \"score\": number 0..1, \"notes\": short text}.\n" + context;
        using var document = await AskJsonAsync(prompt, ct);
        // A reply without a score property yields null even when verdict and notes are present,
        // while verdict and notes may themselves come back empty.
        if (document == null || !document.RootElement.TryGetProperty("score", out var scoreElement) || !scoreElement.TryGetDouble(out var score))
        {
            return null;
        }

        // The score is clamped, so 1.4 is stored as 1 and -0.2 as 0. The verdict is kept as sent
        // and is not checked against pass, partial or fail.
        return new StructuredEvaluationResult
        {
            Verdict = ReadString(document.RootElement, "verdict"),
            Score = Math.Clamp(score, 0d, 1d),
            Notes = ReadString(document.RootElement, "notes")
        };
    }

    private async Task<JsonDocument?> AskJsonAsync(string prompt, CancellationToken ct)
    {
        // The key is looked up in order: the OpenRouter:ApiKey setting, then OpenRouterApiKey,
        // then the OPENROUTER_API_KEY environment variable. The first non-null value wins, and a
        // blank one means no model is configured.
        var apiKey = _configuration?["OpenRouter:ApiKey"] ?? _configuration?["OpenRouterApiKey"] ?? Environment.GetEnvironmentVariable("OPENROUTER_API_KEY");
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return null;
        }

        try
        {
            // A single user message carries the whole prompt, and response_format asks the
            // endpoint for a JSON object.
            using var message = new HttpRequestMessage(HttpMethod.Post, DefaultEndpoint)
            {
                Content = JsonContent.Create(new
                {
                    model = DefaultModel,
                    messages = new[] { new { role = "user", content = prompt } },
                    response_format = new { type = "json_object" }
                })
            };
            message.Headers.Authorization = new global::System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
            // Cancellation and timeouts are outside the exception filter below, so they propagate
            // to the caller instead of yielding null.
            using var response = await _httpClient.SendAsync(message, ct);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            using var reply = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            // Missing properties throw KeyNotFoundException, an empty choices array throws
            // IndexOutOfRangeException, and wrong value kinds throw InvalidOperationException. All
            // three are caught below and give null.
            var content = reply.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? string.Empty;
            // The object is cut from the first '{' to the last '}', so surrounding prose or code
            // fences are dropped: 'Here: {"score":0.5} done' parses as {"score":0.5}. The new
            // document is parsed from a string, so it does not depend on reply, which is disposed
            // on return.
            var start = content.IndexOf('{');
            var end = content.LastIndexOf('}');
            return start >= 0 && end > start ? JsonDocument.Parse(content[start..(end + 1)]) : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or KeyNotFoundException or InvalidOperationException or IndexOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Non-object elements and missing, null or non-string fields all read as empty text; other
    /// values are trimmed.
    /// </summary>
    private static string ReadString(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()?.Trim() ?? string.Empty
            : string.Empty;

    /// <summary>
    /// Unknown or empty role names become Specialist.
    /// </summary>
    private static AgentRole ReadRole(JsonElement element, string name)
        => Enum.TryParse<AgentRole>(ReadString(element, name), ignoreCase: true, out var role) ? role : AgentRole.Specialist;

    /// <summary>
    /// Only '\n' becomes a space. The ellipsis is added after the cut, so a 305-character text at
    /// limit 300 returns 301 characters.
    /// </summary>
    private static string Shorten(string? value, int maxLength)
    {
        var text = (value ?? string.Empty).Replace('\n', ' ').Trim();
        return text.Length <= maxLength ? text : text[..maxLength] + "…";
    }
}
