using System.Text.Json;
using System.Text.RegularExpressions;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.Services;

/// <summary>Text helpers of the Task pieces: script detection, term search, image counts in a request, media types and JSON strings.</summary>
public partial class MindMapStateService : IMindMapService
{
    /// <summary>True when the text holds hiragana or katakana.</summary>
    private static bool ContainsJapaneseKanaText(string? text) =>
        !string.IsNullOrEmpty(text) && text.Any(c => c is >= '\u3040' and <= '\u30FF' or >= '\u31F0' and <= '\u31FF');

    /// <summary>True when the text holds CJK ideographs (Chinese characters).</summary>
    private static bool ContainsChineseText(string? text) =>
        !string.IsNullOrEmpty(text) && text.Any(c => c is >= '\u4E00' and <= '\u9FFF' or >= '\u3400' and <= '\u4DBF');

    /// <summary>True when the (already lower-cased) text contains any of the terms.</summary>
    private static bool ContainsAny(string? text, params string[] terms) =>
        !string.IsNullOrEmpty(text) && terms.Any(term => text.Contains(term, StringComparison.OrdinalIgnoreCase));

    /// <summary>"이미지 3장", "그림 4개" style counts stated for the output.</summary>
    private static readonly Regex CanvasTaskKoreanOutputImageCountRegex =
        new(@"(?:이미지|그림|사진|일러스트|스프라이트)\s*(\d{1,2})\s*(?:장|개|점)", RegexOptions.CultureInvariant);

    /// <summary>"3 images", "6 distinct promotional PNG images" style counts stated for the output (up to three describing words between).</summary>
    private static readonly Regex CanvasTaskEnglishOutputImageCountRegex =
        new(@"\b(\d{1,2})\s+(?:(?!(?:and|or|with|for|of|in|on|per|to|from)\s)[a-z-]+\s+){0,3}(?:images|pictures|illustrations|sprites|icons|pngs)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Any number next to an image word, in either order.</summary>
    private static readonly Regex CanvasTaskImageCountRegex =
        new(@"(?:\b(?<n>\d{1,2})\s*(?:x\s*)?(?:images?|pictures?|장|개)|(?:images?|이미지|그림)\s*(?<n>\d{1,2}))", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>The image type a download reports, else the one its requested format implies.</summary>
    private static string NormalizeImageMimeType(string? reported, string? outputFormat)
    {
        if (!string.IsNullOrWhiteSpace(reported) && reported.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            return reported.Trim().ToLowerInvariant();
        return (outputFormat ?? "").Trim().ToLowerInvariant() switch
        {
            "jpeg" or "jpg" => "image/jpeg",
            "webp" => "image/webp",
            "gif" => "image/gif",
            _ => "image/png",
        };
    }

    /// <summary>The video type a download reports, else MP4.</summary>
    private static string NormalizeVideoMimeType(string? reported) =>
        !string.IsNullOrWhiteSpace(reported) && reported.StartsWith("video/", StringComparison.OrdinalIgnoreCase)
            ? reported.Trim().ToLowerInvariant()
            : "video/mp4";

    /// <summary>The string value of the property, "" when it is missing or not a string.</summary>
    private static string ReadJsonString(JsonElement element, string propertyName) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";
}
