/*
 * Mounts the saved video of one task step into a host element through a JavaScript media module.
 * After a render, a load starts only when StepId differs from the last step attempted. It reads
 * the video from the map state and hands its base64 data and MIME type to the module's mount.
 * Disposal cancels pending work and releases the element.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZalvoTo.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace ZalvoTo.Shared.Components;

public class TaskVideoPlayer : ComponentBase, IAsyncDisposable
{
    [Parameter] public Guid RootId { get; set; }
    [Parameter] public Guid StepId { get; set; }
    [Inject] private MindMapStateService MapStateService { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    private ElementReference _host;
    private IJSObjectReference? _module;
    private readonly CancellationTokenSource _life = new();
    private bool _disposed;
    private bool _loading;
    /// <summary>
    /// StepId of the last load attempt. It is set before loading, so a failed step is not retried
    /// on every render.
    /// </summary>
    private Guid _loaded;
    private string _error = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "task-video-player");
        builder.AddAttribute(2, "data-task-video-player", StepId);
        builder.AddElementReferenceCapture(3, value => _host = value);
        builder.CloseElement();
        if (_loading)
        {
            builder.AddMarkupContent(4, "<p role=\"status\">Opening the verified local video…</p>");
        }
        if (_error.Length > 0)
        {
            builder.OpenElement(5, "p");
            builder.AddAttribute(6, "role", "alert");
            builder.AddContent(7, _error);
            builder.CloseElement();
        }
    }

    protected override async Task OnAfterRenderAsync(bool first)
    {
        // _loading blocks overlapping loads. Example: if StepId changes from A to B while A is
        // loading, this render returns. The re-render in finally then sees _loaded A differ from B
        // and loads B.
        if (_disposed || _loading || _loaded == StepId) { return; }
        _loading = true;
        _loaded = StepId;
        var owner = StepId;
        try
        {
            if (_module is null)
                _module = await JS.InvokeAsync<IJSObjectReference>("import", _life.Token,
                    "./_content/ZalvoTo.Shared/js/task-video-media.mjs?v=20260922-video-v1");
            var media = await MapStateService.ReadTaskVideoForPlaybackAsync(RootId, owner, _life.Token);
            // If StepId changed during the read, the stale media is not mounted. The re-render in
            // finally starts the newer step.
            if (_disposed || StepId != owner) { return; }
            await _module.InvokeVoidAsync("mount", _life.Token, _host, media.Base64, media.Mime);
        }
        catch (OperationCanceledException) { return; }
        catch
        {
            // Any other failure shows a message, unless the component was disposed meanwhile.
            if (!_disposed)
                _error = "The saved video could not be verified or opened. No new generation was requested.";
        }
        finally
        {
            _loading = false;
            // Re-renders to drop the loading status and to let a changed StepId start its load.
            if (!_disposed) { await InvokeAsync(StateHasChanged); }
        }
    }

    /// <summary>Cancel the guarded media load and release the element's URL/effects.</summary>
    public async ValueTask DisposeAsync()
    {
        // Cancelling _life aborts a pending import, read or mount that was given its token.
        _disposed = true;
        _life.Cancel();
        if (_module is not null)
        {
            try { await _module.InvokeVoidAsync("release", _host); }
            catch { /* ignored on disconnection */ }
            await _module.DisposeAsync();
        }
        _life.Dispose();
    }
}
