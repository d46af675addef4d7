/*
 * Starts a real bridge server on a loopback port with a new temporary workspace, saves a board
 * through the browser-side storage service, and reads it back through a second service instance.
 * The JS runtime given to that service returns true only for the hosted-access query and the
 * default for every other call. The test checks both the file the bridge writes under the
 * workspace and the title and single node of the loaded board. The server is stopped and the
 * workspace deleted in finally, so a failed assertion still cleans up.
 */
using Bridge;
using Microsoft.JSInterop;
using ZalvoTo.Core.Models;
using ZalvoTo.Web.Services;

namespace ZalvoTo.Tests;

public class BridgeStorageTests
{
    [Fact]
    public async Task BridgeStorageSavesABoardToTheWorkspaceAndLoadsItBack()
    {
        var workspace = Directory.CreateTempSubdirectory("bridge-workspace-").FullName;
        // Port 0 lets the OS pick a free port, so the address actually bound is read back from
        // Urls after start.
        await using var bridge = BridgeServer.Create(["--urls", "http://127.0.0.1:0", "--workspace", workspace]);
        // A single 60-second token bounds startup and each store call, so a bridge that hangs
        // fails the test instead of blocking it.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        await bridge.StartAsync(deadline.Token);
        try
        {
            var url = bridge.Urls.First();
            // As Program builds it for bridge mode: the opt-in bridge at Bridge:Url, here opted in.
            BridgeLocalDatabaseService Store() => new(new HostedOptInBridgeService(new OptedInPage(), url), url);
            var node = new NodeModel { Prompt = "Where do boards live?", Response = "In the workspace folder." };
            var board = new BoardModel { Title = "Bridge board", Nodes = [node] };

            // Saving and loading use separate Store() instances, so the board has to come back
            // through the bridge rather than from state held by one instance.
            await Store().SaveBoardAsync(board).WaitAsync(deadline.Token);
            var loaded = await Store().LoadBoardAsync(board.Id).WaitAsync(deadline.Token);

            Assert.True(File.Exists(Path.Combine(workspace, ".vellelin", "boards", $"{board.Id}.msgpack")));
            Assert.Equal("Bridge board", loaded?.Title);
            var back = Assert.Single(loaded!.Nodes);
            Assert.Equal((node.Id, node.Prompt, node.Response), (back.Id, back.Prompt, back.Response));
        }
        finally
        {
            await bridge.StopAsync(CancellationToken.None);
            Directory.Delete(workspace, recursive: true);
        }
    }

    /// <summary>A page on which the user has turned hosted local access on.</summary>
    private sealed class OptedInPage : IJSRuntime
    {
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args) =>
            InvokeAsync<TValue>(identifier, CancellationToken.None, args);

        /// <summary>
        /// Any identifier other than the hosted-access query yields default, which is false, null
        /// or zero depending on TValue.
        /// </summary>
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args) =>
            ValueTask.FromResult(identifier == "VelleLinLocalBridge.isHostedAccessEnabled" ? (TValue)(object)true : default!);
    }
}
