/*
 * Renders MainLayout under bUnit with the local-mode services, a per-test SQLite database and
 * scripted JS answers, then drives it through clicks and typing. It checks that the canvas stays
 * mounted but hidden off its route. It also checks that the project popup, launchers, Template
 * Studio, data reset and debug dock change boards, tabs and navigation as intended. RenderAt hands
 * back the context, which each test disposes with await using.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ZalvoTo.Shared.Layout;

namespace ZalvoTo.Tests;

public class MainLayoutTests
{
    /// <summary>The layout with the services Program registers in local mode, at the given route.</summary>
    internal static (BunitContext Ctx, IRenderedComponent<MainLayout> Layout) RenderAt(string route, string galleryAtStartup = "true", bool opfs = false)
    {
        var ctx = new BunitContext();
        // Loose mode answers unplanned JS calls with defaults instead of failing the render.
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        // Page modules mount and answer the id the browser script would.
        ctx.JSInterop.SetupModule(_ => true).Setup<string>("mount", _ => true).SetResult("view-1");
        // Any localStorage key containing "Gallery", in any case, returns galleryAtStartup, so
        // "false" keeps the gallery panel closed at startup.
        ctx.JSInterop.Setup<string>("localStorage.getItem", i => i.Arguments[0] is string key && key.Contains("Gallery", StringComparison.OrdinalIgnoreCase)).SetResult(galleryAtStartup);
        // Without opfs, the availability check gets the loose default of false.
        if (opfs) ctx.JSInterop.Setup<bool>("fileSystemHelper.isOpfsAvailable").SetResult(true);
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>()).Build();
        ctx.Services.AddSingleton<IConfiguration>(config);
        WebAppServices.Add(ctx.Services, config, "http://localhost/");
        // A database of its own, so boards other tests saved do not open here.
        ctx.Services.AddDbContextFactory<ZalvoTo.Web.Services.LocalDbContext>(o => o.UseSqlite($"Data Source={Path.Combine(Path.GetTempPath(), $"layout-{Guid.NewGuid():N}.db")}"));
        // Navigating before the render means the layout's first render already sees the route.
        ctx.Services.GetRequiredService<NavigationManager>().NavigateTo(route);
        // The Body is a marker paragraph, so a test can find where the layout places its page.
        var layout = ctx.Render<MainLayout>(p => p.Add(l => l.Body, (RenderFragment)(b => b.AddMarkupContent(0, "<p id='page'>page</p>"))));
        return (ctx, layout);
    }

    [Theory]
    [InlineData("/mindcanvas", true)]
    [InlineData("/pricing", false)]
    public async Task The_kept_alive_canvas_shows_only_on_the_canvas_route(string route, bool visible)
    {
        var (ctx, layout) = RenderAt(route);
        await using var _ = ctx;

        // The viewport is awaited on both routes, because the canvas is rendered everywhere and
        // only hidden away from /mindcanvas.
        layout.WaitForAssertion(() => Assert.NotNull(layout.Find("#mind-map-viewport")), TimeSpan.FromSeconds(10));
        var page = layout.Find(".mind-map-page");
        Assert.Equal(visible, !page.ClassList.Contains("hidden"));
        // The project popup button appears exactly once on the canvas route and not at all
        // elsewhere.
        Assert.Equal(visible, layout.FindAll("#project-popup-button").Count == 1);
        Assert.NotNull(layout.Find("main.page-body #page"));
    }

    [Fact]
    public async Task The_projects_button_opens_the_project_popup()
    {
        var (ctx, layout) = RenderAt("/mindcanvas", galleryAtStartup: "false", opfs: true);
        await using var _ = ctx;
        Assert.Empty(layout.FindAll("[data-project-gallery-panel]"));
        // The stored general settings (the wheel swap among them) reach the canvas at its start.
        layout.WaitForAssertion(() => Assert.NotEmpty(ctx.JSInterop.Invocations["mindCanvas.applySettings"]), TimeSpan.FromSeconds(10));

        // The empty event args stand for a plain click; WaitAsync bounds the click's async
        // handlers to 10 seconds.
        await layout.Find("#project-popup-button").ClickAsync(new()).WaitAsync(TimeSpan.FromSeconds(10));

        layout.WaitForAssertion(() => Assert.Single(layout.FindAll("[data-project-gallery-panel]")), TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task A_launcher_creates_its_board_in_a_new_tab_and_closing_that_tab_returns_to_the_first()
    {
        var (ctx, layout) = RenderAt("/mindcanvas", galleryAtStartup: "false");
        await using var _ = ctx;
        var state = ctx.Services.GetRequiredService<ZalvoTo.Shared.Services.MindMapStateService>();
        await ctx.Services.GetRequiredService<ZalvoTo.Web.Services.LocalDatabaseService>().InitializeAsync();
        // Board creation runs on the renderer's dispatcher through layout.InvokeAsync, as a UI
        // event would.
        var first = (await layout.InvokeAsync(() => state.CreateEmptyBoardAsync("First"))).Id;

        await layout.FindAll(".canvas-launchers button").Single(b => b.TextContent.Trim() == "Business").ClickAsync(new());
        // The selector takes whichever text field the panel renders, textarea or input.
        await layout.Find(".template-launcher-panel textarea, .template-launcher-panel input").InputAsync(new() { Value = "Bakery app" });
        await layout.Find(".template-launcher-panel__primary").ClickAsync(new()).WaitAsync(TimeSpan.FromSeconds(10));

        layout.WaitForAssertion(() => Assert.Equal(2, state.OpenTabs.Count), TimeSpan.FromSeconds(10));
        Assert.Equal("Bakery app", state.CurrentBoardTitle);
        Assert.NotEmpty(state.AllNodes);
        // The launcher opens a second tab titled with the typed text, fills it with nodes, and
        // closes its panel.
        Assert.Empty(layout.FindAll(".template-launcher-panel"));

        await layout.Find(".canvas-tab.active .close-btn").ClickAsync(new()).WaitAsync(TimeSpan.FromSeconds(10));
        layout.WaitForAssertion(() => Assert.Single(state.OpenTabs), TimeSpan.FromSeconds(10));
        // Closing the new active tab leaves one tab and returns to the board created first.
        Assert.Equal(first, state.CurrentBoardId);
    }

    [Fact]
    public async Task Template_Studio_Test_Create_makes_the_test_board()
    {
        var (ctx, layout) = RenderAt("/mindcanvas", galleryAtStartup: "false");
        await using var _ = ctx;
        var state = ctx.Services.GetRequiredService<ZalvoTo.Shared.Services.MindMapStateService>();
        await ctx.Services.GetRequiredService<ZalvoTo.Web.Services.LocalDatabaseService>().InitializeAsync();
        await layout.InvokeAsync(() => state.CreateEmptyBoardAsync("Studio"));
        // A single note whose Response must be carried into the test board.
        await layout.InvokeAsync(() => state.AddNodesSyncWithUndo(new[] { new ZalvoTo.Core.Models.NodeModel { ContentType = "note", Prompt = "Idea", Response = "A bakery", Width = 300, Height = 200 } }, "seed"));

        await layout.FindAll(".canvas-sidebar button").Single(b => b.TextContent.Trim() == "Tools").ClickAsync(new());
        await layout.FindAll(".tools-menu button").Single(b => b.TextContent.Trim() == "Template Studio").ClickAsync(new());
        await layout.FindAll(".template-studio button").Single(b => b.TextContent.Trim() == "Test Create").ClickAsync(new());
        await layout.Find(".template-launcher-panel__primary").ClickAsync(new()).WaitAsync(TimeSpan.FromSeconds(10));

        layout.WaitForAssertion(() => Assert.Equal(2, state.OpenTabs.Count), TimeSpan.FromSeconds(10));
        // The test board becomes current and holds exactly one node, carrying the seed note's
        // response.
        Assert.Equal("A bakery", Assert.Single(state.AllNodes).Response);
    }

    [Fact]
    public async Task Reset_all_data_leaves_no_tab_of_a_deleted_board()
    {
        var (ctx, layout) = RenderAt("/mindcanvas", galleryAtStartup: "false");
        await using var _ = ctx;
        var state = ctx.Services.GetRequiredService<ZalvoTo.Shared.Services.MindMapStateService>();
        await ctx.Services.GetRequiredService<ZalvoTo.Web.Services.LocalDatabaseService>().InitializeAsync();
        var first = (await layout.InvokeAsync(() => state.CreateEmptyBoardAsync("First"))).Id;
        var second = (await layout.InvokeAsync(() => state.CreateEmptyBoardAsync("Second"))).Id;

        await layout.Find(".profile-button").ClickAsync(new());
        await layout.FindAll(".profile-menu button").Single(b => b.TextContent.Trim() == "Reset all data").ClickAsync(new());
        // The menu item only opens the confirm dialog, which has its own "Reset all data" button.
        await layout.FindAll(".confirm-dialog button").Single(b => b.TextContent.Trim() == "Reset all data").ClickAsync(new()).WaitAsync(TimeSpan.FromSeconds(10));

        layout.WaitForAssertion(() => Assert.DoesNotContain(state.OpenTabs, t => t.BoardId == first || t.BoardId == second), TimeSpan.FromSeconds(10));
        // After the reset exactly one tab remains, and it is the current board.
        Assert.Equal(state.CurrentBoardId, Assert.Single(state.OpenTabs).BoardId);
    }

    [Fact]
    public async Task The_debug_popups_developer_dock_opens_code_in_the_app()
    {
        var (ctx, layout) = RenderAt("/mindcanvas", galleryAtStartup: "false");
        await using var _ = ctx;
        var nav = ctx.Services.GetRequiredService<NavigationManager>();

        await layout.FindAll(".canvas-sidebar button").Single(b => b.TextContent.Trim() == "Tools").ClickAsync(new());
        await layout.FindAll(".tools-menu button").Single(b => b.TextContent.Trim() == "Debug").ClickAsync(new());
        await layout.FindAll("button").Single(b => b.TextContent.Trim() == "Dev").ClickAsync(new());
        await layout.Find("button[aria-label='Code']").ClickAsync(new());
        // Path: Tools, Debug, the Dev dock, its Code entry, then Open.
        await layout.FindAll("button").Single(b => b.TextContent.Trim() == "Open").ClickAsync(new());

        // The same NavigationManager must end on the code route.
        Assert.EndsWith("/code", nav.Uri);
    }
}
