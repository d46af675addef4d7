/*
 * Shows one toggle button per creative purpose and reads the selected preset from the map service,
 * which holds the current purpose. A click asks Map to set the purpose. If Map refuses, a
 * localized notice says a ready Canvas is needed; a successful click clears the notice. The
 * component re-renders whenever Map raises OnChange or CreativeStudioPurposeChanged, dispatching
 * through InvokeAsync and ignoring events after disposal.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Components;

/// <summary>Labelled Chat/Canvas creative presets. Purpose never selects a model or writes the Canvas.</summary>
public class CreativeStudioModePicker : ComponentBase, IDisposable
{
    /// <summary>
    /// When false the button group is omitted, but the style block is still emitted.
    /// </summary>
    [Parameter] public bool Visible { get; set; } = true;
    [Inject] private ZalvoTo.Shared.Services.AppLanguageService Language { get; set; } = null!;
    [Inject] private ZalvoTo.Shared.Services.MindMapStateService Map { get; set; } = null!;
    /// <summary>
    /// Empty means no notice is shown. The text stays until the next Select call either replaces it
    /// or clears it.
    /// </summary>
    private string _notice = "";
    private bool _disposed;

    /// <summary>
    /// The decision comes from BusinessNavigationCatalog and is recomputed on every access, so
    /// labels follow the current language code.
    /// </summary>
    private bool Korean => ZalvoTo.Shared.Services.BusinessNavigationCatalog.IsKorean(Language.CurrentCode);
    private string Text(string en, string ko) => Korean ? ko : en;
    /// <summary>
    /// Tooltip text for each purpose. The discard arm supplies the last text for any value not
    /// named above.
    /// </summary>
    private string Description(CreativeStudioPurpose purpose) => purpose switch
    {
        CreativeStudioPurpose.General => Text("Send your request without a creative preset.", "제작 지침을 추가하지 않고 원래 요청을 보냅니다."),
        CreativeStudioPurpose.MarketingKit => Text(
            "Create a content kit in Task; Chat only drafts text. Choosing this does not send a request.",
            "Task에서 콘텐츠 묶음을 제작합니다. Chat은 글만 작성하며, 선택만으로 실행되지 않습니다."),
        CreativeStudioPurpose.ProductPlan => Text(
            "Customer, alternatives and a usable product brief. Sending starts the existing Chat or Task.",
            "고객·대안·기획서를 만듭니다. 보내기를 눌러야 기존 Chat 또는 Task가 실행됩니다."),
        CreativeStudioPurpose.MarketingCopy => Text(
            "Ready-to-edit posts with audience, hooks and calls to action. No automatic publishing.",
            "고객·첫 문장·행동 유도가 있는 홍보글을 만듭니다. 자동 게시하지 않습니다."),
        _ => Text("Spoken script, scenes and captions. This does not render a video.", "말할 내용·장면·자막을 만듭니다. 영상 파일 생성과는 다릅니다.")
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Visible)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "creative-studio-purpose");
            builder.AddAttribute(2, "data-creative-studio-purpose", CreativeStudioPolicy.Id(Map.CurrentCreativeStudioPurpose));
            builder.AddAttribute(3, "data-disable-mindcanvas-hotkeys", "true");
            builder.AddAttribute(4, "role", "group");
            builder.AddAttribute(5, "aria-label", Text("Creative purpose", "제작 목적"));
            // Enum.GetValues returns values in ascending numeric order, which fixes the button
            // order. Every iteration reuses the same sequence numbers, which Blazor allows for
            // repeated regions.
            foreach (var purpose in Enum.GetValues<CreativeStudioPurpose>())
            {
                builder.OpenElement(6, "button");
                builder.AddAttribute(7, "type", "button");
                builder.AddAttribute(8, "data-studio-purpose", CreativeStudioPolicy.Id(purpose));
                // The pressed state comes from Map and not from local state, so a purpose changed
                // elsewhere shows here once a Map event causes a re-render.
                builder.AddAttribute(9, "aria-pressed", Map.CurrentCreativeStudioPurpose == purpose ? "true" : "false");
                builder.AddAttribute(10, "title", Description(purpose));
                // The lambda captures the purpose of this iteration; the foreach variable is new
                // on each pass.
                builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(purpose)));
                builder.AddContent(12, CreativeStudioPolicy.Label(purpose, Korean));
                builder.CloseElement();
            }
            if (_notice.Length > 0)
            {
                builder.OpenElement(13, "span");
                builder.AddAttribute(14, "role", "status");
                builder.AddContent(15, _notice);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.AddMarkupContent(16, "<style>\n.creative-studio-purpose{display:inline-flex;align-items:center;gap:3px;flex-wrap:wrap;pointer-events:auto;font:12px/1.5 system-ui}\n.creative-studio-purpose button{border:0;border-radius:999px;background:rgba(255,255,255,.75);padding:5px 9px;color:#536375;cursor:pointer;font:inherit}\n.creative-studio-purpose button[aria-pressed=\"true\"]{background:#e2eaf1;color:#1f4059;font-weight:600}\n.creative-studio-purpose button:focus-visible{outline:2px solid #6995c1;outline-offset:2px}\n.creative-studio-purpose span{font-size:11px;color:#916439}\n</style>");
    }

    protected override void OnInitialized()
    {
        Map.OnChange += Changed;
        Map.CreativeStudioPurposeChanged += Changed;
    }
    /// <summary>
    /// The result of TrySetCreativeStudioPurpose decides the notice: true clears it and false shows
    /// the localized message. The pressed button changes only through Map.
    /// </summary>
    private void Select(CreativeStudioPurpose purpose)
        => _notice = Map.TrySetCreativeStudioPurpose(purpose)
            ? ""
            : Text("Open a ready Canvas first. Your input is unchanged.", "캔버스가 준비된 뒤 선택해 주세요. 입력한 내용은 그대로입니다.");
    /// <summary>
    /// Checks _disposed both before posting and inside the callback, because disposal can happen
    /// between the two.
    /// </summary>
    private void Changed() { if (!_disposed) InvokeAsync(() => { if (!_disposed) StateHasChanged(); }); }
    public void Dispose()
    {
        // Set before unsubscribing so that callbacks already posted through InvokeAsync return
        // without rendering.
        _disposed = true;
        Map.OnChange -= Changed;
        Map.CreativeStudioPurposeChanged -= Changed;
    }
}
