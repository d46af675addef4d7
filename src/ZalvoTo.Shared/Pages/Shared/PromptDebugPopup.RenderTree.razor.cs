/*
 * Builds the whole debug popup by hand with Blazor's RenderTreeBuilder. The popup has a header
 * with build, copy, clear and close actions, a strip of six tab buttons, one tab body and a
 * footer. Every shown value comes from fields, properties and Format/Get helpers of this partial
 * class, and every control calls back into handler methods of the same class, so the class state
 * is all the tree reads on each render. Body and footer each choose their content by testing the
 * tab flags in a fixed order. Nothing renders while IsOpen is false.
 */
using System;
using System.Globalization;
using System.Linq;
using ZalvoTo.Shared.Components;
using ZalvoTo.Shared.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace ZalvoTo.Shared.Pages.Shared;

public partial class PromptDebugPopup : ComponentBase, IDisposable
{
    /// <summary>
    /// Blazor calls this on every render of the component. Each builder call carries a sequence
    /// number tied to its place in this method, and the diff pairs old and new frames by those
    /// numbers. They must therefore stay constant, rise within each branch and never be computed at
    /// runtime. Inside the foreach loops the same numbers repeat on every pass, which is why the
    /// loops whose rows can change attach a key to each row.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // When IsOpen is false the method emits no frames, so the whole popup leaves the render
        // tree, including child components such as the canvas capture panel and the sync
        // indicator. The renderer disposes those children, and reopening builds everything from
        // scratch.
        if (IsOpen)
        {
            // Outer host layer: fixed positioning and a high z-index keep it above the page. Its
            // placement comes entirely from the inline style returned by GetHostStyle, so moving
            // the popup means changing that method's output, not these classes.
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "fixed z-[100]");
            __builder.AddAttribute(2, "style", GetHostStyle());

            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "app-floating-glass-panel w-[620px] flex flex-col\n                    rounded-[12px]\n                    animate-in fade-in slide-in-from-top-2 duration-200 text-gray-800");
            // The panel's height is capped at the viewport height minus 100 px; on a 1000 px tall
            // window that is 900 px. The monospace font stack at 14/20 px set here is inherited by
            // every block below, and sections that need proportional text switch back with a
            // font-sans class.
            __builder.AddAttribute(5, "style", "max-height: calc(100vh - 100px); font-family: Consolas, Monaco, 'Andale Mono', monospace; font-size: 14px; line-height: 20px;");
            __builder.OpenElement(6, "div");
            // The header has a fixed 56 px height and shrink-0. Inside the flex column, only the
            // scrolling content area gives up space when the panel reaches its height cap, so the
            // header and the footer stay fully visible.
            __builder.AddAttribute(7, "class", "app-floating-glass-panel__header h-[56px] flex items-center justify-between px-[20px] border-b border-gray-100 rounded-t-[12px] shrink-0 select-none");
            // Static fragments that never change are added as one markup frame. The diff treats
            // such a frame as a single opaque unit and never looks at its children, so any value
            // that must update goes through AddContent or AddAttribute instead.
            __builder.AddMarkupContent(8, "<div class=\"font-bold text-gray-700 text-[12px] flex items-center tracking-wide uppercase font-sans whitespace-nowrap\"><i class=\"fa-solid fa-bug text-amber-500 mr-[8px] w-[20px] text-center\"></i>\n                    Prompt Debugger\n                </div>\n                ");
            __builder.OpenElement(9, "div");
            __builder.AddAttribute(10, "class", "flex items-center space-x-[8px] shrink-0");
            __builder.OpenElement(11, "button");
            // Clicking calls RebuildPrompt. Because the callback is created with this as its
            // receiver, the component re-renders when the handler returns and again when its task
            // completes. That second render is what puts the hammer label back after the spinner.
            __builder.AddAttribute(12, "onclick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, RebuildPrompt)));
            // Blazor writes a bool attribute only when the value is true. While _isBuilding is set
            // the button carries disabled, and the disabled: styling and the blocked click both
            // follow from that. Once the flag clears, the attribute is removed entirely, and a
            // second rebuild cannot be started while one is still running.
            __builder.AddAttribute(13, "disabled", _isBuilding);
            __builder.AddAttribute(14, "class", "text-[12px] text-gray-600 hover:text-indigo-600 transition-colors px-[8px] py-[4px] rounded-[4px] hover:bg-indigo-50 font-sans flex items-center disabled:opacity-50 disabled:cursor-not-allowed");
            __builder.AddAttribute(15, "title", "Rebuild prompt");
            // The label is re-chosen on every render from _isBuilding. The two branches use
            // different sequence numbers, so the diff replaces the icon and text outright instead
            // of patching one variant into the other.
            if (_isBuilding)
            {
                __builder.AddMarkupContent(16, "<i class=\"fa-solid fa-spinner fa-spin mr-[4px]\"></i> ");
                __builder.AddMarkupContent(17, "<span>Building...</span>");
            }
            else
            {
                __builder.AddMarkupContent(18, "<i class=\"fa-solid fa-hammer mr-[4px]\"></i> ");
                __builder.AddMarkupContent(19, "<span>Build</span>");
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(20, "\n                    <div class=\"w-px h-[12px] bg-gray-300\"></div>\n                    ");
            __builder.OpenElement(21, "button");
            // CopyContent runs on click. The Copied label shows only while _isCopied is true, so
            // whatever later clears that flag must also cause a render for the label to switch
            // back to Copy.
            __builder.AddAttribute(22, "onclick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CopyContent)));
            __builder.AddAttribute(23, "class", "text-[12px] text-gray-500 hover:text-blue-600 transition-colors px-[8px] py-[4px] rounded-[4px] hover:bg-blue-50 font-sans flex items-center");
            __builder.AddAttribute(24, "title", "Copy to clipboard");
            // The check icon and the copy icon come from separate frames, so each state keeps its
            // own icon style classes without any string building.
            if (_isCopied)
            {
                __builder.AddMarkupContent(25, "<i class=\"fa-solid fa-check mr-[4px] text-green-500\"></i> ");
                __builder.AddMarkupContent(26, "<span>Copied</span>");
            }
            else
            {
                __builder.AddMarkupContent(27, "<i class=\"fa-regular fa-copy mr-[4px]\"></i> ");
                __builder.AddMarkupContent(28, "<span>Copy</span>");
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(29, "\n                    <div class=\"w-px h-[12px] bg-gray-300\"></div>\n                    ");
            __builder.OpenElement(30, "button");
            // ClearLog is wired without a disabled attribute. Unlike the build button, Clear stays
            // clickable in every state, including while a rebuild is in progress.
            __builder.AddAttribute(31, "onclick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ClearLog)));
            __builder.AddAttribute(32, "class", "text-[12px] text-gray-400 hover:text-red-500 transition-colors px-[8px] py-[4px] rounded-[4px] hover:bg-gray-100 font-sans");
            __builder.AddAttribute(33, "title", "Clear content");
            __builder.AddMarkupContent(34, "<i class=\"fa-solid fa-trash-can mr-[4px]\"></i> Clear\n                    ");
            __builder.CloseElement();
            __builder.AddMarkupContent(35, "\n                    <div class=\"w-px h-[12px] bg-gray-300\"></div>\n                    ");
            __builder.OpenElement(36, "button");
            // CloseAsync is the single close path. The same method is also passed to the canvas
            // capture component on the performance tab, so closing from either place runs
            // identical logic.
            __builder.AddAttribute(37, "onclick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseAsync)));
            __builder.AddAttribute(38, "class", "text-gray-400 hover:text-gray-700 transition-colors p-[4px] w-[24px] h-[24px] flex items-center justify-center");
            __builder.AddMarkupContent(39, "<i class=\"fa-solid fa-xmark text-[18px]\"></i>");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(40, "\n\n            ");
            __builder.OpenElement(41, "div");
            // This is the scrolling body. flex-1 lets it take whatever height is left between
            // header and footer, and overflow-y-scroll keeps the vertical scrollbar track present
            // so the width does not jump as content grows.
            __builder.AddAttribute(42, "class", "app-floating-glass-panel__content flex-1 overflow-y-scroll p-[20px] custom-scrollbar space-y-[24px]");
            // overflow-anchor: none stops the browser from nudging the scroll position when rows
            // above the visible area change height, which happens often because metrics refresh in
            // place. overscroll-behavior: contain keeps wheel scrolling at either end from moving
            // the page behind the popup.
            __builder.AddAttribute(43, "style", "overflow-anchor: none; overscroll-behavior: contain;");
            __builder.OpenElement(44, "div");
            // Tab strip. Each button passes its own tab id constant to SelectTabAsync and asks
            // GetTabButtonClass for its styling with that same id, so the active highlight and the
            // selected body are decided from one value.
            __builder.AddAttribute(45, "class", "flex items-center gap-[8px] font-sans");
            __builder.OpenElement(46, "button");
            // The lambda is first wrapped as an untyped EventCallback and then converted into a
            // MouseEventArgs callback. The mouse data is dropped and only the tab id reaches
            // SelectTabAsync. The receiver this triggers a re-render after the switch, which swaps
            // the body below.
            __builder.AddAttribute(47, "onclick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, EventCallback.Factory.Create(this,
                  () => SelectTabAsync(PerformanceDebugTabId)))));
            // GetTabButtonClass receives the id rather than a bool, so adding a seventh tab needs
            // only a new id constant, a new button and a new body branch, with no change to the
            // class helper's signature.
            __builder.AddAttribute(48, "class", GetTabButtonClass(PerformanceDebugTabId));
            __builder.AddMarkupContent(49, "<i class=\"fa-solid fa-chart-simple mr-[6px]\"></i>Frame Perf\n                    ");
            __builder.CloseElement();
            __builder.AddMarkupContent(50, "\n                    ");
            __builder.OpenElement(51, "button");
            __builder.AddAttribute(52, "onclick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, EventCallback.Factory.Create(this,
                  () => SelectTabAsync(RenderDebugTabId)))));
            __builder.AddAttribute(53, "class", GetTabButtonClass(RenderDebugTabId));
            __builder.AddMarkupContent(54, "<i class=\"fa-solid fa-gauge-high mr-[6px]\"></i>Render Debug\n                    ");
            __builder.CloseElement();
            __builder.AddMarkupContent(55, "\n                    ");
            __builder.OpenElement(56, "button");
            __builder.AddAttribute(57, "onclick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, EventCallback.Factory.Create(this,
                  () => SelectTabAsync(OverlayDebugTabId)))));
            __builder.AddAttribute(58, "class", GetTabButtonClass(OverlayDebugTabId));
            __builder.AddMarkupContent(59, "<i class=\"fa-regular fa-clone mr-[6px]\"></i>Overlay Debug\n                    ");
            __builder.CloseElement();
            __builder.AddMarkupContent(60, "\n                    ");
            __builder.OpenElement(61, "button");
            __builder.AddAttribute(62, "onclick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, EventCallback.Factory.Create(this,
                  () => SelectTabAsync(PromptDebugTabId)))));
            __builder.AddAttribute(63, "class", GetTabButtonClass(PromptDebugTabId));
            __builder.AddMarkupContent(64, "<i class=\"fa-regular fa-comment-dots mr-[6px]\"></i>Prompt Debug\n                    ");
            __builder.CloseElement();
            __builder.AddMarkupContent(65, "\n                    ");
            __builder.OpenElement(66, "button");
            __builder.AddAttribute(67, "onclick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, EventCallback.Factory.Create(this,
                  () => SelectTabAsync(PointsTabId)))));
            __builder.AddAttribute(68, "class", GetTabButtonClass(PointsTabId));
            __builder.AddMarkupContent(69, "<i class=\"fa-solid fa-coins mr-[6px]\"></i>Points\n                    ");
            __builder.CloseElement();
            __builder.AddMarkupContent(70, "\n                    ");
            __builder.OpenElement(71, "button");
            // The Dev button selects the developer dock body further down, which only lists and
            // opens tools registered in DeveloperTools.
            __builder.AddAttribute(72, "onclick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, EventCallback.Factory.Create(this,
                  () => SelectTabAsync(DeveloperToolsTabId)))));
            __builder.AddAttribute(73, "class", GetTabButtonClass(DeveloperToolsTabId));
            __builder.AddMarkupContent(74, "<i class=\"fa-solid fa-screwdriver-wrench mr-[6px]\"></i>Dev\n                    ");
            __builder.CloseElement();
            __builder.CloseElement();
            // Body selection tests performance, render, overlay, points and developer-tools flags
            // in that order, and the first true one wins. When all are false the prompt view at
            // the end is shown. Every branch owns a separate range of sequence numbers, so
            // switching tabs replaces the whole subtree instead of reusing elements across tabs.
            if (IsPerformanceDebugTab)
            {
                __builder.OpenElement(75, "div");
                __builder.AddAttribute(76, "class", "space-y-[12px]");
                // The capture component exists only while this tab is shown. Switching tabs or
                // closing the popup removes it from the tree, and the renderer disposes it, so any
                // state it keeps lasts only while the tab stays open.
                __builder.OpenComponent<CanvasPerformanceCapture>(77);
                // Its OnClose parameter is CloseAsync wrapped as an EventCallback with this as
                // receiver. The child can close the whole popup, and the popup re-renders
                // afterwards.
                __builder.AddComponentParameter(78, "OnClose", (global::Microsoft.AspNetCore.Components.EventCallback) (global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, CloseAsync))));
                __builder.CloseComponent();
                __builder.AddMarkupContent(79, "\n                        ");
                __builder.OpenElement(80, "div");
                __builder.AddAttribute(81, "class", "flex flex-wrap items-center justify-between gap-[8px]");
                __builder.AddMarkupContent(82, "<div class=\"flex items-center text-[11px] font-bold text-emerald-600 uppercase tracking-wider font-sans\"><span class=\"bg-emerald-50 px-[8px] py-[2px] rounded-[4px] border border-emerald-100\">Frame Pipeline Profiler</span></div>\n                            ");
                __builder.OpenElement(83, "div");
                __builder.AddAttribute(84, "class", "flex items-center gap-[8px]");
                __builder.OpenElement(85, "button");
                // ResetFramePerfPeaksAsync clears the held maxima. The button is disabled when
                // there is no peak profile to clear or while a flag update is in flight. For
                // example, with HasFramePeakProfile true and _isUpdatingRenderDebugFlags false, it
                // is enabled.
                __builder.AddAttribute(86, "onclick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ResetFramePerfPeaksAsync)));
                __builder.AddAttribute(87, "disabled", !HasFramePeakProfile || _isUpdatingRenderDebugFlags);
                __builder.AddAttribute(88, "class", "text-[11px] transition-colors px-[8px] py-[4px] rounded-[4px] font-sans bg-gray-100 text-gray-500 hover:bg-gray-200 disabled:opacity-50 disabled:cursor-not-allowed");
                __builder.AddMarkupContent(89, "<i class=\"fa-solid fa-chart-line mr-[4px]\"></i>Reset Peaks\n                                ");
                __builder.CloseElement();
                __builder.AddMarkupContent(90, "\n                                ");
                __builder.OpenElement(91, "button");
                // ToggleFramePerfProbeAsync flips the probe flag. It shares the
                // _isUpdatingRenderDebugFlags gate with every flag control on this and the render
                // tab, so the UI cannot start two flag writes at once.
                __builder.AddAttribute(92, "onclick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ToggleFramePerfProbeAsync)));
                __builder.AddAttribute(93, "disabled", _isUpdatingRenderDebugFlags);
                __builder.AddAttribute(94, "class", GetFramePerfProbeButtonClass());
                __builder.AddMarkupContent(95, "<i class=\"fa-solid fa-wave-square mr-[4px]\"></i>");
                // The label reads the enableFramePerfProbe flag by its string name. The same
                // literal is checked again for the sections panel and on the render tab, so a
                // rename has to change every occurrence together.
                __builder.AddContent(96, IsRenderDebugFlagOn("enableFramePerfProbe") ? "Profiler ON" : "Profiler OFF");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(97, "\n\n                        ");
                // Korean hint text. It relates the timings to a 60 fps budget of 16.7 ms per frame
                // (1000 ms / 60 ≈ 16.7 ms), invites toggling suspect paths below while panning,
                // and explains that gray bars hold the largest value seen this session.
                __builder.AddMarkupContent(98, "<div class=\"app-floating-glass-panel__surface p-[12px] rounded-[8px] text-[12px] text-emerald-700 shadow-sm font-sans leading-[18px]\">\n                            60fps 기준 16.7ms 예산에서 프레임 루프의 어떤 단계가 시간을 쓰는지 봅니다. 아래 토글로 의심 경로를 끄고 켜면서 팬닝 체감을 바로 비교할 수 있고, 회색 막대는 현재 세션에서 관측된 최대값을 붙잡아 둡니다.\n                        </div>\n\n                        ");
                __builder.OpenElement(99, "div");
                // Four summary cards in a four-column grid. FPS, frame work and budget take their
                // colour from helper methods that read the same metrics, while the interval card
                // stays plain gray. Each number goes through FormatMetric with a unit suffix,
                // which is empty for FPS.
                __builder.AddAttribute(100, "class", "grid grid-cols-4 gap-[8px]");
                __builder.OpenElement(101, "div");
                __builder.AddAttribute(102, "class", "app-floating-glass-panel__surface p-[12px] rounded-[8px] shadow-sm");
                __builder.AddMarkupContent(103, "<div class=\"text-[10px] uppercase tracking-wider text-gray-400 font-sans\">FPS</div>\n                                ");
                __builder.OpenElement(104, "div");
                // The helper's class is joined after a trailing space in the fixed class list.
                // GetFpsTextClass must therefore return bare class names, and an empty result
                // simply leaves the default colour.
                __builder.AddAttribute(105, "class", "mt-[4px] text-[20px] font-semibold " + GetFpsTextClass());
                __builder.AddContent(106, FormatMetric(_renderDebugMetrics.Fps, ""));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(107, "\n                            ");
                __builder.OpenElement(108, "div");
                __builder.AddAttribute(109, "class", "app-floating-glass-panel__surface p-[12px] rounded-[8px] shadow-sm");
                __builder.AddMarkupContent(110, "<div class=\"text-[10px] uppercase tracking-wider text-gray-400 font-sans\">Frame Work</div>\n                                ");
                __builder.OpenElement(111, "div");
                __builder.AddAttribute(112, "class", "mt-[4px] text-[20px] font-semibold " + GetFrameWorkTextClass());
                // Frame Work shows LastFrameDurationMs, a single latest sample. Frame Interval
                // shows AvgFrameMs. The two cards therefore put a last value next to an average,
                // and they can differ widely on an uneven frame.
                __builder.AddContent(113, FormatMetric(_renderDebugMetrics.LastFrameDurationMs, "ms"));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(114, "\n                            ");
                __builder.OpenElement(115, "div");
                __builder.AddAttribute(116, "class", "app-floating-glass-panel__surface p-[12px] rounded-[8px] shadow-sm");
                __builder.AddMarkupContent(117, "<div class=\"text-[10px] uppercase tracking-wider text-gray-400 font-sans\">Frame Interval</div>\n                                ");
                __builder.OpenElement(118, "div");
                __builder.AddAttribute(119, "class", "mt-[4px] text-[20px] font-semibold text-gray-800");
                __builder.AddContent(120, FormatMetric(_renderDebugMetrics.AvgFrameMs, "ms"));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(121, "\n                            ");
                __builder.OpenElement(122, "div");
                __builder.AddAttribute(123, "class", "app-floating-glass-panel__surface p-[12px] rounded-[8px] shadow-sm");
                __builder.AddMarkupContent(124, "<div class=\"text-[10px] uppercase tracking-wider text-gray-400 font-sans\">Budget</div>\n                                ");
                __builder.OpenElement(125, "div");
                __builder.AddAttribute(126, "class", "mt-[4px] text-[20px] font-semibold " + GetFrameBudgetTextClass());
                // Both the text and the colour of the budget card come from helpers, so any
                // thresholds for over or under budget live in FormatFrameBudgetState and
                // GetFrameBudgetTextClass, not in this markup.
                __builder.AddContent(127, FormatFrameBudgetState());
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(128, "\n\n                        ");
                __builder.OpenElement(129, "div");
                // Two side-by-side panels of label/value rows. Pipeline State describes camera,
                // LOD, visible count, update, view sync and freeze. Active Work lists which frame
                // stages ran.
                __builder.AddAttribute(130, "class", "grid grid-cols-2 gap-[8px]");
                __builder.OpenElement(131, "div");
                __builder.AddAttribute(132, "class", "app-floating-glass-panel__surface p-[12px] rounded-[8px] shadow-sm font-sans space-y-[6px]");
                __builder.AddMarkupContent(133, "<div class=\"text-[10px] uppercase tracking-wider text-gray-400\">Pipeline State</div>\n                                ");
                __builder.OpenElement(134, "div");
                __builder.AddAttribute(135, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(136, "<span class=\"text-gray-500\">Camera</span>\n                                    ");
                __builder.OpenElement(137, "span");
                __builder.AddAttribute(138, "class", "text-right text-gray-800");
                // Camera text comes from FormatCameraState, the same helper the render tab's
                // Current Path panel uses, so both tabs always show identical camera wording.
                __builder.AddContent(139, FormatCameraState());
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(140, "\n                                ");
                __builder.OpenElement(141, "div");
                __builder.AddAttribute(142, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(143, "<span class=\"text-gray-500\">LOD Band</span>\n                                    ");
                __builder.OpenElement(144, "span");
                __builder.AddAttribute(145, "class", "text-right text-gray-800");
                __builder.AddContent(146, FormatTextOrDash(_renderDebugMetrics.CurrentLodBand));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(147, "\n                                ");
                __builder.OpenElement(148, "div");
                __builder.AddAttribute(149, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(150, "<span class=\"text-gray-500\">Visible Nodes</span>\n                                    ");
                __builder.OpenElement(151, "span");
                __builder.AddAttribute(152, "class", "text-right text-gray-800");
                // VisibleNodes is passed straight to AddContent, so it appears in the number's
                // default string form without the unit formatting the timing values get.
                __builder.AddContent(153, _renderDebugMetrics.VisibleNodes);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(154, "\n                                ");
                __builder.OpenElement(155, "div");
                __builder.AddAttribute(156, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(157, "<span class=\"text-gray-500\">Update Frame</span>\n                                    ");
                __builder.OpenElement(158, "span");
                __builder.AddAttribute(159, "class", "text-right text-gray-800");
                // LastFramePerfProfile is read with ?. and ?? false. Before any profiled frame
                // exists, this row and the rows below show the false state instead of throwing.
                __builder.AddContent(160, FormatBoolState(_renderDebugMetrics.LastFramePerfProfile?.Update ?? false));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(161, "\n                                ");
                __builder.OpenElement(162, "div");
                __builder.AddAttribute(163, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(164, "<span class=\"text-gray-500\">View Sync</span>\n                                    ");
                __builder.OpenElement(165, "span");
                __builder.AddAttribute(166, "class", "text-right text-gray-800");
                __builder.AddContent(167, FormatViewSyncState());
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(168, "\n                                ");
                __builder.OpenElement(169, "div");
                __builder.AddAttribute(170, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(171, "<span class=\"text-gray-500\">Freeze</span>\n                                    ");
                __builder.OpenElement(172, "span");
                __builder.AddAttribute(173, "class", "text-right text-gray-800");
                __builder.AddContent(174, FormatFreezeState());
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(175, "\n\n                            ");
                __builder.OpenElement(176, "div");
                // Active Work rows report whether each stage ran in the last profiled frame. Every
                // profile read falls back to false when no profile is present.
                __builder.AddAttribute(177, "class", "app-floating-glass-panel__surface p-[12px] rounded-[8px] shadow-sm font-sans space-y-[6px]");
                __builder.AddMarkupContent(178, "<div class=\"text-[10px] uppercase tracking-wider text-gray-400\">Active Work</div>\n                                ");
                __builder.OpenElement(179, "div");
                __builder.AddAttribute(180, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(181, "<span class=\"text-gray-500\">Visibility</span>\n                                    ");
                __builder.OpenElement(182, "span");
                __builder.AddAttribute(183, "class", "text-right text-gray-800");
                __builder.AddContent(184, FormatBoolState(_renderDebugMetrics.LastFramePerfProfile?.ShouldRunVisibilityCulling ?? false));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(185, "\n                                ");
                __builder.OpenElement(186, "div");
                __builder.AddAttribute(187, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(188, "<span class=\"text-gray-500\">CSS3D Sync / Render</span>\n                                    ");
                __builder.OpenElement(189, "span");
                __builder.AddAttribute(190, "class", "text-right text-gray-800");
                // CSS3D sync and CSS3D render share one row: the value before the slash is sync
                // and the value after it is render, both read from the same profile object.
                __builder.AddContent(191, FormatBoolState(_renderDebugMetrics.LastFramePerfProfile?.ShouldSyncCss3dTransforms ?? false));
                __builder.AddContent(192, " / ");
                __builder.AddContent(193, FormatBoolState(_renderDebugMetrics.LastFramePerfProfile?.ShouldRenderCss3d ?? false));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(194, "\n                                ");
                __builder.OpenElement(195, "div");
                __builder.AddAttribute(196, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(197, "<span class=\"text-gray-500\">Text Overlay</span>\n                                    ");
                __builder.OpenElement(198, "span");
                __builder.AddAttribute(199, "class", "text-right text-gray-800");
                // The text overlay state, WebGL state and metrics snapshot rows each defer
                // entirely to one Format helper. The panel holds no logic of its own for them.
                __builder.AddContent(200, FormatTextOverlayPerfState());
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(201, "\n                                ");
                __builder.OpenElement(202, "div");
                __builder.AddAttribute(203, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(204, "<span class=\"text-gray-500\">WebGL</span>\n                                    ");
                __builder.OpenElement(205, "span");
                __builder.AddAttribute(206, "class", "text-right text-gray-800");
                __builder.AddContent(207, FormatWebglState());
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(208, "\n                                ");
                __builder.OpenElement(209, "div");
                __builder.AddAttribute(210, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(211, "<span class=\"text-gray-500\">Metrics Snapshot</span>\n                                    ");
                __builder.OpenElement(212, "span");
                __builder.AddAttribute(213, "class", "text-right text-gray-800");
                __builder.AddContent(214, FormatMetricsSnapshotState());
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(215, "\n                                ");
                __builder.OpenElement(216, "div");
                __builder.AddAttribute(217, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(218, "<span class=\"text-gray-500\">Visibility Grid</span>\n                                    ");
                __builder.OpenElement(219, "span");
                __builder.AddAttribute(220, "class", "text-right text-gray-800");
                // FormatVisibilityGridState also feeds the Grid row of the render tab's culling
                // panel, so its output appears in both places.
                __builder.AddContent(221, FormatVisibilityGridState());
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(222, "\n\n                        ");
                __builder.OpenElement(223, "div");
                // Frame Sections panel. Its sample counter from FormatProfileSampleState is shown
                // in every state, while the body below is one of three mutually exclusive blocks.
                __builder.AddAttribute(224, "class", "app-floating-glass-panel__surface p-[12px] rounded-[8px] shadow-sm font-sans");
                __builder.OpenElement(225, "div");
                __builder.AddAttribute(226, "class", "flex items-center justify-between");
                __builder.AddMarkupContent(227, "<div class=\"text-[10px] uppercase tracking-wider text-gray-400\">Frame Sections</div>\n                                ");
                __builder.OpenElement(228, "div");
                __builder.AddAttribute(229, "class", "text-[10px] text-gray-400");
                __builder.AddContent(230, FormatProfileSampleState());
                __builder.CloseElement();
                __builder.CloseElement();
                // The probe flag is checked before HasFrameProfile. A profile left over from
                // before the probe was switched off is hidden behind the off message rather than
                // shown as current.
                if (!IsRenderDebugFlagOn("enableFramePerfProbe"))
                {
                    // Korean note: the profiler is off, and switching on the Profiler OFF button
                    // starts per-frame timing collection.
                    __builder.AddMarkupContent(231, "<div class=\"mt-[10px] text-[12px] text-gray-500 leading-[18px]\">\n                                    Profiler가 꺼져 있습니다. 위의 `Profiler OFF`를 켜면 프레임별 수행 시간이 수집됩니다.\n                                </div>");
                }
                else if (!HasFrameProfile)
                {
                    // Korean note: there are no samples yet, and a small pan of the canvas shows
                    // data from the next frame on.
                    __builder.AddMarkupContent(232, "<div class=\"mt-[10px] text-[12px] text-gray-500 leading-[18px]\">\n                                    아직 샘플이 없습니다. 캔버스를 살짝 팬닝하면 다음 프레임부터 표시됩니다.\n                                </div>");
                }
                else
                {
                    __builder.OpenElement(233, "div");
                    __builder.AddAttribute(234, "class", "mt-[10px] space-y-[7px]");
                    // One row per entry of GetFrameProfileSections. All rows reuse sequence
                    // numbers 235 to 259, so SetKey with section.Key lets the diff match each row
                    // with its previous self when sections come, go or reorder. Keys must be
                    // unique in this list, or the renderer throws.
                    foreach (var section in GetFrameProfileSections())
                    {
                        __builder.OpenElement(235, "div");
                        __builder.AddAttribute(236, "class", "space-y-[3px]");
                        __builder.SetKey(section.Key);
                        __builder.OpenElement(237, "div");
                        __builder.AddAttribute(238, "class", "flex items-center justify-between gap-[10px] text-[11px]");
                        __builder.OpenElement(239, "span");
                        __builder.AddAttribute(240, "class", "text-gray-600");
                        __builder.AddContent(241, section.Label);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(242, "\n                                                ");
                        __builder.OpenElement(243, "span");
                        __builder.AddAttribute(244, "class", "text-gray-800 tabular-nums");
                        // Current and peak are printed as current, slash, peak. A section with Ms
                        // 3.2 and PeakMs 9.8 shows FormatMetric of 3.2 with ms, a slash, then
                        // FormatMetric of 9.8 with ms, the peak in lighter gray.
                        __builder.AddContent(245, FormatMetric(section.Ms, "ms"));
                        __builder.AddMarkupContent(246, "\n                                                    ");
                        __builder.OpenElement(247, "span");
                        __builder.AddAttribute(248, "class", "text-gray-400");
                        __builder.AddContent(249, " / ");
                        __builder.AddContent(250, FormatMetric(section.PeakMs, "ms"));
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.AddMarkupContent(251, "\n                                            ");
                        __builder.OpenElement(252, "div");
                        // A 7 px track holds two absolutely positioned bars, both anchored at the
                        // left edge. overflow-hidden clips any width beyond the track, so a style
                        // above 100% cannot spill outside the panel.
                        __builder.AddAttribute(253, "class", "relative h-[7px] rounded-full bg-gray-100 overflow-hidden");
                        // The gray peak bar is emitted only when PeakMs is above zero. A fresh
                        // section with no recorded peak shows just the coloured bar.
                        if (section.PeakMs > 0)
                        {
                            __builder.OpenElement(254, "div");
                            __builder.AddAttribute(255, "class", "absolute inset-y-0 left-0 rounded-full bg-gray-300/80");
                            __builder.AddAttribute(256, "style", section.PeakWidthStyle);
                            __builder.CloseElement();
                        }
                        __builder.OpenElement(257, "div");
                        // The peak bar comes first and the current bar second, so without a
                        // z-index the current bar paints on top. With a current width of 30% and a
                        // peak of 70%, colour fills to 30% and gray shows from 30% to 70%. Both
                        // widths come as ready-made style strings on the section.
                        __builder.AddAttribute(258, "class", "absolute inset-y-0 left-0 rounded-full " + section.BarClass);
                        __builder.AddAttribute(259, "style", section.WidthStyle);
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(260, "\n\n                        ");
                __builder.OpenElement(261, "div");
                __builder.AddAttribute(262, "class", "space-y-[8px]");
                __builder.OpenElement(263, "div");
                __builder.AddAttribute(264, "class", "flex items-center justify-between gap-[12px]");
                // Quick Isolation Toggles. The two header buttons, labelled in Korean as turn all
                // on and turn all off, call handlers for the performance toggles that are separate
                // from the render tab's pair. All of them still share the
                // _isUpdatingRenderDebugFlags gate.
                __builder.AddMarkupContent(265, "<div class=\"text-[10px] uppercase tracking-wider text-gray-400 font-sans\">Quick Isolation Toggles</div>\n                                ");
                __builder.OpenElement(266, "div");
                __builder.AddAttribute(267, "class", "flex items-center gap-[6px]");
                __builder.OpenElement(268, "button");
                __builder.AddAttribute(269, "onclick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, EnableAllPerformanceTogglesAsync)));
                __builder.AddAttribute(270, "disabled", _isUpdatingRenderDebugFlags);
                __builder.AddAttribute(271, "class", "text-[10px] text-emerald-700 hover:text-emerald-800 transition-colors px-[7px] py-[3px] rounded-[4px] hover:bg-emerald-50 font-sans disabled:opacity-50 disabled:cursor-not-allowed");
                __builder.AddMarkupContent(272, "\n                                        전체 켜기\n                                    ");
                __builder.CloseElement();
                __builder.AddMarkupContent(273, "\n                                    ");
                __builder.OpenElement(274, "button");
                __builder.AddAttribute(275, "onclick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, DisableAllPerformanceTogglesAsync)));
                __builder.AddAttribute(276, "disabled", _isUpdatingRenderDebugFlags);
                __builder.AddAttribute(277, "class", "text-[10px] text-gray-500 hover:text-emerald-700 transition-colors px-[7px] py-[3px] rounded-[4px] hover:bg-emerald-50 font-sans disabled:opacity-50 disabled:cursor-not-allowed");
                __builder.AddMarkupContent(278, "\n                                        전체 끄기\n                                    ");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                // Rows come from GetPerformanceToggleItems, while the render tab iterates
                // _renderDebugItems directly. Both kinds of row send changes through the same
                // ToggleRenderDebugFlagAsync.
                foreach (var item in GetPerformanceToggleItems())
                {
                    __builder.OpenElement(279, "label");
                    __builder.AddAttribute(280, "class", "app-floating-glass-panel__surface flex items-start gap-[10px] p-[10px] rounded-[8px] shadow-sm cursor-pointer select-none");
                    // The key is the flag's Key. If the item list is rebuilt between renders, each
                    // checkbox stays attached to its own flag, and its focus and DOM state move
                    // with it rather than sticking to a position.
                    __builder.SetKey(item.Key);
                    __builder.OpenElement(281, "input");
                    __builder.AddAttribute(282, "type", "checkbox");
                    __builder.AddAttribute(283, "class", "mt-[2px] h-[14px] w-[14px] rounded border-gray-300 text-emerald-500 focus:ring-emerald-400");
                    // checked only reflects item.Value at the time of the render. Clicking changes
                    // the box in the browser at once, and the new checked state arrives in
                    // ChangeEventArgs.Value for the handler to apply.
                    __builder.AddAttribute(284, "checked", item.Value);
                    __builder.AddAttribute(285, "disabled", _isUpdatingRenderDebugFlags);
                    __builder.AddAttribute(286, "onchange", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, EventCallback.Factory.Create(this,
                  (ChangeEventArgs args) => ToggleRenderDebugFlagAsync(item, args)))));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(287, "\n                                    ");
                    __builder.OpenElement(288, "span");
                    __builder.AddAttribute(289, "class", "min-w-0 flex-1 space-y-[2px] font-sans");
                    __builder.OpenElement(290, "span");
                    __builder.AddAttribute(291, "class", "block text-[12px] font-semibold text-gray-700");
                    __builder.AddContent(292, item.Label);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(293, "\n                                        ");
                    __builder.OpenElement(294, "span");
                    __builder.AddAttribute(295, "class", "block text-[11px] leading-[16px] text-gray-500");
                    __builder.AddContent(296, item.Description);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else if (IsRenderDebugTab)
            {
                __builder.OpenElement(297, "div");
                // Render Debug tab: a toolbar, a Korean hint, three metric cards, a long
                // diagnostics list, a copy of the frame-section bars, a visibility culling panel
                // and the full flag checklist.
                __builder.AddAttribute(298, "class", "space-y-[12px]");
                __builder.OpenElement(299, "div");
                __builder.AddAttribute(300, "class", "flex items-center justify-between gap-[12px]");
                __builder.AddMarkupContent(301, "<div class=\"flex items-center text-[11px] font-bold text-amber-600 uppercase tracking-wider font-sans\"><span class=\"bg-amber-50 px-[8px] py-[2px] rounded-[4px] border border-amber-100\">Render Debug Checklist</span></div>\n                            ");
                __builder.OpenElement(302, "div");
                __builder.AddAttribute(303, "class", "flex flex-wrap items-center justify-end gap-[6px]");
                __builder.OpenElement(304, "button");
                __builder.AddAttribute(305, "onclick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ResetFramePerfPeaksAsync)));
                // Same gate as the performance tab's Reset Peaks. There has to be a peak profile,
                // and no flag update may be running.
                __builder.AddAttribute(306, "disabled", !HasFramePeakProfile || _isUpdatingRenderDebugFlags);
                __builder.AddAttribute(307, "class", "text-[11px] text-gray-500 hover:text-amber-700 transition-colors px-[8px] py-[4px] rounded-[4px] hover:bg-amber-50 font-sans disabled:opacity-50 disabled:cursor-not-allowed");
                __builder.AddMarkupContent(308, "<i class=\"fa-solid fa-chart-line mr-[4px]\"></i>Reset Peaks\n                                ");
                __builder.CloseElement();
                __builder.AddMarkupContent(309, "\n                                ");
                __builder.OpenElement(310, "button");
                __builder.AddAttribute(311, "onclick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ToggleFramePerfProbeAsync)));
                __builder.AddAttribute(312, "disabled", _isUpdatingRenderDebugFlags);
                __builder.AddAttribute(313, "class", GetFramePerfProbeButtonClass());
                __builder.AddMarkupContent(314, "<i class=\"fa-solid fa-wave-square mr-[4px]\"></i>");
                __builder.AddContent(315, IsRenderDebugFlagOn("enableFramePerfProbe") ? "Profiler ON" : "Profiler OFF");
                __builder.CloseElement();
                __builder.AddMarkupContent(316, "\n                                ");
                __builder.OpenElement(317, "button");
                // EnableAllRenderDebugFlagsAsync and DisableAllRenderDebugFlagsAsync act on the
                // render flags. They are separate from the performance tab's all-on and all-off
                // handlers.
                __builder.AddAttribute(318, "onclick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, EnableAllRenderDebugFlagsAsync)));
                __builder.AddAttribute(319, "disabled", _isUpdatingRenderDebugFlags);
                __builder.AddAttribute(320, "class", "text-[11px] text-amber-700 hover:text-amber-800 transition-colors px-[8px] py-[4px] rounded-[4px] hover:bg-amber-50 font-sans disabled:opacity-50 disabled:cursor-not-allowed");
                __builder.AddMarkupContent(321, "\n                                    전체 켜기\n                                ");
                __builder.CloseElement();
                __builder.AddMarkupContent(322, "\n                                ");
                __builder.OpenElement(323, "button");
                __builder.AddAttribute(324, "onclick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, DisableAllRenderDebugFlagsAsync)));
                __builder.AddAttribute(325, "disabled", _isUpdatingRenderDebugFlags);
                __builder.AddAttribute(326, "class", "text-[11px] text-gray-500 hover:text-amber-700 transition-colors px-[8px] py-[4px] rounded-[4px] hover:bg-amber-50 font-sans disabled:opacity-50 disabled:cursor-not-allowed");
                __builder.AddMarkupContent(327, "\n                                    전체 끄기\n                                ");
                __builder.CloseElement();
                __builder.AddMarkupContent(328, "\n                                ");
                __builder.OpenElement(329, "button");
                // Reset Toggles calls ResetRenderDebugFlagsAsync. It does not set every flag to
                // one value the way the enable and disable pair above do.
                __builder.AddAttribute(330, "onclick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ResetRenderDebugFlagsAsync)));
                __builder.AddAttribute(331, "disabled", _isUpdatingRenderDebugFlags);
                __builder.AddAttribute(332, "class", "text-[11px] text-gray-500 hover:text-amber-700 transition-colors px-[8px] py-[4px] rounded-[4px] hover:bg-amber-50 font-sans disabled:opacity-50 disabled:cursor-not-allowed");
                __builder.AddMarkupContent(333, "<i class=\"fa-solid fa-rotate-left mr-[4px]\"></i>Reset Toggles\n                                ");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(334, "\n\n                        ");
                // Korean hint describing this as a checklist for comparing performance even when
                // rendering breaks, by switching heavy paths off and on during wheel or pan input.
                __builder.AddMarkupContent(335, "<div class=\"app-floating-glass-panel__surface p-[12px] rounded-[8px] text-[12px] text-amber-700 shadow-sm font-sans leading-[18px]\">\n                            렌더링이 부서져도 성능 비교를 위한 체크리스트입니다. wheel/pan 중 무거운 경로를 직접 끄고 켜면서 체감을 확인하세요.\n                        </div>\n\n                        ");
                __builder.OpenElement(336, "div");
                __builder.AddAttribute(337, "class", "grid grid-cols-4 gap-[8px]");
                __builder.OpenElement(338, "div");
                __builder.AddAttribute(339, "class", "app-floating-glass-panel__surface p-[12px] rounded-[8px] shadow-sm");
                __builder.AddMarkupContent(340, "<div class=\"text-[10px] uppercase tracking-wider text-gray-400 font-sans\">FPS</div>\n                                ");
                __builder.OpenElement(341, "div");
                // On this tab the FPS card uses a fixed gray class. Only the performance tab
                // colours FPS through GetFpsTextClass.
                __builder.AddAttribute(342, "class", "mt-[4px] text-[20px] font-semibold text-gray-800");
                __builder.AddContent(343, FormatMetric(_renderDebugMetrics.Fps, ""));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(344, "\n                            ");
                __builder.OpenElement(345, "div");
                __builder.AddAttribute(346, "class", "app-floating-glass-panel__surface p-[12px] rounded-[8px] shadow-sm");
                __builder.AddMarkupContent(347, "<div class=\"text-[10px] uppercase tracking-wider text-gray-400 font-sans\">Frame Interval</div>\n                                ");
                __builder.OpenElement(348, "div");
                __builder.AddAttribute(349, "class", "mt-[4px] text-[20px] font-semibold text-gray-800");
                __builder.AddContent(350, FormatMetric(_renderDebugMetrics.AvgFrameMs, "ms"));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(351, "\n                            ");
                __builder.OpenElement(352, "div");
                __builder.AddAttribute(353, "class", "app-floating-glass-panel__surface p-[12px] rounded-[8px] shadow-sm");
                __builder.AddMarkupContent(354, "<div class=\"text-[10px] uppercase tracking-wider text-gray-400 font-sans\">Frame Work</div>\n                                ");
                __builder.OpenElement(355, "div");
                __builder.AddAttribute(356, "class", "mt-[4px] text-[20px] font-semibold text-gray-800");
                __builder.AddContent(357, FormatMetric(_renderDebugMetrics.LastFrameDurationMs, "ms"));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(358, "\n\n                        ");
                __builder.OpenElement(359, "div");
                // A single-column grid holding two stacked panels: Current Path with path and
                // resident-cache diagnostics, and Overlay Details with overlay card counts.
                __builder.AddAttribute(360, "class", "grid grid-cols-1 gap-[8px]");
                __builder.OpenElement(361, "div");
                __builder.AddAttribute(362, "class", "app-floating-glass-panel__surface p-[12px] rounded-[8px] shadow-sm font-sans space-y-[6px]");
                __builder.AddMarkupContent(363, "<div class=\"text-[10px] uppercase tracking-wider text-gray-400\">Current Path</div>\n                                ");
                __builder.OpenElement(364, "div");
                __builder.AddAttribute(365, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(366, "<span class=\"text-gray-500\">Camera</span>\n                                    ");
                __builder.OpenElement(367, "span");
                __builder.AddAttribute(368, "class", "text-right text-gray-800");
                __builder.AddContent(369, FormatCameraState());
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(370, "\n                                ");
                __builder.OpenElement(371, "div");
                __builder.AddAttribute(372, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(373, "<span class=\"text-gray-500\">Visible Nodes</span>\n                                    ");
                __builder.OpenElement(374, "span");
                __builder.AddAttribute(375, "class", "text-right text-gray-800");
                __builder.AddContent(376, _renderDebugMetrics.VisibleNodes);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(377, "\n                                ");
                __builder.OpenElement(378, "div");
                __builder.AddAttribute(379, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(380, "<span class=\"text-gray-500\">Overlay Mode</span>\n                                    ");
                __builder.OpenElement(381, "span");
                __builder.AddAttribute(382, "class", "text-right text-gray-800");
                // Overlay candidate mode and scale mode are plain strings sent through
                // FormatTextOrDash, the same helper used for every optional text field in this
                // popup.
                __builder.AddContent(383, FormatTextOrDash(_renderDebugMetrics.OverlayCandidateMode));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(384, "\n                                ");
                __builder.OpenElement(385, "div");
                __builder.AddAttribute(386, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(387, "<span class=\"text-gray-500\">Scale Mode</span>\n                                    ");
                __builder.OpenElement(388, "span");
                __builder.AddAttribute(389, "class", "text-right text-gray-800");
                __builder.AddContent(390, FormatTextOrDash(_renderDebugMetrics.OverlayScaleMode));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(391, "\n                                ");
                __builder.OpenElement(392, "div");
                __builder.AddAttribute(393, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(394, "<span class=\"text-gray-500\">Fast Path</span>\n                                    ");
                __builder.OpenElement(395, "span");
                __builder.AddAttribute(396, "class", "text-right text-gray-800");
                __builder.AddContent(397, FormatBoolState(_renderDebugMetrics.OverlayFastPathUsed));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(398, "\n                                ");
                __builder.OpenElement(399, "div");
                __builder.AddAttribute(400, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(401, "<span class=\"text-gray-500\">CSS3D Camera Fast</span>\n                                    ");
                __builder.OpenElement(402, "span");
                __builder.AddAttribute(403, "class", "text-right text-gray-800");
                // The CSS3D camera fast-path flag comes from the last frame profile with ?? false,
                // so it reads as false whenever the profiler has not produced a profile.
                __builder.AddContent(404, FormatBoolState(_renderDebugMetrics.LastFramePerfProfile?.UsedCss3dCameraFastPath ?? false));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(405, "\n                                 ");
                __builder.OpenElement(406, "div");
                __builder.AddAttribute(407, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(408, "<span class=\"text-gray-500\">CSS3D Blockers</span>\n                                     ");
                __builder.OpenElement(409, "span");
                __builder.AddAttribute(410, "class", "text-right text-gray-800 break-all");
                // break-all lets a long blocker list wrap at any character, so it cannot widen the
                // 620 px panel.
                __builder.AddContent(411, FormatCss3dCameraFastPathBlockers());
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(412, "\n                                 ");
                __builder.OpenElement(413, "div");
                __builder.AddAttribute(414, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(415, "<span class=\"text-gray-500\">Stable Full-res Skips</span>\n                                     ");
                __builder.OpenElement(416, "span");
                __builder.AddAttribute(417, "class", "text-right text-gray-800");
                // Every counter from RenderPlanDiagnostics falls back to 0 through ?? when no
                // diagnostics object exists. A zero here can therefore mean a real zero or that no
                // diagnostics have arrived yet.
                __builder.AddContent(418, _renderDebugMetrics.RenderPlanDiagnostics?.StableFullResSkipCount ?? 0);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(419, "\n                                 ");
                __builder.OpenElement(420, "div");
                __builder.AddAttribute(421, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(422, "<span class=\"text-gray-500\">CSS Stable / Media Frame Reuse</span>\n                                     ");
                __builder.OpenElement(423, "span");
                __builder.AddAttribute(424, "class", "text-right text-gray-800");
                // Three counters share this cell: the stable reuse count, then media frame DOM
                // reuse over media frame DOM apply. Values 12, 4 and 10 read as 12 · 4/10.
                __builder.AddContent(425, _renderDebugMetrics.RenderPlanDiagnostics?.FullResCssStableReuseCount ?? 0);
                __builder.AddMarkupContent(426, " · ");
                __builder.AddContent(427, _renderDebugMetrics.RenderPlanDiagnostics?.CssMediaFrameDomReuseCount ?? 0);
                __builder.AddContent(428, "/");
                __builder.AddContent(429, _renderDebugMetrics.RenderPlanDiagnostics?.CssMediaFrameDomApplyCount ?? 0);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(430, "\n                                 ");
                __builder.OpenElement(431, "div");
                __builder.AddAttribute(432, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(433, "<span class=\"text-gray-500\">Frame p50 / p95</span>\n                                     ");
                __builder.OpenElement(434, "span");
                __builder.AddAttribute(435, "class", "text-right text-gray-800");
                // Percentiles of frame time. Missing diagnostics show both as FormatMetric of 0,
                // so an all-zero pair also appears before any data.
                __builder.AddContent(436, FormatMetric(_renderDebugMetrics.RenderPlanDiagnostics?.FrameP50Ms ?? 0, "ms"));
                __builder.AddContent(437, " / ");
                __builder.AddContent(438, FormatMetric(_renderDebugMetrics.RenderPlanDiagnostics?.FrameP95Ms ?? 0, "ms"));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(439, "\n                                 ");
                __builder.OpenElement(440, "div");
                __builder.AddAttribute(441, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(442, "<span class=\"text-gray-500\">View Sync / CSS3D p95</span>\n                                     ");
                __builder.OpenElement(443, "span");
                __builder.AddAttribute(444, "class", "text-right text-gray-800");
                // View sync p95 and CSS3D render p95 share one row in that order, separated by a
                // slash.
                __builder.AddContent(445, FormatMetric(_renderDebugMetrics.RenderPlanDiagnostics?.ViewSyncP95Ms ?? 0, "ms"));
                __builder.AddContent(446, " / ");
                __builder.AddContent(447, FormatMetric(_renderDebugMetrics.RenderPlanDiagnostics?.Css3dRenderP95Ms ?? 0, "ms"));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(448, "\n                                 ");
                __builder.OpenElement(449, "div");
                __builder.AddAttribute(450, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(451, "<span class=\"text-gray-500\">Resident Line Warm</span>\n                                    ");
                __builder.OpenElement(452, "span");
                __builder.AddAttribute(453, "class", "text-right text-gray-800");
                // Line prewarm count, then buffer prewarm count over line texture rows. Values 5,
                // 3 and 64 read as 5 · buffer 3 / 64 rows.
                __builder.AddContent(454, _renderDebugMetrics.RenderPlanDiagnostics?.ResidentLinePrewarmCount ?? 0);
                __builder.AddMarkupContent(455, " · buffer ");
                __builder.AddContent(456, _renderDebugMetrics.RenderPlanDiagnostics?.ResidentLineBufferPrewarmCount ?? 0);
                __builder.AddContent(457, " / ");
                __builder.AddContent(458, _renderDebugMetrics.RenderPlanDiagnostics?.LineTextureRows ?? 0);
                __builder.AddContent(459, " rows");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(460, "\n                                 ");
                __builder.OpenElement(461, "div");
                __builder.AddAttribute(462, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(463, "<span class=\"text-gray-500\">Boundary Reuse</span>\n                                    ");
                __builder.OpenElement(464, "span");
                __builder.AddAttribute(465, "class", "text-right text-gray-800");
                __builder.AddContent(466, "CSS ");
                // Boundary reuse packs five counters: CSS restore over CSS park, then layout warm,
                // stable line reuse and restore misses, each after its own label.
                __builder.AddContent(467, _renderDebugMetrics.RenderPlanDiagnostics?.ResidentCssRestoreCount ?? 0);
                __builder.AddContent(468, "/");
                __builder.AddContent(469, _renderDebugMetrics.RenderPlanDiagnostics?.ResidentCssParkCount ?? 0);
                __builder.AddMarkupContent(470, " · warm ");
                __builder.AddContent(471, _renderDebugMetrics.RenderPlanDiagnostics?.ResidentCssLayoutWarmCount ?? 0);
                __builder.AddMarkupContent(472, " · lines ");
                __builder.AddContent(473, _renderDebugMetrics.RenderPlanDiagnostics?.ResidentStableLineReuseCount ?? 0);
                __builder.AddMarkupContent(474, " · miss ");
                __builder.AddContent(475, _renderDebugMetrics.RenderPlanDiagnostics?.ResidentCssRestoreMissCount ?? 0);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(476, "\n                                 ");
                __builder.OpenElement(477, "div");
                __builder.AddAttribute(478, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(479, "<span class=\"text-gray-500\">NORMAL Fringe Warm</span>\n                                     ");
                __builder.OpenElement(480, "span");
                __builder.AddAttribute(481, "class", "text-right text-gray-800");
                // NORMAL fringe warm shows created prewarms, then layout warms over candidates.
                // Values 2, 1 and 6 read as create 2 · layout 1 / 6.
                __builder.AddContent(482, "create ");
                __builder.AddContent(483, _renderDebugMetrics.RenderPlanDiagnostics?.FullResCssFringePrewarmCount ?? 0);
                __builder.AddMarkupContent(484, " · layout ");
                __builder.AddContent(485, _renderDebugMetrics.RenderPlanDiagnostics?.FullResCssFringeLayoutWarmCount ?? 0);
                __builder.AddContent(486, " / ");
                __builder.AddContent(487, _renderDebugMetrics.RenderPlanDiagnostics?.FullResCssFringePrewarmCandidateCount ?? 0);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(488, "\n                                 ");
                __builder.OpenElement(489, "div");
                __builder.AddAttribute(490, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(491, "<span class=\"text-gray-500\">Resident Image Warm</span>\n                                     ");
                __builder.OpenElement(492, "span");
                __builder.AddAttribute(493, "class", "text-right text-gray-800");
                // Image prewarms over candidates, then buffer reuse. Values 3, 8 and 5 read as 3 /
                // 8 · reuse 5.
                __builder.AddContent(494, _renderDebugMetrics.RenderPlanDiagnostics?.ResidentImagePrewarmCount ?? 0);
                __builder.AddContent(495, " / ");
                __builder.AddContent(496, _renderDebugMetrics.RenderPlanDiagnostics?.ResidentImagePrewarmCandidateCount ?? 0);
                __builder.AddMarkupContent(497, " · reuse ");
                __builder.AddContent(498, _renderDebugMetrics.RenderPlanDiagnostics?.ResidentImageBufferReuseCount ?? 0);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(499, "\n                                 ");
                __builder.OpenElement(500, "div");
                __builder.AddAttribute(501, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(502, "<span class=\"text-gray-500\">Resident Image Runtime</span>\n                                     ");
                __builder.OpenElement(503, "span");
                __builder.AddAttribute(504, "class", "text-right text-gray-800");
                __builder.AddContent(505, _renderDebugMetrics.RenderPlanDiagnostics?.ResidentImageInstanceCount ?? 0);
                __builder.AddMarkupContent(506, " · ready ");
                __builder.AddContent(507, _renderDebugMetrics.RenderPlanDiagnostics?.ResidentImageAtlasReadyCount ?? 0);
                __builder.AddMarkupContent(508, " · mesh ");
                __builder.AddContent(509, FormatBoolState(_renderDebugMetrics.RenderPlanDiagnostics?.ResidentImageMeshVisible ?? false));
                __builder.AddMarkupContent(510, " · rgb ");
                // The atlas probe is a string and falls back to a dash rather than 0, unlike the
                // counters beside it.
                __builder.AddContent(511, _renderDebugMetrics.RenderPlanDiagnostics?.ResidentImageAtlasProbe ?? "-");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(512, "\n                                ");
                __builder.OpenElement(513, "div");
                __builder.AddAttribute(514, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(515, "<span class=\"text-gray-500\">Resident State</span>\n                                    ");
                __builder.OpenElement(516, "span");
                __builder.AddAttribute(517, "class", "text-right text-gray-800");
                // The build phase and the last full-build reason fall back to a dash. The closing
                // triple is last node count / eligible text-like count / buffer node count, in
                // that order.
                __builder.AddContent(518, _renderDebugMetrics.RenderPlanDiagnostics?.ResidentBuildPhase ?? "-");
                __builder.AddMarkupContent(519, " · builds ");
                __builder.AddContent(520, _renderDebugMetrics.RenderPlanDiagnostics?.ResidentFullBuildCount ?? 0);
                __builder.AddMarkupContent(521, " · last ");
                __builder.AddContent(522, _renderDebugMetrics.RenderPlanDiagnostics?.ResidentLastFullBuildReason ?? "-");
                __builder.AddMarkupContent(523, " · dirty ");
                // The dirty state goes through FormatResidentDirtyState rather than a raw field,
                // so its wording is decided in that helper.
                __builder.AddContent(524, FormatResidentDirtyState());
                __builder.AddMarkupContent(525, " · count ");
                __builder.AddContent(526, _renderDebugMetrics.RenderPlanDiagnostics?.ResidentLastNodeCount ?? 0);
                __builder.AddContent(527, "/");
                __builder.AddContent(528, _renderDebugMetrics.RenderPlanDiagnostics?.ResidentEligibleTextLikeCount ?? 0);
                __builder.AddContent(529, "/");
                __builder.AddContent(530, _renderDebugMetrics.RenderPlanDiagnostics?.ResidentBufferNodeCount ?? 0);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(531, "\n                                ");
                __builder.OpenElement(532, "div");
                __builder.AddAttribute(533, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(534, "<span class=\"text-gray-500\">Resident Program Warm</span>\n                                    ");
                __builder.OpenElement(535, "span");
                __builder.AddAttribute(536, "class", "text-right text-gray-800");
                // The three warm-complete flags for program, buffer and atlas each use ?? false,
                // so they read as not complete while no diagnostics object is present.
                __builder.AddContent(537, FormatBoolState(_renderDebugMetrics.RenderPlanDiagnostics?.ResidentGpuWarmComplete ?? false));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(538, "\n                                ");
                __builder.OpenElement(539, "div");
                __builder.AddAttribute(540, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(541, "<span class=\"text-gray-500\">Resident Buffer Warm</span>\n                                    ");
                __builder.OpenElement(542, "span");
                __builder.AddAttribute(543, "class", "text-right text-gray-800");
                __builder.AddContent(544, FormatBoolState(_renderDebugMetrics.RenderPlanDiagnostics?.ResidentGpuBufferWarmComplete ?? false));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(545, "\n                                ");
                __builder.OpenElement(546, "div");
                __builder.AddAttribute(547, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(548, "<span class=\"text-gray-500\">Resident Idle Build</span>\n                                    ");
                __builder.OpenElement(549, "span");
                __builder.AddAttribute(550, "class", "text-right text-gray-800");
                __builder.AddContent(551, _renderDebugMetrics.RenderPlanDiagnostics?.ResidentIdleBuildCount ?? 0);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(552, "\n                                 ");
                __builder.OpenElement(553, "div");
                __builder.AddAttribute(554, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(555, "<span class=\"text-gray-500\">Resident Atlas Warm</span>\n                                     ");
                __builder.OpenElement(556, "span");
                __builder.AddAttribute(557, "class", "text-right text-gray-800");
                __builder.AddContent(558, FormatBoolState(_renderDebugMetrics.RenderPlanDiagnostics?.ResidentAtlasWarmComplete ?? false));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(559, "\n                                ");
                __builder.OpenElement(560, "div");
                __builder.AddAttribute(561, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(562, "<span class=\"text-gray-500\">Motion Fast Path</span>\n                                    ");
                __builder.OpenElement(563, "span");
                __builder.AddAttribute(564, "class", "text-right text-gray-800");
                // The motion fast path, fast reason, hidden work, WebGL reason, force frames and
                // last motion path rows each come from a dedicated Format helper, so their wording
                // lives in those methods.
                __builder.AddContent(565, FormatFramePathHitState());
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(566, "\n                                ");
                __builder.OpenElement(567, "div");
                __builder.AddAttribute(568, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(569, "<span class=\"text-gray-500\">Fast Reason</span>\n                                    ");
                __builder.OpenElement(570, "span");
                __builder.AddAttribute(571, "class", "text-right text-gray-800");
                __builder.AddContent(572, FormatCameraFastPathStatus());
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(573, "\n                                ");
                __builder.OpenElement(574, "div");
                __builder.AddAttribute(575, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(576, "<span class=\"text-gray-500\">Hidden Work</span>\n                                    ");
                __builder.OpenElement(577, "span");
                __builder.AddAttribute(578, "class", "text-right text-gray-800");
                __builder.AddContent(579, FormatFrameHiddenWorkState());
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(580, "\n                                ");
                __builder.OpenElement(581, "div");
                __builder.AddAttribute(582, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(583, "<span class=\"text-gray-500\">WebGL Reason</span>\n                                    ");
                __builder.OpenElement(584, "span");
                __builder.AddAttribute(585, "class", "text-right text-gray-800");
                __builder.AddContent(586, FormatWebglReasonState());
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(587, "\n                                ");
                __builder.OpenElement(588, "div");
                __builder.AddAttribute(589, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(590, "<span class=\"text-gray-500\">Force Frames</span>\n                                    ");
                __builder.OpenElement(591, "span");
                __builder.AddAttribute(592, "class", "text-right text-gray-800");
                __builder.AddContent(593, FormatCameraForceFramesState());
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(594, "\n                                ");
                __builder.OpenElement(595, "div");
                __builder.AddAttribute(596, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(597, "<span class=\"text-gray-500\">Last Motion Path</span>\n                                    ");
                __builder.OpenElement(598, "span");
                __builder.AddAttribute(599, "class", "text-right text-gray-800");
                __builder.AddContent(600, FormatFramePathLastState());
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(601, "\n                                ");
                __builder.OpenElement(602, "div");
                __builder.AddAttribute(603, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(604, "<span class=\"text-gray-500\">Motion Hint</span>\n                                    ");
                __builder.OpenElement(605, "span");
                __builder.AddAttribute(606, "class", "text-right text-gray-800");
                // Motion hint and suppressed are read directly from the metrics object, not from
                // the frame profile, so they do not depend on the profiler being on.
                __builder.AddContent(607, FormatBoolState(_renderDebugMetrics.OverlayMotionHintActive));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(608, "\n                                ");
                __builder.OpenElement(609, "div");
                __builder.AddAttribute(610, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(611, "<span class=\"text-gray-500\">Suppressed</span>\n                                    ");
                __builder.OpenElement(612, "span");
                __builder.AddAttribute(613, "class", "text-right text-gray-800");
                __builder.AddContent(614, FormatBoolState(_renderDebugMetrics.OverlaySuppressed));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(615, "\n\n                            ");
                __builder.OpenElement(616, "div");
                __builder.AddAttribute(617, "class", "app-floating-glass-panel__surface p-[12px] rounded-[8px] shadow-sm font-sans space-y-[6px]");
                __builder.AddMarkupContent(618, "<div class=\"text-[10px] uppercase tracking-wider text-gray-400\">Overlay Details</div>\n                                ");
                __builder.OpenElement(619, "div");
                __builder.AddAttribute(620, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(621, "<span class=\"text-gray-500\">Cards</span>\n                                    ");
                __builder.OpenElement(622, "span");
                __builder.AddAttribute(623, "class", "text-right text-gray-800");
                // Visible cards over all cards. Values 7 and 40 read as 7 / 40.
                __builder.AddContent(624, _renderDebugMetrics.OverlayVisibleCardCount);
                __builder.AddContent(625, " / ");
                __builder.AddContent(626, _renderDebugMetrics.OverlayCardCount);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(627, "\n                                ");
                __builder.OpenElement(628, "div");
                __builder.AddAttribute(629, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(630, "<span class=\"text-gray-500\">Selection / Editing</span>\n                                    ");
                __builder.OpenElement(631, "span");
                __builder.AddAttribute(632, "class", "text-right text-gray-800");
                // Visible cards in selection state over visible cards in editing state, in that
                // order.
                __builder.AddContent(633, _renderDebugMetrics.OverlaySelectionVisibleCardCount);
                __builder.AddContent(634, " / ");
                __builder.AddContent(635, _renderDebugMetrics.OverlayEditingVisibleCardCount);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(636, "\n                                ");
                __builder.OpenElement(637, "div");
                __builder.AddAttribute(638, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(639, "<span class=\"text-gray-500\">Passive Candidates</span>\n                                    ");
                __builder.OpenElement(640, "span");
                __builder.AddAttribute(641, "class", "text-right text-gray-800");
                __builder.AddContent(642, _renderDebugMetrics.OverlayPassiveVisibleCandidateCount);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(643, "\n                                ");
                __builder.OpenElement(644, "div");
                __builder.AddAttribute(645, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(646, "<span class=\"text-gray-500\">Keep Cards</span>\n                                    ");
                __builder.OpenElement(647, "span");
                __builder.AddAttribute(648, "class", "text-right text-gray-800");
                __builder.AddContent(649, _renderDebugMetrics.OverlayKeepCardCount);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(650, "\n                                ");
                __builder.OpenElement(651, "div");
                __builder.AddAttribute(652, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(653, "<span class=\"text-gray-500\">Refresh</span>\n                                    ");
                __builder.OpenElement(654, "span");
                __builder.AddAttribute(655, "class", "text-right text-gray-800");
                __builder.AddContent(656, FormatOverlayRefreshState());
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(657, "\n                                ");
                __builder.OpenElement(658, "div");
                __builder.AddAttribute(659, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(660, "<span class=\"text-gray-500\">Last Placement</span>\n                                    ");
                __builder.OpenElement(661, "span");
                __builder.AddAttribute(662, "class", "text-right text-gray-800");
                // Counts of the last placements done by zoom and by transform, shown together on
                // one row.
                __builder.AddContent(663, "zoom ");
                __builder.AddContent(664, _renderDebugMetrics.OverlayPlacementZoomCount);
                __builder.AddContent(665, " / transform ");
                __builder.AddContent(666, _renderDebugMetrics.OverlayPlacementTransformCount);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(667, "\n                                ");
                __builder.OpenElement(668, "div");
                __builder.AddAttribute(669, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(670, "<span class=\"text-gray-500\">Dirty Flags</span>\n                                    ");
                __builder.OpenElement(671, "span");
                __builder.AddAttribute(672, "class", "text-right text-gray-800");
                // FormatDirtyFlags turns the overlay dirty flags into one text value for this row.
                __builder.AddContent(673, FormatDirtyFlags());
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(674, "\n\n                        ");
                __builder.OpenElement(675, "div");
                __builder.AddAttribute(676, "class", "grid grid-cols-2 gap-[8px]");
                __builder.OpenElement(677, "div");
                // A second copy of the frame-sections panel, with English messages and its own
                // sequence range 681 to 713, so the two copies never share frames. A change to one
                // copy has to be repeated in the other by hand.
                __builder.AddAttribute(678, "class", "app-floating-glass-panel__surface p-[12px] rounded-[8px] shadow-sm font-sans");
                __builder.OpenElement(679, "div");
                __builder.AddAttribute(680, "class", "flex items-center justify-between");
                __builder.AddMarkupContent(681, "<div class=\"text-[10px] uppercase tracking-wider text-gray-400\">Frame Profiler</div>\n                                    ");
                __builder.OpenElement(682, "div");
                __builder.AddAttribute(683, "class", "text-[10px] text-gray-400");
                __builder.AddContent(684, FormatProfileSampleState());
                __builder.CloseElement();
                __builder.CloseElement();
                // Same order as on the performance tab. The probe flag is tested first, then
                // HasFrameProfile, then the bar list.
                if (!IsRenderDebugFlagOn("enableFramePerfProbe"))
                {
                    __builder.AddMarkupContent(685, "<div class=\"mt-[10px] text-[12px] text-gray-500 leading-[18px]\">\n                                        Profiler is off. Turn on Profiler to capture section timings while panning.\n                                    </div>");
                }
                else if (!HasFrameProfile)
                {
                    __builder.AddMarkupContent(686, "<div class=\"mt-[10px] text-[12px] text-gray-500 leading-[18px]\">\n                                        No sample yet. Move the canvas to capture the next frame.\n                                    </div>");
                }
                else
                {
                    __builder.OpenElement(687, "div");
                    __builder.AddAttribute(688, "class", "mt-[10px] space-y-[7px]");
                    foreach (var section in GetFrameProfileSections())
                    {
                        __builder.OpenElement(689, "div");
                        __builder.AddAttribute(690, "class", "space-y-[3px]");
                        // Keyed by section.Key for the same reason as the first copy. Keys must be
                        // unique inside this list.
                        __builder.SetKey(section.Key);
                        __builder.OpenElement(691, "div");
                        __builder.AddAttribute(692, "class", "flex items-center justify-between gap-[10px] text-[11px]");
                        __builder.OpenElement(693, "span");
                        __builder.AddAttribute(694, "class", "text-gray-600");
                        __builder.AddContent(695, section.Label);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(696, "\n                                                    ");
                        __builder.OpenElement(697, "span");
                        __builder.AddAttribute(698, "class", "text-gray-800 tabular-nums");
                        __builder.AddContent(699, FormatMetric(section.Ms, "ms"));
                        __builder.AddMarkupContent(700, "\n                                                        ");
                        __builder.OpenElement(701, "span");
                        __builder.AddAttribute(702, "class", "text-gray-400");
                        __builder.AddContent(703, " / ");
                        __builder.AddContent(704, FormatMetric(section.PeakMs, "ms"));
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.AddMarkupContent(705, "\n                                                ");
                        __builder.OpenElement(706, "div");
                        __builder.AddAttribute(707, "class", "relative h-[7px] rounded-full bg-gray-100 overflow-hidden");
                        // The peak bar is drawn only for a positive peak and sits under the
                        // coloured current bar because it comes first.
                        if (section.PeakMs > 0)
                        {
                            __builder.OpenElement(708, "div");
                            __builder.AddAttribute(709, "class", "absolute inset-y-0 left-0 rounded-full bg-gray-300/80");
                            __builder.AddAttribute(710, "style", section.PeakWidthStyle);
                            __builder.CloseElement();
                        }
                        __builder.OpenElement(711, "div");
                        __builder.AddAttribute(712, "class", "absolute inset-y-0 left-0 rounded-full " + section.BarClass);
                        __builder.AddAttribute(713, "style", section.WidthStyle);
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(714, "\n\n                            ");
                __builder.OpenElement(715, "div");
                __builder.AddAttribute(716, "class", "app-floating-glass-panel__surface p-[12px] rounded-[8px] shadow-sm font-sans space-y-[6px]");
                // Visibility Culling Profile. Grid, motion mode, visible diff and payload each
                // come from a helper, and the grid helper is shared with the performance tab.
                __builder.AddMarkupContent(717, "<div class=\"text-[10px] uppercase tracking-wider text-gray-400\">Visibility Culling Profile</div>\n                                ");
                __builder.OpenElement(718, "div");
                __builder.AddAttribute(719, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(720, "<span class=\"text-gray-500\">Grid</span>\n                                    ");
                __builder.OpenElement(721, "span");
                __builder.AddAttribute(722, "class", "text-right text-gray-800");
                __builder.AddContent(723, FormatVisibilityGridState());
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(724, "\n                                ");
                __builder.OpenElement(725, "div");
                __builder.AddAttribute(726, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(727, "<span class=\"text-gray-500\">Motion Mode</span>\n                                    ");
                __builder.OpenElement(728, "span");
                __builder.AddAttribute(729, "class", "text-right text-gray-800");
                __builder.AddContent(730, FormatVisibilityMotionState());
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(731, "\n                                ");
                __builder.OpenElement(732, "div");
                __builder.AddAttribute(733, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(734, "<span class=\"text-gray-500\">Visible Diff</span>\n                                    ");
                __builder.OpenElement(735, "span");
                __builder.AddAttribute(736, "class", "text-right text-gray-800");
                __builder.AddContent(737, FormatVisibilityDiffState());
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(738, "\n                                ");
                __builder.OpenElement(739, "div");
                __builder.AddAttribute(740, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                __builder.AddMarkupContent(741, "<span class=\"text-gray-500\">Payload</span>\n                                    ");
                __builder.OpenElement(742, "span");
                __builder.AddAttribute(743, "class", "text-right text-gray-800");
                __builder.AddContent(744, FormatVisibilityPayloadState());
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(745, "\n\n                        ");
                __builder.OpenElement(746, "div");
                __builder.AddAttribute(747, "class", "space-y-[8px]");
                // The checklist iterates _renderDebugItems directly, so it shows every render
                // flag, each keyed by its Key.
                foreach (var item in _renderDebugItems)
                {
                    __builder.OpenElement(748, "label");
                    __builder.AddAttribute(749, "class", "app-floating-glass-panel__surface flex items-start gap-[10px] p-[12px] rounded-[8px] shadow-sm cursor-pointer select-none");
                    __builder.SetKey(item.Key);
                    __builder.OpenElement(750, "input");
                    __builder.AddAttribute(751, "type", "checkbox");
                    __builder.AddAttribute(752, "class", "mt-[2px] h-[14px] w-[14px] rounded border-gray-300 text-amber-500 focus:ring-amber-400");
                    __builder.AddAttribute(753, "checked", item.Value);
                    __builder.AddAttribute(754, "disabled", _isUpdatingRenderDebugFlags);
                    // Each pass captures its own item, so toggling one checkbox updates only that
                    // flag through ToggleRenderDebugFlagAsync.
                    __builder.AddAttribute(755, "onchange", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, EventCallback.Factory.Create(this,
                  (ChangeEventArgs args) => ToggleRenderDebugFlagAsync(item, args)))));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(756, "\n                                    ");
                    __builder.OpenElement(757, "span");
                    __builder.AddAttribute(758, "class", "min-w-0 flex-1 space-y-[2px] font-sans");
                    __builder.OpenElement(759, "span");
                    __builder.AddAttribute(760, "class", "block text-[12px] font-semibold text-gray-700");
                    __builder.AddContent(761, item.Label);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(762, "\n                                        ");
                    __builder.OpenElement(763, "span");
                    __builder.AddAttribute(764, "class", "block text-[11px] leading-[16px] text-gray-500");
                    __builder.AddContent(765, item.Description);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else if (IsOverlayDebugTab)
            {
                __builder.OpenElement(766, "div");
                // Overlay Debug tab. It compares one overlay card's source rendering with its
                // overlay copy, using the fields of _overlayDebugSnapshot.
                __builder.AddAttribute(767, "class", "space-y-[12px]");
                __builder.AddMarkupContent(768, "<div class=\"flex items-center text-[11px] font-bold text-violet-600 uppercase tracking-wider font-sans\"><span class=\"bg-violet-50 px-[8px] py-[2px] rounded-[4px] border border-violet-100\">Overlay Source Diff</span></div>\n\n                        ");
                // Korean hint: one selected or visible overlay card is used to compare the actual
                // render input of the CSS3D source and the DOM overlay clone.
                __builder.AddMarkupContent(769, "<div class=\"app-floating-glass-panel__surface p-[12px] rounded-[8px] text-[12px] text-violet-700 shadow-sm font-sans leading-[18px]\">\n                            현재 선택되었거나 보이는 overlay 카드 하나를 기준으로 `CSS3D source`와 `DOM overlay clone`의 실제 렌더 입력을 비교합니다.\n                        </div>");
                // When the snapshot is unavailable, only its Reason is read and shown. The other
                // snapshot fields are read only when Available is true.
                if (!_overlayDebugSnapshot.Available)
                {
                    __builder.OpenElement(770, "div");
                    __builder.AddAttribute(771, "class", "app-floating-glass-panel__surface p-[16px] rounded-[8px] shadow-sm font-sans text-[12px] text-gray-500");
                    __builder.AddMarkupContent(772, "<div class=\"font-semibold text-gray-700\">Overlay snapshot unavailable</div>\n                                ");
                    __builder.OpenElement(773, "div");
                    __builder.AddAttribute(774, "class", "mt-[6px]");
                    __builder.AddContent(775, FormatTextOrDash(_overlayDebugSnapshot.Reason));
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(776, "div");
                    // Current Node and Match State panels side by side. All text identifiers go
                    // through FormatTextOrDash.
                    __builder.AddAttribute(777, "class", "grid grid-cols-2 gap-[8px]");
                    __builder.OpenElement(778, "div");
                    __builder.AddAttribute(779, "class", "app-floating-glass-panel__surface p-[12px] rounded-[8px] shadow-sm font-sans space-y-[6px]");
                    __builder.AddMarkupContent(780, "<div class=\"text-[10px] uppercase tracking-wider text-gray-400\">Current Node</div>\n                                    ");
                    __builder.OpenElement(781, "div");
                    __builder.AddAttribute(782, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                    __builder.AddMarkupContent(783, "<span class=\"text-gray-500\">Node ID</span>\n                                        ");
                    __builder.OpenElement(784, "span");
                    __builder.AddAttribute(785, "class", "text-right text-gray-800 break-all");
                    __builder.AddContent(786, FormatTextOrDash(_overlayDebugSnapshot.NodeId));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(787, "\n                                    ");
                    __builder.OpenElement(788, "div");
                    __builder.AddAttribute(789, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                    __builder.AddMarkupContent(790, "<span class=\"text-gray-500\">Type</span>\n                                        ");
                    __builder.OpenElement(791, "span");
                    __builder.AddAttribute(792, "class", "text-right text-gray-800");
                    __builder.AddContent(793, FormatTextOrDash(_overlayDebugSnapshot.ContentType));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(794, "\n                                    ");
                    __builder.OpenElement(795, "div");
                    __builder.AddAttribute(796, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                    __builder.AddMarkupContent(797, "<span class=\"text-gray-500\">Card Kind</span>\n                                        ");
                    __builder.OpenElement(798, "span");
                    __builder.AddAttribute(799, "class", "text-right text-gray-800");
                    __builder.AddContent(800, FormatTextOrDash(_overlayDebugSnapshot.OverlayCardKind));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(801, "\n                                    ");
                    __builder.OpenElement(802, "div");
                    __builder.AddAttribute(803, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                    __builder.AddMarkupContent(804, "<span class=\"text-gray-500\">Content Key</span>\n                                        ");
                    __builder.OpenElement(805, "span");
                    __builder.AddAttribute(806, "class", "text-right text-gray-800 break-all");
                    __builder.AddContent(807, FormatTextOrDash(_overlayDebugSnapshot.OverlayContentKey));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(808, "\n                                    ");
                    __builder.OpenElement(809, "div");
                    __builder.AddAttribute(810, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                    __builder.AddMarkupContent(811, "<span class=\"text-gray-500\">Source Epoch</span>\n                                        ");
                    __builder.OpenElement(812, "span");
                    __builder.AddAttribute(813, "class", "text-right text-gray-800");
                    __builder.AddContent(814, FormatTextOrDash(_overlayDebugSnapshot.OverlaySourceEpoch));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(815, "\n\n                                ");
                    __builder.OpenElement(816, "div");
                    __builder.AddAttribute(817, "class", "app-floating-glass-panel__surface p-[12px] rounded-[8px] shadow-sm font-sans space-y-[6px]");
                    __builder.AddMarkupContent(818, "<div class=\"text-[10px] uppercase tracking-wider text-gray-400\">Match State</div>\n                                    ");
                    __builder.OpenElement(819, "div");
                    __builder.AddAttribute(820, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                    __builder.AddMarkupContent(821, "<span class=\"text-gray-500\">HTML Match</span>\n                                        ");
                    __builder.OpenElement(822, "span");
                    __builder.AddAttribute(823, "class", "text-right text-gray-800");
                    // HTML match and text match are separate booleans, so a card can match in text
                    // while its markup differs, and both are shown.
                    __builder.AddContent(824, FormatBoolState(_overlayDebugSnapshot.HtmlMatches));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(825, "\n                                    ");
                    __builder.OpenElement(826, "div");
                    __builder.AddAttribute(827, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                    __builder.AddMarkupContent(828, "<span class=\"text-gray-500\">Text Match</span>\n                                        ");
                    __builder.OpenElement(829, "span");
                    __builder.AddAttribute(830, "class", "text-right text-gray-800");
                    __builder.AddContent(831, FormatBoolState(_overlayDebugSnapshot.TextMatches));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(832, "\n                                    ");
                    __builder.OpenElement(833, "div");
                    __builder.AddAttribute(834, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                    __builder.AddMarkupContent(835, "<span class=\"text-gray-500\">Source Suspended</span>\n                                        ");
                    __builder.OpenElement(836, "span");
                    __builder.AddAttribute(837, "class", "text-right text-gray-800");
                    __builder.AddContent(838, FormatBoolState(_overlayDebugSnapshot.SourceSuspended));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(839, "\n                                    ");
                    __builder.OpenElement(840, "div");
                    __builder.AddAttribute(841, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                    __builder.AddMarkupContent(842, "<span class=\"text-gray-500\">Overlay Suppressed</span>\n                                        ");
                    __builder.OpenElement(843, "span");
                    __builder.AddAttribute(844, "class", "text-right text-gray-800");
                    __builder.AddContent(845, FormatBoolState(_overlayDebugSnapshot.OverlaySuppressed));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.OpenElement(846, "div");
                    // The Source and Overlay panels list the same five measurements in the same
                    // order, so each row lines up with its counterpart across the two columns.
                    __builder.AddAttribute(847, "class", "grid grid-cols-2 gap-[8px]");
                    __builder.OpenElement(848, "div");
                    __builder.AddAttribute(849, "class", "app-floating-glass-panel__surface p-[12px] rounded-[8px] shadow-sm font-sans space-y-[6px]");
                    __builder.AddMarkupContent(850, "<div class=\"text-[10px] uppercase tracking-wider text-gray-400\">Source</div>\n                                    ");
                    __builder.OpenElement(851, "div");
                    __builder.AddAttribute(852, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                    __builder.AddMarkupContent(853, "<span class=\"text-gray-500\">Root Class</span>\n                                        ");
                    __builder.OpenElement(854, "span");
                    __builder.AddAttribute(855, "class", "text-right text-gray-800 break-all");
                    __builder.AddContent(856, FormatTextOrDash(_overlayDebugSnapshot.SourceRootClass));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(857, "\n                                    ");
                    __builder.OpenElement(858, "div");
                    __builder.AddAttribute(859, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                    __builder.AddMarkupContent(860, "<span class=\"text-gray-500\">Response Class</span>\n                                        ");
                    __builder.OpenElement(861, "span");
                    __builder.AddAttribute(862, "class", "text-right text-gray-800 break-all");
                    __builder.AddContent(863, FormatTextOrDash(_overlayDebugSnapshot.SourceResponseClass));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(864, "\n                                    ");
                    __builder.OpenElement(865, "div");
                    __builder.AddAttribute(866, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                    __builder.AddMarkupContent(867, "<span class=\"text-gray-500\">HTML / Text</span>\n                                        ");
                    __builder.OpenElement(868, "span");
                    __builder.AddAttribute(869, "class", "text-right text-gray-800");
                    // HTML length and text length are shown as one row, HTML first. Values 512 and
                    // 120 read as 512 / 120.
                    __builder.AddContent(870, _overlayDebugSnapshot.SourceHtmlLength);
                    __builder.AddContent(871, " / ");
                    __builder.AddContent(872, _overlayDebugSnapshot.SourceTextLength);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(873, "\n                                    ");
                    __builder.OpenElement(874, "div");
                    __builder.AddAttribute(875, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                    __builder.AddMarkupContent(876, "<span class=\"text-gray-500\">Children</span>\n                                        ");
                    __builder.OpenElement(877, "span");
                    __builder.AddAttribute(878, "class", "text-right text-gray-800");
                    __builder.AddContent(879, _overlayDebugSnapshot.SourceChildCount);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(880, "\n                                    ");
                    __builder.OpenElement(881, "div");
                    __builder.AddAttribute(882, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                    __builder.AddMarkupContent(883, "<span class=\"text-gray-500\">Scroll / Client H</span>\n                                        ");
                    __builder.OpenElement(884, "span");
                    __builder.AddAttribute(885, "class", "text-right text-gray-800");
                    // Scroll height then client height, separated by a slash, for the source
                    // element. The overlay panel shows the same pair for its own element.
                    __builder.AddContent(886, _overlayDebugSnapshot.SourceScrollHeight);
                    __builder.AddContent(887, " / ");
                    __builder.AddContent(888, _overlayDebugSnapshot.SourceClientHeight);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(889, "\n\n                                ");
                    __builder.OpenElement(890, "div");
                    __builder.AddAttribute(891, "class", "app-floating-glass-panel__surface p-[12px] rounded-[8px] shadow-sm font-sans space-y-[6px]");
                    __builder.AddMarkupContent(892, "<div class=\"text-[10px] uppercase tracking-wider text-gray-400\">Overlay</div>\n                                    ");
                    __builder.OpenElement(893, "div");
                    __builder.AddAttribute(894, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                    __builder.AddMarkupContent(895, "<span class=\"text-gray-500\">Root Class</span>\n                                        ");
                    __builder.OpenElement(896, "span");
                    __builder.AddAttribute(897, "class", "text-right text-gray-800 break-all");
                    __builder.AddContent(898, FormatTextOrDash(_overlayDebugSnapshot.OverlayRootClass));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(899, "\n                                    ");
                    __builder.OpenElement(900, "div");
                    __builder.AddAttribute(901, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                    __builder.AddMarkupContent(902, "<span class=\"text-gray-500\">Response Class</span>\n                                        ");
                    __builder.OpenElement(903, "span");
                    __builder.AddAttribute(904, "class", "text-right text-gray-800 break-all");
                    __builder.AddContent(905, FormatTextOrDash(_overlayDebugSnapshot.OverlayResponseClass));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(906, "\n                                    ");
                    __builder.OpenElement(907, "div");
                    __builder.AddAttribute(908, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                    __builder.AddMarkupContent(909, "<span class=\"text-gray-500\">HTML / Text</span>\n                                        ");
                    __builder.OpenElement(910, "span");
                    __builder.AddAttribute(911, "class", "text-right text-gray-800");
                    __builder.AddContent(912, _overlayDebugSnapshot.OverlayHtmlLength);
                    __builder.AddContent(913, " / ");
                    __builder.AddContent(914, _overlayDebugSnapshot.OverlayTextLength);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(915, "\n                                    ");
                    __builder.OpenElement(916, "div");
                    __builder.AddAttribute(917, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                    __builder.AddMarkupContent(918, "<span class=\"text-gray-500\">Children</span>\n                                        ");
                    __builder.OpenElement(919, "span");
                    __builder.AddAttribute(920, "class", "text-right text-gray-800");
                    __builder.AddContent(921, _overlayDebugSnapshot.OverlayChildCount);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(922, "\n                                    ");
                    __builder.OpenElement(923, "div");
                    __builder.AddAttribute(924, "class", "flex items-center justify-between gap-[12px] text-[11px]");
                    __builder.AddMarkupContent(925, "<span class=\"text-gray-500\">Scroll / Client H</span>\n                                        ");
                    __builder.OpenElement(926, "span");
                    __builder.AddAttribute(927, "class", "text-right text-gray-800");
                    __builder.AddContent(928, _overlayDebugSnapshot.OverlayScrollHeight);
                    __builder.AddContent(929, " / ");
                    __builder.AddContent(930, _overlayDebugSnapshot.OverlayClientHeight);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.OpenElement(931, "div");
                    // Two-column row of raw HTML snippets, source on the left and overlay on the
                    // right. A second row below does the same for text snippets.
                    __builder.AddAttribute(932, "class", "grid grid-cols-2 gap-[8px]");
                    __builder.OpenElement(933, "div");
                    __builder.AddAttribute(934, "class", "space-y-[8px] min-w-0");
                    __builder.AddMarkupContent(935, "<div class=\"flex items-center text-[11px] font-bold text-sky-600 uppercase tracking-wider font-sans\"><span class=\"bg-sky-50 px-[8px] py-[2px] rounded-[4px] border border-sky-100\">Source HTML</span></div>\n                                    ");
                    __builder.OpenElement(936, "div");
                    __builder.AddAttribute(937, "class", "app-floating-glass-panel__surface p-[12px] rounded-[8px] text-gray-700 shadow-sm");
                    __builder.AddAttribute(938, "style", PromptTextStyle);
                    // AddContent inserts the snippet as a text node, so the HTML is shown as
                    // literal tags and is never parsed into elements. PromptTextStyle is the same
                    // inline style the prompt view uses.
                    __builder.AddContent(939, _overlayDebugSnapshot.SourceHtmlSnippet);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(940, "\n                                ");
                    __builder.OpenElement(941, "div");
                    __builder.AddAttribute(942, "class", "space-y-[8px] min-w-0");
                    __builder.AddMarkupContent(943, "<div class=\"flex items-center text-[11px] font-bold text-fuchsia-600 uppercase tracking-wider font-sans\"><span class=\"bg-fuchsia-50 px-[8px] py-[2px] rounded-[4px] border border-fuchsia-100\">Overlay HTML</span></div>\n                                    ");
                    __builder.OpenElement(944, "div");
                    __builder.AddAttribute(945, "class", "app-floating-glass-panel__surface p-[12px] rounded-[8px] text-gray-700 shadow-sm");
                    __builder.AddAttribute(946, "style", PromptTextStyle);
                    __builder.AddContent(947, _overlayDebugSnapshot.OverlayHtmlSnippet);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.OpenElement(948, "div");
                    __builder.AddAttribute(949, "class", "grid grid-cols-2 gap-[8px]");
                    __builder.OpenElement(950, "div");
                    __builder.AddAttribute(951, "class", "space-y-[8px] min-w-0");
                    __builder.AddMarkupContent(952, "<div class=\"flex items-center text-[11px] font-bold text-sky-600 uppercase tracking-wider font-sans\"><span class=\"bg-sky-50 px-[8px] py-[2px] rounded-[4px] border border-sky-100\">Source Text</span></div>\n                                    ");
                    __builder.OpenElement(953, "div");
                    __builder.AddAttribute(954, "class", "app-floating-glass-panel__surface p-[12px] rounded-[8px] text-gray-700 shadow-sm");
                    __builder.AddAttribute(955, "style", PromptTextStyle);
                    __builder.AddContent(956, _overlayDebugSnapshot.SourceTextSnippet);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(957, "\n                                ");
                    __builder.OpenElement(958, "div");
                    __builder.AddAttribute(959, "class", "space-y-[8px] min-w-0");
                    __builder.AddMarkupContent(960, "<div class=\"flex items-center text-[11px] font-bold text-fuchsia-600 uppercase tracking-wider font-sans\"><span class=\"bg-fuchsia-50 px-[8px] py-[2px] rounded-[4px] border border-fuchsia-100\">Overlay Text</span></div>\n                                    ");
                    __builder.OpenElement(961, "div");
                    __builder.AddAttribute(962, "class", "app-floating-glass-panel__surface p-[12px] rounded-[8px] text-gray-700 shadow-sm");
                    __builder.AddAttribute(963, "style", PromptTextStyle);
                    __builder.AddContent(964, _overlayDebugSnapshot.OverlayTextSnippet);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            else if (IsPointsTab)
            {
                __builder.OpenElement(965, "div");
                // Points tab: balance and policy cards, a billing mode switch, simulated credits
                // and adjustments, the editable pricing draft, an estimate preview and the recent
                // ledger.
                __builder.AddAttribute(966, "class", "space-y-[14px] font-sans");
                __builder.OpenElement(967, "div");
                __builder.AddAttribute(968, "class", "grid grid-cols-3 gap-[8px]");
                __builder.OpenElement(969, "div");
                __builder.AddAttribute(970, "class", "app-floating-glass-panel__surface p-[12px] rounded-[8px] shadow-sm");
                __builder.AddMarkupContent(971, "<div class=\"text-[10px] uppercase tracking-wider text-gray-400\">Balance</div>\n                                ");
                __builder.OpenElement(972, "div");
                __builder.AddAttribute(973, "class", "mt-[4px] text-[22px] font-semibold text-amber-700");
                // Balance and reserved amounts go through FormatPoints and get a literal P suffix
                // appended as separate content.
                __builder.AddContent(974, FormatPoints(_pointState.Wallet.Balance));
                __builder.AddContent(975, "P");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(976, "\n                            ");
                __builder.OpenElement(977, "div");
                __builder.AddAttribute(978, "class", "app-floating-glass-panel__surface p-[12px] rounded-[8px] shadow-sm");
                __builder.AddMarkupContent(979, "<div class=\"text-[10px] uppercase tracking-wider text-gray-400\">Billing Mode</div>\n                                ");
                __builder.OpenElement(980, "div");
                __builder.AddAttribute(981, "class", "mt-[4px] text-[18px] font-semibold text-gray-800");
                // BillingMode is passed to AddContent as an object, so it appears as the enum
                // member's ToString text.
                __builder.AddContent(982, _pointState.BillingMode);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(983, "\n                            ");
                __builder.OpenElement(984, "div");
                __builder.AddAttribute(985, "class", "app-floating-glass-panel__surface p-[12px] rounded-[8px] shadow-sm");
                __builder.AddMarkupContent(986, "<div class=\"text-[10px] uppercase tracking-wider text-gray-400\">Reserved</div>\n                                ");
                __builder.OpenElement(987, "div");
                __builder.AddAttribute(988, "class", "mt-[4px] text-[18px] font-semibold text-gray-800");
                __builder.AddContent(989, FormatPoints(_pointState.Wallet.Reserved));
                __builder.AddContent(990, "P");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(991, "\n                            ");
                __builder.OpenElement(992, "div");
                __builder.AddAttribute(993, "class", "app-floating-glass-panel__surface p-[12px] rounded-[8px] shadow-sm");
                __builder.AddMarkupContent(994, "<div class=\"text-[10px] uppercase tracking-wider text-gray-400\">Currency</div>\n                                ");
                __builder.AddMarkupContent(995, "<div class=\"mt-[4px] text-[18px] font-semibold text-gray-800\">USD</div>\n                                ");
                __builder.OpenElement(996, "div");
                __builder.AddAttribute(997, "class", "text-[10px] text-gray-400");
                // This card reads _pointState.Policy, not _pointPolicyDraft. Edits in the inputs
                // below do not appear here until the stored policy itself changes.
                __builder.AddContent(998, FormatUsd(_pointState.Policy.UsdPerPoint));
                __builder.AddContent(999, " / P");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(1000, "\n\n                        ");
                __builder.OpenElement(1001, "div");
                __builder.AddAttribute(1002, "class", "app-floating-glass-panel__surface p-[12px] rounded-[8px] shadow-sm space-y-[10px]");
                __builder.OpenElement(1003, "div");
                __builder.AddAttribute(1004, "class", "flex items-center justify-between gap-[12px]");
                __builder.AddMarkupContent(1005, "<div><div class=\"text-[11px] font-bold text-amber-600 uppercase tracking-wider\">Point Runtime</div>\n                                    <div class=\"text-[11px] text-gray-500\">결제 입구와 AI 사용 차감을 분리해서 시뮬레이션합니다.</div></div>\n                                ");
                __builder.OpenElement(1006, "select");
                __builder.AddAttribute(1007, "class", "rounded-[8px] border border-gray-200 bg-white px-[10px] py-[7px] text-[12px] font-semibold text-gray-700 outline-none focus:border-amber-300");
                // The select's value comes from _pointState.BillingMode. After
                // ChangePointBillingModeAsync, the shown choice follows the stored mode rather
                // than the raw selection.
                __builder.AddAttribute(1008, "value", _pointState.BillingMode);
                __builder.AddAttribute(1009, "onchange", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, ChangePointBillingModeAsync)));
                // One option per PointBillingMode member, in the order Enum.GetValues returns
                // them, which is sorted by underlying value. A new member gets an option without
                // any change here.
                foreach (PointBillingMode mode in Enum.GetValues<PointBillingMode>())
                {
                    __builder.OpenElement(1010, "option");
                    __builder.AddAttribute(1011, "value", mode);
                    __builder.AddContent(1012, mode);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                // Korean note shown when grants are not allowed: simulated point grants work only
                // for admin allowlist accounts, and regular accounts start at 0P.
                if (!_canGrantPointCredits)
                {
                    __builder.AddMarkupContent(1013, "<div class=\"rounded-[8px] border border-amber-200 bg-amber-50 px-[10px] py-[8px] text-[11px] text-amber-700\">\n                                    시뮬레이션 포인트 지급은 admin allowlist 계정에서만 가능합니다. 일반 계정은 0P로 시작합니다.\n                                </div>");
                }
                __builder.OpenElement(1014, "div");
                __builder.AddAttribute(1015, "class", "grid grid-cols-2 gap-[8px] text-[11px] text-gray-600");
                __builder.OpenElement(1016, "div");
                __builder.AddAttribute(1017, "class", "rounded-[8px] border border-gray-100 bg-white/60 p-[10px]");
                __builder.AddMarkupContent(1018, "<div class=\"font-semibold text-gray-700\">Fake Top-up</div>\n                                    ");
                __builder.OpenElement(1019, "div");
                __builder.AddAttribute(1020, "class", "mt-[8px] flex flex-wrap gap-[6px]");
                __builder.OpenElement(1021, "button");
                __builder.AddAttribute(1022, "onclick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, GrantFakeFiveDollarTopUpAsync)));
                // The three fake top-ups and both admin grants need _canGrantPointCredits and an
                // idle point state. _isPointBusy keeps the UI from starting overlapping point
                // operations.
                __builder.AddAttribute(1023, "disabled", (_isPointBusy || !_canGrantPointCredits));
                __builder.AddAttribute(1024, "class", "rounded-[8px] border border-emerald-200 bg-emerald-50 px-[8px] py-[5px] font-semibold text-emerald-700 disabled:opacity-50");
                __builder.AddContent(1025, "+$5 USD");
                __builder.CloseElement();
                __builder.AddMarkupContent(1026, "\n                                        ");
                __builder.OpenElement(1027, "button");
                __builder.AddAttribute(1028, "onclick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, GrantFakeTenDollarTopUpAsync)));
                __builder.AddAttribute(1029, "disabled", (_isPointBusy || !_canGrantPointCredits));
                __builder.AddAttribute(1030, "class", "rounded-[8px] border border-emerald-200 bg-emerald-50 px-[8px] py-[5px] font-semibold text-emerald-700 disabled:opacity-50");
                __builder.AddContent(1031, "+$10 USD");
                __builder.CloseElement();
                __builder.AddMarkupContent(1032, "\n                                        ");
                __builder.OpenElement(1033, "button");
                __builder.AddAttribute(1034, "onclick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, GrantFakeTwentyFiveDollarTopUpAsync)));
                __builder.AddAttribute(1035, "disabled", (_isPointBusy || !_canGrantPointCredits));
                __builder.AddAttribute(1036, "class", "rounded-[8px] border border-emerald-200 bg-emerald-50 px-[8px] py-[5px] font-semibold text-emerald-700 disabled:opacity-50");
                __builder.AddContent(1037, "+$25 USD");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(1038, "\n\n                                ");
                __builder.OpenElement(1039, "div");
                __builder.AddAttribute(1040, "class", "rounded-[8px] border border-gray-100 bg-white/60 p-[10px]");
                __builder.AddMarkupContent(1041, "<div class=\"font-semibold text-gray-700\">Dev Adjust</div>\n                                    ");
                __builder.OpenElement(1042, "div");
                __builder.AddAttribute(1043, "class", "mt-[8px] flex flex-wrap gap-[6px]");
                __builder.OpenElement(1044, "button");
                __builder.AddAttribute(1045, "onclick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, GrantAdminPointsAsync)));
                __builder.AddAttribute(1046, "disabled", (_isPointBusy || !_canGrantPointCredits));
                __builder.AddAttribute(1047, "class", "rounded-[8px] border border-blue-200 bg-blue-50 px-[8px] py-[5px] font-semibold text-blue-700 disabled:opacity-50");
                __builder.AddContent(1048, "Admin +10k");
                __builder.CloseElement();
                __builder.AddMarkupContent(1049, "\n                                        ");
                __builder.OpenElement(1050, "button");
                __builder.AddAttribute(1051, "onclick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, GrantMonthlyAllowanceAsync)));
                __builder.AddAttribute(1052, "disabled", (_isPointBusy || !_canGrantPointCredits));
                __builder.AddAttribute(1053, "class", "rounded-[8px] border border-blue-200 bg-blue-50 px-[8px] py-[5px] font-semibold text-blue-700 disabled:opacity-50");
                __builder.AddContent(1054, "Monthly +30k");
                __builder.CloseElement();
                __builder.AddMarkupContent(1055, "\n                                        ");
                __builder.OpenElement(1056, "button");
                // The lambda fixes the amount at 100 points. Spend and Reset are gated only by
                // _isPointBusy, so they stay usable on accounts that cannot grant credits.
                __builder.AddAttribute(1057, "onclick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SpendDevPointsAsync(100))));
                __builder.AddAttribute(1058, "disabled", _isPointBusy);
                __builder.AddAttribute(1059, "class", "rounded-[8px] border border-rose-200 bg-rose-50 px-[8px] py-[5px] font-semibold text-rose-700 disabled:opacity-50");
                __builder.AddContent(1060, "Spend 100P");
                __builder.CloseElement();
                __builder.AddMarkupContent(1061, "\n                                        ");
                __builder.OpenElement(1062, "button");
                __builder.AddAttribute(1063, "onclick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ResetPointSimulationAsync)));
                __builder.AddAttribute(1064, "disabled", _isPointBusy);
                __builder.AddAttribute(1065, "class", "rounded-[8px] border border-gray-200 bg-white px-[8px] py-[5px] font-semibold text-gray-600 disabled:opacity-50");
                __builder.AddContent(1066, "Reset");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(1067, "\n\n                        ");
                __builder.OpenElement(1068, "div");
                __builder.AddAttribute(1069, "class", "app-floating-glass-panel__surface p-[12px] rounded-[8px] shadow-sm space-y-[10px]");
                __builder.OpenElement(1070, "div");
                __builder.AddAttribute(1071, "class", "flex items-center justify-between");
                __builder.AddMarkupContent(1072, "<div><div class=\"text-[11px] font-bold text-amber-600 uppercase tracking-wider\">Pricing Policy</div>\n                                    <div class=\"text-[11px] text-gray-500\">필요한 조절값은 이 탭 안에서만 관리합니다.</div></div>\n                                ");
                __builder.OpenElement(1073, "button");
                // SavePointPolicyAsync is the step that takes the draft values below. The inputs
                // themselves only write into _pointPolicyDraft.
                __builder.AddAttribute(1074, "onclick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SavePointPolicyAsync)));
                __builder.AddAttribute(1075, "disabled", _isPointBusy);
                __builder.AddAttribute(1076, "class", "rounded-[8px] border border-amber-200 bg-amber-50 px-[10px] py-[6px] text-[12px] font-semibold text-amber-700 disabled:opacity-50");
                __builder.AddMarkupContent(1077, "\n                                    Save Policy\n                                ");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(1078, "\n\n                            ");
                __builder.OpenElement(1079, "div");
                __builder.AddAttribute(1080, "class", "grid grid-cols-3 gap-[8px] text-[11px]");
                __builder.OpenElement(1081, "label");
                __builder.AddAttribute(1082, "class", "space-y-[4px] text-gray-500");
                __builder.AddMarkupContent(1083, "<span>USD / P</span>\n                                    ");
                __builder.OpenElement(1084, "input");
                __builder.AddAttribute(1085, "type", "number");
                // min and step only guide the browser's number input and its spinner. The binder
                // below stores whatever number parses, without checking them.
                __builder.AddAttribute(1086, "min", "0.000001");
                __builder.AddAttribute(1087, "step", "0.000001");
                __builder.AddAttribute(1088, "class", "w-full rounded-[8px] border border-gray-200 bg-white px-[8px] py-[6px] text-gray-800 outline-none focus:border-amber-300");
                // Both the displayed value and the parsed input use InvariantCulture. The decimal
                // separator is therefore always a dot whatever the user's locale, and a rate such
                // as 0.000001 round-trips the same way everywhere.
                __builder.AddAttribute(1089, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(_pointPolicyDraft.UsdPerPoint, CultureInfo.InvariantCulture));
                // oninput writes to _pointPolicyDraft on every keystroke, not on blur. The binder
                // only assigns the draft field, and saving is a separate action behind Save
                // Policy.
                __builder.AddAttribute(1090, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<decimal>(this, __value => _pointPolicyDraft.UsdPerPoint = __value, _pointPolicyDraft.UsdPerPoint, CultureInfo.InvariantCulture));
                // Declares that the input event updates the value attribute. The diff then treats
                // the typed text as the current value and does not overwrite the box while the
                // user is typing.
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(1091, "\n                                ");
                __builder.OpenElement(1092, "label");
                __builder.AddAttribute(1093, "class", "space-y-[4px] text-gray-500");
                __builder.AddMarkupContent(1094, "<span>Base</span>\n                                    ");
                __builder.OpenElement(1095, "input");
                __builder.AddAttribute(1096, "type", "number");
                __builder.AddAttribute(1097, "min", "0");
                __builder.AddAttribute(1098, "class", "w-full rounded-[8px] border border-gray-200 bg-white px-[8px] py-[6px] text-gray-800 outline-none focus:border-amber-300");
                __builder.AddAttribute(1099, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(_pointPolicyDraft.BaseTextPoints, CultureInfo.InvariantCulture));
                // Integer policy fields use the int binder with the same invariant culture. Their
                // min attributes of 0 or 1 are browser hints only.
                __builder.AddAttribute(1100, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<int>(this, __value => _pointPolicyDraft.BaseTextPoints = __value, _pointPolicyDraft.BaseTextPoints, CultureInfo.InvariantCulture));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(1101, "\n                                ");
                __builder.OpenElement(1102, "label");
                __builder.AddAttribute(1103, "class", "space-y-[4px] text-gray-500");
                __builder.AddMarkupContent(1104, "<span>Input chars / P</span>\n                                    ");
                __builder.OpenElement(1105, "input");
                __builder.AddAttribute(1106, "type", "number");
                __builder.AddAttribute(1107, "min", "1");
                __builder.AddAttribute(1108, "class", "w-full rounded-[8px] border border-gray-200 bg-white px-[8px] py-[6px] text-gray-800 outline-none focus:border-amber-300");
                __builder.AddAttribute(1109, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(_pointPolicyDraft.InputCharsPerPoint, CultureInfo.InvariantCulture));
                __builder.AddAttribute(1110, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<int>(this, __value => _pointPolicyDraft.InputCharsPerPoint = __value, _pointPolicyDraft.InputCharsPerPoint, CultureInfo.InvariantCulture));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(1111, "\n                                ");
                __builder.OpenElement(1112, "label");
                __builder.AddAttribute(1113, "class", "space-y-[4px] text-gray-500");
                __builder.AddMarkupContent(1114, "<span>Output chars / P</span>\n                                    ");
                __builder.OpenElement(1115, "input");
                __builder.AddAttribute(1116, "type", "number");
                __builder.AddAttribute(1117, "min", "1");
                __builder.AddAttribute(1118, "class", "w-full rounded-[8px] border border-gray-200 bg-white px-[8px] py-[6px] text-gray-800 outline-none focus:border-amber-300");
                __builder.AddAttribute(1119, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(_pointPolicyDraft.OutputCharsPerPoint, CultureInfo.InvariantCulture));
                __builder.AddAttribute(1120, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<int>(this, __value => _pointPolicyDraft.OutputCharsPerPoint = __value, _pointPolicyDraft.OutputCharsPerPoint, CultureInfo.InvariantCulture));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(1121, "\n                                ");
                __builder.OpenElement(1122, "label");
                __builder.AddAttribute(1123, "class", "space-y-[4px] text-gray-500");
                __builder.AddMarkupContent(1124, "<span>Output estimate</span>\n                                    ");
                __builder.OpenElement(1125, "input");
                __builder.AddAttribute(1126, "type", "number");
                __builder.AddAttribute(1127, "min", "0");
                __builder.AddAttribute(1128, "class", "w-full rounded-[8px] border border-gray-200 bg-white px-[8px] py-[6px] text-gray-800 outline-none focus:border-amber-300");
                __builder.AddAttribute(1129, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(_pointPolicyDraft.DefaultEstimatedOutputChars, CultureInfo.InvariantCulture));
                __builder.AddAttribute(1130, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<int>(this, __value => _pointPolicyDraft.DefaultEstimatedOutputChars = __value, _pointPolicyDraft.DefaultEstimatedOutputChars, CultureInfo.InvariantCulture));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(1131, "\n                                ");
                __builder.OpenElement(1132, "label");
                __builder.AddAttribute(1133, "class", "space-y-[4px] text-gray-500");
                __builder.AddMarkupContent(1134, "<span>Context pack</span>\n                                    ");
                __builder.OpenElement(1135, "input");
                __builder.AddAttribute(1136, "type", "number");
                __builder.AddAttribute(1137, "min", "0");
                __builder.AddAttribute(1138, "class", "w-full rounded-[8px] border border-gray-200 bg-white px-[8px] py-[6px] text-gray-800 outline-none focus:border-amber-300");
                __builder.AddAttribute(1139, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(_pointPolicyDraft.ContextPackPoints, CultureInfo.InvariantCulture));
                __builder.AddAttribute(1140, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<int>(this, __value => _pointPolicyDraft.ContextPackPoints = __value, _pointPolicyDraft.ContextPackPoints, CultureInfo.InvariantCulture));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(1141, "\n                                ");
                __builder.OpenElement(1142, "label");
                __builder.AddAttribute(1143, "class", "space-y-[4px] text-gray-500");
                __builder.AddMarkupContent(1144, "<span>Deep x</span>\n                                    ");
                __builder.OpenElement(1145, "input");
                __builder.AddAttribute(1146, "type", "number");
                __builder.AddAttribute(1147, "min", "1");
                // The deep mode multiplier is a decimal with a 0.1 step and a minimum hint of 1,
                // so values like 1.5 can be typed and spun.
                __builder.AddAttribute(1148, "step", "0.1");
                __builder.AddAttribute(1149, "class", "w-full rounded-[8px] border border-gray-200 bg-white px-[8px] py-[6px] text-gray-800 outline-none focus:border-amber-300");
                __builder.AddAttribute(1150, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(_pointPolicyDraft.DeepModeMultiplier, CultureInfo.InvariantCulture));
                __builder.AddAttribute(1151, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<decimal>(this, __value => _pointPolicyDraft.DeepModeMultiplier = __value, _pointPolicyDraft.DeepModeMultiplier, CultureInfo.InvariantCulture));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(1152, "\n                                ");
                __builder.OpenElement(1153, "label");
                __builder.AddAttribute(1154, "class", "space-y-[4px] text-gray-500");
                __builder.AddMarkupContent(1155, "<span>Image</span>\n                                    ");
                __builder.OpenElement(1156, "input");
                __builder.AddAttribute(1157, "type", "number");
                __builder.AddAttribute(1158, "min", "0");
                __builder.AddAttribute(1159, "class", "w-full rounded-[8px] border border-gray-200 bg-white px-[8px] py-[6px] text-gray-800 outline-none focus:border-amber-300");
                __builder.AddAttribute(1160, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(_pointPolicyDraft.ImageGenerationPoints, CultureInfo.InvariantCulture));
                __builder.AddAttribute(1161, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<int>(this, __value => _pointPolicyDraft.ImageGenerationPoints = __value, _pointPolicyDraft.ImageGenerationPoints, CultureInfo.InvariantCulture));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(1162, "\n                                ");
                __builder.OpenElement(1163, "label");
                __builder.AddAttribute(1164, "class", "space-y-[4px] text-gray-500");
                __builder.AddMarkupContent(1165, "<span>Video</span>\n                                    ");
                __builder.OpenElement(1166, "input");
                __builder.AddAttribute(1167, "type", "number");
                __builder.AddAttribute(1168, "min", "0");
                __builder.AddAttribute(1169, "class", "w-full rounded-[8px] border border-gray-200 bg-white px-[8px] py-[6px] text-gray-800 outline-none focus:border-amber-300");
                __builder.AddAttribute(1170, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(_pointPolicyDraft.VideoGenerationPoints, CultureInfo.InvariantCulture));
                __builder.AddAttribute(1171, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<int>(this, __value => _pointPolicyDraft.VideoGenerationPoints = __value, _pointPolicyDraft.VideoGenerationPoints, CultureInfo.InvariantCulture));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(1172, "\n                                ");
                __builder.OpenElement(1173, "label");
                __builder.AddAttribute(1174, "class", "space-y-[4px] text-gray-500");
                __builder.AddMarkupContent(1175, "<span>Minimum</span>\n                                    ");
                __builder.OpenElement(1176, "input");
                __builder.AddAttribute(1177, "type", "number");
                __builder.AddAttribute(1178, "min", "1");
                __builder.AddAttribute(1179, "class", "w-full rounded-[8px] border border-gray-200 bg-white px-[8px] py-[6px] text-gray-800 outline-none focus:border-amber-300");
                __builder.AddAttribute(1180, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(_pointPolicyDraft.MinimumChargePoints, CultureInfo.InvariantCulture));
                // The minimum charge has a browser minimum of 1. Like the other fields, it is
                // stored as parsed.
                __builder.AddAttribute(1181, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<int>(this, __value => _pointPolicyDraft.MinimumChargePoints = __value, _pointPolicyDraft.MinimumChargePoints, CultureInfo.InvariantCulture));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(1182, "\n\n                        ");
                __builder.OpenElement(1183, "div");
                __builder.AddAttribute(1184, "class", "app-floating-glass-panel__surface p-[12px] rounded-[8px] shadow-sm space-y-[8px]");
                __builder.OpenElement(1185, "div");
                __builder.AddAttribute(1186, "class", "flex items-center justify-between gap-[8px]");
                __builder.AddMarkupContent(1187, "<div class=\"text-[11px] font-bold text-amber-600 uppercase tracking-wider\">Estimate Preview</div>\n                                ");
                __builder.OpenElement(1188, "div");
                __builder.AddAttribute(1189, "class", "flex items-center gap-[6px]");
                __builder.OpenElement(1190, "select");
                __builder.AddAttribute(1191, "class", "rounded-[8px] border border-gray-200 bg-white px-[8px] py-[5px] text-[11px] text-gray-700 outline-none focus:border-amber-300");
                // The estimate mode select reflects _pointEstimateMode. Its options come from
                // every GlobalAiInputMode member, in enum value order.
                __builder.AddAttribute(1192, "value", _pointEstimateMode);
                __builder.AddAttribute(1193, "onchange", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, ChangePointEstimateModeAsync)));
                foreach (GlobalAiInputMode mode in Enum.GetValues<GlobalAiInputMode>())
                {
                    __builder.OpenElement(1194, "option");
                    __builder.AddAttribute(1195, "value", mode);
                    __builder.AddContent(1196, mode);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(1197, "\n                                    ");
                __builder.OpenElement(1198, "button");
                __builder.AddAttribute(1199, "onclick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, RefreshPointEstimateAsync)));
                // RefreshPointEstimateAsync is gated by the same _isPointBusy flag as the wallet
                // actions, so an estimate cannot start while a point operation is running.
                __builder.AddAttribute(1200, "disabled", _isPointBusy);
                __builder.AddAttribute(1201, "class", "rounded-[8px] border border-gray-200 bg-white px-[8px] py-[5px] text-[11px] font-semibold text-gray-700 disabled:opacity-50");
                __builder.AddContent(1202, "Estimate");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(1203, "\n                            ");
                __builder.OpenElement(1204, "textarea");
                __builder.AddAttribute(1205, "rows", "2");
                __builder.AddAttribute(1206, "class", "w-full resize-none rounded-[8px] border border-gray-200 bg-white px-[10px] py-[8px] text-[12px] text-gray-700 outline-none focus:border-amber-300");
                __builder.AddAttribute(1207, "placeholder", "Prompt preview text");
                __builder.AddAttribute(1208, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(_pointEstimatePrompt, null));
                // The prompt preview binds a string with no culture, updating _pointEstimatePrompt
                // on each input. Changing the text does not refresh the estimate; that needs the
                // Estimate button.
                __builder.AddAttribute(1209, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<string>(this, __value => _pointEstimatePrompt = __value, _pointEstimatePrompt));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                // The estimate grid appears only after _pointEstimate has been set. Before the
                // first estimate, the panel shows just the controls and the textarea.
                if (_pointEstimate != null)
                {
                    __builder.OpenElement(1210, "div");
                    __builder.AddAttribute(1211, "class", "grid grid-cols-4 gap-[8px] text-[11px] text-gray-600");
                    __builder.OpenElement(1212, "div");
                    __builder.AddAttribute(1213, "class", "rounded-[8px] bg-white/70 p-[8px]");
                    __builder.AddMarkupContent(1214, "<span class=\"block text-gray-400\">Expected</span>");
                    __builder.OpenElement(1215, "strong");
                    __builder.AddContent(1216, FormatPoints(_pointEstimate.EstimatedPoints));
                    __builder.AddContent(1217, "P");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(1218, "\n                                    ");
                    __builder.OpenElement(1219, "div");
                    __builder.AddAttribute(1220, "class", "rounded-[8px] bg-white/70 p-[8px]");
                    __builder.AddMarkupContent(1221, "<span class=\"block text-gray-400\">Range</span>");
                    __builder.OpenElement(1222, "strong");
                    // The range is low, dash, high, then P. A LowPoints of 40 and HighPoints of 65
                    // read as 40-65P.
                    __builder.AddContent(1223, FormatPoints(_pointEstimate.LowPoints));
                    __builder.AddContent(1224, "-");
                    __builder.AddContent(1225, FormatPoints(_pointEstimate.HighPoints));
                    __builder.AddContent(1226, "P");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(1227, "\n                                    ");
                    __builder.OpenElement(1228, "div");
                    __builder.AddAttribute(1229, "class", "rounded-[8px] bg-white/70 p-[8px]");
                    __builder.AddMarkupContent(1230, "<span class=\"block text-gray-400\">Input</span>");
                    __builder.OpenElement(1231, "strong");
                    __builder.AddContent(1232, FormatPoints(_pointEstimate.InputPoints));
                    __builder.AddContent(1233, "P");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(1234, "\n                                    ");
                    __builder.OpenElement(1235, "div");
                    __builder.AddAttribute(1236, "class", "rounded-[8px] bg-white/70 p-[8px]");
                    __builder.AddMarkupContent(1237, "<span class=\"block text-gray-400\">Output</span>");
                    __builder.OpenElement(1238, "strong");
                    __builder.AddContent(1239, FormatPoints(_pointEstimate.OutputPoints));
                    __builder.AddContent(1240, "P");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(1241, "\n\n                        ");
                __builder.OpenElement(1242, "div");
                __builder.AddAttribute(1243, "class", "app-floating-glass-panel__surface p-[12px] rounded-[8px] shadow-sm space-y-[8px]");
                __builder.OpenElement(1244, "div");
                __builder.AddAttribute(1245, "class", "flex items-center justify-between");
                __builder.AddMarkupContent(1246, "<div class=\"text-[11px] font-bold text-amber-600 uppercase tracking-wider\">Recent Ledger</div>\n                                ");
                __builder.OpenElement(1247, "div");
                __builder.AddAttribute(1248, "class", "text-[11px] text-gray-400");
                // The header counts every ledger entry, even though the list below shows at most
                // twelve.
                __builder.AddContent(1249, _pointState.Ledger.Count);
                __builder.AddContent(1250, " entries");
                __builder.CloseElement();
                __builder.CloseElement();
                // An empty ledger shows a single placeholder instead of an empty list container.
                if (_pointState.Ledger.Count == 0)
                {
                    __builder.AddMarkupContent(1251, "<div class=\"py-[12px] text-center text-[12px] text-gray-400\">No point ledger yet.</div>");
                }
                else
                {
                    __builder.OpenElement(1252, "div");
                    __builder.AddAttribute(1253, "class", "space-y-[6px]");
                    // Only the first twelve entries in the ledger's stored order are listed. With
                    // 30 entries the header says 30 entries and twelve rows appear.
                    foreach (var entry in _pointState.Ledger.Take(12))
                    {
                        __builder.OpenElement(1254, "div");
                        __builder.AddAttribute(1255, "class", "grid grid-cols-[72px_1fr_88px] items-center gap-[8px] rounded-[8px] border border-gray-100 bg-white/65 px-[10px] py-[7px] text-[11px]");
                        __builder.OpenElement(1256, "span");
                        // Colour follows the sign of Delta. Zero counts as non-negative and shows
                        // green like a credit, and only negative values turn rose.
                        __builder.AddAttribute(1257, "class", "font-semibold " + (entry.Delta >= 0 ? "text-emerald-600" : "text-rose-600"));
                        __builder.AddContent(1258, FormatSignedPoints(entry.Delta));
                        __builder.CloseElement();
                        __builder.AddMarkupContent(1259, "\n                                            ");
                        __builder.OpenElement(1260, "span");
                        __builder.AddAttribute(1261, "class", "min-w-0 truncate text-gray-600");
                        // The full Note goes into the title tooltip, while the visible text comes
                        // from FormatLedgerReason and is truncated to one line by the truncate
                        // class.
                        __builder.AddAttribute(1262, "title", entry.Note);
                        __builder.AddContent(1263, FormatLedgerReason(entry));
                        __builder.CloseElement();
                        __builder.AddMarkupContent(1264, "\n                                            ");
                        __builder.OpenElement(1265, "span");
                        __builder.AddAttribute(1266, "class", "text-right text-gray-400");
                        // LocalDateTime converts the stored offset time to the machine's local
                        // zone before formatting. In this custom format, MM is the month and HH a
                        // 24-hour hour, and ':' is replaced by the current culture's time
                        // separator while '-' stays literal.
                        __builder.AddContent(1267, entry.CreatedAt.LocalDateTime.ToString("MM-dd HH:mm"));
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else if (IsDeveloperToolsTab)
            {
                __builder.OpenElement(1268, "div");
                // Developer Dock tab. A Korean header note says developer tools are opened only
                // from here. The tab has a button per registered tool and a detail panel for the
                // selected one.
                __builder.AddAttribute(1269, "class", "space-y-[14px] font-sans");
                __builder.OpenElement(1270, "div");
                __builder.AddAttribute(1271, "class", "app-floating-glass-panel__surface p-[12px] rounded-[8px] shadow-sm space-y-[10px]");
                __builder.AddMarkupContent(1272, "<div><div class=\"text-[11px] font-bold text-slate-600 uppercase tracking-wider\">Developer Dock</div>\n                                <div class=\"text-[11px] text-gray-500\">릴리즈용 왼쪽 툴바에서 뺀 개발 도구를 여기서만 엽니다.</div></div>");
                // With no registered tools only the placeholder shows. The detail panel below
                // still depends on GetSelectedDeveloperTool.
                if (DeveloperTools.Count == 0)
                {
                    __builder.AddMarkupContent(1273, "<div class=\"rounded-[8px] border border-dashed border-slate-200 bg-slate-50 px-[12px] py-[16px] text-[12px] text-slate-500\">\n                                    No developer tools are registered for this build.\n                                </div>");
                }
                else
                {
                    __builder.OpenElement(1274, "div");
                    __builder.AddAttribute(1275, "class", "flex flex-wrap gap-[8px]");
                    foreach (var item in DeveloperTools)
                    {
                        // The selection test ignores case. string.Equals accepts a null selected
                        // id and then matches no tool unless that tool's Id is null too.
                        var isSelected = string.Equals(_selectedDeveloperToolId, item.Id, StringComparison.OrdinalIgnoreCase);
                        __builder.OpenElement(1276, "button");
                        __builder.AddAttribute(1277, "type", "button");
                        __builder.AddAttribute(1278, "onclick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, EventCallback.Factory.Create(this,
                  () => SelectDeveloperTool(item.Id)))));
                        // The selected tool gets dark filled styling, the others light bordered
                        // styling. Only the isSelected bool decides which.
                        __builder.AddAttribute(1279, "class", "inline-flex h-11 w-11 items-center justify-center rounded-[10px] border transition-all " + (isSelected ? "border-slate-900 bg-slate-900 text-white shadow-sm" : "border-slate-200 bg-white text-slate-500 hover:border-slate-300 hover:text-slate-800"));
                        __builder.AddAttribute(1280, "title", item.Label);
                        __builder.AddAttribute(1281, "aria-label", item.Label);
                        __builder.AddAttribute(1282, "aria-pressed", isSelected);
                        __builder.OpenElement(1283, "i");
                        // The icon class comes straight from the tool, with the size class joined
                        // after a space, so IconClass must hold bare class names.
                        __builder.AddAttribute(1284, "class", item.IconClass + " text-[18px]");
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                // The selected tool is looked up once here and reused for the whole panel, so
                // every part of the panel describes the same tool. The footer looks it up again
                // separately.
                var selectedDeveloperTool = GetSelectedDeveloperTool();
                if (selectedDeveloperTool != null)
                {
                    __builder.OpenElement(1285, "div");
                    __builder.AddAttribute(1286, "class", "app-floating-glass-panel__surface p-[14px] rounded-[8px] shadow-sm space-y-[12px]");
                    __builder.OpenElement(1287, "div");
                    __builder.AddAttribute(1288, "class", "flex items-start justify-between gap-[12px]");
                    __builder.OpenElement(1289, "div");
                    __builder.AddAttribute(1290, "class", "flex items-start gap-[12px]");
                    __builder.OpenElement(1291, "div");
                    __builder.AddAttribute(1292, "class", "flex h-11 w-11 items-center justify-center rounded-[10px] bg-slate-100 text-slate-700");
                    __builder.OpenElement(1293, "i");
                    __builder.AddAttribute(1294, "class", selectedDeveloperTool.IconClass + " text-[18px]");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(1295, "\n                                        ");
                    __builder.OpenElement(1296, "div");
                    __builder.OpenElement(1297, "div");
                    __builder.AddAttribute(1298, "class", "text-[14px] font-semibold text-slate-900");
                    __builder.AddContent(1299, selectedDeveloperTool.Label);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(1300, "\n                                            ");
                    __builder.OpenElement(1301, "div");
                    __builder.AddAttribute(1302, "class", "mt-[4px] text-[12px] leading-[18px] text-slate-500");
                    __builder.AddContent(1303, selectedDeveloperTool.Description);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                    // The action button appears only when CanInvokeDeveloperTool allows it.
                    // Otherwise the panel shows description, type and target without a way to run
                    // the tool.
                    if (CanInvokeDeveloperTool(selectedDeveloperTool))
                    {
                        __builder.OpenElement(1304, "button");
                        __builder.AddAttribute(1305, "type", "button");
                        __builder.AddAttribute(1306, "onclick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, EventCallback.Factory.Create(this,
                  () => InvokeDeveloperToolAsync(selectedDeveloperTool)))));
                        // Danger tools get a solid red button. GetDeveloperToolActionLabel
                        // supplies the caption for both styles.
                        __builder.AddAttribute(1307, "class", "rounded-[9px] px-[10px] py-[7px] text-[12px] font-semibold transition " + (selectedDeveloperTool.IsDanger ? "bg-red-500 text-white hover:bg-red-600" : "border border-slate-200 bg-white text-slate-700 hover:bg-slate-50"));
                        __builder.AddContent(1308, GetDeveloperToolActionLabel(selectedDeveloperTool));
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.AddMarkupContent(1309, "\n\n                                ");
                    __builder.OpenElement(1310, "div");
                    __builder.AddAttribute(1311, "class", "grid grid-cols-2 gap-[8px] text-[11px] text-slate-600");
                    __builder.OpenElement(1312, "div");
                    __builder.AddAttribute(1313, "class", "rounded-[8px] border border-slate-100 bg-white/70 px-[10px] py-[8px]");
                    __builder.AddMarkupContent(1314, "<div class=\"text-[10px] uppercase tracking-wider text-slate-400\">Type</div>\n                                        ");
                    __builder.OpenElement(1315, "div");
                    __builder.AddAttribute(1316, "class", "mt-[4px] font-semibold text-slate-800");
                    // Type and target text come from helpers. break-all on the target lets long
                    // target strings wrap inside the two-column grid.
                    __builder.AddContent(1317, GetDeveloperToolTypeLabel(selectedDeveloperTool));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(1318, "\n                                    ");
                    __builder.OpenElement(1319, "div");
                    __builder.AddAttribute(1320, "class", "rounded-[8px] border border-slate-100 bg-white/70 px-[10px] py-[8px]");
                    __builder.AddMarkupContent(1321, "<div class=\"text-[10px] uppercase tracking-wider text-slate-400\">Target</div>\n                                        ");
                    __builder.OpenElement(1322, "div");
                    __builder.AddAttribute(1323, "class", "mt-[4px] font-semibold text-slate-800 break-all");
                    __builder.AddContent(1324, GetDeveloperToolTarget(selectedDeveloperTool));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                    // The sync-status id is tested before IsDanger, with the same case-insensitive
                    // rule. A tool with that id always gets the status indicator block and never
                    // the danger warning.
                    if (string.Equals(selectedDeveloperTool.Id, "sync-status", StringComparison.OrdinalIgnoreCase))
                    {
                        __builder.OpenElement(1325, "div");
                        __builder.AddAttribute(1326, "class", "rounded-[10px] border border-sky-100 bg-sky-50/70 px-[12px] py-[10px]");
                        __builder.OpenElement(1327, "div");
                        __builder.AddAttribute(1328, "class", "flex items-center gap-[10px]");
                        // SyncStatusIndicator is opened with no parameters, so it gathers its own
                        // state. It lives only while this tool is selected on this tab.
                        __builder.OpenComponent<SyncStatusIndicator>(1329);
                        __builder.CloseComponent();
                        __builder.AddMarkupContent(1330, "\n                                            ");
                        __builder.AddMarkupContent(1331, "<div class=\"text-[12px] leading-[18px] text-sky-800\">\n                                                Cloud / sync 상태는 릴리즈 툴바를 비우기 위해 여기로 이동했습니다.\n                                            </div>");
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    else if (selectedDeveloperTool.IsDanger)
                    {
                        // Korean warning for destructive tools: this is a development-only
                        // destructive operation, and the current board and DB state should be
                        // checked again before running it.
                        __builder.AddMarkupContent(1332, "<div class=\"rounded-[10px] border border-red-100 bg-red-50/80 px-[12px] py-[10px] text-[12px] leading-[18px] text-red-700\">\n                                        개발용 파괴 작업입니다. 실행 전에 현재 보드/DB 상태를 다시 확인하세요.\n                                    </div>");
                    }
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            else if (string.IsNullOrEmpty(_systemPrompt) && string.IsNullOrEmpty(_userPrompt))
            {
                __builder.AddMarkupContent(1333, "<div class=\"flex flex-col items-center justify-center h-[160px] text-gray-400 space-y-[8px] font-sans\"><i class=\"fa-regular fa-comment-dots text-[30px] opacity-20\"></i>\n                            <span class=\"text-[12px]\">Waiting for AI...</span></div>");
            }
            else
            {
                __builder.OpenElement(1334, "div");
                __builder.AddAttribute(1335, "class", "space-y-[8px]");
                __builder.AddMarkupContent(1336, "<div class=\"flex items-center text-[11px] font-bold text-blue-600 uppercase tracking-wider font-sans\"><span class=\"bg-blue-50 px-[8px] py-[2px] rounded-[4px] border border-blue-100\">System / RAG</span></div>\n                            ");
                __builder.OpenElement(1337, "div");
                __builder.AddAttribute(1338, "class", "app-floating-glass-panel__surface p-[12px] rounded-[8px] text-gray-600 shadow-sm");
                __builder.AddAttribute(1339, "style", PromptTextStyle);
                // Prompts go in as text nodes through AddContent, so any markup inside them is
                // shown literally and never interpreted.
                __builder.AddContent(1340, _systemPrompt);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.OpenElement(1341, "div");
                __builder.AddAttribute(1342, "class", "space-y-[8px]");
                __builder.AddMarkupContent(1343, "<div class=\"flex items-center text-[11px] font-bold text-emerald-600 uppercase tracking-wider font-sans\"><span class=\"bg-emerald-50 px-[8px] py-[2px] rounded-[4px] border border-emerald-100\">User Message</span></div>\n                            ");
                __builder.OpenElement(1344, "div");
                __builder.AddAttribute(1345, "class", "app-floating-glass-panel__surface p-[12px] rounded-[8px] text-gray-800 shadow-sm");
                __builder.AddAttribute(1346, "style", PromptTextStyle);
                // The user message block uses the same PromptTextStyle as the system block,
                // differing only in text colour.
                __builder.AddContent(1347, _userPrompt);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(1348, "\n\n            ");
            __builder.OpenElement(1349, "div");
            // The footer has a fixed 40 px height and does not shrink. Its left and right spans
            // each re-test the tab flags independently of the body.
            __builder.AddAttribute(1350, "class", "app-floating-glass-panel__footer h-[40px] flex items-center justify-between px-[20px] border-t border-gray-100 rounded-b-[12px] text-[10px] text-gray-400 shrink-0 select-none font-sans");
            __builder.OpenElement(1351, "span");
            __builder.AddAttribute(1352, "class", "flex items-center gap-[4px]");
            // The left span tests IsPromptDebugTab first and ends with a plain else. The Render
            // Debug label therefore shows for the render tab and for any state where none of the
            // five tested flags is true.
            if (IsPromptDebugTab)
            {
                __builder.AddMarkupContent(1353, "<i class=\"fa-regular fa-clock\"></i>\n                        ");
                __builder.OpenElement(1354, "span");
                // _lastUpdated is written as given, with no formatting, so its text form is
                // decided wherever it is assigned.
                __builder.AddContent(1355, _lastUpdated);
                __builder.CloseElement();
            }
            else if (IsPerformanceDebugTab)
            {
                __builder.AddMarkupContent(1356, "<i class=\"fa-solid fa-chart-simple\"></i>\n                        ");
                __builder.AddMarkupContent(1357, "<span>Frame Perf</span>");
            }
            else if (IsOverlayDebugTab)
            {
                __builder.AddMarkupContent(1358, "<i class=\"fa-regular fa-clone\"></i>\n                        ");
                __builder.AddMarkupContent(1359, "<span>Overlay Debug</span>");
            }
            else if (IsPointsTab)
            {
                __builder.AddMarkupContent(1360, "<i class=\"fa-solid fa-coins\"></i>\n                        ");
                __builder.AddMarkupContent(1361, "<span>Point Runtime</span>");
            }
            else if (IsDeveloperToolsTab)
            {
                __builder.AddMarkupContent(1362, "<i class=\"fa-solid fa-screwdriver-wrench\"></i>\n                        ");
                __builder.AddMarkupContent(1363, "<span>Developer Dock</span>");
            }
            else
            {
                __builder.AddMarkupContent(1364, "<i class=\"fa-solid fa-gauge-high\"></i>\n                        ");
                __builder.AddMarkupContent(1365, "<span>Render Debug</span>");
            }
            __builder.CloseElement();
            if (IsPromptDebugTab)
            {
                __builder.OpenElement(1366, "span");
                __builder.AddContent(1367, "Length: ");
                // Sum of both prompt lengths in UTF-16 code units, with null counting as 0. A
                // 1200-char system prompt and a 300-char user message read as Length: 1500 chars.
                __builder.AddContent(1368, (_systemPrompt?.Length ?? 0) + (_userPrompt?.Length ?? 0));
                __builder.AddContent(1369, " chars");
                __builder.CloseElement();
            }
            else if (IsPerformanceDebugTab)
            {
                __builder.OpenElement(1370, "span");
                __builder.AddContent(1371, "Frame: ");
                // The performance footer repeats the last frame duration and FPS through the same
                // FormatMetric calls as the summary cards, so both places agree.
                __builder.AddContent(1372, FormatMetric(_renderDebugMetrics.LastFrameDurationMs, "ms"));
                __builder.AddContent(1373, " / FPS: ");
                __builder.AddContent(1374, FormatMetric(_renderDebugMetrics.Fps, ""));
                __builder.CloseElement();
            }
            else if (IsOverlayDebugTab)
            {
                __builder.OpenElement(1375, "span");
                __builder.AddContent(1376, "Node: ");
                // The overlay footer shows the node id with its dash fallback and the HTML match
                // state only, not the text match state.
                __builder.AddContent(1377, FormatTextOrDash(_overlayDebugSnapshot.NodeId));
                __builder.AddContent(1378, " / Match: ");
                __builder.AddContent(1379, FormatBoolState(_overlayDebugSnapshot.HtmlMatches));
                __builder.CloseElement();
            }
            else if (IsPointsTab)
            {
                __builder.OpenElement(1380, "span");
                __builder.AddContent(1381, "Balance: ");
                // The points footer shows the stored balance and billing mode from _pointState,
                // not any draft values.
                __builder.AddContent(1382, FormatPoints(_pointState.Wallet.Balance));
                __builder.AddContent(1383, "P / Mode: ");
                __builder.AddContent(1384, _pointState.BillingMode);
                __builder.CloseElement();
            }
            else if (IsDeveloperToolsTab)
            {
                __builder.OpenElement(1385, "span");
                // Falls back to the literal Developer Dock when no tool is selected or the
                // selected id matches no registered tool.
                __builder.AddContent(1386, GetSelectedDeveloperTool()?.Label ?? "Developer Dock");
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(1387, "span");
                __builder.AddContent(1388, "Visible: ");
                // The final else covers the render tab and any unmatched tab state, showing the
                // visible node count and FPS.
                __builder.AddContent(1389, _renderDebugMetrics.VisibleNodes);
                __builder.AddContent(1390, " / FPS: ");
                __builder.AddContent(1391, FormatMetric(_renderDebugMetrics.Fps, ""));
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }
}
