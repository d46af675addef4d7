/*
 * Lays out six equal items, joined as a diamond with two branches off its bottom, using a fixed
 * seed and no obstacles. It then checks that every item is placed and that no two rooms overlap.
 */
using ZalvoTo.Shared.Services.Layout;

namespace ZalvoTo.Tests;

public class EdgarLayoutTests
{
    [Fact]
    public void A_small_task_graph_is_laid_out_without_overlapping_rooms()
    {
        var items = Enumerable.Range(0, 6).Select(i => new CompactOrganicLayoutItem(i, 200, 120)).ToArray();
        var edges = new[] { (0, 1), (0, 2), (1, 3), (2, 3), (3, 4), (3, 5) }
            .Select(e => new CompactOrganicLayoutEdge(e.Item1, e.Item2)).ToArray();

        var result = new EdgarTaskGraphLayoutService().Generate(items, edges, Array.Empty<CompactOrganicLayoutObstacle>(), 0, 0, 42u);

        Assert.NotNull(result);
        Assert.True(result!.Applied);
        Assert.Equal(6, result.Positions.Count);
        var rooms = result.Positions.Values.ToList();
        // Two rooms overlap only when they are closer than 200 horizontally and closer than 120
        // vertically at once; for example, positions (0, 0) and (150, 130) pass because 130 is not
        // under 120.
        for (var i = 0; i < rooms.Count; i++)
            for (var j = i + 1; j < rooms.Count; j++)
                Assert.False(Math.Abs(rooms[i].X - rooms[j].X) < 200 && Math.Abs(rooms[i].Y - rooms[j].Y) < 120);
    }
}
