/*
 * Starts a real bridge server on a free local port, wires the web app's services into a bUnit
 * context, signs a user up and renders MainLayout. It then waits until the layout's background
 * sync has written exactly one active remote host target row. That row must carry the owner's user
 * id and the node, lease and pair token that the bridge itself reports.
 */
using Bridge;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Layout;
using ZalvoTo.Shared.Models.Supabase;

namespace ZalvoTo.Tests;

public class RemoteFleetLoopTests
{
    [Fact]
    public async Task Once_the_layout_starts_signed_in_its_sync_loop_publishes_the_bridges_host_target_for_the_owner()
    {
        var workspace = Directory.CreateTempSubdirectory("remote-hub-").FullName;
        // Port 0 lets the OS pick a free port, and bridge.Urls then holds the bound address that
        // is passed on as Bridge:Url.
        await using var bridge = BridgeServer.Create(["--urls", "http://127.0.0.1:0", "--workspace", workspace]);
        // One 60-second token bounds both the bridge startup and the hub status query.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        await bridge.StartAsync(deadline.Token);
        try
        {
            // The services as Program registers them in cloud mode, on a page opted into the hosted bridge.
            await using var ctx = new BunitContext();
            ctx.JSInterop.Mode = JSRuntimeMode.Loose;
            // Loose mode answers every other JS call with a default value, and only the
            // hosted-access check is forced to true.
            ctx.JSInterop.Setup<bool>("VelleLinLocalBridge.isHostedAccessEnabled").SetResult(true);
            var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Supabase:Url"] = $"http://supabase-{Guid.NewGuid():N}.test",
                ["Bridge:Url"] = bridge.Urls.First()
            }).Build();
            ctx.Services.AddSingleton<IConfiguration>(config);
            WebAppServices.Add(ctx.Services, config, "http://localhost/");
            var owner = await ctx.Services.GetRequiredService<IAuthService>().SignUpAsync("ada@example.com", "correct horse");
            ctx.Services.GetRequiredService<NavigationManager>().NavigateTo("/pricing");

            var layout = ctx.Render<MainLayout>(p => p.Add(l => l.Body, (RenderFragment)(b => b.AddMarkupContent(0, "<p>page</p>"))));

            // The hub status is the bridge's own view of the host target, which the published row
            // is compared against.
            var hub = await ctx.Services.GetRequiredService<IBridgeService>().GetRemoteHubStatusAsync(deadline.Token);
            var table = ctx.Services.GetRequiredService<Supabase.Client>();
            RemoteHostTargetDto? row = null;
            // The sync loop runs after render, so the query is retried for up to 30 seconds until
            // a single active row appears.
            layout.WaitForAssertion(() =>
            {
                row = Assert.Single(table.From<RemoteHostTargetDto>().Get().Result.Models);
                Assert.True(row.Active);
            }, TimeSpan.FromSeconds(30));
            Assert.Equal(owner.UserId, row!.UserId.ToString());
            Assert.Equal(hub.HostTargetNodeId, row.NodeId);
            Assert.Equal(hub.HostTargetLeaseId, row.LeaseId);
            Assert.Equal(hub.PairToken, row.PairToken);
        }
        finally
        {
            // This runs even when an assertion fails. The bridge is stopped before its temporary
            // workspace folder is deleted.
            await bridge.StopAsync(CancellationToken.None);
            Directory.Delete(workspace, recursive: true);
        }
    }
}
