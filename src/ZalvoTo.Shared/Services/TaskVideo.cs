/*
 * Validates saved video-request state for one step of a production task, sniffs the type of
 * returned video bytes and renders a status summary. Read deserializes JSON and throws IOException
 * on any field outside its allowed shape, so later code can trust the state it returns. CanQuote
 * and CanRecover gate next actions from the status and request history. Mime checks raw bytes by
 * signature, and Summary reports the notice or the saved file's details.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZalvoTo.Shared.Services;

public sealed record TaskVideoPreview(
    string Token,
    Guid RootId,
    Guid StepId,
    string Prompt,
    string ImageName,
    string Size,
    int Seconds,
    int Points,
    DateTimeOffset ExpiresAt);

public sealed record TaskVideoBytes(
    string Base64,
    string Mime,
    int Width,
    int Height,
    double Duration,
    string Poster);

public static class TaskVideo
{
    public const string Key = "TaskVideoProductionV1";
    public const int MaxBytes = 20_000_000;
    public const string Module =
        "./_content/ZalvoTo.Shared/js/task-video-media.mjs?v=20260922-video-v1";

    /// <summary>
    /// Names the per-step checkpoint file from the step id in N format (32 hex digits, no hyphens),
    /// the same suffix Read expects in the saved video's Id and folder.
    /// </summary>
    public static string Checkpoint(Guid step) => $"video-{step:N}.json";

    /// <summary>
    /// A new quote is allowed only from review or rejected, and only while fewer than five request
    /// ids are recorded, matching Read's cap of five.
    /// </summary>
    public static bool CanQuote(TaskVideoState s) =>
        s.Status is "review" or "rejected" && s.RequestHistory.Count < 5;

    /// <summary>
    /// Recovery needs a saved request id and one of the three in-flight statuses.
    /// </summary>
    public static bool CanRecover(TaskVideoState s) =>
        s.RequestId != Guid.Empty && s.Status is "requesting" or "unconfirmed" or "result-ready";

    public static TaskVideoState Read(string json, Guid root, Guid step)
    {
        // The length cap is checked before deserializing, so oversized input is never parsed.
        if (json.Length > 235_000) throw new IOException("Video state is too large.");
        var s = JsonSerializer.Deserialize<TaskVideoState>(json, ProductionSpacePolicy.Json)
            ?? throw new IOException("Video state is unreadable.");
        if (s.Version != 1 || s.RootId != root || s.StepId != step
            || root == Guid.Empty || step == Guid.Empty || s.Revision < 0
            || !Regex.IsMatch(s.InputHash ?? "", "^[a-f0-9]{64}$")
            || !Regex.IsMatch(s.WorkspaceToken ?? "", "^[a-f0-9]{64}$")
            || s.Prompt is null || s.Prompt.Length is < 3 or > 16_000
            || s.Notice is null || s.Notice.Length > 500
            || s.Status is not ("review" or "requesting" or "unconfirmed"
                or "result-ready" or "completed" or "rejected")
            || s.References is null || s.References.Count > 4
            || s.RequestHistory is null || s.RequestHistory.Count > 5
            || s.RequestHistory.Distinct().Count() != s.RequestHistory.Count
            || s.RequestHistory.Any(id => id == Guid.Empty)
            || s.SelectedImage is null || s.Size is null || s.Poster is null
            || s.UserId is null || s.UserId.Length > 80)
            throw new IOException("The saved video request has an invalid format.");
        // The null checks run first; because || short-circuits, the File.Id projection never sees
        // a null entry.
        if (s.References.Any(r => r is null || r.File is null)
            || s.References.Select(r => r.File.Id).Distinct().Count() != s.References.Count)
            throw new IOException("Duplicated video references.");
        foreach (var r in s.References)
        {
            if (r is null || r.File is null || r.Mime is not ("image/png" or "image/jpeg" or "image/webp"))
                throw new IOException("Invalid video reference.");
            // Each reference is serialized as a one-element array and passed to
            // TaskProducedFiles.Read, so that reader's checks for this root and step also apply
            // here.
            TaskProducedFiles.Read(JsonSerializer.Serialize(
                new[] { r.File }, ProductionSpacePolicy.Json), root, step);
            if (r.File.Kind != "image" || r.File.Bytes > 5_500_000)
                throw new IOException("Video reference is too large.");
        }
        // A non-empty selection must name one of the stored references.
        if (s.SelectedImage.Length > 0 && !s.References.Any(r => r.File.Id == s.SelectedImage))
            throw new IOException("The selected video reference is missing.");
        // Once a request id exists, the quote fields must be complete: the id is in the history,
        // the user id parses as a Guid, and points, seconds and size are in range. For example, a
        // size of "1280x720" passes the pattern.
        if (s.RequestId != Guid.Empty && (!s.RequestHistory.Contains(s.RequestId)
            || !Guid.TryParse(s.UserId, out _)
            || s.Points is < 1 or > 100_000
            || s.Seconds is < 1 or > 15
            || !Regex.IsMatch(s.Size, "^[0-9]{2,4}x[0-9]{2,4}$")))
            throw new IOException("The saved video quote is invalid.");
        // Any status past review, except rejected, means a request was sent, so its id must have
        // been kept.
        if (s.Status is "requesting" or "unconfirmed" or "result-ready" or "completed"
            && s.RequestId == Guid.Empty)
            throw new IOException("The video request identity was not saved.");
        if (s.File is not null)
        {
            TaskProducedFiles.Read(JsonSerializer.Serialize(
                new[] { s.File }, ProductionSpacePolicy.Json), root, step);
            // The saved video must sit in this step's own folder under the root, with an id
            // derived from the step and an .mp4 or .webm path.
            if (s.File.Kind != "video" || s.File.Width is < 16 or > 4096
                || s.File.Height is < 16 or > 4096
                || s.File.Id != "video-" + step.ToString("N")
                || !s.File.Path.StartsWith(TaskProducedFiles.RootFolder(root) + $"/video-{step:N}/", StringComparison.Ordinal)
                || !(s.File.Path.EndsWith(".mp4", StringComparison.Ordinal)
                    || s.File.Path.EndsWith(".webm", StringComparison.Ordinal)))
                throw new IOException("Invalid saved video file.");
        }
        // Completed state must carry the file, a finite duration over 0 and up to 20 seconds, and
        // a bounded JPEG data-URI poster.
        if (s.Status == "completed" && (s.File is null || !double.IsFinite(s.Duration)
            || s.Duration is <= 0 or > 20 || s.Poster.Length > 180_000
            || !s.Poster.StartsWith("data:image/jpeg;base64,", StringComparison.Ordinal)))
            throw new IOException("A completed video has no verified playable file.");
        return s;
    }

    public static string Mime(byte[] bytes)
    {
        // The 32-byte minimum also keeps the fixed reads of bytes 0 to 7 below in range.
        if (bytes.Length is < 32 or > MaxBytes)
            throw new IOException("No supported bounded video file was returned.");
        if (bytes[4] == 102 && bytes[5] == 116 && bytes[6] == 121 && bytes[7] == 112)
            return "video/mp4";
        if (bytes[0] == 0x1A && bytes[1] == 0x45 && bytes[2] == 0xDF && bytes[3] == 0xA3)
            return "video/webm";
        throw new IOException("The returned file is not an MP4 or WebM video.");
    }

    /// <summary>
    /// The null-forgiving File access relies on Read's rule that completed state always has a file.
    /// </summary>
    public static string Summary(TaskVideoState s) => s.Status != "completed" ? s.Notice
        : $"Video saved: {s.File!.Path}\n{s.File.Width} × {s.File.Height} · " +
          $"{s.Duration:0.00}s\nSHA-256: {s.File.Sha256}\n" +
          "Playback and file bytes checked; review the content before publication.";
}
