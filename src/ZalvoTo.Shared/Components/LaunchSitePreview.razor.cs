/*
 * Code-behind for a Blazor component that previews a task's generated site and lets the user pick
 * a plain-text block, request a proposed rewording, compare before and after, apply or discard it,
 * resume an unfinished saved edit, or view saved versions. All data comes from MapStateService,
 * and two lazily imported JavaScript modules turn HTML plus an image map into the URL kept in
 * _html. The flags in _busy stop most actions from starting while another is running. A render
 * generation counter drops results from renders that a newer one has overtaken. Disposal cancels
 * the shared token, dismisses any open draft and tells the parent that editing ended.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Components;

public partial class LaunchSitePreview : IAsyncDisposable
{
    /// <summary>
    /// Cancels the service and JS calls made for this component when it is disposed. Apply and
    /// Resume pass CancellationToken.None instead, so disposal does not cut off a write that has
    /// started.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Identifies this component instance, together with RootId, in each TaskSiteEditorView sent to
    /// OnEditingChanged.
    /// </summary>
    private readonly Guid _viewId = Guid.NewGuid();
    private IJSObjectReference? _module;
    private IJSObjectReference? _selectionModule;
    private string _path = "";
    private string _error = "";
    private string _notice = "";
    private TaskSiteTextSnapshot? _snapshot;
    private TaskSiteTextDraft? _draft;
    private TaskSiteTextRecovery? _recovery;
    private TaskSitePreview? _current;
    private string _selected = "";
    private string _feedback = "";
    private string? _html;
    private bool _after = true;
    /// <summary>
    /// Raised by every RenderAsync call and by disposal; a render publishes its URL only if the
    /// counter has not moved since it began.
    /// </summary>
    private long _renderGeneration;
    private bool _editing, _generating, _applying, _reading, _disposed;

    [Inject] private MindMapStateService MapStateService { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Parameter] public Guid RootId { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public EventCallback<TaskSiteEditorView> OnEditingChanged { get; set; }

    /// <summary>
    /// _editing is not part of this, so the editor can be open while actions still run.
    /// </summary>
    private bool _busy => _generating || _applying || _reading;
    /// <summary>
    /// Null when there is no snapshot or when _selected is empty or matches no block key.
    /// </summary>
    private TaskSiteTextBlock? Selected => _snapshot?.Blocks.FirstOrDefault(b => b.Key == _selected);

    /// <summary>
    /// Runs through ActAsync, so a failed first load shows as _error instead of throwing out of
    /// initialization.
    /// </summary>
    protected override Task OnInitializedAsync() => ActAsync(LoadCurrentAsync);

    private async Task LoadCurrentAsync()
    {
        var preview = await MapStateService.GetTaskSitePreviewAsync(RootId, _lifetime.Token);
        // The component may have been disposed during the await; state is left untouched then.
        if (_disposed) return;
        _current = preview;
        await RenderAsync(preview.Html, preview.Images);
        _path = preview.EntryPath;
    }

    private async Task RenderAsync(string html, IReadOnlyDictionary<string, string> images,
        int start = -1, int length = 0)
    {
        // Example: choosing two blocks quickly starts generations 3 and 4; if 3's JS call returns
        // last, 3 no longer equals 4 and its URL is dropped.
        var generation = ++_renderGeneration;
        _module ??= await JS.InvokeAsync<IJSObjectReference>("import", _lifetime.Token,
            "./_content/ZalvoTo.Shared/js/launch-site-preview.mjs?v=20260920-mixed-v1");
        string url;
        // A start of -1, the default, renders the whole document; otherwise the selection module
        // highlights the range from start for length characters.
        if (start >= 0)
        {
            _selectionModule ??= await JS.InvokeAsync<IJSObjectReference>("import", _lifetime.Token,
                "./_content/ZalvoTo.Shared/js/site-text-preview.mjs?v=20260921-site-text-v1");
            url = await _selectionModule.InvokeAsync<string>("selectedTextPreview", _lifetime.Token,
                html, images, start, length);
        }
        else url = await _module.InvokeAsync<string>("previewDocument", _lifetime.Token, html, images);
        if (!_disposed && generation == _renderGeneration) _html = url;
    }

    private async Task ActAsync(Func<Task> action)
    {
        // Returns silently when another action runs, so a repeated click is ignored rather than
        // queued. Cancellation is swallowed, and other error messages are clipped to 300
        // characters.
        if (_busy || _disposed) return;
        _reading = true; _error = "";
        try { await action(); }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        { if (!_disposed) _error = ProductionSpacePolicy.Clip(ex.Message, 300); }
        finally { _reading = false; }
    }

    private async Task EditingAsync(bool value)
    {
        _editing = value;
        await OnEditingChanged.InvokeAsync(new TaskSiteEditorView(RootId, _viewId, value));
    }
    private Task OpenEditorAsync() => ActAsync(async () =>
    {
        await EditingAsync(true);
        // Any draft belongs to the previous snapshot, so it is dismissed before a fresh one is
        // loaded.
        ClearDraft();
        _recovery = null;
        _notice = "";
        var snapshot = await MapStateService.GetTaskSiteTextAsync(RootId, _lifetime.Token);
        if (_disposed) return;
        _snapshot = snapshot;
        _current = snapshot.Preview;
        _selected = "";
        await RenderAsync(snapshot.Preview.Html, snapshot.Preview.Images);
        if (snapshot.Blocks.Count == 0)
            _notice = "No supported plain-text blocks were found. This editor does not restructure complex HTML.";
    });

    private void ClearDraft()
    {
        // Releases the proposal held by the service under this token; with no draft, only the null
        // assignment runs.
        if (_draft is not null) MapStateService.DismissTaskSiteText(_draft.Token);
        _draft = null;
    }

    private async Task ChooseAsync(ChangeEventArgs args)
    {
        if (_busy) return;
        // A draft is tied to the block it was made for, so picking another block drops it.
        ClearDraft();
        _selected = args.Value?.ToString() ?? "";
        _error = "";
        _notice = "";
        await ActAsync(async () =>
        {
            if (_snapshot is not null && Selected is { } b)
                await RenderAsync(_snapshot.Preview.Html, _snapshot.Preview.Images, b.Start, b.Length);
        });
    }

    private async Task FeedbackChangedAsync(ChangeEventArgs e)
    {
        _feedback = e.Value?.ToString() ?? "";
        // A draft built from the old feedback no longer matches it, so it is dismissed and the
        // view returns to the original.
        if (_draft is not null)
        {
            ClearDraft();
            await CompareAsync(false);
        }
    }

    private async Task GenerateAsync()
    {
        if (_busy || Selected is null || _snapshot is null) return;
        ClearDraft();
        _generating = true; _error = ""; _notice = "";
        try
        {
            var draft = await MapStateService.ProposeTaskSiteTextAsync(
                RootId, _snapshot.SourceHash, _selected, _feedback, _lifetime.Token);
            // When disposal happened during the proposal, nothing else will dismiss the new draft,
            // so it is dismissed here.
            if (_disposed)
            {
                if (draft is not null) MapStateService.DismissTaskSiteText(draft.Token);
                return;
            }
            _draft = draft;
            // A null draft leaves _draft null and the site unchanged.
            if (draft is null) { _notice = "Proposal stopped; the original website remains unchanged."; return; }
            _after = true;
            // Widens the block by the change in document length to cover the rewritten text.
            // Example: a block of 40 characters, original HTML of 1000 and proposed of 1010 gives
            // a highlight of 50.
            await RenderAsync(draft.ProposedHtml, _snapshot.Preview.Images,
                draft.Block.Start, draft.Block.Length + draft.ProposedHtml.Length - _snapshot.Preview.Html.Length);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        { if (!_disposed) _error = ProductionSpacePolicy.Clip(ex.Message, 300); }
        finally { _generating = false; }
    }

    private async Task CompareAsync(bool after)
    {
        if (_snapshot is null) return;
        _after = after;
        try
        {
            // The after view is only possible with a draft; otherwise the original HTML is shown.
            // With no block, start is -1 and the whole page renders.
            var html = after && _draft is not null ? _draft.ProposedHtml : _snapshot.Preview.Html;
            var block = _draft?.Block ?? Selected;
            await RenderAsync(html, _snapshot.Preview.Images, block?.Start ?? -1,
                block is null ? 0 : block.Length + html.Length - _snapshot.Preview.Html.Length);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        { if (!_disposed) _error = ProductionSpacePolicy.Clip(ex.Message, 250); }
    }

    private async Task DiscardAsync()
    {
        ClearDraft();
        // The original view is re-rendered after the draft is dismissed.
        _notice = "Proposal discarded. The actual site was not changed.";
        await CompareAsync(false);
    }

    private async Task ApplyAsync()
    {
        if (_busy || _draft is null) return;
        // Held locally so later changes to _draft cannot change which token is applied.
        var draft = _draft;
        _applying = true; _error = "";
        try
        {
            var changed = await MapStateService.ApplyTaskSiteTextAsync(draft.Token, CancellationToken.None);
            if (_disposed) return;
            // Snapshot and selection are cleared because the page text changed; the current
            // preview is then reloaded.
            _draft = null; _snapshot = null; _selected = "";
            _notice = changed
                ? "Selected wording saved. Check the Task for actual validation results; all prior page versions are kept."
                : "This proposal was already used or the Task is busy. No duplicate edit was applied.";
            await LoadCurrentAsync();
        }
        catch (OperationCanceledException)
        {
            // After cancellation or an error the draft is dropped rather than kept for a retry,
            // since the write may already have happened.
            if (!_disposed)
            { _draft = null; _error = "Stopped. Review saved edit before continuing; do not generate the same change again."; }
        }
        catch (Exception ex)
        {
            if (!_disposed)
            { _draft = null; _error = ProductionSpacePolicy.Clip(ex.Message, 300); }
        }
        finally { _applying = false; }
    }

    /// <summary>
    /// Looks for an unfinished saved edit; a null result means there is none to resume.
    /// </summary>
    private Task RecoverPreviewAsync() => ActAsync(async () =>
    {
        await EditingAsync(true);
        ClearDraft();
        _snapshot = null;
        var recovery = await MapStateService.PrepareTaskSiteTextRecoveryAsync(RootId, _lifetime.Token);
        if (_disposed) return;
        _recovery = recovery;
        _notice = recovery is null
            ? "No unfinished saved site edit was found."
            : "No AI call or page write was made by this review.";
    });

    private async Task ResumeAsync()
    {
        // Uses _applying as its busy flag, like ApplyAsync, and consumes the recovery token only
        // once.
        if (_busy || _recovery is null) return;
        _applying = true; _error = "";
        try
        {
            var resumed = await MapStateService.ResumeTaskSiteTextAsync(_recovery.Token, CancellationToken.None);
            if (_disposed) return;
            _recovery = null;
            _notice = resumed
                ? "Saved edit resumed; check the workflow for validation results."
                : "Already used or Task busy. Nothing was repeated.";
            await LoadCurrentAsync();
        }
        catch (Exception ex)
        { if (!_disposed) _error = ProductionSpacePolicy.Clip(ex.Message, 300); }
        finally { _applying = false; }
    }

    /// <summary>
    /// Shows a saved before or after version. _current is not changed, while draft, snapshot and
    /// recovery are all cleared.
    /// </summary>
    private Task VersionAsync(Guid id, bool after) => ActAsync(async () =>
    {
        await EditingAsync(true);
        ClearDraft();
        _snapshot = null;
        _recovery = null;
        var version = await MapStateService.ReadTaskSiteTextVersionAsync(RootId, id, after, _lifetime.Token);
        if (_disposed) return;
        await RenderAsync(version.Html, version.Images);
        _path = version.EntryPath;
        _notice = $"Saved {(after ? "after" : "before")} version · read-only. This is not a fresh validation result.";
    });

    /// <summary>
    /// The current preview is reloaded before the parent is told editing ended.
    /// </summary>
    private Task CloseEditorAsync() => ActAsync(async () =>
    {
        ClearDraft(); _snapshot = null; _recovery = null; _notice = "";
        await LoadCurrentAsync();
        await EditingAsync(false);
    });

    public async ValueTask DisposeAsync()
    {
        // A second call does nothing. Raising the generation stops any render that is still
        // pending from publishing.
        if (_disposed) return;
        _disposed = true; _renderGeneration++;
        ClearDraft();
        _lifetime.Cancel();
        // Failures while notifying the parent or disposing the modules are swallowed, so disposal
        // always reaches the token dispose.
        try { await OnEditingChanged.InvokeAsync(new(RootId, _viewId, false)); }
        catch { }
        if (_module is not null) try { await _module.DisposeAsync(); } catch { }
        if (_selectionModule is not null) try { await _selectionModule.DisposeAsync(); } catch { }
        _lifetime.Dispose();
    }
}
