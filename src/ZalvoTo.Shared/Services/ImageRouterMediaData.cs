using System.Text.Json.Serialization;

namespace ZalvoTo.Shared.Services;

/// <summary>An image generation answer: the images made, in the OpenAI-style "data" list.</summary>
public sealed class ImageRouterImageGenerationResponse
{
    [JsonPropertyName("data")]
    public List<ImageRouterImageData>? Data { get; set; }
}

/// <summary>One image of an answer: inline base64 or a URL to fetch.</summary>
public sealed class ImageRouterImageData
{
    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("b64_json")]
    public string? B64Json { get; set; }
}

/// <summary>One video of an answer: inline base64 or a URL to fetch.</summary>
public sealed class ImageRouterVideoData
{
    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("b64_json")]
    public string? B64Json { get; set; }
}
