/*
 * Exercises the company approval flow against a bridge server started on a free local port with a
 * temporary workspace. It uses the CompanyCoreBridgeClient that the app's services register. Each
 * test builds the page setup inline and creates companies through the client. It then either
 * renders CompanyCoreDashboard and clicks its buttons, or refreshes a mind-map node bound to the
 * company. The finally blocks stop the server and delete the workspace even when an assertion
 * fails.
 */
using Bridge;
using Bunit;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Services;
using ZalvoTo.Shared.Services.CompanyCore;
using ZalvoTo.Web.Pages;

namespace ZalvoTo.Tests;

/// <summary>The /company-core approval queue, on the page as Program's services build it, against the bridge stand-in.</summary>
public class CompanyCoreApprovalTests
{
    [Fact]
    public async Task An_approved_approval_leaves_the_waiting_count_and_the_featured_card()
    {
        var workspace = Directory.CreateTempSubdirectory("company-approval-").FullName;
        await using var bridge = BridgeServer.Create(["--urls", "http://127.0.0.1:0", "--workspace", workspace]);
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        await bridge.StartAsync(deadline.Token);
        try
        {
            await using var ctx = new BunitContext();
            ctx.JSInterop.Mode = JSRuntimeMode.Loose;
            ctx.JSInterop.Setup<bool>("VelleLinLocalBridge.isHostedAccessEnabled").SetResult(true);
            var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Bridge:Url"] = bridge.Urls.First() }).Build();
            ctx.Services.AddSingleton<IConfiguration>(config);
            WebAppServices.Add(ctx.Services, config, "http://localhost/");
            var client = ctx.Services.GetRequiredService<CompanyCoreBridgeClient>();
            var run = await client.CreateAndRunAsync("Newsletter", "Launch a newsletter about urban gardening", false, null, null, deadline.Token);
            var companyId = run!.Company!.Id;
            // Each snapshot read moves the run one work item on; the finished run asks for approval.
            while ((await client.GetSnapshotAsync(companyId, deadline.Token))!.WaitingApprovalCount == 0) { }

            var cut = ctx.Render<CompanyCoreDashboard>();
            // The dashboard is refreshed through its Connect / Refresh button. The heading must
            // then report the one waiting approval within 30 seconds.
            cut.FindAll("button").First(b => b.TextContent == "Connect / Refresh").Click();
            cut.WaitForAssertion(() => Assert.Contains(cut.FindAll("h2"), h => h.TextContent == "1 approval waiting"), TimeSpan.FromSeconds(30));

            // Approving from the featured card must clear both the count heading and every Approve
            // & run button.
            cut.FindAll("button").First(b => b.TextContent == "Approve & run").Click();

            cut.WaitForAssertion(() => Assert.Contains(cut.FindAll("h2"), h => h.TextContent == "No pending approvals"), TimeSpan.FromSeconds(30));
            Assert.DoesNotContain(cut.FindAll("button"), b => b.TextContent == "Approve & run");
        }
        finally
        {
            await bridge.StopAsync(CancellationToken.None);
            Directory.Delete(workspace, recursive: true);
        }
    }

