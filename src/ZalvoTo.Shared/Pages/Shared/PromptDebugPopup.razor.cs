/*
 * Declares the constants and fields of a Blazor popup component: an inline text style, a storage
 * key, six tab ids, busy flags, flags that defer loading work to a later render, a cancellation
 * source and a default point estimate.
 */
using JsInterop = Microsoft.JSInterop;
using JsonSerializer = System.Text.Json.JsonSerializer;
using Microsoft.AspNetCore.Components;
using ZalvoTo.Shared.Models;
using ZalvoTo.Shared.Services;
using System;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;

namespace ZalvoTo.Shared.Pages.Shared;

public partial class PromptDebugPopup : ComponentBase, IDisposable
{
    /// <summary>
    /// Monospace text with pre-wrap keeps line breaks and spaces, and break-all lets long unbroken
    /// tokens wrap at any character.
    /// </summary>
    private const string PromptTextStyle =
        "font-family: Consolas, Monaco, 'Andale Mono', monospace; "
        + "font-size: 13px; "
        + "line-height: 20px; "
        + "word-break: break-all; "
        + "white-space: pre-wrap;";

    private const string SelectedTabStorageKey = "mindmap.promptDebug.selectedTab";
    private const string PerformanceDebugTabId = "perf";
    private const string RenderDebugTabId = "render";
    private const string OverlayDebugTabId = "overlay";
    private const string PromptDebugTabId = "prompt";
    private const string PointsTabId = "points";
    private const string DeveloperToolsTabId = "developer";

    private bool _isCopied;
    private bool _isBuilding;
    private bool _isUpdatingRenderDebugFlags = false;
    private bool _isPointBusy;
    private bool _prevIsOpen = false;
    private string _prevRequestedTab = null;
    private bool _loadRenderDebugFlagsOnNextRender;
    /// <summary>
    /// These two start true so the first render performs both loads, while render debug flags start
    /// false.
    /// </summary>
    private bool _loadSelectedTabOnNextRender = true;
    private bool _loadPointStateOnNextRender = true;
    private bool _isDisposed;
    private CancellationTokenSource _renderDebugMetricsCts;
    private string _selectedDeveloperToolId;
    private GlobalAiInputMode _pointEstimateMode = GlobalAiInputMode.Medium;
    /// <summary>
    /// Computed from Medium so the estimate matches the initial _pointEstimateMode.
    /// </summary>
    private PointUsageEstimate _pointEstimate = PointUsageEstimator.Estimate(GlobalAiInputMode.Medium);
    private bool _canGrantPointCredits;
    /// <summary>
    /// 1000 ms divided by 60 frames gives about 16.67 ms per frame.
    /// </summary>
    private const double FrameBudgetMs = 16.67;
}
