/*
 * Throws when any changed frame would overlap another frame in the layout formed by replacing
 * existing frames with their changed versions, and returns normally when none do.
 */
namespace ZalvoTo.Shared.Services.Layout;

/// <summary>Verifies that changed frames do not overlap any other frame once the changes are applied.</summary>
public static class BusinessSpatialPlacementCheck
{
    public static void RequireNoChangedOverlap(IReadOnlyList<CanvasSpaceFrame> existing, IReadOnlyDictionary<Guid, CanvasSpaceFrame> changes)
    {
        // Both input sizes are capped before any work is done.
        if (existing.Count > 4096 || changes.Count > 4096)
            throw new InvalidOperationException("The proposed business expansion exceeds its check boundary.");
        // Frames with a changed Id are dropped and their new versions appended, so each check uses
        // new positions only.
        var merged = existing.Where(f => !changes.ContainsKey(f.Id)).Concat(changes.Values).ToArray();
        int pairs = 0;
        foreach (var change in changes.Values)
            foreach (var other in merged)
            {
                if (change.Id == other.Id) continue;
                // Counts every compared pair, so two changed frames are compared twice, once from
                // each side; the 4,000,001st comparison throws.
                if (++pairs > 4_000_000)
                    throw new InvalidOperationException("This business expansion is too large to verify at once. Nothing was changed.");
                if (BusinessSpatialLayout.Hit(change.X, change.Y, change.Width, change.Height, other.X, other.Y, other.Width, other.Height, 0))
                    throw new InvalidOperationException("A growing card would overlap another card inside its area. Nothing was applied. Use a revised copy or make room first.");
            }
    }
}
