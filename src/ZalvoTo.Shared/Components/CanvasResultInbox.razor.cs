/*
 * Shows a modal dialog with the detail of one canvas node notice and keeps the per-node notice
 * overlays on the page in step with the map state. Map change events set a dirty flag and start a
 * single refresh loop. Each pass reads a notice snapshot, closes the dialog when the board, epoch
 * or settled state moves or the shown notice disappears, and publishes the snapshot to a
 * JavaScript node-notices module. A click on a node calls OpenNodeNotice from script, which loads
 * the detail and sets _show. The next render then asks the dialog module to sync its open state
 * and, once that succeeds, marks the notice read through the node module.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZalvoTo.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace ZalvoTo.Shared.Components;

/// <summary>Root-canvas node notice overlays plus clear-confirmed result detail.</summary>
public class CanvasResultInbox : ComponentBase, IAsyncDisposable
{
    [Parameter] public EventCallback<Guid> OnTaskSelected { get; set; }
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private AppLanguageService Language { get; set; } = null!;
    [Inject] private MindMapStateService Map { get; set; } = null!;

    /// <summary>
    /// Cancelled in DisposeAsync so that a refresh loop waiting in its delay ends at once.
    /// </summary>
    private readonly CancellationTokenSource _life = new();
    /// <summary>
    /// The latest snapshot read. Its BoardId and Epoch are the owner used to re-check the shown
    /// notice before it is acknowledged or its Task is opened.
    /// </summary>
    private ZalvoTo.Shared.Services.CanvasNodeNotices? _snapshot;
    private ZalvoTo.Shared.Services.CanvasNodeNoticeDetail? _detail;
    private IJSObjectReference? _modal;
    private IJSObjectReference? _nodes;
    private DotNetObjectReference<CanvasResultInbox>? _self;
    private ElementReference _dialog;
    /// <summary>
    /// Handle returned by the node module's mount. While it is empty, publish and unmount are
    /// skipped.
    /// </summary>
    private string _id = "";
    private string _error = "";
    /// <summary>
    /// Id of the notice already acknowledged while the dialog is open, so later renders don't
    /// acknowledge it again. Close clears it, so reopening the notice acknowledges it afresh.
    /// </summary>
    private string _acknowledged = "";
    /// <summary>
    /// _dirty is set by every change event, _refreshing is true while one refresh loop runs, and
    /// _show is the open state handed to the dialog module.
    /// </summary>
    private bool _disposed, _dirty, _refreshing, _show;

    /// <summary>
    /// Emitted after the dialog. It colours any element carrying data-canvas-node-notice by kind.
    /// Unread ones get a breathing ring and a "!" badge, and the animation stops under reduced
    /// motion.
    /// </summary>
    private const string NoticeStyles =
        "<style>\n[data-canvas-node-notice]{position:relative}\n" +
        "[data-canvas-node-notice=result]{--canvas-notice-color:#82cfb0}\n" +
        "[data-canvas-node-notice=question]{--canvas-notice-color:#efca7f}\n" +
        "[data-canvas-node-notice=attention]{--canvas-notice-color:#eb998a}\n" +
        "[data-canvas-node-notice][data-canvas-node-notice-unread=true]::after{\n" +
        "    content:\"\";position:absolute;inset:-12px;border:3px solid var(--canvas-notice-color);border-radius:20px;\n" +
        "    pointer-events:none;z-index:22;animation:canvas-node-notice-breathe 2.2s ease-in-out infinite!important;\n" +
        "    box-shadow:0 0 28px color-mix(in srgb,var(--canvas-notice-color) 48%,transparent)}\n" +
        "[data-canvas-node-notice][data-canvas-node-notice-unread=true]::before{\n" +
        "    content:\"!\";position:absolute;right:-16px;top:-16px;width:24px;height:24px;line-height:24px;text-align:center;\n" +
        "    border-radius:50%;background:var(--canvas-notice-color);color:#203038;font:700 18px/24px system-ui;z-index:23;pointer-events:none}\n" +
        "@keyframes canvas-node-notice-breathe{0%,100%{opacity:.4}50%{opacity:1}}\n" +
        "@media(prefers-reduced-motion:reduce){[data-canvas-node-notice][data-canvas-node-notice-unread=true]::after{animation:none!important;opacity:.8}}\n" +
        "</style>";

    /// <summary>
    /// Uses the Korean text when the current language code starts with "ko" in any case (for
    /// example "ko-KR"), and English otherwise.
    /// </summary>
    private string T(string en, string ko) =>
        Language.CurrentCode.StartsWith("ko", StringComparison.OrdinalIgnoreCase) ? ko : en;

    /// <summary>
    /// Any kind other than result or question falls to the attention caption. That includes null
    /// when no detail is loaded.
    /// </summary>
    private string Caption(string kind) => kind switch
    {
        "result" => T("New result", "새 결과"),
        "question" => T("Your decision is needed", "형님의 확인이 필요해요"),
        _ => T("Needs attention", "확인할 내용이 있어요")
    };

    /// <summary>
    /// The dialog element is rendered on every pass, even with no detail. Whether it is open is set
    /// only by the script's syncDialog, not by the render tree.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "dialog");
        builder.AddAttribute(1, "class", "canvas-result-dialog");
        builder.AddAttribute(2, "data-canvas-result-dialog", "true");
        builder.AddAttribute(3, "aria-labelledby", "canvas-result-dialog-title");
        builder.AddAttribute(4, "data-disable-mindcanvas-hotkeys", "true");
        // Stops pointer, click, key and wheel events inside the dialog from reaching the canvas
        // behind it.
        builder.AddEventStopPropagationAttribute(5, "onpointerdown", true);
        builder.AddEventStopPropagationAttribute(6, "onclick", true);
        builder.AddEventStopPropagationAttribute(7, "onkeydown", true);
        builder.AddEventStopPropagationAttribute(8, "onwheel", true);
        // The captured reference is what syncDialog and disposeDialog receive.
        builder.AddElementReferenceCapture(9, value => _dialog = value);

        builder.OpenElement(10, "header");
        builder.OpenElement(11, "div");
        builder.OpenElement(12, "small");
        builder.AddContent(13, Caption(_detail?.Notice.Kind!));
        builder.CloseElement();
        builder.OpenElement(14, "h2");
        builder.AddAttribute(15, "id", "canvas-result-dialog-title");
        builder.AddContent(16, _detail?.Notice.Title);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(17, "button");
        builder.AddAttribute(18, "type", "button");
        builder.AddAttribute(19, "data-result-dialog-close", "true");
        builder.AddAttribute(20, "aria-label", T("Close notice", "알림 닫기"));
        builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddMarkupContent(22, "×");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(23, "p");
        builder.AddAttribute(24, "class", "result-inbox-continuing");
        builder.AddContent(25, T("Other work keeps running. Reading is not an approval or a retry.",
            "읽는 동안에도 다른 업무는 계속됩니다. 열어보는 것은 승인이나 재실행이 아닙니다."));
        builder.CloseElement();

        // The body and footer exist only while a notice is loaded. The header and the reassurance
        // line stay in place so the dialog keeps a title.
        if (_detail is not null)
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "result-inbox-detail");
            builder.AddAttribute(28, "data-result-detail", _detail.Notice.Id);
            builder.AddAttribute(29, "data-notice-kind", _detail.Notice.Kind);
            builder.OpenComponent<TaskMarkdownView>(30);
            builder.AddComponentParameter(31, "Text", _detail.Text);
            builder.CloseComponent();
            // Set on the detail when its text was cut short. The user is sent to the original Task
            // for the rest.
            if (_detail.Truncated)
            {
                builder.OpenElement(32, "p");
                builder.AddAttribute(33, "role", "status");
                builder.AddContent(34, T("Showing part of a long record. Open the original Task for the rest.",
                    "긴 기록의 일부를 표시합니다. 나머지는 원래 업무에서 확인하세요."));
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(35, "footer");
            builder.OpenElement(36, "button");
            builder.AddAttribute(37, "data-result-open-task", "true");
            builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenTask));
            builder.AddContent(39, T("Open original Task", "원래 업무 보기"));
            builder.CloseElement();
            builder.OpenElement(40, "button");
            builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.AddContent(42, T("Back to business", "사업 화면으로"));
            builder.CloseElement();
            builder.CloseElement();
        }

        // Rendered apart from the detail block, so a script or refresh failure still shows when no
        // notice is loaded.
        if (_error.Length > 0)
        {
            builder.OpenElement(43, "p");
            builder.AddAttribute(44, "role", "status");
            builder.AddContent(45, _error);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(46, NoticeStyles);
    }
    protected override void OnInitialized()
    {
        // Both events go to Changed, which folds them into one refresh loop. DisposeAsync removes
        // both handlers.
        Map.OnChange += Changed;
        Map.CanvasTaskRunsChanged += Changed;
    }

    protected override async Task OnAfterRenderAsync(bool first)
    {
        if (_disposed) { return; }
        try
        {
            // On the first render both modules are imported. _disposed is checked again after each
            // await, so a module that arrives after disposal is released at once.
            if (first)
            {
                _modal = await JS.InvokeAsync<IJSObjectReference>(
                    "import", "./_content/ZalvoTo.Shared/js/canvas-result-inbox.mjs");
                if (_disposed) { await _modal.DisposeAsync(); return; }
                _nodes = await JS.InvokeAsync<IJSObjectReference>(
                    "import", "./_content/ZalvoTo.Shared/js/canvas-node-notices.mjs");
                if (_disposed) { await _nodes.DisposeAsync(); return; }
                _self = DotNetObjectReference.Create(this);
                _id = await _nodes.InvokeAsync<string>("mount", _self);
                // Publishing is skipped while _id is empty, so a refresh is forced here to send
                // the first snapshot now that the node module is mounted.
                Changed();
            }
            // syncDialog runs on every render with the current _show. Acknowledging happens only
            // when it returns true and a loaded notice has not been acknowledged yet.
            if (_modal is not null &&
                await _modal.InvokeAsync<bool>("syncDialog", _dialog, _self, _show) &&
                _show && _detail is not null && _snapshot is not null &&
                _nodes is not null && _acknowledged != _detail.Notice.Id)
            {
                var shown = _detail.Notice;
                var owner = _snapshot;
                // Re-reads the notice under the snapshot's board and epoch. If it is gone, the
                // dialog closes and re-renders instead of marking a vanished notice as read.
                if (Map.ReadCanvasNodeNotice(owner.BoardId, owner.Epoch, shown.RootId, shown.Id) is null)
                {
                    Close();
                    StateHasChanged();
                    return;
                }
                // Set before the await so an overlapping render can't acknowledge the same notice
                // twice. It stays set even if saving fails, so the failure is not retried on every
                // render.
                _acknowledged = shown.Id;
                // When the script reports the mark was not saved, the dialog stays open with a
                // status message.
                if (!await _nodes.InvokeAsync<bool>("acknowledge", _id, owner.BoardId,
                    owner.Epoch, shown.RootId, shown.Id))
                {
                    _error = T("Viewed for this session; the read mark could not be saved.",
                        "이번에는 확인했지만 읽음 표시를 저장하지 못했습니다.");
                    StateHasChanged();
                }
            }
        }
        catch (JSException) { _error = T("The notice window could not open. The original work is unchanged.", "알림 창을 열지 못했습니다. 원래 업무와 결과는 그대로입니다."); }
    }

    /// <summary>
    /// If a loop is already running, only _dirty is set and that loop runs one more pass. Otherwise
    /// Refresh is started on the renderer's dispatcher without being awaited.
    /// </summary>
    private void Changed()
    {
        if (_disposed) { return; }
        _dirty = true;
        if (_refreshing) { return; }
        _refreshing = true;
        _ = InvokeAsync(Refresh);
    }

    private async Task Refresh()
    {
        try
        {
            // _dirty is cleared at the start of each pass, so events during the pass force another
            // one. Example: three events within one pass cause exactly one further pass after the
            // 200 ms delay.
            while (_dirty && !_disposed)
            {
                _dirty = false;
                var snapshot = Map.ReadCanvasNodeNotices();
                // A change of board or epoch, or an unsettled snapshot, closes the dialog. On the
                // first pass _snapshot is null, so the comparison fails and Close runs with
                // nothing open.
                if (!snapshot.Settled ||
                    _snapshot?.BoardId != snapshot.BoardId || _snapshot?.Epoch != snapshot.Epoch)
                { Close(); }
                _snapshot = snapshot;
                // The shown notice can vanish while the board and epoch stay the same, so it is
                // re-read separately.
                if (_detail is not null &&
                    Map.ReadCanvasNodeNotice(snapshot.BoardId, snapshot.Epoch,
                        _detail.Notice.RootId, _detail.Notice.Id) is null)
                { Close(); }
                StateHasChanged();
                if (_nodes is not null && _id.Length > 0)
                    await _nodes.InvokeVoidAsync("publish", _id, snapshot);
                // Spaces passes at least 200 ms apart while changes keep coming. _life cancels
                // this wait on disposal.
                await Task.Delay(200, _life.Token);
            }
        }
        catch (OperationCanceledException) when (_disposed) { }
        catch (JSException)
        {
            _error = T("Node notices are temporarily unavailable.", "노드 알림을 잠시 표시하지 못했습니다.");
        }
        finally
        {
            // Cleared in finally so a script error or cancellation doesn't stop later Changed
            // calls from starting a new loop.
            _refreshing = false;
        }
    }

    /// <summary>
    /// Called from the node-notices script when a node notice is clicked. The dialog state is left
    /// unchanged for a root id that is not a GUID, for a notice that no longer reads back, and for
    /// a board or epoch that doesn't match a settled snapshot. In the last case _snapshot is still
    /// replaced with the fresh read.
    /// </summary>
    [JSInvokable]
    public Task OpenNodeNotice(string boardId, long epoch, string rootId, string noticeId)
    {
        return InvokeAsync(() =>
        {
            if (_disposed || !Guid.TryParse(rootId, out var owner)) { return; }
            var detail = Map.ReadCanvasNodeNotice(boardId, epoch, owner, noticeId);
            if (detail is null) { return; } // stale/missing click changed nothing
            _snapshot = Map.ReadCanvasNodeNotices();
            if (!_snapshot.Settled || _snapshot.BoardId != boardId || _snapshot.Epoch != epoch)
                return;
            _detail = detail;
            _show = true;
            _error = "";
            StateHasChanged();
        });
    }

    /// <summary>
    /// Captures the owner snapshot and the notice before Close clears _detail. After closing, it
    /// re-validates the notice and passes its root id to the parent only if the notice still
    /// exists.
    /// </summary>
    private async Task OpenTask()
    {
        if (_snapshot is null || _detail is null) { return; }
        var owner = _snapshot;
        var item = _detail.Notice;
        Close();
        if (_modal is not null)
            await _modal.InvokeVoidAsync("syncDialog", _dialog, _self, false);
        if (!_disposed &&
            Map.ReadCanvasNodeNotice(owner.BoardId, owner.Epoch, item.RootId, item.Id) is not null)
            await OnTaskSelected.InvokeAsync(item.RootId);
    }

    /// <summary>
    /// Only resets state. Callers either render afterwards or sync the dialog themselves.
    /// </summary>
    private void Close()
    {
        _show = false;
        _detail = null;
        _error = "";
        _acknowledged = "";
    }

    /// <summary>
    /// Lets script clear the dialog state. After disposal it does nothing.
    /// </summary>
    [JSInvokable]
    public Task CloseResultInbox()
    {
        return _disposed ? Task.CompletedTask : InvokeAsync(() =>
        {
            Close();
            StateHasChanged();
        });
    }

    /// <summary>
    /// _disposed is set first so in-flight renders, refresh passes and script callbacks bail out.
    /// Script errors and disconnects are swallowed during teardown, because the script side may
    /// already be gone.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _disposed = true;
        Map.OnChange -= Changed;
        Map.CanvasTaskRunsChanged -= Changed;
        _life.Cancel();
        if (_nodes is not null)
        {
            try
            {
                if (_id.Length > 0) { await _nodes.InvokeVoidAsync("unmount", _id); }
                await _nodes.DisposeAsync();
            }
            catch (JSException) { }
            catch (JSDisconnectedException) { }
        }
        if (_modal is not null)
        {
            try
            {
                await _modal.InvokeVoidAsync("disposeDialog", _dialog);
                await _modal.DisposeAsync();
            }
            catch (JSException) { }
            catch (JSDisconnectedException) { }
        }
        _self?.Dispose();
        _life.Dispose();
    }
}
