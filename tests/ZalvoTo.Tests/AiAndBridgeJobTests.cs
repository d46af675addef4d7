using Bridge;
using Llm;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using ZalvoTo.Shared.Services;
using ZalvoTo.Web.Services;

namespace ZalvoTo.Tests;

public class AiAndBridgeJobTests
{
    [Fact]
    public Task A_prompt_sent_from_the_canvas_gets_its_answer_through_the_bridges_Codex_run() =>
        WithStandInsAsync(async (map, ct) =>
        {
            // As the global AI input's Send does; this release runs text through Codex on the bridge.
            var sent = await map.AddPromptNodeAsync("Why do ferns like morning sunlight?").WaitAsync(ct);

            Assert.Equal("completed", sent.Status);
            var note = map.GetNodeClone(sent.NodeId)!;
            Assert.False(note.IsLoading);
            Assert.Contains("ferns", note.Response, StringComparison.OrdinalIgnoreCase);
        });

    [Fact]
    public async Task A_prompt_sent_with_no_bridge_running_says_why_it_failed()
    {
        // Hosted local bridge access is off, so no bridge is ever called.
        await using var provider = Services(new OptedInPage(false));
        await using var scope = provider.CreateAsyncScope();
        var map = scope.ServiceProvider.GetRequiredService<MindMapStateService>();

        var sent = await map.AddPromptNodeAsync("Why do ferns like morning sunlight?").WaitAsync(TimeSpan.FromSeconds(60));

        Assert.Equal("failed", sent.Status);
        Assert.Contains("Codex needs the local bridge", map.GetNodeClone(sent.NodeId)!.Response);
    }

    /// <summary>
    /// Runs the job on the canvas state service as Program registers it, with the LLM stand-in and
    /// the bridge stand-in (its Codex runs answered by that LLM) started in-process.
    /// </summary>
    internal static async Task WithStandInsAsync(Func<MindMapStateService, CancellationToken, Task> job) =>
        await WithStandInsAsync((services, ct) => job(services.GetRequiredService<MindMapStateService>(), ct));

    internal static async Task WithStandInsAsync(Func<IServiceProvider, CancellationToken, Task> job)
    {
        var workspace = Directory.CreateTempSubdirectory("ai-job-").FullName;
        await using var llm = LlmServer.Create(["--urls", "http://127.0.0.1:0"]);
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        await llm.StartAsync(deadline.Token);
        await using var bridge = BridgeServer.Create(["--urls", "http://127.0.0.1:0", "--workspace", workspace, "--llm", llm.Urls.First() + "/v1"]);
        await bridge.StartAsync(deadline.Token);
        try
        {
            await using var provider = Services(new OptedInPage(), bridge.Urls.First());
            await using var scope = provider.CreateAsyncScope();
            await job(scope.ServiceProvider, deadline.Token);
        }
        finally
        {
            await bridge.StopAsync(CancellationToken.None);
            await llm.StopAsync(CancellationToken.None);
            Directory.Delete(workspace, recursive: true);
        }
    }

    /// <summary>The services as Program registers them in local mode, on the given page, with the bridge at bridgeUrl.</summary>
    internal static ServiceProvider Services(IJSRuntime page, string? bridgeUrl = null)
        => FleetAndCodeMasterTests.Services(page, bridgeUrl).BuildServiceProvider();

    /// <summary>
    /// A WebAssembly page (in-process) on which hosted local bridge access is on (unless told off) and whose
    /// image preparation module (canvas-image-batch-media.js) takes a generated PNG as drawn, at the asked
    /// size; other calls answer nothing.
    /// </summary>
    internal sealed class OptedInPage(bool optedIn = true) : IJSInProcessRuntime, IJSObjectReference
    {
        public TResult Invoke<TResult>(string identifier, params object?[]? args) => default!;

        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args) =>
            InvokeAsync<TValue>(identifier, CancellationToken.None, args);

        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args) =>
            ValueTask.FromResult(identifier switch
            {
                "VelleLinLocalBridge.isHostedAccessEnabled" => (TValue)(object)optedIn,
                "import" when args?[0] is string path && path.Contains("canvas-image-batch-media") => (TValue)(object)this,
                "prepare" => System.Text.Json.JsonSerializer.Deserialize<TValue>(System.Text.Json.JsonSerializer.Serialize(new
                    { base64 = args![0], width = args[2], height = args[3], hasContent = true, hasTransparency = args[5] }),
                    System.Text.Json.JsonSerializerOptions.Web)!,
                _ => default!
            });

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    private sealed class TestNavigation : NavigationManager
    {
        public TestNavigation() => Initialize("http://127.0.0.1:5116/", "http://127.0.0.1:5116/");
    }
}
