using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services;

/// <summary>The managed AI chat endpoint and the signed-in user's token for it.</summary>
public sealed record SmartManagedAiGatewayEndpoint(string ApiUrl, string ApiKey);

/// <summary>The model, output cap and reasoning level a managed request is sent with, and why.</summary>
public sealed record SmartManagedAiRoute(
    string ModelId,
    SmartManagedAiWorkload Workload,
    SmartManagedAiModelTier Tier,
    int MaxOutputTokens,
    string ReasoningEffort);

/// <summary>What the client expects the gateway to hold for the request; the gateway decides the charge.</summary>
public sealed record SmartManagedAiReserveHint(
    int ReservePoints,
    int EstimatedInputTokens,
    int ReservedOutputTokens,
    string BasisLabel);

public sealed record SmartManagedAiGatewayPlan(SmartManagedAiRoute Route, SmartManagedAiReserveHint ReserveHint);

/// <summary>
/// Routing for Smart Managed Cloud: the managed chat function of the Supabase project, reached with
/// the user's session token, and a plan that sizes each request by what it asks for.
/// </summary>
public static class SmartManagedAiGateway
{
    private const string AiChatFunctionPath = "/functions/v1/ai-chat";
    private const string AutoModel = "openrouter/auto";

    /// <summary>
    /// The gateway endpoint for a signed-in user; null without a project URL, an auth service or a
    /// session token, or when reading the token fails.
    /// </summary>
    public static async Task<SmartManagedAiGatewayEndpoint?> TryResolveAiChatGatewayAsync(IAuthService? authService, string? supabaseUrl)
    {
        var baseUrl = supabaseUrl?.Trim().TrimEnd('/');
        if (string.IsNullOrEmpty(baseUrl) || authService is null) return null;
        try
        {
            var token = await authService.GetAccessTokenAsync();
            return string.IsNullOrWhiteSpace(token) ? null : new SmartManagedAiGatewayEndpoint(baseUrl + AiChatFunctionPath, token);
        }
        catch
        {
            return null;
        }
    }

    public static bool UsesAiChatGateway(string? apiUrl) =>
        apiUrl?.Contains(AiChatFunctionPath, StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Classifies the request by its text, picks the tier its workload and reasoning level need,
    /// and keeps the requested model (the automatic router when none is given). Input tokens are
    /// estimated at four characters each; the reserve hint is one point per started 1,000 tokens.
    /// </summary>
    public static SmartManagedAiGatewayPlan BuildPlan(IEnumerable<string?> messages, string? reasoningEffort, string? requestedModel)
    {
        var text = string.Join("\n", messages.Where(message => !string.IsNullOrEmpty(message)));
        var effort = AiReasoningEffort.Normalize(reasoningEffort);
        var workload = Classify(text);
        var tier = effort is "high" or "xhigh" || workload is SmartManagedAiWorkload.Coding or SmartManagedAiWorkload.Planning
                or SmartManagedAiWorkload.Review or SmartManagedAiWorkload.FinalSynthesis
            ? SmartManagedAiModelTier.HighCapability
            : effort is "minimal" or "low" || workload is SmartManagedAiWorkload.Formatting or SmartManagedAiWorkload.Classification
                or SmartManagedAiWorkload.Extraction or SmartManagedAiWorkload.Translation
                ? SmartManagedAiModelTier.Economy
                : SmartManagedAiModelTier.Balanced;
        var model = string.IsNullOrWhiteSpace(requestedModel) ? AutoModel : requestedModel.Trim();
        var outputTokens = TextBillingProfile.GetDefaultOutputTokenBudget(effort);
        var inputTokens = (text.Length + 3) / 4;
        var points = Math.Max(1, (inputTokens + outputTokens + 999) / 1000);
        return new SmartManagedAiGatewayPlan(
            new SmartManagedAiRoute(model, workload, tier, outputTokens, effort),
            new SmartManagedAiReserveHint(points, inputTokens, outputTokens, $"{inputTokens:N0} in / {outputTokens:N0} out cap"));
    }

    /// <summary>Writes the plan into a chat payload; the gateway fields only when the gateway receives it.</summary>
    public static void ApplyToDictionaryPayload(IDictionary<string, object> payload, SmartManagedAiGatewayPlan plan, bool usesAiChatGateway)
    {
        payload["model"] = plan.Route.ModelId;
        payload["max_completion_tokens"] = plan.Route.MaxOutputTokens;
        payload["reasoning"] = new { effort = plan.Route.ReasoningEffort };
        if (!usesAiChatGateway) return;
        payload["reserve_points"] = plan.ReserveHint.ReservePoints;
        payload["managed_workload"] = plan.Route.Workload.ToString();
        payload["managed_model_tier"] = plan.Route.Tier.ToString();
        payload["client_estimated_input_tokens"] = plan.ReserveHint.EstimatedInputTokens;
        payload["client_reserved_output_tokens"] = plan.ReserveHint.ReservedOutputTokens;
        payload["client_quote_basis"] = plan.ReserveHint.BasisLabel;
    }

    private static SmartManagedAiWorkload Classify(string text)
    {
        bool Has(params string[] words) => words.Any(word => text.Contains(word, StringComparison.OrdinalIgnoreCase));
        if (text.Contains("```") || Has("code", "function", "compile", "refactor", "bug")) return SmartManagedAiWorkload.Coding;
        if (Has("translate", "번역")) return SmartManagedAiWorkload.Translation;
        if (Has("summarize", "summary", "요약")) return SmartManagedAiWorkload.Summarization;
        if (Has("review", "검토")) return SmartManagedAiWorkload.Review;
        if (Has("plan", "계획")) return SmartManagedAiWorkload.Planning;
        if (Has("research", "조사")) return SmartManagedAiWorkload.Research;
        if (Has("classify", "categorize", "분류")) return SmartManagedAiWorkload.Classification;
        if (Has("extract", "추출")) return SmartManagedAiWorkload.Extraction;
        if (Has("format", "정리")) return SmartManagedAiWorkload.Formatting;
        return SmartManagedAiWorkload.General;
    }
}
