/*
 * Drives the video step of a task: it picks a saved reference image, fetches its thumbnail, gets a
 * point quote, applies that quote, or recovers an existing server request. Every user action goes
 * through Act, which runs one action at a time and turns failures into a message in _error. Change
 * events from MindMapStateService trigger re-renders. Dispose marks the panel dead, unsubscribes
 * from those events and cancels _life, so later callbacks leave the panel's state alone.
 */
using Microsoft.AspNetCore.Components;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Components;

/// <summary>
/// Long-running video workflow. Saved references can become a price quote;
/// generation needs a separate approval.
/// </summary>
public partial class TaskVideoPanel : ComponentBase, IDisposable
{
    [Inject] MindMapStateService MapStateService { get; set; } = null!;
    [Parameter] public Guid RootId { get; set; }
    [Parameter] public Guid StepId { get; set; }
    /// <summary>
    /// Cancels thumbnail reads and quotes when the panel is disposed; apply and recover pass
    /// CancellationToken.None, so closing the view does not stop them.
    /// </summary>
    readonly CancellationTokenSource _life = new();
    string _image = ""; string _thumbnail = ""; string _error = "";
    TaskVideoPreview? _preview;
    bool _working;
    bool _disposed;
    string _activity = "";
    Guid _step;
    /// <summary>
    /// Bumped on every image selection and step change; a thumbnail read keeps its result only if
    /// no newer bump happened. For example, if A is selected (epoch 1), then B (epoch 2), and A's
    /// read finishes late, its result is dropped.
    /// </summary>
    int _imageEpoch;

    protected override void OnInitialized()
    {
        MapStateService.OnChange += Changed;
        MapStateService.CanvasTaskRunsChanged += Changed;
    }
    /// <summary>
    /// InvokeAsync moves rendering onto the component's dispatcher; _disposed is checked again
    /// inside because disposal can happen before the queued callback runs.
    /// </summary>
    void Changed() { if (!_disposed) _ = InvokeAsync(() => { if (!_disposed) StateHasChanged(); }); }
    protected override void OnParametersSet()
    {
        // A parameter update that keeps the same StepId leaves the chosen image and quote in
        // place; only a real step change clears them.
        if (_step == StepId) return;
        _step = StepId; _preview = null; _image = ""; _thumbnail = ""; _imageEpoch++;
    }
    async Task SelectImageAsync(ChangeEventArgs e)
    {
        // Clearing the preview first means a quote made for the earlier image can never be applied
        // to the new one.
        _image = e.Value?.ToString() ?? ""; _preview = null; _thumbnail = "";
        var epoch = ++_imageEpoch;
        if (_image.Length == 0) return;
        try
        {
            var thumbnail = await MapStateService.ReadTaskVideoReferenceAsync(
                RootId, StepId, _image, _life.Token);
            if (!_disposed && epoch == _imageEpoch) _thumbnail = thumbnail;
        }
        catch (Exception)
        {
            // The thumbnail stays empty after a failed check, so an unverified image shows no
            // thumbnail.
            if (!_disposed) _error = "This saved reference could not be verified. It will not be silently replaced.";
        }
    }
    async Task Act(string activity, Func<Task> action)
    {
        // A second action started while one is running returns at once and does nothing.
        if (_working) return;
        _working = true; _activity = activity; _error = "";
        try { await action(); }
        catch (OperationCanceledException)
        { if (!_disposed) _error = "Stopped or cancelled. The saved request is not automatically repeated."; }
        catch (CalsaVexException e)
        {
            if (!_disposed) _error = e.Code switch
            {
                "sign_in_required" => "Sign in to VelleLin to review a video quote. Your brief remains saved.",
                "insufficient_points" => "More points are needed. No new video was requested.",
                "reference_images_unavailable" => "The currently offered video model does not support this reference image. Nothing was generated.",
                _ => "VelleLin AI video is not ready or this quote is unavailable. Your brief and images are kept; no video was generated.",
            };
        }
        catch (Exception e)
        { if (!_disposed) _error = ProductionSpacePolicy.Clip(e.Message, 330); }
        finally { _working = false; }
    }
    Task QuoteAsync() => Act("Checking video availability and its fixed point quote…", async () =>
    {
        var preview = await MapStateService.PrepareTaskVideoAsync(RootId, StepId, _image, _life.Token);
        if (!_disposed) _preview = preview;
    });
    Task CreateAsync() => Act("Waiting for approval or video result. Closing this view does not repeat the request.", async () =>
    {
        // The preview is taken and cleared before applying, so its token is used once; a repeated
        // click finds null and applies nothing.
        var preview = _preview; _preview = null;
        if (preview is not null) await MapStateService.ApplyTaskVideoAsync(preview.Token, CancellationToken.None);
    });
    Task RecoverAsync() => Act("Checking the existing server request, without generating again…",
        () => MapStateService.RecoverTaskVideoAsync(RootId, StepId, CancellationToken.None));
    public void Dispose()
    {
        // _disposed is set first so callbacks already in flight stop touching state; the token
        // source is cancelled before it is disposed.
        _disposed = true; MapStateService.OnChange -= Changed;
        MapStateService.CanvasTaskRunsChanged -= Changed;
        _life.Cancel(); _life.Dispose();
    }
}
