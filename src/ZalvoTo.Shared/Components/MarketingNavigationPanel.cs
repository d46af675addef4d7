/*
 * Renders a marketing task panel for the chosen menu item, or only its style block when no item is
 * set. The panel shows a localized header, the catalog's actions for that item, a hint, an
 * optional error and a footer. Clicking an action reports a MarketingMenuChoice through OnPrepare.
 * The panel closes through OnClose on a backdrop click, the close button or Escape. It also closes
 * when the mind-map service signals a change whose knowledge context differs from the one captured
 * when the item was opened. It subscribes to the service on initialization and unsubscribes on
 * Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ZalvoTo.Shared.Models;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Components;

public class MarketingNavigationPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Shared board state: OnChange is subscribed in OnInitialized and removed in Dispose, and
    /// KnowledgeContext() provides the snapshot compared in BoardChanged.
    /// </summary>
    [Inject] private MindMapStateService Map { get; set; } = null!;
    /// <summary>
    /// When null, BuildRenderTree emits only the style block, and BoardChanged never closes.
    /// </summary>
    [Parameter] public MarketingMenuItem? Item { get; set; }
    [Parameter] public string LanguageCode { get; set; } = "en";
    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public EventCallback<MarketingMenuChoice> OnPrepare { get; set; }
    /// <summary>
    /// Rendered as an alert paragraph only when it is not null, empty or whitespace.
    /// </summary>
    [Parameter] public string Error { get; set; } = "";

    /// <summary>
    /// Knowledge context captured when Item's id last changed. It is null while no item is shown.
    /// </summary>
    KnowledgeBoardContext? _context;
    /// <summary>
    /// Id seen on the previous OnParametersSet, so the snapshot is retaken only when the item
    /// actually changes.
    /// </summary>
    string? _previousId;
    /// <summary>
    /// Set first in Dispose so board-change callbacks that are queued or still in flight do nothing
    /// afterwards.
    /// </summary>
    bool _disposed;

    /// <summary>
    /// Emitted on every render, including when the panel is closed. The backdrop covers the
    /// viewport except a 56px strip on the left, and sits at z-index 139, below the panel at 145.
    /// Dark-mode rules apply under a .dark ancestor.
    /// </summary>
    const string Styles = "<style>\n.marketing-panel-dismiss{position:fixed;inset:0 0 0 56px;z-index:139;background:transparent}\n.marketing-action-panel{position:fixed;left:68px;top:64px;width:min(356px,calc(100vw - 84px));max-height:calc(100dvh - 92px);overflow:auto;z-index:145;box-sizing:border-box;padding:20px;background:#fbfdff;border:1px solid #dce5ee;border-radius:17px;box-shadow:0 16px 48px #23374e20;color:#30445b;font:13px/1.65 system-ui;overscroll-behavior:contain}\n.marketing-action-panel header{display:flex;align-items:flex-start;justify-content:space-between;gap:12px}.marketing-panel-eyebrow{font:600 10px/1.5 system-ui;letter-spacing:1.2px;color:#8a9aac}.marketing-action-panel h2{margin:7px 0 0;display:flex;gap:10px;align-items:center;font:650 21px/1.35 system-ui;color:#203b55}.marketing-action-panel h2 i{font-size:19px;color:#67809b}\n.marketing-panel-close{display:grid;place-items:center;width:30px;height:30px;border:0;border-radius:9px;background:transparent;color:#7f90a3;font:23px/1 system-ui;cursor:pointer}.marketing-panel-close:hover{background:#eaf0f6}\n.marketing-panel-description{color:#697e93;font-size:12px;margin:13px 0 18px}.marketing-action-list{display:grid;gap:8px}\n.marketing-action-card{display:flex;gap:12px;align-items:center;justify-content:space-between;text-align:left;width:100%;border:1px solid #e2e9f0;border-radius:11px;background:white;color:#304c69;padding:12px 13px;cursor:pointer}.marketing-action-card strong{display:block;font:600 13px/1.5 system-ui}.marketing-action-card small{display:block;margin-top:4px;font:11px/1.5 system-ui;color:#8594a5}.marketing-action-card>i{font-size:12px;color:#879eb3}.marketing-action-card:hover{border-color:#aec6dd;background:#f5f9fd}.marketing-action-card:disabled{opacity:.5;cursor:not-allowed}\n.marketing-panel-hint{display:flex;align-items:flex-start;gap:8px;font-size:11px;color:#7d8fa2;margin:16px 0 12px}.marketing-panel-hint i{margin-top:3px;color:#7996b0}.marketing-action-panel footer{border-top:1px solid #e7edf3;padding-top:11px;font-size:10px;color:#8b98a8}.marketing-panel-error{padding:10px 12px;border-radius:9px;background:#fff4e8;color:#926534;font:12px/1.65 system-ui}\n.marketing-action-panel :focus-visible{outline:2px solid #779dc0;outline-offset:2px}\n.dark .marketing-action-panel{background:#182434;border-color:#354456;color:#c7d5e4}.dark .marketing-action-panel h2{color:#eff6ff}.dark .marketing-action-card{background:#203043;border-color:#35485b;color:#d9e6f4}.dark .marketing-panel-error{background:#453324;color:#edc99c}.dark .marketing-action-panel footer{border-color:#354456}\n@media(max-height:640px){.marketing-action-panel{top:44px;max-height:calc(100dvh - 56px);padding:15px}.marketing-action-card{padding:10px 12px}.marketing-panel-description{margin:10px 0 12px}}\n</style>";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Reads the parameter once so the whole render works from a single value.
        var menu = Item;
        if (menu is not null)
        {
            // Transparent full-screen layer. A click anywhere outside the panel lands here and
            // raises OnClose.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "marketing-panel-dismiss");
            builder.AddAttribute(2, "data-marketing-panel-backdrop", "true");
            builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
            builder.AddAttribute(4, "aria-hidden", "true");
            builder.CloseElement();
            builder.AddMarkupContent(5, "\n    ");

            builder.OpenElement(6, "section");
            builder.AddAttribute(7, "id", "marketing-action-panel");
            builder.AddAttribute(8, "class", "marketing-action-panel");
            builder.AddAttribute(9, "data-marketing-action-panel", menu.Id);
            builder.AddAttribute(10, "role", "region");
            builder.AddAttribute(11, "aria-labelledby", "marketing-action-title");
            builder.AddAttribute(12, "data-disable-mindcanvas-hotkeys", "true");
            // Escape is handled by HandleKey. Keydown and wheel events are stopped here so they do
            // not propagate to ancestor handlers while focus or scrolling is inside the panel.
            builder.AddAttribute(13, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKey));
            builder.AddEventStopPropagationAttribute(14, "onkeydown", true);
            builder.AddEventStopPropagationAttribute(15, "onwheel", true);

            builder.OpenElement(16, "header");
            builder.OpenElement(17, "div");
            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "marketing-panel-eyebrow");
            builder.AddContent(20, T("MARKETING STUDIO", "마케팅 작업실"));
            builder.CloseElement();
            builder.AddMarkupContent(21, "\n            ");
            builder.OpenElement(22, "h2");
            builder.AddAttribute(23, "id", "marketing-action-title");
            builder.OpenElement(24, "i");
            builder.AddAttribute(25, "class", menu.IconClass);
            builder.AddAttribute(26, "aria-hidden", "true");
            builder.CloseElement();
            builder.AddContent(27, menu.Label(LanguageCode));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(28, "\n            ");
            builder.OpenElement(29, "button");
            builder.AddAttribute(30, "type", "button");
            builder.AddAttribute(31, "class", "marketing-panel-close");
            builder.AddAttribute(32, "aria-label", T("Close marketing menu", "마케팅 메뉴 닫기"));
            builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
            builder.AddMarkupContent(34, "×");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(35, "\n        ");

            builder.OpenElement(36, "p");
            builder.AddAttribute(37, "class", "marketing-panel-description");
            builder.AddContent(38, menu.Description(LanguageCode));
            builder.CloseElement();
            builder.AddMarkupContent(39, "\n        ");

            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "marketing-action-list");
            // The same sequence numbers are reused on each iteration, which the render tree allows
            // inside a loop. With no actions, the list container is empty.
            foreach (var action in MarketingNavigationCatalog.GetActions(menu.Id))
            {
                builder.OpenElement(42, "button");
                builder.AddAttribute(43, "type", "button");
                builder.AddAttribute(44, "class", "marketing-action-card");
                builder.AddAttribute(45, "data-marketing-action", action.Id);
                builder.AddAttribute(46, "aria-label", action.Label(LanguageCode));
                // The card is disabled when the release policy reports the action's input mode as
                // off, so the browser never fires its click.
                builder.AddAttribute(47, "disabled", !VelleLinReleasePolicy.IsInputModeEnabled(action.Mode));
                // Each foreach iteration has its own action variable, so every card reports its
                // own pair. For example, menu "x" with action "y" yields MarketingMenuChoice("x",
                // "y").
                builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => OnPrepare.InvokeAsync(new MarketingMenuChoice(menu.Id, action.Id))));
                builder.OpenElement(49, "span");
                builder.OpenElement(50, "strong");
                builder.AddContent(51, action.Label(LanguageCode));
                builder.CloseElement();
                builder.OpenElement(52, "small");
                builder.AddContent(53, action.Description(LanguageCode));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(54, "\n                    <i class=\"fa-solid fa-arrow-right\" aria-hidden=\"true\"></i>");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(55, "\n        ");

            builder.OpenElement(56, "p");
            builder.AddAttribute(57, "class", "marketing-panel-hint");
            builder.AddMarkupContent(58, "<i class=\"fa-regular fa-lightbulb\" aria-hidden=\"true\"></i>\n            ");
            builder.AddContent(59, T("Choose a task to prepare an editable request. Review your product details, then send it from the usual input.", "원하는 작업을 고르면 요청 초안을 입력창에 넣습니다. 제품 정보를 확인한 뒤 기존 입력창에서 보내세요."));
            builder.CloseElement();

            // The error paragraph appears only for non-blank text, so an empty string adds nothing
            // to the tree.
            if (!string.IsNullOrWhiteSpace(Error))
            {
                builder.OpenElement(60, "p");
                builder.AddAttribute(61, "class", "marketing-panel-error");
                builder.AddAttribute(62, "role", "alert");
                builder.AddAttribute(63, "data-marketing-menu-error", "true");
                builder.AddContent(64, Error);
                builder.CloseElement();
            }

            builder.OpenElement(65, "footer");
            builder.AddContent(66, T("No automatic generation, publication or ad spending.", "선택만으로 생성·게시·광고비 집행을 하지 않습니다."));
            builder.CloseElement();
            builder.CloseElement();
        }
        // Outside the null check, so the styles stay in the DOM whether the panel is open or
        // closed.
        builder.AddMarkupContent(67, Styles);
    }

    /// <summary>
    /// Falls back to the English text whenever the catalog does not treat LanguageCode as Korean.
    /// </summary>
    string T(string en, string ko) => MarketingNavigationCatalog.Korean(LanguageCode) ? ko : en;
    protected override void OnInitialized() => Map.OnChange += BoardChanged;
    protected override void OnParametersSet()
    {
        // A parent re-render with the same item, for example one that only sets Error, keeps the
        // original snapshot. Later board changes are still measured against the state when the
        // item was opened.
        if (_previousId == Item?.Id) return;
        _previousId = Item?.Id;
        // Closing the panel clears the snapshot. Opening a different item retakes it from the
        // current board.
        _context = Item is null ? null : Map.KnowledgeContext();
    }
    void BoardChanged()
    {
        // Closes only for an open, undisposed panel whose board context no longer matches the
        // snapshot. The work is dispatched through InvokeAsync onto the component's dispatcher,
        // and the returned task is deliberately discarded. _disposed is checked again inside
        // because Dispose can run between queuing and execution.
        if (!_disposed && Item is not null && _context != Map.KnowledgeContext())
            _ = InvokeAsync(() => _disposed ? Task.CompletedTask : OnClose.InvokeAsync());
    }
    /// <summary>
    /// Any key other than Escape completes immediately without effect.
    /// </summary>
    Task HandleKey(KeyboardEventArgs e) => e.Key == "Escape" ? OnClose.InvokeAsync() : Task.CompletedTask;
    public void Dispose()
    {
        // Set before unsubscribing so a callback already running sees the flag and skips OnClose.
        _disposed = true;
        Map.OnChange -= BoardChanged;
    }
}
