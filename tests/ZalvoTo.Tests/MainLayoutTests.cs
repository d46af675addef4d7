using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ZalvoTo.Shared.Layout;

namespace ZalvoTo.Tests;

public class MainLayoutTests
{
    /// <summary>The layout with the services Program registers in local mode, at the given route.</summary>
    private static (BunitContext Ctx, IRenderedComponent<MainLayout> Layout) RenderAt(string route, string galleryAtStartup = "true")
    {
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        // Page modules mount and answer the id the browser script would.
        ctx.JSInterop.SetupModule(_ => true).Setup<string>("mount", _ => true).SetResult("view-1");
        ctx.JSInterop.Setup<string>("localStorage.getItem", i => i.Arguments[0] is string key && key.Contains("Gallery", StringComparison.OrdinalIgnoreCase)).SetResult(galleryAtStartup);
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>()).Build();
        ctx.Services.AddSingleton<IConfiguration>(config);
        WebAppServices.Add(ctx.Services, config, "http://localhost/");
        ctx.Services.GetRequiredService<NavigationManager>().NavigateTo(route);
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

        layout.WaitForAssertion(() => Assert.NotNull(layout.Find("#mind-map-viewport")), TimeSpan.FromSeconds(10));
        var page = layout.Find(".mind-map-page");
        Assert.Equal(visible, !page.ClassList.Contains("hidden"));
        Assert.Equal(visible, layout.FindAll("#project-popup-button").Count == 1);
        Assert.NotNull(layout.Find("main.page-body #page"));
    }

    [Fact]
    public async Task The_projects_button_opens_the_project_popup()
    {
        var (ctx, layout) = RenderAt("/mindcanvas", galleryAtStartup: "false");
        await using var _ = ctx;
        Assert.Empty(layout.FindAll("[data-project-gallery-panel]"));

        await layout.Find("#project-popup-button").ClickAsync(new()).WaitAsync(TimeSpan.FromSeconds(10));

        layout.WaitForAssertion(() => Assert.Single(layout.FindAll("[data-project-gallery-panel]")), TimeSpan.FromSeconds(10));
    }
}
