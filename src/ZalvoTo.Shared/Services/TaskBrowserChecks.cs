/*
 * Parses proposed browser steps and checks a returned browser result against the approved request
 * that produced it. ParseSteps caps the raw JSON size before deserializing and leaves step rules
 * to TaskBrowserPlanPolicy. VerifyResult runs its checks in sequence and throws at the first
 * mismatch, so a normal return means identity, source snapshot, step list, observations and size
 * limits all agreed. The records and TaskBrowserResult carry the saved report, screenshot and
 * result data those checks read.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace ZalvoTo.Shared.Services;

public sealed record TaskBrowserSavedReport(
    string Id,
    Guid RootId,
    Guid StepId,
    string Status,
    DateTimeOffset SavedAt,
    string ReportPath,
    string ReportHash,
    string ScreenshotPath,
    string SourceHash,
    string Summary);

public sealed record TaskBrowserScreenshot(string Base64, string Sha256, int Bytes);

public sealed class TaskBrowserResult
{
    public int Schema { get; set; }
    public string Id { get; set; } = "";
    public string RootId { get; set; } = "";
    public string StepId { get; set; } = "";
    public string GoalHash { get; set; } = "";
    public string Directory { get; set; } = "";
    public string Entry { get; set; } = "";
    public JsonElement[] Steps { get; set; } = [];
    public string SourceHash { get; set; } = "";
    public TaskBrowserFile[] Files { get; set; } = [];
    public string Status { get; set; } = "";
    public TaskBrowserObservation[] Checks { get; set; } = [];
    public string[] Errors { get; set; } = [];
    public string[] Blocked { get; set; } = [];
    public string StartedAt { get; set; } = "";
    public string FinishedAt { get; set; } = "";
    public TaskBrowserScreenshot? Screenshot { get; set; }
    public string Notice { get; set; } = "";
    public string AutoRecheckToken { get; set; } = "";
}

internal static class TaskBrowserChecks
{
    internal const string Key = "TaskBrowserReportsV1";
    /// <summary>
    /// Accepts only lowercase hex of exactly 64 characters, the hex length of a SHA-256 digest, so
    /// uppercase digests fail.
    /// </summary>
    static readonly Regex HashPattern = new("^[a-f0-9]{64}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Null returns false instead of throwing.
    /// </summary>
    internal static bool Hash(string? value) => value is not null && HashPattern.IsMatch(value);

    internal static JsonElement[] ParseSteps(string json)
    {
        // Length is counted in UTF-16 characters and checked before parsing, so oversized input is
        // never deserialized.
        if (json.Length > 12000)
        {
            throw new InvalidOperationException("Browser actions are too large.");
        }

        // A literal JSON null becomes an empty array, which still goes through ValidateSteps.
        var steps = JsonSerializer.Deserialize<JsonElement[]>(json) ?? [];
        TaskBrowserPlanPolicy.ValidateSteps(steps);
        return steps;
    }

    internal static void VerifyResult(TaskBrowserRequest q, TaskBrowserResult r)
    {
        // Directories are compared by workspace token, not raw text. File paths must match the
        // request's list in the same order. Each file may be 0 to 4 MiB, and all files together at
        // most 16 MiB. Fewer checks than steps is allowed here; completeness is only enforced for
        // a passed status below.
        if (r.Schema != 1 || r.Id != q.Id || r.RootId != q.RootId || r.StepId != q.StepId ||
            r.GoalHash != q.GoalHash ||
            ProjectLaunchPolicy.WorkspaceToken(r.Directory) != ProjectLaunchPolicy.WorkspaceToken(q.Directory) ||
            r.Entry != q.Entry || !Hash(r.SourceHash) ||
            r.Files.Length != q.Files.Length ||
            !r.Files.Select(f => f.Path).SequenceEqual(q.Files) ||
            r.Files.Any(f => f.Bytes is < 0 or > 4_194_304 || !Hash(f.Sha256)) ||
            r.Files.Sum(f => f.Bytes) > 16_777_216 ||
            r.Status is not ("passed" or "failed" or "cancelled") || r.Checks.Length > q.Steps.Length ||
            r.Errors.Length > 16 || r.Blocked.Length > 16 ||
            !DateTimeOffset.TryParse(r.StartedAt, out _) ||
            !DateTimeOffset.TryParse(r.FinishedAt, out _))
        {
            throw new IOException("Browser evidence does not match this Task and approved request.");
        }

        if (r.AutoRecheckToken.Length > 0)
        {
            // A recheck token counts only when the request has an AutoRepair. It must be a
            // 32-digit GUID without hyphens ("N" format).
            if (q.AutoRepair is null || !Guid.TryParseExact(r.AutoRecheckToken, "N", out _))
            {
                throw new IOException("Invalid one-time browser recheck approval.");
            }
        }

        if (q.RecheckConsentToken.Length > 0 && !Guid.TryParseExact(q.RecheckConsentToken, "N", out _))
        {
            throw new IOException("Invalid browser recheck approval identity.");
        }

        // An empty expected hash skips this comparison.
        if (q.ExpectedSourceHash.Length > 0 &&
            (!Hash(q.ExpectedSourceHash) || q.ExpectedSourceHash != r.SourceHash))
        {
            throw new IOException(
                "Browser result differs from the source snapshot used to propose these checks.");
        }

        // Rehashes the file manifest serialized with web defaults, so SourceHash must be derived
        // from the Files actually listed.
        if (CanvasImageBatchPolicy.Hash(JsonSerializer.Serialize(
                r.Files,
                new JsonSerializerOptions(JsonSerializerDefaults.Web))) != r.SourceHash)
        {
            throw new IOException("Browser file manifest identity differs.");
        }

        // Steps are compared as JSON trees, so formatting differences do not matter but any value
        // change does.
        if (!JsonNode.DeepEquals(
                JsonSerializer.SerializeToNode(q.Steps),
                JsonSerializer.SerializeToNode(r.Steps)))
        {
            throw new IOException("Browser actions changed after review.");
        }

        // Observation i pairs with request step i, and the earlier length check keeps the index in
        // range. For example, the first check of request abc must have the Id browser:abc:0, and
        // its Criterion must parse to JSON equal to that step.
        for (var index = 0; index < r.Checks.Length; index++)
        {
            var c = r.Checks[index];
            var expected = q.Steps[index];
            var expectedJson = JsonSerializer.SerializeToNode(expected);
            if (c.Id != $"browser:{q.Id}:{index}" ||
                c.Criterion.Length > 800 || c.Evidence.Length > 800 ||
                c.Kind != expected.GetProperty("kind").GetString() ||
                !JsonNode.DeepEquals(JsonNode.Parse(c.Criterion), expectedJson))
            {
                throw new IOException("Invalid browser observation identity.");
            }
        }

        // A passed result needs one passing check per step and no errors or blocked entries.
        // Failed and cancelled results may be partial.
        if (r.Status == "passed" && (r.Checks.Length != q.Steps.Length ||
            r.Checks.Any(c => !c.Passed) || r.Errors.Length != 0 || r.Blocked.Length != 0))
        {
            throw new IOException("Incomplete or failed browser evidence cannot pass.");
        }

        // The screenshot is optional. A cap of 1,400,000 base64 characters allows about 1,050,000
        // decoded bytes, just above the 1,000,000-byte limit on Bytes.
        if (r.Screenshot is { } image &&
            (image.Bytes is < 1 or > 1_000_000 || image.Base64.Length > 1_400_000 ||
             !Hash(image.Sha256)))
        {
            throw new IOException("Invalid browser screenshot.");
        }
    }
}
