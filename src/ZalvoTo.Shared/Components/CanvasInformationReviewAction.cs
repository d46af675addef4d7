/*
 * Renders a Blazor action for one review, chosen by the `ReviewId` parameter. If the mind-map
 * state reports it as a Canvas information review, the component shows a short note and a button
 * that opens its Canvas information. Otherwise it shows a collapsible legacy block. In that block
 * the user must tick a checkbox before the convert button is enabled, and clicking it calls the
 * legacy Canvas information opener. A failure message appears as an alert.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ZalvoTo.Shared.Services;
namespace ZalvoTo.Shared.Components;
public class CanvasInformationReviewAction : ComponentBase
{
    [Inject] AppLanguageService Language { get; set; } = default!;
    [Inject] MindMapStateService Map { get; set; } = default!;
    [Parameter] public Guid ReviewId { get; set; }
    /// <summary>
    /// Bound two-way to the checkbox. It enables the convert button and is checked again inside
    /// `Convert`.
    /// </summary>
    private bool _informationOnly;
    private string _error = "";
    /// <summary>
    /// Chooses Korean when the current code starts with "ko" in any letter case, so "ko-KR" or "KO"
    /// gets Korean. Every other code, including an empty one, gets English.
    /// </summary>
    private string T(string en, string ko) => Language.CurrentCode.StartsWith("ko", StringComparison.OrdinalIgnoreCase) ? ko : en;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Map.IsCanvasInformationReview(ReviewId))
        {
            builder.OpenElement(0, "p");
            builder.AddContent(1, T("The information lives on Canvas, not in a one-off answer. Open its node, fill only what this work needs, or connect your existing notes.", "정보는 일회성 답변이 아니라 Canvas에 남습니다. 정보 노드에서 필요한 항목만 채우거나 기존 자료를 연결하세요."));
            builder.CloseElement();
            builder.AddMarkupContent(2, "\n    ");
            builder.OpenElement(3, "button");
            builder.AddAttribute(4, "type", "button");
            builder.AddAttribute(5, "class", "generic-task-primary");
            builder.AddAttribute(6, "data-task-information-open", ReviewId);
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Map.OpenCanvasInformation(ReviewId)));
            builder.AddContent(8, T("Complete information on Canvas", "Canvas에서 정보 보완"));
            builder.CloseElement();
            // Returning here keeps the legacy details block out of the output for Canvas
            // information reviews.
            return;
        }

        builder.OpenElement(9, "details");
        builder.AddAttribute(10, "data-legacy-information-choice", ReviewId);
        builder.OpenElement(11, "summary");
        builder.AddContent(12, T("Is this asking for project information?", "프로젝트 정보를 묻는 질문인가요?"));
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n        ");
        builder.OpenElement(14, "p");
        builder.AddContent(15, T("Use existing Canvas records instead of retyping. Do not use this for approval, spending, credentials or an action decision.", "다시 작성하지 말고 Canvas 자료를 연결할 수 있습니다. 게시·지출·인증·실행 승인 질문에는 사용하지 마세요."));
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n        ");
        builder.OpenElement(17, "label");
        builder.OpenElement(18, "input");
        builder.AddAttribute(19, "type", "checkbox");
        // The checked value, the binder on onchange and `SetUpdatesAttributeName` together make a
        // two-way binding. The renderer then treats "checked" as changed by the browser, so it
        // does not overwrite the user's tick.
        builder.AddAttribute(20, "checked", BindConverter.FormatValue(_informationOnly));
        builder.AddAttribute(21, "onchange", EventCallback.Factory.CreateBinder(this, value => _informationOnly = value, _informationOnly));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(22, T("This is an information request, not an approval", "승인이 아니라 사업 정보 요청입니다"));
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n        ");
        builder.OpenElement(24, "button");
        builder.AddAttribute(25, "type", "button");
        builder.AddAttribute(26, "data-task-information-convert", ReviewId);
        // The button is disabled while the box is unticked.
        builder.AddAttribute(27, "disabled", !_informationOnly);
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Convert));
        builder.AddContent(29, T("Organize the information on Canvas", "Canvas 정보로 정리"));
        builder.CloseElement();
        // An empty `_error` means nothing has failed, so no alert element is rendered.
        if (_error.Length > 0)
        {
            builder.OpenElement(30, "p");
            builder.AddAttribute(31, "role", "alert");
            builder.AddContent(32, _error);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void Convert()
    {
        // Repeats the checkbox gate in the handler, so conversion does not depend only on the
        // button's disabled attribute.
        if (!_informationOnly) return;
        try { Map.OpenLegacyCanvasInformation(ReviewId); }
        catch (Exception ex) { _error = TaskFailureAlertPolicy.SafeDetail(ex.Message); }
    }
}
