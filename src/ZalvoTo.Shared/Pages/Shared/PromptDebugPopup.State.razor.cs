/*
 * Drives a Blazor debug popup that shows captured model prompts, toggles and reads rendering
 * diagnostics through the canvas script, runs a point-credit simulator and opens developer pages.
 * OnParametersSet detects the popup opening and arms one-shot flags. OnAfterRenderAsync consumes
 * those flags to read the saved tab, the canvas switches and the point state through JS interop,
 * and it re-renders only when something changed. While the popup is open, a cancellable background
 * loop polls metrics every half second and copies them into shared holder objects that the many
 * Format methods read. Every script call goes through TryInvokeAsync or TryInvokeVoidAsync, so a
 * missing script yields null or false instead of an exception, and _isDisposed guards every late
 * callback.
 */
using System.Globalization;
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using ZalvoTo.Shared.Models;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Pages.Shared;

/// <summary>
/// Parameters, lifecycle and actions of the debug popup: tab selection, the prompt capture, the
/// render-debug switches and metrics read from the canvas script, the point simulator and the
/// developer dock.
/// </summary>
public partial class PromptDebugPopup
{
    /// <summary>
    /// Metrics are polled this often while a render tab is open.
    /// </summary>
    private static readonly TimeSpan RenderDebugMetricsInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// These keys are the performance tab's switches. GetPerformanceToggleItems filters
    /// _renderDebugItems by this set with ordinal, case-sensitive matching, so a key spelled
    /// differently in the item list is left out of the tab and out of its enable-all and
    /// disable-all buttons.
    /// </summary>
    private static readonly HashSet<string> PerformanceToggleKeys = new(StringComparer.Ordinal)
    {
        "enableCss3d",
        "enableCss3dTransformSync",
        "enableDomOverlay",
        "enablePassiveOverlayForVisibleNodes",
        "enableVisibilityCulling",
        "enableLodUpdate",
        "enableWebglRender",
        "freezeVisibilityDuringMotion",
        "freezeLodDuringMotion",
        "enableMenuOverlayUi",
        "enableMultiSelectOverlayUi"
    };

