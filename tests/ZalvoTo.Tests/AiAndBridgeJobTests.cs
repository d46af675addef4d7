/*
 * Drives the canvas state service end to end: a prompt note is sent, and its answer comes back
 * through a bridge server that forwards to an LLM server, both started in-process on ephemeral
 * ports by WithStandInsAsync. StreamingChatBridge wraps the bridge interface in a DispatchProxy.
 * It holds chat-answer runs until the test releases them and returns progress pages with two draft
 * revisions, so tests can watch drafts, stop an answer with a click on empty canvas, or delete and
 * undo a note while its request is out. OptedInPage plays the JS runtime, switching hosted bridge
 * access and answering the image preparation module.
 */
using Bridge;
using Llm;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Services;
using ZalvoTo.Web.Services;

namespace ZalvoTo.Tests;

public class AiAndBridgeJobTests
{
    /// <summary>
    /// Completion is awaited first, so the note must already have stopped loading, and its answer
    /// must mention the question's subject.
    /// </summary>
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
    public async Task A_chat_answer_streams_its_draft_into_its_note_and_a_click_on_empty_canvas_stops_it()
    {
        // The proxy reads this variable through the closure `() => release.Task` when each run
        // starts, so replacing it later makes the second prompt's run wait on a fresh source.
        var release = new TaskCompletionSource();
        // Only the first chat-answer request is recorded, so Assert.Single below holds even though
        // two prompts are sent.
        var requests = new List<BridgeCodexRunRequest>();
        await TaskModeTests.WithStandInsAsync(async (map, deadline) =>
        {
            // Polls every 50 ms, for up to 30 s, for a still-loading note with this prompt showing
            // the second draft; the proxy caps its revision at 2, so that text stays once reached.
            async Task<Guid> DraftShownAsync(string prompt)
            {
                ZalvoTo.Core.Models.NodeModel? note;
                for (var waited = 0; (note = map.AllNodes.FirstOrDefault(n => n.Prompt == prompt && n.IsLoading && n.Response == "Crumb & Co")) is null; waited += 50)
                {
                    Assert.True(waited < 30_000, "No draft was painted into the note.");
                    await Task.Delay(50, deadline.Token);
                }
                return note.Id;
            }
            // The note shows the newest draft while the request is out, then the final answer.
            var sent = map.AddPromptNodeAsync("Suggest a name for a small bakery.");
            await DraftShownAsync("Suggest a name for a small bakery.");
            // Lets the held run reach the inner bridge so the real answer replaces the draft.
            release.SetResult();
            var answered = await sent.WaitAsync(deadline.Token);
            Assert.Equal("completed", answered.Status);
            Assert.True(Assert.Single(requests).ChatAnswerStreaming);
            Assert.Contains("bakery", map.GetNodeClone(answered.NodeId)!.Response, StringComparison.OrdinalIgnoreCase);

            // A click on empty canvas while a request is out (held, and deaf to its token) stops the answer.
            release = new TaskCompletionSource();
            var stopped = map.AddPromptNodeAsync("Suggest a name for a flower shop.");
            var id = await DraftShownAsync("Suggest a name for a flower shop.");
            // The held run ignores its token, so the cancelled status must come from the canvas
            // side, leaving the note idle with its last draft.
            map.SelectNode(null, clearAiPreview: true);
            Assert.Equal("cancelled", (await stopped.WaitAsync(TimeSpan.FromSeconds(30))).Status);
            Assert.Equal((false, "Crumb & Co"), (map.GetNodeClone(id)!.IsLoading, map.GetNodeClone(id)!.Response));
            // Frees the second held run so it ends before the servers stop.
            release.SetResult();
        }, wrapBridge: inner => StreamingChatBridge.Create(inner, () => release.Task, requests));
    }

    [Fact]
    public async Task A_note_deleted_while_its_chat_answer_is_made_comes_back_with_undo_idle_with_its_draft()
    {
        var release = new TaskCompletionSource();
        await TaskModeTests.WithStandInsAsync(async (map, deadline) =>
        {
            const string prompt = "Suggest four names for a neighbourhood bicycle repair shop.";
            // Not awaited yet: the run stays held until release, while the loop below watches for
            // the draft.
            var sent = map.AddPromptNodeAsync(prompt);
            ZalvoTo.Core.Models.NodeModel? note;
            for (var waited = 0; (note = map.AllNodes.FirstOrDefault(n => n.Prompt == prompt && n.IsLoading && n.Response == "Crumb & Co")) is null; waited += 50)
            {
                Assert.True(waited < 30_000, "No draft was painted into the note.");
                await Task.Delay(50, deadline.Token);
            }
            // As the Delete key does while the request is out (held, and deaf to its token).
            map.DeleteNodes([note.Id]);
            // The send finishes after the deletion although its run is still held; only completion
            // within 30 s is checked.
            await sent.WaitAsync(TimeSpan.FromSeconds(30));
            // The restored note must come back idle, not loading, and keep the draft it showed.
            Assert.True(map.Undo());
            Assert.Equal((false, "Crumb & Co"), (map.GetNodeClone(note.Id)!.IsLoading, map.GetNodeClone(note.Id)!.Response));
            // A redo and a second undo must not bring the loading state back.
            Assert.True(map.Redo() && map.Undo());
            Assert.False(map.GetNodeClone(note.Id)!.IsLoading);
            release.SetResult();
        }, wrapBridge: inner => StreamingChatBridge.Create(inner, () => release.Task, []));
    }

