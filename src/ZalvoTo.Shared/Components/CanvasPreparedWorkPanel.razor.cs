/*
 * Renders a hand-built Blazor panel that lists a Canvas's reviewed business plans and individual
 * prepared work rows, with buttons to start, stop, recover, continue or inspect them. All data
 * comes from MindMapStateService read calls, which ReadBusinessView copies into _rows, _plans and
 * _progress. That read runs on init, on each coalesced service change event, and after every
 * operation finishes. Start-style actions mark the id in _starting, fire the service call without
 * awaiting it, and let Observe await it, clear the mark, record any error and re-read. Every read
 * and action is gated by ViewCurrent, and when a change event finds the view no longer current the
 * panel asks its parent to close.
 */
using System.Globalization;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ZalvoTo.Shared.Components;

/// <summary>
/// Execution control for reviewed Canvas business work and follow-up work.
/// </summary>
public class CanvasPreparedWorkPanel : ComponentBase, IDisposable
{
    [Inject] private AppLanguageService Language { get; set; } = null!;
    /// <summary>
    /// Source of every row, plan, usage and progress value, and target of every action; its two
    /// change events are subscribed in OnInitialized and removed in Dispose.
    /// </summary>
    [Inject] private MindMapStateService Map { get; set; } = null!;
    [Parameter] public EventCallback OnClose { get; set; }
    /// <summary>
    /// Null means the whole Canvas is shown; when set, its PlanId scopes every read and is checked
    /// through IsCanvasOperationViewCurrent.
    /// </summary>
    [Parameter] public CanvasBusinessControlsSelection? Selection { get; set; }
    /// <summary>
    /// The three callbacks below are invoked only through OpenTask, ExpandBusiness and
    /// ContinueBusiness, so they never fire once ViewCurrent is false.
    /// </summary>
    [Parameter] public EventCallback<Guid> OnTaskSelected { get; set; }
    [Parameter] public EventCallback<Guid> OnContinueBusiness { get; set; }
    [Parameter] public EventCallback<Guid> OnExpandBusiness { get; set; }

    /// <summary>
    /// Emitted as raw markup after the section on every render; all rules are scoped under the
    /// canvas-prepared-work class.
    /// </summary>
    private const string PanelStyle = "<style>\n.canvas-prepared-work{position:fixed;right:24px;top:78px;width:min(420px,calc(100vw - 48px));max-height:calc(100dvh - 220px);z-index:2200;display:flex;flex-direction:column;background:#f8faf9;color:#253442;border:1px solid #bccad1;border-radius:14px;box-shadow:0 18px 65px #14223738;pointer-events:auto;font:13px/1.6 system-ui;overflow:hidden}.canvas-prepared-work header{display:flex;align-items:center;justify-content:space-between;padding:14px 18px;border-bottom:1px solid #d7e0e4;background:#fff}.canvas-prepared-work h2{font-size:18px;margin:2px 0}.canvas-prepared-work small,.canvas-prepared-work .muted{font-size:11px;color:#63747e}.canvas-prepared-work-scroll{overflow:auto;min-height:0;padding:14px 18px;overscroll-behavior:contain}.canvas-prepared-work p{margin:6px 0 10px;overflow-wrap:anywhere}.canvas-prepared-work article{border-top:1px solid #d4dee2;padding:12px 0}.canvas-prepared-work button{border:1px solid #afbec8;border-radius:7px;padding:6px 9px;background:#fff;color:#30434d;font:12px system-ui;cursor:pointer}.canvas-prepared-work button:disabled{opacity:.45;cursor:default}.canvas-prepared-work .actions{display:flex;flex-wrap:wrap;gap:7px;margin-top:7px}.canvas-prepared-work .state{margin:2px 0;color:#566f7b}.canvas-prepared-work .error{color:#963f32}.canvas-prepared-work pre{font:12px/1.6 system-ui;white-space:pre-wrap;overflow-wrap:anywhere;max-height:220px;overflow:auto}.canvas-prepared-work .summary{font-weight:600}.canvas-prepared-work summary{cursor:pointer;margin-top:8px}\n</style>";

