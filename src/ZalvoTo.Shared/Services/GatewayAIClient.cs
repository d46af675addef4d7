using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Hands a canvas task to the managed AI gateway and passes the answer to the caller's completion
/// step. The gateway charges the signed-in account; without a session nothing is sent.
/// </summary>
public sealed class GatewayAIClient
{
    private readonly HttpClient _httpClient;
    private readonly IAuthService? _authService;
    private readonly string? _supabaseUrl;

    public GatewayAIClient(HttpClient httpClient, IConfiguration configuration, IAuthService? authService = null)
    {
        _httpClient = httpClient;
        _authService = authService;
        _supabaseUrl = configuration["Supabase:Url"];
    }

    /// <summary>
    /// Sends the objective with the task's prompt and hands the answer text to onCompleted. Throws
    /// when no gateway session exists, the gateway refuses, or the answer is empty.
    /// </summary>
    public async Task AssignCanvasTaskAsync(
        NodeModel task,
        string objective,
        Func<string, CancellationToken, Task> onCompleted,
        CancellationToken cancellationToken)
    {
        var gateway = await SmartManagedAiGateway.TryResolveAiChatGatewayAsync(_authService, _supabaseUrl)
            ?? throw new InvalidOperationException("The AI gateway needs a signed-in session. Nothing was sent.");
        var prompt = string.IsNullOrWhiteSpace(task.Prompt) ? objective : objective + "\n\n" + task.Prompt;
        var payload = new Dictionary<string, object>
        {
            ["messages"] = new[] { new { role = "user", content = prompt } }
        };
        SmartManagedAiGateway.ApplyToDictionaryPayload(payload, SmartManagedAiGateway.BuildPlan([prompt], "medium", null), true);

        using var request = new HttpRequestMessage(HttpMethod.Post, gateway.ApiUrl) { Content = JsonContent.Create(payload) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", gateway.ApiKey);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"The AI gateway refused the task ({(int)response.StatusCode}).");

        using var document = JsonDocument.Parse(body);
        var answer = document.RootElement.TryGetProperty("choices", out var choices) && choices.ValueKind == JsonValueKind.Array
            && choices.GetArrayLength() > 0 && choices[0].TryGetProperty("message", out var message)
            && message.TryGetProperty("content", out var content)
                ? content.GetString()
                : null;
        if (string.IsNullOrWhiteSpace(answer))
            throw new InvalidOperationException("The AI gateway returned no answer.");
        await onCompleted(answer, cancellationToken);
    }
}
