/*
 * Renders a fixed, bilingual pricing section that keeps no state of its own. The page has two
 * interactive parts. One is a button that passes its click to the injected AI service's points
 * method. The other is a link back to /mindcanvas. Every heading and paragraph is chosen between
 * English and Korean at render time.
 */
using ZalvoTo.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace ZalvoTo.Shared.Components;

/// <summary>Static pricing surface. No account, storage or billing request is
/// made by opening this page.</summary>
public class FreeAppPricing : ComponentBase
{
    [Inject] private AppLanguageService Language { get; set; } = default!;
    [Inject] private CalsaVexService Ai { get; set; } = default!;
    /// <summary>
    /// Only the exact code "ko" selects Korean. A regional code such as "ko-KR" falls back to
    /// English here, unlike the prefix checks in the other components.
    /// </summary>
    private string Text(string en, string ko) => Language.CurrentCode == "ko" ? ko : en;
    /// <summary>
    /// The sequence numbers 0 to 28 must stay unique and constant for each call site, because
    /// Blazor's renderer compares them between renders to diff the output. Reusing or reordering
    /// them makes that diffing misbehave.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "section"); __builder.AddAttribute(1, "class", "pricing-page"); __builder.AddAttribute(2, "data-free-app-pricing", "true"); __builder.AddAttribute(3, "style", "max-width:720px;margin:48px auto;padding:28px;");
        __builder.OpenElement(4, "h1"); __builder.AddContent(5, Text("Free app. AI when you need it.", "앱은 무료. AI는 필요할 때만.")); __builder.CloseElement();
        __builder.AddMarkupContent(6, @"
    ");
        __builder.OpenElement(7, "p"); __builder.AddContent(8, Text("Canvas, notes, local projects and saved work are free. No subscription is required.", "캔버스, 메모, 로컬 프로젝트와 저장한 작업은 무료입니다. 구독할 필요가 없습니다.")); __builder.CloseElement();
        __builder.AddMarkupContent(9, @"
    ");
        __builder.AddMarkupContent(10, "<h2>Codex</h2>\n    ");
        __builder.OpenElement(11, "p"); __builder.AddContent(12, Text("Use your own Codex for text and images. VelleLin does not charge points; your Codex plan and usage limits apply.", "내 Codex로 텍스트와 이미지를 만듭니다. VelleLin 포인트는 사용하지 않으며 Codex 요금제와 사용 한도가 적용됩니다.")); __builder.CloseElement();
        __builder.AddMarkupContent(13, @"
    ");
        __builder.AddMarkupContent(14, "<h2>VelleLin AI</h2>\n    ");
        __builder.OpenElement(15, "p"); __builder.AddContent(16, Text("Buy points when needed. See the cost and approve before AI runs. No automatic subscription or paid fallback.", "필요할 때 포인트를 구매합니다. AI 실행 전 비용을 확인하고 승인하세요. 자동 구독이나 유료 전환은 없습니다.")); __builder.CloseElement();
        __builder.AddMarkupContent(17, @"
    ");
        // The callback's receiver is this component, so Blazor re-renders the component after the
        // points handler finishes.
        __builder.OpenElement(18, "button"); __builder.AddAttribute(19, "type", "button"); __builder.AddAttribute(20, "data-pricing-points", "true"); __builder.AddAttribute(21, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, Ai.ShowPointsAsync)); __builder.AddAttribute(22, "style", "padding:10px 16px;background:#27272a;color:white;border-radius:8px;border:0;cursor:pointer"); __builder.AddContent(23, Text("Points & purchases", "포인트 · 구매")); __builder.CloseElement();
        __builder.AddMarkupContent(24, @"
    ");
        __builder.OpenElement(25, "a"); __builder.AddAttribute(26, "href", "/mindcanvas"); __builder.AddAttribute(27, "style", "margin-left:16px"); __builder.AddContent(28, Text("Back to canvas", "캔버스로 돌아가기")); __builder.CloseElement();
        // Closes the outer section opened at the start. Each OpenElement above is paired with one
        // CloseElement.
        __builder.CloseElement();
    }
}
