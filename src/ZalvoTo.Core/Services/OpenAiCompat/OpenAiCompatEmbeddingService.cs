/*
 * Turns one text into an embedding vector by posting the model and the text to the server's
 * embeddings endpoint through OpenAiCompatHttp, then reading the first vector from the JSON
 * answer. The constructor checks and normalizes the base URL, key and model once, and every call
 * reuses that state and a single HttpClient.
 */
using System.Text.Json;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Core.Services.OpenAiCompat;

/// <summary>
/// Embeddings from an OpenAI-compatible server: POST {baseUrl}/embeddings with the model and the
/// text, and the first vector of the answer is returned.
/// </summary>
public sealed class OpenAiCompatEmbeddingService : IEmbeddingService
{
    /// <summary>
    /// A single client serves every instance built with the three-argument constructor, so those
    /// instances reuse connections instead of each creating its own HttpClient.
    /// </summary>
    private static readonly HttpClient SharedHttp = new();
    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly string? _apiKey;

    public OpenAiCompatEmbeddingService(string baseUrl, string apiKey, string model)
        : this(SharedHttp, baseUrl, apiKey, model)
    {
    }

    public OpenAiCompatEmbeddingService(HttpClient httpClient, string baseUrl, string apiKey, string model)
    {
        _http = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        if (string.IsNullOrWhiteSpace(baseUrl)) throw new ArgumentException("A base URL is required.", nameof(baseUrl));
        if (string.IsNullOrWhiteSpace(model)) throw new ArgumentException("A model is required.", nameof(model));
        _baseUrl = OpenAiCompatHttp.NormalizeBaseUrl(baseUrl);
        // A blank key becomes null, and that null is what gets passed to PostJsonAsync in place of
        // a key.
        _apiKey = string.IsNullOrWhiteSpace(apiKey) ? null : apiKey.Trim();
        Model = model.Trim();
    }

    public string Model { get; }

    /// <summary>An answer without a vector gives an empty array; an HTTP failure throws.</summary>
    public async Task<float[]> EmbedAsync(string input, CancellationToken cancellationToken = default)
    {
        // The JSON document is disposed when the method returns, so only the copied floats outlive
        // it.
        using var doc = await OpenAiCompatHttp.PostJsonAsync(
            _http, _baseUrl + "/embeddings", _apiKey,
            new { model = Model, input = input ?? string.Empty }, cancellationToken).ConfigureAwait(false);

        if (!doc.RootElement.TryGetProperty("data", out var data) ||
            data.ValueKind != JsonValueKind.Array || data.GetArrayLength() == 0 ||
            !data[0].TryGetProperty("embedding", out var embedding) ||
            embedding.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<float>();
        }

        // The array is sized from the JSON length up front. GetSingle throws on an element that is
        // not a number, so a malformed vector fails instead of returning half filled.
        var vector = new float[embedding.GetArrayLength()];
        var i = 0;
        foreach (var value in embedding.EnumerateArray())
            vector[i++] = value.GetSingle();
        return vector;
    }
}
