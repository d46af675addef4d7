/*
 * Lists mind-map nodes that carry copied-workflow metadata and lets the user review one copy and
 * turn it into a Task without running it. Rows are read from the map service when the component
 * initializes and again after each change notification, which is coalesced onto the render
 * dispatcher. A draft row can be previewed; the preview object then supplies the board id, node id
 * and fingerprint that Prepare hands back to the service, and only a ticked confirmation box
 * enables that call. A prepared row instead offers to open its Task through the OnTaskSelected
 * callback, which receives the node id.
 */
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Sections;
using Microsoft.AspNetCore.Components.Web;

namespace ZalvoTo.Shared.Components;

/// <summary>
/// Read-only review panel for copied mind maps. Its only action is preparing
/// a Task from a reviewed copy; it never starts a workflow.
/// </summary>
public class CanvasCopiedWorkflowPanel : ComponentBase, IDisposable
{
    [Inject] AppLanguageService Language { get; set; } = default!;
    [Inject] MindMapStateService Map { get; set; } = default!;
    [Parameter] public EventCallback<Guid> OnTaskSelected { get; set; }
    /// <summary>
    /// Snapshot of matching nodes, capped at 128 by ReadRows; it is replaced whole, never edited in
    /// place.
    /// </summary>
    NodeModel[] _rows = Array.Empty<NodeModel>();
    /// <summary>
    /// Result of the last successful Preview; non-null means the structure view and the
    /// confirmation controls are shown, and Prepare reads its ids and fingerprint from here.
    /// </summary>
    CanvasCopiedWorkflowPreview? _preview;
    /// <summary>
    /// _busy is true only while PrepareCopiedWorkflowAsync is awaited; _queued marks a pending
    /// dispatched re-read so bursts of change events trigger one refresh; _disposed stops callbacks
    /// that are still queued after disposal.
    /// </summary>
    bool _open, _busy, _confirmed, _disposed, _queued;
    /// <summary>
    /// Empty means no alert is rendered; Preview and Prepare put exception messages here.
    /// </summary>
    string _error = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The open button is rendered into the "vellelin-copied-work-button" section outlet, not
        // inline. When there are no rows the content is empty and the button disappears.
        builder.OpenComponent<SectionContent>(0);
        builder.AddComponentParameter(1, "SectionName", "vellelin-copied-work-button");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(b =>
        {
            if (_rows.Length == 0) return;
            b.OpenElement(3, "button");
            b.AddAttribute(4, "type", "button");
            b.AddAttribute(5, "data-copied-work-open", "true");
            b.AddAttribute(6, "class", "copied-work-open");
            // Only flips visibility, so closing the panel this way keeps the preview, confirmation
            // and error, which reappear on reopening; the header's close button calls Close, which
            // clears them.
            b.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _open = !_open));
            b.AddContent(8, T("Copied work", "복제한 업무"));
            b.AddMarkupContent(9, " · ");
            // Shows at most 128 because ReadRows caps the list.
            b.AddContent(10, _rows.Length);
            b.CloseElement();
        }));
        builder.CloseComponent();

        // Everything down to the closing section tag is built only while the panel is open; the
        // style block below is emitted either way.
        if (_open)
        {
            builder.OpenElement(11, "section");
            builder.AddAttribute(12, "class", "copied-work-panel");
            builder.AddAttribute(13, "data-copied-work-panel", "true");
            // Renders "true" or "false" so markup and styles can see a save in progress.
            builder.AddAttribute(14, "data-copied-work-saving", _busy.ToString().ToLowerInvariant());
            builder.AddAttribute(15, "data-disable-mindcanvas-hotkeys", "true");
            builder.AddAttribute(16, "aria-label", "Copied workflow review");
            // Keeps wheel events raised inside the panel from bubbling to ancestor elements.
            builder.AddEventStopPropagationAttribute(17, "onwheel", true);

            builder.OpenElement(18, "header");
            builder.OpenElement(19, "h2");
            builder.AddContent(20, T("Review copied work", "복제한 업무 검토"));
            builder.CloseElement();
            builder.OpenElement(21, "button");
            builder.AddAttribute(22, "type", "button");
            builder.AddAttribute(23, "aria-label", "Close copied workflow review");
            builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.AddMarkupContent(25, "×");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(26, "\n        ");

            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "copied-work-body");
            builder.OpenElement(29, "p");
            builder.AddContent(30, T("Only definitions were copied. No previous run, approval or connection is active. Preparing a Task does not start it.", "업무 설계만 가져왔습니다. 과거 실행·승인·연결은 이어받지 않습니다. Task로 준비해도 바로 실행하지 않습니다."));
            builder.CloseElement();

            foreach (var row in _rows)
            {
                builder.OpenElement(31, "article");
                builder.AddAttribute(32, "data-copied-work-row", row.Id);
                builder.OpenElement(33, "strong");
                builder.AddContent(34, row.Prompt);
                builder.CloseElement();
                // The draft key is tested first, so a node with both draft and prepared keys still
                // offers Review; a node with only the notice key falls through to the final
                // branch.
                if (row.Metadata.ContainsKey("CanvasCopiedWorkflowDraftV1"))
                {
                    builder.OpenElement(35, "button");
                    builder.AddAttribute(36, "type", "button");
                    builder.AddAttribute(37, "data-copied-work-preview", row.Id);
                    builder.AddAttribute(38, "disabled", _busy);
                    // Each click handler captures its own row, since the foreach variable is fresh
                    // per iteration, so every button previews the node it was drawn for.
                    builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Preview(row.Id)));
                    builder.AddContent(40, T("Review structure", "업무 구조 보기"));
                    builder.CloseElement();
                }
                else if (row.Metadata.ContainsKey("CanvasCopiedWorkflowPreparedV1"))
                {
                    builder.OpenElement(41, "span");
                    builder.AddContent(42, T("Prepared · start separately", "준비됨 · 실행은 별도"));
                    builder.CloseElement();
                    builder.OpenElement(43, "button");
                    builder.AddAttribute(44, "type", "button");
                    builder.AddAttribute(45, "data-copied-work-task", row.Id);
                    builder.AddAttribute(46, "disabled", _busy);
                    builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenTask(row.Id)));
                    builder.AddContent(48, T("Open Task", "Task 열기"));
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(49, "p");
                    builder.AddContent(50, T("This definition could not be restored. Its instructions and original archive remain available.", "이 업무 구조는 복원하지 못했습니다. 지시 메모와 원본 기록은 그대로 남아 있습니다."));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // Binds the non-null preview to a local so the rest of the block reads one consistent
            // object.
            if (_preview is { } p)
            {
                builder.OpenElement(51, "div");
                builder.AddAttribute(52, "data-copied-work-preview-body", p.NodeId);
                builder.OpenElement(53, "h3");
                builder.AddContent(54, p.Title);
                builder.CloseElement();
                builder.OpenElement(55, "pre");
                builder.AddContent(56, p.Draft.Program.Goal);
                builder.CloseElement();
                builder.AddMarkupContent(57, "\n                    ");
                builder.OpenElement(58, "p");
                builder.AddContent(59, p.Draft.Program.Blocks.Count);
                builder.AddContent(60, " ");
                builder.AddContent(61, T("steps", "단계"));
                builder.AddMarkupContent(62, " · ");
                builder.AddContent(63, p.Draft.Program.Edges.Count);
                builder.AddContent(64, " ");
                builder.AddContent(65, T("connections", "연결"));
                builder.CloseElement();
                builder.AddMarkupContent(66, "\n                    ");
                builder.OpenElement(67, "p");
                builder.AddContent(68, T("Loops and decisions start in manual mode. Old timers/events become owner-review steps. Review folder paths, customer details and external actions before running.", "반복과 판단은 수동으로 시작합니다. 이전 예약·이벤트 대기는 사용자 확인 단계로 바꿨습니다. 실행 전에 작업 경로·고객 정보·외부 행동도 확인하세요."));
                builder.CloseElement();

                foreach (var note in p.Draft.ReviewNotes)
                {
                    builder.OpenElement(69, "p");
                    builder.AddAttribute(70, "class", "copied-work-notice");
                    builder.AddContent(71, note);
                    builder.CloseElement();
                }

                foreach (var block in p.Draft.Program.Blocks)
                {
                    builder.OpenElement(72, "details");
                    builder.AddAttribute(73, "data-copied-work-block", block.Id);
                    // A valueless open attribute renders each step expanded at first; the user can
                    // still collapse it.
                    builder.AddAttribute(74, "open");
                    builder.OpenElement(75, "summary");
                    builder.AddContent(76, block.Title);
                    builder.AddContent(77, " ");
                    builder.OpenElement(78, "small");
                    builder.AddMarkupContent(79, "· ");
                    builder.AddContent(80, Kind(block.Kind));
                    builder.CloseElement();
                    builder.CloseElement();
                    // Guid.Empty marks a top-level step; otherwise the parent's title is looked up
                    // among the previewed blocks.
                    if (block.ParentId != Guid.Empty)
                    {
                        builder.OpenElement(81, "small");
                        builder.AddContent(82, T("Inside", "소속"));
                        builder.AddMarkupContent(83, " · ");
                        builder.AddContent(84, BlockTitle(block.ParentId));
                        builder.CloseElement();
                    }
                    builder.OpenElement(85, "pre");
                    builder.AddContent(86, block.Instruction);
                    builder.CloseElement();
                    if (block.Repeat is { } repeat)
                    {
                        builder.OpenElement(87, "pre");
                        builder.AddContent(88, T("Continue", "계속 조건"));
                        builder.AddContent(89, ": ");
                        builder.AddContent(90, repeat.ContinueCondition);
                        builder.AddMarkupContent(91, "\n");
                        builder.AddContent(92, T("Stop", "종료 조건"));
                        builder.AddContent(93, ": ");
                        builder.AddContent(94, repeat.StopCondition);
                        builder.AddMarkupContent(95, "\n");
                        builder.AddContent(96, T("Limit", "최대 반복"));
                        builder.AddContent(97, ": ");
                        builder.AddContent(98, repeat.MaxOccurrences);
                        builder.CloseElement();
                    }
                    if (block.Decision is { } decision)
                    {
                        builder.OpenElement(99, "pre");
                        builder.AddContent(100, decision.Question);
                        builder.CloseElement();
                    }
                    // Lists only incoming edges for each step, filtering every edge once per
                    // block. For an edge from a step titled A into step B with CaseId x, this
                    // prints "A → B [x]"; an empty CaseId adds nothing after the space.
                    foreach (var edge in p.Draft.Program.Edges.Where(e => e.ToId == block.Id))
                    {
                        builder.OpenElement(101, "small");
                        builder.AddAttribute(102, "class", "copied-work-link");
                        builder.AddContent(103, BlockTitle(edge.FromId));
                        builder.AddMarkupContent(104, " → ");
                        builder.AddContent(105, block.Title);
                        builder.AddContent(106, " ");
                        builder.AddContent(107, edge.CaseId.Length > 0 ? "[" + edge.CaseId + "]" : "");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }

                builder.OpenElement(108, "label");
                builder.OpenElement(109, "input");
                builder.AddAttribute(110, "type", "checkbox");
                builder.AddAttribute(111, "data-copied-work-confirm", "true");
                builder.AddAttribute(112, "disabled", _busy);
                // These three calls reproduce checkbox two-way binding by hand: format the current
                // value, convert the change event back into _confirmed, and tell the renderer that
                // the checked property is the one the browser updates.
                builder.AddAttribute(113, "checked", BindConverter.FormatValue(_confirmed));
                builder.AddAttribute(114, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => _confirmed = value, _confirmed));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.AddContent(115, T("I reviewed this structure. Prepare it without running.", "업무 구조를 확인했습니다. 실행하지 않고 Task로 준비합니다."));
                builder.CloseElement();
                builder.AddMarkupContent(116, "\n                    ");
                builder.OpenElement(117, "button");
                builder.AddAttribute(118, "type", "button");
                builder.AddAttribute(119, "data-copied-work-prepare", "true");
                // Disabled until confirmed and while saving; Prepare repeats both checks, so the
                // button state alone is not what guards the save.
                builder.AddAttribute(120, "disabled", !_confirmed || _busy);
                builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Prepare));
                builder.AddContent(122, _busy ? T("Saving…", "저장 중…") : T("Prepare as Task", "Task로 준비"));
                builder.CloseElement();
                builder.CloseElement();
            }

            // The alert sits after the rows and any preview, so errors from Preview, with no
            // preview left, and from Prepare both appear here.
            if (_error.Length > 0)
            {
                builder.OpenElement(123, "p");
                builder.AddAttribute(124, "role", "alert");
                builder.AddContent(125, _error);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // The style block has its own sequence number outside the open branch and is written on
        // every render, open or closed.
        builder.AddMarkupContent(126, "<style>\n.copied-work-open{border:1px solid #bac5cd;border-radius:999px;background:#fff;padding:6px 10px;color:#33434c;font:12px system-ui}\n.copied-work-panel{position:fixed;right:24px;top:78px;width:min(570px,calc(100vw - 48px));max-height:calc(100dvh - 180px);display:flex;flex-direction:column;z-index:2300;background:#f8faf9;border:1px solid #bccad1;border-radius:14px;box-shadow:0 18px 65px #14223738;color:#253442;pointer-events:auto;font:13px/1.6 system-ui;overflow:hidden}\n.copied-work-panel header{display:flex;align-items:center;justify-content:space-between;padding:12px 18px;border-bottom:1px solid #d4dde2}.copied-work-panel h2{font-size:18px;margin:0}.copied-work-body{padding:12px 18px;overflow:auto;min-height:0;overscroll-behavior:contain}.copied-work-panel article{display:flex;flex-wrap:wrap;align-items:center;gap:10px;padding:12px 0;border-bottom:1px solid #d4dde2}.copied-work-panel button{border:1px solid #afbec8;background:#fff;color:#30434d;border-radius:7px;padding:6px 10px;font:12px system-ui;cursor:pointer}.copied-work-panel button:disabled{opacity:.45;cursor:default}.copied-work-panel pre{white-space:pre-wrap;overflow-wrap:anywhere;font:12px/1.65 system-ui;max-height:240px;overflow:auto}.copied-work-panel details{padding:10px 0;border-top:1px solid #d4dde2}.copied-work-panel summary{cursor:pointer;font-weight:600}.copied-work-panel small{font-size:11px;font-weight:400;color:#62747c}.copied-work-link{display:block}.copied-work-panel label{display:flex;gap:8px;align-items:flex-start;margin:14px 0}.copied-work-panel [role=alert]{color:#923e32}.copied-work-notice{padding:8px;background:#f0ece3;border-radius:6px}\n</style>");
    }

    /// <summary>
    /// Any language code starting with "ko", in any case, such as "ko-KR" or "KO", selects the
    /// Korean text; every other code, including an empty one, selects English.
    /// </summary>
    string T(string en, string ko) =>
        Language.CurrentCode.StartsWith("ko", StringComparison.OrdinalIgnoreCase) ? ko : en;

    /// <summary>
    /// Known block kinds get translated labels; any other kind string is shown unchanged.
    /// </summary>
    string Kind(string kind) => kind switch
    {
        "work" => T("Work", "업무"),
        "group" => T("Group", "묶음"),
        "repeat" => T("Manual loop", "수동 반복"),
        "decision" => T("Manual choice", "수동 판단"),
        "human-review" => T("Owner review", "사용자 확인"),
        _ => kind
    };

    /// <summary>
    /// Searches only the current preview's blocks, so it returns "?" when there is no preview or no
    /// block has that id.
    /// </summary>
    string BlockTitle(Guid id) =>
        _preview?.Draft.Program.Blocks.FirstOrDefault(b => b.Id == id)?.Title ?? "?";

    /// <summary>
    /// Subscribes before the first read, so a change raised after that read still schedules a
    /// refresh.
    /// </summary>
    protected override void OnInitialized() { Map.OnChange += Changed; ReadRows(); }
    /// <summary>
    /// Handles notifications that may arrive off the render dispatcher. The flag is cleared inside
    /// the dispatched callback before re-reading, so a change arriving during that read queues one
    /// more refresh rather than being lost.
    /// </summary>
    void Changed()
    {
        if (_disposed || _queued) return;
        _queued = true;
        InvokeAsync(() => { _queued = false; if (_disposed) return; ReadRows(); StateHasChanged(); });
    }
    /// <summary>
    /// A node qualifies if it has any one of the three keys; Take keeps the first 128 in AllNodes
    /// order and drops the rest without notice.
    /// </summary>
    void ReadRows() => _rows = Map.AllNodes
        .Where(n => n.Metadata.ContainsKey("CanvasCopiedWorkflowDraftV1") ||
                    n.Metadata.ContainsKey("CanvasCopyWorkflowNoticeV1") ||
                    n.Metadata.ContainsKey("CanvasCopiedWorkflowPreparedV1"))
        .Take(128).ToArray();
    /// <summary>
    /// Clearing the confirmation stops a tick given for an earlier preview from carrying over to
    /// this one. If the service throws, the preview is removed and the message is shown instead.
    /// </summary>
    void Preview(Guid id)
    {
        _confirmed = false;
        _error = "";
        try { _preview = Map.PreviewCopiedWorkflow(id); }
        catch (Exception e) { _preview = null; _error = e.Message; }
    }
    /// <summary>
    /// Works on a local copy of the preview, so clearing _preview during the await does not change
    /// which board, node and fingerprint are sent. On success the preview closes and rows are
    /// re-read to show the new state; on failure the preview stays but the box is unticked, so the
    /// user must confirm again. The finally block re-enables the controls either way.
    /// </summary>
    async Task Prepare()
    {
        var p = _preview;
        if (p is null || !_confirmed || _busy) return;
        _busy = true; _error = "";
        try
        {
            await Map.PrepareCopiedWorkflowAsync(p.BoardId, p.NodeId, p.Fingerprint);
            _preview = null; _confirmed = false;
            ReadRows();
        }
        catch (Exception e) { _error = e.Message; _confirmed = false; }
        finally { _busy = false; }
    }
    /// <summary>
    /// Ignored during a save. The panel closes and its review state is cleared before the parent
    /// callback receives the node id.
    /// </summary>
    async Task OpenTask(Guid id)
    {
        if (_busy) return;
        Close();
        await OnTaskSelected.InvokeAsync(id);
    }
    /// <summary>
    /// Resets every piece of review state, so the next opening starts from the row list alone.
    /// </summary>
    void Close() { _open = false; _preview = null; _confirmed = false; _error = ""; }
    /// <summary>
    /// Setting the flag first makes any refresh still queued on the dispatcher return without
    /// touching the component.
    /// </summary>
    public void Dispose() { _disposed = true; Map.OnChange -= Changed; }
}
