/*
 * Renders a vertical navigation rail with one button per catalog item, marking the button whose id
 * equals ActiveId as active and expanded. Clicking a button passes its id to the parent through
 * OnOpen. Each button is described for assistive technology by a visually hidden span whose id is
 * unique to this component instance. After every render, the rail element is handed to a
 * JavaScript module, which is imported once and cached. On disposal, the module is told to
 * disconnect and is then released.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Components;

public class MarketingNavigationRail : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// A per-instance prefix built from a Guid in "N" format, so help-span ids do not collide when
    /// several rails are rendered.
    /// </summary>
    readonly string _id = "marketing-help-" + Guid.NewGuid().ToString("N");
    ElementReference _rail;
    /// <summary>
    /// Module imported on the first render that is not cancelled by disposal. _disposed lets an
    /// import that finishes after disposal be released instead of stored.
    /// </summary>
    IJSObjectReference? _module; bool _disposed;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Parameter] public string LanguageCode { get; set; } = "en";
    [Parameter] public string? ActiveId { get; set; }
    [Parameter] public EventCallback<string> OnOpen { get; set; }

    const string Styles = "<style>\n.marketing-navigation-rail{display:flex;flex-direction:column;gap:3px;width:100%;align-items:center;padding:0 0 2px}\n.marketing-rail-button{display:flex;flex-direction:column;align-items:center;justify-content:center;gap:5px;flex-shrink:0;width:46px;min-height:49px;padding:7px 2px;border:0;border-radius:11px;background:transparent;color:#627183;cursor:pointer;transition:background .14s ease,color .14s ease;font:500 9px/1.15 system-ui;letter-spacing:-.12px}\n.marketing-rail-button>i{font-size:17px;line-height:19px;width:22px;text-align:center}.marketing-rail-button>span{white-space:nowrap}\n.marketing-rail-button:hover,.marketing-rail-button:focus-visible{background:#e7eef5;color:#254a70}.marketing-rail-button:focus-visible{outline:2px solid #7a9cbd;outline-offset:-2px}\n.marketing-rail-button.is-active{background:#dce9f5;color:#254f78}.marketing-rail-button.is-active>span{font-weight:700}\n.marketing-sr-only{position:absolute!important;width:1px!important;height:1px!important;padding:0!important;margin:-1px!important;overflow:hidden!important;clip:rect(0,0,0,0)!important;white-space:nowrap!important;border:0!important}\n.marketing-menu-tooltip{position:fixed;z-index:200;box-sizing:border-box;width:min(302px,calc(100vw - 24px));max-height:calc(100dvh - 24px);overflow:auto;border:1px solid #dbe4ed;border-radius:13px;background:#fbfdff;color:#35465b;box-shadow:0 8px 26px #20354a20;padding:14px 16px;pointer-events:auto;font:12px/1.65 system-ui;overflow-wrap:anywhere}\n.marketing-menu-tooltip[hidden]{display:none}.marketing-menu-tooltip strong{display:block;color:#20374f;font:650 14px/1.5 system-ui;margin-bottom:5px}.marketing-menu-tooltip p{margin:0}.marketing-menu-tooltip small{display:block;margin-top:9px;padding-top:9px;border-top:1px solid #e7edf3;color:#748397;font:11px/1.65 system-ui}\n.dark .marketing-rail-button{color:#a7b9cd}.dark .marketing-rail-button:hover,.dark .marketing-rail-button.is-active{background:#23384f;color:#d8e8fc}.dark .marketing-menu-tooltip{background:#182434;border-color:#354456;color:#c7d5e4}.dark .marketing-menu-tooltip strong{color:#eff6ff}.dark .marketing-menu-tooltip small{border-color:#354456;color:#a7b8cc}\n@media(prefers-reduced-motion:reduce){.marketing-rail-button{transition:none}}\n</style>";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "nav");
        builder.AddAttribute(1, "class", "marketing-navigation-rail");
        builder.AddAttribute(2, "data-marketing-navigation-rail", "true");
        builder.AddAttribute(3, "aria-label", T("Marketing workspace", "마케팅 작업 메뉴"));
        builder.AddAttribute(4, "data-disable-mindcanvas-hotkeys", "true");
        // Captures the nav element, which is the element passed to the module's connect and
        // disconnect calls.
        builder.AddElementReferenceCapture(5, value => _rail = value);
        foreach (var item in MarketingNavigationCatalog.Items)
        {
            var active = ActiveId == item.Id;
            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "type", "button");
            // An inactive button keeps a trailing space in its class value, which has no effect on
            // matching.
            builder.AddAttribute(8, "class", "marketing-rail-button " + (active ? "is-active" : ""));
            builder.AddAttribute(9, "data-marketing-navigation", item.Id);
            builder.AddAttribute(10, "aria-label", item.Label(LanguageCode));
            builder.AddAttribute(11, "aria-expanded", active ? "true" : "false");
            // The "research" item points at the business navigation panel, and every other item
            // points at the id rendered by MarketingNavigationPanel.
            builder.AddAttribute(12, "aria-controls", item.Id == "research" ? "business-navigation-panel" : "marketing-action-panel");
            builder.AddAttribute(13, "aria-describedby", HelpId(item.Id));
            // Label, description and hint are also exposed as data attributes, so script holding
            // the rail element can read them without the hidden span.
            builder.AddAttribute(14, "data-marketing-title", item.Label(LanguageCode));
            builder.AddAttribute(15, "data-marketing-description", item.Description(LanguageCode));
            builder.AddAttribute(16, "data-marketing-hint", item.Hint(LanguageCode));
            // The rail only reports the clicked id. Opening, closing and ActiveId are left to the
            // parent.
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnOpen.InvokeAsync(item.Id)));
            builder.OpenElement(18, "i");
            builder.AddAttribute(19, "class", item.IconClass);
            builder.AddAttribute(20, "aria-hidden", "true");
            builder.CloseElement();
            builder.OpenElement(21, "span");
            builder.AddContent(22, item.Label(LanguageCode));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(23, "\n        ");
            // Hidden text that aria-describedby points at, combining description and hint
            // separated by a space.
            builder.OpenElement(24, "span");
            builder.AddAttribute(25, "class", "marketing-sr-only");
            builder.AddAttribute(26, "id", HelpId(item.Id));
            builder.AddContent(27, item.Description(LanguageCode));
            builder.AddContent(28, " ");
            builder.AddContent(29, item.Hint(LanguageCode));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(30, "\n\n");
        builder.AddMarkupContent(31, Styles);
    }

    /// <summary>
    /// For example, with key "research" this yields the instance prefix followed by "-research".
    /// </summary>
    string HelpId(string key) => _id + "-" + key;
    string T(string en, string ko) => MarketingNavigationCatalog.Korean(LanguageCode) ? ko : en;
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_disposed) return;
        // The import runs only while no module is cached. Later renders reuse the stored
        // reference.
        var module = _module ?? await JS.InvokeAsync<IJSObjectReference>(
            "import", "./_content/ZalvoTo.Shared/js/marketing-navigation.mjs");
        // Disposal may happen while the import is awaited. DisposeAsync then sees a null _module,
        // so the new reference is released here.
        if (_disposed)
        {
            await module.DisposeAsync();
            return;
        }
        _module = module;
        // Called after every render, not just the first, with the current element reference.
        await module.InvokeVoidAsync("connect", _rail);
    }
    public async ValueTask DisposeAsync()
    {
        _disposed = true;
        // Nothing to release if the import never completed. An import still pending is handled by
        // the check in OnAfterRenderAsync.
        if (_module is null) return;
        // JSException from disconnect or release is swallowed, so teardown does not throw even if
        // the script call fails.
        try { await _module.InvokeVoidAsync("disconnect", _rail); await _module.DisposeAsync(); }
        catch (JSException) { }
    }
}
