/*
 * Renders the CodeMaster page in bUnit with the app's local-mode services and checks how it works
 * with the page script and with the agent fleet. In Loose mode, script calls are recorded and can
 * be found by identifier in JSInterop.Invocations. Clicks from the script are simulated by calling
 * the page's FromJs handlers. FleetPage and LocalPage build the shared setup and are also used by
 * other test classes. Tests that touch SQLite clear the connection pools before deleting their
 * folder.
 */
using Bridge;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Pages;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Tests;

public class CodeMasterPageTests
{
    [Fact]
    public async Task CodeMasterOpensTheTypedProjectFolderDrawsItsClassAndShowsTheClickedNodeAsGraphContext()
    {
        var project = Directory.CreateTempSubdirectory("codemaster-page-").FullName;
        // One class with one method, written into the folder that the bridge serves as its
        // workspace.
        File.WriteAllText(Path.Combine(project, "Greeter.cs"), "public class Greeter\n{\n    public string Hello(string name) => name;\n}\n");
        await using var bridge = BridgeServer.Create(["--urls", "http://127.0.0.1:0", "--workspace", project]);
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        await bridge.StartAsync(deadline.Token);
        try
        {
            await using (var ctx = new BunitContext())
            {
                ctx.JSInterop.Mode = JSRuntimeMode.Loose;
                // Tells the page that hosted bridge access is allowed, and Bridge:Url points at
                // the server started above.
                ctx.JSInterop.Setup<bool>("VelleLinLocalBridge.isHostedAccessEnabled").SetResult(true);
                var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Bridge:Url"] = bridge.Urls.First() }).Build();
                ctx.Services.AddSingleton<IConfiguration>(config);
                WebAppServices.Add(ctx.Services, config, "http://localhost/");
                // Mission state goes to a SQLite file inside the project folder, which the finally
                // block deletes along with the folder.
                ctx.Services.AddDbContextFactory<MissionOpsDbContext>(options => options.UseSqlite($"Data Source={Path.Combine(project, "missionops.db")}"));
                ctx.Services.GetRequiredService<NavigationManager>().NavigateTo("/code");

                var cut = ctx.Render<CodeMaster>();
                cut.Find(".overview-project-controls input").Input(project);
                cut.Find(".overview-project-controls button").Click();

                ProjectGraphNode? greeter = null;
                // Waits up to 30 seconds for a renderProjectGraph call whose snapshot holds
                // exactly one class node named Greeter. Single throws while the count is not one,
                // so WaitForAssertion keeps retrying until then.
                cut.WaitForAssertion(() => greeter = ctx.JSInterop.Invocations["codeAgent.renderProjectGraph"]
                    .Select(call => call.Arguments[0]).OfType<ProjectGraphSnapshot>()
                    .SelectMany(graph => graph.Nodes).Single(node => node.Kind == "class" && node.SymbolName == "Greeter"), TimeSpan.FromSeconds(30));

                // The script reports a click on the class box; the panels then show it as graph context.
                await cut.InvokeAsync(() => cut.Instance.SelectProjectGraphNodeFromJs(greeter!.Id)).WaitAsync(deadline.Token);
                // The context chip must name the file the class came from.
                Assert.Contains("Greeter.cs", cut.Find(".code-note-context-chip").TextContent);
            }
        }
        finally
        {
            await bridge.StopAsync(CancellationToken.None);
            // Pooled connections can keep the database file open, and clearing them lets
            // Directory.Delete remove the folder.
            SqliteConnection.ClearAllPools();
            Directory.Delete(project, recursive: true);
        }
    }

