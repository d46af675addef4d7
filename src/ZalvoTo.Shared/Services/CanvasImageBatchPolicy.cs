/*
 * Detects whether a user message asks for a batch of static images and parses an AI-written JSON
 * plan into validated items. Batch state is stored as JSON in a node's metadata under StateKey and
 * read back through Read, which returns null for anything oversized, malformed or out of bounds
 * instead of throwing. ParsePlan marks up to three category samples. The sample checks gate
 * approval, and CanExport also needs every item ready, validated and approved. Recover moves an
 * interrupted run to a paused state and restarts nothing.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using ZalvoTo.Core.Models;
namespace ZalvoTo.Shared.Services;

internal static class CanvasImageBatchPolicy
{
    public const string StateKey = "CanvasImageBatchV1";
    public const string RootKey = "CanvasImageBatchRoot";
    public const int MaxItems = 48;
    public const int MaxAttempts = 5;
    public static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private static readonly HashSet<string> Categories = new(StringComparer.Ordinal) { "background", "character", "item", "skill", "ui", "other" };
    /// <summary>
    /// Keys start with a letter or digit, followed by up to 47 letters, digits, underscores or
    /// hyphens, so they are at most 48 characters long. The 100 ms timeout bounds matching time.
    /// </summary>
    private static readonly Regex FileKey = new("^[a-z0-9][a-z0-9_-]{0,47}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// The item count, categories and 16–2048 dimension limits here repeat MaxItems, Categories and
    /// the ValidateItems checks, so changing one side alone makes the schema and the validation
    /// disagree.
    /// </summary>
    public const string Schema = """
    {"type":"object","additionalProperties":false,"required":["title","style","items"],"properties":{"title":{"type":"string"},"style":{"type":"string"},"items":{"type":"array","minItems":1,"maxItems":48,"items":{"type":"object","additionalProperties":false,"required":["key","name","category","prompt","width","height","transparent","pixelArt"],"properties":{"key":{"type":"string"},"name":{"type":"string"},"category":{"type":"string","enum":["background","character","item","skill","ui","other"]},"prompt":{"type":"string"},"width":{"type":"integer","minimum":16,"maximum":2048},"height":{"type":"integer","minimum":16,"maximum":2048},"transparent":{"type":"boolean"},"pixelArt":{"type":"boolean"}}}}}}
    """;
    public static bool IsRequest(string text)
    {
        // Lowercasing lets the English keywords match in any case. The exclusion list below is
        // checked first and wins over any positive match.
        text = text.ToLowerInvariant();
        // Intentionally conservative: never compete with the video workflow.
        if (new[] { "video", "영상", "동영상", "shorts", "쇼츠", "website", "웹사이트", "앱을", "app development" }.Any(text.Contains)) return false;
        // Either a listed phrase matches, or a count plus an image word does. For example, "make
        // 12 icons" matches "12 icons", and "icons" also contains "icon"; "5장 그림" matches through
        // "5장" and "그림".
        return new[] { "스프라이트", "sprite", "이미지 묶음", "이미지들을", "이미지 세트", "image batch", "image set", "asset pack", "아이템 이미지", "skill icons", "item icons", "background images" }.Any(text.Contains)
            || (Regex.IsMatch(text, @"\d+\s*(?:장|개|images|icons|sprites)", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(100)) && new[] { "image", "icon", "이미지", "그림", "아이콘" }.Any(text.Contains));
    }
    /// <summary>
    /// Produces lowercase hex, which is always 64 characters; the length checks in SamplesReady and
    /// CanExport rely on that.
    /// </summary>
    public static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    public static string Hash(string text) => Hash(Encoding.UTF8.GetBytes(text));
    public static bool IsBatch(NodeModel? node) => node?.Metadata?.ContainsKey(StateKey) == true;
    public static CanvasImageBatch? Read(NodeModel? node)
    {
        var raw = node?.Metadata?.GetValueOrDefault(StateKey);
        // Size is capped before deserializing.
        if (string.IsNullOrEmpty(raw) || raw.Length > 240_000) return null;
        try
        {
            var state = JsonSerializer.Deserialize<CanvasImageBatch>(raw, Json);
            // Only versions 1 and 2 are accepted, with at most 4 references.
            if (state?.Version is not (1 or 2) || state.Items is null || state.References is null || state.Items.Count > MaxItems || state.References.Count > 4) return null;
            // Empty item lists are allowed while planning. Exceptions thrown by ValidateItems or
            // the flow check end in the catch and become null.
            ValidateItems(state.Items, allowEmpty: true);
            if (state.Version == 2)
            {
                // Version 2 needs a flow. An empty step list is valid only while planning or after
                // a failed plan.
                if (state.Flow?.Steps is null) return null;
                if (state.Flow.Steps.Count > 0) CanvasTaskFlowPolicy.Validate(state);
                else if (state.Stage is not ("planning" or "plan-failed")) return null;
            }
            // Used requests must not exceed authorized requests, and authorized requests must not
            // exceed 5 × 48 = 240.
            if (state.UsedRequests < 0 || state.AuthorizedRequests < state.UsedRequests || state.AuthorizedRequests > MaxAttempts * MaxItems) return null;
            return state;
        }
        catch { return null; }
    }
    public static void ValidateItems(IReadOnlyList<CanvasImageBatchItem> items, bool allowEmpty = false)
    {
        if ((!allowEmpty && items.Count == 0) || items.Count > MaxItems) throw new InvalidOperationException("Use between 1 and " + MaxItems + " static images in one batch.");
        // Duplicates are compared ignoring case, so "Hero" and "hero" collide. Categories are
        // compared ordinally, so "UI" is rejected.
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
        {
            // This also rejects Windows reserved device names such as "con" or "com1".
            if (item is null || !FileKey.IsMatch(item.Key ?? "") || !keys.Add(item.Key) || Regex.IsMatch(item.Key, "^(con|prn|aux|nul|com[0-9]|lpt[0-9])$", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(100)) || !Categories.Contains(item.Category)) throw new InvalidOperationException("The plan has invalid or duplicate image identifiers.");
            if (string.IsNullOrWhiteSpace(item.Name) || item.Name.Length > 100 || string.IsNullOrWhiteSpace(item.Prompt) || item.Prompt.Length > 3000) throw new InvalidOperationException("Each image needs a bounded name and its own production instruction.");
            if (item.Width < 16 || item.Height < 16 || item.Width > 2048 || item.Height > 2048) throw new InvalidOperationException("Image dimensions must be between 16 and 2048 pixels.");
            // Attempts must stay within 0 to MaxAttempts.
            if (item.Attempts is < 0 or > MaxAttempts) throw new InvalidOperationException("Image attempt limit exceeded.");
        }
    }
    public static (string Title, string Style, List<CanvasImageBatchItem> Items) ParsePlan(string? output)
    {
        if (string.IsNullOrWhiteSpace(output) || output.Length > 180_000) throw new InvalidOperationException("The AI did not return a usable image production plan.");
        output = output.Trim();
        // Strips a markdown fence: "```json\n{...}\n```" drops the first line and the trailing
        // backticks, leaving "{...}".
        if (output.StartsWith("```", StringComparison.Ordinal)) output = output[(output.IndexOf('\n') + 1)..].TrimEnd().TrimEnd('`').Trim();
        // Malformed JSON, missing properties or wrong value kinds throw from Parse or GetProperty
        // and propagate to the caller.
        using var document = JsonDocument.Parse(output);
        var root = document.RootElement;
        var title = root.GetProperty("title").GetString() ?? "";
        var style = root.GetProperty("style").GetString() ?? "";
        if (title.Length is < 1 or > 120 || style.Length is < 1 or > 3000) throw new InvalidOperationException("The plan must include a title and shared art direction.");
        var items = root.GetProperty("items").EnumerateArray().Select(x => new CanvasImageBatchItem
        {
            Key = x.GetProperty("key").GetString() ?? "", Name = x.GetProperty("name").GetString() ?? "",
            Category = x.GetProperty("category").GetString() ?? "", Prompt = x.GetProperty("prompt").GetString() ?? "",
            Width = x.GetProperty("width").GetInt32(), Height = x.GetProperty("height").GetInt32(),
            Transparent = x.GetProperty("transparent").GetBoolean(), PixelArt = x.GetProperty("pixelArt").GetBoolean()
        }).ToList();
        ValidateItems(items);
        // GroupBy keeps first-appearance order. For categories [item, item, ui, skill,
        // background], the first item, the ui item and the skill item become samples.
        foreach (var group in items.GroupBy(x => x.Category).Take(3)) group.First().Sample = true;
        return (title, style, items);
    }
    /// <summary>
    /// Combines each sample's key, output node id and content hash. Any change to a sample image
    /// changes this value, so a stored SamplesApproval stops matching and the approval lapses.
    /// </summary>
    public static string SampleKey(CanvasImageBatch state) => Hash(string.Join("\n", state.Items.Where(i => i.Sample).Select(i => $"{i.Key}|{i.OutputNodeId:D}|{i.Sha256}")));
    /// <summary>
    /// At least one sample is required.
    /// </summary>
    public static bool SamplesReady(CanvasImageBatch state) => state.Items.Any(i => i.Sample) && state.Items.Where(i => i.Sample).All(i => i.Status == "ready" && i.Validated && i.OutputNodeId != Guid.Empty && i.Sha256.Length == 64);
    public static bool SamplesApproved(CanvasImageBatch state) => SamplesReady(state) && state.SamplesApproval == SampleKey(state);
    public static bool CanExport(CanvasImageBatch state) => SamplesApproved(state) && state.Items.Count > 0 && state.Items.All(i => i.Status == "ready" && i.Validated && i.Approved && i.OutputNodeId != Guid.Empty && i.Sha256.Length == 64);
    /// <summary>
    /// Clears per-item approvals and the export path too, so exporting again needs fresh approvals.
    /// </summary>
    public static void InvalidateSampleApproval(CanvasImageBatch state) { state.SamplesApproval = ""; foreach (var item in state.Items) item.Approved = false; state.ExportPath = ""; }
    public static bool Recover(CanvasImageBatch state)
    {
        if (state.Version == 2) return CanvasTaskFlowPolicy.Recover(state);
        // Only in-progress stages are recoverable; any other stage returns false and leaves the
        // state unchanged.
        if (!(state.Stage is "planning" or "generating-samples" or "generating-rest" or "regenerating" or "exporting")) return false;
        // Requests that were in flight are marked uncertain rather than retried, because the
        // provider may already have completed them.
        foreach (var item in state.Items.Where(i => i.Status == "generating")) { item.Status = "uncertain"; item.Error = "Interrupted. The provider may have finished this request. Check before requesting another image."; }
        state.Stage = state.Items.Count == 0 ? "plan-failed" : "paused";
        state.Error = "Interrupted. Completed images were preserved; nothing will restart automatically.";
        // Revision is bumped so the recovered state counts as a new revision.
        state.Revision++;
        return true;
    }
    /// <summary>
    /// Flow states delegate. Otherwise a stage such as "generating-samples" renders as "generating
    /// samples · 3/10 ready · 0 approved".
    /// </summary>
    public static string Summary(CanvasImageBatch state) => CanvasTaskFlowPolicy.IsFlow(state) ? CanvasTaskFlowPolicy.Summary(state) : $"{state.Title}\n\n{state.Stage.Replace('-', ' ')} · {state.Items.Count(i => i.Status == "ready")}/{state.Items.Count} ready · {state.Items.Count(i => i.Approved)} approved\n\nSelect this Task to review the production list and images.\n{state.Error}\n{(string.IsNullOrEmpty(state.ExportPath) ? "" : "Exported to: " + state.ExportPath)}".Trim();
}