    /// <summary>A bridge whose streamed chat runs wait for the test's release, then go to the stand-in; their progress gives two draft revisions.</summary>
    public class StreamingChatBridge : System.Reflection.DispatchProxy
    {
        private IBridgeService _inner = null!;
        private Func<Task> _release = null!;
        private List<BridgeCodexRunRequest> _requests = null!;
        /// <summary>
        /// Counts progress polls across all runs of this proxy; the first poll yields revision 1
        /// ("Crumb"), every later one revision 2 ("Crumb &amp; Co").
        /// </summary>
        private int _polls;

        internal static IBridgeService Create(IBridgeService inner, Func<Task> release, List<BridgeCodexRunRequest> requests)
        {
            // DispatchProxy builds a type that implements IBridgeService and derives from this
            // class, so the cast below reaches the fields to fill.
            var bridge = Create<IBridgeService, StreamingChatBridge>();
            var proxy = (StreamingChatBridge)(object)bridge;
            (proxy._inner, proxy._release, proxy._requests) = (inner, release, requests);
            return bridge;
        }

        protected override object? Invoke(System.Reflection.MethodInfo? method, object?[]? args)
        {
            // Only runs whose NodeKind is "canvas-answer" are held; every other call goes straight
            // to the inner bridge.
            if (method!.Name == nameof(IBridgeService.RunCodexThreadAsync) && args![0] is BridgeCodexRunRequest { NodeKind: "canvas-answer" } request)
            {
                if (_requests.Count == 0) _requests.Add(request);
                // Unwrap makes the returned task the inner run's own task, which is started only
                // after the release completes.
                return _release().ContinueWith(_ => _inner.RunCodexThreadAsync(request)).Unwrap();
            }
            if (method.Name == nameof(IBridgeService.GetCodexProgressPageAsync))
            {
                // Interlocked keeps the count right when polls arrive concurrently.
                var revision = Math.Min(Interlocked.Increment(ref _polls), 2);
                return Task.FromResult(new BridgeCodexProgress { NextCursor = revision, CanvasDraft = new() { Revision = revision, Text = revision == 1 ? "Crumb" : "Crumb & Co" } });
            }
            // Rethrowing the inner exception lets callers see the bridge's own error rather than
            // the reflection wrapper.
            try { return method.Invoke(_inner, args); }
            catch (System.Reflection.TargetInvocationException e) { throw e.InnerException!; }
        }
    }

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

    /// <summary>
    /// Both servers listen on port 0, so each gets a free port, read back from Urls; the bridge is
    /// pointed at the LLM's /v1 base.
    /// </summary>
    internal static async Task WithStandInsAsync(Func<IServiceProvider, CancellationToken, Task> job)
    {
        var workspace = Directory.CreateTempSubdirectory("ai-job-").FullName;
        await using var llm = LlmServer.Create(["--urls", "http://127.0.0.1:0"]);
        // One 90-second deadline bounds startup and the job alike.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        await llm.StartAsync(deadline.Token);
        await using var bridge = BridgeServer.Create(["--urls", "http://127.0.0.1:0", "--workspace", workspace, "--llm", llm.Urls.First() + "/v1"]);
        await bridge.StartAsync(deadline.Token);
        try
        {
            // Provider and scope are disposed inside the try, before the servers stop.
            await using var provider = Services(new OptedInPage(), bridge.Urls.First());
            await using var scope = provider.CreateAsyncScope();
            await job(scope.ServiceProvider, deadline.Token);
        }
        finally
        {
            // CancellationToken.None lets shutdown and cleanup run even after the deadline has
            // elapsed.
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
        /// <summary>
        /// Synchronous calls answer the default value for every identifier.
        /// </summary>
        public TResult Invoke<TResult>(string identifier, params object?[]? args) => default!;

        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args) =>
            InvokeAsync<TValue>(identifier, CancellationToken.None, args);

        /// <summary>
        /// Importing the media module returns this object as the module reference, so later
        /// "prepare" calls come back here too. Those calls echo arguments 0, 2, 3 and 5 as base64,
        /// width, height and hasTransparency, round-tripped through JSON with web options to fill
        /// whatever TValue the caller asked for.
        /// </summary>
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
        /// <summary>
        /// NavigationManager must be initialized before its Uri or BaseUri is read; both are set to
        /// the app's local origin.
        /// </summary>
        public TestNavigation() => Initialize("http://127.0.0.1:5116/", "http://127.0.0.1:5116/");
    }
}
