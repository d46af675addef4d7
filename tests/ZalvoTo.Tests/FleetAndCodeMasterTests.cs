/*
 * Exercises the agent fleet and the code master with the services registered as in local mode. In
 * the fleet test, a paused agent's mission stays pending until resume, and the final snapshot is
 * read back from the SQLite mission store after disposal. The code master test starts a bridge
 * server on a temp project and checks its class graph. Each test owns a temp folder that its
 * finally block removes.
 */
using System.Text.Json;
using Bridge;
using Microsoft.AspNetCore.Components;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Tests;

public class FleetAndCodeMasterTests
{
    [Fact]
    public async Task A_mission_for_a_paused_agent_is_recorded_in_mission_control_and_queued_until_the_agent_resumes()
    {
        var folder = Directory.CreateTempSubdirectory("missionops-").FullName;
        var database = $"Data Source={Path.Combine(folder, "missionops.db")}";
        // The page has not opted into the local bridge, so a resumed run cannot reach any model.
        var services = Services(new Page(hostedBridgeAccess: false), bridgeUrl: null);
        // Each run gets its own database file in its temp folder, registered after Services so the
        // fleet's store uses it.
        services.AddDbContextFactory<MissionOpsDbContext>(options => options.UseSqlite(database));
        try
        {
            await using var provider = services.BuildServiceProvider();
            using var scope = provider.CreateScope();
            // ActivatorUtilities builds the fleet from the scope's services without a registration
            // for it; the await using block disposes it before the store is read.
            var fleet = ActivatorUtilities.CreateInstance<AgentFleetService>(scope.ServiceProvider);
            Guid missionId;
            await using (fleet)
            {
                var agentId = fleet.CreateAgent(name: "Scout");
                await fleet.PauseAsync([agentId]);
                missionId = await fleet.SubmitMissionAsync(new MissionRequest("List the open questions in the notes", TargetAgentId: agentId));

                var paused = Assert.Single(fleet.GetSnapshot().Agents);
                Assert.Equal(AgentFleetState.Paused, paused.State);
                // The mission aimed at the paused agent stays in its pending list instead of
                // starting.
                Assert.Equal([missionId], paused.PendingMissionIds);

                await fleet.ResumeAsync([agentId]);
                var resumed = Assert.Single(fleet.GetSnapshot().Agents);
                // Resume clears the pause request; the state is only required not to be Paused.
                Assert.False(resumed.PauseRequested);
                Assert.NotEqual(AgentFleetState.Paused, resumed.State);
            }

            // Disposing the fleet saves its final snapshot in mission control's store.
            await using var store = new MissionOpsDbContext(new DbContextOptionsBuilder<MissionOpsDbContext>().UseSqlite(database).Options);
            var row = await store.FleetStates.SingleAsync();
            // Web defaults read the stored snapshot JSON with camelCase, case-insensitive names;
            // exactly one fleet row and one mission with this id are expected.
            var recorded = JsonSerializer.Deserialize<AgentFleetSnapshot>(row.SnapshotJson!, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            Assert.Equal("List the open questions in the notes", Assert.Single(recorded!.Missions, m => m.Id == missionId).Objective);
        }
        finally
        {
            // Pooled SQLite connections keep the database file open; clearing the pools lets the
            // folder be deleted.
            SqliteConnection.ClearAllPools();
            // The fleet's background save may still be closing the store; a leftover temp folder is harmless.
            try { Directory.Delete(folder, recursive: true); } catch (IOException) { }
        }
    }

    [Fact]
    public async Task Opening_a_project_through_the_bridge_builds_graph_nodes_for_its_classes()
    {
        var project = Directory.CreateTempSubdirectory("codemaster-project-").FullName;
        File.WriteAllText(Path.Combine(project, "Greeter.cs"), "public class Greeter\n{\n    public string Hello(string name) => name;\n}\n");
        // Port 0 lets the OS pick a free port, and bridge.Urls then holds the address the services
        // are pointed at.
        await using var bridge = BridgeServer.Create(["--urls", "http://127.0.0.1:0", "--workspace", project]);
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        await bridge.StartAsync(deadline.Token);
        try
        {
            await using var provider = Services(new Page(hostedBridgeAccess: true), bridge.Urls.First()).BuildServiceProvider();
            using var scope = provider.CreateScope();
            var codeMaster = scope.ServiceProvider.GetRequiredService<CodeMasterStateService>();

            // WaitAsync fails the run at the 60-second deadline instead of hanging, and the open
            // must report true.
            Assert.True(await codeMaster.OpenProjectAsync(project).WaitAsync(deadline.Token));

            // One class in Greeter.cs gives exactly one class node, named by its symbol.
            var greeter = Assert.Single(codeMaster.CurrentProjectGraphSnapshot.Nodes, node => node.Kind == "class");
            Assert.Equal("Greeter", greeter.SymbolName);
            // A method named without its line resolves to the class node that declares it.
            Assert.Equal(greeter.Id, codeMaster.ResolveGraphNodeId("Greeter.cs", new SymbolInfo { Name = "Hello", Kind = "method" }));
        }
        finally
        {
            await bridge.StopAsync(CancellationToken.None);
            Directory.Delete(project, recursive: true);
        }
    }

    /// <summary>The services as Program registers them in local mode, with the bridge at bridgeUrl.</summary>
    internal static ServiceCollection Services(IJSRuntime page, string? bridgeUrl)
    {
        var services = new ServiceCollection();
        // A null URL still creates the Bridge:Url key, but with no value.
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Bridge:Url"] = bridgeUrl }).Build();
        services.AddSingleton<IConfiguration>(config);
        // The argument's static type is IJSRuntime, so that is the type it is registered under.
        services.AddSingleton(page);
        services.AddSingleton<NavigationManager, TestNavigation>();
        services.AddLogging();
        WebAppServices.Add(services, config, "http://127.0.0.1:5116/");
        return services;
    }

    /// <summary>A page on which hosted local bridge access is on or off; every other call answers nothing.</summary>
    private sealed class Page(bool hostedBridgeAccess) : IJSRuntime
    {
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args) =>
            InvokeAsync<TValue>(identifier, CancellationToken.None, args);

        /// <summary>
        /// Only the hosted-access query answers true, and only when access is enabled; every other
        /// call gets the default of the requested type.
        /// </summary>
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args) =>
            ValueTask.FromResult(identifier == "VelleLinLocalBridge.isHostedAccessEnabled" && hostedBridgeAccess ? (TValue)(object)true : default!);
    }

    private sealed class TestNavigation : NavigationManager
    {
        /// <summary>
        /// NavigationManager must be initialized before use.
        /// </summary>
        public TestNavigation() => Initialize("http://127.0.0.1:5116/", "http://127.0.0.1:5116/");
    }
}
