/*
 * Renders a fixed, text-only settings section. It explains that AI runs through Codex alone, that
 * the existing Codex sign-in on this computer is used, where the model and reasoning level are
 * chosen, and how billing applies. It has no parameters, state or event handlers. Its only input
 * is the injected language service, read during each render to choose English or Korean strings.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Components;

/// <summary>
/// Single-release Codex start surface. It contains no subscription or
/// usage-cap review, and it never changes the selected AI brain/model.
/// </summary>
public class CodexLaunchConnection : ComponentBase
{
    [Inject] private AppLanguageService LanguageService { get; set; } = null!;
    /// <summary>
    /// Korean only when CurrentCode equals ko exactly, by ordinal comparison; a regional code such
    /// as ko-KR gets the English text.
    /// </summary>
    private string Text(string english, string korean) => LanguageService.CurrentCode == "ko" ? korean : english;

    /// <summary>
    /// Every render reads CurrentCode afresh, but nothing here subscribes to language changes, so
    /// the text switches only when the component renders again.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "space-y-4");
        builder.AddAttribute(2, "data-codex-only-settings", "true");
        // The heading is static markup and is not localized.
        builder.AddMarkupContent(3, "<h4 class=\"text-[15px] font-semibold text-slate-900\">Codex</h4>\n    ");

        builder.OpenElement(4, "p");
        builder.AddAttribute(5, "class", "text-[13px] leading-relaxed text-slate-600");
        builder.AddContent(6, Text("This release uses only Codex for AI. It never switches to another AI provider when a request fails.", "이 버전은 Codex로만 AI를 실행합니다. 요청이 실패해도 다른 AI 서비스로 자동 전환하지 않습니다."));
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n    ");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "rounded-lg border border-blue-100 bg-blue-50 p-4 text-[13px] leading-relaxed text-slate-700");
        builder.OpenElement(10, "strong");
        builder.AddContent(11, Text("Your Codex account", "본인의 Codex 계정"));
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n        ");
        builder.OpenElement(13, "p");
        builder.AddAttribute(14, "class", "mt-2");
        builder.AddContent(15, Text("VelleLin uses your existing Codex sign-in on this computer. To connect it for the first time, sign in with Codex:", "이 컴퓨터에서 로그인한 Codex 계정을 사용합니다. 처음 연결할 때는 Codex에 로그인해 주세요:"));
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n        ");
        // The command is displayed as literal markup for the user to type; nothing in this
        // component runs it.
        builder.AddMarkupContent(17, "<code class=\"mt-2 block rounded bg-white px-3 py-2\">codex login</code>");
        builder.CloseElement();
        builder.AddMarkupContent(18, "\n    ");

        builder.OpenElement(19, "p");
        builder.AddAttribute(20, "class", "text-[12px] leading-relaxed text-slate-600");
        builder.AddContent(21, Text("Choose the Codex model and reasoning level beside the AI input. VelleLin account sign-in is separate from Codex sign-in.", "AI 입력창 옆에서 Codex 모델과 생각 수준을 고를 수 있습니다. VelleLin 계정 로그인과 Codex 로그인은 별개입니다."));
        builder.CloseElement();
        builder.AddMarkupContent(22, "\n    ");

        builder.OpenElement(23, "p");
        builder.AddAttribute(24, "class", "text-[12px] leading-relaxed text-slate-500");
        builder.AddContent(25, Text("Codex account mode adds no VelleLin AI usage fee. Your OpenAI plan, usage limits and any additional OpenAI charges still apply. API-key usage is billed separately by OpenAI.", "Codex 계정 모드에는 VelleLin의 추가 AI 사용료가 없습니다. OpenAI 요금제와 사용 한도, 추가 사용 요금은 그대로 적용됩니다. API 키 사용료는 OpenAI에서 별도로 청구합니다."));
        builder.CloseElement();
        builder.CloseElement();
    }
}
