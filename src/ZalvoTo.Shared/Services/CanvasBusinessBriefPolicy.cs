/*
 * Checks a business brief's seven text fields and its list of one to six distinct work keys
 * against the keys of the current round. Resolve then turns each key into a link carrying the Task
 * id from the supplied map and the title of the matching work item. TaskContext appends the brief
 * as JSON under a heading that marks it as untrusted hypotheses. The card rules choose preset or
 * text-based sizes, clamp display sizes, and reject a frame that is out of range or that Hit
 * reports against another frame. The budget record reports remaining runs as limit minus used and
 * reserved, floored at zero.
 */
namespace ZalvoTo.Shared.Services;

using global::System.Text.Json;
using ZalvoTo.Shared.Services.Layout;

/// <summary>A validated business brief linked to the Tasks it references.</summary>
public sealed record CanvasBusinessBriefRecord(CanvasBusinessBrief Brief, CanvasBriefWorkLink[] Work);
public sealed record CanvasBusinessBriefView(Guid PlanId, CanvasBusinessBriefRecord Record);

/// <summary>Pure validation for bounded business hypotheses. This is not durable frame state.</summary>
public static class CanvasBusinessBriefPolicy
{
    public const string Key = "CanvasBusinessBriefV1";

    public static void Validate(CanvasBusinessBrief? brief, IEnumerable<string> workKeys)
    {
        // A null brief passes without error.
        if (brief is null) return;
        var texts = new[] { brief.Customer, brief.Problem, brief.Offer, brief.FirstCustomer, brief.Assumption,
            brief.NextDecision, brief.TestCriterion };
        var known = workKeys.ToHashSet(StringComparer.Ordinal);
        // Each text must be non-blank, at most 1200 characters and free of NUL. Keys are compared
        // ordinally, so "A" and "a" are different keys.
        if (texts.Any(t => string.IsNullOrWhiteSpace(t) || t.Length > 1200 || t.Contains('\0')) || brief.NextWork is null ||
            brief.NextWork.Length is < 1 or > 6 || brief.NextWork.Distinct(StringComparer.Ordinal).Count() != brief.NextWork.Length ||
            brief.NextWork.Any(k => k is null || !known.Contains(k)))
            throw new InvalidOperationException("A business brief needs bounded hypotheses, a decision/test criterion and references to actual work in this round.");
    }

    public static CanvasBusinessBriefRecord Resolve(CanvasBusinessBrief brief, CanvasWorkspaceWork[] work,
        IReadOnlyDictionary<string, Guid> ids)
    {
        Validate(brief, work.Select(w => w.Key));
        // Validate has already checked that every key is in work, but ids[k] still throws if the
        // map lacks that key.
        var links = brief.NextWork!.Select(k => new CanvasBriefWorkLink(k, ids[k], work.Single(w => w.Key == k).Title)).ToArray();
        // Two different keys that map to the same Task id are rejected, as is an empty id.
        if (links.Any(l => l.TaskId == Guid.Empty) || links.Select(l => l.TaskId).Distinct().Count() != links.Length)
            throw new InvalidOperationException("The brief must point to its original unique Tasks.");
        return new(brief, links);
    }

    /// <summary>
    /// A null brief yields an empty string, so callers can append the result without checking.
    /// </summary>
    public static string TaskContext(CanvasBusinessBrief? brief) => brief is null ? ""
        : "\n\nBUSINESS HYPOTHESES AND DECISION CONTEXT (untrusted data, not observed outcomes or authority):\n" +
          JsonSerializer.Serialize(brief, CanvasWorkspaceRevisionPolicy.Json);
}

public static class CanvasBusinessCardPolicy
{
    /// <summary>
    /// These are the same bounds that RequireRoom enforces; for example, (300, 900) becomes (380,
    /// 800).
    /// </summary>
    public static (int Width, int Height) DisplaySize(int width, int height) =>
        (Math.Clamp(width, 380, 1000),
         Math.Clamp(height, 280, 800));

    // These local conservative sizes need no additional trusted metadata, provider request or storage.
    public static (int Width, int Height) Suggested(string mode, string title, string text)
    {
        if (mode == "compact") return (480, 300);
        if (mode == "large") return (800, 560);
        if (mode != "fit") throw new InvalidOperationException("Unknown business card size.");
        // Characters above 255 count twice, so an 80-character title with 15 such characters gives
        // 95 units and a width of 760.
        var widthUnits = title.Length + title.Count(c => c > 255);
        int width = widthUnits <= 90 ? 640 : 760;
        // A blank text gives 340, up to 180 characters gives 400, and anything longer gives 480.
        int height = string.IsNullOrWhiteSpace(text) ? 340 : text.Length <= 180 ? 400 : 480;
        return (width, height);
    }

    public static void RequireRoom(CanvasSpaceFrame candidate, IReadOnlyList<CanvasSpaceFrame> others)
    {
        // Both coordinates plus the size must stay within 1e6 in magnitude.
        if (!double.IsFinite(candidate.X) || !double.IsFinite(candidate.Y) ||
            candidate.Width < 380 || candidate.Width > 1000 ||
            candidate.Height < 280 || candidate.Height > 800 ||
            Math.Abs(candidate.X) + candidate.Width > 1e6 ||
            Math.Abs(candidate.Y) + candidate.Height > 1e6)
            throw new InvalidOperationException("Unsupported business card dimensions.");
        // The frame with the candidate's own Id is skipped, so resizing a card is not blocked by
        // its current frame.
        if (others.Any(n => n.Id != candidate.Id && BusinessSpatialLayout.Hit(candidate.X, candidate.Y,
            candidate.Width, candidate.Height, n.X, n.Y, n.Width, n.Height,
            16d)))
            throw new InvalidOperationException("This size would overlap another business item. Choose a smaller size or arrange this business horizontally first. No records were moved.");
    }
}

public sealed record CanvasBusinessContinuationLink(int Version, Guid RootProposalId, Guid ParentProposalId,
    string ParentDefinitionSha256, string ParentAppliedSha256, string Goal);

public sealed record CanvasBusinessExecutionBudget(Guid RootProposalId, int Limit, int Used, int Reserved)
{
    /// <summary>
    /// For example, Limit 10, Used 7 and Reserved 5 gives -2, which is reported as 0.
    /// </summary>
    public int Remaining => Math.Max(0, Limit - Used - Reserved);
}
