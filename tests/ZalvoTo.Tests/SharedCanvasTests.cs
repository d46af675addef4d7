/*
 * Tests for canvas templates, the business-copy policy and two layout services. The catalog test
 * builds resolver, validator, catalog and instantiation service in the order their constructors
 * need. The layout tests check placed rectangles with Overlap, which reads each rectangle as
 * spanning X to X+W horizontally and Y−H to Y vertically. One test reaches a private static tour
 * builder by reflection.
 */
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Services;
using ZalvoTo.Shared.Services.Layout;

namespace ZalvoTo.Tests;

public class SharedCanvasTests
{
    [Fact]
    public void Catalog_loads_and_instantiates()
    {
        var resolver = new CanvasTemplateVariableResolver();
        var validator = new CanvasTemplateValidator(resolver);
        var catalog = new CanvasTemplateCatalogService(validator);
        // The catalog is expected to hold exactly five launchers and five main-sidebar items.
        Assert.Equal(5, catalog.GetLaunchers().Count);
        Assert.Equal(5, catalog.GetMainSidebarItems().Count);
        var inst = new CanvasTemplateInstantiationService(catalog, resolver, validator);
        var launcher = catalog.GetLauncher("business")!;
        // The business launcher takes an "idea" input, and its value becomes the board title.
        var ok = inst.Instantiate(launcher, null, new Dictionary<string, string> { ["idea"] = "Bike repair" });
        // If validation fails, the assertion message lists the issue codes joined by ';'.
        Assert.True(ok.Validation.IsValid, string.Join(";", ok.Validation.Issues.Select(i => i.Code)));
        Assert.Equal("Bike repair", ok.BoardTitle);
        // Leaving out the required input does not throw; it produces an
        // instantiation.requiredInput issue.
        var missing = inst.Instantiate(launcher, null, new Dictionary<string, string>());
        Assert.Contains(missing.Validation.Issues, i => i.Code == "instantiation.requiredInput");
        // The blank launcher accepts null inputs and still validates.
        var blank = inst.Instantiate(catalog.GetLauncher("blank")!, null, null);
        Assert.True(blank.Validation.IsValid);
    }

    /// <summary>
    /// The comparisons are strict, so rectangles that only touch do not overlap. For example,
    /// a=(0,0,300,180) and b=(300,0,300,180) give a.X+a.W &gt; b.X as 300 &gt; 300, which is false.
    /// </summary>
    static bool Overlap((double X, double Y, double W, double H) a, (double X, double Y, double W, double H) b)
        => a.X < b.X + b.W && a.X + a.W > b.X && a.Y - a.H < b.Y && a.Y > b.Y - b.H;

    [Fact]
    public void A_business_copy_of_a_Windows_workspace_moves_a_linked_file_into_the_copy()
    {
        // The linked file lies under the source root: its relative part is notes\plan.md.
        var source = new BoardModel { Nodes = { new NodeModel { ContentType = "text", SourceFilePath = @"C:\Work\Garden\notes\plan.md" } } };
        var sourceFolder = new CanvasWorkspaceInfo { CanvasId = source.Id, WorkspaceToken = "w", RootPath = @"C:\Work\Garden" };
        var target = new CanvasWorkspaceInfo { CanvasId = Guid.NewGuid(), WorkspaceToken = "w", RootPath = @"C:\Work\Garden copy" };

        var copy = CanvasBusinessCopyPolicy.Copy(source, sourceFolder, target, "Garden copy");

        // The target root is kept as given and the relative part is appended with forward slashes,
        // giving C:\Work\Garden copy/notes/plan.md.
        Assert.Equal(@"C:\Work\Garden copy/notes/plan.md", Assert.Single(copy.Nodes).SourceFilePath);
    }

