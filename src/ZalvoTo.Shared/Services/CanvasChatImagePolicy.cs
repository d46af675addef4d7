/*
 * Resolves a Canvas image node to a path inside its board's asset folder and describes loaded
 * image bytes for a Chat turn. AssetPath only shapes and checks the path string. Describe checks
 * the size and file signature of the bytes it is given and records their MIME type, length and
 * SHA-256.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;

/// <summary>Limits a composed Chat turn to bounded, private Canvas-origin image attachments.</summary>
public static class CanvasChatImagePolicy
{
    public const int MaxImages = 4;
    public const int MaxFileBytes = 4 * 1024 * 1024;
    public const int MaxTotalBytes = 8 * 1024 * 1024;

    /// <summary>Restores the board-local relative key from picker paths stored with or without the asset prefix.</summary>
    public static string AssetPath(NodeModel node, Guid boardId)
    {
        var raw = node.Metadata?.GetValueOrDefault("OriginalPath");
        if (string.IsNullOrWhiteSpace(raw))
            raw = node.Response;
        var prefix = $"assets/canvas/{boardId:D}/";
        // Either prefix is stripped, so assets/photo.png becomes photo.png, and any other path
        // throws. A path under another board's folder keeps canvas/... after the shorter strip and
        // then fails the pattern below.
        raw = raw?.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) == true ? raw[prefix.Length..] : raw?.StartsWith("assets/", StringComparison.Ordinal) == true ? raw[7..] : throw new InvalidOperationException("Save the selected image into this Canvas before sending Chat.");
        // The name may not contain a slash, so the returned path stays directly inside this
        // board's folder.
        if (!Regex.IsMatch(raw ?? "", @"\A[a-zA-Z0-9][a-zA-Z0-9_.-]{0,179}\.(png|jpe?g|webp)\z", RegexOptions.IgnoreCase))
            throw new InvalidOperationException("Chat images must be PNG, JPEG or WebP files owned by this Canvas.");
        return prefix + raw;
    }

    /// <summary>Builds a Core reference only after the loaded bytes match a supported container signature.</summary>
    public static BridgeCanvasChatImage Describe(Guid nodeId, string path, byte[] bytes)
    {
        if (bytes.Length == 0 || bytes.Length > MaxFileBytes)
            throw new InvalidOperationException("A Chat image must be at most 4 MiB.");
        string mime;
        // The MIME type comes from the leading bytes, not from the file name, so a renamed file of
        // another type is rejected.
        if (bytes.Length >= 8 && bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A })) mime = "image/png";
        else if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF) mime = "image/jpeg";
        else if (bytes.Length >= 12 && Encoding.ASCII.GetString(bytes, 0, 4) == "RIFF" && Encoding.ASCII.GetString(bytes, 8, 4) == "WEBP") mime = "image/webp";
        else throw new InvalidOperationException("The selected file is not a supported Chat image.");
        return new() { NodeId = nodeId, AssetPath = path, MimeType = mime, ByteLength = bytes.LongLength,
            Sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() };
    }
}
