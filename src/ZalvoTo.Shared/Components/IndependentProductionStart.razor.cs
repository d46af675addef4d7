/*
 * Builds a preview of an independent production from the goal, image count and references, then
 * starts it only after the preview is approved. ReviewAsync runs on initialization and on every
 * image-count change, releasing any held preview before asking for a new one. StartAsync turns the
 * approved preview's token into a production id. Dispose cancels pending work and releases the
 * held preview.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using ZalvoTo.Shared.Services;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZalvoTo.Shared.Components;

public partial class IndependentProductionStart : ComponentBase, IDisposable
{
    [Inject] AppLanguageService Language { get; set; }
    [Inject] MindMapStateService Source { get; set; }
    [Parameter] public string Goal { get; set; } = "";
    [Parameter] public IReadOnlyList<Guid> References { get; set; } = Array.Empty<Guid>();
    [Parameter] public EventCallback<Guid> OnStarted { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    readonly CancellationTokenSource _life = new();
    IndependentProductionPreview _preview;
    int _images;
    string _error = "";
    bool _reading, _starting, _approved, _disposed;
    string Text(string en, string ko) => Language.CurrentCode.StartsWith("ko", StringComparison.OrdinalIgnoreCase) ? ko : en;
    protected override Task OnInitializedAsync() => ReviewAsync();
    async Task ChangeImagesAsync(ChangeEventArgs e)
    {
        // Unparsable input keeps the previous image count, but the preview is still rebuilt.
        if (int.TryParse(e.Value?.ToString(), out int value)) _images = value;
        await ReviewAsync();
    }
    async Task ReviewAsync()
    {
        // Changes arriving during a review or start are ignored rather than queued.
        if (_reading || _starting) return;
        _reading = true;
        _approved = false;
        _error = "";
        if (_preview is not null) Source.CancelIndependentProductionPreview(_preview.Token);
        _preview = null;
        try
        {
            IndependentProductionPreview fresh = await Source.PrepareIndependentProductionAsync(Goal, _images, References, _life.Token);
            // Disposal may happen during the await, while _preview is still null, so Dispose never
            // saw this preview and it must be released here.
            if (_disposed) Source.CancelIndependentProductionPreview(fresh.Token);
            else _preview = fresh;
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { _error = ProductionSpacePolicy.Clip(exception.Message, 700); }
        finally { _reading = false; }
    }
    async Task StartAsync()
    {
        if (!_approved || _preview is null || _starting) return;
        _starting = true;
        _error = "";
        try
        {
            // The start uses CancellationToken.None, so closing the component does not abort a
            // start already under way.
            Guid id = await Source.StartReviewedIndependentProductionAsync(_preview.Token, CancellationToken.None);
            if (!_disposed) await OnStarted.InvokeAsync(id);
        }
        catch (Exception exception)
        {
            _error = ProductionSpacePolicy.Clip(exception.Message, 700);
            // After a failed start, StartAsync stays blocked until a new review succeeds.
            _preview = null;
            _approved = false;
        }
        finally { _starting = false; }
    }
    public void Dispose()
    {
        _disposed = true;
        _life.Cancel();
        _life.Dispose();
        if (_preview is not null) Source.CancelIndependentProductionPreview(_preview.Token);
    }
}
