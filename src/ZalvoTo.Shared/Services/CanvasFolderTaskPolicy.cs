/*
 * Needs local tools when the kind or any planned kind is "execute", ignoring case, or when a
 * reviewed local scope exists.
 */
namespace ZalvoTo.Shared.Services;

public static class CanvasFolderTaskPolicy
{
    public static bool RequiresLocalTools(string kind, bool hasReviewedLocalScope, IEnumerable<string> plannedKinds) =>
        string.Equals(kind, "execute", StringComparison.OrdinalIgnoreCase) ||
        hasReviewedLocalScope ||
        plannedKinds.Any(k => string.Equals(k, "execute", StringComparison.OrdinalIgnoreCase));
}