    /// <summary>
    /// Output order is header, intro, summary counts, empty or unprepared notices, request-limit
    /// input, one region per plan, one region per row, then the footer note and the style block.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "canvas-prepared-work");
        builder.AddAttribute(2, "data-canvas-prepared-work", "true");
        builder.AddAttribute(3, "data-canvas-business-controls", Selection?.PlanId);
        builder.AddAttribute(4, "aria-label", T("Business work controls", "사업 업무 제어"));
        builder.AddAttribute(5, "data-disable-mindcanvas-hotkeys", "true");
        // Stops keydown, wheel and click from bubbling to ancestor handlers, alongside the
        // hotkey-disable marker attribute.
        builder.AddEventStopPropagationAttribute(6, "onkeydown", true);
        builder.AddEventStopPropagationAttribute(7, "onwheel", true);
        builder.AddEventStopPropagationAttribute(8, "onclick", true);

        builder.OpenElement(9, "header");
        builder.OpenElement(10, "div");
        builder.AddMarkupContent(11, "<small>CANVAS → TASK</small>");
        builder.OpenElement(12, "h2");
        builder.AddContent(13, T("Business goals and work", "사업 목표와 실행"));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "type", "button");
        builder.AddAttribute(16, "aria-label", "Close prepared work");
        // Close goes straight to the parent callback, without the ViewCurrent check that the other
        // actions use.
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.AddMarkupContent(18, "×");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "canvas-prepared-work-scroll");
        builder.OpenElement(21, "p");
        // The intro wording depends only on whether a single business is selected.
        builder.AddContent(22, Selection is null
            ? T("Run reviewed business work or inspect an individual job below.", "검토된 사업 업무를 실행하거나 아래에서 개별 업무를 확인하세요.")
            : T("Controls for this business. Opening this view does not start work.", "선택한 사업의 실행 화면입니다. 열기만 해서는 업무가 시작되지 않습니다."));
        builder.CloseElement();

        builder.OpenElement(23, "p");
        builder.AddAttribute(24, "class", "summary");
        builder.AddAttribute(25, "data-canvas-prepared-summary", "true");
        builder.AddContent(26, T("Prepared", "준비됨"));
        builder.AddContent(27, " ");
        // Counts are recomputed over _rows on each render, and plans are not counted. Example:
        // three rows where one has CanStart, one is Busy and one has status "completed" render
        // "Prepared 1 · Active 1 · Completed 1".
        builder.AddContent(28, _rows.Count(r => r.CanStart));
        builder.AddMarkupContent(29, " · ");
        builder.AddContent(30, T("Active", "실행 중"));
        builder.AddContent(31, " ");
        builder.AddContent(32, _rows.Count(r => r.Busy));
        builder.AddMarkupContent(33, " · ");
        builder.AddContent(34, T("Completed", "완료"));
        builder.AddContent(35, " ");
        builder.AddContent(36, _rows.Count(r => r.Status == "completed"));
        builder.CloseElement();

        // The empty message appears only in the whole-Canvas view; a selected business gets the
        // unprepared notice below instead.
        if (_rows.Length == 0 && Selection is null)
        {
            builder.OpenElement(37, "p");
            builder.AddContent(38, T("No reviewed follow-up jobs on this Canvas yet. Use Edit Canvas to prepare work.", "아직 검토된 후속 업무가 없습니다. ‘캔버스 수정’에서 먼저 업무를 준비하세요."));
            builder.CloseElement();
        }

        // A selected business with no plan rows yet can only be inspected, by passing its PlanId
        // to OpenTask.
        if (_plans.Length == 0 && Selection is { } selected && ViewCurrent)
        {
            builder.OpenElement(39, "p");
            builder.AddAttribute(40, "role", "status");
            builder.AddAttribute(41, "data-canvas-business-unprepared", "true");
            builder.AddContent(42, T("Business work is not ready yet. Inspect the original request for its progress or failure before continuing.", "사업 업무가 아직 준비되지 않았습니다. 원래 요청을 열어 진행 상태나 실패 원인을 확인하세요."));
            builder.CloseElement();
            builder.OpenElement(43, "button");
            builder.AddAttribute(44, "type", "button");
            builder.AddAttribute(45, "data-canvas-business-request", selected.PlanId);
            builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenTask(selected.PlanId)));
            builder.AddContent(47, T("Inspect original request", "원래 요청 확인"));
            builder.CloseElement();
        }

        if (_plans.Length != 0)
        {
            // The limit input appears only while at least one plan can start, and its value is
            // passed to every StartBusiness call.
            if (_plans.Any(p => p.CanStart))
            {
                builder.OpenElement(48, "label");
                builder.AddAttribute(49, "class", "summary");
                builder.AddContent(50, T("Request limit for new business work", "새 사업 업무의 AI 요청 한도"));
                builder.AddContent(51, " ");
                builder.OpenElement(52, "input");
                builder.AddAttribute(53, "type", "number");
                // The min and max attributes are only browser hints; the same 4–512 range is
                // enforced by disabling the plan start button.
                builder.AddAttribute(54, "min", "4");
                builder.AddAttribute(55, "max", "512");
                builder.AddAttribute(56, "style", "width:70px");
                builder.AddAttribute(57, "value", BindConverter.FormatValue(_maxRequests, CultureInfo.InvariantCulture));
                // The binder parses the changed text with the invariant culture and hands the int
                // to SetMaxRequests.
                builder.AddAttribute(58, "onchange", EventCallback.Factory.CreateBinder(this, SetMaxRequests, _maxRequests, CultureInfo.InvariantCulture));
                // Tells the renderer that the onchange binding updates the value attribute.
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }
            foreach (var plan in _plans)
            {
                // Each region gives RenderPlan its own sequence-number scope, so its numbers can
                // restart at 0 for every plan.
                builder.OpenRegion(59);
                RenderPlan(builder, plan);
                builder.CloseRegion();
            }
        }

        foreach (var row in _rows)
        {
            // Rows get their own regions for the same reason; rows that belong to a plan are
            // listed here as well as inside that plan's operations panel.
            builder.OpenRegion(60);
            RenderRow(builder, row);
            builder.CloseRegion();
        }

        builder.OpenElement(61, "p");
        builder.AddAttribute(62, "class", "muted");
        builder.AddContent(63, T("Closing this list does not stop jobs. Inspect a job to stop or resume it. Files, network, external actions and request limits retain the existing Task permissions. Completed jobs are not replayed by reopening this list.", "이 목록을 닫아도 업무는 계속됩니다. 중지하거나 이어하려면 업무 상세 화면을 여세요. 파일·네트워크·외부 행동·요청 한도는 기존 Task 권한을 따릅니다. 다시 열어도 완료된 업무를 재실행하지 않습니다."));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(64, PanelStyle);
    }

    private void RenderPlan(RenderTreeBuilder builder, CanvasBusinessWorkPlanRow plan)
    {
        builder.OpenElement(0, "article");
        builder.AddAttribute(1, "data-canvas-business-plan", plan.Id);
        builder.AddAttribute(2, "data-status", plan.Status);
        // Keyed by plan id so each article keeps its identity when the list order changes between
        // reads.
        builder.SetKey(plan.Id);
        builder.OpenElement(3, "strong");
        builder.AddContent(4, plan.Title);
        builder.CloseElement();

        builder.OpenElement(5, "p");
        builder.AddAttribute(6, "class", "state");
        builder.AddContent(7, PlanState(plan.Status));
        builder.AddMarkupContent(8, " · ");
        builder.AddContent(9, T("Completed", "완료"));
        builder.AddContent(10, " ");
        builder.AddContent(11, plan.Completed);
        builder.AddContent(12, " / ");
        builder.AddContent(13, plan.Total);
        builder.AddMarkupContent(14, " · ");
        builder.AddContent(15, T("Active", "실행 중"));
        builder.AddContent(16, " ");
        builder.AddContent(17, plan.Active);
        builder.CloseElement();

        builder.OpenElement(18, "small");
        builder.AddContent(19, T("Independent assignments run together. Required results unlock the next assignment on its original Canvas node.", "독립 업무는 함께 진행하고, 필요한 결과가 갖춰지면 다음 업무를 원래 캔버스 노드에서 시작합니다."));
        builder.CloseElement();

        // The partial/failed notice is suppressed when the plan has a run and Map reports that the
        // run's allowance can be reviewed.
        if (plan.Status is "partial" or "failed"
            && !(plan.RunId is Guid reviewedRun && Map.CanReviewCanvasBusinessAllowance(plan.Id, reviewedRun)))
        {
            builder.OpenElement(20, "p");
            builder.AddAttribute(21, "class", "error");
            builder.AddAttribute(22, "data-business-partial", "true");
            builder.AddContent(23, T("Successful work is saved. Open the failed Task below and retry its unfinished steps. Once it completes, continue this business from the repaired results.", "성공한 업무는 저장되어 있습니다. 아래에서 실패한 Task를 열어 미완료 부분을 재시도하세요. 완료되면 복구된 결과로 이 사업을 이어갈 수 있습니다."));
            builder.CloseElement();
        }
        if (plan.HoldReason.Length > 0)
        {
            builder.OpenElement(24, "p");
            builder.AddAttribute(25, "class", "error");
            builder.AddContent(26, plan.HoldReason);
            builder.CloseElement();
        }
        // Errors are keyed by plan id, and are written by Observe or StopBusiness.
        if (_errors.TryGetValue(plan.Id, out var error))
        {
            builder.OpenElement(27, "p");
            builder.AddAttribute(28, "class", "error");
            builder.AddAttribute(29, "role", "alert");
            builder.AddContent(30, error);
            builder.CloseElement();
        }
        // Rendered for any plan with a run. Busy mirrors the plan's _starting mark, and keying by
        // run id gives each new run a fresh component instance.
        if (plan.RunId is Guid allowanceRun)
        {
            builder.OpenComponent<CanvasBusinessAllowance>(31);
            builder.AddComponentParameter(32, "ProposalId", plan.Id);
            builder.AddComponentParameter(33, "RunId", allowanceRun);
            builder.AddComponentParameter(34, "Busy", _starting.Contains(plan.Id));
            builder.AddComponentParameter(35, "OnConfirm", EventCallback.Factory.Create<Guid>(this, token => IncreaseAllowance(plan.Id, token)));
            builder.SetKey(allowanceRun);
            builder.CloseComponent();
        }

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "actions");
        builder.OpenElement(38, "button");
        builder.AddAttribute(39, "type", "button");
        builder.AddAttribute(40, "data-canvas-business-start", plan.Id);
        // Disabled when the plan cannot start, a start is already in flight, or the limit is
        // outside 4–512. Example: a typed value of 600 disables the button until the value is
        // lowered.
        builder.AddAttribute(41, "disabled", !plan.CanStart || _starting.Contains(plan.Id) || _maxRequests < 4 || _maxRequests > 512);
        builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartBusiness(plan.Id)));
        builder.AddContent(43, T("Run business work", "사업 업무 시작"));
        builder.CloseElement();

        // The recover button appears only when Map counts at least one recovered item for this
        // plan and run.
        if (plan.RunId is Guid recoveredRun && Map.CountRecoveredCanvasBusinessWork(plan.Id, recoveredRun) > 0)
        {
            builder.OpenElement(44, "button");
            builder.AddAttribute(45, "type", "button");
            builder.AddAttribute(46, "data-canvas-business-recover", plan.Id);
            builder.AddAttribute(47, "disabled", _starting.Contains(plan.Id));
            builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ContinueRecoveredBusiness(plan.Id, recoveredRun)));
            builder.AddContent(49, T("Continue from repaired results", "복구된 결과로 이어가기"));
            builder.CloseElement();
        }
        // The stop button needs a run id, and either active work or a status of running or one of
        // the three waiting states.
        if (plan.RunId is Guid runId
            && (plan.Active > 0 || plan.Status is "running" or "waiting-event" or "waiting-decision" or "waiting-recovery"))
        {
            builder.OpenElement(50, "button");
            builder.AddAttribute(51, "type", "button");
            builder.AddAttribute(52, "data-canvas-business-stop", plan.Id);
            // Disabled while this panel's own stop request is pending or the service already
            // reports stopping.
            builder.AddAttribute(53, "disabled", _stopping.Contains(plan.Id) || plan.Status == "stopping");
            builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StopBusiness(plan.Id, runId)));
            builder.AddContent(55, T("Stop this business work", "이 사업 업무 중지"));
            builder.CloseElement();
        }
        if (OnExpandBusiness.HasDelegate)
        {
            builder.OpenElement(56, "button");
            builder.AddAttribute(57, "type", "button");
            builder.AddAttribute(58, "data-canvas-business-expand", plan.Id);
            builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExpandBusiness(plan.Id)));
            builder.AddContent(60, T("Add a request to this business", "이 사업에 요청 추가"));
            builder.CloseElement();
        }
        // "Plan next work" needs at least one completed assignment and a parent that handles it.
        if (plan.Completed > 0 && OnContinueBusiness.HasDelegate)
        {
            builder.OpenElement(61, "button");
            builder.AddAttribute(62, "type", "button");
            builder.AddAttribute(63, "data-canvas-business-continue", plan.Id);
            builder.AddAttribute(64, "disabled", plan.Status == "stopping");
            builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ContinueBusiness(plan.Id)));
            builder.AddContent(66, T("Plan next work from results", "결과로 다음 업무 설계"));
            builder.CloseElement();
        }
        builder.OpenElement(67, "button");
        builder.AddAttribute(68, "type", "button");
        // This button passes the plan id, not an execution id, to the task-selection callback.
        builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenTask(plan.Id)));
        builder.AddContent(70, T("Inspect original request", "원래 요청 확인"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<CanvasBusinessOperationsPanel>(71);
        builder.AddComponentParameter(72, "ProposalId", plan.Id);
        // The operations panel receives only the rows whose BusinessPlanId matches this plan.
        builder.AddComponentParameter(73, "Rows", _rows.Where(r => r.BusinessPlanId == plan.Id).ToArray());
        builder.AddComponentParameter(74, "Status", plan.Status);
        builder.AddComponentParameter(75, "CurrentRunId", plan.RunId);
        builder.AddComponentParameter(76, "OnTaskSelected", EventCallback.Factory.Create<Guid>(this, OpenTask));
        builder.SetKey(plan.Id);
        builder.CloseComponent();

        builder.OpenElement(77, "details");
        builder.AddAttribute(78, "class", "business-results");
        builder.OpenElement(79, "summary");
        builder.AddContent(80, T("Business goal and results", "사업 목표와 결과"));
        builder.CloseElement();
        builder.OpenComponent<CanvasBusinessProgressView>(81);
        // Progress is looked up by plan id in the dictionary built from the same _plans read.
        builder.AddComponentParameter(82, "Progress", _progress.GetValueOrDefault(plan.Id));
        builder.AddComponentParameter(83, "OnTaskSelected", EventCallback.Factory.Create<Guid>(this, OpenTask));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders one prepared work row, keyed by its id: state line, step and usage figures,
    /// dependency and hold notices, actions, and result.
    /// </summary>
    private void RenderRow(RenderTreeBuilder builder, CanvasPreparedWorkRow row)
    {
        builder.OpenElement(0, "article");
        builder.AddAttribute(1, "data-canvas-prepared-row", row.Id);
        builder.AddAttribute(2, "data-status", row.Status);
        builder.AddAttribute(3, "data-busy", row.Busy.ToString().ToLowerInvariant());
        builder.SetKey(row.Id);
        builder.OpenElement(4, "strong");
        builder.AddContent(5, row.Title);
        builder.CloseElement();

        builder.OpenElement(6, "p");
        builder.AddAttribute(7, "class", "state");
        // State priority: Busy wins over CanStart, and the service's StatusLabel is used only when
        // neither applies.
        builder.AddContent(8, row.Busy ? T("Working", "실행 중") : row.CanStart ? T("Ready · not started", "준비됨 · 미실행") : row.StatusLabel);
        builder.CloseElement();

        if (row.Steps > 0)
        {
            builder.OpenElement(9, "small");
            builder.AddContent(10, T("Completed steps", "완료 단계"));
            builder.AddContent(11, " ");
            builder.AddContent(12, row.CompletedSteps);
            builder.AddContent(13, " / ");
            builder.AddContent(14, row.Steps);
            builder.CloseElement();
        }

        // Usage is shown only for rows that have an execution and for which Map returns usage
        // data.
        if (row.ExecutionId != Guid.Empty && Map.GetTaskRequestUsage(row.ExecutionId) is { } usage)
        {
            // Attempts with both token counts are summed for tokens; attempts with a cost are
            // summed for USD. Each filter is independent.
            var counted = usage.Attempts.Where(a => a.InputTokens.HasValue && a.OutputTokens.HasValue).ToArray();
            var priced = usage.Attempts.Where(a => a.CostUsd.HasValue).ToArray();
            builder.OpenElement(15, "p");
            builder.AddAttribute(16, "class", "state");
            builder.AddAttribute(17, "data-canvas-work-usage", row.Id);
            builder.AddContent(18, T("AI requests", "AI 요청"));
            builder.AddContent(19, " ");
            builder.AddContent(20, usage.Attempts.Count);
            builder.AddMarkupContent(21, " · ");
            builder.AddContent(22, T("Model", "모델"));
            builder.AddContent(23, " ");
            builder.AddContent(24, string.Join(", ", usage.Attempts.Select(a => a.Model).Distinct(StringComparer.OrdinalIgnoreCase)));
            builder.AddMarkupContent(25, " · ");
            builder.AddContent(26, T("Tokens in/out", "토큰 입력/출력"));
            builder.AddContent(27, " ");
            // "+" marks a lower bound, because some attempts lacked counts. Example: three
            // attempts, two reporting 1200/300 and 800/200, render "2,000/500+"; N0 uses the
            // current culture's grouping.
            builder.AddContent(28, counted.Length == 0
                ? T("not reported", "미제공")
                : counted.Sum(a => a.InputTokens.GetValueOrDefault()).ToString("N0") + "/"
                    + counted.Sum(a => a.OutputTokens.GetValueOrDefault()).ToString("N0")
                    + (counted.Length == usage.Attempts.Count ? "" : "+"));
            builder.AddMarkupContent(29, " · ");
            builder.AddContent(30, T("USD reported", "확인된 USD 비용"));
            builder.AddContent(31, " ");
            // Cost is formatted invariantly with up to six decimals. Example: 0.0125 and 0.003
            // render "$0.0155", with "+" if any attempt lacked a cost.
            builder.AddContent(32, priced.Length == 0
                ? T("not reported", "미제공")
                : "$" + priced.Sum(a => a.CostUsd.GetValueOrDefault()).ToString("0.######", CultureInfo.InvariantCulture)
                    + (priced.Length == usage.Attempts.Count ? "" : "+"));
            builder.CloseElement();
        }

        if (row.AfterTitles.Length != 0)
        {
            builder.OpenElement(33, "p");
            builder.AddAttribute(34, "class", "state");
            builder.AddContent(35, T("Needs results from", "선행 업무"));
            builder.AddContent(36, " : ");
            builder.AddContent(37, string.Join(", ", row.AfterTitles));
            builder.CloseElement();
        }

        // "linked-business-work" points to the plan button and "code-project-changed" gets its own
        // notice; any other non-empty reason falls to the generic changed-sources message.
        if (row.HoldReason == "linked-business-work")
        {
            builder.OpenElement(38, "p");
            builder.AddAttribute(39, "class", "muted");
            builder.AddContent(40, T("Use Run business work above; its saved order and results control when this assignment starts.", "위의 ‘사업 업무 시작’을 사용하세요. 저장된 순서와 선행 결과에 따라 이 업무가 시작됩니다."));
            builder.CloseElement();
        }
        else if (row.HoldReason == "code-project-changed")
        {
            builder.OpenElement(41, "p");
            builder.AddAttribute(42, "class", "error");
            builder.AddAttribute(43, "data-canvas-code-project-hold", row.Id);
            builder.AddContent(44, T("The assigned program or code folder changed. Review the program connection before starting. No work was started.", "연결된 프로그램이나 코드 폴더가 달라졌습니다. 프로그램 연결을 확인한 뒤 시작하세요. 아직 업무는 시작하지 않았습니다."));
            builder.CloseElement();
        }
        else if (row.HoldReason.Length > 0)
        {
            builder.OpenElement(45, "p");
            builder.AddAttribute(46, "class", "error");
            builder.AddContent(47, T("The reviewed sources or assignment changed. Prepare an updated revision before starting.", "검토한 자료나 업무 지시가 달라졌습니다. 최신 내용으로 수정안을 다시 준비하세요."));
            builder.CloseElement();
        }

        if (_errors.TryGetValue(row.Id, out var error))
        {
            builder.OpenElement(48, "p");
            builder.AddAttribute(49, "class", "error");
            builder.AddAttribute(50, "role", "alert");
            builder.AddContent(51, error);
            builder.CloseElement();
        }

        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "actions");
        builder.OpenElement(54, "button");
        builder.AddAttribute(55, "type", "button");
        builder.AddAttribute(56, "data-canvas-prepared-start", row.Id);
        // Per-row start is disabled unless the row can start and no start for this id is in
        // flight.
        builder.AddAttribute(57, "disabled", !row.CanStart || _starting.Contains(row.Id));
        builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Start(row.Id)));
        builder.AddContent(59, T("Run on Canvas", "캔버스에서 실행"));
        builder.CloseElement();
        builder.OpenElement(60, "button");
        builder.AddAttribute(61, "type", "button");
        builder.AddAttribute(62, "data-canvas-prepared-details", row.Id);
        // Details need an execution id; Guid.Empty means the row has never run.
        builder.AddAttribute(63, "disabled", row.ExecutionId == Guid.Empty);
        builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenTask(row.ExecutionId)));
        // Failure-like statuses relabel the same details action as inspect/retry.
        builder.AddContent(65, row.Status is "failed" or "partial" or "blocked"
            ? T("Inspect failure / retry", "실패 확인 / 재시도")
            : T("Details / resume", "자세히 / 이어하기"));
        builder.CloseElement();
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(row.Result))
        {
            builder.OpenElement(66, "details");
            builder.OpenElement(67, "summary");
            builder.AddContent(68, T("Current result", "현재 결과"));
            builder.CloseElement();
            builder.OpenElement(69, "pre");
            builder.AddContent(70, row.Result);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Stores the parsed value without range checks; only the start button's disabled state
    /// enforces 4–512.
    /// </summary>
    private void SetMaxRequests(int value) => _maxRequests = value;

    /// <summary>
    /// False after Dispose, or when Map says the selected view is stale; the whole-Canvas view
    /// stays current until disposal.
    /// </summary>
    private bool ViewCurrent => !_disposed
        && (Selection is null || Map.IsCanvasOperationViewCurrent(Selection));

    /// <summary>
    /// These forwarders silently do nothing when the view is not current.
    /// </summary>
    private Task OpenTask(Guid id) => ViewCurrent ? OnTaskSelected.InvokeAsync(id) : Task.CompletedTask;
    private Task ExpandBusiness(Guid id) => ViewCurrent ? OnExpandBusiness.InvokeAsync(id) : Task.CompletedTask;
    private Task ContinueBusiness(Guid id) => ViewCurrent ? OnContinueBusiness.InvokeAsync(id) : Task.CompletedTask;
    /// <summary>
    /// Replaces all three view fields together; a stale view yields empty arrays, and progress is
    /// read once per plan.
    /// </summary>
    private void ReadBusinessView()
    {
        _rows = ViewCurrent ? Map.ReadCanvasPreparedWork(Selection?.PlanId) : [];
        _plans = ViewCurrent ? Map.ReadCanvasBusinessWorkPlans(Selection?.PlanId) : [];
        _progress = _plans.ToDictionary(p => p.Id, p => Map.ReadCanvasBusinessProgress(p.Id));
    }

    /// <summary>
    /// Any status not listed, including unknown ones, shows "Waiting for review".
    /// </summary>
    private string PlanState(string status) => status switch
    {
        "not-run" => T("Ready · not started", "준비됨 · 미실행"),
        "running" => T("Working", "진행 중"),
        "stopping" => T("Stop requested · finishing active work", "중지 요청됨 · 실행 중인 업무 정리 중"),
        "completed" => T("Work round finished · business outcomes are separate", "이번 업무 완료 · 사업 성과는 별도 확인"),
        "partial" => T("Partly completed · inspect results", "일부 완료 · 결과 확인 필요"),
        "failed" => T("Could not complete", "완료하지 못함"),
        "cancelled" => T("Stopped", "중단됨"),
        "waiting-decision" => T("Your decision is needed", "사용자 판단이 필요합니다"),
        "waiting-event" => T("Waiting for a result or event", "결과나 사건 도착 대기"),
        "waiting-recovery" => T("Review before resuming", "이어서 실행하기 전 확인 필요"),
        _ => T("Waiting for review", "확인 대기"),
    };

    /// <summary>
    /// Re-reads plans from Map instead of trusting _plans, so CanStart is checked against fresh
    /// data before anything starts. The board id is read before the start call runs, because
    /// arguments are evaluated left to right.
    /// </summary>
    private Task StartBusiness(Guid id)
    {
        if (!ViewCurrent || _starting.Contains(id)
            || !Map.ReadCanvasBusinessWorkPlans(Selection?.PlanId).Any(p => p.Id == id && p.CanStart))
            return Task.CompletedTask;
        _starting.Add(id);
        _errors.Remove(id);
        _ = Observe(id, Map.CurrentBoardId, Map.StartCanvasBusinessWorkAsync(id, _maxRequests));
        return Task.CompletedTask;
    }
    /// <summary>
    /// The return of _starting.Add serves as the duplicate guard, and sharing the plan's starting
    /// mark keeps the start button and allowance Busy state in step.
    /// </summary>
    private Task IncreaseAllowance(Guid id, Guid token)
    {
        if (!ViewCurrent || !_starting.Add(id)) return Task.CompletedTask;
        _errors.Remove(id);
        _ = Observe(id, Map.CurrentBoardId, Map.ApplyCanvasBusinessAllowanceAsync(token));
        return Task.CompletedTask;
    }
    /// <summary>
    /// Uses the same shared starting mark and fire-and-observe pattern as IncreaseAllowance.
    /// </summary>
    private Task ContinueRecoveredBusiness(Guid id, Guid runId)
    {
        if (!ViewCurrent || !_starting.Add(id)) return Task.CompletedTask;
        _errors.Remove(id);
        _ = Observe(id, Map.CurrentBoardId, Map.ContinueRecoveredCanvasBusinessWorkAsync(id, runId));
        return Task.CompletedTask;
    }
    /// <summary>
    /// Awaits the stop directly rather than through Observe. As an event handler it causes a
    /// re-render once it completes, after the finally block has re-read the view.
    /// </summary>
    private async Task StopBusiness(Guid id, Guid runId)
    {
        if (!ViewCurrent || !_stopping.Add(id)) return;
        var board = Map.CurrentBoardId;
        _errors.Remove(id);
        try { await Map.StopTaskBusinessProgramRunAsync(id, runId,
            T("Stopped by the owner from Canvas.", "캔버스에서 사용자가 중지했습니다.")); }
        catch (Exception ex) { if (!_disposed && Map.CurrentBoardId == board) _errors[id] = ex.Message; }
        finally { if (!_disposed) { _stopping.Remove(id); ReadBusinessView(); } }
    }
    /// <summary>
    /// Korean when the language code starts with "ko" in any case (for example "ko-KR"); every
    /// other code gets English.
    /// </summary>
    private string T(string en, string ko) => Language.CurrentCode.StartsWith("ko", StringComparison.OrdinalIgnoreCase) ? ko : en;

    private CanvasPreparedWorkRow[] _rows = [];
    private CanvasBusinessWorkPlanRow[] _plans = [];
    private Dictionary<Guid, CanvasBusinessProgress> _progress = new();
    /// <summary>
    /// Default request limit, inside the 4–512 range the start button requires.
    /// </summary>
    private int _maxRequests = 96;
    /// <summary>
    /// Ids with an in-flight stop; keeps the stop button disabled until StopBusiness finishes.
    /// </summary>
    private readonly HashSet<Guid> _stopping = new();
    /// <summary>
    /// Ids with an in-flight start, allowance increase or recovery; cleared only by Observe.
    /// </summary>
    private readonly HashSet<Guid> _starting = new();
    /// <summary>
    /// Last error per plan or row id, cleared when a new action for that id begins.
    /// </summary>
    private readonly Dictionary<Guid, string> _errors = new();
    private bool _disposed;

    /// <summary>
    /// Subscribes before the first read, so a change raised after this point triggers a refresh.
    /// </summary>
    protected override void OnInitialized()
    {
        Map.OnChange += Changed;
        Map.CanvasTaskRunsChanged += Changed;
        ReadBusinessView();
    }
    /// <summary>
    /// Set while a refresh is queued, so a burst of change events produces one re-read and render.
    /// </summary>
    private bool _refreshQueued;
    /// <summary>
    /// Events may arrive off the renderer's dispatcher, so the work is marshalled with InvokeAsync.
    /// The flag is cleared first, so a change during the re-read queues another refresh. A view
    /// that became stale closes the panel instead of re-rendering.
    /// </summary>
    private void Changed()
    {
        if (_disposed || _refreshQueued) return;
        _refreshQueued = true;
        _ = InvokeAsync(async () =>
        {
            _refreshQueued = false;
            if (_disposed) return;
            ReadBusinessView();
            if (!ViewCurrent) await OnClose.InvokeAsync();
            else StateHasChanged();
        });
    }
    /// <summary>
    /// Reads the board before the CanStart check so errors can be tied to the board current at
    /// click time; the check uses fresh Map data, not _rows.
    /// </summary>
    private Task Start(Guid id)
    {
        var board = Map.CurrentBoardId;
        if (!ViewCurrent || _starting.Contains(id)
            || !Map.ReadCanvasPreparedWork(Selection?.PlanId).Any(r => r.Id == id && r.CanStart)) return Task.CompletedTask;
        _starting.Add(id);
        _errors.Remove(id);
        _ = Observe(id, board, Map.StartCanvasWorkspaceTaskAsync(id));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Waits for an operation started elsewhere, turns cancellation into a localized message and
    /// other exceptions into their message, then returns to the dispatcher to update state.
    /// </summary>
    private async Task Observe(Guid id, Guid? board, Task operation)
    {
        string? error = null;
        try { await operation; }
        catch (OperationCanceledException) { error = T("The job stopped. Open its details to inspect the saved state.", "업무가 중단됐습니다. 상세 화면에서 저장된 상태를 확인하세요."); }
        catch (Exception ex) { error = ex.Message; }
        if (_disposed) return;
        await InvokeAsync(() =>
        {
            if (_disposed) return;
            // The starting mark is always cleared, but the error is recorded only if the user is
            // still on the board the operation started from.
            _starting.Remove(id);
            if (Map.CurrentBoardId == board && error is not null) _errors[id] = error;
            ReadBusinessView();
            StateHasChanged();
        });
    }

    /// <summary>
    /// Sets _disposed before unsubscribing, so any queued refresh or pending Observe continuation
    /// returns without touching state.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        Map.OnChange -= Changed;
        Map.CanvasTaskRunsChanged -= Changed;
    }
}