    /// <summary>
    /// Set by the parent. OnParametersSet compares it with the previous value so that it reacts
    /// only to open and close transitions, not to every parameter pass.
    /// </summary>
    [Parameter] public bool IsOpen { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    /// <summary>
    /// Nullable on purpose here: InvokeDeveloperToolAsync skips navigation when it is null.
    /// </summary>
    [Inject] private NavigationManager? Navigation { get; set; }

    /// <summary>
    /// Each of these compares _selectedTab with one tab id. The polling loop, OnAfterRenderAsync
    /// and SelectTabAsync use them to decide what to fetch.
    /// </summary>
    private bool IsPerformanceDebugTab => _selectedTab == PerformanceDebugTabId;
    private bool IsRenderDebugTab => _selectedTab == RenderDebugTabId;
    private bool IsOverlayDebugTab => _selectedTab == OverlayDebugTabId;
    private bool IsPromptDebugTab => _selectedTab == PromptDebugTabId;
    private bool IsPointsTab => _selectedTab == PointsTabId;
    private bool IsDeveloperToolsTab => _selectedTab == DeveloperToolsTabId;
    /// <summary>
    /// These become true only after a metrics reading has copied a non-null profile into
    /// _renderDebugMetrics. ResetFramePerfPeaksAsync clears the peak profile again.
    /// </summary>
    private bool HasFrameProfile => _renderDebugMetrics.LastFramePerfProfile != null;
    private bool HasFramePeakProfile => _renderDebugMetrics.LastFramePerfPeakProfile != null;

    /// <summary>
    /// The switch values as built, taken before anything is read from the canvas.
    /// </summary>
    private Dictionary<string, bool> _renderDebugDefaults = new();

    protected override void OnInitialized()
    {
        // ResetRenderDebugFlagsAsync restores from this snapshot, so reset returns to the values
        // the items were declared with, not to what the canvas last reported.
        _renderDebugDefaults = _renderDebugItems.ToDictionary(item => item.Key, item => item.Value);
        // Subscribed once here and released in Dispose, so the handler lives exactly as long as
        // the component.
        SubscribePromptDebugInfo();
        if (PointSimulationService != null)
        {
            // Removed again in Dispose; otherwise the service would keep a reference to the
            // disposed component through this handler.
            PointSimulationService.StateChanged += HandlePointStateChanged;
        }
    }

    protected override void OnParametersSet()
    {
        // Only the closed-to-open edge starts work. A re-render while IsOpen stays true leaves the
        // flags and the loop untouched, so polling is never restarted by repeated parameter sets.
        if (IsOpen && !_prevIsOpen)
        {
            // The reads are deferred to OnAfterRenderAsync, where JS interop is available. These
            // flags make each read happen once per opening.
            _loadRenderDebugFlagsOnNextRender = true;
            _loadPointStateOnNextRender = true;
            // StartRenderDebugMetricsLoop cancels any previous loop first, so at most one poller
            // runs.
            StartRenderDebugMetricsLoop();
        }
        else if (!IsOpen && _prevIsOpen)
        {
            StopRenderDebugMetricsLoop();
        }

        _prevIsOpen = IsOpen;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Returning here leaves every one-shot flag set, so the reads are retried on a later
        // render once a JS runtime is present.
        if (_isDisposed || JS == null)
        {
            return;
        }

        var changed = false;
        if (_loadSelectedTabOnNextRender)
        {
            // Cleared before the await so that a render happening during the await cannot issue
            // the same storage read twice.
            _loadSelectedTabOnNextRender = false;
            var saved = await TryInvokeAsync<string?>("localStorage.getItem", SelectedTabStorageKey);
            // IsKnownTab rejects null, a missing key and ids no longer in use, so a bad saved
            // value keeps the current tab. That check also justifies the null-forgiving operator
            // below.
            if (IsKnownTab(saved) && saved != _selectedTab)
            {
                _selectedTab = saved!;
                changed = true;
            }
        }

        // While closed, the flag stays armed and is consumed by the first render after opening.
        if (IsOpen && _loadRenderDebugFlagsOnNextRender)
        {
            _loadRenderDebugFlagsOnNextRender = false;
            // The |= keeps a true from the tab read. LoadRenderDebugFlagsAsync reports true
            // whenever the script answered, even if no value differed.
            changed |= await LoadRenderDebugFlagsAsync();
        }

        // The point state waits for the points tab. If the popup opens on another tab, the flag
        // stays armed until a render happens while that tab is selected.
        if (IsOpen && IsPointsTab && _loadPointStateOnNextRender)
        {
            _loadPointStateOnNextRender = false;
            await LoadPointStateAsync();
            // Counted as a change without comparing, so freshly loaded point state always gets a
            // render.
            changed = true;
        }

        if (changed)
        {
            // Changes made after rendering are not shown by themselves; without this call the
            // loaded values would stay invisible until some other event rendered.
            StateHasChanged();
        }
    }

    public void Dispose()
    {
        // Set first so that callbacks already queued through InvokeAsync, and a metrics refresh in
        // flight, see it and return without touching the component.
        _isDisposed = true;
        StopRenderDebugMetricsLoop();
        UnsubscribePromptDebugInfo();
        if (PointSimulationService != null)
        {
            PointSimulationService.StateChanged -= HandlePointStateChanged;
        }
    }

    private Task CloseAsync() => OnClose.InvokeAsync();

    private string GetHostStyle() => PanelStyle;

    /// <summary>
    /// Pattern match against the constant tab ids. Null fails every case, so null yields false.
    /// </summary>
    private static bool IsKnownTab(string? tabId) => tabId is PerformanceDebugTabId or RenderDebugTabId or OverlayDebugTabId
        or PromptDebugTabId or PointsTabId or DeveloperToolsTabId;

    private async Task SelectTabAsync(string tabId)
    {
        // Assigned before the awaits so the tab checks below, and any render during the storage
        // write, already use the new tab.
        _selectedTab = tabId;
        if (JS != null)
        {
            // Persisted so that OnAfterRenderAsync restores this tab when the component starts
            // again. A failed write is swallowed by TryInvokeVoidAsync.
            await TryInvokeVoidAsync("localStorage.setItem", SelectedTabStorageKey, tabId);
        }

        if (IsPointsTab)
        {
            await LoadPointStateAsync();
        }
        else if (IsDeveloperToolsTab && GetSelectedDeveloperTool() == null && DeveloperTools.Count > 0)
        {
            // Reached only when GetSelectedDeveloperTool finds no tool for the current id, so a
            // valid choice is kept. The Count check excludes an empty tool list.
            _selectedDeveloperToolId = DeveloperTools[0].Id;
        }
    }

    private string GetTabButtonClass(string tabId) => _selectedTab == tabId
        ? "px-[10px] py-[5px] rounded-[6px] text-[12px] font-semibold font-sans bg-gray-900 text-white"
        : "px-[10px] py-[5px] rounded-[6px] text-[12px] font-sans text-gray-500 hover:bg-gray-100 hover:text-gray-800";

    // ---- Prompt capture ----

    /// <summary>
    /// Implemented in PromptDebugPopup.PromptCapture.razor.cs, which needs the state service's
    /// OnPromptDebugInfo event; without that piece no prompt is captured.
    /// </summary>
    partial void SubscribePromptDebugInfo();
    partial void UnsubscribePromptDebugInfo();

    private string _capturedSystemPrompt = "";
    private string _capturedUserPrompt = "";

    /// <summary>
    /// The display update is marshalled with InvokeAsync because StateHasChanged must run on the
    /// component's dispatcher when the event arrives from elsewhere.
    /// </summary>
    private void HandlePromptDebugInfo(string systemPrompt, string userPrompt)
    {
        // Null inputs become empty strings, so CopyContent and the markup never see null.
        _capturedSystemPrompt = systemPrompt ?? "";
        _capturedUserPrompt = userPrompt ?? "";
        // The returned task is discarded, so this handler returns before the display has updated.
        _ = InvokeAsync(() =>
        {
            if (_isDisposed) return;
            ShowCapturedPrompt();
            StateHasChanged();
        });
    }

    private void ShowCapturedPrompt()
    {
        // Captured values are kept apart from displayed ones. ClearLog can therefore blank the
        // display while RebuildPrompt can still restore the last capture.
        _systemPrompt = _capturedSystemPrompt;
        _userPrompt = _capturedUserPrompt;
        // Local wall-clock time formatted with the invariant culture, so the separator is always a
        // colon, e.g. 14:05:09.
        _lastUpdated = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Shows again the last prompt pair the canvas sent to a model, after a Clear.
    /// </summary>
    private void RebuildPrompt()
    {
        _isBuilding = true;
        try
        {
            ShowCapturedPrompt();
        }
        finally
        {
            // The finally clears the flag even if ShowCapturedPrompt throws.
            _isBuilding = false;
        }
    }

    private async Task CopyContent()
    {
        if (JS == null) return;
        // For example, system "A" and user "B" give "[System]\nA\n\n[User]\nB".
        var text = $"[System]\n{_systemPrompt}\n\n[User]\n{_userPrompt}";
        // The copied confirmation appears only when the clipboard write succeeded.
        // TryInvokeVoidAsync returns false on a script error.
        if (await TryInvokeVoidAsync("navigator.clipboard.writeText", text))
        {
            _isCopied = true;
            StateHasChanged();
            // Keeps the copied state for two seconds before resetting the flag.
            await Task.Delay(2000);
            _isCopied = false;
        }
    }

    private void ClearLog()
    {
        _systemPrompt = "";
        _userPrompt = "";
        // The dash is the same placeholder used when no time has been recorded.
        _lastUpdated = "-";
    }

    // ---- Render debug switches and metrics ----

    private IEnumerable<RenderDebugToggleItem> GetPerformanceToggleItems() =>
        _renderDebugItems.Where(item => PerformanceToggleKeys.Contains(item.Key));

    /// <summary>
    /// A key missing from the list reads as off.
    /// </summary>
    private bool IsRenderDebugFlagOn(string key) =>
        _renderDebugItems.FirstOrDefault(item => item.Key == key)?.Value ?? false;

    private async Task<bool> LoadRenderDebugFlagsAsync()
    {
        // Null when the script is absent, throws, or returns nothing. In that case the switches
        // keep their values and no re-render is requested.
        var flags = await TryInvokeAsync<Dictionary<string, bool>?>("mindMap.getRenderDebugFlags");
        if (flags == null) return false;
        foreach (var item in _renderDebugItems)
        {
            // Keys the canvas does not report keep their current value, and extra keys sent by the
            // canvas are ignored.
            if (flags.TryGetValue(item.Key, out var value)) item.Value = value;
        }

        return true;
    }

    private async Task ApplyRenderDebugFlagsAsync(Action change)
    {
        // Re-entrancy guard. While one change awaits the script, further toggles are dropped
        // rather than queued, so a click during that time has no effect.
        if (_isUpdatingRenderDebugFlags) return;
        _isUpdatingRenderDebugFlags = true;
        // Rollback snapshot taken before the change runs. Item keys must be unique, since
        // ToDictionary throws on a duplicate.
        var before = _renderDebugItems.ToDictionary(item => item.Key, item => item.Value);
        try
        {
            change();
            // The whole set is sent, not just the changed key, so the canvas always receives every
            // switch together.
            var flags = _renderDebugItems.ToDictionary(item => item.Key, item => item.Value);
            if (!await TryInvokeVoidAsync("mindMap.setRenderDebugFlags", flags))
            {
                // The canvas did not take the change, so the switches show its old state again.
                foreach (var item in _renderDebugItems) item.Value = before[item.Key];
            }
        }
        finally
        {
            _isUpdatingRenderDebugFlags = false;
        }
    }

    private Task ToggleRenderDebugFlagAsync(RenderDebugToggleItem item, ChangeEventArgs args)
    {
        // The bound value may arrive as a bool or as a string. A null value, or a string other
        // than "true" or "false" in any case, counts as off; e.g. "True" gives true and "on" gives
        // false.
        var value = args.Value is bool b ? b : bool.TryParse(args.Value?.ToString(), out var parsed) && parsed;
        return ApplyRenderDebugFlagsAsync(() => item.Value = value);
    }

    private Task ToggleFramePerfProbeAsync()
    {
        // First throws when no item has this key, so the probe switch must exist in
        // _renderDebugItems.
        var item = _renderDebugItems.First(entry => entry.Key == "enableFramePerfProbe");
        return ApplyRenderDebugFlagsAsync(() => item.Value = !item.Value);
    }

    private async Task ResetFramePerfPeaksAsync()
    {
        if (await TryInvokeVoidAsync("mindMap.resetFramePerfPeaks"))
        {
            // Cleared locally so the peak bars vanish at once. The refresh then copies whatever
            // peak profile the canvas now reports.
            _renderDebugMetrics.LastFramePerfPeakProfile = null;
            await RefreshRenderDebugMetricsAsync();
        }
    }

    /// <summary>
    /// Puts every switch back to the value it starts with when the popup is built.
    /// </summary>
    private Task ResetRenderDebugFlagsAsync() => ApplyRenderDebugFlagsAsync(() =>
    {
        // Keys absent from the snapshot default to on.
        foreach (var item in _renderDebugItems) item.Value = _renderDebugDefaults.GetValueOrDefault(item.Key, true);
    });

    private Task EnableAllRenderDebugFlagsAsync() =>
        ApplyRenderDebugFlagsAsync(() => _renderDebugItems.ForEach(item => item.Value = true));

    private Task DisableAllRenderDebugFlagsAsync() =>
        ApplyRenderDebugFlagsAsync(() => _renderDebugItems.ForEach(item => item.Value = false));

    private Task EnableAllPerformanceTogglesAsync() =>
        ApplyRenderDebugFlagsAsync(() => { foreach (var item in GetPerformanceToggleItems()) item.Value = true; });

    private Task DisableAllPerformanceTogglesAsync() =>
        ApplyRenderDebugFlagsAsync(() => { foreach (var item in GetPerformanceToggleItems()) item.Value = false; });

    private void StartRenderDebugMetricsLoop()
    {
        // Stopping first means repeated opens never leave two pollers sharing the component.
        StopRenderDebugMetricsLoop();
        _renderDebugMetricsCts = new CancellationTokenSource();
        _ = PollRenderDebugMetricsAsync(_renderDebugMetricsCts.Token);
    }

    private void StopRenderDebugMetricsLoop()
    {
        // Cancel makes the pending Task.Delay in the loop throw OperationCanceledException, which
        // ends the loop quietly.
        _renderDebugMetricsCts?.Cancel();
        _renderDebugMetricsCts?.Dispose();
        _renderDebugMetricsCts = null;
    }

    private async Task PollRenderDebugMetricsAsync(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                // The loop keeps running on other tabs but skips the script call, so switching
                // back picks up a reading within one interval.
                if (IsPerformanceDebugTab || IsRenderDebugTab || IsOverlayDebugTab)
                {
                    // Run through InvokeAsync so the refresh and its StateHasChanged happen on the
                    // component's dispatcher.
                    await InvokeAsync(RefreshRenderDebugMetricsAsync);
                }

                // The interval is measured after the refresh finishes, so a slow script call
                // stretches the period beyond 500 ms.
                await Task.Delay(RenderDebugMetricsInterval, token);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task RefreshRenderDebugMetricsAsync()
    {
        if (_isDisposed) return;
        var metrics = await TryInvokeAsync<RenderDebugMetricsDto?>("mindMap.getRenderDebugMetrics");
        // A null reading leaves the previous values in place, so the view keeps showing the last
        // successful sample.
        if (metrics != null) CopyProperties(metrics, _renderDebugMetrics);
        if (IsOverlayDebugTab)
        {
            // The overlay snapshot is fetched only on its own tab, which saves a script call
            // everywhere else.
            var overlay = await TryInvokeAsync<OverlayDebugSnapshotDto?>("mindMap.getOverlayDebugSnapshot");
            if (overlay != null) CopyProperties(overlay, _overlayDebugSnapshot);
        }

        if (!_isDisposed) StateHasChanged();
    }

    /// <summary>
    /// The metric holders are readonly fields, so a fresh reading is copied into them.
    /// </summary>
    private static void CopyProperties<T>(T source, T target)
    {
        // Only public instance properties with both a getter and a setter are copied. The copy is
        // shallow: nested objects are assigned by reference.
        foreach (var property in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (property.CanRead && property.CanWrite) property.SetValue(target, property.GetValue(source));
        }
    }

    private List<FrameProfileSectionView> GetFrameProfileSections()
    {
        // A missing profile becomes an empty dictionary, so every section still gets a row at 0
        // ms.
        var last = _renderDebugMetrics.LastFramePerfProfile?.Sections ?? new Dictionary<string, double>();
        var peak = _renderDebugMetrics.LastFramePerfPeakProfile?.Sections ?? new Dictionary<string, double>();
        var sections = new List<FrameProfileSectionView>();
        // Rows follow the FrameProfileSectionKeys order, and keys missing from a profile show as
        // zero. Sections present in the profile but absent from that list are not shown.
        foreach (var key in FrameProfileSectionKeys)
        {
            var ms = last.TryGetValue(key, out var value) ? value : 0;
            var peakMs = peak.TryGetValue(key, out var peakValue) ? peakValue : 0;
            // Pipeline and view-sync sections get two leading spaces so they read as nested under
            // their parent row.
            var label = PipelineSectionKeys.Contains(key) || ViewSyncSectionKeys.Contains(key)
                ? "  " + FormatFrameSectionLabel(key)
                : FormatFrameSectionLabel(key);
            sections.Add(new FrameProfileSectionView(key, label, ms, peakMs, BarWidthStyle(ms), BarWidthStyle(peakMs), GetFrameSectionBarClass(ms)));
        }

        return sections;
    }

    /// <summary>
    /// A bar's width is its share of one frame budget, capped at the full width.
    /// </summary>
    private static string BarWidthStyle(double ms)
    {
        // With a 16 ms budget, 8 ms gives 50, written "width: 50%;", and 5 ms gives 31.25, written
        // "31.3". A reading of 40 ms clamps to 100, and negatives clamp to 0.
        var percent = Math.Clamp(ms / FrameBudgetMs * 100, 0, 100);
        return "width: " + percent.ToString("0.#", CultureInfo.InvariantCulture) + "%;";
    }

    private string GetFramePerfProbeButtonClass() => IsRenderDebugFlagOn("enableFramePerfProbe")
        ? "text-[11px] font-semibold px-[8px] py-[3px] rounded-[6px] bg-emerald-500 text-white"
        : "text-[11px] font-semibold px-[8px] py-[3px] rounded-[6px] bg-gray-100 text-gray-600";

    private string GetFpsTextClass()
    {
        var fps = _renderDebugMetrics.Fps;
        // Zero or less means no reading yet and is shown grey. For example, 60 is green, 40 amber
        // and 20 red.
        if (fps <= 0) return "text-gray-400";
        if (fps >= 55) return "text-emerald-600";
        return fps >= 30 ? "text-amber-600" : "text-rose-600";
    }

    private string GetFrameWorkTextClass() => GetBudgetClass(_renderDebugMetrics.LastFrameDurationMs);

    private string GetFrameBudgetTextClass() => GetBudgetClass(_renderDebugMetrics.LastFrameDurationMs);

    private static string GetBudgetClass(double ms)
    {
        // With a 16 ms budget, 12 ms is green, 24 ms amber and 40 ms red, while 0 ms means no
        // sample.
        if (ms <= 0) return "text-gray-400";
        if (ms <= FrameBudgetMs) return "text-emerald-600";
        return ms <= FrameBudgetMs * 2 ? "text-amber-600" : "text-rose-600";
    }

    // ---- Formatting ----

    private static string FormatMetric(double value, string unit) =>
        value.ToString("0.##", CultureInfo.InvariantCulture) + unit;

    private static string FormatBoolState(bool value) => value ? "ON" : "OFF";

    private string FormatFrameBudgetState()
    {
        var ms = _renderDebugMetrics.LastFrameDurationMs;
        // With a 16 ms budget, 8 ms shows "50%". Unlike the bar width this is not capped, so 40 ms
        // shows "250%".
        return ms <= 0 ? "-" : (ms / FrameBudgetMs * 100).ToString("0", CultureInfo.InvariantCulture) + "%";
    }

    private string FormatCameraState()
    {
        // Zooming takes precedence when both motions are reported.
        var motion = _renderDebugMetrics.IsZooming ? "zooming" : _renderDebugMetrics.IsPanning ? "panning" : "idle";
        var band = FormatTextOrDash(_renderDebugMetrics.CurrentLodBand);
        return $"{motion} · {band}{(_renderDebugMetrics.IsInLodMode ? " (LOD)" : "")}";
    }

    private string FormatViewSyncState()
    {
        var profile = _renderDebugMetrics.LastFramePerfProfile;
        if (profile == null) return "-";
        // Called takes precedence over skipped, giving "called", "skipped: reason" or "idle".
        var lod = profile.LodUpdateCalled ? "called" : profile.LodUpdateSkipped ? "skipped: " + FormatTextOrDash(profile.LodSkipReason) : "idle";
        return $"{FormatTextOrDash(profile.ViewSyncMode)} · {lod}";
    }

    private string FormatFreezeState()
    {
        var profile = _renderDebugMetrics.LastFramePerfProfile;
        return profile == null ? "-" : $"visibility {FormatBoolState(profile.FreezeVisibility)} · lod {FormatBoolState(profile.FreezeLod)}";
    }

    private string FormatTextOverlayPerfState()
    {
        var profile = _renderDebugMetrics.LastFramePerfProfile;
        return profile == null
            ? "-"
            : $"sync {FormatBoolState(profile.ShouldSyncTextOverlays)} · fast {FormatBoolState(profile.UsedPassiveOverlayCameraFastPath)} · suppressed {FormatBoolState(profile.PassiveOverlaySuppressed)}";
    }

    private string FormatWebglState()
    {
        var webgl = _renderDebugMetrics.LastFramePerfProfile?.Webgl;
        return webgl == null ? "-" : $"{webgl.Calls} calls · {webgl.Triangles} tris · {webgl.Lines} lines · {webgl.Points} pts";
    }

    private string FormatWebglReasonState() => FormatTextOrDash(_renderDebugMetrics.LastFramePerfProfile?.WebglRenderReason);

    /// <summary>
    /// FormatMetric rounds to at most two decimals with an invariant dot, e.g. 3.456 becomes
    /// "3.46ms".
    /// </summary>
    private string FormatMetricsSnapshotState() =>
        $"{FormatMetric(_renderDebugMetrics.MetricsSnapshotMs, "ms")}{(_renderDebugMetrics.MetricsSnapshotCached ? " cached" : "")} · age {FormatMetric(_renderDebugMetrics.MetricsSnapshotAgeMs, "ms")} · peak {FormatMetric(_renderDebugMetrics.MetricsSnapshotPeakMs, "ms")}";

    /// <summary>
    /// Each optional part appears only when its flag is set, e.g. "40x30 · 12 lookups · coarse ·
    /// 1.5ms".
    /// </summary>
    private string FormatVisibilityGridState()
    {
        var profile = _renderDebugMetrics.VisibilityCullingProfile;
        return profile == null
            ? "-"
            : $"{profile.GridSpanX}x{profile.GridSpanY} · {profile.DirectGridLookups} lookups{(profile.UseCoarseVisibility ? " · coarse" : "")}{(profile.UsedPopulatedCellScan ? " · cell scan" : "")} · {FormatMetric(profile.DurationMs, "ms")}";
    }

    private string FormatVisibilityMotionState()
    {
        var profile = _renderDebugMetrics.VisibilityCullingProfile;
        return profile == null
            ? "-"
            : profile.IncrementalPanMode ? $"incremental pan · {profile.IncrementalPanBandCount} bands · {profile.IncrementalPanCellLookups} lookups" : "full";
    }

    private string FormatVisibilityDiffState()
    {
        var profile = _renderDebugMetrics.VisibilityCullingProfile;
        // For example, 120 visible before and 95 after, with a change, reads "120 → 95 (changed)".
        return profile == null ? "-" : $"{profile.PrevVisibleCount} → {profile.NextVisibleCount}{(profile.VisibilityChanged ? " (changed)" : "")}";
    }

    private string FormatVisibilityPayloadState()
    {
        var profile = _renderDebugMetrics.VisibilityCullingProfile;
        return profile == null
            ? "-"
            : $"{profile.CandidateCount} candidates · {profile.ProcessedCount} processed{(profile.OmittedFullVisibleIds ? " · ids omitted" : "")}";
    }

    private string FormatProfileSampleState()
    {
        var profile = _renderDebugMetrics.LastFramePerfProfile;
        return profile == null
            ? "-"
            : $"{FormatMetric(profile.DurationMs, "ms")} · z {FormatMetric(profile.CameraZ, "")} · update {FormatBoolState(profile.Update)} · {profile.VisibleNodes} visible";
    }

    private string FormatCss3dCameraFastPathBlockers()
    {
        var blockers = _renderDebugMetrics.LastFramePerfProfile?.Css3dCameraFastPathBlockers;
        // A null list and an empty list both show a dash.
        return blockers == null || blockers.Count == 0 ? "-" : string.Join(", ", blockers);
    }

    private string FormatCameraForceFramesState()
    {
        var profile = _renderDebugMetrics.LastFramePerfProfile;
        return profile == null ? "-" : $"camera {profile.CameraNavigationForceFrames} · pan {profile.PanLiveRefreshForceFrames}";
    }

    private string FormatResidentDirtyState()
    {
        var plan = _renderDebugMetrics.RenderPlanDiagnostics;
        return plan == null ? "-" : $"#{plan.ResidentInstancesDirtySerial} {FormatTextOrDash(plan.ResidentInstancesDirtyReason)}";
    }

    private string FormatFramePathHitState()
    {
        var stats = _renderDebugMetrics.FramePathStats;
        return stats == null
            ? "-"
            : $"visual {FormatMetric(stats.VisualOnlyPercent, "%")} · camera {FormatMetric(stats.CameraFastPercent, "%")} · normal {FormatMetric(stats.NormalPercent, "%")} of {stats.Total}";
    }

    private string FormatFrameHiddenWorkState()
    {
        var stats = _renderDebugMetrics.FramePathStats;
        return stats == null ? "-" : $"{stats.HiddenWork} ({FormatMetric(stats.HiddenWorkPercent, "%")})";
    }

    private string FormatFramePathLastState()
    {
        var stats = _renderDebugMetrics.FramePathStats;
        return stats == null ? "-" : $"{FormatTextOrDash(stats.LastMode)} · {FormatTextOrDash(stats.LastReason)}";
    }

    private string FormatCameraFastPathStatus()
    {
        var status = _renderDebugMetrics.CameraMotionFastPathStatus;
        return status == null ? "-" : $"{FormatTextOrDash(status.Status)} · {FormatTextOrDash(status.Reason)} ({status.Count})";
    }

    private string FormatOverlayRefreshState() =>
        $"every {FormatMetric(_renderDebugMetrics.OverlayRefreshIntervalMs, "ms")} · age {FormatMetric(_renderDebugMetrics.OverlayRefreshAgeMs, "ms")}{(_renderDebugMetrics.OverlayRefreshDeferred ? " · deferred" : "")}";

    private string FormatDirtyFlags()
    {
        var flags = new List<string>();
        if (_renderDebugMetrics.OverlayLayoutChanged) flags.Add("layout");
        if (_renderDebugMetrics.OverlayContentChanged) flags.Add("content");
        if (_renderDebugMetrics.OverlayForceRefresh) flags.Add("force");
        // Flags appear in the fixed order layout, content, force, e.g. "layout, force".
        return flags.Count == 0 ? "-" : string.Join(", ", flags);
    }

    /// <summary>The number alone: the markup writes the "P" after it.</summary>
    private static string FormatPoints(int points) => points.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Only positives get a plus sign, and negatives keep the minus from N0. For example, 1500
    /// becomes "+1,500P", -200 becomes "-200P" and 0 becomes "0P".
    /// </summary>
    private static string FormatSignedPoints(int points) => (points > 0 ? "+" : "") + FormatPoints(points) + "P";

    /// <summary>
    /// At most four decimals, e.g. 0.0012345 becomes "$0.0012" and 5 becomes "$5".
    /// </summary>
    private static string FormatUsd(decimal amount) => "$" + amount.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// A blank or whitespace provider shows the reason alone.
    /// </summary>
    private static string FormatLedgerReason(PointSimulationLedgerEntry entry) =>
        string.IsNullOrWhiteSpace(entry.Provider) ? entry.Reason : $"{entry.Reason} · {entry.Provider}";

    // ---- Point simulator; every grant goes through PointSimulationService's admin check ----

    private void HandlePointStateChanged(PointSimulationState state)
    {
        // Same dispatch pattern as the prompt handler. The whole state object is replaced, not
        // merged.
        _ = InvokeAsync(() =>
        {
            if (_isDisposed) return;
            _pointState = state;
            StateHasChanged();
        });
    }

    private async Task LoadPointStateAsync()
    {
        if (PointSimulationService == null) return;
        // The draft is a fresh copy, so form edits do not touch _pointState until
        // SavePointPolicyAsync sends the draft to the service.
        _pointState = await PointSimulationService.GetStateAsync();
        _pointPolicyDraft = ClonePolicy(_pointState.Policy);
        _canGrantPointCredits = await PointSimulationService.CanGrantAsync();
        // Recomputed with the current prompt text and mode after the state reload.
        _pointEstimate = await PointSimulationService.EstimateAsync(_pointEstimatePrompt, _pointEstimateMode);
    }

    /// <summary>
    /// A field-by-field copy. A policy property not listed here would not reach the draft and would
    /// be lost on save.
    /// </summary>
    private static PointPricingSimulationPolicy ClonePolicy(PointPricingSimulationPolicy policy) => new()
    {
        CurrencyCode = policy.CurrencyCode,
        UsdPerPoint = policy.UsdPerPoint,
        BaseTextPoints = policy.BaseTextPoints,
        InputCharsPerPoint = policy.InputCharsPerPoint,
        OutputCharsPerPoint = policy.OutputCharsPerPoint,
        DefaultEstimatedOutputChars = policy.DefaultEstimatedOutputChars,
        ContextPackPoints = policy.ContextPackPoints,
        ImageGenerationPoints = policy.ImageGenerationPoints,
        VideoGenerationPoints = policy.VideoGenerationPoints,
        DeepModeMultiplier = policy.DeepModeMultiplier,
        MinimumChargePoints = policy.MinimumChargePoints
    };

    private async Task RunPointActionAsync(Func<PointSimulationService, Task> action)
    {
        // The busy flag drops a second action while one is running; actions are not queued.
        if (PointSimulationService == null || _isPointBusy) return;
        _isPointBusy = true;
        try
        {
            await action(PointSimulationService);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or InvalidOperationException or ArgumentOutOfRangeException)
        {
            // Only these three exception types are logged to the console. Any other exception
            // propagates after the finally block has run.
            Console.WriteLine($"[PromptDebugPopup] Point action refused: {ex.Message}");
        }
        finally
        {
            // Reloaded after success and refusal alike, so the view shows the service's real
            // state. This also overwrites the policy draft, discarding unsaved edits.
            await LoadPointStateAsync();
            _isPointBusy = false;
        }
    }

    /// <summary>
    /// The amounts are fixed here. Success and refusal are both handled by RunPointActionAsync.
    /// </summary>
    private Task GrantFakeFiveDollarTopUpAsync() => RunPointActionAsync(service => service.GrantUsdPurchaseAsync(5m));
    private Task GrantFakeTenDollarTopUpAsync() => RunPointActionAsync(service => service.GrantUsdPurchaseAsync(10m));
    private Task GrantFakeTwentyFiveDollarTopUpAsync() => RunPointActionAsync(service => service.GrantUsdPurchaseAsync(25m));
    private Task GrantAdminPointsAsync() => RunPointActionAsync(service => service.GrantAsync(10000, "admin_grant"));
    private Task GrantMonthlyAllowanceAsync() => RunPointActionAsync(service => service.GrantAsync(30000, "monthly_allowance"));
    private Task SpendDevPointsAsync(int points) => RunPointActionAsync(service => service.SpendAsync(points, "dev_spend"));
    private Task ResetPointSimulationAsync() => RunPointActionAsync(service => service.ResetAsync());
    private Task SavePointPolicyAsync() => RunPointActionAsync(service => service.UpdatePolicyAsync(_pointPolicyDraft));

    /// <summary>
    /// An unparsable value does nothing and returns an already completed task.
    /// </summary>
    private Task ChangePointBillingModeAsync(ChangeEventArgs args) =>
        Enum.TryParse<PointBillingMode>(args.Value?.ToString(), out var mode)
            ? RunPointActionAsync(service => service.SetBillingModeAsync(mode))
            : Task.CompletedTask;

    private Task ChangePointEstimateModeAsync(ChangeEventArgs args)
    {
        // An unparsable value leaves the current mode unchanged.
        if (!Enum.TryParse<GlobalAiInputMode>(args.Value?.ToString(), out var mode)) return Task.CompletedTask;
        _pointEstimateMode = mode;
        return RefreshPointEstimateAsync();
    }

    private async Task RefreshPointEstimateAsync()
    {
        // Without the service, the estimate comes from PointUsageEstimator with the mode alone,
        // and the prompt text is not used.
        _pointEstimate = PointSimulationService == null
            ? PointUsageEstimator.Estimate(_pointEstimateMode)
            : await PointSimulationService.EstimateAsync(_pointEstimatePrompt, _pointEstimateMode);
    }

    // ---- Developer dock ----

    private sealed record DeveloperToolView(string Id, string Label, string IconClass, string Description, bool IsDanger, string Kind, string? Href, string? ActionKey);

    private void SelectDeveloperTool(string id) => _selectedDeveloperToolId = id;

    private DeveloperToolView? GetSelectedDeveloperTool()
    {
        // Ids are compared case-insensitively, and null matches only a tool whose Id is null.
        var item = DeveloperTools.FirstOrDefault(tool => string.Equals(tool.Id, _selectedDeveloperToolId, StringComparison.OrdinalIgnoreCase));
        if (item == null) return null;
        var isNavigation = string.Equals(item.Kind, "navigation", StringComparison.OrdinalIgnoreCase);
        // Danger comes only from the action key's prefix. For example, "resetCanvas" and
        // "DeleteAll" count as dangerous, while a tool without an action key never does.
        var isDanger = item.ActionKey is { } key
            && (key.StartsWith("reset", StringComparison.OrdinalIgnoreCase) || key.StartsWith("delete", StringComparison.OrdinalIgnoreCase));
        // Navigation tools describe their Href and every other kind describes its action key, e.g.
        // Runs the "export" action.
        var description = isNavigation ? $"Opens {item.Href}." : $"Runs the \"{item.ActionKey}\" action.";
        return new DeveloperToolView(item.Id, item.Label, item.IconClass, description, isDanger, item.Kind, item.Href, item.ActionKey);
    }

    /// <summary>
    /// The dock can open pages; actions run from the toolbar that owns them.
    /// </summary>
    private static bool CanInvokeDeveloperTool(DeveloperToolView tool) =>
        string.Equals(tool.Kind, "navigation", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(tool.Href);

    private Task InvokeDeveloperToolAsync(DeveloperToolView tool)
    {
        // Non-navigation tools, and navigation tools without a target, do nothing here.
        // CanInvokeDeveloperTool has already checked that Href is not blank before the
        // null-forgiving use.
        if (CanInvokeDeveloperTool(tool)) Navigation?.NavigateTo(tool.Href!);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Navigation tools with a target show Open, and every other tool shows Run.
    /// </summary>
    private static string GetDeveloperToolActionLabel(DeveloperToolView tool) => CanInvokeDeveloperTool(tool) ? "Open" : "Run";

    private static string GetDeveloperToolTypeLabel(DeveloperToolView tool) => string.IsNullOrWhiteSpace(tool.Kind) ? "-" : tool.Kind;

    /// <summary>
    /// Href is shown when both Href and ActionKey are set.
    /// </summary>
    private static string GetDeveloperToolTarget(DeveloperToolView tool) => tool.Href ?? tool.ActionKey ?? "-";

    // ---- Script calls that fail quietly when the canvas script is not loaded ----

    private async Task<T?> TryInvokeAsync<T>(string identifier, params object?[] args)
    {
        try
        {
            // Script errors, the invalid-operation failure raised when interop is unavailable, and
            // cancellation are turned into a default result. Any other exception propagates to the
            // caller.
            return await JS!.InvokeAsync<T>(identifier, args);
        }
        catch (Exception ex) when (ex is JSException or InvalidOperationException or TaskCanceledException)
        {
            // Default is null for the nullable types callers pass, and they treat it as no answer.
            return default;
        }
    }

    private async Task<bool> TryInvokeVoidAsync(string identifier, params object?[] args)
    {
        try
        {
            await JS!.InvokeVoidAsync(identifier, args);
            // True only after the script call completed without an error.
            return true;
        }
        catch (Exception ex) when (ex is JSException or InvalidOperationException or TaskCanceledException)
        {
            return false;
        }
    }
}
