/*
 * Shows and drives a canvas image batch held by the injected state service. Refresh finds the
 * batch root, either the explicit TaskRootId or one resolved from ReferenceIds, then reloads the
 * batch and its busy flag. It runs when parameters change, when either service event fires, and
 * after every action. Act sends an action together with the revision it last saw. Handlers
 * subscribed in OnInitialized are removed in Dispose.
 */
using ZalvoTo.Shared.Services;
using Microsoft.AspNetCore.Components;

namespace ZalvoTo.Shared.Components;

public partial class CanvasImageBatchPanel : ComponentBase, IDisposable
{
    [Inject] private MindMapStateService MapStateService { get; set; } = null!;
    [Parameter] public IReadOnlyList<Guid>? ReferenceIds { get; set; }
    [Parameter] public Guid TaskRootId { get; set; }
    [Parameter] public string SelectedStepId { get; set; } = "";
    [Parameter] public EventCallback OnClose { get; set; }
    private Guid _rootId; private CanvasImageBatch? _state; private bool _busy, _acting, _collapsed, _disposed;
    private string? _error; private string _planFeedback = "";
    private readonly Dictionary<string, string> _itemFeedback = new();

    protected override void OnInitialized() { MapStateService.OnChange += Changed; MapStateService.CanvasTaskRunsChanged += Changed; }
    protected override void OnParametersSet() => Refresh();
    private string Feedback(string key) => _itemFeedback.GetValueOrDefault(key) ?? "";
    private static string Label(string value) => value.Replace('-', ' ');
    private void Refresh() {
        var root = TaskRootId != Guid.Empty ? TaskRootId : MapStateService.ResolveCanvasImageBatchRoot(ReferenceIds);
        // Moving to a different root clears the error, feedback and collapse state so none of it
        // carries over to the new batch.
        if (root != _rootId) { _collapsed = false; _error = null; _itemFeedback.Clear(); _planFeedback = ""; }
        _rootId = root; _state = root == Guid.Empty ? null : MapStateService.GetCanvasImageBatch(root);
        _busy = root != Guid.Empty && MapStateService.IsCanvasImageBatchBusy(root);
    }
    /// <summary>
    /// InvokeAsync moves the service callback onto the renderer's context, and the _disposed check
    /// skips this work once the panel is torn down.
    /// </summary>
    private void Changed() { if (!_disposed) _ = InvokeAsync(() => { Refresh(); StateHasChanged(); }); }
    private async Task Act(string action, string key = "", string feedback = "") {
        // Ignores the call while an action is already running or the service reports the batch
        // busy, which prevents duplicate submissions.
        if (_state is null || _acting || _busy) return;
        var root = _rootId; var revision = _state.Revision;
        _acting = true; _error = null;
        try {
            // A false result sets the generic message only when the batch has no Error of its own.
            if (!await MapStateService.RunCanvasImageBatchActionAsync(root, revision, action, key, feedback))
                if (string.IsNullOrWhiteSpace(MapStateService.GetCanvasImageBatch(root)?.Error)) _error = "Action paused or the list changed. Review the current status before continuing.";
        } catch (OperationCanceledException) { _error = "Stopped. Completed images remain saved."; }
        catch (Exception ex) { _error = ex.Message; }
        finally { _acting = false; Refresh(); }
    }
    public void Dispose() { _disposed = true; MapStateService.OnChange -= Changed; MapStateService.CanvasTaskRunsChanged -= Changed; }
}
