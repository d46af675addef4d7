/*
 * Blazor panel that turns typed feedback into a revision preview, applies that preview, and reads
 * earlier text versions, all through MindMapStateService. Items a preview affects are reported to
 * the parent through OnImpactChanged, tagged with this panel's owner id, and cleared with an empty
 * list when the preview goes away. The three busy flags together block overlapping operations.
 * Disposal cancels pending preview and read calls and clears the highlight.
 */
using ZalvoTo.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace ZalvoTo.Shared.Components;

public partial class TaskOutputRevisionPanel : ComponentBase, IAsyncDisposable
{    [Inject] private MindMapStateService MapStateService { get; set; } = null!;
    [Parameter] public Guid RootId { get; set; }
    [Parameter] public string ArtifactId { get; set; } = "";
    [Parameter] public EventCallback<TaskRevisionHighlight> OnImpactChanged { get; set; }

    /// <summary>
    /// Unique per panel instance, so the parent can tell this panel's highlight apart from other
    /// panels' highlights.
    /// </summary>
    private readonly string _highlightOwner = Guid.NewGuid().ToString("N");
    private readonly CancellationTokenSource _life = new();
    private string _feedback = "";
    private TaskOutputRevisionPreview? _preview;
    private string? _previous;
    private string _error = "", _notice = "";
    private bool _preparing, _applying, _reading, _disposed;
    /// <summary>
    /// One busy state covers all three operations, so a click while any of them runs is ignored.
    /// </summary>
    private bool _working => _preparing || _applying || _reading;
    private IReadOnlyList<TaskOutputVersion> Versions => MapStateService.GetTaskOutputVersions(RootId, ArtifactId);

    private Task FeedbackChanged(ChangeEventArgs e)
    {
        _feedback = e.Value?.ToString() ?? "";
        _error = "";
        // The preview was built from the old feedback text, so any edit discards it and its
        // highlight.
        return ClearPreviewAsync();
    }
    private Task ShowImpactAsync(IReadOnlyList<string> ids)
        => OnImpactChanged.InvokeAsync(new TaskRevisionHighlight(RootId, _highlightOwner, ids));
    private async Task ClearPreviewAsync()
    {
        _preview = null;
        await ShowImpactAsync([]);
    }

    private async Task PreviewAsync()
    {
        if (_working) return;
        _preparing = true; _error = ""; _notice = "";
        try
        {
            var preview = await MapStateService.PrepareTaskOutputRevisionAsync(RootId, ArtifactId, _feedback, _life.Token);
            if (_disposed) return;
            _preview = preview;
            // SceneIds is used when present; otherwise the affected ids are sent as hyphenated "D"
            // strings.
            await ShowImpactAsync(preview.SceneIds ?? preview.Affected.Select(s => s.Id.ToString("D")).ToArray());
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { if (!_disposed) _error = ProductionSpacePolicy.Clip(e.Message, 300); }
        finally { _preparing = false; }
    }

    private async Task ApplyAsync()
    {
        if (_working || _preview is null) return;
        // Keeps the preview being applied, so its token is the one used even if _preview changes
        // during the awaits.
        var plan = _preview;
        _applying = true; _error = "";
        try
        {
            await ShowImpactAsync([]);
            // Uses CancellationToken.None rather than _life.Token, so disposing the panel does not
            // cancel an apply already underway.
            var applied = await MapStateService.ApplyTaskOutputRevisionAsync(plan.Token, CancellationToken.None);
            if (_disposed) return;
            // False means this preview's token had already been consumed.
            _notice = applied
                ? "Document updated. Previous versions are kept; check the workflow for any remaining review."
                : "That preview was already used. No second request was started.";
            _preview = null;
        }
        catch (OperationCanceledException)
        {
            if (!_disposed) _notice = "Stopped. Saved results remain; no automatic revision replay is started.";
        }
        catch (Exception e) { if (!_disposed) { _error = ProductionSpacePolicy.Clip(e.Message, 300); _preview = null; } }
        finally { _applying = false; }
    }

    private async Task PreviousAsync(Guid change)
    {
        if (_working) return;
        _reading = true; _error = "";
        try { var value = await MapStateService.ReadTaskOutputPreviousAsync(RootId, ArtifactId, change, _life.Token); if (!_disposed) _previous = value; }
        catch (OperationCanceledException) { }
        catch (Exception e) { if (!_disposed) _error = ProductionSpacePolicy.Clip(e.Message, 250); }
        finally { _reading = false; }
    }

    public async ValueTask DisposeAsync()
    {
        // _disposed is set first so that calls resuming after their await skip state updates.
        _disposed = true; _life.Cancel();
        // Errors from the parent callback are swallowed so the token source is still disposed.
        try { await ShowImpactAsync([]); } catch { }
        _life.Dispose();
    }
}
