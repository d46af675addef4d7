/*
 * Checks that an approved snapshot of a browser Task's sources still matches the request before
 * any proposal is sent. The request carries the Task identity, ordered file paths and model, and
 * the snapshot carries the approved manifest, its hash and UTF-8 text excerpts. Verify compares
 * identity first, then re-hashes the manifest, then pairs texts with text-type files, and finally
 * encodes each text to match its size and hash. Each rejection throws IOException.
 */
using System.Text;
using System.Text.Json;
using ZalvoTo.Core;

namespace ZalvoTo.Shared.Services;

public sealed record TaskBrowserSourceRequest(
    string Id,
    string RootId,
    string StepId,
    string GoalHash,
    string Directory,
    string Entry,
    string[] Files,
    string Model);

public sealed record TaskBrowserSourceText(
    string Path,
    long Bytes,
    string Sha256,
    string Text);

public sealed class TaskBrowserSourceSnapshot
{
    public int Schema { get; set; }
    public string Id { get; set; } = "";
    public string RootId { get; set; } = "";
    public string StepId { get; set; } = "";
    public string GoalHash { get; set; } = "";
    public string Directory { get; set; } = "";
    public string Entry { get; set; } = "";
    public string Model { get; set; } = "";
    public string Status { get; set; } = "";
    public string SourceHash { get; set; } = "";
    public TaskBrowserFile[] Files { get; set; } = [];
    public TaskBrowserSourceText[] Texts { get; set; } = [];
}

internal static class TaskBrowserSources
{
    /// <summary>
    /// 48 KiB cap, applied both to any single text and to the total of all texts.
    /// </summary>
    internal const int MaxTextBytes = 49152;

    /// <summary>
    /// Only the part after the last dot is compared, ignoring case, so "app.min.JS" counts as text,
    /// and a name with no dot is compared whole.
    /// </summary>
    internal static bool IsText(string name) => new[]
        { "html", "js", "mjs", "css", "svg" }.Contains(
            name.Split('.').Last(), StringComparer.OrdinalIgnoreCase);

    internal static void Verify(
        TaskBrowserSourceRequest q, TaskBrowserSourceSnapshot? s)
    {
        // Paths must equal the request's in the same order; each file may be 0 to 4 MiB, all
        // together at most 16 MiB.
        if (s is null || s.Schema != 1 || s.Status != "approved" ||
            s.Id != q.Id || s.RootId != q.RootId || s.StepId != q.StepId ||
            s.GoalHash != q.GoalHash || s.Model != q.Model || s.Entry != q.Entry ||
            ProjectLaunchPolicy.WorkspaceToken(s.Directory) !=
                ProjectLaunchPolicy.WorkspaceToken(q.Directory) ||
            s.Files is null || s.Texts is null ||
            s.Files.Length != q.Files.Length ||
            s.Files.Any(f => f is null) ||
            !s.Files.Select(f => f.Path).SequenceEqual(q.Files) ||
            s.Files.Any(f => f.Bytes < 0 || f.Bytes > 4194304 ||
                !TaskBrowserChecks.Hash(f.Sha256)) ||
            s.Files.Sum(f => f.Bytes) > 16777216)
            throw new IOException(
                "Source approval does not match the Task, files or selected AI model.");
        // The manifest is serialized with web defaults before hashing, so any change in order,
        // size or hash alters SourceHash.
        if (CanvasImageBatchPolicy.Hash(
                JsonSerializer.Serialize(s.Files,
                    new JsonSerializerOptions(JsonSerializerDefaults.Web))) != s.SourceHash)
            throw new IOException("Approved source manifest changed.");
        // The browser boundary carries a few bounded UTF-8 excerpts, never
        // images or large files. Sizes and hashes bind text.
        var text = s.Files.Where(f => IsText(f.Path)).ToArray();
        // Character counts are checked here before encoding; encoded bytes are checked in the
        // loop.
        if (s.Texts.Length != text.Length || s.Texts.Any(t => t is null) ||
            !s.Texts.Select(t => t.Path).SequenceEqual(text.Select(f => f.Path)) ||
            !s.Texts.Any(t => t.Path == q.Entry) ||
            s.Texts.Any(t => t.Text is null ||
                t.Text.Length > MaxTextBytes) ||
            s.Texts.Sum(t => (long)t.Text.Length) > MaxTextBytes)
            throw new IOException(
                "Send only the complete, bounded, approved text files. Images are not source text.");
        long sent = 0;
        // Throws on lone surrogates instead of replacing them, and writes no byte-order mark.
        var strict = new UTF8Encoding(false, true);
        // Index pairing is valid because paths were matched in order above.
        for (var i = 0; i < text.Length; i++)
        {
            var t = s.Texts[i]; var f = text[i]; byte[] b;
            try { b = strict.GetBytes(t.Text); }
            catch (EncoderFallbackException) { throw new IOException(
                    "Approved source is not valid UTF-8 text."); }
            // Multi-byte characters can pass the character cap yet exceed it here, e.g. 20000
            // three-byte characters make 60000 bytes.
            sent += b.Length;
            if (sent > MaxTextBytes || t.Text.Contains('\0') ||
                t.Bytes != f.Bytes || t.Sha256 != f.Sha256 ||
                b.Length != f.Bytes || CanvasImageBatchPolicy.Hash(b) != f.Sha256)
                throw new IOException(
                    "Approved source text is changed, incomplete or too large. No proposal was sent.");
        }
    }
}