    [Fact]
    public async Task AnAgentWhoseRunFailsEndsThatGoalInsteadOfRunningItAgain()
    {
        var folder = Directory.CreateTempSubdirectory("fleet-failed-run-").FullName;
        try
        {
            // The page has not opted into the local bridge, so every run fails.
            await using (var ctx = FleetPage(folder))
            {
                var fleet = ctx.Services.GetRequiredService<AgentFleetService>();

                await fleet.SubmitMissionAsync(new MissionRequest("Summarize the open questions")).WaitAsync(TimeSpan.FromSeconds(30));
                // Polls every 50 ms for up to 30 seconds until some agent has failed. It then
                // waits another half second so that a repeated run, if one started, would show in
                // the timeline.
                var deadline = DateTime.UtcNow.AddSeconds(30);
                while (fleet.GetSnapshot().Agents.All(agent => agent.State != AgentFleetState.Failed) && DateTime.UtcNow < deadline)
                    await Task.Delay(50);
                await Task.Delay(500);

                var failed = Assert.Single(fleet.GetSnapshot().Agents);
                Assert.Equal(AgentFleetState.Failed, failed.State);
                // A failed agent must keep no active goal and have exactly one run entry, which
                // shows the goal was not run again.
                Assert.Null(failed.ActiveGoal);
                Assert.Single(failed.Timeline, entry => entry.Category == "run");
            }
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public async Task MovingFromCodeToAgentInsideTheAppHandsTheFleetsAgentsToTheExecutionScript()
    {
        var folder = Directory.CreateTempSubdirectory("codemaster-agent-view-").FullName;
        try
        {
            await using (var ctx = FleetPage(folder))
            {
                // CreateAgent returns the new agent's id, and that id must later appear in a
                // payload sent to renderExecutionAgents.
                var agentId = ctx.Services.GetRequiredService<AgentFleetService>().CreateAgent(name: "Reviewer 7");
                var navigation = ctx.Services.GetRequiredService<NavigationManager>();
                navigation.NavigateTo("/code");

                // /code and /agent are one component: the move keeps the instance.
                var cut = ctx.Render<CodeMaster>();
                navigation.NavigateTo("/agent");

                // Each call's first argument is serialized to JSON and searched for the id in D
                // format, the hyphenated form.
                cut.WaitForAssertion(() => Assert.Contains(ctx.JSInterop.Invocations["codeAgent.renderExecutionAgents"],
                    call => System.Text.Json.JsonSerializer.Serialize(call.Arguments[0]).Contains(agentId.ToString("D"))), TimeSpan.FromSeconds(10));
                cut.WaitForAssertion(() => Assert.NotEmpty(cut.FindAll(".execution-role-quickbar")));
            }
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public void AnAgentsResultListShowsItsOwnFileButNotAnotherAgentsFile()
    {
        // Plain snapshot data with no page or services behind it. The one artifact belongs to
        // Writer through its AgentId.
        var writer = new AgentFleetAgentSnapshot { Id = Guid.NewGuid(), Sequence = 1, Name = "Writer" };
        var reviewer = new AgentFleetAgentSnapshot { Id = Guid.NewGuid(), Sequence = 2, Name = "Reviewer" };
        var snapshot = new AgentFleetSnapshot
        {
            Agents = [writer, reviewer],
            Artifacts = [new AgentFleetArtifactRecord { Id = Guid.NewGuid(), AgentId = writer.Id, Title = "Launch plan", Path = "/work/launch-plan.md" }]
        };

        var payload = new ExecutionProjectionMapper().BuildAgentCanvasPayload(snapshot, [], null);

        Assert.Equal("/work/launch-plan.md", Assert.Single(payload.Agents.Single(a => a.Name == "Writer").ResultItems).Path);
        // Reviewer owns no artifact, so its result list must stay empty even though the snapshot
        // holds one.
        Assert.Empty(payload.Agents.Single(a => a.Name == "Reviewer").ResultItems);
    }

    [Fact]
    public async Task PlanFromGoalSelectsAPlannedNoteThatApproveSelectedApproves()
    {
        await using var ctx = LocalPage();
        ctx.Services.GetRequiredService<NavigationManager>().NavigateTo("/code");
        var cut = ctx.Render<CodeMaster>();
        // The second note panel is Code Notes (the first is the agents').
        cut.FindAll(".code-note-panel")[1].QuerySelector("input")!.Input("Add a Subtract method to B and call it from A");
        cut.FindAll(".code-note-panel button").Single(b => b.TextContent == "Plan From Goal").Click();
        // Plan From Goal leaves one planned note selected, so Approve Selected approves exactly
        // one.
        cut.FindAll(".code-note-panel button").Single(b => b.TextContent == "Approve Selected").Click();
        Assert.Contains("Approved: 1", cut.FindAll(".code-note-panel")[1].TextContent);

        // A click on another planned note's view (code-agent.js) selects it for Approve Selected.
        await cut.InvokeAsync(() => cut.Instance.SelectCanvasNodeFromJs(cut.FindAll(".map-node-code-note")[2].GetAttribute("data-node-id")!));
        cut.FindAll(".code-note-panel button").Single(b => b.TextContent == "Approve Selected").Click();
        Assert.Contains("Approved: 2", cut.FindAll(".code-note-panel")[1].TextContent);
    }

    [Fact]
    public async Task TheKindSelectShowsTheSelectedNotesOwnKind()
    {
        await using var ctx = LocalPage();
        ctx.Services.GetRequiredService<NavigationManager>().NavigateTo("/code");
        var cut = ctx.Render<CodeMaster>();
        // New Code Note makes a Feature note; the select's default is Source.
        cut.FindAll(".code-note-panel button").Single(b => b.TextContent == "New Code Note").Click();

        Assert.Equal("Feature", cut.Find(".code-note-select").GetAttribute("value"));
    }

    [Fact]
    public async Task CodeOpenedDirectlyRestoresTheStoredAgentsAndAgentDrawsThem()
    {
        var folder = Directory.CreateTempSubdirectory("codemaster-stored-agents-").FullName;
        try
        {
            await using (var ctx = FleetPage(folder))
            {
                // Builds an agent command node and serves it as the stored execution state under
                // the localStorage key the page reads. It is stored as JSON with an
                // AgentCommandNodes array.
                var stored = ctx.Services.GetRequiredService<ZalvoTo.Shared.Services.AgentCommands.AgentCommandService>().BuildAgentCommandNode(
                    new("Review A", "Review class A", null, ZalvoTo.Shared.Services.AgentCommands.AgentCommandMode.Next, AgentRole.Agent));
                ctx.JSInterop.Setup<string?>("localStorage.getItem", "CodeMaster.ExecutionState.v1")
                    .SetResult(System.Text.Json.JsonSerializer.Serialize(new { AgentCommandNodes = new[] { stored } }));
                var navigation = ctx.Services.GetRequiredService<NavigationManager>();
                navigation.NavigateTo("/code");

                var cut = ctx.Render<CodeMaster>();
                // The first panel must show Total: 1 once the stored node is restored.
                cut.WaitForAssertion(() => Assert.Contains("Total: 1", cut.FindAll(".code-note-panel")[0].TextContent), TimeSpan.FromSeconds(10));
                navigation.NavigateTo("/agent");
                cut.WaitForAssertion(() => Assert.Contains(ctx.JSInterop.Invocations["codeAgent.renderExecutionAgents"],
                    call => System.Text.Json.JsonSerializer.Serialize(call.Arguments[0]).Contains(stored.Id.ToString("D"))), TimeSpan.FromSeconds(10));
            }
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>
    /// A page with the services Program registers in local mode and mission control on a SQLite file in
    /// folder; with a bridge URL, the page has opted into the hosted local bridge there.
    /// </summary>
    internal static BunitContext FleetPage(string folder, string? bridgeUrl = null)
    {
        // Adds the database factory on top of LocalPage's registrations. The file lives in folder,
        // which the caller deletes after clearing the SQLite pools.
        var ctx = LocalPage(bridgeUrl);
        ctx.Services.AddDbContextFactory<MissionOpsDbContext>(options => options.UseSqlite($"Data Source={Path.Combine(folder, "missionops.db")}"));
        return ctx;
    }

    /// <summary>A page with the services Program registers in local mode; with a bridge URL, opted into the hosted local bridge there.</summary>
    internal static BunitContext LocalPage(string? bridgeUrl = null)
    {
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        // Hosted access is reported as enabled only when a bridge URL is given. With null,
        // Bridge:Url is also null in the configuration.
        ctx.JSInterop.Setup<bool>("VelleLinLocalBridge.isHostedAccessEnabled").SetResult(bridgeUrl != null);
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Bridge:Url"] = bridgeUrl }).Build();
        ctx.Services.AddSingleton<IConfiguration>(config);
        WebAppServices.Add(ctx.Services, config, "http://localhost/");
        return ctx;
    }
}
