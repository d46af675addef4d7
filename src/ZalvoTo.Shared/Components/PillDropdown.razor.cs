/*
 * A pill-shaped dropdown built directly as a render tree: a toggle button shows the current value,
 * and a panel of option buttons opens above it. The parent owns Value. Choosing an option closes
 * the panel and raises ValueChanged only when the chosen value differs. _isOpen is the one piece
 * of view state: toggle, selection, Escape and the JS-invoked CloseFromOutsidePointer all change
 * it. OnAfterRenderAsync keeps a script-side outside-close registration in step with it, using a
 * DotNetObjectReference created on first render, and DisposeAsync removes that registration and
 * releases the reference.
 */
using ZalvoTo.Shared.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Linq;

namespace ZalvoTo.Shared.Components;

public class PillDropdown : ComponentBase, IAsyncDisposable
{
    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// Compared against option values ignoring case for display and highlighting. A value that
    /// matches no option is still shown as raw text.
    /// </summary>
    [Parameter]
    public string Value { get; set; } = string.Empty;

    [Parameter]
    public IReadOnlyList<PillDropdownOption> Options { get; set; } = Array.Empty<PillDropdownOption>();

    [Parameter]
    public string WidthClass { get; set; } = "w-56";

    [Parameter]
    public string MenuPanelClass { get; set; } = "left-0 right-0";

    [Parameter]
    public string MenuPanelStyle { get; set; } = string.Empty;

    [Parameter]
    public string EmptyLabel { get; set; } = "선택";

    [Parameter]
    public string AriaLabel { get; set; } = "Dropdown";

    /// <summary>
    /// Caps how many rows the panel sizes itself for before it scrolls. Zero or negative values are
    /// treated as 1 by GetMenuStyle.
    /// </summary>
    [Parameter]
    public int MaxVisibleItems { get; set; } = 9;

    /// <summary>
    /// Raised only from SelectOptionAsync, with the chosen option's Value string.
    /// </summary>
    [Parameter]
    public EventCallback<string> ValueChanged { get; set; }

    [Parameter]
    public EventCallback Opened { get; set; }

    [Parameter]
    public bool Disabled { get; set; }

    /// <summary>
    /// Drives the chevron rotation, aria-expanded, aria-hidden and the panel's hidden class on
    /// every render.
    /// </summary>
    private bool _isOpen;
    /// <summary>
    /// Tracks whether a script registration is live, so register and unregister calls stay paired.
    /// Each open or close transition makes at most one call.
    /// </summary>
    private bool _outsideCloseRegistered;
    /// <summary>
    /// Filled by the element capture during rendering, so it is usable only after the first render.
    /// This is why the JS calls live in OnAfterRenderAsync and not in the event handlers.
    /// </summary>
    private ElementReference _rootElement;
    /// <summary>
    /// Null until the first render completes, which blocks registration before then.
    /// </summary>
    private DotNetObjectReference<PillDropdown>? _selfRef;

