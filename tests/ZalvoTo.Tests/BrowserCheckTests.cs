/*
 * Runs two end-to-end checks on the shared harnesses from the AI/bridge and Task-mode tests. The
 * first writes a two-page site into the bridge workspace and runs the Web Research plug-in's
 * Browser.Actionbook tool against the page's served URL, passing a field value and the text of a
 * link. It then checks the returned JSON for the typed field, the followed link and the content of
 * the second page. The second submits a canvas task flow and starts the only prepared item that
 * can start. It then checks that the resulting Task keeps a completion checklist whose goal names
 * the request.
 */
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Tests;

public class BrowserCheckTests
{
    [Fact]
    public Task The_browser_workflow_fills_a_field_and_follows_a_link_on_a_page_read_through_the_bridge() =>
        AiAndBridgeJobTests.WithStandInsAsync(async (services, ct) =>
        {
            // A local site in the bridge's workspace, which the bridge serves under /assets/.
            var bridge = services.GetRequiredService<IBridgeService>();
            Assert.True(await bridge.WriteFileAsync("assets/shop/index.html",
                "<html><head><title>Corner Bakery</title></head><body><h1>Fresh bread</h1>" +
                "<form action='order.html'><label for='who'>Your name</label><input id='who' name='customer'><button>Order</button></form>" +
                "<a href='hours.html'>Opening hours</a></body></html>", ct));
            Assert.True(await bridge.WriteFileAsync("assets/shop/hours.html",
                "<html><head><title>Hours</title></head><body><p>Open daily 7 to 15</p></body></html>", ct));
            // Trimming a trailing slash from Bridge:Url avoids a double slash before /assets/.
            var site = services.GetRequiredService<IConfiguration>()["Bridge:Url"]!.TrimEnd('/') + "/assets/shop/index.html";

            // The Web Research plug-in as Program registers it, its tools going through the bridge.
            var tool = services.GetServices<IAgentPlugin>().Single(p => p.PluginId == "WebResearch")
                .GetTools().Single(t => t.Name == "Browser.Actionbook");
            // fields maps the input's name attribute, customer, to the text to type; followText is
            // given in lower case, while the link reads Opening hours.
            var answer = await tool.ExecuteAsync(new Dictionary<string, object>
            {
                ["url"] = site,
                ["fields"] = JsonDocument.Parse("""{"customer":"Ada"}""").RootElement,
                ["followText"] = "opening hours"
            }, ct);

            using var payload = JsonDocument.Parse(answer);
            var actions = payload.RootElement.GetProperty("actions").EnumerateArray().Select(a => a.GetString()).ToList();
            // The expected labels number elements from 1 within each kind, and the page has one
            // input and one link.
            Assert.Contains(actions, a => a!.StartsWith("Typed into input-1"));
            Assert.Contains(actions, a => a!.StartsWith("Followed link-1"));
            // snapshot and sections describe the page reached after the link is followed, so they
            // show hours.html and not the form.
            Assert.Contains("Page: Hours", payload.RootElement.GetProperty("snapshot").GetString());
            Assert.Contains("Open daily 7 to 15", payload.RootElement.GetProperty("sections").GetRawText());
        });

    [Fact]
    public Task A_Task_run_from_the_canvas_keeps_the_completion_checklist_its_Checks_panel_shows() =>
        TaskModeTests.WithStandInsAsync(async (map, deadline) =>
        {
            await map.SubmitCanvasTaskFlowAsync("Plan a tasting evening for the bakery's regular customers", [], deadline.Token);
            // Assert.Single with a predicate fails unless exactly one prepared item has CanStart
            // set.
            var root = await map.StartCanvasWorkspaceTaskAsync(Assert.Single(map.ReadCanvasPreparedWork(), r => r.CanStart).Id, deadline.Token);

            // The production space shows Checks, and the panel its checklist, only when the Task holds one.
            var checks = map.GetTaskCompletion(root);
            Assert.NotNull(checks);
            Assert.Contains("tasting evening", checks.Goal);
        });
}