    [Fact]
    public void Copying_a_copied_note_with_an_unreadable_draft_leaves_a_notice()
    {
        // The draft value cannot be parsed as JSON.
        var note = new NodeModel { ContentType = "text", Metadata = { [CanvasCopiedWorkflowPolicy.DraftKey] = "{not json" } };
        var source = new BoardModel { Nodes = { note } };
        var sourceFolder = new CanvasWorkspaceInfo { CanvasId = source.Id, WorkspaceToken = "w", RootPath = "/work/Garden" };
        var target = new CanvasWorkspaceInfo { CanvasId = Guid.NewGuid(), WorkspaceToken = "w", RootPath = "/work/Garden copy" };

        var copy = Assert.Single(CanvasBusinessCopyPolicy.Copy(source, sourceFolder, target, "Garden copy").Nodes);

        // The copy drops the unreadable draft and records a notice key in its place.
        Assert.True(copy.Metadata.ContainsKey(CanvasCopiedWorkflowPolicy.NoticeKey));
        Assert.False(copy.Metadata.ContainsKey(CanvasCopiedWorkflowPolicy.DraftKey));
    }

    [Fact]
    public void CompactOrganic_places_small_tree_without_overlaps()
    {
        // Seven 300×180 items linked by the edges into a binary tree of depth two: 0 → 1,2, 1 →
        // 3,4 and 2 → 5,6.
        var items = Enumerable.Range(0, 7).Select(i => new CompactOrganicLayoutItem(i, 300, 180)).ToArray();
        var edges = new[] { (0,1),(0,2),(1,3),(1,4),(2,5),(2,6) }.Select(e => new CompactOrganicLayoutEdge(e.Item1, e.Item2)).ToArray();
        // A 400×200 obstacle at the origin that no placed item may cover.
        var obstacles = new[] { new CompactOrganicLayoutObstacle(0, 0, 400, 200) };
        var result = new CompactOrganicLayoutService().Generate(items, edges, obstacles, 0, 0, 42u);
        Assert.True(result.Applied);
        Assert.Equal(7, result.Positions.Count);
        // Only X and Y come from the result; the 300×180 size is re-attached because every item
        // has that size.
        var rects = result.Positions.Select(p => (p.Value.X, p.Value.Y, 300.0, 180.0)).ToList();
        for (int i = 0; i < rects.Count; i++)
        {
            Assert.False(Overlap(rects[i], (0, 0, 400, 200)));
            for (int j = i + 1; j < rects.Count; j++) Assert.False(Overlap(rects[i], rects[j]));
        }
    }

    [Fact]
    public void CompactOrganic_finds_closed_tours_of_an_even_grid()
    {
        // The binding flags must match the method's static, non-public declaration, or GetMethod
        // returns null and the ! turns that into a NullReferenceException on Invoke.
        var tours = (IReadOnlyList<IReadOnlyList<(int Row, int Column)>>)typeof(CompactOrganicLayoutService)
            .GetMethod("BuildHamiltonianCycleCellOrders", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(null, [3, 4, 20_000, 32])!;
        // Two tours are expected, and every tour ends at cell (1, 0).
        Assert.Equal(2, tours.Count);
        Assert.All(tours, tour => Assert.Equal((1, 0), tour[^1]));
    }

    [Fact]
    public void Tidy_grid_has_no_overlaps()
    {
        // Positions are staggered and sizes grow with i, from 100×80 up to 180×120 at i=4, so the
        // grid must space rectangles of unequal size.
        var items = Enumerable.Range(0, 5).Select(i => new TidyNodeLayoutItem { NodeId = Guid.NewGuid(), X = i * 37, Y = -i * 53, Width = 100 + i * 20, Height = 80 + i * 10, SelectionIndex = i }).ToList();
        var svc = new TidyLayoutService();
        // The bounds passed in are computed from the items' current rectangles.
        var result = svc.ComputeLayout(items, new TidyLayoutOptions { Mode = "grid" }, TidyLayoutService.ComputeBounds(items));
        // After maps each node to its new rectangle, and all five must appear.
        var rects = result.After.Values.Select(r => (r.X, r.Y, r.Width, r.Height)).ToList();
        Assert.Equal(5, rects.Count);
        for (int i = 0; i < rects.Count; i++) for (int j = i + 1; j < rects.Count; j++) Assert.False(Overlap(rects[i], rects[j]));
    }
}
