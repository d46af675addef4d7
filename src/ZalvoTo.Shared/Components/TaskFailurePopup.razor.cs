/*
 * Shows one queued task-failure alert at a time in a modal dialog, built by hand from the queue's
 * current entry. Events from the mind-map service add alerts and prune them when the board
 * changes. Each alert is checked again against that service on the UI context before it is shown
 * or acted on. After every render, a JS module is imported once and then told through "sync" which
 * alert id is visible and whether the popup takes over the desktop theater. The module can call
 * Dismiss back through the DotNetObjectReference it receives. The _disposed flag is checked again
 * after each await, so callbacks that arrive after DisposeAsync do nothing.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Components;

/// <summary>
/// Root-level modal bridge for settled user-task failures. Presentational only: no task
/// lifecycle ownership is changed here.
/// </summary>
public class TaskFailurePopup : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Emitted as raw markup after the dialog on every render; every selector is scoped under the
    /// task-failure-popup class.
    /// </summary>
    private const string Style = "<style>\n.task-failure-popup{pointer-events:auto;margin:auto;inset:0;width:min(580px,calc(100vw - 40px));max-height:calc(100vh - 64px);box-sizing:border-box;overflow:auto;padding:24px;border:1px solid #526173;border-radius:14px;background:#202630;color:#edf2f8;box-shadow:0 24px 90px #0009;font:14px/1.65 system-ui}\n.task-failure-popup::backdrop{background:#0007}.task-failure-popup header{display:flex;justify-content:space-between;align-items:center;gap:16px}.task-failure-popup h2{font-size:20px;line-height:1.4;margin:0}.task-error-name{color:#bfc9d8;overflow-wrap:anywhere;font-size:12px;margin:12px 0}.task-error-cause{font-weight:650;font-size:16px}.task-error-next{color:#d1dae5}.task-failure-popup details{border-top:1px solid #526173;padding-top:14px;margin-top:18px}.task-failure-popup summary{cursor:pointer}.task-failure-popup pre{max-height:220px;overflow:auto;white-space:pre-wrap;overflow-wrap:anywhere;font:12px/1.6 ui-monospace,monospace;user-select:text}.task-failure-popup footer{display:flex;gap:8px;justify-content:flex-end;flex-wrap:wrap;margin-top:22px}.task-failure-popup button{border:1px solid #617085;border-radius:7px;padding:8px 13px;background:#2b3543;color:#f0f4fa;cursor:pointer;min-height:36px}.task-failure-popup button:focus-visible{outline:2px solid #dbeafe;outline-offset:3px}.task-failure-popup small{display:block;margin-top:8px}\n</style>";

    /// <summary>
    /// Owned only by this component; Current is the alert on display, and Add, KeepBoard and
    /// Dismiss decide what comes next.
    /// </summary>
    private readonly TaskFailureAlertQueue _alerts = new();
    private ElementReference _dialog;
    private IJSObjectReference? _module;
    private DotNetObjectReference<TaskFailurePopup>? _self;
    /// <summary>
    /// Empty means no status line is rendered; it is cleared whenever the displayed alert changes,
    /// so a copy result never appears under a different error.
    /// </summary>
    private string _copyNotice = "";
    [Parameter] public EventCallback<Guid> OnInspect { get; set; }
    [Inject] private AppLanguageService Language { get; set; } = default!;
    [Inject] private CalsaVexService Ai { get; set; } = default!;
    [Inject] private MindMapStateService Map { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    private bool _disposed;
    /// <summary>
    /// Any language code starting with "ko" in any case, for example "ko-KR", selects the Korean
    /// string in T.
    /// </summary>
    private bool Korean => Language.CurrentCode.StartsWith("ko", StringComparison.OrdinalIgnoreCase);
    private string T(string en, string ko) => Korean ? ko : en;
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The dialog element is rendered even when no alert is queued, so the element reference
        // captured below stays usable for the module's sync and dispose calls.
        builder.OpenElement(0, "dialog");
        builder.AddAttribute(1, "class", "task-failure-popup");
        builder.AddAttribute(2, "data-task-error-dialog", "true");
        builder.AddAttribute(3, "data-error-id", _alerts.Current?.Id);
        builder.AddAttribute(4, "role", "alertdialog");
        builder.AddAttribute(5, "aria-modal", "true");
        builder.AddAttribute(6, "aria-labelledby", "task-error-title");
        builder.AddAttribute(7, "aria-describedby", "task-error-cause");
        builder.AddAttribute(8, "data-disable-mindcanvas-hotkeys", "true");
        // Wheel and pointer-down events inside the dialog are kept from bubbling to its ancestors.
        builder.AddEventStopPropagationAttribute(9, "onwheel", true);
        builder.AddEventStopPropagationAttribute(10, "onpointerdown", true);
        builder.AddElementReferenceCapture(11, element => _dialog = element);
        var notice = _alerts.Current;
        if (notice is not null)
        {
            // An empty RootId marks a failure with no owning task: the heading says "Request" and
            // the View Task button is left out.
            var hasTask = notice.RootId != Guid.Empty;
            var explanation = TaskFailureAlertPolicy.Explain(notice.Detail, Korean, hasTask);

            builder.OpenElement(12, "header");
            builder.OpenElement(13, "h2");
            builder.AddAttribute(14, "id", "task-error-title");
            builder.AddContent(15, hasTask
                ? T("Task needs attention", "작업을 완료하지 못했습니다")
                : T("Request needs attention", "요청을 처리하지 못했습니다"));
            builder.CloseElement();
            builder.OpenElement(16, "button");
            builder.AddAttribute(17, "type", "button");
            builder.AddAttribute(18, "data-result-dialog-close", "true");
            builder.AddAttribute(19, "data-task-error-close", "true");
            builder.AddAttribute(20, "aria-label", T("Close error", "오류 알림 닫기"));
            // The lambda captures this render's notice, so a click that lands after the queue has
            // moved on carries a stale id, which Dismiss ignores.
            builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Dismiss(notice.Id.ToString())));
            builder.AddMarkupContent(22, "×");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(23, "p");
            builder.AddAttribute(24, "class", "task-error-name");
            builder.AddContent(25, notice.Title);
            builder.CloseElement();

            builder.OpenElement(26, "p");
            builder.AddAttribute(27, "id", "task-error-cause");
            builder.AddAttribute(28, "class", "task-error-cause");
            builder.AddContent(29, explanation.Cause);
            builder.CloseElement();

            builder.OpenElement(30, "p");
            builder.AddAttribute(31, "class", "task-error-next");
            builder.AddContent(32, explanation.NextStep);
            builder.CloseElement();

            builder.OpenElement(33, "details");
            builder.AddAttribute(34, "data-task-error-details", "true");
            builder.OpenElement(35, "summary");
            builder.AddContent(36, T("Error details", "자세한 오류 내용"));
            builder.CloseElement();
            builder.OpenElement(37, "pre");
            builder.AddContent(38, notice.Detail);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(39, "footer");
            builder.OpenElement(40, "button");
            builder.AddAttribute(41, "type", "button");
            builder.AddAttribute(42, "data-task-error-copy", "true");
            builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Copy(notice)));
            builder.AddContent(44, T("Copy error", "오류 복사"));
            builder.CloseElement();
            if (hasTask)
            {
                builder.OpenElement(45, "button");
                builder.AddAttribute(46, "type", "button");
                builder.AddAttribute(47, "data-task-error-inspect", "true");
                builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Inspect(notice)));
                builder.AddContent(49, T("View Task", "Task 확인"));
                builder.CloseElement();
            }
            builder.OpenElement(50, "button");
            builder.AddAttribute(51, "type", "button");
            builder.AddAttribute(52, "data-task-error-dismiss", "true");
            builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Dismiss(notice.Id.ToString())));
            builder.AddContent(54, T("Close", "닫기"));
            builder.CloseElement();
            builder.CloseElement();

            if (_copyNotice.Length > 0)
            {
                builder.OpenElement(55, "small");
                builder.AddAttribute(56, "role", "status");
                builder.AddContent(57, _copyNotice);
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.AddMarkupContent(58, Style);
    }
    protected override void OnInitialized()
    {
        // All three handlers are removed in DisposeAsync; they can fire from outside the renderer,
        // so each one marshals its work through InvokeAsync.
        Map.TaskFailureRaised += Received;
        Map.OnChange += BoardChanged;
        Ai.Changed += ApprovalChanged;
    }
    private void Received(TaskFailureAlert notice)
    {
        if (_disposed) return;
        // Fire-and-forget; the outer check avoids scheduling after disposal, and the inner one
        // covers disposal while the work item waits.
        _ = InvokeAsync(() =>
        {
            // The event is a non-owning transient. Revalidate it on the UI context and before any
            // render so an owner released immediately after emission never becomes a display one.
            if (!_disposed && Map.IsTaskFailureNoticeCurrent(notice) && _alerts.Add(notice, Map.CurrentBoardId))
                StateHasChanged();
        });
    }
    private void BoardChanged()
    {
        if (_disposed) return;
        _ = InvokeAsync(() =>
        {
            if (_disposed) return;
            // The id is compared before and after pruning, so a board change that leaves the same
            // alert on top neither rerenders nor clears the copy notice.
            var previous = _alerts.Current?.Id;
            // Receives the current board id and the service's currency check as a predicate.
            _alerts.KeepBoard(Map.CurrentBoardId, Map.IsTaskFailureNoticeCurrent);
            if (previous != _alerts.Current?.Id) { _copyNotice = ""; StateHasChanged(); }
        });
    }
    /// <summary>
    /// Only a rerender is needed, because the Ai service's Prompt feeds the desktop-theater flag
    /// computed after rendering.
    /// </summary>
    private void ApprovalChanged() { if (!_disposed) _ = InvokeAsync(StateHasChanged); }
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // JS failures are swallowed so a render never faults; the next render sends sync again.
        try
        {
            if (_disposed) return;
            if (_module is null)
            {
                var module = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/ZalvoTo.Shared/js/task-failure-popup.mjs");
                // If disposal happened during the import, the new module is released instead of
                // cached.
                if (_disposed) { await module.DisposeAsync(); return; }
                _module = module;
            }
            // Created once and passed on every sync, so the module holds a callback route to
            // Dismiss.
            _self ??= DotNetObjectReference.Create(this);
            var notice = _alerts.Current;
            // A visible popup takes over the desktop theater.
            var desktopTheater = notice is not null && Map.IsTaskFailureNoticeCurrent(notice) &&
                Ai.Prompt is null;
            // The flag is true only when an alert is shown, the service still treats it as
            // current, and no Ai prompt is open; for example, a current alert with an open prompt
            // sends false. An empty id string tells the module that nothing is shown.
            await _module.InvokeVoidAsync("sync", _dialog, _self, notice?.Id.ToString() ?? "", desktopTheater);
        }
        catch (JSException) { }
    }
    [JSInvokable]
    public Task Dismiss(string id) => InvokeAsync(async () =>
    {
        // Only the displayed alert can be dismissed. An id that is not a GUID, or one that no
        // longer matches Current, is ignored, so double clicks and late JS calls have no effect.
        if (_disposed || !Guid.TryParse(id, out var guid) || _alerts.Current?.Id != guid) return;
        try
        {
            // The module is synced with the theater flag off before the queue entry is removed; a
            // JS failure here does not stop the dismissal.
            if (_module is not null) await _module.InvokeVoidAsync("sync", _dialog, _self, id, false);
        }
        catch (JSException) { }
        // _disposed is checked again because the await may have spanned DisposeAsync.
        if (!_disposed && _alerts.Dismiss(guid))
        {
            _copyNotice = "";
            StateHasChanged();
        }
    });
    private async Task Inspect(TaskFailureAlert notice)
    {
        // Besides Dismiss's own id match, this also requires an owning task and a notice the
        // service still treats as current, so stale or taskless alerts open nothing.
        if (_disposed || notice.RootId == Guid.Empty || _alerts.Current?.Id != notice.Id ||
            !Map.IsTaskFailureNoticeCurrent(notice)) return;
        // The popup is dismissed first, then currency is checked again, because the service may
        // have released the owner during the await.
        await Dismiss(notice.Id.ToString());
        // The notice already carries its owner: this bridge only asks its host to present Task.
        if (!_disposed && Map.IsTaskFailureNoticeCurrent(notice)) await OnInspect.InvokeAsync(notice.RootId);
    }
    private async Task Copy(TaskFailureAlert notice)
    {
        // The module is required, since the clipboard write goes through its "copy" function.
        if (_disposed || _module is null || _alerts.Current?.Id != notice.Id ||
            !Map.IsTaskFailureNoticeCurrent(notice)) return;
        string result;
        try
        {
            await _module.InvokeVoidAsync("copy", notice.Detail);
            result = T("Error copied.", "오류 내용을 복사했습니다.");
        }
        catch (JSException) { result = T("Copy unavailable. Select the error details to copy them.", "자동 복사를 사용할 수 없습니다. 오류 내용을 선택해서 복사하세요."); }
        // The result is kept only if the same alert is still displayed and current. No explicit
        // StateHasChanged is needed, because the event callback rerenders this component when the
        // handler completes.
        if (!_disposed && _alerts.Current?.Id == notice.Id && Map.IsTaskFailureNoticeCurrent(notice))
            _copyNotice = result;
    }
    public async ValueTask DisposeAsync()
    {
        // Set first so that handlers and continuations already in flight return early.
        _disposed = true;
        Map.TaskFailureRaised -= Received;
        Map.OnChange -= BoardChanged;
        Ai.Changed -= ApprovalChanged;
        if (_module is not null)
        {
            try
            {
                // The module cleans up the dialog before its own reference is released; JS errors
                // are ignored, and _self is disposed either way.
                await _module.InvokeVoidAsync("dispose", _dialog);
                await _module.DisposeAsync();
            }
            catch (JSException) { }
        }
        _self?.Dispose();
    }
}
