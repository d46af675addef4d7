/*
 * Joins several parts of the program: lead capture against a local REST server, a pasted link on
 * the mind map page, a full plan run through local LLM and bridge servers, the profile menu, and
 * the agent view's auto-continue control. Each server starts on port 0, so it takes a free port,
 * and its real address is read back from Urls. The Services helper builds the container as the web
 * app does, with a given JS runtime and a fixed navigation base, so services resolve as they would
 * for a page.
 */
using Bridge;
using Bunit;
using Llm;
using Microsoft.AspNetCore.Components;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using SupabaseRest;
using ZalvoTo.Shared.Pages;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Tests;

public class SmallJoinsTests
{
    [Fact]
    public async Task In_cloud_mode_an_email_joins_the_launch_list_and_a_repeat_is_accepted_too()
    {
        await using var rest = RestServer.Create(["--urls", "http://127.0.0.1:0"]);
        await rest.StartAsync();
        try
        {
            // The REST server's address becomes Supabase:Url, so lead capture runs in cloud mode
            // against it.
            await using var provider = Services(new RecordingJsRuntime(), new() { ["Supabase:Url"] = rest.Urls.First(), ["Supabase:Key"] = "anon" });
            await using var scope = provider.CreateAsyncScope();
            var leads = scope.ServiceProvider.GetRequiredService<LaunchLeadCaptureService>();

            // The first address is mixed case and the second is lower case, and both calls must
            // return the same success result, so a repeat of one address is accepted rather than
            // reported as an error.
            var first = await leads.CaptureAsync(new LaunchLeadCaptureRequest { Email = "Ada@Example.com", SourcePath = "/pricing" });
            var repeat = await leads.CaptureAsync(new LaunchLeadCaptureRequest { Email = "ada@example.com" });

            Assert.Equal(new LaunchLeadCaptureResult(true, "You're on the launch list."), first);
            Assert.Equal(first, repeat);
        }
        finally
        {
            await rest.StopAsync();
        }
    }

    [Fact]
    public async Task A_pasted_YouTube_link_becomes_a_video_node_whose_double_click_opens_the_video()
    {
        var js = new RecordingJsRuntime();
        await using var provider = Services(js, new());
        await using var scope = provider.CreateAsyncScope();
        var state = scope.ServiceProvider.GetRequiredService<MindMapStateService>();
        // The page is built by hand with its injected properties set directly, so no renderer is
        // involved; its JS-invoked methods are then called as the canvas script would call them.
        var page = new MindMap { StateService = state, PluginManager = scope.ServiceProvider.GetRequiredService<PluginManager>(), JS = js, Services = scope.ServiceProvider };

        // The id is nullable; it is used below to read the node back and to double-click it.
        var id = await page.AddUrlNodeFromJs("https://youtu.be/dQw4w9WgXcQ?t=42", 10, 20);
        // A link on another host with the same path text must stay a plain note holding the link,
        // so only the recognised video link becomes a video node.
        await page.PasteTextFromClipboard("https://example.com/dQw4w9WgXcQ", 0, 0);
        // The double-click must pass the original link, time query included, to the authenticated
        // opener, and that must be its only such call.
        await page.NodeDoubleClickedFromJs(id.ToString()!);

        var node = state.GetNodeClone(id!.Value)!;
        Assert.Equal(("youtube.video", "dQw4w9WgXcQ", "youtube"), (node.ContentType, node.Metadata["videoId"], node.Metadata["source"]));
        Assert.Contains(state.AllNodes, n => n.ContentType == "note" && n.Response == "https://example.com/dQw4w9WgXcQ");
        Assert.Equal("https://youtu.be/dQw4w9WgXcQ?t=42", Assert.Single(js.Calls, c => c.Identifier == "mindMap.openUrlWithAuth").Args[0]);
    }