    [Fact]
    public async Task Choosing_another_company_while_the_bridge_is_down_shows_the_failure()
    {
        var workspace = Directory.CreateTempSubdirectory("company-switch-").FullName;
        await using var bridge = BridgeServer.Create(["--urls", "http://127.0.0.1:0", "--workspace", workspace]);
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        await bridge.StartAsync(deadline.Token);
        try
        {
            await using var ctx = new BunitContext();
            ctx.JSInterop.Mode = JSRuntimeMode.Loose;
            ctx.JSInterop.Setup<bool>("VelleLinLocalBridge.isHostedAccessEnabled").SetResult(true);
            var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Bridge:Url"] = bridge.Urls.First() }).Build();
            ctx.Services.AddSingleton<IConfiguration>(config);
            WebAppServices.Add(ctx.Services, config, "http://localhost/");
            var client = ctx.Services.GetRequiredService<CompanyCoreBridgeClient>();
            await client.CreateAndRunAsync("Newsletter", "Launch a newsletter about urban gardening", false, null, null, deadline.Token);
            await client.CreateAndRunAsync("Bakery", "Open a neighbourhood bakery", false, null, null, deadline.Token);

            var cut = ctx.Render<CompanyCoreDashboard>();
            cut.FindAll("button").First(b => b.TextContent == "Connect / Refresh").Click();
            // Waits up to 30 seconds for the select to hold three options after two companies were
            // created.
            cut.WaitForAssertion(() => Assert.Equal(3, cut.FindAll("select option").Count), TimeSpan.FromSeconds(30));
            var select = cut.Find("select");
            // Picks the last option whose value differs from the current selection. The bridge is
            // then stopped so that switching to that option cannot reach the server.
            var other = cut.FindAll("select option").Last(o => o.GetAttribute("value") != select.GetAttribute("value")).GetAttribute("value");
            await bridge.StopAsync(CancellationToken.None);

            cut.Find("select").Change(other);

            // The failure must appear as exactly one div.bg-red-50 element.
            cut.WaitForAssertion(() => Assert.Single(cut.FindAll("div.bg-red-50")), TimeSpan.FromSeconds(30));
        }
        finally
        {
            await bridge.StopAsync(CancellationToken.None);
            Directory.Delete(workspace, recursive: true);
        }
    }

    [Fact]
    public async Task A_company_note_refreshed_after_its_approval_is_approved_no_longer_waits_for_approval()
    {
        var workspace = Directory.CreateTempSubdirectory("company-approval-").FullName;
        await using var bridge = BridgeServer.Create(["--urls", "http://127.0.0.1:0", "--workspace", workspace]);
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        await bridge.StartAsync(deadline.Token);
        try
        {
            await using var ctx = new BunitContext();
            ctx.JSInterop.Mode = JSRuntimeMode.Loose;
            ctx.JSInterop.Setup<bool>("VelleLinLocalBridge.isHostedAccessEnabled").SetResult(true);
            var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Bridge:Url"] = bridge.Urls.First() }).Build();
            ctx.Services.AddSingleton<IConfiguration>(config);
            WebAppServices.Add(ctx.Services, config, "http://localhost/");
            var client = ctx.Services.GetRequiredService<CompanyCoreBridgeClient>();
            var run = await client.CreateAndRunAsync("Newsletter", "Launch a newsletter about urban gardening", false, null, null, deadline.Token);
            var companyId = run!.Company!.Id;
            while ((await client.GetSnapshotAsync(companyId, deadline.Token))!.WaitingApprovalCount == 0) { }
            // The only pending approval is approved directly through the client before the node is
            // bound, so the refresh must see the approved state.
            await client.ApproveAsync(Assert.Single(await client.GetApprovalsAsync(companyId, false, deadline.Token)).Id, deadline.Token);

            var map = ctx.Services.GetRequiredService<MindMapStateService>();
            // The node is tied to the company only through its CompanyCore.CompanyId metadata key.
            var note = new NodeModel { Prompt = "Launch a newsletter about urban gardening", Metadata = { ["CompanyCore.CompanyId"] = companyId } };
            map.AddNodesSyncWithUndo([note], "Paste nodes");
            // The assertions read a fresh clone and still see the new keys, so the refresh writes
            // into the map state and not only into the clone passed in.
            await ctx.Services.GetRequiredService<CompanyNodeBindingService>().RefreshNodeBindingAsync(map.GetNodeClone(note.Id)!, deadline.Token);

            var metadata = map.GetNodeClone(note.Id)!.Metadata;
            // The count is stored in metadata as a string.
            Assert.Equal("0", metadata["CompanyCore.PendingApprovalCount"]);
            Assert.NotEqual("WaitingForApproval", metadata["CompanyCore.Status"]);
        }
        finally
        {
            await bridge.StopAsync(CancellationToken.None);
            Directory.Delete(workspace, recursive: true);
        }
    }
}
