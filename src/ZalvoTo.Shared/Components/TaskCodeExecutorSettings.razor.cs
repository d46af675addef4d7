/*
 * Renders the settings block for the local code worker used by Task AI, based on
 * `Settings.TaskAi?.CodeExecutor`. A saved value other than "codex" shows an unsupported-worker
 * notice and a button whose handler, `UseCodex`, writes "codex" into the settings object received
 * as a parameter. A null or "codex" value shows a fixed Codex label instead. Every visible string
 * goes through `Text`, which chooses Korean or English from the injected language service.
 */
using ZalvoTo.Shared.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Components;

public class TaskCodeExecutorSettings : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", "task-code-executor");
        __builder.AddAttribute(2, "data-task-code-executor-settings", "true");
        __builder.OpenElement(3, "strong"); __builder.AddContent(4, Text("Local code worker", "로컬 코드 작업 담당")); __builder.CloseElement();
        var executor = Settings.TaskAi?.CodeExecutor;
        // A null executor takes the same path as "codex", so settings with no `TaskAi` or no saved
        // worker show the plain Codex label. The comparison is ordinal and case-sensitive, so
        // "Codex" counts as unsupported.
        if (executor is not null && executor != "codex")
        {
            __builder.OpenElement(5, "p");
            __builder.AddAttribute(6, "role", "status");
            __builder.AddAttribute(7, "data-unsupported-code-executor", "true");
            __builder.AddContent(8, Text("The saved code worker is no longer supported. Select Codex for new work. Existing work and execution records are preserved.", "저장된 코드 작업 담당의 지원이 종료되었습니다. 새 작업에는 Codex를 선택하세요. 기존 작업과 실행 기록은 보존됩니다."));
            __builder.CloseElement();
            __builder.AddMarkupContent(9, "\n        ");
            __builder.OpenElement(10, "button");
            __builder.AddAttribute(11, "type", "button");
            __builder.AddAttribute(12, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, UseCodex));
            __builder.AddContent(13, Text("Use Codex for new work", "새 작업에 Codex 사용"));
            __builder.CloseElement();
        }
        else { __builder.AddMarkupContent(14, "<p data-code-executor=\"codex\">Codex</p>"); }
        __builder.OpenElement(15, "p");
        __builder.AddContent(16, Text("Codex implements and checks local code. Your Task model, permission and spending settings still apply.", "Codex가 로컬 코드를 만들고 검사합니다. Task의 모델·권한·비용 설정을 그대로 사용합니다."));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(17, "\n\n");
        __builder.AddMarkupContent(18, "<style>\n.task-code-executor{padding:14px;border:1px solid #d7dee8;border-radius:9px;background:#f8fafc;margin:14px 0;font-size:12px;line-height:1.65}.task-code-executor p{overflow-wrap:anywhere;margin:8px 0;color:#526173}.task-code-executor button{padding:7px 9px;border:1px solid #cbd5e1;border-radius:6px}\n</style>");
    }
    [Parameter, EditorRequired] public AiSettings Settings { get; set; } = new();
    [Inject] private AppLanguageService Language { get; set; } = default!;
    /// <summary>
    /// Any current code beginning with "ko" in any letter case, such as "ko-KR" or "KO", selects
    /// the Korean string; every other code gets English.
    /// </summary>
    private string Text(string en, string ko) => Language.CurrentCode.StartsWith("ko", StringComparison.OrdinalIgnoreCase) ? ko : en;

    /// <summary>
    /// Assigns to `Settings.TaskAi` whatever `Copy()` returns, or a new `TaskAiSettings` when it
    /// was null, and then sets `CodeExecutor` on that assigned instance. Blazor re-renders after
    /// the click handler, so the check on `executor` then shows the Codex label.
    /// </summary>
    private void UseCodex() { Settings.TaskAi = Settings.TaskAi?.Copy() ?? new TaskAiSettings(); Settings.TaskAi.CodeExecutor = "codex"; }
}
