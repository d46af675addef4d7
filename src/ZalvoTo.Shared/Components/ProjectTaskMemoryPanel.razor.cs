/*
 * Renders a collapsible panel for editing a project's stored goal, decisions and preferences, and
 * drives loading, saving and clearing through MindMapStateService. Opening the panel reloads an
 * editor object from the service. Its State seeds private draft fields that the textareas and
 * checkbox bind to, and Save sends those drafts back and replaces the editor with the one
 * returned. Every service call runs through ActAsync, which sets the shared _busy flag that
 * disables the controls and turns failures into the error line. The current editor's token goes to
 * CloseProjectMemoryEditor when the panel closes, reloads or is disposed, and an editor that
 * arrives after disposal is closed at once.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Components;

/// <summary>Local, review-first editor for durable project instructions.</summary>
public class ProjectTaskMemoryPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Injected service that opens, saves, clears and closes project memory editors; every data
    /// call in this component goes through it.
    /// </summary>
    [Inject]
    private MindMapStateService Map { get; set; } = default!;

    /// <summary>
    /// Supplies CurrentCode, which T reads on each render to choose the English or Korean string.
    /// </summary>
    [Inject]
    private AppLanguageService Language { get; set; } = default!;

    /// <summary>
    /// Cancelled only in Dispose, so its token tells in-flight service calls that the panel is
    /// gone.
    /// </summary>
    private readonly CancellationTokenSource _life = new();
    /// <summary>
    /// Current editor from the service. It is null while the panel is closed and before the first
    /// load finishes. Its State is the saved copy that ResetDraft copies into the draft fields.
    /// </summary>
    private ProjectMemoryEditor? _editor;
    /// <summary>
    /// Draft text bound to the goal textarea; it differs from the saved state until SaveAsync or
    /// ResetDraft runs.
    /// </summary>
    private string _goal = "";
    private string _decisions = "";
    private string _preferences = "";
    /// <summary>
    /// Success message from the last action; cleared whenever an action starts or the panel is
    /// toggled.
    /// </summary>
    private string _notice = "";
    private string _error = "";
    /// <summary>
    /// Whether the panel body is shown; flipped only by ToggleAsync.
    /// </summary>
    private bool _open;
    /// <summary>
    /// True while ActAsync runs an action. It disables every button and textarea, shows the status
    /// line, and makes ActAsync and ToggleAsync return early.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set first in Dispose, so code resuming after an await can see the component is gone and skip
    /// state changes.
    /// </summary>
    private bool _disposed;
    private bool _enabled;
    /// <summary>
    /// First step of the two-step clear. It shows the confirm button and must still be true when
    /// ClearAsync runs; ResetDraft sets it back to false.
    /// </summary>
    private bool _clear;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Sequence numbers are fixed per call site, not per rendered element, so the loop body
        // reuses its numbers on each pass; keep them unique and increasing when adding elements so
        // diffing can match old and new frames.
        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", "ptm-panel");
        __builder.AddAttribute(2, "data-project-memory-panel", "true");
        __builder.AddAttribute(3, "data-disable-mindcanvas-hotkeys", "true");
        // Key and wheel events stop at this section, so typing or scrolling inside the panel does
        // not reach handlers on parent elements.
        __builder.AddEventStopPropagationAttribute(4, "onkeydown", true);
        __builder.AddEventStopPropagationAttribute(5, "onwheel", true);
        __builder.OpenElement(6, "div");
        __builder.AddAttribute(7, "class", "ptm-heading");
        __builder.OpenElement(8, "strong");
        __builder.AddContent(9, T("Project memory", "프로젝트 기억"));
        __builder.CloseElement();
        __builder.OpenElement(10, "button");
        __builder.AddAttribute(11, "type", "button");
        __builder.AddAttribute(12, "data-memory-open", "true");
        __builder.AddAttribute(13, "disabled", _busy);
        // The handler returns a Task, so Blazor re-renders when it first yields and again when it
        // completes; this lets the _busy-disabled state show during the load.
        __builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAsync));
        __builder.AddContent(15, _open ? T("Close", "닫기") : T("Open project memory", "프로젝트 기억 열기"));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(16, "\n    ");
        __builder.OpenElement(17, "p");
        __builder.AddAttribute(18, "class", "ptm-help");
        __builder.AddContent(19, T("Keep your project goal, confirmed decisions and preferences for new Codex Tasks in this folder.", "이 폴더에서 새 Codex Task를 시작할 때 이어받을 목표·확정 사항·선호를 보관합니다."));
        __builder.CloseElement();
        // A closed panel renders only the heading, help text and style block.
        if (_open)
        {
            // One local reference serves the null check and every later read in this branch.
            var editor = _editor;
            if (editor is not null)
            {
                __builder.OpenElement(20, "code");
                __builder.AddAttribute(21, "class", "ptm-folder");
                __builder.AddAttribute(22, "data-memory-workspace", "true");
                __builder.AddContent(23, editor.Workspace);
                __builder.CloseElement();
                __builder.AddMarkupContent(24, "\n            ");
                __builder.OpenElement(25, "p");
                __builder.AddAttribute(26, "class", "ptm-help");
                // The revision appears both as an attribute for selectors and as visible text.
                __builder.AddAttribute(27, "data-memory-revision", (object?)editor.State.Revision);
                __builder.AddContent(28, T("Saved revision", "저장된 변경 번호"));
                __builder.AddContent(29, " ");
                __builder.AddContent(30, editor.State.Revision);
                __builder.AddMarkupContent(31, " · ");
                __builder.AddContent(32, T("Confirmed by you", "사용자가 확정한 내용"));
                __builder.CloseElement();
                __builder.AddMarkupContent(33, "\n            ");
                __builder.OpenElement(34, "label");
                __builder.AddAttribute(35, "class", "ptm-enabled");
                __builder.OpenElement(36, "input");
                __builder.AddAttribute(37, "type", "checkbox");
                __builder.AddAttribute(38, "data-memory-enabled", "true");
                __builder.AddAttribute(39, "disabled", _busy);
                // BindConverter formats the bool for the checked attribute.
                // SetUpdatesAttributeName tells the renderer that onchange updates checked, so the
                // rendered box follows _enabled.
                __builder.AddAttribute(40, "checked", BindConverter.FormatValue(_enabled));
                // Ticking the box only edits the draft. The enabled flag reaches the service on
                // SaveAsync, and ResetDraft or a reload restores the saved value.
                __builder.AddAttribute(41, "onchange", EventCallback.Factory.CreateBinder(this, __value => _enabled = __value, _enabled));
                __builder.SetUpdatesAttributeName("checked");
                __builder.CloseElement();
                __builder.AddContent(42, " ");
                __builder.AddContent(43, T("Use for new Tasks after saving", "저장 후 새 Task에 사용"));
                __builder.CloseElement();
                __builder.AddMarkupContent(44, "\n            ");
                __builder.OpenElement(45, "label");
                __builder.AddContent(46, T("Long-term project goal", "프로젝트의 장기 목표"));
                __builder.OpenElement(47, "textarea");
                __builder.AddAttribute(48, "data-memory-goal", "true");
                __builder.AddAttribute(49, "aria-label", "Project memory goal");
                __builder.AddAttribute(50, "rows", "3");
                // The browser enforces maxlength; SaveAsync passes the draft text on without
                // checking its length.
                __builder.AddAttribute(51, "maxlength", "1600");
                __builder.AddAttribute(52, "disabled", _busy);
                __builder.AddAttribute(53, "placeholder", "Example: Help small teams create a useful product without repeated setup.");
                __builder.AddAttribute(54, "value", BindConverter.FormatValue(_goal));
                // oninput updates the field on every keystroke, so the draft is current when Save
                // is clicked, without waiting for blur.
                __builder.AddAttribute(55, "oninput", EventCallback.Factory.CreateBinder(this, __value => _goal = __value, _goal));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(56, "\n            ");
                __builder.OpenElement(57, "label");
                __builder.AddContent(58, T("Confirmed decisions and requirements", "확정한 결정과 지켜야 할 요구사항"));
                __builder.OpenElement(59, "textarea");
                __builder.AddAttribute(60, "data-memory-decisions", "true");
                __builder.AddAttribute(61, "aria-label", "Project memory decisions");
                __builder.AddAttribute(62, "rows", "5");
                __builder.AddAttribute(63, "maxlength", "3200");
                __builder.AddAttribute(64, "disabled", _busy);
                __builder.AddAttribute(65, "placeholder", "Example: Keep the existing brand name. Explain limits clearly. Do not publish without review.");
                __builder.AddAttribute(66, "value", BindConverter.FormatValue(_decisions));
                __builder.AddAttribute(67, "oninput", EventCallback.Factory.CreateBinder(this, __value => _decisions = __value, _decisions));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(68, "\n            ");
                __builder.OpenElement(69, "label");
                __builder.AddContent(70, T("Style and preferences", "표현 방식과 선호"));
                __builder.OpenElement(71, "textarea");
                __builder.AddAttribute(72, "data-memory-preferences", "true");
                __builder.AddAttribute(73, "aria-label", "Project memory preferences");
                __builder.AddAttribute(74, "rows", "3");
                __builder.AddAttribute(75, "maxlength", "1600");
                __builder.AddAttribute(76, "disabled", _busy);
                __builder.AddAttribute(77, "placeholder", "Example: Clear English, short paragraphs, no exaggerated claims.");
                __builder.AddAttribute(78, "value", BindConverter.FormatValue(_preferences));
                __builder.AddAttribute(79, "oninput", EventCallback.Factory.CreateBinder(this, __value => _preferences = __value, _preferences));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(80, "\n            ");
                __builder.OpenElement(81, "p");
                __builder.AddAttribute(82, "class", "ptm-help");
                __builder.AddContent(83, T("This Save applies immediately to this project, separately from model settings. Enabled content is sent to the selected AI with new Tasks. Running and retried Tasks keep the copy they started with. Memory never increases permissions or request limits. Do not enter secrets or personal financial details.", "아래 저장은 모델 설정 저장과 별개로 이 프로젝트에 즉시 적용됩니다. 켜둔 내용은 새 Task의 선택된 AI에 전달됩니다. 진행 중이거나 재시도하는 Task는 처음 받은 사본을 유지합니다. 기억에 적어도 권한이나 요청 한도는 늘어나지 않습니다. 비밀번호·인증키·개인 금융정보는 넣지 마세요."));
                __builder.CloseElement();
                __builder.AddMarkupContent(84, "\n            ");
                __builder.OpenElement(85, "div");
                __builder.AddAttribute(86, "class", "ptm-actions");
                __builder.OpenElement(87, "button");
                __builder.AddAttribute(88, "type", "button");
                __builder.AddAttribute(89, "data-memory-save", "true");
                // Save also stays disabled when the editor's token has zero length, because
                // SaveAsync passes that token to the service.
                __builder.AddAttribute(90, "disabled", _busy || editor.Token.Length == 0);
                __builder.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
                __builder.AddContent(92, T("Save for future Tasks", "앞으로의 Task를 위해 저장"));
                __builder.CloseElement();
                __builder.OpenElement(93, "button");
                __builder.AddAttribute(94, "type", "button");
                __builder.AddAttribute(95, "disabled", _busy);
                __builder.AddAttribute(96, "data-memory-reset-draft", "true");
                // ResetDraft is synchronous and makes no service call; it only overwrites the
                // draft fields and hides the clear confirmation.
                __builder.AddAttribute(97, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetDraft));
                __builder.AddContent(98, T("Discard draft", "수정 취소"));
                __builder.CloseElement();
                __builder.OpenElement(99, "button");
                __builder.AddAttribute(100, "type", "button");
                __builder.AddAttribute(101, "data-memory-refresh", "true");
                __builder.AddAttribute(102, "disabled", _busy);
                // Uses the same reload as opening, so any unsaved draft text is replaced once the
                // new editor arrives.
                __builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReloadAsync));
                __builder.AddContent(104, T("Reload saved memory", "저장된 기억 다시 읽기"));
                __builder.CloseElement();
                __builder.CloseElement();
                // The details block is left out entirely when there is no history.
                if (editor.State.History.Count > 0)
                {
                    __builder.OpenElement(105, "details");
                    __builder.AddAttribute(106, "data-memory-history", "true");
                    __builder.OpenElement(107, "summary");
                    __builder.AddContent(108, T("Previous saved versions", "이전 저장 내용"));
                    __builder.AddMarkupContent(109, " · ");
                    __builder.AddContent(110, editor.State.History.Count);
                    __builder.CloseElement();
                    // Walks History in reverse of its stored order. If entries are appended as
                    // saves happen, the newest revision is listed first.
                    foreach (var revision in editor.State.History.AsEnumerable().Reverse())
                    {
                        __builder.OpenElement(111, "article");
                        __builder.OpenElement(112, "strong");
                        __builder.AddContent(113, T("Revision", "변경 번호"));
                        __builder.AddContent(114, " ");
                        __builder.AddContent(115, revision.Revision);
                        __builder.AddMarkupContent(116, " · ");
                        // "g" is the current culture's short date and time pattern, applied after
                        // converting to local time.
                        __builder.AddContent(117, revision.SavedAt.ToLocalTime().ToString("g"));
                        __builder.CloseElement();
                        __builder.OpenElement(118, "pre");
                        __builder.AddContent(119, revision.Content.Goal);
                        __builder.CloseElement();
                        __builder.OpenElement(120, "pre");
                        __builder.AddContent(121, revision.Content.Decisions);
                        __builder.CloseElement();
                        __builder.OpenElement(122, "pre");
                        __builder.AddContent(123, revision.Content.Preferences);
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.OpenElement(124, "small");
                    __builder.AddContent(125, T("Keeps up to eight previous saves. Old text is not sent to new Tasks.", "이전 저장은 최대 8개 보관합니다. 과거 내용은 새 Task에 전달하지 않습니다."));
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.OpenElement(126, "div");
                __builder.AddAttribute(127, "class", "ptm-forget");
                __builder.OpenElement(128, "button");
                __builder.AddAttribute(129, "type", "button");
                __builder.AddAttribute(130, "data-memory-clear", "true");
                __builder.AddAttribute(131, "disabled", _busy);
                // Only toggles the confirm step. A second click hides it again, and nothing is
                // cleared until the confirm button runs ClearAsync.
                __builder.AddAttribute(132, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _clear = !_clear));
                __builder.AddContent(133, T("Clear this project's memory", "이 프로젝트 기억 비우기"));
                __builder.CloseElement();
                if (_clear)
                {
                    __builder.OpenElement(134, "p");
                    __builder.AddContent(135, T("Remove the saved goal, decisions, preferences and their history from this project memory file. Earlier Task records retain the copies they already used. This does not delete Task results.", "이 프로젝트 기억 파일의 목표·결정·선호와 이전 기록을 비웁니다. 기존 Task가 이미 사용한 사본과 결과물은 지우지 않습니다."));
                    __builder.CloseElement();
                    __builder.OpenElement(136, "button");
                    __builder.AddAttribute(137, "type", "button");
                    __builder.AddAttribute(138, "data-memory-clear-confirm", "true");
                    __builder.AddAttribute(139, "disabled", _busy);
                    __builder.AddAttribute(140, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearAsync));
                    __builder.AddContent(141, T("Confirm clear memory", "기억 비우기 확인"));
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            else if (!_busy)
            {
                __builder.OpenElement(142, "button");
                __builder.AddAttribute(143, "type", "button");
                __builder.AddAttribute(144, "data-memory-refresh", "true");
                __builder.AddAttribute(145, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReloadAsync));
                __builder.AddContent(146, T("Read this project's memory", "프로젝트 기억 읽기"));
                __builder.CloseElement();
            }
            if (_busy)
            {
                __builder.OpenElement(147, "p");
                __builder.AddAttribute(148, "role", "status");
                __builder.AddContent(149, T("Reading or saving project memory…", "프로젝트 기억을 읽거나 저장하고 있습니다…"));
                __builder.CloseElement();
            }
            // Notice and error are both emptied when an action starts, so only the last action's
            // outcome is shown.
            if (_notice.Length > 0)
            {
                __builder.OpenElement(150, "p");
                __builder.AddAttribute(151, "data-memory-notice", "true");
                __builder.AddAttribute(152, "role", "status");
                __builder.AddContent(153, _notice);
                __builder.CloseElement();
            }
            if (_error.Length > 0)
            {
                __builder.OpenElement(154, "p");
                __builder.AddAttribute(155, "data-memory-error", "true");
                __builder.AddAttribute(156, "role", "alert");
                __builder.AddContent(157, _error);
                __builder.CloseElement();
            }
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(158, "\n\n");
        // The style block is emitted after the section on every render and scopes its rules by the
        // ptm- class names.
        __builder.AddMarkupContent(159, "<style>\n.ptm-panel{margin:16px 0;padding:14px;border:1px solid var(--ps-line,#cbd5e1);border-radius:10px;color:var(--ps-text,#253348);font-size:12px;line-height:1.6;min-width:0}.ptm-heading{display:flex;align-items:center;justify-content:space-between;gap:8px}.ptm-panel button{border:1px solid var(--ps-line,#b8c4d2);border-radius:6px;background:transparent;color:inherit;padding:6px 9px;cursor:pointer;font-size:11px}.ptm-panel button:disabled{opacity:.5;cursor:default}.ptm-panel label{display:block;margin:10px 0}.ptm-panel textarea{box-sizing:border-box;display:block;width:100%;resize:vertical;margin-top:5px;padding:8px;border:1px solid var(--ps-line,#b8c4d2);border-radius:6px;background:var(--ps-panel,#fff);color:inherit;font:12px/1.6 system-ui}.ptm-actions{display:flex;flex-wrap:wrap;gap:7px}.ptm-folder{display:block;overflow-wrap:anywhere;white-space:normal;font-size:10px}.ptm-help{font-size:11px;opacity:.82}.ptm-panel pre{white-space:pre-wrap;overflow-wrap:anywhere;font:inherit;margin:5px 0}.ptm-panel details{margin:12px 0}.ptm-panel article{padding:8px 0;border-bottom:1px solid var(--ps-line,#d8dee7)}.ptm-forget{margin-top:14px}.ptm-panel [role=alert]{color:#c37460}\n</style>");
    }

    /// <summary>
    /// Picks Korean when the language code starts with "ko" in any letter case. So "ko-KR" and "KO"
    /// give the Korean text, while "en-US" or an empty code gives English.
    /// </summary>
    private string T(string en, string ko) =>
        Language.CurrentCode.StartsWith("ko", StringComparison.OrdinalIgnoreCase) ? ko : en;

    private async Task ToggleAsync()
    {
        // Buttons are disabled while busy, but a click queued before the re-render can still
        // arrive, so the guard is repeated here.
        if (_busy) return;
        _open = !_open;
        _notice = "";
        _error = "";
        // Opening always reloads, so the draft starts from the saved state rather than from text
        // left the last time the panel was open.
        if (_open)
        {
            await ReloadAsync();
        }
        else
        {
            // Closing hands the editor back and drops it. Unsaved draft text stays in the fields
            // until the next open's ResetDraft overwrites it.
            Map.CloseProjectMemoryEditor(_editor?.Token);
            _editor = null;
        }
    }

    /// <summary>
    /// Does nothing without an editor, so the draft keeps its text if no editor has been loaded.
    /// </summary>
    private void ResetDraft()
    {
        if (_editor == null) return;
        _goal = _editor.State.Content.Goal;
        _decisions = _editor.State.Content.Decisions;
        _preferences = _editor.State.Content.Preferences;
        _enabled = _editor.State.Enabled;
        _clear = false;
    }

    /// <summary>
    /// Runs one service action at a time; calls arriving while busy or after disposal return
    /// without running. Cancellation becomes a project-changed message and any other exception
    /// becomes its message. _busy is cleared in finally, so the controls re-enable on every path.
    /// </summary>
    private async Task ActAsync(Func<Task> action)
    {
        if (_busy || _disposed) return;
        _busy = true;
        _error = "";
        _notice = "";
        try { await action(); }
            catch (OperationCanceledException)
            {
                // _life is cancelled only in Dispose, after _disposed is set. So a cancellation
                // seen while not disposed came from the service call itself.
                if (!_disposed) _error = T("The project changed. Reopen its memory before saving.", "프로젝트가 바뀌었습니다. 기억을 다시 열고 저장하세요.");
            }
        catch (Exception e)
        {
            // Exception text is passed through ProductionSpacePolicy.Clip with a limit of 350
            // before it is shown.
            if (!_disposed)
                _error = ProductionSpacePolicy.Clip(e.Message, 350);
        }
        finally { _busy = false; }
    }

    private Task ReloadAsync() => ActAsync(async () =>
    {
        // Closes the previous editor before requesting a new one; on the first open this passes a
        // null token.
        Map.CloseProjectMemoryEditor(_editor?.Token);
        var editor = await Map.OpenProjectMemoryAsync(_life.Token);
        // If Dispose ran during the await, it closed whatever _editor held then, not this new
        // editor. So this one is closed here and never stored.
        if (_disposed) { Map.CloseProjectMemoryEditor(editor.Token); return; }
        _editor = editor;
        // Copies the freshly loaded state over the draft, discarding any unsaved edits.
        ResetDraft();
    });

    private Task SaveAsync() => ActAsync(async () =>
    {
        if (_editor == null) return;
        // Sends the current draft text and checkbox value with the editor's token; the service
        // returns the editor that replaces the current one.
        var saved = await Map.SaveProjectMemoryAsync(_editor.Token,
            new ProjectMemoryContent(_goal, _decisions, _preferences),
            _enabled, _life.Token);
        if (_disposed) { Map.CloseProjectMemoryEditor(saved.Token); return; }
        _editor = saved;
        // Reloads the draft from the returned state, so the fields show what the service handed
        // back.
        ResetDraft();
        _notice = T("Saved and checked. New Tasks use this version; existing Tasks keep their original copy.",
            "저장하고 확인했습니다. 새 Task는 이 내용을 사용하고 기존 Task는 처음 받은 사본을 유지합니다.");
    });

    private Task ClearAsync() => ActAsync(async () =>
    {
        // Requires the confirm step to be on, so nothing is cleared if _clear was toggled off
        // before this ran.
        if (_editor == null || !_clear) return;
        var cleared = await Map.ClearProjectMemoryAsync(_editor.Token, _life.Token);
        if (_disposed) { Map.CloseProjectMemoryEditor(cleared.Token); return; }
        _editor = cleared;
        // ResetDraft fills the fields from the cleared state and turns _clear off, hiding the
        // confirm button.
        ResetDraft();
        _notice = T("Project memory and its history cleared. Earlier Task snapshots and results were kept.",
            "프로젝트 기억과 이전 기록을 비웠습니다. 기존 Task의 사본과 결과물은 유지했습니다.");
    });

    /// <summary>
    /// Order matters: _disposed is set before cancelling, so an action resuming from the
    /// cancellation sees it and writes no error. The editor is closed before the token source is
    /// disposed.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        Map.CloseProjectMemoryEditor(_editor?.Token);
        // Cancel wakes any pending awaits on _life.Token before the source is disposed.
        _life.Cancel();
        _life.Dispose();
    }
}
