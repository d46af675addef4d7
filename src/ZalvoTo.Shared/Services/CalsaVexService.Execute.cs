using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace ZalvoTo.Shared.Services;

public sealed partial class CalsaVexService
{
    /// <summary>
    /// Runs a text or image request on VelleLin AI. The service quotes it, the dialog asks the user,
    /// and only a "continue" answer sends it; "codex" raises UseCodexRequestedException and any
    /// other answer cancels. A saved request id resumes that request without a new quote or charge.
    /// Service errors are raised as CalsaVexException with the service's code.
    /// </summary>
    public async Task<JsonElement> ExecuteAsync(
        object request,
        string scope,
        string mode,
        CancellationToken ct,
        Guid? requestId = null,
        Action<Guid>? onRequestCreated = null,
        Action? onAccepted = null,
        Guid? attemptId = null)
    {
        var token = await ReadTokenAsync() ?? throw new CalsaVexException("sign_in_required", requestId);
        if (requestId is Guid pending)
        {
            var resumed = await PostAsync("vellelin-ai-result", new { request_id = pending }, token, pending, ct);
            onAccepted?.Invoke();
            return ResultOf(resumed);
        }

        var quote = await PostAsync("vellelin-ai-quote", new { mode, scope, request }, token, null, ct);
        var points = quote.TryGetProperty("points", out var value) && value.TryGetInt32(out var quoted) && quoted >= 0
            ? quoted
            : throw new CalsaVexException("model_unavailable");
        var quoteId = quote.TryGetProperty("quote_id", out var id) ? id.GetString() : null;
        await RefreshAsync();
        var ask = Ask(new CalsaVexPrompt("confirm", mode, points, scope.StartsWith("task:", StringComparison.Ordinal), true, true));
        CalsaVexDecision decision;
        using (ct.Register(() => ask.TrySetResult(new CalsaVexDecision("cancel"))))
            decision = await ask.Task;
        // A cancelled wait leaves the question open; it is closed here so the dialog goes away.
        if (_pending == ask) Answer("cancel");
        if (decision.Action == "codex") throw new UseCodexRequestedException();
        if (decision.Action != "continue") throw new OperationCanceledException("The AI request was not approved. No points were used.", ct);

        var newRequestId = attemptId ?? Guid.NewGuid();
        onRequestCreated?.Invoke(newRequestId);
        var response = await PostAsync(
            "vellelin-ai-execute",
            new { request_id = newRequestId, quote_id = quoteId, limit = Math.Max(points, decision.Limit), mode, scope, request },
            token,
            newRequestId,
            ct);
        onAccepted?.Invoke();
        await RefreshAsync();
        return ResultOf(response);
    }

    private static JsonElement ResultOf(JsonElement response) =>
        response.ValueKind == JsonValueKind.Object && response.TryGetProperty("result", out var result) ? result.Clone() : response;

    /// <summary>
    /// Any refusal carries the service's error code. A request id that may have reached the service
    /// is reported as "uncertain", so the caller keeps it and nothing is resent.
    /// </summary>
    private async Task<JsonElement> PostAsync(string function, object body, string token, Guid? requestId, CancellationToken ct)
    {
        if (_functionsUrl.Length == 0) throw new CalsaVexException("service_unavailable", requestId);
        try
        {
            using var message = new HttpRequestMessage(HttpMethod.Post, _functionsUrl + function) { Content = JsonContent.Create(body) };
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await _httpClient.SendAsync(message, ct);
            var json = await response.Content.ReadAsStringAsync(ct);
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            var root = document.RootElement.Clone();
            if (response.IsSuccessStatusCode) return root;
            var code = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("error", out var error) ? error.GetString() : null;
            throw new CalsaVexException(string.IsNullOrWhiteSpace(code) ? "service_unavailable" : code, requestId);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            throw new CalsaVexException(requestId is null ? "service_unavailable" : "uncertain", requestId);
        }
    }
}
