/*
 * Renders a revision dialog for one business program root, in three phases chosen by `_preview`
 * and `_applied`. With neither set, the user writes a natural-language request and `Propose` asks
 * `MindMapStateService` for a preview. A preview shows before/after text for the goal and each
 * changed block, plus an impact list. `Apply` commits that preview by its token and stores the
 * returned `_applied` summary. `Act` runs both actions one at a time through `_busy`. `_life`
 * cancels an in-flight proposal on dispose, and a permission-change event discards a preview
 * prepared under the old permission.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Components;

/// <summary>Natural-language revision panel anchored to a business program root.</summary>
public class CanvasProgramRevisionEditor : ComponentBase, IDisposable
{
    [Inject] private AppLanguageService Language { get; set; } = null!;
    [Inject] private MindMapStateService Map { get; set; } = null!;
    [Parameter] public Guid RootId { get; set; }
    /// <summary>
    /// Block ids sent with the request to the proposal call.
    /// </summary>
    [Parameter] public IReadOnlyList<Guid> References { get; set; } = Array.Empty<Guid>();
    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public EventCallback<Guid> OnTaskSelected { get; set; }

    /// <summary>
    /// Picks the Korean text when the language code starts with "ko", ignoring case: "ko-KR" gives
    /// Korean, while "en-US" or any other code gives English.
    /// </summary>
    private string T(string en, string ko) =>
        Language.CurrentCode.StartsWith("ko", StringComparison.OrdinalIgnoreCase) ? ko : en;

    /// <summary>
    /// `_request` is two-way bound to the textarea. `_error` is shown as an alert only while it is
    /// non-empty, so "" means no error.
    /// </summary>
    private string _request = "", _error = "";
    /// <summary>
    /// While set, the panel shows the diff instead of the request form, and its `Token` is what
    /// `Apply` commits.
    /// </summary>
    private CanvasProgramRevisionPreview? _preview;
    private CanvasProgramRevisionApplied? _applied;
    /// <summary>
    /// Cancelled in `Dispose` so a proposal still awaiting the service is stopped.
    /// </summary>
    private readonly CancellationTokenSource _life = new();
    /// <summary>
    /// `_busy` blocks overlapping actions and disables the inputs. `_disposed` stops callbacks that
    /// finish late from writing state.
    /// </summary>
    private bool _busy, _disposed;

    /// <summary>
    /// Sequence numbers are fixed per source position so Blazor's diff can match elements across
    /// renders. Elements inside the loops reuse the same numbers on every iteration.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "canvas-workspace-editor");
        builder.AddAttribute(2, "data-canvas-revision-editor", "true");
        builder.AddAttribute(3, "data-canvas-program-revision", RootId);
        builder.AddAttribute(4, "role", "dialog");
        builder.AddAttribute(5, "aria-label", "Business flow revision");

        builder.OpenElement(6, "header");
        builder.OpenElement(7, "div");
        builder.AddMarkupContent(8, "<small>CANVAS ↔ PROGRAM</small>");
        builder.OpenElement(9, "h2");
        builder.AddContent(10, T("Revise this business flow", "기존 사업 흐름을 수정해요"));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "type", "button");
        builder.AddAttribute(13, "aria-label", "Close Canvas revision");
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.AddMarkupContent(15, "×");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n    ");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "canvas-workspace-scroll");

        // The request form shows only when neither a preview nor an applied result exists. After
        // an apply, the form stays hidden because `_applied` is set.
        if (_preview == null && _applied == null)
        {
            builder.OpenElement(19, "p");
            builder.AddContent(20, T("Describe the change to this selected business Program. Existing work instructions can change without rebuilding the whole flow.", "선택한 사업 Program에서 바꿀 내용을 말씀해 주세요. 전체를 새로 만들지 않고 필요한 업무 지시만 고칩니다."));
            builder.CloseElement();
            builder.AddMarkupContent(21, "\n            ");
            builder.OpenElement(22, "p");
            builder.AddAttribute(23, "class", "muted");
            builder.AddContent(24, T("The goal and existing Work titles/instructions can be revised. Decision, Repeat, Event, links and approvals are preserved. Only this definition and the selected text notes are sent; execution history is not sent.", "사업 목표와 기존 Work의 제목·지시를 수정합니다. 판단·반복·이벤트·연결·승인 설정은 유지합니다. 이 설계와 선택한 텍스트만 전달하며 실행 이력은 보내지 않습니다."));
            builder.CloseElement();

            // The same permission check also disables the propose button, so this message explains
            // why the button cannot be used.
            if (!Map.CanAiReviseCanvasProgram(RootId))
            {
                builder.OpenElement(25, "p");
                builder.AddAttribute(26, "role", "status");
                builder.AddAttribute(27, "data-canvas-program-protected", "true");
                builder.AddContent(28, T("This is a protected user record. Enable Edit user records above the chat input before requesting a revision.", "이 사업 설계는 사용자 기록으로 보호하고 있습니다. 채팅창 위의 ‘유저 기록 수정’을 켜면 수정안을 요청할 수 있습니다."));
                builder.CloseElement();
            }

            builder.OpenElement(29, "textarea");
            builder.AddAttribute(30, "data-canvas-program-request", "true");
            builder.AddAttribute(31, "aria-label", "Business flow change request");
            // `maxlength` limits typing in the browser only; `_request` itself is not
            // length-checked here.
            builder.AddAttribute(32, "maxlength", "6000");
            builder.AddAttribute(33, "rows", "6");
            builder.AddAttribute(34, "disabled", _busy);
            builder.AddAttribute(35, "placeholder", T("Keep the product and art style. Change only the customer-support draft to be useful for families travelling with children.", "상품과 원화 스타일은 그대로 두고, 고객 응대 초안을 아이와 여행하는 가족에 맞게 바꾸자."));
            builder.AddAttribute(36, "value", BindConverter.FormatValue(_request));
            // The binder writes each keystroke into `_request`, and `SetUpdatesAttributeName`
            // tells the renderer that the DOM `value` can change from user input.
            builder.AddAttribute(37, "oninput", EventCallback.Factory.CreateBinder(this, value => _request = value, _request));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(38, "\n            ");

            builder.OpenElement(39, "button");
            builder.AddAttribute(40, "type", "button");
            builder.AddAttribute(41, "data-canvas-program-propose", "true");
            // Disabled while busy, when the request is empty or only whitespace, or when AI
            // revision is not permitted for this root.
            builder.AddAttribute(42, "disabled", _busy || string.IsNullOrWhiteSpace(_request) || !Map.CanAiReviseCanvasProgram(RootId));
            builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Propose));
            builder.AddContent(44, T("Review flow changes · AI", "흐름 수정안 만들기 · AI"));
            builder.CloseElement();
            builder.AddMarkupContent(45, "\n            ");

            builder.OpenElement(46, "p");
            builder.AddAttribute(47, "class", "muted");
            builder.AddContent(48, T("Uses the existing configured planner, at most three attempts. No business work or external action starts here.", "기존에 설정한 기획 모델로 최대 3회 요청합니다. 여기서는 사업 업무나 외부 행동을 실행하지 않습니다."));
            builder.CloseElement();
        }

        // A local copy keeps the rest of this render on one preview reference even if a callback
        // replaces `_preview`.
        var preview = _preview;
        if (preview != null)
        {
            // "Before" values are read from the definition stored inside the preview, not the live
            // map, so they match what the plan was computed against.
            var current = TaskBusinessProgramPolicy.Read(preview.Source.Definition, RootId);

            builder.OpenElement(49, "p");
            builder.AddAttribute(50, "data-canvas-program-summary", "true");
            builder.AddContent(51, preview.Plan.Summary);
            builder.CloseElement();

            // The goal section appears only when the goal text differs by plain string comparison.
            if (preview.Plan.Goal != current.Goal)
            {
                builder.OpenElement(52, "article");
                builder.AddAttribute(53, "data-canvas-program-goal-change", "true");
                builder.OpenElement(54, "strong");
                builder.AddContent(55, T("Business goal", "사업 목표"));
                builder.CloseElement();
                builder.OpenElement(56, "details");
                builder.OpenElement(57, "summary");
                builder.AddContent(58, T("Before", "수정 전"));
                builder.CloseElement();
                builder.OpenElement(59, "pre");
                builder.AddContent(60, current.Goal);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(61, "pre");
                builder.AddContent(62, preview.Plan.Goal);
                builder.CloseElement();
                builder.CloseElement();
            }

            foreach (var edit in preview.Plan.BlockChanges)
            {
                // `Single` throws if the edited block id is missing from the current definition or
                // appears more than once.
                var before = current.Blocks.Single(b => b.Id == edit.BlockId);

                builder.OpenElement(63, "article");
                builder.AddAttribute(64, "data-canvas-program-block-change", edit.BlockId);
                builder.OpenElement(65, "strong");
                builder.AddContent(66, edit.Title);
                builder.CloseElement();
                builder.OpenElement(67, "small");
                builder.AddContent(68, T("Update existing Work · same identity", "기존 Work 수정 · 원래 업무 유지"));
                builder.CloseElement();

                builder.OpenElement(69, "details");
                builder.OpenElement(70, "summary");
                builder.AddContent(71, T("Before", "수정 전"));
                builder.AddMarkupContent(72, " · ");
                builder.AddContent(73, before.Title);
                builder.CloseElement();
                builder.OpenElement(74, "pre");
                builder.AddContent(75, before.Instruction);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(76, "details");
                // "After" renders expanded, while "Before" stays collapsed.
                builder.AddAttribute(77, "open");
                builder.OpenElement(78, "summary");
                builder.AddContent(79, T("After", "수정 후"));
                builder.CloseElement();
                builder.OpenElement(80, "pre");
                builder.AddContent(81, edit.Instruction);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(82, "h3");
            builder.AddContent(83, T("Downstream review scope", "연결된 업무의 검토 범위"));
            builder.CloseElement();

            // Changed entries are labelled "Changed". All other entries are marked for dependency
            // review only.
            foreach (var impact in preview.Impact)
            {
                builder.OpenElement(84, "p");
                builder.AddAttribute(85, "data-canvas-program-impact", impact.Id);
                builder.AddContent(86, impact.Title);
                builder.AddMarkupContent(87, " · ");
                builder.AddContent(88, impact.Changed ? T("Changed", "직접 수정") : T("Review dependency", "연결 영향 확인"));
                builder.CloseElement();
            }

            builder.OpenElement(89, "p");
            builder.AddContent(90, T("Unrelated blocks preserved", "무관한 업무 보존"));
            builder.AddMarkupContent(91, " · ");
            builder.AddContent(92, preview.PreservedBlocks);
            builder.CloseElement();
            builder.AddMarkupContent(93, "\n            ");

            builder.OpenElement(94, "p");
            builder.AddAttribute(95, "class", "muted");
            builder.AddContent(96, T("This is an impact preview, not a rerun list. Current runs keep their frozen definition. The revision is used only by a future explicit start; old results and Event receipts are never reset.", "검토 범위이지 재실행 목록은 아닙니다. 진행 중인 실행은 원래 설계를 유지하고, 수정본은 다음 새 실행부터 사용합니다. 기존 결과와 이벤트 기록은 초기화하지 않습니다."));
            builder.CloseElement();
            builder.AddMarkupContent(97, "\n            ");

            builder.OpenElement(98, "button");
            builder.AddAttribute(99, "type", "button");
            builder.AddAttribute(100, "data-canvas-program-apply", "true");
            builder.AddAttribute(101, "disabled", _busy);
            builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Apply));
            builder.AddContent(103, T("Apply definition changes", "사업 설계에 반영"));
            builder.CloseElement();
            builder.AddMarkupContent(104, "\n            ");

            builder.OpenElement(105, "button");
            builder.AddAttribute(106, "type", "button");
            builder.AddAttribute(107, "disabled", _busy);
            // Clears only the preview, so the form reappears with the previous request text still
            // in `_request`.
            builder.AddAttribute(108, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _preview = null; }));
            builder.AddContent(109, T("Revise request", "요청 다시 작성"));
            builder.CloseElement();
        }

        var applied = _applied;
        if (applied != null)
        {
            builder.OpenElement(110, "p");
            builder.AddAttribute(111, "data-canvas-program-applied", applied.Revision);
            builder.AddContent(112, T("Business definition updated for the next new run.", "다음 새 실행에 사용할 사업 설계를 수정했습니다."));
            builder.CloseElement();
            builder.AddMarkupContent(113, "\n            ");

            builder.OpenElement(114, "p");
            builder.AddContent(115, T("Revision", "설계 버전"));
            builder.AddContent(116, " ");
            builder.AddContent(117, applied.Revision);
            builder.AddMarkupContent(118, " · ");
            builder.AddContent(119, T("Changed work", "업무 수정"));
            builder.AddContent(120, " ");
            builder.AddContent(121, applied.ChangedBlocks);
            builder.AddMarkupContent(122, " · ");
            builder.AddContent(123, T("Unrelated preserved", "무관한 업무 보존"));
            builder.AddContent(124, " ");
            builder.AddContent(125, applied.PreservedBlocks);
            builder.CloseElement();
            builder.AddMarkupContent(126, "\n            ");

            builder.OpenElement(127, "p");
            builder.AddAttribute(128, "class", "muted");
            builder.AddContent(129, T("Nothing was rerun. Undo restores the earlier definition as a new revision without rewinding execution history, events or results.", "업무를 다시 실행하지 않았습니다. 되돌리기는 설계만 이전 내용으로 복원하며 실행 이력·이벤트·결과를 되감지 않습니다."));
            builder.CloseElement();
            builder.AddMarkupContent(130, "\n            ");

            builder.OpenElement(131, "button");
            builder.AddAttribute(132, "type", "button");
            builder.AddAttribute(133, "data-canvas-program-open", "true");
            // Forwards the root id so the parent can open the business task.
            builder.AddAttribute(134, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnTaskSelected.InvokeAsync(RootId)));
            builder.AddContent(135, T("Open business Task", "사업 Task 열기"));
            builder.CloseElement();
        }

        // Shown during both proposing and applying, since both run through `Act`.
        if (_busy)
        {
            builder.OpenElement(136, "p");
            builder.AddAttribute(137, "role", "status");
            builder.AddContent(138, T("Preparing business-flow changes…", "사업 흐름 수정안을 준비하고 있습니다…"));
            builder.CloseElement();
        }

        if (_error.Length > 0)
        {
            builder.OpenElement(139, "p");
            builder.AddAttribute(140, "role", "alert");
            builder.AddAttribute(141, "class", "error");
            builder.AddContent(142, _error);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Removed again in `Dispose` so the service does not keep calling a discarded component.
        Map.CanvasEditPermissionChanged += PermissionChanged;
    }
    /// <summary>
    /// The event may arrive outside the renderer's context, so the work is marshalled through
    /// `InvokeAsync`. A pending preview is dropped because it was prepared under the earlier
    /// permission. The component always re-renders so the permission message and the propose
    /// button's disabled state are recomputed.
    /// </summary>
    private void PermissionChanged()
    {
        if (_disposed) return;
        _ = InvokeAsync(() =>
        {
            if (_preview != null)
            {
                _preview = null;
                _error = T("Editing permission changed. Prepare a new revision.", "수정 권한이 바뀌었습니다. 수정안을 다시 만들어 주세요.");
            }
            StateHasChanged();
        });
    }
    /// <summary>
    /// Returns at once if busy or disposed, so a double click starts only one action. Cancellation
    /// becomes a fixed message and any other exception shows its message, but neither is written
    /// after dispose. `finally` always clears `_busy`. Because the handler is created with this
    /// component as receiver, Blazor re-renders when the returned task completes.
    /// </summary>
    private async Task Act(Func<Task> action)
    {
        if (_busy || _disposed) return;
        _busy = true; _error = "";
        try { await action(); }
        catch (OperationCanceledException)
        { if (!_disposed) _error = T("Revision stopped. No pending change was applied.", "수정안 작업이 중단됐습니다. 대기 중인 수정안은 반영하지 않았습니다."); }
        catch (Exception ex) { if (!_disposed) _error = ex.Message; }
        finally { _busy = false; }
    }
    /// <summary>
    /// The result is discarded if the component was disposed while the service call was awaited.
    /// </summary>
    private Task Propose() => Act(async () =>
    {
        var preview = await Map.ProposeCanvasProgramRevisionAsync(RootId, _request, References, _life.Token);
        if (!_disposed) _preview = preview;
    });
    /// <summary>
    /// Runs synchronously inside `Act`. If `ApplyCanvasProgramRevision` throws, `_preview` is left
    /// in place and the exception text appears as the error, so the user can retry or revise.
    /// </summary>
    private Task Apply() => Act(() =>
    {
        if (_preview != null)
        {
            _applied = Map.ApplyCanvasProgramRevision(_preview.Token);
            _preview = null;
        }
        return Task.CompletedTask;
    });
    /// <summary>
    /// The flag is set first so any callback arriving during teardown exits early. The token source
    /// is cancelled before it is disposed.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        Map.CanvasEditPermissionChanged -= PermissionChanged;
        _life.Cancel(); _life.Dispose();
    }
}
