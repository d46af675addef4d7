/*
 * Extracts text from a PDF with PdfPig under size, page and character limits, and packs it into a
 * record with SHA-256 hashes of the source bytes and the text, which Serialize turns into JSON for
 * node metadata under MetadataKey. Read parses that metadata back and checks the limits and the
 * text hash again before returning it. UnavailableReason shows the stored error from a record
 * marked "unavailable". AssetPath and ViewRejectionReason turn a node's stored PDF location into a
 * board-scoped "assets/canvas/{board}/name.pdf" path and test whether a displayed URL still points
 * at that file.
 */
using ZalvoTo.Core.Models;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Extract writes Status "ready" with Error null, Read accepts only "ready", and UnavailableReason
/// looks only for "unavailable".
/// </summary>
public sealed record CanvasPdfTextRecord(string Status, string Text, string SourceSha256, string TextSha256, int SourceBytes, int Pages, string? Error = null);

public static class CanvasPdfText
{
    public const string MetadataKey = "PdfTextV1";
    public const int MaxBytes = 4 * 1024 * 1024, MaxPages = 24, MaxTextChars = 64_000;
    /// <summary>The largest document file the platform accepts for upload (50 MB).</summary>
    public const long MaxUploadBytes = 50L * 1024 * 1024;
    /// <summary>
    /// Produces 64 lowercase hex characters, the exact form Read's pattern requires of
    /// SourceSha256.
    /// </summary>
    public static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    public static string TextSha(string text) => Sha(Encoding.UTF8.GetBytes(text));
    public static string Serialize(CanvasPdfTextRecord record) => JsonSerializer.Serialize(record);
    public static string UnavailableReason(NodeModel node)
    {
        // Missing metadata, raw values over 386,048 characters, malformed JSON and any status
        // other than "unavailable" all fall through to the generic message at the end.
        var raw = node.Metadata?.GetValueOrDefault(MetadataKey);
        if (raw is not null && raw.Length <= 386_048)
            try
            {
                var record = JsonSerializer.Deserialize<CanvasPdfTextRecord>(raw);
                if (record?.Status == "unavailable")
                {
                    var message = record.Error ?? "PDF text is unavailable.";
                    // The stored error is cut to at most 500 characters.
                    return message[..Math.Min(message.Length, 500)];
                }
            }
            catch (JsonException)
            {
            }
        return "PDF text is unavailable. Import a supported text-based PDF.";
    }
    public static void ValidateSource(byte[] bytes)
    {
        // Requires the "%PDF-" header bytes and a length from 5 to MaxBytes, so a 4-byte array
        // fails before the span is read.
        if (bytes.Length is < 5 or > MaxBytes || !bytes.AsSpan(0, 5).SequenceEqual("%PDF-"u8)) throw new InvalidOperationException("PDF text input must be a PDF of at most 4 MiB.");
    }
    public static CanvasPdfTextRecord Extract(byte[] bytes)
    {
        ValidateSource(bytes);
        using var document = PdfDocument.Open(bytes);
        if (document.IsEncrypted) throw new InvalidOperationException("Encrypted PDFs are not supported for AI text input.");
        if (document.NumberOfPages is < 1 or > MaxPages) throw new InvalidOperationException("PDF text input supports at most 24 pages.");
        var text = new StringBuilder();
        foreach (var page in document.GetPages())
        {
            // CRLF and lone CR both become LF, so every page uses only "\n" line breaks before it
            // is trimmed.
            var pageText = UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor.ContentOrderTextExtractor.GetText(page).Replace("\r\n", "\n").Replace('\r', '\n').Trim();
            // Pages are joined by one newline, and none goes before the first non-empty text.
            if (text.Length > 0) text.Append('\n');
            text.Append(pageText);
            // The running total, separators included, is checked after each page, so a long
            // document fails without the rest of its pages being read.
            if (text.Length > MaxTextChars) throw new InvalidOperationException("PDF extracted text exceeds 64,000 characters.");
        }
        var normalized = text.ToString().Trim();
    // Also catches PDFs whose pages all trim to empty, such as scanned images.
    if (normalized.Length == 0) throw new InvalidOperationException("This PDF has no extractable text. Scanned-page OCR is not supported.");
    return new(     "ready",     normalized,     Sha(bytes),     TextSha(normalized),     bytes.Length, document.NumberOfPages);
    }
    public static CanvasPdfTextRecord Read(NodeModel node)
    {
        var raw = node.Metadata?.GetValueOrDefault(MetadataKey);
        CanvasPdfTextRecord? record = null;
        // Oversized or unparsable metadata leaves record null, which the status check below
        // rejects.
        if (raw is not null && raw.Length <= 386_048) try { record = JsonSerializer.Deserialize<CanvasPdfTextRecord>(raw); } catch (JsonException) { }
    // The text hash is recomputed, so a stored Text whose TextSha256 does not match is refused.
    if (record?.Status != "ready" || string.IsNullOrWhiteSpace(record.Text) || record.Text.Length > MaxTextChars ||
        record.SourceBytes is < 5 or > MaxBytes || record.Pages is < 1 or > MaxPages || !Regex.IsMatch(record.SourceSha256 ?? "", "\\A[0-9a-f]{64}\\z") || record.TextSha256 != TextSha(record.Text))
            throw new InvalidOperationException("A selected PDF has no verified extracted text. Open its document details before sending.");
        return record;
    }
    public static string AssetPath(NodeModel node, Guid boardId)
    {
        // OriginalPath is preferred, and a blank value falls back to Response.
        var path = node.Metadata?.GetValueOrDefault("OriginalPath") ?? node.Response;
        if (string.IsNullOrWhiteSpace(path)) path = node.Response;
        var prefix = $"assets/canvas/{boardId:D}/";
        // "assets/canvas/{board}/a.pdf" and "assets/a.pdf" both reduce to "a.pdf", while another
        // board's path keeps "canvas/…/a.pdf" and then fails the name pattern because it contains
        // "/".
        if (path?.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) == true) path = path[prefix.Length..];
        else if (path?.StartsWith("assets/", StringComparison.Ordinal) == true) path = path[7..];
        else throw new InvalidOperationException("Save the selected PDF into this Canvas before sending.");
        // Only a bare file name passes: an alphanumeric first character, at most 180 characters in
        // total before ".pdf", and no slashes.
        if (!Regex.IsMatch(path ?? "", "\\A[a-zA-Z0-9][a-zA-Z0-9_.-]{0,179}\\.pdf\\z", RegexOptions.IgnoreCase)) throw new InvalidOperationException("PDF text input must use a file owned by this Canvas.");
        return prefix + path;
    }
    public static bool IsCurrentView(NodeModel node, Guid? boardId, string? url, string fileName, string? expectedDisplayUrl = null) => ViewRejectionReason(node, boardId, url, fileName, expectedDisplayUrl) is null;
    /// <summary>
    /// Returns null when the URL shows this node's current PDF, otherwise a short reason code, and
    /// IsCurrentView only tests for null.
    /// </summary>
    public static string? ViewRejectionReason(NodeModel node, Guid? boardId, string? url, string fileName, string? expectedDisplayUrl = null)
    {
        if (node?.ContentType != "pdf") return "not-current-pdf";
        if (node.Prompt != fileName) return "name-mismatch";
        if (string.IsNullOrWhiteSpace(url)) return "empty-url";
        var source = node.Metadata?.GetValueOrDefault("OriginalPath") ?? node.Response;
        if (string.IsNullOrWhiteSpace(source)) source = node.Response;
        if (source?.StartsWith("assets/", StringComparison.Ordinal) == true)
        {
            if (!boardId.HasValue) return "no-current-board";
            string canonicalPdfPath;
            try { canonicalPdfPath = AssetPath(node, boardId.Value); }
            catch (InvalidOperationException) { return "invalid-owned-asset"; }
            var requestedPdfPath = url!;
            // An absolute URL must be loopback http or https with the same scheme, host and port
            // as the expected URL, and only its path is compared.
            if (Uri.TryCreate(url, UriKind.Absolute, out var absolute))
            {
                if (!absolute.IsLoopback || absolute.Scheme is not ("http" or "https")) return "non-local-url";
                if (!Uri.TryCreate(expectedDisplayUrl ?? node.Response, UriKind.Absolute, out var expected)) return "expected-origin-unavailable";
                if (!string.Equals(absolute.GetLeftPart(UriPartial.Authority), expected.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase)) return "wrong-origin";
                requestedPdfPath = absolute.AbsolutePath.TrimStart('/');
            }
            // A flat "assets/x.pdf" is widened to this board's form, so both spellings match the
            // canonical path.
            if (requestedPdfPath.StartsWith("assets/", StringComparison.Ordinal) && !requestedPdfPath[7..].Contains('/'))
                requestedPdfPath = $"assets/canvas/{boardId.Value:D}/{requestedPdfPath[7..]}";
            return requestedPdfPath == canonicalPdfPath ? null : "wrong-owned-path";
        }
        // For sources outside assets, the URL must equal the source or Response exactly.
        return url == source || url == node.Response ? null : "replaced-source";
    }
}
