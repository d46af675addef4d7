/*
 * Renders a compact status section from a task snapshot that the parent passes in, and only a
 * style block when there is no snapshot. Each render derives progress counts, running steps and a
 * blocked count through TaskPanelPresentation.Read, and a list of repair cases through
 * TaskUserFacing.Repairs. Text is chosen between English and Korean on every render from the
 * injected language service. The component never changes the snapshot: the inspect and review
 * buttons only raise OnInspect and OnReviewRecovery back to the parent, and each button appears
 * only when the parent has bound that callback.
 */
using Microsoft.AspNetCore.Components;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Components;

/// <summary>
/// Short status view of a task snapshot: progress, running steps, open and resolved repairs, and
/// blocked steps. It renders nothing but styles when Snapshot is null.
/// </summary>
public class TaskEssentialSummary : ComponentBase
{
    /// <summary>
    /// The component does not subscribe to any service event, so it re-renders only when the parent
    /// sets its parameters again, for example after passing a newer snapshot.
    /// </summary>
    [Parameter] public MindMapStateService.CanvasTaskPanelSnapshot? Snapshot { get; set; }
    /// <summary>
    /// When false, the list of running steps is replaced by a single sentence with their count,
    /// rendered by the else branch further down.
    /// </summary>
    [Parameter] public bool ShowRunningSteps { get; set; } = true;
    /// <summary>
    /// The argument is the LatestId of the repair case whose button was clicked. With no delegate
    /// bound, no inspect buttons are rendered.
    /// </summary>
    [Parameter] public EventCallback<Guid> OnInspect { get; set; }
    /// <summary>
    /// Raised with no argument. Its button appears only while the snapshot is not busy and at least
    /// one repair is open.
    /// </summary>
    [Parameter] public EventCallback OnReviewRecovery { get; set; }
    [Inject] private AppLanguageService Language { get; set; } = default!;
    /// <summary>
    /// Checked again on each access. Any code that starts with "ko" in any letter case, such as
    /// "ko" or "KO-kr", gives Korean, and every other code gives English.
    /// </summary>
    private bool Korean => Language.CurrentCode.StartsWith("ko", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Both strings are built before the choice is made, so an interpolated English and Korean text
    /// are both formatted on each call.
    /// </summary>
    private string T(string en, string ko) => Korean ? ko : en;
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Reads the parameter once, so the whole render uses one snapshot even if the parameter is
        // replaced partway.
        var maybeSnapshot = Snapshot;
        if (maybeSnapshot is not null)
        {
            var snapshot = maybeSnapshot;
            // Supplies the status labels in both languages, the Finished and Total counts, the
            // Running list and the Blocked count used below.
            var presentation = TaskPanelPresentation.Read(snapshot);
            // Built once per render with the current language flag, so repair titles and phases
            // follow the language, and then read several times below for open and resolved cases.
            var repairs = TaskUserFacing.Repairs(snapshot, Korean);
            __builder.OpenElement(0, "section");
            __builder.AddAttribute(1, "class", "task-essential-summary");
            __builder.AddAttribute(2, "data-task-essential-summary", "true");
            __builder.AddAttribute(3, "aria-label", "Task summary");
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "tes-status");
            __builder.OpenElement(6, "strong");
            __builder.AddAttribute(7, "data-essential-status", "true");
            // The label comes straight from the two presentation fields instead of going through
            // T.
            __builder.AddContent(8, Korean ? presentation.LabelKo : presentation.LabelEn);
            __builder.CloseElement();
            // A count of 0 / 0 is hidden when there are no steps.
            if (presentation.Total > 0)
            {
                __builder.OpenElement(9, "span");
                __builder.AddAttribute(10, "data-essential-count", "true");
                // For example, Finished 3 and Total 5 render as "3 / 5 steps finished".
                __builder.AddContent(11, presentation.Finished);
                __builder.AddContent(12, " / ");
                __builder.AddContent(13, presentation.Total);
                __builder.AddContent(14, " ");
                __builder.AddContent(15, T("steps finished", "단계 실행 완료"));
                __builder.CloseElement();
            }
            __builder.CloseElement();

            // The review reminder shows only once the task is completed and no longer busy.
            if (snapshot.Status == "completed" && !snapshot.Busy)
            {
                __builder.OpenElement(16, "p");
                __builder.AddAttribute(17, "class", "tes-note");
                __builder.AddContent(18, T("Review the result before using it. Saving a file is not proof of sales or demand.", "결과를 확인한 뒤 사용하세요. 파일 저장과 실제 판매·수요 확인은 다릅니다."));
                __builder.CloseElement();
            }
            // With running steps hidden, a count is shown instead, so active work is still
            // mentioned.
            if (presentation.Running.Count > 0 && ShowRunningSteps)
            {
                __builder.OpenElement(19, "div");
                __builder.AddAttribute(20, "class", "tes-running");
                __builder.AddAttribute(21, "data-essential-running", "true");
                __builder.OpenElement(22, "small"); __builder.AddContent(23, T("Happening now", "지금 하는 일")); __builder.CloseElement();
                foreach (var running in presentation.Running)
                {
                    __builder.OpenElement(24, "div");
                    // Keying by step Id keeps each row matched to its step as steps start and
                    // finish.
                    __builder.SetKey(running.Id);
                    __builder.AddContent(25, running.Title);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            else if (presentation.Running.Count > 0)
            {
                __builder.OpenElement(26, "p");
                __builder.AddAttribute(27, "class", "tes-note");
                __builder.AddAttribute(28, "data-essential-running-count", "true");
                __builder.AddContent(29, T($"{presentation.Running.Count} step(s) are active in this assignment.", $"이 업무 안에서 {presentation.Running.Count}개 작업이 진행 중입니다."));
                __builder.CloseElement();
            }
            // Open repairs come first with full detail. Resolved ones go into a collapsed block
            // below.
            if (repairs.Any(r => !r.Resolved))
            {
                __builder.OpenElement(30, "div");
                __builder.AddAttribute(31, "class", "tes-problems");
                __builder.AddAttribute(32, "data-essential-problems", "true");
                __builder.AddAttribute(33, "role", "status");
                __builder.OpenElement(34, "strong"); __builder.AddContent(35, T("Current issue and correction status", "현재 문제와 수정 상황")); __builder.CloseElement();
                // Uses the same predicate as the Any check above, so this block always contains at
                // least one open case.
                foreach (var repair in repairs.Where(r => !r.Resolved))
                {
                    __builder.OpenElement(36, "div");
                    // The attribute carries the case's first Id, while the inspect button below
                    // passes its latest Id, so the two can differ once a case has more than one
                    // attempt.
                    __builder.AddAttribute(37, "data-repair-case", repair.InitialId);
                    __builder.AddAttribute(38, "data-repair-resolved", "false");
                    // The key is the case's first Id, so later attempts update the same row
                    // instead of adding new ones.
                    __builder.SetKey(repair.InitialId);
                    __builder.OpenElement(39, "b");
                    __builder.AddContent(40, repair.Title);
                    __builder.CloseElement();
                    __builder.OpenElement(41, "span");
                    __builder.AddContent(42, repair.Phase);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(43, "\n                    ");
                    // Attempts is shown as given. With Korean selected the count is followed by
                    // the counter word "회".
                    __builder.OpenElement(44, "span"); __builder.AddContent(45, T($"Correction attempts recorded: {repair.Attempts}", $"기록된 수정 시도: {repair.Attempts}회")); __builder.CloseElement();
                    __builder.AddMarkupContent(46, "\n                    ");
                    __builder.OpenElement(47, "p"); __builder.AddContent(48, repair.Finding); __builder.CloseElement();
                    // Without a bound OnInspect, an open case still shows its title, phase,
                    // attempts and finding, only without a button.
                    if (OnInspect.HasDelegate)
                    {
                        __builder.OpenElement(49, "button");
                        __builder.AddAttribute(50, "type", "button");
                        // The lambda captures this loop's repair, so each button opens that case's
                        // latest attempt and not its first.
                        __builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnInspect.InvokeAsync(repair.LatestId)));
                        __builder.AddContent(52, T("Read the check and result", "검사 내용·결과 보기"));
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }

                // The resume prompt shows only when nothing is running, because while busy a retry
                // may still be in progress.
                if (!snapshot.Busy)
                {
                    __builder.OpenElement(53, "p"); __builder.AddContent(54, T("Work is not retrying now. Review the issue before resuming; saved results are kept.", "현재 재시도 중이 아닙니다. 문제를 확인한 뒤 이어가세요. 저장된 결과는 유지합니다.")); __builder.CloseElement();
                    // With no delegate bound, the resume text still shows but no button follows
                    // it.
                    if (OnReviewRecovery.HasDelegate)
                    {
                        __builder.OpenElement(55, "button");
                        __builder.AddAttribute(56, "type", "button");
                        __builder.AddAttribute(57, "data-review-recovery", "true");
                        __builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OnReviewRecovery));
                        __builder.AddContent(59, T("Review how to continue", "이어갈 방법 확인"));
                        __builder.CloseElement();
                    }
                }
                __builder.CloseElement();
            }
            // Independent of the open-repairs block, so a snapshot with both open and resolved
            // cases shows both sections.
            if (repairs.Any(r => r.Resolved))
            {
                __builder.OpenElement(60, "details");
                __builder.AddAttribute(61, "class", "tes-repaired");
                __builder.AddAttribute(62, "data-essential-resolved", "true");
                // The count is computed again from the list. For example, two resolved cases give
                // "Resolved after correction · 2".
                __builder.OpenElement(63, "summary"); __builder.AddContent(64, T("Resolved after correction", "수정 후 해결된 문제")); __builder.AddMarkupContent(65, " · "); __builder.AddContent(66, repairs.Count(r => r.Resolved)); __builder.CloseElement();
                foreach (var repaired in repairs.Where(r => r.Resolved))
                {
                    // Resolved rows show only title and phase. They have no key, no attempt count
                    // and no inspect button.
                    __builder.OpenElement(67, "p");
                    __builder.AddContent(68, repaired.Title);
                    __builder.AddMarkupContent(69, " · ");
                    __builder.AddContent(70, repaired.Phase);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            // Blocked steps are reported only when there is at least one.
            if (presentation.Blocked > 0)
            {
                __builder.OpenElement(71, "p");
                __builder.AddAttribute(72, "class", "tes-note");
                __builder.AddContent(73, T($"{presentation.Blocked} step(s) are waiting on earlier work.", $"{presentation.Blocked}개 단계가 선행 작업을 기다리고 있습니다."));
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        // Added outside the snapshot check with a fixed sequence number, so the styles stay in the
        // page while the snapshot switches between null and a value.
        __builder.AddMarkupContent(74, "<style>\n.task-essential-summary{margin:0 0 18px;line-height:1.55;font-size:15px}.tes-status{display:flex;align-items:baseline;justify-content:space-between;flex-wrap:wrap;gap:5px 12px}.tes-status strong{font-size:20px;line-height:1.3}.tes-status>span{font-size:13px;color:var(--ps-muted,#65738a)}.tes-running{margin-top:12px;padding:12px 14px;background:color-mix(in srgb,var(--ps-text,#243448) 4%,transparent);border-radius:9px}.tes-running small{font-size:13px;color:var(--ps-muted,#65738a)}.tes-running>div{padding-top:5px;overflow-wrap:anywhere}.tes-problems{border-left:3px solid var(--ps-attention,#b87845);padding:10px 14px;margin-top:12px;background:color-mix(in srgb,var(--ps-attention,#b87845) 6%,transparent)}.tes-problems>strong{font-size:16px}.tes-problems>div{margin:8px 0;overflow-wrap:anywhere}.tes-problems b{font-size:15px}.tes-problems span{display:block;font-size:13px;color:var(--ps-muted,#65738a)}.tes-problems p,.tes-note,.tes-repaired{font-size:13px!important;line-height:1.6;margin:6px 0!important;color:var(--ps-muted,#65738a)}.tes-problems button{margin:6px 5px 6px 0;padding:7px 10px;border:1px solid currentColor;border-radius:6px;background:transparent;color:inherit;cursor:pointer}.tes-repaired summary{cursor:pointer}\n</style>");
    }
}
