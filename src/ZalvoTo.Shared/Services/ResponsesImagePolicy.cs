using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Builds an OpenAI Responses request that draws with the image_generation tool, and reads the
/// generated images and their outcome back from the answer.
/// </summary>
internal static class ResponsesImagePolicy
{
    public const int MaxReferenceImages = 4;

    /// <summary>
    /// The selected reference images as data or https URLs; an image only stored in the project
    /// (no loaded URL) is refused before anything is sent.
    /// </summary>
    public static ResponsesImageUploads CreateUploads(IReadOnlyList<SelectedMediaAsset>? images)
    {
        var urls = (images ?? Array.Empty<SelectedMediaAsset>()).Select(image => image.DisplayUrl?.Trim() ?? "").ToList();
        if (urls.Count > MaxReferenceImages)
            throw new InvalidOperationException($"Select at most {MaxReferenceImages} reference images.");
        if (urls.Any(url => !url.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) &&
                            !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Open the selected reference images in this Canvas before generating.");
        return new ResponsesImageUploads(urls);
    }

    public static JsonObject CreateRequest(string prompt, OpenAiImageOptions options, ResponsesImageUploads uploads)
    {
        var content = new JsonArray { new JsonObject { ["type"] = "input_text", ["text"] = prompt } };
        foreach (var url in uploads.ImageUrls)
            content.Add(new JsonObject { ["type"] = "input_image", ["image_url"] = url });
        var tool = new JsonObject
        {
            ["type"] = "image_generation",
            ["quality"] = options.Quality,
            ["size"] = options.Size,
            ["output_format"] = options.OutputFormat,
        };
        if (!string.IsNullOrWhiteSpace(options.ImageModel)) tool["model"] = options.ImageModel;
        return new JsonObject
        {
            ["model"] = AiSettings.DefaultCodexTextModel,
            ["input"] = new JsonArray { new JsonObject { ["role"] = "user", ["content"] = content } },
            ["tools"] = new JsonArray { tool },
            ["tool_choice"] = new JsonObject { ["type"] = "image_generation" },
        };
    }

    /// <summary>Every image_generation_call of the buffered answer: its status and decoded image.</summary>
    public static async Task<ResponsesImageResults> SaveAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var json = await response.Content.ReadAsStringAsync(ct);
        var images = new List<ResponsesImageResult>();
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.TryGetProperty("output", out var output) && output.ValueKind == JsonValueKind.Array)
            foreach (var item in output.EnumerateArray())
            {
                if (!item.TryGetProperty("type", out var type) || type.GetString() != "image_generation_call") continue;
                var status = item.TryGetProperty("status", out var s) ? s.GetString() ?? "" : "";
                var data = item.TryGetProperty("result", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString() : null;
                var bytes = string.IsNullOrEmpty(data) ? Array.Empty<byte>() : Convert.FromBase64String(data);
                images.Add(new ResponsesImageResult(status, bytes, new CodexImageGenerationResult(true, bytes, null, null).MimeType));
            }
        var responseStatus = root.TryGetProperty("status", out var st) ? st.GetString() ?? "" : "";
        return new ResponsesImageResults(json, responseStatus, images);
    }

    /// <summary>
    /// Names the images that came back. None back is cancelled when the answer or a call was
    /// cancelled, filtered when it was refused or left incomplete.
    /// </summary>
    public static ResponsesImageOutcome Complete(ResponsesImageResults results, string model, out List<string> saved)
    {
        saved = results.Images.Where(image => image.Bytes.Length > 0)
            .Select((image, index) => $"{model}-{index + 1}.{image.MimeType.Split('/')[1]}").ToList();
        var cancelled = results.Status == "cancelled" || results.Images.Any(image => image.Status == "cancelled");
        var filtered = !cancelled && (results.Status == "incomplete" || results.Images.Any(image => image.Status == "failed") ||
            results.Json.Contains("\"refusal\"", StringComparison.Ordinal));
        return new ResponsesImageOutcome(saved.Count > 0, saved.Count == 0 && cancelled, saved.Count == 0 && filtered);
    }

    /// <summary>A refusal whose code or message names privacy (a personal or secret value in the request).</summary>
    public static bool IsPrivacyFiltered(HttpResponseMessage response, string? json) =>
        !string.IsNullOrEmpty(json) && json.Contains("privacy", StringComparison.OrdinalIgnoreCase);
}

/// <summary>The reference image URLs of one request; cleared once the request is done.</summary>
internal sealed class ResponsesImageUploads(List<string> imageUrls) : IDisposable
{
    public IReadOnlyList<string> ImageUrls => imageUrls;
    public void Dispose() => imageUrls.Clear();
}

internal sealed record ResponsesImageResult(string Status, byte[] Bytes, string MimeType);
internal sealed record ResponsesImageResults(string Json, string Status, IReadOnlyList<ResponsesImageResult> Images);
internal sealed record ResponsesImageOutcome(bool Saved, bool Cancelled, bool Filtered);
