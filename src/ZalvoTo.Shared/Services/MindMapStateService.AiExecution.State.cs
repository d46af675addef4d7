using System.Text;
using System.Text.Json;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// What the AI runners of a Task share: the failure they raise, the language instruction they
/// append, how a provider's answer text is read from its JSON, and when a Codex failure leaves the
/// outcome unconfirmed (the provider may still have done the work).
/// </summary>
public partial class MindMapStateService : IMindMapService
{
    /// <summary>
    /// A provider request of a Task step failed. Attempt is the try it failed on (when retried);
    /// Unconfirmed means the provider may have acted, so the step must not be repeated blindly.
    /// </summary>
    private sealed class BusinessAutomationAiExecutionException : Exception
    {
        public BusinessAutomationAiExecutionException(string message, int? attempt = null, bool unconfirmed = false)
            : base(message)
        {
            Attempt = attempt;
            Unconfirmed = unconfirmed;
        }

        public int? Attempt { get; }
        public bool Unconfirmed { get; }
    }

    /// <summary>The system instruction followed by the user's answer-language preference.</summary>
    private string ApplyAiLanguageInstruction(string? systemInstruction)
    {
        var language = _appLanguageService?.BuildAiLanguageInstruction()
            ?? "Language preference: match the user's input language unless the user explicitly asks for a different language.";
        var text = (systemInstruction ?? "").TrimEnd();
        return text.Length == 0 ? language : text + "\n\n" + language;
    }

    /// <summary>
    /// The answer text of a provider response: chat completions (choices[0].message.content,
    /// including content parts), the responses format (output_text or output[].content[].text),
    /// Ollama (message.content or response), or a plain text/result field; for an error body its
    /// message. A body that is not JSON is returned as it is.
    /// </summary>
    private static string ExtractBusinessAutomationAiResponseText(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var trimmed = raw.Trim();
        if (trimmed[0] is not ('{' or '[' or '"')) return trimmed;
        try
        {
            using var document = JsonDocument.Parse(trimmed);
            return ReadAnswerText(document.RootElement)?.Trim() ?? "";
        }
        catch (JsonException)
        {
            return trimmed;
        }

        static string? ReadAnswerText(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Array:
                {
                    var parts = new StringBuilder();
                    foreach (var item in element.EnumerateArray())
                    {
                        var part = item.ValueKind == JsonValueKind.Object && item.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String
                            ? t.GetString()
                            : ReadAnswerText(item);
                        if (!string.IsNullOrEmpty(part)) parts.Append(part);
                    }
                    return parts.Length == 0 ? null : parts.ToString();
                }
                case JsonValueKind.Object:
                    break;
                default:
                    return null;
            }
            if (element.TryGetProperty("choices", out var choices) && choices.ValueKind == JsonValueKind.Array)
            {
                foreach (var choice in choices.EnumerateArray())
                {
                    if (choice.TryGetProperty("message", out var message) && message.TryGetProperty("content", out var content))
                        return ReadAnswerText(content);
                    if (choice.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String)
                        return text.GetString();
                }
            }
            if (element.TryGetProperty("output_text", out var outputText) && outputText.ValueKind == JsonValueKind.String)
                return outputText.GetString();
            if (element.TryGetProperty("output", out var output) && output.ValueKind == JsonValueKind.Array)
            {
                var parts = new StringBuilder();
                foreach (var item in output.EnumerateArray())
                    if (item.ValueKind == JsonValueKind.Object && item.TryGetProperty("content", out var content))
                        parts.Append(ReadAnswerText(content));
                if (parts.Length > 0) return parts.ToString();
            }
            if (element.TryGetProperty("message", out var ollamaMessage))
            {
                if (ollamaMessage.ValueKind == JsonValueKind.Object && ollamaMessage.TryGetProperty("content", out var content))
                    return ReadAnswerText(content);
                if (ollamaMessage.ValueKind == JsonValueKind.String && !element.TryGetProperty("error", out _))
                    return ollamaMessage.GetString();
            }
            foreach (var name in new[] { "response", "text", "result", "content", "answer" })
                if (element.TryGetProperty(name, out var value) && ReadAnswerText(value) is { Length: > 0 } found)
                    return found;
            if (element.TryGetProperty("error", out var error))
            {
                if (error.ValueKind == JsonValueKind.String) return error.GetString();
                if (error.ValueKind == JsonValueKind.Object && error.TryGetProperty("message", out var errorMessage))
                    return ReadAnswerText(errorMessage);
            }
            if (element.TryGetProperty("message", out var plain) && plain.ValueKind == JsonValueKind.String)
                return plain.GetString();
            return null;
        }
    }

    /// <summary>
    /// True when a Codex run may have done its work although no accepted answer came back: it
    /// finished but its answer was not accepted, or it ended by a timeout, a lost connection or an
    /// interruption after the request was sent. A refusal before the run started is a definite
    /// failure.
    /// </summary>
    private static bool IsUnconfirmedBusinessAutomationCodexFailure(CodexProviderKind providerKind, string? status, string? error, bool accepted)
    {
        var state = (status ?? "").Trim().ToLowerInvariant().Replace('_', '-');
        if (state is "completed" or "succeeded" or "success") return !accepted;
        if (state is "not-started" or "rejected" or "unavailable" or "unauthorized" or "invalid-request" or "blocked") return false;
        if (state is "timeout" or "timed-out" or "interrupted" or "unknown" or "disconnected" or "lost" or "running" or "uncertain") return true;
        var text = (error ?? "").ToLowerInvariant();
        return text.Contains("timed out") || text.Contains("timeout") || text.Contains("connection")
            || text.Contains("disconnect") || text.Contains("interrupted") || text.Contains("no response")
            || text.Contains("unconfirmed");
    }

    private static bool IsUnconfirmedBusinessAutomationCodexFailure(CodexRunResult result) =>
        !result.Success && IsUnconfirmedBusinessAutomationCodexFailure(result.ProviderKind, result.Status, result.Error, false);
}
