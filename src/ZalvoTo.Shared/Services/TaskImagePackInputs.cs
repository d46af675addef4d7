using System.Buffers.Binary;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZalvoTo.Shared.Services;

/// <summary>Origin of an image that was carried from an exported package rather than produced by
/// a keyed Canvas node. It supplies exactly the provenance that generated-image records receive,
/// plus the immutable manifest checksum for later audit.</summary>
public sealed record TaskImagePackOrigin(string Folder, string ManifestSha256, string ItemKey, bool ReviewedByUser);

/// <summary>Pure bridge between an exported image pack and a programming Task: it reconstructs
/// immutable file inventories from the exact PNG/manifest bytes and the completed app batch. A
/// rename, metadata change, changed approval flag, or changed image content cannot masquerade as
/// the approved Canvas output.</summary>
public static partial class TaskImagePackInputs
{
    public static string Folder(string workspace, string exportPath, Guid root)
    {
        // A trailing slash is added so a sibling folder that shares a prefix with the workspace
        // cannot pass the StartsWith check.
        var workspaceRoot = workspace.Replace('\\', '/').TrimEnd('/') + "/";
        var path = (exportPath ?? "").Replace('\\', '/');
        if (!path.StartsWith(workspaceRoot, StringComparison.Ordinal))
            throw new IOException("Reopen the image pack's original project folder.");
        var folder = path[workspaceRoot.Length..];
        // The folder must be a single name directly under the workspace. It needs the Task root in
        // "N" form, followed by 32 lowercase hex characters.
        if (!Regex.IsMatch(folder, "^vellelin-assets-" + root.ToString("N") + "-[a-f0-9]{32}$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50)))
            throw new IOException("The saved image pack is not an owned export folder.");
        return folder;
    }

    /// <summary>Verify width, height and PNG identity; compression level may differ between runs.</summary>
    public static void VerifyPng(byte[] bytes, int width, int height)
    {
        // Only the signature and the IHDR header are compared, so a different compression level is
        // accepted. 33 bytes is the smallest size that holds the signature and a complete IHDR
        // chunk.
        if (bytes.Length < 33 || bytes.Length > 20_000_000
            || !bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })
            || BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(8, 4)) != 13
            || !bytes.AsSpan(12, 4).SequenceEqual("IHDR"u8)
            || BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(16, 4)) != width
            || BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(20, 4)) != height)
            throw new IOException("An exported PNG does not match its recorded dimensions or format.");
    }

    /// <summary>Build admissible files from a complete manifest. Every file and hash must match.</summary>
    internal static IReadOnlyList<TaskCarryFile> Parse(
        string json, CanvasImageBatch batch, Guid root, string folder,
        IReadOnlyDictionary<string, long> actualFiles)
    {
        if (json.Length < 2 || json.Length > 100_000) throw new IOException("The image-pack manifest is missing or too large.");
        using var doc = JsonDocument.Parse(json);
        var root0 = doc.RootElement;
        // Any missing property or wrong JSON type throws from GetProperty or the typed getters,
        // which rejects the manifest.
        if (root0.GetProperty("version").GetInt32() != 1 || !root0.GetProperty("complete").GetBoolean()
            || root0.GetProperty("taskId").GetGuid() != root || root0.GetProperty("title").GetString() != batch.Title
            || root0.GetProperty("artDirection").GetString() != batch.Style || root0.GetProperty("sampleApproval").GetString() != batch.SamplesApproval)
            throw new IOException("The image pack does not match the completed Task.");
        var files = root0.GetProperty("files");
        // The manifest must list exactly as many files as the batch has items, between 1 and 48.
        if (files.ValueKind != JsonValueKind.Array || files.GetArrayLength() != batch.Items.Count || files.GetArrayLength() is < 1 or > 48)
            throw new IOException("The exported image list does not match the completed Task.");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<TaskCarryFile>();
        // The hash covers the exact manifest text, so changing only its formatting also changes
        // the recorded origin.
        var manifestHash = CanvasImageBatchPolicy.Hash(json);
        foreach (var entry in files.EnumerateArray())
        {
            var key = entry.GetProperty("id").GetString() ?? "";
            // SingleOrDefault throws if the batch holds two items with the same key.
            var item = batch.Items.SingleOrDefault(i => i.Key == key) ?? throw new IOException("An exported item is not part of this Task.");
            var fileName = key + ".png";
            // Keys are compared without case for duplicates. The path must be exactly the key plus
            // ".png", and the file must really exist on disk.
            if (!seen.Add(key) || entry.GetProperty("path").GetString() != fileName
                || entry.GetProperty("name").GetString() != item.Name || entry.GetProperty("category").GetString() != item.Category
                || entry.GetProperty("width").GetInt32() != item.Width || entry.GetProperty("height").GetInt32() != item.Height
                || entry.GetProperty("sha256").GetString() != item.Sha256 || entry.GetProperty("nodeId").GetGuid() != item.OutputNodeId
                || entry.GetProperty("transparent").GetBoolean() != item.Transparent || entry.GetProperty("reviewedByUser").GetBoolean() != item.Approved
                || !actualFiles.TryGetValue(fileName, out var actualLength)) throw new IOException("An image pack entry was changed or is missing.");
            var origin = new TaskImagePackOrigin(folder, manifestHash, key, item.Approved);
            // The file size comes from the actual file on disk, not from the manifest.
            var produced = new TaskProducedFile("pack-" + key, root, root, item.OutputNodeId, "image", item.Name,
                folder + "/" + fileName, item.Sha256, actualLength, item.Width, item.Height);
            Validate(produced, root, origin);
            result.Add(new TaskCarryFile(produced, "", origin));
        }
        return result;
    }
}