    /// <summary>
    /// Returns the first case-insensitive match. SelectOptionAsync compares case-sensitively, so
    /// picking a value that differs from Value only by case still raises ValueChanged.
    /// </summary>
    private PillDropdownOption? SelectedOption => Options.FirstOrDefault(option =>
        string.Equals(option.Value, Value, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Example: Value "x" with no matching option shows "x". A blank or whitespace Value shows
    /// EmptyLabel instead.
    /// </summary>
    private string SelectedLabel => SelectedOption?.Label ?? (string.IsNullOrWhiteSpace(Value) ? EmptyLabel : Value);

    /// <summary>
    /// Falls back to the visible label when no option matches or its Title is blank.
    /// </summary>
    private string SelectedTitle => string.IsNullOrWhiteSpace(SelectedOption?.Title)
        ? SelectedLabel
        : SelectedOption!.Title!;

    private string SelectedTrailingLabel => SelectedOption?.TrailingLabel ?? string.Empty;

    /// <summary>
    /// Every frame uses a fixed sequence number. The loop emits the same numbers 37–60 for each
    /// option, and with no keys the diff pairs option buttons by position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "relative " + WidthClass);
        // The handler sits on the wrapper, so Escape bubbling up from the toggle or from any
        // option button reaches it.
        builder.AddAttribute(2, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDown));
        builder.AddElementReferenceCapture(3, value => _rootElement = value);

        builder.OpenElement(4, "button");
        builder.AddAttribute(5, "type", "button");
        // With a false bool, Blazor omits the attribute entirely, so the button is enabled.
        builder.AddAttribute(6, "disabled", Disabled);
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleOpenAsync));
        builder.AddAttribute(8, "class", "group flex w-full items-center justify-between gap-2 rounded-[18px] border border-slate-300 bg-white px-3 py-2 text-left text-sm text-slate-700 shadow-[0_10px_24px_rgba(15,23,42,0.08),inset_0_1px_0_rgba(255,255,255,0.98)] transition-all duration-200 hover:border-slate-400 hover:bg-white hover:shadow-[0_14px_30px_rgba(15,23,42,0.1),inset_0_1px_0_rgba(255,255,255,1)] focus:outline-none focus-visible:ring-2 focus-visible:ring-slate-300 disabled:cursor-not-allowed disabled:opacity-55 disabled:shadow-none");
        builder.AddAttribute(9, "aria-haspopup", "listbox");
        builder.AddAttribute(10, "aria-expanded", _isOpen);
        builder.AddAttribute(11, "aria-label", AriaLabel);
        builder.AddAttribute(12, "title", SelectedTitle);

        builder.OpenElement(13, "span");
        builder.AddAttribute(14, "class", "min-w-0 flex flex-1 items-center gap-1.5 overflow-hidden text-left");
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "block min-w-0 flex-1 truncate font-medium tracking-[-0.01em] leading-tight");
        builder.AddContent(17, SelectedLabel);
        builder.CloseElement();
        // The toggle draws the aspect icon in a 22×16 box, while option rows use 24×18.
        if (SelectedOption?.ShowAspectIcon ?? false)
        {
            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "inline-flex h-7 w-10 shrink-0 items-center justify-center");
            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "border border-slate-500/80 bg-[linear-gradient(180deg,#ffffff_0%,#e2e8f0_100%)] shadow-[inset_0_1px_0_rgba(255,255,255,0.96)]");
            builder.AddAttribute(22, "style", GetAspectIconStyle(SelectedOption, 22, 16));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(SelectedTrailingLabel))
        {
            builder.OpenElement(23, "span");
            builder.AddAttribute(24, "class", "inline-flex shrink-0 items-center px-0.5 text-[11px] font-semibold tracking-[0.01em] text-slate-500");
            builder.AddContent(25, SelectedTrailingLabel);
            builder.CloseElement();
        }

        builder.OpenElement(26, "span");
        builder.AddAttribute(27, "class", "inline-flex h-6 w-6 shrink-0 items-center justify-center rounded-full border border-slate-300 bg-white text-[11px] text-slate-500 shadow-sm transition-transform duration-200 " + (_isOpen ? "rotate-180" : string.Empty));
        builder.AddMarkupContent(28, "<i class=\"fa-solid fa-chevron-down\"></i>");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(29, "\n\n    ");

        builder.OpenElement(30, "div");
        // The panel is always rendered and hidden with classes rather than removed, so option
        // buttons persist while closed.
        builder.AddAttribute(31, "class", "absolute bottom-full z-[110] mb-2 overflow-hidden rounded-[22px] border border-slate-200 bg-white p-2 shadow-[0_24px_54px_rgba(15,23,42,0.16),0_8px_18px_rgba(15,23,42,0.06)] " + MenuPanelClass + " " + GetMenuVisibilityClass());
        builder.AddAttribute(32, "style", MenuPanelStyle);
        // Uses the same condition as GetMenuVisibilityClass, so the accessibility state matches
        // what is visible.
        builder.AddAttribute(33, "aria-hidden", !_isOpen || Disabled);
        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "space-y-1 overflow-y-auto custom-scrollbar pr-1");
        builder.AddAttribute(36, "style", GetMenuStyle());

        foreach (PillDropdownOption option in Options)
        {
            // This uses the same rule as SelectedOption. Options whose values differ only by case
            // are all highlighted, but the toggle shows only the first one.
            bool isSelected = string.Equals(option.Value, Value, StringComparison.OrdinalIgnoreCase);

            // The header is emitted just before its option. GetMenuStyle counts it when sizing the
            // panel.
            if (option.ShowGroupHeader)
            {
                builder.OpenElement(37, "div");
                builder.AddAttribute(38, "class", GetGroupHeaderClass(option.ShowSeparatorBefore));
                if (!string.IsNullOrWhiteSpace(option.GroupLabel))
                {
                    builder.OpenElement(39, "span");
                    builder.AddAttribute(40, "class", "shrink-0 rounded-full bg-slate-100 px-2 py-0.5 text-[10px] font-semibold uppercase tracking-[0.14em] text-slate-500");
                    builder.AddContent(41, option.GroupLabel);
                    builder.CloseElement();
                }
                builder.AddMarkupContent(42, "<div class=\"h-px flex-1 bg-slate-300/95\"></div>");
                builder.CloseElement();
            }

            builder.OpenElement(43, "button");
            builder.AddAttribute(44, "type", "button");
            builder.AddAttribute(45, "class", GetOptionClass(isSelected));
            builder.AddAttribute(46, "title", GetOptionTitle(option));
            // The foreach variable is fresh on each iteration, so every lambda sends its own
            // option's value.
            builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectOptionAsync(option.Value)));

            builder.OpenElement(48, "span");
            builder.AddAttribute(49, "class", "min-w-0 flex flex-1 items-center gap-1.5 overflow-hidden text-left");
            builder.OpenElement(50, "span");
            builder.AddAttribute(51, "class", "block min-w-0 flex-1 truncate");
            builder.AddContent(52, option.Label);
            builder.CloseElement();
            if (option.ShowAspectIcon)
            {
                builder.OpenElement(53, "span");
                builder.AddAttribute(54, "class", "inline-flex h-7 w-10 shrink-0 items-center justify-center");
                builder.OpenElement(55, "span");
                builder.AddAttribute(56, "class", GetAspectIconRectClass(isSelected));
                builder.AddAttribute(57, "style", GetAspectIconStyle(option, 24, 18));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            if (!string.IsNullOrWhiteSpace(option.TrailingLabel))
            {
                builder.OpenElement(58, "span");
                builder.AddAttribute(59, "class", GetTrailingLabelClass(isSelected));
                builder.AddContent(60, option.TrailingLabel);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Opened fires only on the closed-to-open transition. Because the callback is bound to this
    /// component, a re-render follows and OnAfterRenderAsync then registers outside-close.
    /// </summary>
    private async Task ToggleOpenAsync()
    {
        if (Disabled)
        {
            return;
        }

        _isOpen = !_isOpen;
        if (_isOpen && Opened.HasDelegate)
            await Opened.InvokeAsync();
    }

    private void Close()
    {
        _isOpen = false;
    }

    /// <summary>
    /// Example: toggle open → render → register and set the flag; then select → _isOpen false →
    /// render → unregister and clear the flag. A flag is updated only after its call completes, so
    /// a throwing call leaves it unchanged and the next render retries.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            _selfRef = DotNetObjectReference.Create(this);
        }

        if (_isOpen && !_outsideCloseRegistered && _selfRef is not null)
        {
            await JS.InvokeVoidAsync("registerDropdownOutsideClose", _rootElement, _selfRef);
            _outsideCloseRegistered = true;
        }
        else if (!_isOpen && _outsideCloseRegistered)
        {
            await JS.InvokeVoidAsync("unregisterDropdownOutsideClose", _rootElement);
            _outsideCloseRegistered = false;
        }
    }

    /// <summary>
    /// The panel closes before the equality check, so clicking the already selected option still
    /// closes it without raising ValueChanged.
    /// </summary>
    private async Task SelectOptionAsync(string value)
    {
        _isOpen = false;

        if (string.Equals(Value, value, StringComparison.Ordinal))
        {
            return;
        }

        await ValueChanged.InvokeAsync(value);
    }

    /// <summary>
    /// Only the exact key name "Escape" is handled; all other keys leave the state untouched.
    /// </summary>
    private void HandleKeyDown(KeyboardEventArgs args)
    {
        if (string.Equals(args.Key, "Escape", StringComparison.Ordinal))
        {
            _isOpen = false;
        }
    }

    /// <summary>
    /// Script calls arrive outside Blazor's event pipeline and trigger no automatic render.
    /// InvokeAsync marshals StateHasChanged onto the renderer, and that render unregisters the
    /// outside-close hook. The early return avoids an extra render when the panel is already
    /// closed.
    /// </summary>
    [JSInvokable]
    public async Task CloseFromOutsidePointer()
    {
        if (!_isOpen)
        {
            return;
        }

        _isOpen = false;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Worked example with MaxVisibleItems 9, 12 options and 2 group headers among the first 9:
    /// 9*44 + 8*4 + 2*30 = 488px. Empty Options gives a count of 1, so 44px.
    /// </summary>
    private string GetMenuStyle()
    {
        // 메뉴는 버튼 위쪽으로 열리므로(absolute bottom-full) 문서 흐름에서 위로 자라며 페이지를 밀지 않는다.
        int count = Math.Max(1, Math.Min(MaxVisibleItems, Options.Count == 0 ? 1 : Options.Count));
        const int itemHeight = 44;
        const int itemGap = 4;
        const int groupHeaderHeight = 30;

        // Only headers among the first count options are counted, matching the rows sized for.
        int groupHeaderCount = Options.Take(count).Count(option => option.ShowGroupHeader);
        int height = count * itemHeight + Math.Max(0, count - 1) * itemGap + groupHeaderCount * groupHeaderHeight;
        return $"max-height: {height}px;";
    }

    private string GetMenuVisibilityClass()
    {
        if (!_isOpen || Disabled)
        {
            return "hidden pointer-events-none";
        }

        return string.Empty;
    }

    private static string GetOptionClass(bool isSelected)
    {
        if (!isSelected)
        {
            return "group flex min-h-[44px] w-full items-center justify-between gap-2 rounded-[16px] px-3 py-2.5 text-sm font-medium text-slate-700 transition-all duration-150 hover:bg-slate-100 hover:text-slate-900";
        }

        return "group flex min-h-[44px] w-full items-center justify-between gap-2 rounded-[16px] border border-slate-300 bg-slate-100 px-3 py-2.5 text-sm font-medium text-slate-900 shadow-[inset_0_1px_0_rgba(255,255,255,0.7),0_8px_16px_rgba(15,23,42,0.08)] transition-all duration-150";
    }

    private static string GetTrailingLabelClass(bool isSelected)
    {
        if (!isSelected)
        {
            return "inline-flex shrink-0 items-center px-0.5 text-[11px] font-semibold tracking-[0.01em] text-slate-500";
        }

        return "inline-flex shrink-0 items-center px-0.5 text-[11px] font-semibold tracking-[0.01em] text-slate-700";
    }

    private static string GetGroupHeaderClass(bool showSeparatorBefore)
    {
        if (!showSeparatorBefore)
        {
            return "mx-1.5 mb-1.5 flex items-center gap-2";
        }

        return "mx-1.5 mt-2.5 mb-1.5 flex items-center gap-2";
    }

    /// <summary>
    /// Uses the option's Title unless it is blank, otherwise its Label. A null option yields an
    /// empty string.
    /// </summary>
    private static string GetOptionTitle(PillDropdownOption? option)
    {
        return string.IsNullOrWhiteSpace(option?.Title)
            ? option?.Label ?? string.Empty
            : option.Title!;
    }

    private static string GetAspectIconRectClass(bool isSelected)
    {
        if (!isSelected)
        {
            return "border border-slate-500/80 bg-[linear-gradient(180deg,#ffffff_0%,#e2e8f0_100%)] shadow-[inset_0_1px_0_rgba(255,255,255,0.96)]";
        }

        return "border border-slate-700/85 bg-[linear-gradient(180deg,#ffffff_0%,#dbeafe_100%)] shadow-[inset_0_1px_0_rgba(255,255,255,0.96)]";
    }

    /// <summary>
    /// Scales the option's width and height uniformly to fit the given box, then floors each side
    /// at 9px. Example: 16×9 in a 24×18 box gives scale min(1.5, 2) = 1.5, so 24×13.5. A 1×10 ratio
    /// gives 1.8×18, floored to 9×18.
    /// </summary>
    private static string GetAspectIconStyle(PillDropdownOption? option, double maxWidth, double maxHeight)
    {
        // Missing dimensions, non-positive dimensions or a hidden icon all fall back to a 14px
        // square, which also avoids dividing by zero.
        if (option is not { ShowAspectIcon: true, AspectIconWidth: > 0, AspectIconHeight: > 0 })
        {
            return "width: 14px; height: 14px;";
        }

        double scale = Math.Min(maxWidth / option.AspectIconWidth, maxHeight / option.AspectIconHeight);
        double width = Math.Max(9, Math.Round(option.AspectIconWidth * scale, 1));
        double height = Math.Max(9, Math.Round(option.AspectIconHeight * scale, 1));
        return $"width: {width}px; height: {height}px;";
    }

    /// <summary>
    /// Unregisters only when a registration is live, then releases the .NET reference so script can
    /// no longer call into this instance.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_outsideCloseRegistered)
        {
            try
            {
                await JS.InvokeVoidAsync("unregisterDropdownOutsideClose", _rootElement);
            }
            catch
            {
                // ignore cleanup failures during shutdown/navigation
            }
        }

        _selfRef?.Dispose();
    }
}
