using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace ZalvoTo.Core.Services.OpenAiCompat;

/// <summary>
/// Chat completions against any OpenAI-compatible server (OpenAI, OpenRouter, Ollama's /v1, a
/// managed gateway): POST {baseUrl}/chat/completions. The API key is sent as a bearer token only
/// when one is given, so a local server without keys works too.
/// </summary>
public sealed class OpenAiCompatClient
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly string? _apiKey;

    public OpenAiCompatClient(HttpClient httpClient, string baseUrl, string? apiKey, string model)
    {
        _http = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        if (string.IsNullOrWhiteSpace(baseUrl)) throw new ArgumentException("A base URL is required.", nameof(baseUrl));
        if (string.IsNullOrWhiteSpace(model)) throw new ArgumentException("A model is required.", nameof(model));
        _baseUrl = OpenAiCompatHttp.NormalizeBaseUrl(baseUrl);
        _apiKey = string.IsNullOrWhiteSpace(apiKey) ? null : apiKey.Trim();
        Model = model.Trim();
    }

    public string Model { get; }

    /// <summary>
    /// Sends one system and one user message and returns the first choice's text. A non-success
    /// status or an answer without a choice throws, with the server's message when it gave one.
    /// </summary>
    public async Task<string> ChatAsync(string system, string user, CancellationToken cancellationToken = default)
    {
        var messages = new List<object>();
        if (!string.IsNullOrWhiteSpace(system))
            messages.Add(new { role = "system", content = system });
        messages.Add(new { role = "user", content = user ?? string.Empty });

        using var doc = await OpenAiCompatHttp.PostJsonAsync(
            _http, _baseUrl + "/chat/completions", _apiKey,
            new { model = Model, messages }, cancellationToken).ConfigureAwait(false);

        if (doc.RootElement.TryGetProperty("choices", out var choices) &&
            choices.ValueKind == JsonValueKind.Array && choices.GetArrayLength() > 0 &&
            choices[0].TryGetProperty("message", out var message) &&
            message.TryGetProperty("content", out var content))
        {
            return content.ValueKind == JsonValueKind.String ? content.GetString() ?? string.Empty : content.GetRawText();
        }

        throw new InvalidOperationException("The model returned no answer.");
    }
}

internal static class OpenAiCompatHttp
{
    /// <summary>"https://host/v1/" and "https://host/v1" both become "https://host/v1".</summary>
    public static string NormalizeBaseUrl(string baseUrl) => baseUrl.Trim().TrimEnd('/');

    public static async Task<JsonDocument> PostJsonAsync(
        HttpClient http, string url, string? apiKey, object body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        };
        if (!string.IsNullOrEmpty(apiKey))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);

        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(
                $"{(int)response.StatusCode} {response.ReasonPhrase}: {ErrorMessage(text)}", null, response.StatusCode);
        try
        {
            return JsonDocument.Parse(text);
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException("The server did not answer with JSON.", ex);
        }
    }

    /// <summary>The "error.message" of an OpenAI-style error body, else the body cut to 300 characters.</summary>
    private static string ErrorMessage(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("error", out var error))
            {
                if (error.ValueKind == JsonValueKind.String) return error.GetString() ?? string.Empty;
                if (error.ValueKind == JsonValueKind.Object && error.TryGetProperty("message", out var msg))
                    return msg.GetString() ?? string.Empty;
            }
        }
        catch (JsonException)
        {
        }

        return body.Length > 300 ? body[..300] : body;
    }
}
