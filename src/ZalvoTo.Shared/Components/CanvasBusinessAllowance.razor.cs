/*
 * Shows how many AI requests a business program run has used against its limit and, when the map
 * service allows it, a two-step panel for raising the shared limit. The first step takes a count
 * of extra requests and asks MindMapStateService.PrepareCanvasBusinessAllowance for a preview; the
 * second shows that preview and either confirms it, passing its Token to OnConfirm, or cancels
 * back to the first step. _review decides which step renders, and _error shows the message of a
 * failed preview under either step.
 */
using System;
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Components;

public class CanvasBusinessAllowance : ComponentBase
{
    [Parameter] public Guid ProposalId { get; set; }
    [Parameter] public Guid RunId { get; set; }
    [Parameter] public bool Busy { get; set; }
    /// <summary>
    /// Raised with the Token of the prepared review when the user confirms it.
    /// </summary>
    [Parameter] public EventCallback<Guid> OnConfirm { get; set; }
    [Inject] AppLanguageService Language { get; set; } = default!;
    [Inject] MindMapStateService Map { get; set; } = default!;
    /// <summary>
    /// Count of extra requests bound to the number input, starting at 16; its min 4 and max 128
    /// attributes limit only the browser control, and this component passes the bound value to
    /// PrepareCanvasBusinessAllowance without clamping it.
    /// </summary>
    int _additional = 16;
    /// <summary>
    /// Null shows the input step; a value switches the panel to the preview-and-confirm step.
    /// </summary>
    CanvasBusinessAllowanceReview? _review;
    /// <summary>
    /// Set only by a failed Review and cleared only when Review runs again, so Cancel and Confirm
    /// leave an earlier message visible.
    /// </summary>
    string? _error;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // SingleOrDefault gives null when no run of this proposal has RunId, and then the usage
        // line is skipped; two matches would throw.
        var run = Map.GetTaskBusinessProgramRuns(ProposalId).SingleOrDefault(r => r.Id == RunId);
        if (run is not null)
        {
            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "class", "state");
            builder.AddAttribute(2, "data-business-allowance-usage", ProposalId);
            builder.AddContent(3, T("AI requests used / run limit", "사용한 AI 요청 / 실행 한도"));
            builder.AddContent(4, ": ");
            builder.AddContent(5, run.RequestsUsed);
            builder.AddContent(6, " / ");
            builder.AddContent(7, run.MaxRequests);
            builder.CloseElement();
        }

        // The usage line above can render on its own; the wrapping div and everything in it appear
        // only when the service allows a review.
        if (!Map.CanReviewCanvasBusinessAllowance(ProposalId, RunId)) return;

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "data-business-allowance", ProposalId);
        builder.OpenElement(10, "p");
        builder.AddContent(11, T("Work paused before the next assignment: at least four available requests are needed to start it. Completed results are saved.", "다음 업무를 시작하려면 남은 요청이 최소 4회 필요해 멈췄습니다. 완료한 결과는 저장되어 있습니다."));
        builder.CloseElement();

        var review = _review;
        if (review is null)
        {
            builder.OpenElement(12, "label");
            builder.AddContent(13, T("Additional requests", "추가할 요청 횟수"));
            builder.AddContent(14, " ");
            builder.OpenElement(15, "input");
            builder.AddAttribute(16, "data-business-allowance-add", "true");
            builder.AddAttribute(17, "type", "number");
            builder.AddAttribute(18, "min", "4");
            builder.AddAttribute(19, "max", "128");
            builder.AddAttribute(20, "style", "width:70px");
            // Both the formatting here and the parsing in the binder use the invariant culture, so
            // the number round-trips the same way under either UI language.
            builder.AddAttribute(21, "value", BindConverter.FormatValue(_additional, CultureInfo.InvariantCulture));
            builder.AddAttribute<ChangeEventArgs>(22, "onchange",
                EventCallback.Factory.CreateBinder(this, value => { _additional = value; }, _additional, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(23, "\n            ");
            builder.OpenElement(24, "button");
            builder.AddAttribute(25, "type", "button");
            builder.AddAttribute(26, "data-business-allowance-review", "true");
            // Busy only disables the button; Confirm checks Busy again on its own.
            builder.AddAttribute(27, "disabled", Busy);
            builder.AddAttribute<MouseEventArgs>(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Review));
            builder.AddContent(29, T("Review limit increase", "한도 늘리기 검토"));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(30, "p");
            builder.AddAttribute(31, "data-business-allowance-preview", "true");
            builder.AddContent(32, T("Shared business limit", "사업 공용 한도"));
            builder.AddContent(33, ": ");
            builder.AddContent(34, review.PreviousLimit);
            builder.AddMarkupContent(35, " → ");
            builder.AddContent(36, review.NewLimit);
            builder.AddMarkupContent(37, " · ");
            builder.AddContent(38, T("Already used", "이미 사용"));
            builder.AddContent(39, ": ");
            builder.AddContent(40, review.Used);
            builder.CloseElement();
            builder.AddMarkupContent(41, "\n            ");
            builder.OpenElement(42, "p");
            builder.AddContent(43, T("Confirmation starts only work that could not begin. Used requests remain counted. More AI usage may incur costs; this is a request count, not a dollar limit.", "확인하면 시작하지 못한 업무만 이어갑니다. 이미 사용한 횟수는 유지됩니다. AI 사용 비용이 늘어날 수 있으며, 이 숫자는 달러 한도가 아닌 요청 횟수입니다."));
            builder.CloseElement();
            builder.AddMarkupContent(44, "\n            ");
            builder.OpenElement(45, "button");
            builder.AddAttribute(46, "type", "button");
            builder.AddAttribute(47, "data-business-allowance-confirm", "true");
            builder.AddAttribute(48, "disabled", Busy);
            builder.AddAttribute<MouseEventArgs>(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Confirm));
            builder.AddContent(50, T("Increase limit and continue", "한도 늘리고 이어가기"));
            builder.CloseElement();
            builder.AddMarkupContent(51, "\n            ");
            builder.OpenElement(52, "button");
            builder.AddAttribute(53, "type", "button");
            builder.AddAttribute(54, "disabled", Busy);
            // Cancel keeps _additional, so the input step shows the last count that was entered.
            builder.AddAttribute<MouseEventArgs>(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _review = null; }));
            builder.AddContent(56, T("Cancel", "취소"));
            builder.CloseElement();
        }

        if (_error is not null)
        {
            builder.OpenElement(57, "p");
            builder.AddAttribute(58, "class", "error");
            builder.AddAttribute(59, "role", "alert");
            builder.AddContent(60, _error);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Picks the Korean text when the current language code starts with "ko" in any letter case,
    /// e.g. "ko" or "ko-KR", and the English text otherwise.
    /// </summary>
    string T(string en, string ko) => Language.CurrentCode.StartsWith("ko", StringComparison.OrdinalIgnoreCase) ? ko : en;
    /// <summary>
    /// Clears the old error first; if Prepare throws, its message is shown and _review stays null,
    /// because the Review button renders only while _review is null.
    /// </summary>
    void Review() { try { _error = null; _review = Map.PrepareCanvasBusinessAllowance(ProposalId, RunId, _additional); } catch (Exception ex) { _error = ex.Message; } }
    /// <summary>
    /// Takes the review into a local and clears _review before awaiting, so the panel drops back to
    /// the input step and the same token cannot be sent a second time.
    /// </summary>
    async global::System.Threading.Tasks.Task Confirm() { var r = _review; if (r is null || Busy) return; _review = null; await OnConfirm.InvokeAsync(r.Token); }
}
