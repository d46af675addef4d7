/*
 * Code-behind for a collapsible tools dock whose labels switch to Korean when the language code
 * starts with "ko". Closing, including by Escape, hides the dock and puts focus back on its
 * toggle.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Components;

public partial class CanvasToolsDock
{
    private bool Korean => Language.CurrentCode.StartsWith("ko", StringComparison.Ordinal);
    private string Label => Korean ? "캔버스 도구" : "Canvas tools";
    private string CloseLabel => Korean ? "도구 닫기" : "Close tools";

    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Inject] private AppLanguageService Language { get; set; } = default!;
    private bool _open;
    private ElementReference _toggle;

    private async Task Close()
    {
        _open = false;
        await _toggle.FocusAsync();
    }

    /// <summary>
    /// Any key other than Escape is ignored.
    /// </summary>
    private Task KeyDown(KeyboardEventArgs e) => e.Key == "Escape" ? Close() : Task.CompletedTask;
}
