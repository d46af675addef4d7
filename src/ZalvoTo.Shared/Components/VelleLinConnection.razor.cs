/*
 * Lets the user choose the AI provider for a shared AiSettings object and shows details for the
 * current choice. The choice is written straight into Settings.Provider. When
 * AiProvider.ManagedCloud is chosen on click, or is already set at startup, the component awaits
 * Ai.RefreshAsync while _loading shows a checking message; once that finishes, the view reads
 * Ai.Status for readiness and a balance. The component subscribes to Ai.Changed on init and
 * unsubscribes in Dispose, so later status changes re-render it. All visible text passes through
 * Text, which picks Korean or English from Language.CurrentCode.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ZalvoTo.Shared.Models;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Components;

public class VelleLinConnection : ComponentBase, IDisposable
{
    [Inject] private AppLanguageService Language { get; set; } = default!;
    [Inject] private CalsaVexService Ai { get; set; } = default!;

    /// <summary>
    /// The radio handlers change this object in place, so the parent sees the new Provider through
    /// the shared reference without any callback.
    /// </summary>
    [Parameter, EditorRequired] public AiSettings Settings { get; set; } = new();

    /// <summary>
    /// True only while RefreshAsync is awaiting; during that time the status lines are replaced by
    /// a checking message.
    /// </summary>
    private bool _loading;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Both flags are recomputed on every render from Settings.Provider. A provider equal to
        // neither value leaves both radios unchecked, yet still falls into the else branch below
        // and shows the managed-cloud details.
        var codexSelected = Settings.Provider == AiProvider.OpenAiCodex;
        var managedSelected = Settings.Provider == AiProvider.ManagedCloud;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "space-y-4");
        builder.AddAttribute(2, "data-ai-connection-simple", "true");

        builder.OpenElement(3, "div");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "text-[13px] font-semibold text-gray-800");
        builder.AddContent(6, Text("Choose AI", "AI 선택"));
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n        ");
        builder.OpenElement(8, "p");
        builder.AddAttribute(9, "class", "mt-1 text-[12px] text-gray-500");
        builder.AddContent(10, Text("VelleLin is free. AI is optional.", "VelleLin는 무료입니다. AI는 필요할 때만 사용하세요."));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n    ");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "grid gap-2");
        builder.AddAttribute(14, "data-ai-connection-options", "true");

        // Codex option
        builder.OpenElement(15, "label");
        builder.AddAttribute(16, "data-ai-provider", "codex");
        builder.AddAttribute(17, "class", "flex cursor-pointer items-start gap-2.5 rounded-lg border px-3 py-2.5 " + (codexSelected ? "border-slate-400 bg-slate-50" : "border-slate-200"));
        builder.OpenElement(18, "input");
        builder.AddAttribute(19, "type", "radio");
        // Both radios share the name "provider", so the browser keeps at most one of them checked.
        builder.AddAttribute(20, "name", "provider");
        builder.AddAttribute(21, "checked", codexSelected);
        // UseCodex only sets the provider. The EventCallback then re-renders this component, which
        // swaps the detail panel to the AiProvider.OpenAiCodex one.
        builder.AddAttribute(22, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, UseCodex));
        builder.AddAttribute(23, "class", "mt-0.5 h-4 w-4 text-gray-900");
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n            ");
        builder.OpenElement(25, "span");
        builder.AddMarkupContent(26, "<strong class=\"block text-[13px]\">Codex</strong>");
        builder.OpenElement(27, "span");
        builder.AddAttribute(28, "class", "block text-[12px] text-gray-500");
        builder.AddContent(29, Text("Use my Codex account. No VelleLin points needed.", "내 Codex 계정 사용 · VelleLin 포인트 불필요"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(30, "\n        ");

        // Managed cloud option
        builder.OpenElement(31, "label");
        builder.AddAttribute(32, "data-ai-provider", "vellelin");
        builder.AddAttribute(33, "class", "flex cursor-pointer items-start gap-2.5 rounded-lg border px-3 py-2.5 " + (managedSelected ? "border-slate-400 bg-slate-50" : "border-slate-200"));
        builder.OpenElement(34, "input");
        builder.AddAttribute(35, "type", "radio");
        builder.AddAttribute(36, "name", "provider");
        builder.AddAttribute(37, "checked", managedSelected);
        // UseVelleLinAsync is async, so the panel renders once while the refresh is pending and
        // again when it completes.
        builder.AddAttribute(38, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, UseVelleLinAsync));
        builder.AddAttribute(39, "class", "mt-0.5 h-4 w-4 text-gray-900");
        builder.CloseElement();
        builder.AddMarkupContent(40, "\n            ");
        builder.OpenElement(41, "span");
        builder.AddMarkupContent(42, "<strong class=\"block text-[13px]\">VelleLin AI</strong>");
        builder.OpenElement(43, "span");
        builder.AddAttribute(44, "class", "block text-[12px] text-gray-500");
        builder.AddContent(45, Text("Use points. No API key setup.", "포인트로 사용 · API 키 설정 불필요"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        if (codexSelected)
        {
            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "space-y-2 text-[12px] text-gray-600");
            builder.AddAttribute(48, "data-ai-provider-detail", "codex");
            builder.OpenElement(49, "p");
            builder.AddContent(50, Text("Text and images use the Codex account signed in on this computer. Your Codex plan and usage limits apply.", "텍스트와 이미지는 이 컴퓨터에 로그인된 Codex 계정으로 만듭니다. Codex 요금제와 사용 한도가 적용됩니다."));
            builder.CloseElement();
            builder.AddMarkupContent(51, "\n            ");
            builder.OpenElement(52, "p");
            builder.AddContent(53, Text("Not connected? Sign in once:", "연결되지 않았다면 한 번 로그인하세요:"));
            builder.AddContent(54, " ");
            builder.AddMarkupContent(55, "<code>codex login</code>");
            builder.CloseElement();
            builder.AddMarkupContent(56, "\n            ");
            builder.OpenElement(57, "p");
            builder.AddAttribute(58, "class", "text-gray-500");
            builder.AddContent(59, Text("Video uses VelleLin AI points only after you approve.", "동영상은 확인 후 VelleLin AI 포인트로 제작합니다."));
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "space-y-3 text-[12px] text-gray-600");
            builder.AddAttribute(62, "data-ai-provider-detail", "vellelin");
            builder.OpenElement(63, "p");
            builder.AddContent(64, Text("Create text, images and video. Check the points before each run.", "텍스트·이미지·동영상 제작. 실행 전 사용할 포인트를 확인합니다."));
            builder.CloseElement();

            // Ai.Status is not consulted while _loading is true. After loading, a status that is
            // not Ready shows the preparing message instead of the balance and the button.
            if (_loading)
            {
                builder.OpenElement(65, "p");
                builder.AddContent(66, Text("Checking availability...", "사용 가능 여부 확인 중..."));
                builder.CloseElement();
            }
            else if (!Ai.Status.Ready)
            {
                builder.OpenElement(67, "p");
                builder.AddAttribute(68, "data-managed-ready", "false");
                builder.AddContent(69, Text("VelleLin AI is being prepared. Codex is available now.", "VelleLin AI는 준비 중입니다. 지금은 Codex를 사용할 수 있습니다."));
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(70, "p");
                builder.AddContent(71, Text("Available points", "사용 가능 포인트"));
                builder.AddContent(72, ": ");
                builder.OpenElement(73, "strong");
                // The balance appears only when the status is authenticated; otherwise a dash is
                // shown. A null balance becomes 0, and N0 adds the current culture's group
                // separators, for example 12345 as 12,345 under en-US.
                builder.AddContent(74, Ai.Status.Authenticated ? Ai.Status.Balance.GetValueOrDefault().ToString("N0") : "—");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(75, "\n                ");
                builder.OpenElement(76, "button");
                builder.AddAttribute(77, "type", "button");
                builder.AddAttribute(78, "class", "rounded-lg bg-gray-900 px-3 py-2 text-white");
                builder.AddAttribute(79, "data-open-points", "true");
                builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenPointsAsync));
                builder.AddContent(81, Text("Points & purchases", "포인트 · 구매"));
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Any code other than exactly "ko", including a regional form such as "ko-KR", falls back to
    /// English.
    /// </summary>
    private string Text(string en, string ko) => Language.CurrentCode == "ko" ? ko : en;

    /// <summary>
    /// Subscribing in the synchronous initializer means that Changed events raised during the
    /// refresh in OnInitializedAsync already trigger renders.
    /// </summary>
    protected override void OnInitialized() => Ai.Changed += Changed;
    /// <summary>
    /// Refreshes only when the managed provider is already selected. Blazor renders once when this
    /// await yields, so the checking message appears during the call.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (Settings.Provider == AiProvider.ManagedCloud)
        {
            await RefreshAsync();
        }
    }

    private void UseCodex() => Settings.Provider = AiProvider.OpenAiCodex;
    /// <summary>
    /// Provider is set before the await, so the first render after the click already shows the
    /// managed panel with the checking message.
    /// </summary>
    private async Task UseVelleLinAsync()
    {
        Settings.Provider = AiProvider.ManagedCloud;
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        _loading = true;
        // The finally block clears _loading even when Ai.RefreshAsync throws; the exception still
        // propagates to the caller.
        try { await Ai.RefreshAsync(); } finally { _loading = false; }
    }

    private Task OpenPointsAsync() => Ai.ShowPointsAsync();
    /// <summary>
    /// InvokeAsync runs StateHasChanged on the renderer's dispatcher, whichever thread raises
    /// Ai.Changed. The returned task is discarded.
    /// </summary>
    private void Changed() => _ = InvokeAsync(StateHasChanged);
    /// <summary>
    /// Without removing the handler, Ai.Changed would keep a reference to this component and keep
    /// calling it after it leaves the page.
    /// </summary>
    public void Dispose() => Ai.Changed -= Changed;
}