    [Fact]
    public async Task A_finished_PlanMaster_run_shows_its_result_until_New_agent()
    {
        var workspace = Directory.CreateTempSubdirectory("planmaster-run-").FullName;
        await using var llm = LlmServer.Create(["--urls", "http://127.0.0.1:0"]);
        await llm.StartAsync();
        // The bridge gets the temporary workspace and the LLM server's address with "/v1"
        // appended, so the plan run's model requests go to the local server.
        await using var bridge = BridgeServer.Create(["--urls", "http://127.0.0.1:0", "--workspace", workspace, "--llm", llm.Urls.First() + "/v1"]);
        await bridge.StartAsync();
        try
        {
            await using (var ctx = CodeMasterPageTests.FleetPage(workspace, bridge.Urls.First()))
            {
                var cut = ctx.Render<PlanMaster>();

                cut.Find(".agent-toggle-btn").Click();
                // The page may render again between a find and its event under load: both run on its dispatcher.
                await cut.InvokeAsync(() => cut.Find(".agent-goal-input textarea").Input("List three steps to open a bakery"));
                await cut.InvokeAsync(() => cut.Find(".agent-start-btn").Click());

                // Up to 60 seconds are allowed for the result text, and once it shows, the goal
                // form must be gone.
                cut.WaitForAssertion(() => Assert.NotEmpty(cut.Find(".agent-result .result-content").TextContent), TimeSpan.FromSeconds(60));
                Assert.Empty(cut.FindAll(".agent-goal-input"));
                // A step's canvas node may render after the result, and a click on the button it
                // replaced is lost: the click is made again until the form is back.
                cut.WaitForAssertion(() =>
                {
                    if (cut.FindAll(".agent-goal-input").Count == 0)
                        cut.Find(".agent-result .new-agent-btn").Click();
                    Assert.Single(cut.FindAll(".agent-goal-input"));
                }, TimeSpan.FromSeconds(10));
            }
        }
        finally
        {
            await bridge.StopAsync();
            await llm.StopAsync();
            // Pooled SQLite connections are closed before the workspace folder is deleted.
            SqliteConnection.ClearAllPools();
            Directory.Delete(workspace, recursive: true);
        }
    }

    [Fact]
    public async Task The_profile_menu_has_no_points_item_while_the_credit_menu_is_off()
    {
        // The layout is rendered at /mindcanvas with the gallery off at startup, and the context
        // is disposed by the await using below.
        var (ctx, layout) = MainLayoutTests.RenderAt("/mindcanvas", galleryAtStartup: "false");
        await using var _ = ctx;

        await layout.Find(".profile-button").ClickAsync(new());

        // The menu check means something only while the points flag is off, so the flag is
        // asserted first.
        Assert.False(ZalvoTo.Shared.Models.VelleLinReleasePolicy.CalsaVexPointsEnabled);
        Assert.DoesNotContain(layout.FindAll(".profile-menu button"), b => b.TextContent.Contains("Points"));
    }

    [Fact]
    public async Task The_agent_views_auto_continue_control_changes_the_agents_setting()
    {
        var folder = Directory.CreateTempSubdirectory("agent-auto-continue-").FullName;
        try
        {
            await using (var ctx = CodeMasterPageTests.FleetPage(folder))
            {
                // The agent is created through the fleet service before the page renders, and its
                // id is formatted with "D" to match the string the JS side passes back.
                var agentId = ctx.Services.GetRequiredService<AgentFleetService>().CreateAgent(name: "Reviewer 7").ToString("D");
                ctx.Services.GetRequiredService<NavigationManager>().NavigateTo("/agent");
                var cut = ctx.Render<CodeMaster>();
                cut.WaitForAssertion(() => Assert.NotEmpty(ctx.JSInterop.Invocations["codeAgent.renderExecutionAgents"]), TimeSpan.FromSeconds(10));

                // The call runs on the page's dispatcher as the JS callback would; the last
                // renderExecutionAgents call's first argument must then show autoContinue set to
                // true.
                await cut.InvokeAsync(() => cut.Instance.SetExecutionAgentAutoContinueFromJs(agentId, true));

                cut.WaitForAssertion(() => Assert.Contains("\"autoContinue\":true",
                    System.Text.Json.JsonSerializer.Serialize(ctx.JSInterop.Invocations["codeAgent.renderExecutionAgents"].Last().Arguments[0])), TimeSpan.FromSeconds(10));
            }
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>The services as Program registers them, with the given settings, on the given page.</summary>
    private static ServiceProvider Services(IJSRuntime page, Dictionary<string, string?> settings)
    {
        var config = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
        var services = new ServiceCollection().AddSingleton<IConfiguration>(config).AddSingleton(page)
            .AddSingleton<NavigationManager, Navigation>().AddLogging();
        // The app's services are added on top of the configuration, the JS runtime and the
        // navigation registered here, with the same base address that Navigation uses.
        WebAppServices.Add(services, config, "http://127.0.0.1:5116/");
        return services.BuildServiceProvider();
    }

    private sealed class Navigation : NavigationManager
    {
        /// <summary>
        /// The base and the current URI are both the site root, so the page starts at "/".
        /// </summary>
        public Navigation() => Initialize("http://127.0.0.1:5116/", "http://127.0.0.1:5116/");
    }
}
