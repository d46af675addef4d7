/*
 * A Blazor dialog that edits one piece of Canvas information, previews it against a review's
 * required fields, and then hands it on to continue a task. It subscribes to the map service's
 * open and change events. An open event first returns to the canvas, then loads the selected
 * document, its values, its sources and the review's required fields. Edits drop the preview; Save
 * writes through the service and rebuilds the preview, and Continue needs a preview token. After
 * each render a JavaScript module syncs the dialog's open state, and it can call back into
 * CloseResultInbox.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Components;

public partial class CanvasInformationWorkspace : ComponentBase, IAsyncDisposable
{
    private ElementReference _dialog;
    private IJSObjectReference? _module;
    private DotNetObjectReference<CanvasInformationWorkspace>? _self;
    private CanvasWorkspaceSource[] _available = [];
    private readonly HashSet<Guid> _selectedSources = [];
    private readonly List<CanvasInformationValue> _values = [];
    private string _topic = "", _summary = "", _newLabel = "", _error = "", _status = "";
    private bool _reuse = true;

    private CanvasInformationSelection? _selection;
    private CanvasInformationView? _view;
    private CanvasInformationPreview? _preview;
    private Guid _reviewId;
    private bool _disposed, _busy;

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private AppLanguageService Language { get; set; } = default!;
    [Inject] private MindMapStateService Map { get; set; } = default!;

    [Parameter] public EventCallback OnReturnCanvas { get; set; }

    /// <summary>
    /// Chooses the Korean text when the language code starts with "ko" (ordinal match, so "ko-KR"
    /// counts but "KO" does not); otherwise it uses the English text.
    /// </summary>
    private string T(string en, string ko) => Language.CurrentCode.StartsWith("ko", StringComparison.Ordinal) ? ko : en;

    protected override void OnInitialized()
    {
        Map.CanvasInformationOpened += Opened;
        Map.OnChange += Changed;
    }

    private void Opened()
    {
        if (_disposed) return;
        // The event may fire outside the renderer's context, so the work is marshalled with
        // InvokeAsync; the returned task is discarded, so the event handler does not wait for the
        // load.
        _ = InvokeAsync(async () =>
        {
            await OnReturnCanvas.InvokeAsync();
            // The component can be disposed while OnReturnCanvas is awaited, so the flag is
            // checked again.
            if (_disposed)
            {
                return;
            }
            var selection = Map.InformationSelection;
            // A selection the service no longer reports as current is ignored, and the earlier
            // form state is left untouched.
            if (selection is null || !Map.IsInformationSelectionCurrent(selection))
            {
                return;
            }
            _selection = selection;
            _error = _status = "";
            _preview = null;
            _view = null;
            _values.Clear();
            _selectedSources.Clear();
            _newLabel = "";
            try
            {
                // An empty InformationId leaves the form reset with no view to edit.
                if (selection.InformationId != Guid.Empty)
                {
                    Load(selection.InformationId, selection.ReviewId);
                }
            }
            catch (Exception ex)
            {
                _error = TaskFailureAlertPolicy.SafeDetail(ex.Message);
            }
            StateHasChanged();
        });
    }
    private void Load(Guid id, Guid review)
    {
        _view = Map.ReadCanvasInformation(id);
        _summary = _view.Document.Summary;
        // Unconfirmed documents default to reuse; once a document is confirmed, its stored flag is
        // kept.
        _reuse = !_view.Document.Confirmed || _view.Document.ReuseInCanvas;
        _values.Clear();
        _values.AddRange(_view.Document.Values);
        // The document being edited is left out of its own source choices.
        _available = Map.ReadCanvasInformationSources().Where(s => s.Id != id).ToArray();
        _selectedSources.Clear();
        foreach (var source in _view.Document.Sources) _selectedSources.Add(source.Id);
        _reviewId = review;
        IncludeRequiredFields();
        RefreshPreview();
    }

    private void IncludeRequiredFields()
    {
        var need = Map.ReadCanvasInformationNeed(_reviewId);
        // A null need adds nothing. Each required label gets an empty value unless a value with
        // that label already exists, ignoring case. Values added for an earlier review stay in the
        // list.
        foreach (var label in need?.Fields ?? [])
            if (!_values.Any(v => string.Equals(v.Label, label, StringComparison.OrdinalIgnoreCase)))
                _values.Add(new(label, "", "", true));
    }

    private void SelectReview(Guid id)
    {
        _reviewId = id;
        IncludeRequiredFields();
        _preview = null;
        RefreshPreview();
    }

    private void Changed()
    {
        if (_disposed) return;
        _ = InvokeAsync(() =>
        {
            // When another change makes the selection stale, the view is cleared, and the next
            // render tells the JavaScript dialog to close.
            if (_selection is not null && !Map.IsInformationSelectionCurrent(_selection))
            {
                _selection = null;
                _view = null;
                _preview = null;
                StateHasChanged();
            }
        });
    }

    /// <summary>
    /// An edit drops the preview, so Continue stays blocked until Save rebuilds it from the stored
    /// values.
    /// </summary>
    private void Change(int index, CanvasInformationValue value) { _values[index] = value; _preview = null; }
    private void SelectSource(Guid id, bool selected)
    {
        if (selected) _selectedSources.Add(id);
        else _selectedSources.Remove(id);
        _preview = null;
    }

    private void AddField()
    {
        var label = _newLabel.Trim();
        // Blank labels, labels matching an existing value ignoring case, and any label past 32
        // fields are rejected, and the typed label is kept.
        if (label.Length > 0 && _values.Count < 32 && !_values.Any(v => string.Equals(v.Label, label, StringComparison.OrdinalIgnoreCase)))
        {
            _values.Add(new(label, "", "", true));
            _newLabel = ""; _preview = null;
        }
    }

    private void Create()
    {
        try { Map.CreateCanvasInformationRecord(_topic); _topic = ""; }
        catch (Exception ex) { _error = TaskFailureAlertPolicy.SafeDetail(ex.Message); }
    }

    private void Save()
    {
        if (_selection is null || _view is null || _busy) return;
        try
        {
            // The revision from the last read goes to the service, and the returned view replaces
            // the old one; the spreads pass new array copies rather than the live collections.
            _view = Map.SaveCanvasInformation(_selection, _view.Revision, _summary, [.. _values], [.. _selectedSources], _reuse);
            _error = "";
            _status = T("Saved on Canvas. Other tasks can reuse this information.", "Canvas에 저장했습니다. 다른 업무에서도 같은 정보를 재사용할 수 있습니다.");
            RefreshPreview();
        }
        catch (Exception ex) { _preview = null; _error = TaskFailureAlertPolicy.SafeDetail(ex.Message); }
    }

    private void RefreshPreview()
    {
        _preview = null;
        // A preview exists only for a confirmed document with a review chosen.
        if (_view is null || !_view.Document.Confirmed || _reviewId == Guid.Empty)
            return;
        try
        {
            _preview = Map.PreviewCanvasInformation(_reviewId, _view.Id);
        }
        catch (Exception ex) when (ex is InvalidOperationException or OperationCanceledException)
        {
            _status = TaskFailureAlertPolicy.SafeDetail(ex.Message);
        }
    }

    private async Task Continue()
    {
        if (_preview is null || _busy || _selection is null || !Map.IsInformationSelectionCurrent(_selection))
        {
            return;
        }
        // The token is read first because Close clears the preview.
        var token = _preview.Token;
        var taskName = _view?.Document.Topic ?? "Business information";
        var report = Map.CaptureTaskFailureReporter(taskName);
        // While busy, both Save and a second Continue return early.
        _busy = true;
        try
        {
            // The work starts before the dialog closes, so the dialog closes while the work runs;
            // its failure is still caught below.
            var work = Map.ContinueWithCanvasInformationAsync(token);
            await Close();
            await work;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Cancellation is silent, and other failures are shown and reported only while the
            // component is alive.
            if (!_disposed)
            {
                _error = TaskFailureAlertPolicy.SafeDetail(ex.Message);
                report(ex);
            }
        }
        finally { _busy = false; }
    }

    private Task Close() => InvokeAsync(() =>
    {
        if (_selection is not null)
        {
            Map.CloseCanvasInformation(_selection);
        }
        _selection = null;
        _view = null;
        _preview = null;
        StateHasChanged();
    });

    /// <summary>
    /// Called from JavaScript through the reference passed to syncDialog; after disposal it does
    /// nothing.
    /// </summary>
    [JSInvokable]
    public Task CloseResultInbox() => _disposed ? Task.CompletedTask : Close();

    protected override async Task OnAfterRenderAsync(bool first)
    {
        if (_disposed)
        {
            return;
        }
        // JavaScript failures are swallowed so a render is not broken by the dialog script.
        try
        {
            if (_module is null)
            {
                // The module is imported once; if disposal happened during the import, it is
                // released instead of stored.
                var module = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/ZalvoTo.Shared/js/canvas-result-inbox.mjs");
                if (_disposed)
                {
                    await module.DisposeAsync();
                    return;
                }
                _module = module;
            }
            _self ??= DotNetObjectReference.Create(this);
            await _module.InvokeVoidAsync("syncDialog", _dialog, _self, _selection is not null && Map.IsInformationSelectionCurrent(_selection));
        }
        catch (JSException) { }
    }

    public async ValueTask DisposeAsync()
    {
        // Set first so any pending event callbacks return early.
        _disposed = true;
        Map.CanvasInformationOpened -= Opened;
        Map.OnChange -= Changed;
        if (_module is not null)
        {
            try
            {
                await _module.InvokeVoidAsync("disposeDialog", _dialog);
                await _module.DisposeAsync();
            }
            catch (JSException) { }
        }
        _self?.Dispose();
    }
}
