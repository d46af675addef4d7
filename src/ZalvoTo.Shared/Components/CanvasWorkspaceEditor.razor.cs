/*
 * Hosts a Blazor dialog, built with a hand-written render tree, in which a user asks the AI
 * planner for a Canvas revision, reviews the proposal, applies it, and then starts the resulting
 * work. The parameters choose one of four modes, which decide which Map propose call is made:
 * expansion, continuation, business idea, or plain revision. Control moves from the request entry
 * through Propose, which fills _preview, to Apply, which fills _applied, and then to StartBusiness
 * or StartTask, whose runs ObserveTask watches. Act lets only one propose or apply run at a time,
 * and the _life token cancels a pending one when the component is disposed. If Map reports a
 * program revision target for the selected References, the whole dialog is handed over to
 * CanvasProgramRevisionEditor.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ZalvoTo.Shared.Services;
using ZalvoTo.Shared.Services.Layout;

namespace ZalvoTo.Shared.Components;

/// <summary>
/// Implements IDisposable so that the three Map event subscriptions made in OnInitialized are
/// removed, and the lifetime token is cancelled, when the component leaves the page.
/// </summary>
public class CanvasWorkspaceEditor : ComponentBase, IDisposable
{
    [Inject] ZalvoTo.Shared.Services.AppLanguageService Language { get; set; }
    /// <summary>
    /// Every read, proposal, apply and start goes through this service; the component itself keeps
    /// only UI state and the tokens handed back by it.
    /// </summary>
    [Inject] ZalvoTo.Shared.Services.MindMapStateService Map { get; set; }

    [Parameter] public EventCallback OnClose { get; set; }
    /// <summary>
    /// The Canvas node ids the user selected. A count of zero is what enables the business-idea
    /// mode, the staged-planning checkbox and the idea toggle, and the list is also checked for a
    /// program revision target on every render.
    /// </summary>
    [Parameter] public IReadOnlyList<Guid> References { get; set; } = Array.Empty<Guid>();
    [Parameter] public EventCallback<Guid> OnTaskSelected { get; set; }
    /// <summary>
    /// Copied into _request only once, in OnInitialized, so later changes to this parameter do not
    /// replace what the user has typed.
    /// </summary>
    [Parameter] public string InitialRequest { get; set; } = "";
    [Parameter] public bool BusinessIdea { get; set; }
    /// <summary>
    /// Guid.Empty means no continuation; any other value names the business root whose results can
    /// be reused.
    /// </summary>
    [Parameter] public Guid ContinuationRootId { get; set; }
    [Parameter] public bool ExtendExistingBusiness { get; set; }
    /// <summary>
    /// Acted on only after the first render, and only in expansion or business-idea mode with a
    /// non-blank request; see OnAfterRenderAsync.
    /// </summary>
    [Parameter] public bool AutoPropose { get; set; }

    /// <summary>
    /// Needs both a continuation root and ExtendExistingBusiness; setting ExtendExistingBusiness
    /// without a root leaves the editor in another mode.
    /// </summary>
    private bool IsExpansion => IsContinuation && ExtendExistingBusiness;

    private bool IsContinuation => ContinuationRootId != Guid.Empty;

    /// <summary>
    /// Completed results of the continuation root, loaded once in OnInitialized; it stays empty if
    /// loading fails or there is no root.
    /// </summary>
    private CanvasBusinessResultChoice[] _continuationResults = Array.Empty<CanvasBusinessResultChoice>();
    private string _continuationResultFilter = "";
    /// <summary>
    /// How many filtered results the picker lists; each "Show more results" click adds 48 and
    /// nothing lowers it again.
    /// </summary>
    private int _resultDisplayLimit = 48;
    /// <summary>
    /// Root ids of the chosen results, kept at 12 or fewer by SelectContinuationResult and by the
    /// disabled checkboxes; Propose sends a snapshot of it.
    /// </summary>
    private readonly HashSet<Guid> _selectedContinuationResults = new();

    /// <summary>
    /// A blank filter keeps every result; otherwise the filter is trimmed and matched
    /// case-insensitively against the title or the group title, so " ad " matches a result titled
    /// "Ad copy". The sequence is lazy and is evaluated again on each access.
    /// </summary>
    private IEnumerable<CanvasBusinessResultChoice> FilteredContinuationResults =>
        _continuationResults.Where(r =>
            string.IsNullOrWhiteSpace(_continuationResultFilter) ||
            r.Title.Contains(_continuationResultFilter.Trim(), StringComparison.OrdinalIgnoreCase) ||
            r.GroupTitle.Contains(_continuationResultFilter.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A tick adds the id only when fewer than 12 are chosen and the id is among the loaded
    /// results; every other event, including an untick, goes to Remove, which does nothing for an
    /// id that was never added.
    /// </summary>
    private void SelectContinuationResult(Guid id, ChangeEventArgs e)
    {
        // Keeps the selection fixed while a proposal is in flight or after disposal, matching the
        // checkboxes, which are disabled while busy.
        if (_busy || _disposed) return;

        if (e.Value is true && _selectedContinuationResults.Count < 12 &&
            _continuationResults.Any(r => r.RootId == id))
        {
            _selectedContinuationResults.Add(id);
        }
        else _selectedContinuationResults.Remove(id);
    }
    /// <summary>
    /// Business-idea mode needs no continuation root, the BusinessIdea flag, no selected
    /// References, and the user not having switched to a plain Canvas with the toggle.
    /// </summary>
    private bool IsBusinessIdea => !IsContinuation && BusinessIdea && References.Count == 0 && !_plainCanvas;

    /// <summary>
    /// The modes are tested in the same order as in Propose, so the title always matches the call
    /// that will be made. Act and ObserveTask also use it as the label for failure reports.
    /// </summary>
    private string EntryTitle => IsExpansion
        ? T("Add work to this business", "이 사업에 요청 추가")
        : IsContinuation
            ? T("Grow this business from results", "결과를 바탕으로 사업 이어가기")
            : IsBusinessIdea
            ? T("Start with a business idea.", "사업 아이디어만 입력하세요.")
            : T("Shape your business", "사업을 그리고 수정해요");

    /// <summary>
    /// Follows the same mode order as EntryTitle and gives example text for the request box.
    /// </summary>
    private string RequestPlaceholder => IsExpansion
        ? T("Research marketing venues and prepare a campaign for this product.", "이 상품을 마케팅할 후보지를 조사하고 마케팅을 준비하자.")
        : IsContinuation
            ? T("Use these results to prepare the next product and promotion work, without repeating completed work.", "이 결과를 바탕으로 다음 상품과 홍보 업무를 준비하자. 끝낸 업무는 반복하지 말자.")
        : IsBusinessIdea
            ? T("Example: A printable travel activity kit for families with young children.", "예: 어린 자녀와 여행하는 가족을 위한 여행 놀이 키트를 만들고 싶어요.")
            : T("Keep the art style. Change the audience to families, revise the offer, and prepare the required development and marketing Tasks.", "원화 스타일은 유지하고 고객을 가족 여행자로 바꾸자. 상품 구성을 수정하고 필요한 개발·마케팅 Task를 만들자.");

    /// <summary>
    /// Any language code that begins with "ko", such as "ko-KR", picks the Korean text; every other
    /// code picks English.
    /// </summary>
    private string T(string en, string ko)
        => Language.CurrentCode.StartsWith("ko", StringComparison.OrdinalIgnoreCase) ? ko : en;

    /// <summary>
    /// Gives a label for each known visual kind; an unknown kind is shown as its raw string.
    /// </summary>
    private string VisualKind(string kind) => kind switch
    {
        "heading" => T("Free-standing heading", "큰 제목"),
        "annotation" => T("AI explanation", "AI 설명"),
        "items" => T("Ordinary items · not executable", "일반 항목 · 실행하지 않음"),
        "records" => T("Live record references", "실제 자료 목록"),
        "progress" => T("Observed Task states", "실제 업무 현황"),
        "gallery" => T("Media gallery · original references", "미디어 갤러리 · 원본 참조"),
        _ => kind
    };

    private string _request = "";
    private string _error = "";
    /// <summary>
    /// The default workflow style; a continuation replaces it with the stored style of its root,
    /// and the picker can change it before a proposal.
    /// </summary>
    private string _layoutTemplateId = "workflow-company";
    /// <summary>
    /// _busy is set only by Act, so business and task starts, which run outside Act, do not lock
    /// the dialog. _disposed is checked by every callback that may finish after Dispose.
    /// </summary>
    private bool _busy, _disposed;
    /// <summary>
    /// Bound to the "Show a small plan first" checkbox; Propose reads it only for business ideas
    /// and for plain revisions without References.
    /// </summary>
    private bool _stagedPlanning;
    private bool _plainCanvas;
    /// <summary>
    /// The pending proposal whose Token Apply sends back. It is cleared by a successful apply, by
    /// "Revise request", and by a permission change.
    /// </summary>
    private CanvasWorkspacePreview _preview;
    /// <summary>
    /// Once set, this hides the request entry and shows the start controls for the applied plan.
    /// </summary>
    private CanvasWorkspaceApplied _applied;
    /// <summary>
    /// Ids whose start is still in flight. A failed Add stops a second start of the same id, and
    /// ObserveTask removes the id when its run ends.
    /// </summary>
    private readonly HashSet<Guid> _started = new();
    /// <summary>
    /// Cancelled in Dispose and passed to the propose and apply calls only; the start calls use
    /// CancellationToken.None, so closing the editor does not stop work that has begun.
    /// </summary>
    private readonly CancellationTokenSource _life = new();
    /// <summary>
    /// Bound to the request-limit number input and read at the moment "Run business work" is
    /// clicked; the button stays disabled outside 4–512.
    /// </summary>
    private int _businessRequestLimit = 96; // Inclusive planning validation through 512.

    /// <summary>
    /// Only InvalidOperationException and JsonException from the continuation load are turned into
    /// an inline error; any other exception propagates. The event subscriptions are made in every
    /// mode.
    /// </summary>
    protected override void OnInitialized()
    {
        _request = InitialRequest;
        if (IsContinuation)
        {
            try
            {
                // Converts the root's stored workflow style into a layout template id, so a
                // continuation starts with the same style.
                _layoutTemplateId = CanvasWorkflowStyles.FromLegacy(Map.GetCanvasWorkflowStyle(ContinuationRootId));
                _continuationResults = Map
                    .ReadCanvasBusinessResultChoices(ContinuationRootId);
                // Plain continuations pre-select the current work group's results so the propose
                // button is ready. Expansion pre-selects nothing because results are optional
                // there.
                foreach (var result in _continuationResults
                    .Where(r => r.IsCurrentGroup && !IsExpansion))
                    _selectedContinuationResults.Add(result.RootId);
            }
            catch (Exception ex) when (ex is InvalidOperationException
                or global::System.Text.Json.JsonException)
            {
                _error = ex.Message;
            }
        }
        // Dispose removes these exact three handlers; each new subscription added here needs a
        // matching removal there.
        Map.CanvasEditPermissionChanged += PermissionChanged;
        Map.CanvasPlanningDraftChanged += DraftChanged;
        Map.CanvasTaskRunsChanged += DraftChanged;
    }

    /// <summary>
    /// Runs only on the first render, for expansion or business-idea mode with a non-blank request.
    /// Act sets _busy before its first await, so calling Propose before StateHasChanged makes that
    /// render already show the busy status. Without the second StateHasChanged the result would not
    /// appear, because this path is not an event callback.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender || !AutoPropose ||
            ((!IsExpansion && !IsBusinessIdea) || string.IsNullOrWhiteSpace(_request))) return;

        var proposal = Propose();
        StateHasChanged();
        await proposal;
        if (!_disposed) StateHasChanged();
    }

    /// <summary>
    /// Map events may be raised off the render thread, so the re-render is passed through
    /// InvokeAsync. It refreshes the draft item count and the staged "small plan" status while a
    /// proposal runs.
    /// </summary>
    private void DraftChanged()
    {
        if (!_disposed) InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// A proposal made under the old permission scope is dropped, not applied, and the user is told
    /// to propose again. With no pending proposal, only a re-render happens.
    /// </summary>
    private void PermissionChanged()
    {
        if (_disposed) return;
        InvokeAsync(() =>
        {
            if (_preview is not null)
            {
                _preview = null;
                _error = T("Editing permission changed. Prepare a new proposal with the new scope.",
                    "수정 권한이 바뀌었습니다. 새 범위로 수정안을 다시 만들어 주세요.");
            }
            StateHasChanged();
        });
    }

    /// <summary>
    /// Runs one propose or apply at a time and ignores a call while another is busy or after
    /// disposal. The failure reporter is taken before the action, so it is labelled with the mode
    /// in force when the action started. Cancellation only leaves a message; any other exception is
    /// shortened with SafeDetail and reported. After disposal, failures change nothing. There is no
    /// StateHasChanged here: event-callback callers re-render when the returned task completes, and
    /// OnAfterRenderAsync re-renders itself.
    /// </summary>
    private async Task Act(Func<Task> action)
    {
        if (_busy || _disposed) return;
        _busy = true;
        _error = "";
        var reportFailure = Map.CaptureTaskFailureReporter(EntryTitle);
        try
        {
            await action();
        }
        catch (OperationCanceledException)
        {
            if (!_disposed) _error = T("The revision stopped; no pending proposal was applied.",
                "수정안 작업이 중단됐습니다. 대기 중인 수정안은 적용하지 않았습니다.");
        }
        catch (Exception ex)
        {
            if (!_disposed)
            {
                _error = TaskFailureAlertPolicy.SafeDetail(ex.Message);
                reportFailure(ex);
            }
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// The modes are tested in the same order as EntryTitle. Expansion and continuation send a
    /// snapshot of the chosen result ids. Staged planning goes to the plain-revision call only when
    /// no References are selected, since the checkbox is offered only then. The result is kept only
    /// if the component is still alive.
    /// </summary>
    private Task Propose() => Act(async () =>
    {
        var proposed = IsExpansion
            ? await Map.ProposeCanvasBusinessExpansionAsync(
                ContinuationRootId, _request,
                _selectedContinuationResults.ToArray(), _life.Token, _layoutTemplateId)
            : IsContinuation
                ? await Map.ProposeCanvasBusinessContinuationAsync(
                    ContinuationRootId, _request,
                    _selectedContinuationResults.ToArray(), _life.Token, _layoutTemplateId)
            : IsBusinessIdea
                ? await Map.ProposeCanvasBusinessIdeaAsync(
                    _request, _life.Token, _layoutTemplateId, _stagedPlanning)
                : await Map.ProposeCanvasWorkspaceRevisionAsync(
                    _request, References, _life.Token, _layoutTemplateId,
                    _stagedPlanning && References.Count == 0);
        if (!_disposed) _preview = proposed;
    });

    /// <summary>
    /// Does nothing without a pending proposal. _preview is cleared only after the apply call
    /// returns, so if it throws the preview stays for another try. Waiting for the layout sync
    /// inside Act keeps the dialog busy until the template layout has settled.
    /// </summary>
    private Task Apply() => Act(async () =>
    {
        if (_preview is not null)
        {
            _applied = await Map.ApplyCanvasWorkspaceRevisionAsync(_preview.Token, _life.Token);
            _preview = null;
            await Map.WaitForCanvasTemplateLayoutSyncAsync();
        }
    });
    /// <summary>
    /// The start is deliberately not awaited: ObserveTask tracks it, so the dialog stays usable and
    /// _busy is never set. The request limit is read at click time, and CancellationToken.None
    /// keeps the run going after the editor closes.
    /// </summary>
    private Task StartBusiness(Guid id)
    {
        if (_disposed || _busy || !_started.Add(id)) return Task.CompletedTask;
        _ = ObserveTask(id, () => Map.StartCanvasBusinessWorkAsync(id, _businessRequestLimit, CancellationToken.None));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Same single-start guard and untracked run as StartBusiness, for one new Task.
    /// </summary>
    private Task StartTask(Guid id)
    {
        if (_disposed || _busy || !_started.Add(id)) return Task.CompletedTask;
        _ = ObserveTask(id, () => Map.StartCanvasWorkspaceTaskAsync(id, CancellationToken.None));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Watches one started run until it ends. The reporter is labelled with the task's panel title,
    /// or EntryTitle when there is no snapshot. Cancellation gives a message but no report. Success
    /// or failure, the id is taken out of _started so its button can enable again. _disposed is
    /// checked both before and inside InvokeAsync, because disposal can happen between the two.
    /// </summary>
    private async Task ObserveTask(Guid id, Func<Task> operation)
    {
        var reportFailure = Map.CaptureTaskFailureReporter(
            Map.GetCanvasTaskPanelSnapshot(id)?.Title ?? EntryTitle, id);

        string error = null;
        try { await operation(); }
        catch (OperationCanceledException) { error = T("Task stopped. Inspect the saved state in its dedicated view.", "업무가 중단됐습니다. 전용 화면에서 저장된 상태를 확인하세요."); }
        catch (Exception ex)
        {
            error = TaskFailureAlertPolicy.SafeDetail(ex.Message);
            if (!_disposed) reportFailure(ex);
        }
        if (!_disposed)
            await InvokeAsync(() =>
            {
                if (_disposed) return;
                _started.Remove(id);
                if (error is not null) _error = error;
                StateHasChanged();
            });
    }

    /// <summary>
    /// _disposed is set first so callbacks still in flight stop changing state. Cancelling _life
    /// aborts a pending propose or apply; started runs are not affected because they use
    /// CancellationToken.None.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        Map.CanvasEditPermissionChanged -= PermissionChanged;
        Map.CanvasPlanningDraftChanged -= DraftChanged;
        Map.CanvasTaskRunsChanged -= DraftChanged;
        _life.Cancel();
        _life.Dispose();
    }

    /// <summary>
    /// The tree is built by hand. Blazor diffs frames by their sequence numbers, so each call site
    /// keeps its own literal (the highest used is 384), and new markup needs fresh unused numbers
    /// rather than reused or computed ones. A non-empty program revision target replaces the whole
    /// dialog, and SetKey recreates that editor when the target root changes.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var programRoot = Map.GetCanvasProgramRevisionTarget(References);
        if (programRoot != Guid.Empty)
        {
            builder.OpenComponent<CanvasProgramRevisionEditor>(0);
            builder.AddComponentParameter(1, "RootId", programRoot);
            builder.AddComponentParameter(2, "References", References);
            // The parent's callbacks are wrapped with this component as receiver so the child can
            // raise them straight through.
            builder.AddComponentParameter(3, "OnClose", EventCallback.Factory.Create(this, OnClose));
            builder.AddComponentParameter(4, "OnTaskSelected", EventCallback.Factory.Create<Guid>(this, OnTaskSelected));
            builder.SetKey(programRoot);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(5, "section");
            builder.AddAttribute(6, "class", "canvas-workspace-editor");
            builder.AddAttribute(7, "data-canvas-revision-editor", "true");
            builder.AddAttribute(8, "role", "dialog");
            builder.AddAttribute(9, "aria-label", "Canvas revision");

            builder.OpenElement(10, "header");
            builder.OpenElement(11, "div");
            builder.AddMarkupContent(12, "<small>CANVAS ↔ TASK</small>");
            builder.OpenElement(13, "h2");
            builder.AddContent(14, EntryTitle);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "type", "button");
            builder.AddAttribute(17, "aria-label", "Close Canvas revision");
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
            builder.AddMarkupContent(19, "×");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(20, "\n    ");

            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "canvas-workspace-scroll");

            // Request entry shows only while nothing is pending or applied. A pending preview
            // replaces it, and once a plan is applied only the applied view remains.
            if (_applied is null && _preview is null) RenderRequestEntry(builder);
            if (_preview is { } preview) RenderPreview(builder, preview);
            if (_applied is { } applied) RenderApplied(builder, applied);

            // Shown while busy once any staged draft has at least one completed pass; the drafts
            // are read again on each render that DraftChanged triggers.
            if (_busy && Map.ReadCanvasPlanningDrafts().Any(d => d.Staged && d.CompletedPasses > 0))
            {
                builder.OpenElement(368, "p");
                builder.AddAttribute(369, "data-canvas-seed-ready", "true");
                builder.AddAttribute(370, "role", "status");
                builder.AddContent(371, T("The small plan is here. Completing the detailed proposal…", "핵심 구성이 도착했습니다. 이어서 세부 내용을 설계하고 있습니다…"));
                builder.CloseElement();
            }
            if (_busy)
            {
                builder.OpenElement(372, "p");
                builder.AddAttribute(373, "role", "status");
                builder.AddAttribute(374, "data-canvas-draft-status", "true");
                builder.AddContent(375, T("Preparing the revision… Complete items appear as unapproved drafts on Canvas.", "수정안을 준비하고 있습니다… 완성된 항목부터 캔버스에 초안으로 표시합니다."));
                builder.AddMarkupContent(376, " · ");
                // Adds up the item count of every current draft; for example, two drafts with 3
                // and 5 items show 8.
                builder.AddContent(377, Map.ReadCanvasPlanningDrafts().Sum(d => d.Items.Length));
                builder.AddContent(378, " ");
                builder.AddContent(379, T("items received", "개 항목 수신"));
                builder.CloseElement();
            }
            // An empty string means no error; Act and ObserveTask set this text, and Act clears
            // it.
            if (_error.Length > 0)
            {
                builder.OpenElement(380, "p");
                builder.AddAttribute(381, "role", "alert");
                builder.AddAttribute(382, "class", "error");
                builder.AddContent(383, _error);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }
        // Added after either branch so the style block is always present in the output.
        builder.AddMarkupContent(384, EditorStyles);
    }

    /// <summary>
    /// Renders, in order, the mode text, the idea/plain toggle, the continuation result picker, the
    /// selected-record count, the workflow style picker, the request box, the staged-planning
    /// option and the propose button.
    /// </summary>
    private void RenderRequestEntry(RenderTreeBuilder builder)
    {
        if (IsContinuation)
        {
            // Expansion shows its own paragraph and then also the two continuation paragraphs
            // below.
            if (IsExpansion)
            {
                builder.OpenElement(23, "p");
                builder.AddAttribute(24, "data-business-expansion-entry", "true");
                builder.AddContent(25, T("AI will extend the related existing area. Completed results are optional; existing assignments are not reset or replayed.", "AI가 기존 사업에서 관련 영역을 찾아 확장합니다. 완료 결과 없이도 요청할 수 있고 기존 업무는 초기화하거나 다시 실행하지 않습니다."));
                builder.CloseElement();
            }
            builder.OpenElement(26, "p");
            builder.AddAttribute(27, "data-canvas-continuation-entry", "true");
            builder.AddContent(28, T("Use completed results to extend this business. Existing work and results stay in place; unrelated active work keeps running.", "완료된 결과를 바탕으로 같은 사업의 다음 업무를 설계합니다. 기존 업무와 결과는 남기며, 관계없는 실행은 계속됩니다."));
            builder.CloseElement();
            builder.AddMarkupContent(29, "\n                ");
            builder.OpenElement(30, "p");
            builder.AddAttribute(31, "class", "muted");
            builder.AddContent(32, T("This planning request uses the existing separate allowance of up to three attempts. New work shares the original business execution allowance; adding a group does not refill it.", "이번 기획은 기존의 별도 기획 한도인 최대 3회 요청을 사용합니다. 새 업무 실행은 원래 사업의 남은 한도를 함께 쓰며, 묶음을 추가해도 한도가 늘지 않습니다."));
            builder.CloseElement();
        }
        else if (IsBusinessIdea)
        {
            builder.OpenElement(33, "p");
            builder.AddAttribute(34, "data-business-idea-promise", "true");
            builder.AddContent(35, T("AI helps you research the market, create your product, and promote it.", "AI가 시장을 조사하고 상품 제작과 홍보까지 도와줍니다."));
            builder.CloseElement();
            builder.AddMarkupContent(36, "\n                ");
            builder.OpenElement(37, "p");
            builder.AddAttribute(38, "class", "muted");
            builder.AddContent(39, T("First review the proposed work. Market research runs after you start the Tasks. Publishing, customer messages and spending need separate approval.", "먼저 제안된 업무를 확인합니다. 시장 조사는 Task를 시작한 뒤 진행하며, 게시·고객 발송·지출은 따로 승인합니다."));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(40, "p");
            builder.AddContent(41, T("Describe what should change. With no notes selected, create a new business workspace. Existing execution results are never reset.", "바꿀 내용을 말씀해 주세요. 노트 선택 없이 시작하면 새로운 사업 구성을 만듭니다. 기존 실행 결과는 초기화하지 않습니다."));
            builder.CloseElement();
        }

        // Checks BusinessIdea rather than IsBusinessIdea, so the toggle stays visible after
        // switching to a plain Canvas and the user can switch back.
        if (BusinessIdea && References.Count == 0)
        {
            builder.OpenElement(42, "button");
            builder.AddAttribute(43, "type", "button");
            builder.AddAttribute(44, "data-business-idea-mode", "true");
            builder.AddAttribute(45, "disabled", _busy);
            // Flipping _plainCanvas changes IsBusinessIdea, and with it the title, the
            // placeholder, the button label and the propose call.
            builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _plainCanvas = !_plainCanvas; }));
            builder.AddContent(47, IsBusinessIdea ? T("Arrange a plain Canvas instead", "일반 캔버스 구성으로 전환") : T("Start from a business idea", "사업 아이디어로 시작"));
            builder.CloseElement();
        }

        // The picker lists the loaded results filtered by the search text, with a running count of
        // chosen results in the summary.
        if (IsContinuation)
        {
            builder.OpenElement(48, "details");
            builder.AddAttribute(49, "open");
            builder.AddAttribute(50, "data-canvas-continuation-results", "true");
            builder.OpenElement(51, "summary");
            builder.AddContent(52, T("Completed results to use", "사용할 완료 결과"));
            builder.AddMarkupContent(53, " · ");
            builder.AddContent(54, _selectedContinuationResults.Count);
            builder.CloseElement();
            builder.AddMarkupContent(55, "\n                    ");
            builder.OpenElement(56, "p");
            builder.AddAttribute(57, "class", "muted");
            builder.AddContent(58, T("Combine completed results from different work groups in this business. Other groups are not selected automatically.", "같은 사업의 서로 다른 업무 묶음에서 완료 결과를 함께 고를 수 있습니다. 다른 묶음은 자동 선택하지 않습니다."));
            builder.CloseElement();
            builder.AddMarkupContent(59, "\n                    ");
            builder.OpenElement(60, "input");
            builder.AddAttribute(61, "type", "search");
            builder.AddAttribute(62, "data-canvas-result-search", "true");
            builder.AddAttribute(63, "aria-label", T("Find completed results", "완료 결과 찾기"));
            builder.AddAttribute(64, "placeholder", T("Find a result or work group", "결과나 업무 묶음 찾기"));
            builder.AddAttribute(65, "disabled", _busy);
            builder.AddAttribute(66, "style", "box-sizing:border-box;width:100%;padding:8px");
            builder.AddAttribute(67, "value", BindConverter.FormatValue(_continuationResultFilter));
            // The filter is updated on every keystroke; it leaves _resultDisplayLimit as it is, so
            // an earlier "Show more" still applies to the new matches.
            builder.AddAttribute(68, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => { _continuationResultFilter = value; }, _continuationResultFilter));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(69, "\n                    ");
            builder.OpenElement(70, "small");
            builder.AddContent(71, FilteredContinuationResults.Count());
            builder.AddContent(72, " / ");
            builder.AddContent(73, _continuationResults.Length);
            builder.AddContent(74, " ");
            // The plain-continuation wording "select 1–12" matches the propose button, which is
            // disabled until at least one result is chosen; in expansion, zero is allowed.
            builder.AddContent(75, IsExpansion ? T("available results · optional, up to 12", "개 결과 · 필요할 때 최대 12개 선택") : T("available results · select 1–12", "개 결과 · 1–12개 선택"));
            builder.CloseElement();

            // Lists at most _resultDisplayLimit results: 100 matches with the limit at 48 show 48
            // and the "Show more results" button. One click raises the limit to 96, and a second
            // to 144, which hides the button.
            foreach (var choice in FilteredContinuationResults.Take(_resultDisplayLimit))
            {
                builder.OpenElement(76, "label");
                builder.AddAttribute(77, "data-canvas-result-choice", choice.RootId);
                builder.AddAttribute(78, "style", "display:flex;align-items:center;gap:8px;margin:8px 0");
                builder.OpenElement(79, "input");
                builder.AddAttribute(80, "type", "checkbox");
                // Only unticked boxes are disabled at the cap of 12, so a chosen result can always
                // be unticked.
                builder.AddAttribute(81, "disabled", _busy || (!_selectedContinuationResults.Contains(choice.RootId) && _selectedContinuationResults.Count >= 12));
                builder.AddAttribute(82, "checked", _selectedContinuationResults.Contains(choice.RootId));
                // The foreach variable is new on each pass, so each handler captures its own
                // result id.
                builder.AddAttribute(83, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => SelectContinuationResult(choice.RootId, e)));
                builder.CloseElement();
                builder.OpenElement(84, "span");
                builder.AddAttribute(85, "style", "min-width:0;overflow-wrap:anywhere");
                builder.AddContent(86, choice.Title);
                builder.OpenElement(87, "small");
                builder.AddContent(88, choice.IsCurrentGroup ? T("Current work group", "현재 업무 묶음") : choice.GroupTitle);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            if (FilteredContinuationResults.Count() > _resultDisplayLimit)
            {
                builder.OpenElement(89, "button");
                builder.AddAttribute(90, "type", "button");
                builder.AddAttribute(91, "data-canvas-result-more", "true");
                builder.AddAttribute(92, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _resultDisplayLimit += 48; }));
                builder.AddContent(93, T("Show more results", "결과 더 보기"));
                builder.CloseElement();
            }

            builder.OpenElement(94, "small");
            builder.AddContent(95, T("Only selected result text is supplied to the planner. Large results are rejected rather than silently cut.", "선택한 결과의 내용만 기획 AI에 보냅니다. 큰 결과는 몰래 자르지 않고 범위를 줄이도록 안내합니다."));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(96, "p");
        builder.AddAttribute(97, "class", "muted");
        builder.AddContent(98, References.Count);
        builder.AddContent(99, " ");
        builder.AddContent(100, T("selected records", "개 자료 선택"));
        builder.AddMarkupContent(101, " · ");
        builder.AddContent(102, Map.CanvasUserRecordEditingEnabled ? T("User-record editing allowed", "유저 기록 수정 허용") : T("User records protected; revised copies can be added", "유저 기록 잠금 · 수정본은 따로 추가할 수 있어요"));
        builder.CloseElement();

        if (IsBusinessIdea || IsContinuation)
        {
            builder.OpenElement(103, "p");
            builder.AddAttribute(104, "data-canvas-horizontal-business", "true");
            builder.AddContent(105, T("Teams keep their roles while work grows to the right. Open any assignment to see its actual Task graph.", "팀의 역할은 유지되고 업무는 오른쪽으로 늘어납니다. 각 업무를 열면 실제 Task 그래프로 들어갑니다."));
            builder.CloseElement();
        }

        // Looked up again on each render so the summary follows the picker's current value.
        var template = CanvasLayoutTemplates.Get(_layoutTemplateId);
        builder.OpenElement(106, "details");
        builder.AddAttribute(107, "class", "canvas-create-layout");
        builder.OpenElement(108, "summary");
        builder.AddContent(109, T("Workflow Style", "워크플로우 스타일"));
        builder.AddMarkupContent(110, " · ");
        builder.AddContent(111, T(template.Title, template.KoreanTitle));
        builder.CloseElement();
        builder.AddMarkupContent(112, "\n                ");
        builder.OpenComponent<CanvasLayoutTemplatePicker>(113);
        builder.AddComponentParameter(114, "Disabled", _busy);
        builder.AddComponentParameter(115, "Value", _layoutTemplateId);
        // The chosen template id is sent with the next proposal.
        builder.AddComponentParameter(116, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { _layoutTemplateId = value; }));
        builder.CloseComponent();
        builder.AddMarkupContent(117, "\n                ");
        builder.OpenElement(118, "p");
        builder.AddAttribute(119, "class", "muted");
        builder.AddContent(120, T("Images choose arrangement only. Original notes stay in place; actual node sizes and protected records determine spacing. No image-generation request is made.", "이미지는 배치 모양만 고릅니다. 원래 노트는 제자리에 두고 실제 크기와 보호된 자료를 고려해 간격을 만듭니다. 이미지 생성 요청은 하지 않습니다."));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(121, "\n            ");

        builder.OpenElement(122, "textarea");
        builder.AddAttribute(123, "data-canvas-revision-request", "true");
        builder.AddAttribute(124, "aria-label", "Canvas change request");
        builder.AddAttribute(125, "rows", "6");
        // The 6000-character limit is applied only by the browser's maxlength attribute; the
        // binder accepts whatever value arrives.
        builder.AddAttribute(126, "maxlength", "6000");
        builder.AddAttribute(127, "disabled", _busy);
        builder.AddAttribute(128, "placeholder", RequestPlaceholder);
        builder.AddAttribute(129, "value", BindConverter.FormatValue(_request));
        builder.AddAttribute(130, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => { _request = value; }, _request));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(131, "\n            ");
        builder.OpenElement(132, "p");
        builder.AddAttribute(133, "class", "muted");
        builder.AddContent(134, T("Edit text notes or organize selected image/video references in a gallery. Media contents are not sent to the text planner. Original media editing and Task execution retain their dedicated controls.", "텍스트를 수정하거나 선택한 이미지·영상을 갤러리로 모을 수 있습니다. 미디어 내용은 기획 AI에 보내지 않습니다. 원본 미디어 편집과 Task 실행은 기존 전용 기능을 사용합니다."));
        builder.CloseElement();

        // Staged planning is offered only for a new workspace or business idea: no References and
        // no continuation.
        if (References.Count == 0 && !IsContinuation)
        {
            builder.OpenElement(135, "label");
            builder.AddAttribute(136, "class", "canvas-staged-choice");
            builder.OpenElement(137, "input");
            builder.AddAttribute(138, "type", "checkbox");
            builder.AddAttribute(139, "data-canvas-planning-staged", "true");
            builder.AddAttribute(140, "disabled", _busy);
            builder.AddAttribute(141, "checked", BindConverter.FormatValue(_stagedPlanning));
            builder.AddAttribute(142, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => { _stagedPlanning = value; }, _stagedPlanning));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddContent(143, " ");
            builder.AddContent(144, T("Show a small plan first", "핵심 구성부터 먼저 보기"));
            builder.CloseElement();
            builder.AddMarkupContent(145, "\n                ");
            builder.OpenElement(146, "p");
            builder.AddAttribute(147, "class", "muted");
            builder.AddContent(148, T("Adds one short planning request, then fills in the complete proposal with the same chosen model. Drafts remain unapproved; Tasks do not start automatically. Total request allowance stays unchanged.", "같은 기획 모델로 작은 구성을 먼저 받고 전체 내용을 채웁니다. 짧은 기획 요청이 1회 추가되며 전체 요청 한도는 그대로입니다. 초안은 아직 승인 전이며 Task를 자동 실행하지 않습니다."));
            builder.CloseElement();
        }

        builder.OpenElement(149, "button");
        builder.AddAttribute(150, "type", "button");
        builder.AddAttribute(151, "data-canvas-revision-propose", "true");
        // Disabled while busy, with a blank request, or in a plain continuation with no result
        // chosen.
        builder.AddAttribute(152, "disabled", _busy || string.IsNullOrWhiteSpace(_request) || (IsContinuation && !IsExpansion && _selectedContinuationResults.Count == 0));
        builder.AddAttribute(153, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Propose));
        builder.AddContent(154, IsContinuation ? T("Design next work · AI", "다음 업무 설계 · AI") : IsBusinessIdea ? T("Design my business · AI", "사업 설계하기 · AI") : T("Create revision proposal · AI", "수정안 만들기 · AI"));
        builder.CloseElement();
        builder.AddMarkupContent(155, "\n            ");
        builder.OpenElement(156, "p");
        builder.AddAttribute(157, "class", "muted");
        builder.AddContent(158, T("Uses the configured planner through the existing Codex Task engine, at most three request attempts. Applying a proposal does not execute follow-up work or external actions.", "기존 Codex Task 실행기와 설정된 기획 모델을 사용하며 최대 3회 요청을 허용합니다. 수정안 적용만으로 후속 업무나 외부 행동을 실행하지 않습니다."));
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the pending proposal: template, summary, expansion target, teams, reassignments,
    /// code folders, continuation sources, note changes, new work, visuals and affected Tasks, then
    /// the apply and revise buttons.
    /// </summary>
    private void RenderPreview(RenderTreeBuilder builder, CanvasWorkspacePreview preview)
    {
        // Uses the template recorded in the proposal, not the picker's current value, so the label
        // shows what will actually be applied.
        var template = CanvasLayoutTemplates.Get(preview.LayoutTemplateId);
        builder.OpenElement(159, "p");
        builder.AddAttribute(160, "class", "muted");
        builder.AddAttribute(161, "data-canvas-revision-template", preview.LayoutTemplateId);
        builder.AddContent(162, T("New work layout", "새 작업 배치"));
        builder.AddMarkupContent(163, " · ");
        builder.AddContent(164, T(template.Title, template.KoreanTitle));
        builder.CloseElement();
        builder.AddMarkupContent(165, "\n            ");
        builder.OpenElement(166, "p");
        builder.AddAttribute(167, "data-canvas-revision-summary", "true");
        builder.AddContent(168, preview.Plan.Summary);
        builder.CloseElement();

        // The attachment's node id string is compared with each expansion target's Guid in "D"
        // format (hyphenated hex) to find the target's title.
        if (preview.Plan.Attachment is { } attachment && preview.Expansion is { } expansion)
        {
            builder.OpenElement(169, "p");
            builder.AddAttribute(170, "data-business-expansion-target", attachment.NodeId);
            builder.OpenElement(171, "strong");
            builder.AddContent(172, T("Extend beside", "이 업무의 관련 영역에 확장"));
            builder.CloseElement();
            builder.AddMarkupContent(173, " · ");
            builder.AddContent(174, expansion.Targets.First(t => t.Id.ToString("D") == attachment.NodeId).Title);
            builder.AddMarkupContent(175, "<br>");
            builder.AddContent(176, attachment.Reason);
            builder.CloseElement();
        }

        foreach (var team in preview.Plan.Teams)
        {
            builder.OpenElement(177, "article");
            builder.AddAttribute(178, "data-company-role", team.Key);
            builder.OpenElement(179, "strong");
            builder.AddContent(180, team.Title);
            builder.CloseElement();
            builder.OpenElement(181, "p");
            builder.AddContent(182, team.Purpose);
            builder.CloseElement();
            builder.CloseElement();
        }

        foreach (var assignment in preview.Plan.TeamAssignments)
        {
            builder.OpenElement(183, "article");
            builder.AddAttribute(184, "data-company-reassignment", assignment.NodeId);
            builder.OpenElement(185, "strong");
            builder.AddContent(186, T("Change team", "담당 팀 변경"));
            builder.AddMarkupContent(187, " · ");
            // Gives null when the proposal has no expansion data or no matching target; AddContent
            // then renders nothing between "·" and "→".
            builder.AddContent(188, preview.Expansion?.Targets.FirstOrDefault(t => t.Id.ToString("D") == assignment.NodeId)?.Title);
            builder.AddMarkupContent(189, " → ");
            builder.AddContent(190, assignment.Team);
            builder.CloseElement();
            builder.OpenElement(191, "p");
            builder.AddContent(192, assignment.Reason);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Lists the code project folders the plan will use; the closing note says they are
        // prepared only when their Task starts.
        if (preview.CodeProjects.Length != 0)
        {
            builder.OpenElement(193, "details");
            builder.AddAttribute(194, "data-canvas-code-projects", "true");
            builder.AddAttribute(195, "open");
            builder.OpenElement(196, "summary");
            builder.AddContent(197, T("Program folders", "프로그램별 코드 폴더"));
            builder.CloseElement();
            foreach (var selection in preview.CodeProjects)
            {
                builder.OpenElement(198, "p");
                builder.OpenElement(199, "strong");
                builder.AddContent(200, selection.Project.Title);
                builder.CloseElement();
                builder.AddMarkupContent(201, "<br>");
                builder.OpenElement(202, "code");
                builder.AddAttribute(203, "style", "overflow-wrap:anywhere");
                builder.AddContent(204, selection.Project.RelativePath);
                builder.CloseElement();
                builder.AddMarkupContent(205, "<br>");
                builder.OpenElement(206, "small");
                builder.AddContent(207, selection.Project.Purpose);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(208, "small");
            builder.AddContent(209, T("Folders are prepared when their reviewed Task starts. Applying this plan runs no code and does not move existing src.", "검토한 Task가 시작될 때 폴더를 준비합니다. 계획 적용만으로 코드를 실행하거나 기존 src를 옮기지 않습니다."));
            builder.CloseElement();
            builder.CloseElement();
        }

        // Only sources of kind "completed-task-result" are listed, read-only, under the original
        // business goal.
        if (preview.Continuation is { } continuation)
        {
            builder.OpenElement(210, "p");
            builder.AddAttribute(211, "data-canvas-continuation-goal", "true");
            builder.OpenElement(212, "strong");
            builder.AddContent(213, T("Original business goal", "원래 사업 목표"));
            builder.CloseElement();
            builder.AddMarkupContent(214, "<br>");
            builder.AddContent(215, continuation.Goal);
            builder.CloseElement();
            foreach (var source in preview.Sources.Where(s => s.Kind == "completed-task-result"))
            {
                builder.OpenElement(216, "details");
                builder.AddAttribute(217, "data-canvas-continuation-source", source.Id);
                builder.OpenElement(218, "summary");
                builder.AddContent(219, source.Title);
                builder.AddMarkupContent(220, " · ");
                builder.AddContent(221, T("Read-only completed result", "완료 결과 · 읽기 전용"));
                builder.CloseElement();
                builder.OpenElement(222, "pre");
                builder.AddContent(223, source.Content);
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.OpenElement(224, "p");
        builder.AddAttribute(225, "class", "muted");
        builder.AddContent(226, T("Review the exact changes. Everything else is preserved. Positions are calculated from the current Canvas when you apply.", "실제 변경 내용을 확인하세요. 나머지는 보존하며, 적용할 때 현재 Canvas에 맞춰 필요한 공간을 만듭니다."));
        builder.CloseElement();

        // An "update" change shows the selected note's current content as Before, found by
        // matching the source id in "D" format; any other operation is shown as a new artifact.
        foreach (var change in preview.Plan.Changes)
        {
            builder.OpenElement(227, "article");
            builder.AddAttribute(228, "data-canvas-revision-change", change.Key);
            builder.OpenElement(229, "strong");
            builder.AddContent(230, change.Title);
            builder.CloseElement();
            builder.OpenElement(231, "small");
            builder.AddContent(232, change.Operation == "update" ? T("Update selected note", "선택한 노트 수정") : T("Add new artifact / revised copy", "새 자료 / 수정본 추가"));
            builder.CloseElement();
            if (change.Operation == "update")
            {
                builder.OpenElement(233, "details");
                builder.OpenElement(234, "summary");
                builder.AddContent(235, T("Before", "수정 전"));
                builder.CloseElement();
                builder.OpenElement(236, "pre");
                builder.AddContent(237, preview.Sources.First(s => s.Id.ToString("D") == change.NodeId).Content);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(238, "details");
            builder.AddAttribute(239, "open");
            builder.OpenElement(240, "summary");
            builder.AddContent(241, T("After", "수정 후"));
            builder.CloseElement();
            builder.OpenElement(242, "pre");
            builder.AddContent(243, change.Content);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        foreach (var work in preview.Plan.Work)
        {
            builder.OpenElement(244, "article");
            builder.AddAttribute(245, "data-canvas-revision-work", work.Key);
            builder.OpenElement(246, "strong");
            builder.AddContent(247, work.Title);
            builder.CloseElement();
            builder.OpenElement(248, "small");
            builder.AddContent(249, T("New Task · not started", "새 Task · 아직 실행하지 않음"));
            builder.CloseElement();
            builder.AddMarkupContent(250, "\n                ");
            builder.OpenElement(251, "small");
            builder.AddAttribute(252, "data-canvas-work-dependencies", work.Key);
            // Each key in After is turned into the title of the work item with that key, or shown
            // raw if none matches; After ["research"], whose item is titled "Market research",
            // reads "Needs completed results from: Market research".
            builder.AddContent(253, work.After.Length == 0
                ? T("Independent · can run in parallel", "독립 업무 · 병렬 실행 가능")
                : T("Needs completed results from: ", "선행 업무 결과 필요: ") + string.Join(", ",
                    work.After.Select(key => preview.Plan.Work.FirstOrDefault(w => w.Key == key)?.Title ?? key)));
            builder.CloseElement();
            builder.AddMarkupContent(254, "\n                ");
            builder.OpenElement(255, "pre");
            builder.AddContent(256, work.Instruction);
            builder.CloseElement();
            if (work.CodeProject.Length > 0)
            {
                builder.OpenElement(257, "small");
                builder.AddContent(258, T("Program folder", "코드 폴더"));
                builder.AddMarkupContent(259, " · ");
                // The work item's code project key is looked up among the proposal's code projects
                // to show its relative folder path.
                builder.AddContent(260, preview.CodeProjects.Single(p => p.Key == work.CodeProject).Project.RelativePath);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Visuals are arrangement proposals only; the kind label and the heading make clear they
        // are not extra Tasks.
        if (preview.Plan.Visuals.Length != 0)
        {
            builder.OpenElement(261, "h3");
            builder.AddContent(262, T("Spatial presentation · not extra Tasks", "공간 표현 · 추가 업무가 아닙니다"));
            builder.CloseElement();
            foreach (var visual in preview.Plan.Visuals)
            {
                builder.OpenElement(263, "article");
                builder.AddAttribute(264, "data-canvas-visual-proposal", visual.Key);
                builder.OpenElement(265, "strong");
                builder.AddContent(266, visual.Title);
                builder.CloseElement();
                builder.OpenElement(267, "small");
                builder.AddContent(268, VisualKind(visual.Kind));
                builder.CloseElement();
                if (visual.Text.Length > 0)
                {
                    builder.OpenElement(269, "p");
                    builder.AddContent(270, visual.Text);
                    builder.CloseElement();
                }
                if (visual.Items.Length != 0)
                {
                    builder.OpenElement(271, "ul");
                    foreach (var item in visual.Items)
                    {
                        builder.OpenElement(272, "li");
                        builder.AddContent(273, item);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.OpenElement(274, "small");
                builder.AddContent(275, T("References", "연결할 자료"));
                builder.AddMarkupContent(276, " · ");
                builder.AddContent(277, string.Join(", ", visual.Sources));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(278, "p");
            builder.AddAttribute(279, "class", "muted");
            builder.AddContent(280, T("Headings and ordinary items are explanatory, not verified results or executable jobs. Referenced Task states come from the existing runtime. No source nodes move for presentation-only edits.", "제목·일반 항목은 설명이며 검증된 결과나 실행 업무가 아닙니다. 업무 상태는 기존 실행기에서 가져옵니다. 표현만 수정할 때 원래 노드는 이동하지 않습니다."));
            builder.CloseElement();
        }

        // Existing Tasks the proposal touches are listed with their status so the user can review
        // them before applying.
        if (preview.AffectedTasks.Length != 0)
        {
            builder.OpenElement(281, "h3");
            builder.AddContent(282, T("Existing Tasks to review", "영향을 확인할 기존 Task"));
            builder.CloseElement();
            foreach (var impact in preview.AffectedTasks)
            {
                builder.OpenElement(283, "p");
                builder.AddContent(284, impact.Title);
                builder.AddMarkupContent(285, " · ");
                builder.AddContent(286, impact.Status);
                builder.CloseElement();
            }
            builder.OpenElement(287, "p");
            builder.AddAttribute(288, "class", "muted");
            builder.AddContent(289, T("Their old runs are preserved, not automatically replayed. Running Tasks must stop before their source notes can be overwritten.", "과거 실행은 보존하고 자동으로 다시 돌리지 않습니다. 실행 중인 Task의 입력을 덮어쓰려면 먼저 해당 실행을 멈춰야 합니다."));
            builder.CloseElement();
        }

        builder.OpenElement(290, "div");
        builder.AddAttribute(291, "class", "canvas-workspace-actions");
        builder.OpenElement(292, "button");
        builder.AddAttribute(293, "type", "button");
        builder.AddAttribute(294, "data-canvas-revision-apply", "true");
        builder.AddAttribute(295, "disabled", _busy);
        builder.AddAttribute(296, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Apply));
        builder.AddContent(297, T("Apply to Canvas", "Canvas에 적용"));
        builder.CloseElement();
        builder.OpenElement(298, "button");
        builder.AddAttribute(299, "type", "button");
        builder.AddAttribute(300, "disabled", _busy);
        // Drops the preview and goes back to the request entry, keeping the typed request and the
        // chosen results.
        builder.AddAttribute(301, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _preview = null; }));
        builder.AddContent(302, T("Revise request", "요청 다시 작성"));
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the outcome counts, the business start controls when a business plan matches, and a
    /// run/details button pair for each new Task.
    /// </summary>
    private void RenderApplied(RenderTreeBuilder builder, CanvasWorkspaceApplied applied)
    {
        builder.OpenElement(303, "p");
        builder.AddAttribute(304, "data-canvas-revision-applied", "true");
        builder.AddContent(305, T("Canvas updated. Existing outcomes are preserved.", "Canvas에 반영했습니다. 기존 실행 결과는 보존했습니다."));
        builder.CloseElement();
        builder.AddMarkupContent(306, "\n            ");
        builder.OpenElement(307, "p");
        builder.AddContent(308, T("Changed", "수정"));
        builder.AddContent(309, " ");
        builder.AddContent(310, applied.ChangedNodes.Length);
        builder.AddMarkupContent(311, " · ");
        builder.AddContent(312, T("Added", "자료 추가"));
        builder.AddContent(313, " ");
        builder.AddContent(314, applied.NewNodes.Length);
        builder.AddMarkupContent(315, " · ");
        builder.AddContent(316, T("Tasks", "Task"));
        builder.AddContent(317, " ");
        builder.AddContent(318, applied.NewTasks.Length);
        builder.AddMarkupContent(319, " · ");
        builder.AddContent(320, T("Made room", "주변 노드 이동"));
        builder.AddContent(321, " ");
        builder.AddContent(322, applied.MovedNodes);
        builder.CloseElement();

        // Read once per render and shared by every Task button's CanStart check below.
        var prepared = Map.ReadCanvasPreparedWork(null);
        // Business controls appear only when a business work plan's id equals the applied
        // ProposalId.
        var business = Map.ReadCanvasBusinessWorkPlans(null).FirstOrDefault(p => p.Id == applied.ProposalId);
        if (business is not null)
        {
            builder.OpenElement(323, "p");
            builder.AddAttribute(324, "class", "muted");
            builder.AddContent(325, T("Run the reviewed assignments together. Independent work runs in parallel; dependent work receives completed results. No extra publishing or spending permission is granted.", "검토한 업무들을 함께 진행합니다. 독립 업무는 병렬로, 후속 업무는 완료된 결과를 받아 처리합니다. 게시·지출 권한은 추가되지 않습니다."));
            builder.CloseElement();
            builder.AddMarkupContent(326, "\n                ");
            builder.OpenElement(327, "label");
            builder.AddContent(328, T("AI request limit", "AI 요청 한도"));
            builder.AddContent(329, " ");
            builder.OpenElement(330, "input");
            builder.AddAttribute(331, "type", "number");
            builder.AddAttribute(332, "min", "4");
            builder.AddAttribute(333, "max", "512");
            builder.AddAttribute(334, "style", "width:70px");
            // Formatting and parsing use the invariant culture, so the number reads the same
            // whatever the UI language.
            builder.AddAttribute(335, "value", BindConverter.FormatValue(_businessRequestLimit, CultureInfo.InvariantCulture));
            builder.AddAttribute(336, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => { _businessRequestLimit = value; }, _businessRequestLimit, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(337, "\n                ");
            builder.OpenElement(338, "button");
            builder.AddAttribute(339, "type", "button");
            builder.AddAttribute(340, "data-canvas-revision-start-business", business.Id);
            // The 4–512 check repeats the input's min and max, so a value typed outside the range
            // keeps the button disabled even though the binder stores it.
            builder.AddAttribute(341, "disabled", _busy || !business.CanStart || _started.Contains(business.Id) || _businessRequestLimit < 4 || _businessRequestLimit > 512);
            builder.AddAttribute(342, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartBusiness(business.Id)));
            builder.AddContent(343, T("Run business work", "사업 업무 시작"));
            builder.CloseElement();
            builder.AddMarkupContent(344, "\n                ");
            builder.OpenElement(345, "button");
            builder.AddAttribute(346, "type", "button");
            // Passes the business plan id through OnTaskSelected so the parent can open the
            // horizontal business map.
            builder.AddAttribute(347, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnTaskSelected.InvokeAsync(business.Id)));
            builder.AddContent(348, T("Show horizontal business map on Canvas", "Canvas에서 사업 구조 가로로 펼치기"));
            builder.CloseElement();
            if (business.HoldReason.Length > 0)
            {
                builder.OpenElement(349, "p");
                builder.AddAttribute(350, "class", "error");
                builder.AddContent(351, business.HoldReason);
                builder.CloseElement();
            }
        }

        // Each new Task gets a run button and a button that opens its dedicated view.
        foreach (var id in applied.NewTasks)
        {
            builder.OpenElement(352, "button");
            builder.AddAttribute(353, "type", "button");
            builder.AddAttribute(354, "data-canvas-revision-start-task", id);
            // A Task can be run only when the prepared-work list has a matching startable entry
            // and the Task is not already in flight.
            builder.AddAttribute(355, "disabled", _busy || _started.Contains(id) || !prepared.Any(r => r.Id == id && r.CanStart));
            builder.AddAttribute(356, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartTask(id)));
            builder.AddContent(357, T("Run", "실행"));
            builder.AddMarkupContent(358, " · ");
            // Uses the panel snapshot's title, or the word "Task" when there is no snapshot yet.
            builder.AddContent(359, Map.GetCanvasTaskPanelSnapshot(id)?.Title ?? "Task");
            builder.CloseElement();
            builder.OpenElement(360, "button");
            builder.AddAttribute(361, "type", "button");
            builder.AddAttribute(362, "data-canvas-revision-task-details", id);
            builder.AddAttribute(363, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnTaskSelected.InvokeAsync(id)));
            builder.AddContent(364, T("Dedicated Task view", "Task 전용 화면"));
            builder.CloseElement();
        }

        builder.OpenElement(365, "p");
        builder.AddAttribute(366, "class", "muted");
        builder.AddContent(367, T("Each new Task uses the existing runtime and permissions, with up to 12 requests and a 20-minute admission window. Publishing, sending and spending still need their existing approvals. Undo restores the Canvas edit; it cannot reverse already executed work.", "새 Task는 기존 실행기와 권한으로 처리하며 최대 12회 요청·20분 시작 허용 시간을 사용합니다. 게시·발송·지출은 별도 승인 범위를 따릅니다. 되돌리기는 Canvas 편집을 복원하지만 이미 실행한 일까지 취소하지는 못합니다."));
        builder.CloseElement();
    }

    /// <summary>
    /// Every rule is scoped under .canvas-workspace-editor (apart from the staged choice and the
    /// action row), so the panel's look does not leak into the Canvas. The panel is fixed on the
    /// right, and a narrower layout applies at widths of 650px and below.
    /// </summary>
    private const string EditorStyles = "<style>\n.canvas-staged-choice{display:flex;align-items:center;gap:7px;margin:10px 0;font:13px/1.6 system-ui}.canvas-staged-choice input{width:16px;height:16px}.canvas-workspace-editor{position:fixed;right:24px;top:78px;width:min(580px,calc(100vw - 48px));max-height:calc(100dvh - 210px);z-index:2200;display:flex;flex-direction:column;background:#f8faf9;color:#253442;border:1px solid #bccad1;border-radius:14px;box-shadow:0 18px 65px #14223738;pointer-events:auto;font:14px/1.65 system-ui;overflow:hidden}.canvas-workspace-editor header{display:flex;align-items:center;justify-content:space-between;gap:14px;padding:16px 20px;border-bottom:1px solid #d7e0e4;background:#fff}.canvas-workspace-editor h2{font-size:20px;margin:2px 0}.canvas-workspace-editor h3{font-size:15px}.canvas-workspace-editor small{display:block;color:#697a85;font-size:11px}.canvas-workspace-scroll{overflow:auto;min-height:0;padding:18px 20px;overscroll-behavior:contain}.canvas-workspace-editor p{margin:6px 0 13px;overflow-wrap:anywhere;white-space:pre-wrap}.canvas-workspace-editor .muted{font-size:12px;color:#617381}.canvas-workspace-editor button{padding:8px 12px;border:1px solid #b9c8cf;border-radius:7px;background:#fff;color:#2b4452;font:13px system-ui;cursor:pointer;margin:4px 6px 4px 0}.canvas-workspace-editor button:disabled{opacity:.45;cursor:default}.canvas-workspace-editor button:focus-visible,.canvas-workspace-editor textarea:focus-visible{outline:2px solid #637f91;outline-offset:3px}.canvas-workspace-editor textarea{box-sizing:border-box;width:100%;padding:12px;border:1px solid #afbec8;border-radius:8px;background:#fff;color:#253442;font:14px/1.65 system-ui;resize:vertical;margin:6px 0 12px}.canvas-workspace-editor article{background:#fff;border:1px solid #d0dbe0;border-radius:9px;padding:13px;margin:10px 0}.canvas-workspace-editor pre{font:13px/1.7 system-ui;white-space:pre-wrap;overflow-wrap:anywhere;max-height:280px;overflow:auto;margin:8px 0}.canvas-workspace-editor summary{cursor:pointer;font-size:12px;margin-top:8px}.canvas-workspace-actions{display:flex;flex-wrap:wrap;gap:6px}.canvas-workspace-editor [data-canvas-revision-apply]{background:#344953;color:#fff}.canvas-workspace-editor .error{color:#963f32;background:#fff1ec;padding:10px;border-radius:7px}@media(max-width:650px){.canvas-workspace-editor{right:10px;top:64px;width:calc(100vw - 20px);max-height:calc(100dvh - 190px)}.canvas-workspace-scroll{padding:14px}}\n</style>";
}
