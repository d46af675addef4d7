using System.Text;

namespace ZalvoTo.Shared.Services;

/// <summary>Whether a file's bytes can give text for Chat, and why not when they cannot.</summary>
public sealed record CanvasTextFileIdentity(bool Support, string Reason);

/// <summary>Identifies the document files whose text the Canvas exchanges with Chat.</summary>
public static class CanvasTextExchange
{
    /// <summary>
    /// A PDF (by its "%PDF-" header) or UTF-8 text without NUL characters is supported; anything
    /// else, or an empty file, is not.
    /// </summary>
    public static CanvasTextFileIdentity IdentifyFile(byte[] bytes)
    {
        if (bytes.Length == 0) return new(false, "The file is empty.");
        if (bytes.Length >= 5 && bytes.AsSpan(0, 5).SequenceEqual("%PDF-"u8)) return new(true, "pdf");
        try
        {
            var text = new UTF8Encoding(false, true).GetString(bytes);
            return text.Contains('\0') ? new(false, "The file is binary, not text.") : new(true, "text");
        }
        catch (DecoderFallbackException)
        {
            return new(false, "The file is not UTF-8 text.");
        }
    }
}
