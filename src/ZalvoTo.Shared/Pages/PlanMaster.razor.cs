/*
 * Hosts the PlanAgent page, which renders three panels: a change feed polled over HTTP from a
 * local bridge, an execution-memory panel built from notes held by PlanMasterStateService, and an
 * agent panel that starts, approves, stops and resets runs of the shared AgentService. Node models
 * in the state service are mirrored onto a JavaScript canvas. OnAfterRenderAsync adds, updates and
 * removes canvas nodes after each render, while the canvas calls back through a
 * DotNetObjectReference to select, delete and move nodes. Agent events, state-service changes and
 * poll results arrive outside the render flow, so they are passed through InvokeAsync before
 * fields change and a re-render is requested. Navigating away or disposing cancels polling and
 * hides the canvas, and disposal also detaches every event handler the page attached.
 */
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Pages.Shared;
using ZalvoTo.Shared.Services;
using ZalvoTo.Shared.System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.JSInterop;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace ZalvoTo.Shared.Pages
{
    /// <summary>
    /// PlanMaster 페이지 - Agent 통합
    /// </summary>
    [Route("/planmaster")]
    [Route("/planagent")]
    public class PlanMaster : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// FleetService supplies agent names for the memory groups. StateService owns the canvas
        /// nodes and execution notes. MindMapStateService is the board the agent reads when board
        /// context is switched on.
        /// </summary>
        [Inject] private AgentFleetService FleetService { get; set; } = null!;
        [Inject] private NavigationManager NavManager { get; set; } = null!;
        [Inject] private IBridgeService BridgeService { get; set; } = null!;
        [Inject] private IConfiguration Configuration { get; set; } = null!;
        /// <summary>
        /// Used only by the bridge polling loop, which sends one authenticated GET per poll.
        /// </summary>
        [Inject] private HttpClient HttpClient { get; set; } = null!;
        /// <summary>
        /// AgentService and BridgePageAuthentication are resolved through GetService, so a missing
        /// registration gives null rather than an exception. Both callers handle that null: one
        /// logs an error, the other shows an unavailable status.
        /// </summary>
        [Inject] private IServiceProvider ServiceProvider { get; set; } = null!;
        [Inject] private MindMapStateService MindMapStateService { get; set; } = null!;
        [Inject] private PlanMasterStateService StateService { get; set; } = null!;
        /// <summary>
        /// Every interop call in this class targets a function under the planAgent object on the
        /// JavaScript side.
        /// </summary>
        [Inject] private IJSRuntime JS { get; set; } = null!;

        /// <summary>
        /// Created in OnInitialized and handed to planAgent.init on the first render, so the canvas
        /// can call the JSInvokable methods below. In DisposeAsync its non-null value gates the
        /// hide call, and it is disposed last.
        /// </summary>
        private DotNetObjectReference<PlanMaster>? dotNetHelper;
        /// <summary>
        /// Ids of nodes already sent to the canvas with addNode. OnAfterRenderAsync diffs the state
        /// service's nodes against this list to decide what to add and what to remove.
        /// </summary>
        private List<Guid> renderedNodeIds = new List<Guid>();
        /// <summary>
        /// The Response text last pushed to the canvas for each rendered node. An ordinal
        /// comparison against it means updateNodeContent is only sent when the text really changed.
        /// </summary>
        private readonly Dictionary<Guid, string> lastRenderedResponseById = new();
        /// <summary>
        /// Run options bound to the goal-form checkboxes. StartAgent reads them once, when a run
        /// begins, so toggling them mid-run has no effect on that run.
        /// </summary>
        private bool useMindMapBoardAsContext = true;
        private bool generatePlanBeforeRun = true;
        private bool preserveCanvasMemory = true;
        /// <summary>
        /// Chooses between the memory panel and the small Memory button. The two are styled as
        /// complements, so exactly one of them is visible.
        /// </summary>
        private bool showExecutionMemoryPanel = true;
        /// <summary>
        /// Holds one of ExecutionKindFilters, where "all" means no kind filter. A blank search text
        /// means the plain snapshot is used instead of a search.
        /// </summary>
        private string executionKindFilter = "all";
        private string executionSearchText = "";

        // Agent state
        private bool showAgentPanel = false;
        /// <summary>
        /// Together these choose the agent panel's view. With neither running nor completed the
        /// goal form shows; otherwise the status view shows.
        /// </summary>
        private bool isAgentRunning = false;
        private bool waitingForApproval = false;
        private bool agentCompleted = false;
        private string agentGoal = "";
        private string currentAgentState = "Idle";
        private int currentIteration = 0;
        /// <summary>
        /// Passed as the iteration cap to StartAgentAsync and shown as the denominator of the
        /// iteration counter. Nothing in this class changes it.
        /// </summary>
        private int maxIterations = 10;
        /// <summary>
        /// Filled by OnApprovalRequired and shown only while waitingForApproval is true. ResetAgent
        /// does not clear them, but they are overwritten before they are shown again.
        /// </summary>
        private string pendingToolName = "";
        private string pendingThought = "";
        private string pendingToolArgs = "";
        private string agentResult = "";
        /// <summary>
        /// The canvas Y of the step-1 node for the current run. Later steps are placed at smaller Y
        /// values above it, see AddAgentStepNodeAsync.
        /// </summary>
        private double currentAgentStepBaseY = 0;

        // Agent service
        private AgentService? agentService;
        /// <summary>
        /// Shared logger instance; LOG_CAT tags every warning and error this page writes.
        /// </summary>
        private readonly LogService _log = LogService.Instance;
        private const string LOG_CAT = "UI";
        /// <summary>
        /// Both are created once in StartBridgeFeedPolling. The token source is cancelled on
        /// navigation away and on disposal, and DisposeAsync waits briefly for the task.
        /// </summary>
        private CancellationTokenSource? _bridgeFeedPollingCts;
        private Task? _bridgeFeedPollingTask;
        /// <summary>
        /// Every read and write of _bridgeFeedItems goes through this lock. The polling loop
        /// replaces the list's contents and each render copies it.
        /// </summary>
        private readonly object _bridgeFeedLock = new();
        private readonly List<ProjectChangeFeedItem> _bridgeFeedItems = new();
        /// <summary>
        /// Shown in the feed header. It stays on the initial text until the loop reports success, a
        /// retry, an authentication failure or that the bridge is unavailable.
        /// </summary>
        private string bridgeFeedStatus = "Connecting...";

        /// <summary>
        /// The order here is the chip order in the toolbar. GetExecutionMemoryCounts also seeds
        /// each of these keys with zero, so every chip always has a count.
        /// </summary>
        private static readonly string[] ExecutionKindFilters =
        {
            "all",
            "artifact",
            "reflection",
            "next_action",
            "blocker",
            "evidence",
            "decision"
        };

        /// <summary>
        /// A fixed full-screen container whose id is passed to planAgent.init. It starts with
        /// display none, so showing it is left to the JavaScript side.
        /// </summary>
        private const string ViewportMarkup =
            "\n\n<div id=\"plan-master-viewport\" class=\"w-full h-full\" style=\"position: fixed; top:0; left:0; width: 100%; height: 100vh; overflow: hidden; background-color: #f0f2f5; display: none;\"></div>";

        /// <summary>
        /// Emitted as raw markup at the end of every render. Below 900px the media query stacks the
        /// feed, memory and agent panels vertically with fixed top offsets instead of placing them
        /// side by side.
        /// </summary>
        private const string PlanMasterStyles = """
        <style>
            :root {
                --app-sidebar-width: 56px;
                --app-sidebar-gap: 14px;
                --app-left-safe-offset: calc(var(--app-sidebar-width) + var(--app-sidebar-gap));
                --app-panel-edge-gap: 24px;
            }

            .bridge-feed-panel {
                position: fixed;
                top: var(--app-panel-edge-gap);
                left: var(--app-left-safe-offset);
                width: 340px;
                max-height: calc(100vh - 120px);
                overflow-y: auto;
                z-index: 995;
                background: rgba(255, 255, 255, 0.95);
                border: 1px solid rgba(0, 0, 0, 0.1);
                border-radius: 12px;
                box-shadow: 0 8px 24px rgba(0, 0, 0, 0.12);
                backdrop-filter: blur(8px);
                padding: 12px;
                color: #374151;
                font-family: 'Segoe UI', sans-serif;
            }

            .bridge-feed-header {
                display: flex;
                justify-content: space-between;
                align-items: center;
                margin-bottom: 10px;
                font-size: 12px;
                font-weight: 700;
                text-transform: uppercase;
                letter-spacing: 0.03em;
            }

            .bridge-feed-status {
                font-size: 11px;
                text-transform: none;
                color: #4b5563;
            }

            .bridge-feed-empty {
                font-size: 12px;
                color: #6b7280;
            }

            .bridge-feed-item {
                border: 1px solid #e5e7eb;
                border-radius: 8px;
                padding: 8px;
                margin-bottom: 8px;
                background: rgba(255, 255, 255, 0.97);
            }

            .bridge-feed-top {
                display: flex;
                justify-content: space-between;
                align-items: center;
                margin-bottom: 4px;
            }

            .bridge-feed-type {
                font-size: 10px;
                font-weight: 700;
                text-transform: uppercase;
                color: #1d4ed8;
            }

            .bridge-feed-time {
                font-size: 11px;
                color: #6b7280;
            }

            .bridge-feed-message {
                font-size: 12px;
                color: #1f2937;
                word-break: break-word;
            }

            .execution-memory-panel {
                position: fixed;
                top: 300px;
                left: var(--app-left-safe-offset);
                width: 340px;
                max-height: calc(100vh - 336px);
                overflow-y: auto;
                z-index: 995;
                background: rgba(255, 255, 255, 0.96);
                border: 1px solid rgba(0, 0, 0, 0.1);
                border-radius: 12px;
                box-shadow: 0 8px 24px rgba(0, 0, 0, 0.12);
                backdrop-filter: blur(8px);
                padding: 12px;
                color: #374151;
                font-family: 'Segoe UI', sans-serif;
            }

            .execution-memory-header {
                display: flex;
                justify-content: space-between;
                align-items: center;
                margin-bottom: 10px;
                font-size: 12px;
                font-weight: 700;
                text-transform: uppercase;
                letter-spacing: 0.03em;
            }

            .execution-memory-header-actions {
                display: flex;
                align-items: center;
                gap: 8px;
            }

            .execution-memory-status {
                font-size: 11px;
                text-transform: none;
                color: #4b5563;
            }

            .execution-memory-toggle {
                background: none;
                border: none;
                color: #6b7280;
                font-size: 18px;
                cursor: pointer;
            }

            .execution-memory-toolbar {
                display: flex;
                flex-wrap: wrap;
                gap: 6px;
                margin-bottom: 10px;
            }

            .execution-kind-chip {
                display: inline-flex;
                align-items: center;
                gap: 6px;
                padding: 6px 10px;
                border-radius: 999px;
                border: 1px solid rgba(0, 0, 0, 0.08);
                background: rgba(255, 255, 255, 0.88);
                color: #4b5563;
                font-size: 11px;
                cursor: pointer;
            }

            .execution-kind-chip.selected {
                background: #111827;
                color: white;
                border-color: #111827;
            }

            .execution-kind-count {
                display: inline-flex;
                align-items: center;
                justify-content: center;
                min-width: 18px;
                height: 18px;
                border-radius: 999px;
                background: rgba(0, 0, 0, 0.07);
                font-size: 10px;
                padding: 0 4px;
            }

            .execution-kind-chip.selected .execution-kind-count {
                background: rgba(255, 255, 255, 0.18);
            }

            .execution-memory-search {
                width: 100%;
                margin-bottom: 10px;
                padding: 9px 11px;
                border-radius: 8px;
                border: 1px solid rgba(0, 0, 0, 0.1);
                background: rgba(255, 255, 255, 0.92);
                color: #1f2937;
                font-size: 12px;
            }

            .execution-memory-empty {
                font-size: 12px;
                color: #6b7280;
            }

            .execution-note-item {
                border: 1px solid #e5e7eb;
                border-radius: 10px;
                padding: 10px;
                margin-bottom: 8px;
                background: rgba(255, 255, 255, 0.97);
            }

            .execution-agent-group {
                margin-bottom: 14px;
                padding-bottom: 6px;
                border-bottom: 1px dashed rgba(0, 0, 0, 0.08);
            }

            .execution-agent-group:last-child {
                border-bottom: none;
                margin-bottom: 0;
                padding-bottom: 0;
            }

            .execution-agent-header {
                display: flex;
                justify-content: space-between;
                gap: 12px;
                margin-bottom: 8px;
            }

            .execution-agent-name {
                font-size: 12px;
                font-weight: 700;
                color: #111827;
            }

            .execution-agent-summary {
                margin-top: 2px;
                font-size: 11px;
                color: #4b5563;
                line-height: 1.35;
            }

            .execution-agent-stats {
                display: flex;
                flex-direction: column;
                align-items: flex-end;
                gap: 2px;
                font-size: 10px;
                color: #6b7280;
                white-space: nowrap;
            }

            .execution-note-item.kind-blocker {
                border-color: rgba(239, 68, 68, 0.35);
                background: rgba(254, 242, 242, 0.92);
            }

            .execution-note-item.kind-reflection {
                border-color: rgba(59, 130, 246, 0.22);
                background: rgba(239, 246, 255, 0.92);
            }

            .execution-note-item.kind-next-action {
                border-color: rgba(16, 185, 129, 0.24);
                background: rgba(236, 253, 245, 0.94);
            }

            .execution-note-top {
                display: flex;
                justify-content: space-between;
                align-items: center;
                margin-bottom: 4px;
            }

            .execution-note-kind {
                font-size: 10px;
                font-weight: 700;
                text-transform: uppercase;
                letter-spacing: 0.04em;
                color: #1d4ed8;
            }

            .execution-note-time {
                font-size: 11px;
                color: #6b7280;
            }

            .execution-note-title {
                font-size: 13px;
                font-weight: 600;
                color: #111827;
                margin-bottom: 4px;
                word-break: break-word;
            }

            .execution-note-metrics {
                font-size: 11px;
                color: #4b5563;
                margin-bottom: 6px;
            }

            .execution-note-body {
                font-size: 12px;
                color: #1f2937;
                line-height: 1.45;
                white-space: pre-wrap;
                word-break: break-word;
            }

            .execution-memory-fab {
                position: fixed;
                left: var(--app-left-safe-offset);
                bottom: 24px;
                z-index: 996;
                padding: 10px 14px;
                border-radius: 999px;
                border: 1px solid rgba(0, 0, 0, 0.1);
                background: rgba(255, 255, 255, 0.96);
                box-shadow: 0 6px 18px rgba(0, 0, 0, 0.12);
                color: #111827;
                font-size: 12px;
                font-weight: 700;
                cursor: pointer;
            }

            .agent-control-panel {
                position: fixed;
                top: var(--app-panel-edge-gap);
                right: var(--app-panel-edge-gap);
                bottom: var(--app-panel-edge-gap);
                width: 360px;
                max-height: calc(100vh - var(--app-panel-edge-gap) - var(--app-panel-edge-gap));
                overflow-y: auto;
                background: rgba(255, 255, 255, 0.98);
                border: 1px solid rgba(0, 0, 0, 0.1);
                border-radius: 12px;
                box-shadow: 0 8px 32px rgba(0, 0, 0, 0.15);
                backdrop-filter: blur(10px);
                z-index: 1000;
                font-family: 'Segoe UI', sans-serif;
                color: #333;
            }

            .agent-panel-header {
                display: flex;
                justify-content: space-between;
                align-items: center;
                padding: 12px 16px;
                border-bottom: 1px solid rgba(0, 0, 0, 0.08);
                font-weight: 600;
                font-size: 16px;
                color: #333;
            }

            .panel-close-btn {
                background: none;
                border: none;
                color: #999;
                font-size: 20px;
                cursor: pointer;
            }
            .panel-close-btn:hover { color: #333; }

            .agent-goal-input {
                padding: 16px;
            }

            .agent-goal-input textarea {
                width: 100%;
                background: rgba(0, 0, 0, 0.03);
                border: 1px solid rgba(0, 0, 0, 0.1);
                border-radius: 8px;
                color: #333;
                padding: 12px;
                font-size: 14px;
                resize: none;
                margin-bottom: 12px;
            }
            .agent-goal-input textarea::placeholder {
                color: #999;
            }

            .agent-start-btn {
                width: 100%;
                padding: 12px;
                background: #1f2937;
                border: none;
                border-radius: 8px;
                color: white;
                font-size: 16px;
                font-weight: 600;
                cursor: pointer;
                transition: transform 0.2s, background 0.2s;
                box-shadow: 0 2px 8px rgba(0, 0, 0, 0.15);
            }
            .agent-start-btn:hover:not(:disabled) { 
                transform: scale(1.02); 
                background: #374151;
            }
            .agent-start-btn:disabled { opacity: 0.5; cursor: not-allowed; }

            .agent-status {
                padding: 16px;
            }

            .status-header {
                display: flex;
                justify-content: space-between;
                margin-bottom: 12px;
            }

            .status-label {
                padding: 4px 12px;
                background: rgba(59, 130, 246, 0.15);
                border-radius: 12px;
                font-size: 12px;
                color: #3B82F6;
            }

            .iteration-count {
                color: #888;
                font-size: 12px;
            }

            .agent-goal-display {
                background: rgba(0, 0, 0, 0.03);
                padding: 12px;
                border-radius: 8px;
                font-size: 13px;
                margin-bottom: 16px;
                color: #555;
            }

            .approval-section {
                background: rgba(239, 68, 68, 0.08);
                border: 1px solid rgba(239, 68, 68, 0.2);
                border-radius: 8px;
                padding: 12px;
                margin-bottom: 12px;
            }

            .approval-action, .approval-thought {
                font-size: 13px;
                margin-bottom: 8px;
                color: #444;
            }
            .approval-thought pre {
                color: #555;
            }

            .approval-buttons {
                display: flex;
                gap: 8px;
                margin-top: 12px;
            }

            .approve-btn, .reject-btn {
                flex: 1;
                padding: 10px;
                border: none;
                border-radius: 6px;
                font-size: 14px;
                cursor: pointer;
                transition: transform 0.2s;
            }
            .approve-btn { 
                background: #1f2937; 
                color: white; 
            }
            .reject-btn { 
                background: rgba(0, 0, 0, 0.05); 
                border: 1px solid rgba(0, 0, 0, 0.15); 
                color: #555; 
            }
            .approve-btn:hover { 
                transform: scale(1.02); 
                background: #374151;
            }
            .reject-btn:hover { 
                transform: scale(1.02); 
                background: rgba(0, 0, 0, 0.08);
            }

            .agent-result {
                background: rgba(76, 175, 80, 0.08);
                border: 1px solid rgba(76, 175, 80, 0.2);
                border-radius: 8px;
                padding: 12px;
            }

            .result-content {
                margin: 8px 0;
                font-size: 13px;
                max-height: 150px;
                overflow-y: auto;
                color: #444;
            }

            .new-agent-btn {
                width: 100%;
                padding: 10px;
                background: rgba(0, 0, 0, 0.05);
                border: 1px solid rgba(0, 0, 0, 0.1);
                border-radius: 6px;
                color: #555;
                cursor: pointer;
                margin-top: 8px;
            }
            .new-agent-btn:hover {
                background: rgba(0, 0, 0, 0.08);
            }

            .agent-toggle-btn {
                position: fixed;
                top: var(--app-panel-edge-gap);
                right: var(--app-panel-edge-gap);
                width: 48px;
                height: 48px;
                background: rgba(255, 255, 255, 0.95);
                border: 1px solid rgba(0, 0, 0, 0.1);
                border-radius: 50%;
                font-size: 24px;
                cursor: pointer;
                z-index: 999;
                transition: transform 0.2s, box-shadow 0.2s;
                box-shadow: 0 4px 12px rgba(0, 0, 0, 0.1);
            }
            .agent-toggle-btn:hover { 
                transform: scale(1.1); 
                box-shadow: 0 6px 20px rgba(0, 0, 0, 0.15);
            }

            @media (max-width: 900px) {
                .bridge-feed-panel {
                    top: 70px;
                    left: var(--app-left-safe-offset);
                    right: 12px;
                    width: auto;
                    max-height: 220px;
                }

                .execution-memory-panel {
                    top: 308px;
                    left: var(--app-left-safe-offset);
                    right: 12px;
                    width: auto;
                    max-height: 240px;
                }

                .agent-control-panel {
                    left: var(--app-left-safe-offset);
                    right: 12px;
                    width: auto;
                    top: 566px;
                    bottom: 20px;
                    max-height: none;
                }

                .agent-toggle-btn {
                    top: 20px;
                    right: 12px;
                }

                .execution-memory-fab {
                    left: var(--app-left-safe-offset);
                    bottom: 16px;
                }
            }
        </style>
        """;

        /// <summary>
        /// Shape of the /project/change-feed JSON. It is read with ReadFromJsonAsync, whose web
        /// defaults match property names case-insensitively. A null payload is treated as an empty
        /// list.
        /// </summary>
        private sealed class ProjectChangeFeedResponse
        {
            public List<ProjectChangeFeedItem> Items { get; set; } = new();
        }

        /// <summary>
        /// Every text field is nullable. The feed renders Message, falling back to Path and then to
        /// a fixed placeholder, and formats Timestamp for display. SymbolCount is not read anywhere
        /// in this class.
        /// </summary>
        private sealed class ProjectChangeFeedItem
        {
            public string? Timestamp { get; set; }
            public string? Path { get; set; }
            public string? ChangeType { get; set; }
            public string? Message { get; set; }
            public int SymbolCount { get; set; }
        }

        /// <summary>
        /// One group per agent id, rebuilt on every render from the filtered note snapshot.
        /// AgentName defaults to Unassigned, and Notes is ordered newest first by
        /// GetExecutionMemoryGroups.
        /// </summary>
        private sealed class ExecutionMemoryGroup
        {
            public string AgentId { get; set; } = "";
            public string AgentName { get; set; } = "Unassigned";
            public string? LatestReflection { get; set; }
            public string Metrics { get; set; } = "";
            public List<NodeModel> Notes { get; set; } = new();
        }

        /// <summary>
        /// The render tree is written by hand. Sequence numbers are fixed per call site so the diff
        /// can match frames between renders. Each helper keeps its own range (4 to 27 for the feed,
        /// 29 to 104 for memory, 112 to 231 for the agent panel), so the order stays increasing
        /// across calls. Loops reuse the same numbers on each iteration, as generated Razor code
        /// does.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "PlanAgent")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, ViewportMarkup);

            // All three snapshots are taken once, before any markup is built. The feed copy is
            // taken under the lock, so a concurrent poll update cannot change the list while it is
            // being enumerated.
            var feedItems = GetBridgeFeedSnapshot();
            var memoryGroups = GetExecutionMemoryGroups();
            var kindCounts = GetExecutionMemoryCounts();

            BuildBridgeFeedPanel(builder, feedItems);
            builder.AddMarkupContent(28, "\n\n");
            BuildExecutionMemoryPanel(builder, memoryGroups, kindCounts);
            builder.AddMarkupContent(105, "\n\n");

            // 실행 메모리 패널을 다시 여는 버튼
            builder.OpenElement(106, "button");
            builder.AddAttribute(107, "class", "execution-memory-fab");
            // Visible only while the memory panel is hidden. Clicking it sets the flag, and the
            // event callback re-renders the component automatically.
            builder.AddAttribute(108, "style", showExecutionMemoryPanel ? "display: none;" : "");
            builder.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showExecutionMemoryPanel = true; }));
            builder.AddMarkupContent(110, "\n    Memory\n");
            builder.CloseElement();
            builder.AddMarkupContent(111, "\n\n\n");

            BuildAgentPanel(builder);
            builder.AddMarkupContent(232, "\n\n\n");

            builder.OpenElement(233, "button");
            builder.AddAttribute(234, "class", "agent-toggle-btn");
            // Flips the agent panel; the × button in the panel header sets the same flag to false.
            builder.AddAttribute(235, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showAgentPanel = !showAgentPanel; }));
            builder.AddMarkupContent(236, "\n    🤖\n");
            builder.CloseElement();
            builder.AddMarkupContent(237, "\n\n");

            // 숨겨진 노드 컴포넌트 (JS 캔버스용)
            builder.OpenElement(238, "div");
            builder.AddAttribute(239, "style", "display: none;");
            // One hidden MapNode per state node. The id suffix is the Guid in its default "D"
            // format, which is the same format passed as node ids to planAgent calls.
            foreach (var node in StateService.AllNodes)
            {
                builder.OpenElement(240, "div");
                builder.AddAttribute(241, "id", "node-" + node.Id.ToString());
                builder.OpenComponent<MapNode>(242);
                builder.AddComponentParameter(243, "Node", node);
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.AddMarkupContent(244, "<div></div>");
            builder.CloseElement();
            builder.AddMarkupContent(245, "\n\n");
            // Styles go last, so they are added after the elements they apply to on every render.
            builder.AddMarkupContent(246, PlanMasterStyles);
        }

        /// <summary>
        /// Receives a copy of the feed items, so the loop is unaffected if the polling loop
        /// replaces the shared list meanwhile.
        /// </summary>
        private void BuildBridgeFeedPanel(RenderTreeBuilder builder, List<ProjectChangeFeedItem> feedItems)
        {
            builder.OpenElement(4, "section");
            builder.AddAttribute(5, "class", "bridge-feed-panel");

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "bridge-feed-header");
            builder.AddMarkupContent(8, "<span>Bridge Feed (HTTP)</span>\n        ");
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "bridge-feed-status");
            builder.AddContent(11, bridgeFeedStatus);
            builder.CloseElement();
            builder.CloseElement();

            // An empty list gives a single placeholder line; the placeholder is shown both before
            // the first poll and when the bridge returns no items.
            if (feedItems.Count == 0)
            {
                builder.AddMarkupContent(12, "<div class=\"bridge-feed-empty\">No change feed items yet.</div>");
            }
            else
            {
                foreach (var item in feedItems)
                {
                    builder.OpenElement(13, "article");
                    builder.AddAttribute(14, "class", "bridge-feed-item");

                    builder.OpenElement(15, "div");
                    builder.AddAttribute(16, "class", "bridge-feed-top");
                    builder.OpenElement(17, "span");
                    builder.AddAttribute(18, "class", "bridge-feed-type");
                    builder.AddContent(19, item.ChangeType);
                    builder.CloseElement();
                    builder.AddMarkupContent(20, "\n                    ");
                    builder.OpenElement(21, "span");
                    builder.AddAttribute(22, "class", "bridge-feed-time");
                    // The raw timestamp is reformatted as local HH:mm:ss when it parses; otherwise
                    // it is shown unchanged.
                    builder.AddContent(23, FormatBridgeFeedTime(item.Timestamp));
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.AddMarkupContent(24, "\n                ");
                    builder.OpenElement(25, "div");
                    builder.AddAttribute(26, "class", "bridge-feed-message");
                    // Fallback chain: the message, then the path, then a fixed placeholder when
                    // both are null.
                    builder.AddContent(27, item.Message ?? item.Path ?? "(no details)");
                    builder.CloseElement();

                    builder.CloseElement();
                }
            }

            builder.CloseElement();
        }

        /// <summary>
        /// The groups are already filtered by kind and search text. The chip counts come from a
        /// separate, unfiltered snapshot of up to 256 notes, so a chip can show more notes than the
        /// list holds, since the list is capped at 64.
        /// </summary>
        private void BuildExecutionMemoryPanel(RenderTreeBuilder builder, List<ExecutionMemoryGroup> memoryGroups, Dictionary<string, int> kindCounts)
        {
            builder.OpenElement(29, "section");
            builder.AddAttribute(30, "class", "execution-memory-panel");
            // The panel is hidden with a style rather than left out of the tree, so the toolbar
            // and search input remain rendered while closed.
            builder.AddAttribute(31, "style", showExecutionMemoryPanel ? "" : "display: none;");

            // 헤더
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "execution-memory-header");
            builder.AddMarkupContent(34, "<span>Execution Memory</span>\n        ");
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "execution-memory-header-actions");
            builder.OpenElement(37, "span");
            builder.AddAttribute(38, "class", "execution-memory-status");
            // The header total is the number of notes after the filter and search are applied,
            // summed over all groups, so it never exceeds the 64-note cap.
            builder.AddContent(39, memoryGroups.Sum(group => group.Notes.Count));
            builder.AddContent(40, " notes");
            builder.CloseElement();
            builder.AddMarkupContent(41, "\n            ");
            builder.OpenElement(42, "button");
            builder.AddAttribute(43, "class", "execution-memory-toggle");
            builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showExecutionMemoryPanel = false; }));
            builder.AddMarkupContent(45, "×");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(46, "\n\n    ");

            // 종류 필터
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "execution-memory-toolbar");
            foreach (var filter in ExecutionKindFilters)
            {
                // Falls back to zero for a filter missing from the dictionary.
                // GetExecutionMemoryCounts seeds every filter, so the fallback only matters for
                // some other dictionary.
                var count = kindCounts.TryGetValue(filter, out var filterCount) ? filterCount : 0;
                builder.OpenElement(49, "button");
                builder.AddAttribute(50, "class", "execution-kind-chip " + (executionKindFilter == filter ? "selected" : ""));
                // The lambda captures the foreach variable, so each chip sets its own filter. The
                // event callback then re-renders, and that render rebuilds the groups with the new
                // filter.
                builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { executionKindFilter = filter; }));
                builder.OpenElement(52, "span");
                builder.AddContent(53, GetExecutionKindLabel(filter));
                builder.CloseElement();
                builder.AddMarkupContent(54, "\n                ");
                builder.OpenElement(55, "span");
                builder.AddAttribute(56, "class", "execution-kind-count");
                builder.AddContent(57, count);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(58, "\n\n    ");

            // 검색
            builder.OpenElement(59, "input");
            builder.AddAttribute(60, "class", "execution-memory-search");
            builder.AddAttribute(61, "placeholder", "Search memory notes...");
            builder.AddAttribute(62, "value", BindConverter.FormatValue(executionSearchText));
            // The binder updates on every keystroke, so each keystroke triggers a re-render and a
            // fresh search snapshot rather than waiting for change or blur.
            builder.AddAttribute(63, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => executionSearchText = value, executionSearchText));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            if (memoryGroups.Count == 0)
            {
                builder.AddMarkupContent(64, "<div class=\"execution-memory-empty\">No execution memory notes match the current filter.</div>");
            }
            else
            {
                foreach (var group in memoryGroups)
                {
                    builder.OpenElement(65, "section");
                    builder.AddAttribute(66, "class", "execution-agent-group");

                    builder.OpenElement(67, "div");
                    builder.AddAttribute(68, "class", "execution-agent-header");
                    builder.OpenElement(69, "div");
                    builder.OpenElement(70, "div");
                    builder.AddAttribute(71, "class", "execution-agent-name");
                    builder.AddContent(72, group.AgentName);
                    builder.CloseElement();
                    // The summary line appears only when the group has at least one reflection
                    // note with non-blank text.
                    if (!string.IsNullOrWhiteSpace(group.LatestReflection))
                    {
                        builder.OpenElement(73, "div");
                        builder.AddAttribute(74, "class", "execution-agent-summary");
                        builder.AddContent(75, group.LatestReflection);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(76, "\n                    ");
                    builder.OpenElement(77, "div");
                    builder.AddAttribute(78, "class", "execution-agent-stats");
                    builder.OpenElement(79, "span");
                    builder.AddContent(80, group.Notes.Count);
                    builder.AddContent(81, " notes");
                    builder.CloseElement();
                    if (!string.IsNullOrWhiteSpace(group.Metrics))
                    {
                        builder.OpenElement(82, "span");
                        builder.AddContent(83, group.Metrics);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();

                    foreach (var note in group.Notes)
                    {
                        // Underscores become hyphens for the CSS class; for example next_action
                        // becomes kind-next-action, which matches a style rule. Kinds with no
                        // rule, such as the fallback "note", keep the base card style.
                        var kind = GetExecutionKind(note);
                        builder.OpenElement(84, "article");
                        builder.AddAttribute(85, "class", "execution-note-item kind-" + kind.Replace("_", "-"));

                        builder.OpenElement(86, "div");
                        builder.AddAttribute(87, "class", "execution-note-top");
                        builder.OpenElement(88, "span");
                        builder.AddAttribute(89, "class", "execution-note-kind");
                        builder.AddContent(90, GetExecutionKindLabel(kind));
                        builder.CloseElement();
                        builder.AddMarkupContent(91, "\n                            ");
                        builder.OpenElement(92, "span");
                        builder.AddAttribute(93, "class", "execution-note-time");
                        builder.AddContent(94, FormatExecutionNoteTime(note.UpdatedAt));
                        builder.CloseElement();
                        builder.CloseElement();

                        builder.AddMarkupContent(95, "\n                        ");
                        builder.OpenElement(96, "div");
                        builder.AddAttribute(97, "class", "execution-note-title");
                        builder.AddContent(98, !string.IsNullOrWhiteSpace(note.Prompt) ? note.Prompt : "Untitled note");
                        builder.CloseElement();

                        // BuildExecutionMetrics runs twice per note, once for the test and once
                        // for the content. It is pure, so both calls give the same string.
                        if (!string.IsNullOrWhiteSpace(BuildExecutionMetrics(note)))
                        {
                            builder.OpenElement(99, "div");
                            builder.AddAttribute(100, "class", "execution-note-metrics");
                            builder.AddContent(101, BuildExecutionMetrics(note));
                            builder.CloseElement();
                        }

                        builder.OpenElement(102, "div");
                        builder.AddAttribute(103, "class", "execution-note-body");
                        // The body is capped at 260 characters including the trailing ellipsis.
                        builder.AddContent(104, TruncateExecutionNote(note.Response, 260));
                        builder.CloseElement();

                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }
            }

            builder.CloseElement();
        }

        /// <summary>
        /// The panel stays in the render tree and is hidden by style when closed. Its body switches
        /// between the goal form and the status view based on the run flags.
        /// </summary>
        private void BuildAgentPanel(RenderTreeBuilder builder)
        {
            builder.OpenElement(112, "div");
            builder.AddAttribute(113, "class", "agent-control-panel");
            builder.AddAttribute(114, "style", showAgentPanel ? "" : "display: none;");

            builder.OpenElement(115, "div");
            builder.AddAttribute(116, "class", "agent-panel-header");
            builder.AddMarkupContent(117, "<span>🤖 Agent</span>\n        ");
            builder.OpenElement(118, "button");
            builder.AddAttribute(119, "class", "panel-close-btn");
            builder.AddAttribute(120, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showAgentPanel = false; }));
            builder.AddMarkupContent(121, "×");
            builder.CloseElement();
            builder.CloseElement();

            // Idle means neither running nor completed. Once a run ends, agentCompleted keeps the
            // status view showing until ResetAgent clears it.
            if (!isAgentRunning && !agentCompleted)
            {
                BuildAgentGoalForm(builder);
            }
            else
            {
                BuildAgentStatus(builder);
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Builds the goal textarea, the three run-option checkboxes and the Start button, all
        /// bound two-way to fields.
        /// </summary>
        private void BuildAgentGoalForm(RenderTreeBuilder builder)
        {
            builder.OpenElement(122, "div");
            builder.AddAttribute(123, "class", "agent-goal-input");

            builder.OpenElement(124, "textarea");
            builder.AddAttribute(125, "placeholder", "Enter the agent goal...");
            builder.AddAttribute(126, "rows", "3");
            builder.AddAttribute(127, "value", BindConverter.FormatValue(agentGoal));
            builder.AddAttribute(128, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => agentGoal = value, agentGoal));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(129, "\n\n            ");

            // 실행 옵션
            builder.OpenElement(130, "div");
            builder.AddAttribute(131, "style", "margin: 10px 0 12px 0; display:flex; flex-direction:column; gap:6px; font-size: 12px; color:#666;");

            builder.OpenElement(132, "label");
            builder.AddAttribute(133, "style", "display:flex; align-items:center; gap:8px;");
            builder.OpenElement(134, "input");
            builder.AddAttribute(135, "type", "checkbox");
            builder.AddAttribute(136, "checked", BindConverter.FormatValue(useMindMapBoardAsContext));
            builder.AddAttribute(137, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => useMindMapBoardAsContext = value, useMindMapBoardAsContext));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(138, "\n                    ");
            builder.AddMarkupContent(139, "<span>Use current MindCanvas board as context</span>");
            builder.CloseElement();
            builder.AddMarkupContent(140, "\n                ");

            builder.OpenElement(141, "label");
            builder.AddAttribute(142, "style", "display:flex; align-items:center; gap:8px;");
            builder.OpenElement(143, "input");
            builder.AddAttribute(144, "type", "checkbox");
            // Disabled when board context is off. StartAgent only generates a plan when both flags
            // are set, so this box's value is ignored in that case anyway.
            builder.AddAttribute(145, "disabled", !useMindMapBoardAsContext);
            builder.AddAttribute(146, "checked", BindConverter.FormatValue(generatePlanBeforeRun));
            builder.AddAttribute(147, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => generatePlanBeforeRun = value, generatePlanBeforeRun));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(148, "\n                    ");
            builder.AddMarkupContent(149, "<span>Generate or update a plan on the PlanAgent canvas before running</span>");
            builder.CloseElement();
            builder.AddMarkupContent(150, "\n                ");

            builder.OpenElement(151, "label");
            builder.AddAttribute(152, "style", "display:flex; align-items:center; gap:8px;");
            builder.OpenElement(153, "input");
            builder.AddAttribute(154, "type", "checkbox");
            builder.AddAttribute(155, "checked", BindConverter.FormatValue(preserveCanvasMemory));
            builder.AddAttribute(156, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => preserveCanvasMemory = value, preserveCanvasMemory));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(157, "\n                    ");
            builder.AddMarkupContent(158, "<span>Preserve existing canvas memory and append this run</span>");
            builder.CloseElement();

            builder.CloseElement();
            builder.AddMarkupContent(159, "\n\n            ");

            builder.OpenElement(160, "button");
            builder.AddAttribute(161, "class", "agent-start-btn");
            // Disabled for a blank goal; StartAgent repeats the same check, so a click while blank
            // does nothing.
            builder.AddAttribute(162, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartAgent));
            builder.AddAttribute(163, "disabled", string.IsNullOrWhiteSpace(agentGoal));
            builder.AddMarkupContent(164, "\n                ▶ Start\n            ");
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Shows the current state label, the iteration counter, the goal, a Stop button, the
        /// approval block while a tool call awaits a decision, and the result once the run is
        /// completed.
        /// </summary>
        private void BuildAgentStatus(RenderTreeBuilder builder)
        {
            builder.OpenElement(165, "div");
            builder.AddAttribute(166, "class", "agent-status");

            builder.OpenElement(167, "div");
            builder.AddAttribute(168, "class", "status-header");
            builder.OpenElement(169, "span");
            builder.AddAttribute(170, "class", "status-label");
            builder.AddContent(171, currentAgentState);
            builder.CloseElement();
            builder.AddMarkupContent(172, "\n                ");
            builder.OpenElement(173, "span");
            builder.AddAttribute(174, "class", "iteration-count");
            builder.AddContent(175, "(");
            // currentIteration is the step number of the most recently started step, so with the
            // cap of 10 the counter reads, for example, (3 / 10) during the third step.
            builder.AddContent(176, currentIteration);
            builder.AddContent(177, " / ");
            builder.AddContent(178, maxIterations);
            builder.AddContent(179, ")");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(180, "\n            ");

            builder.OpenElement(181, "div");
            builder.AddAttribute(182, "class", "agent-goal-display");
            builder.AddContent(183, agentGoal);
            builder.CloseElement();
            builder.AddMarkupContent(184, "\n\n            ");

            builder.OpenElement(185, "div");
            builder.AddAttribute(186, "style", "display:flex; gap:8px; margin-bottom: 12px;");
            builder.OpenElement(187, "button");
            builder.AddAttribute(188, "class", "new-agent-btn");
            builder.AddAttribute(189, "style", "margin-top:0;");
            builder.AddAttribute(190, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StopAgent));
            // Enabled only while a run is active and not yet completed. StopAgent itself sets
            // agentCompleted, which disables the button straight after use.
            builder.AddAttribute(191, "disabled", !isAgentRunning || agentCompleted);
            builder.AddContent(192, "Stop");
            builder.CloseElement();
            builder.CloseElement();

            // 도구 실행 승인
            if (waitingForApproval)
            {
                builder.OpenElement(193, "div");
                builder.AddAttribute(194, "class", "approval-section");

                builder.OpenElement(195, "div");
                builder.AddAttribute(196, "class", "approval-action");
                builder.AddMarkupContent(197, "<strong>Tool:</strong> ");
                builder.AddContent(198, pendingToolName);
                builder.CloseElement();
                builder.AddMarkupContent(199, "\n                    ");

                builder.OpenElement(200, "div");
                builder.AddAttribute(201, "class", "approval-thought");
                builder.AddMarkupContent(202, "<strong>Reasoning:</strong> ");
                builder.AddContent(203, pendingThought);
                builder.CloseElement();

                // The arguments block appears only when serialization in OnApprovalRequired
                // produced non-blank text.
                if (!string.IsNullOrWhiteSpace(pendingToolArgs))
                {
                    builder.OpenElement(204, "div");
                    builder.AddAttribute(205, "class", "approval-thought");
                    builder.AddMarkupContent(206, "<strong>Arguments:</strong>\n                            ");
                    builder.OpenElement(207, "pre");
                    builder.AddAttribute(208, "style", "white-space: pre-wrap; word-break: break-word; margin-top: 6px; font-size: 12px; color: #ddd;");
                    builder.AddContent(209, pendingToolArgs);
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.OpenElement(210, "div");
                builder.AddAttribute(211, "class", "approval-buttons");
                builder.OpenElement(212, "button");
                builder.AddAttribute(213, "class", "approve-btn");
                builder.AddAttribute(214, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleApproval(true)));
                builder.AddMarkupContent(215, "✅ Approve");
                builder.CloseElement();
                builder.AddMarkupContent(216, "\n                        ");
                builder.OpenElement(217, "button");
                builder.AddAttribute(218, "class", "reject-btn");
                builder.AddAttribute(219, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleApproval(false)));
                builder.AddMarkupContent(220, "❌ Reject");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }

            // Shows the result text and the New agent button, which resets the panel to the goal
            // form.
            if (agentCompleted)
            {
                builder.OpenElement(221, "div");
                builder.AddAttribute(222, "class", "agent-result");
                builder.AddMarkupContent(223, "<strong>Result:</strong>\n                    ");
                builder.OpenElement(224, "div");
                builder.AddAttribute(225, "class", "result-content");
                builder.AddContent(226, agentResult);
                builder.CloseElement();
                builder.AddMarkupContent(227, "\n                    ");
                builder.OpenElement(228, "button");
                builder.AddAttribute(229, "class", "new-agent-btn");
                builder.AddAttribute(230, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetAgent));
                builder.AddContent(231, "New agent");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// The subscriptions made here are undone in DisposeAsync. The helper must exist before the
        /// first OnAfterRenderAsync passes it to planAgent.init. Feed polling begins right away,
        /// independent of rendering.
        /// </summary>
        protected override void OnInitialized()
        {
            StateService.OnChange += OnStateChange;
            NavManager.LocationChanged += OnLocationChanged;
            dotNetHelper = DotNetObjectReference.Create(this);
            StartBridgeFeedPolling();
        }

        /// <summary>
        /// Checks the goal and resolves the agent service, optionally clears the canvas, and resets
        /// the run fields. It then registers the board tools, optionally generates a plan, builds a
        /// prompt that embeds the plan steps as JSON, and starts the agent. Progress after that
        /// arrives through the event handlers subscribed in EnsureAgentService.
        /// </summary>
        private async Task StartAgent()
        {
            if (string.IsNullOrWhiteSpace(agentGoal)) return;
            // When AgentService cannot be resolved, the error has already been logged and no run
            // field changes, so the form stays as it is.
            if (!EnsureAgentService()) return;

            var activeAgent = agentService!;
            // Clears both the state nodes and the JS canvas. renderedNodeIds is left as it is, so
            // the next OnAfterRenderAsync finds those ids missing from the state and sends
            // removeNode for each of them.
            if (!preserveCanvasMemory)
            {
                await StateService.ClearAllNodesAsync();
                await JS.InvokeVoidAsync("planAgent.clearAllNodes");
            }

            // Computed after any clearing. With memory preserved, the new run stacks above earlier
            // step nodes; without it, the run starts at Y 0.
            currentAgentStepBaseY = preserveCanvasMemory ? GetNextAgentStepBaseY() : 0;
            isAgentRunning = true;
            agentCompleted = false;
            waitingForApproval = false;
            currentAgentState = "Starting...";
            currentIteration = 0;
            agentResult = "";
            // Renders before the first await, so the panel switches from the form to the status
            // view while the run is being set up.
            StateHasChanged();

            try
            {
                // The key is optional. When the setting is blank, SetApiKey is not called and the
                // service keeps whatever key it already has.
                var apiKey = Configuration["OpenRouter:ApiKey"];
                if (!string.IsNullOrWhiteSpace(apiKey))
                {
                    activeAgent.SetApiKey(apiKey);
                }

                // Plan tools are registered only when the board is used as context. Without them,
                // the Plan.* tools the prompt mentions are not registered by this class.
                if (useMindMapBoardAsContext)
                {
                    foreach (var tool in AgentPlanExecutionTools.CreateForPlanMaster(MindMapStateService, StateService))
                    {
                        activeAgent.RegisterTool(tool);
                    }
                }

                // The second option only takes effect together with the first.
                // preserveCanvasMemory is passed along so plan generation can keep or replace
                // existing canvas content.
                if (useMindMapBoardAsContext && generatePlanBeforeRun)
                {
                    var boardNodes = MindMapStateService.AllNodes;
                    await StateService.SetGoalAndGeneratePlanFromMindMapAsync(
                        agentGoal,
                        MindMapStateService.CurrentBoardTitle,
                        boardNodes,
                        preserveCanvasMemory);
                }

                // The plan snapshot is taken after any generation above, so the prompt includes
                // the freshly generated steps.
                var planSnapshot = StateService.GetPlanStepsSnapshot();
                var planStepsJson = JsonSerializer.Serialize(planSnapshot);
                var agentPrompt =
                    "You are executing a plan derived from the current MindMap board.\n\n" +
                    "Rules:\n" +
                    "- Always call Plan.ListSteps first if you are unsure about steps.\n" +
                    "- For each step you work on, call Plan.SetStepStatus with status=Running, then Done or Failed.\n" +
                    "- If you produce important artifacts, notes, or execution results, use Plan.CreateNote to record them on the PlanMaster canvas.\n" +
                    "- Keep outputs concise and actionable.\n\n" +
                    $"User goal:\n{agentGoal}\n\n" +
                    $"Plan steps (JSON):\n{planStepsJson}";

                // The second argument is passed as null, and maxIterations caps the run.
                // Completion and failure are reported through OnAgentCompleted and OnAgentFailed
                // rather than through this await.
                await activeAgent.StartAgentAsync(agentPrompt, null, maxIterations);
            }
            catch (Exception ex)
            {
                // Setting agentCompleted makes the status view show the exception message along
                // with the New agent button; isAgentRunning is not changed here.
                currentAgentState = "Error";
                agentResult = ex.Message;
                agentCompleted = true;
            }
            // A final render reflects whatever state the run or the catch block left.
            StateHasChanged();
        }
        /// <summary>
        /// Like every agent handler here, this one wraps its work in InvokeAsync so field changes
        /// and StateHasChanged run on the component's dispatcher. The returned task is not awaited.
        /// </summary>
        private void OnStepStarted(AgentInstance agent, AgentStep step)
        {
            InvokeAsync(async () =>
            {
                currentAgentState = "Reasoning...";
                currentIteration = step.StepNumber;
                // The node is added to the state service first; the following render's
                // OnAfterRenderAsync then sends it to the canvas.
                await AddAgentStepNodeAsync(step);
                StateHasChanged();
            });
        }

        /// <summary>
        /// Only the state label changes; the iteration counter keeps the value set when the step
        /// started.
        /// </summary>
        private void OnStepCompleted(AgentInstance agent, AgentStep step)
        {
            InvokeAsync(() =>
            {
                currentAgentState = "Running";
                StateHasChanged();
            });
        }

        /// <summary>
        /// Copies the step's tool name, reasoning and arguments into the pending fields, shows the
        /// approval block, and waits for HandleApproval.
        /// </summary>
        private void OnApprovalRequired(AgentInstance agent, AgentStep step)
        {
            InvokeAsync(() =>
            {
                waitingForApproval = true;
                pendingToolName = step.ToolName ?? "";
                pendingThought = step.Thought ?? "";
                try
                {
                    // Serialization of the tool arguments can throw for some argument objects. Any
                    // failure leaves the text empty, which hides the arguments block.
                    pendingToolArgs = JsonSerializer.Serialize(step.ToolArguments);
                }
                catch
                {
                    pendingToolArgs = "";
                }
                currentAgentState = "Awaiting approval";
                StateHasChanged();
            });
        }

        /// <summary>
        /// The last step's Observation becomes the result; when there are no steps, or the last
        /// Observation is null, "Done" is shown instead.
        /// </summary>
        private void OnAgentCompleted(AgentInstance agent)
        {
            InvokeAsync(() =>
            {
                isAgentRunning = false;
                agentCompleted = true;
                currentAgentState = "Completed";
                var lastStep = agent.Steps.LastOrDefault();
                agentResult = lastStep?.Observation ?? "Done";
                StateHasChanged();
            });
        }

        /// <summary>
        /// The error text becomes the result, and the status view switches to its completed layout.
        /// </summary>
        private void OnAgentFailed(AgentInstance agent, string error)
        {
            InvokeAsync(() =>
            {
                isAgentRunning = false;
                agentCompleted = true;
                currentAgentState = "Failed";
                agentResult = error;
                StateHasChanged();
            });
        }

        /// <summary>
        /// Hides the approval block and renders before awaiting the resume call, so a second click
        /// cannot reach the approve or reject buttons while the service continues.
        /// </summary>
        private async Task HandleApproval(bool approved)
        {
            if (agentService == null) return;

            waitingForApproval = false;
            currentAgentState = approved ? "Running..." : "Rejected";
            StateHasChanged();

            await agentService.ApproveAndResumeAsync(approved);
        }

        /// <summary>
        /// Marks the run stopped even when cancellation throws; the exception is only logged. That
        /// way the Stop button always takes the panel out of the running state.
        /// </summary>
        private void StopAgent()
        {
            if (agentService == null) return;

            try
            {
                agentService.CancelAgent("User cancelled");
            }
            catch (Exception ex)
            {
                _log.Warning(LOG_CAT, "CancelAgent failed", ex.Message);
            }

            waitingForApproval = false;
            currentAgentState = "Stopped";
            isAgentRunning = false;
            agentCompleted = true;
            agentResult = "The user stopped the agent.";
            StateHasChanged();
        }

        /// <summary>
        /// Returns to the goal form with an empty goal. Canvas nodes, the pending approval fields
        /// and the run options are left unchanged.
        /// </summary>
        private void ResetAgent()
        {
            isAgentRunning = false;
            agentCompleted = false;
            waitingForApproval = false;
            agentGoal = "";
            currentAgentState = "Idle";
            currentIteration = 0;
            agentResult = "";
            StateHasChanged();
        }

        /// <summary>
        /// Add a visual AgentStep result directly without triggering AI.
        /// </summary>
        private Task AddAgentStepNodeAsync(AgentStep step)
        {
            // Any failure while building or adding the node is logged and swallowed, so a bad step
            // never interrupts the agent's event flow.
            try
            {
                // Steps stack upward in steps of 220. With a base of 0, step 1 sits at 0, step 2
                // at -220 and step 3 at -440; with a base of -700 from an earlier run, step 2 sits
                // at -920.
                var stepY = currentAgentStepBaseY - ((step.StepNumber - 1) * 220);
                // Each node is placed in a fixed column at X -600 with a 400 by 200 size, which
                // leaves 20 units of vertical gap between steps. The prompt carries the step
                // number and the tool name, or a fixed label when no tool is set.
                var stepNode = new NodeModel
                {
                    Prompt = $"단계 {step.StepNumber}: {step.ToolName ?? "사고 중"}",
                    Response = step.Thought ?? "",
                    ContentType = "note",
                    IsLoading = false,
                    PositionX = -600,
                    PositionY = stepY,
                    PositionZ = 0,
                    Width = 400,
                    Height = 200
                };
                // GetNextAgentStepBaseY finds earlier step nodes through the IsAgentStep marker,
                // so a later run can be placed above them.
                stepNode.Metadata["AgentStepNumber"] = step.StepNumber.ToString();
                stepNode.Metadata["IsAgentStep"] = "true";
                // Added straight to state without triggering AI generation; the canvas receives it
                // during the next render sync.
                StateService.AddNodeDirectly(stepNode);
            }
            catch (Exception ex)
            {
                _log.Warning(LOG_CAT, "Failed to add agent step node", ex.Message);
            }

            // All the work is synchronous, so a completed task is returned to fit the async call
            // site.
            return Task.CompletedTask;
        }

        /// <summary>
        /// 노드 클릭 시 JS에서 호출
        /// </summary>
        [JSInvokable]
        public void SelectNodeInBlazor(string nodeId)
        {
            // A null or empty id clears the selection. An id that is not a valid Guid is ignored
            // and leaves the selection unchanged.
            if (string.IsNullOrEmpty(nodeId)) { StateService.SelectNode(null); return; }
            if (Guid.TryParse(nodeId, out var guid))
            {
                StateService.SelectNode(guid);
            }
        }

        /// <summary>
        /// JS hotkey callback -> Blazor delete.
        /// </summary>
        [JSInvokable]
        public async Task DeleteSelectedNodeFromJs()
        {
            // Nothing happens when nothing is selected. The id is read once and reused by the
            // three steps below.
            if (StateService.SelectedNode == null) return;
            
            var idToDelete = StateService.SelectedNode.Id;
            
            // 1. Blazor 상태에서 노드 삭제
            StateService.DeleteNode(idToDelete);
            
            // 2. JS 캔버스에서 노드 강제 삭제
            await JS.InvokeVoidAsync("planAgent.removeNode", idToDelete.ToString());
            
            // 3. 렌더링 목록에서 수동 제거
            renderedNodeIds.Remove(idToDelete);
        }

        /// <summary>
        /// Called by the canvas after a drag. It finds the node by comparing Guid strings and
        /// mutates its position in place; no re-render is requested. Later step placement in
        /// GetNextAgentStepBaseY reads these updated positions.
        /// </summary>
        [JSInvokable]
        public void UpdateNodePosition(string nodeId, double x, double y)
        {
            var node = StateService.AllNodes.FirstOrDefault(n => n.Id.ToString() == nodeId);
            if (node != null)
            {
                node.PositionX = x;
                node.PositionY = y;
            }
        }

        /// <summary>
        /// Brings the JS canvas in line with the state service after every render, in three passes:
        /// send nodes not yet rendered, push changed Response text, and remove canvas nodes whose
        /// ids are gone from the state.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                // Runs once, before any addNode call in the same pass, so the canvas exists when
                // the first nodes are sent.
                await JS.InvokeVoidAsync("planAgent.init", "plan-master-viewport", dotNetHelper);
            }

            // 노드 렌더링 동기화
            var newNodes = StateService.AllNodes.Where(n => !renderedNodeIds.Contains(n.Id)).ToList();
            // The new-node list is copied with ToList so the add loop is not enumerating the
            // state's live collection across awaits.
            if (newNodes.Count > 0)
            {
                foreach (var node in newNodes)
                {
                    await JS.InvokeVoidAsync("planAgent.addNode", node);
                    renderedNodeIds.Add(node.Id);
                    // Recording the text at add time sets the baseline, so the update pass below
                    // does not resend content the canvas just received.
                    lastRenderedResponseById[node.Id] = node.Response ?? string.Empty;
                }
            }
            
            // 노드 텍스트 업데이트
            foreach(var node in StateService.AllNodes)
            {
                // Only nodes already on the canvas are compared. A node added a moment ago
                // compares equal to its baseline and is skipped.
                if(renderedNodeIds.Contains(node.Id))
                {
                    var currentResponse = node.Response ?? string.Empty;
                    // A rendered node without a baseline gets one recorded without an update being
                    // sent.
                    if (!lastRenderedResponseById.TryGetValue(node.Id, out var lastRendered))
                    {
                        lastRenderedResponseById[node.Id] = currentResponse;
                        continue;
                    }

                    if (!string.Equals(lastRendered, currentResponse, StringComparison.Ordinal))
                    {
                        await JS.InvokeVoidAsync("planAgent.updateNodeContent", node.Id.ToString(), currentResponse);
                        lastRenderedResponseById[node.Id] = currentResponse;
                    }
                }
            }

            // Ids rendered earlier but no longer present in the state, for example after
            // ClearAllNodesAsync or a delete made elsewhere.
            var nodesToRemove = renderedNodeIds
                .Where(id => !StateService.AllNodes.Any(n => n.Id == id))
                .ToList();

            foreach (var nodeId in nodesToRemove)
            {
                try
                {
                    await JS.InvokeVoidAsync("planAgent.removeNode", nodeId.ToString());
                    renderedNodeIds.Remove(nodeId);
                    lastRenderedResponseById.Remove(nodeId);
                }
                catch (Exception ex)
                {
                    // A failed removal keeps the id in renderedNodeIds, so the next render tries
                    // to remove it again.
                    _log.Warning(LOG_CAT, $"Error removing node {nodeId}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Shared AgentService에 이벤트 구독
        /// </summary>
        private bool EnsureAgentService()
        {
            // Resolves the shared service the first time it is needed and subscribes this page's
            // handlers. Later calls return true at once.
            if (agentService != null) return true;

            // A missing registration is logged and reported as false, leaving agentService null so
            // a later Start tries again.
            var service = ServiceProvider.GetService(typeof(AgentService)) as AgentService;
            if (service == null)
            {
                _log.Error(LOG_CAT, "AgentService is not registered in DI container.");
                return false;
            }

            agentService = service;
            // Detaching before attaching keeps each handler from being subscribed twice should
            // these lines run again for the same service.
            agentService.OnStepStarted -= OnStepStarted;
            agentService.OnStepCompleted -= OnStepCompleted;
            agentService.OnApprovalRequired -= OnApprovalRequired;
            agentService.OnAgentCompleted -= OnAgentCompleted;
            agentService.OnAgentFailed -= OnAgentFailed;

            agentService.OnStepStarted += OnStepStarted;
            agentService.OnStepCompleted += OnStepCompleted;
            agentService.OnApprovalRequired += OnApprovalRequired;
            agentService.OnAgentCompleted += OnAgentCompleted;
            agentService.OnAgentFailed += OnAgentFailed;
            return true;
        }

        /// <summary>
        /// Starts the polling loop at most once per component instance; a second call returns while
        /// a task exists.
        /// </summary>
        private void StartBridgeFeedPolling()
        {
            if (_bridgeFeedPollingTask is not null)
            {
                return;
            }

            _bridgeFeedPollingCts = new CancellationTokenSource();
            // The loop runs on the thread pool, outside the renderer, and reaches the component
            // only through InvokeAsync.
            _bridgeFeedPollingTask = Task.Run(() => PollBridgeFeedLoopAsync(_bridgeFeedPollingCts.Token));
        }

        /// <summary>
        /// Checks once that the bridge can be reached and gets credentials. It then polls the
        /// change feed every 2 seconds until cancelled, retries every 5 seconds after an ordinary
        /// failure, and stops for good on a 401 response.
        /// </summary>
        private async Task PollBridgeFeedLoopAsync(CancellationToken cancellationToken)
        {
            var bridgeAuthentication = ServiceProvider.GetService(typeof(BridgePageAuthentication)) as BridgePageAuthentication;
            Uri? bridgeUri = null;
            // The bridge counts as unavailable when the page is not served from a local origin,
            // when no authentication service is registered, when its bridge origin is not an
            // absolute URI, or when that URI is not local. The short-circuit order means bridgeUri
            // is only read once it has been parsed.
            var bridgeUnavailable = !BridgePageAuthentication.IsLocalOrigin(new Uri(NavManager.BaseUri)) ||
                                    bridgeAuthentication is null ||
                                    !Uri.TryCreate(bridgeAuthentication.BridgeOrigin, UriKind.Absolute, out bridgeUri) ||
                                    !BridgePageAuthentication.IsLocalOrigin(bridgeUri);
            // Credentials are fetched once, before the loop, and reused for every request.
            var bridgeCredentials = bridgeUnavailable ? null : await bridgeAuthentication!.GetAsync(cancellationToken);
            if (bridgeUnavailable || bridgeCredentials is null)
            {
                await SetBridgeFeedStatusAsync("LocalBridge is unavailable. Open VelleLin in the desktop app.");
                return;
            }

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(bridgeUri!, "/project/change-feed"));
                    BridgePageAuthentication.Authenticate(request, bridgeCredentials);

                    using var httpResponse = await HttpClient.SendAsync(request, cancellationToken);
                    // The unauthorized check runs before EnsureSuccessStatusCode, so a 401 can
                    // surface as the HttpRequestException that the Unauthorized catch clause below
                    // matches.
                    BridgePageAuthentication.RejectUnauthorized(httpResponse);
                    httpResponse.EnsureSuccessStatusCode();
                    var payload = await httpResponse.Content.ReadFromJsonAsync<ProjectChangeFeedResponse>(cancellationToken);
                    // A null payload is treated as an empty list, so the panel shows its empty
                    // message.
                    var items = payload?.Items ?? new List<ProjectChangeFeedItem>();

                    await InvokeAsync(() =>
                    {
                        lock (_bridgeFeedLock)
                        {
                            _bridgeFeedItems.Clear();
                            // The shared list is replaced under the lock with at most the first 18
                            // items, in payload order.
                            _bridgeFeedItems.AddRange(items.Take(18));
                        }

                        // The status shows the local time of the last successful poll.
                        bridgeFeedStatus = $"Updated {DateTime.Now:HH:mm:ss}";
                        StateHasChanged();
                    });
                }
                catch (OperationCanceledException)
                {
                    // Cancellation from navigation or disposal ends the loop without changing the
                    // status.
                    return;
                }
                catch (HttpRequestException hex) when (hex.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // A 401 ends polling for good; the status asks the user to restart the desktop
                    // app.
                    await SetBridgeFeedStatusAsync("Bridge 인증 실패 — 데스크톱 앱을 다시 시작하세요");
                    return;
                }
                catch
                {
                    // Any other failure is shown as a retry with the local time, followed by a
                    // 5-second wait instead of the normal 2-second one.
                    await SetBridgeFeedStatusAsync($"Retrying {DateTime.Now:HH:mm:ss}");
                    await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
                    continue;
                }

                try
                {
                    // The normal interval between successful polls. A cancellation during the wait
                    // leaves the loop.
                    await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Marshals a status change onto the component's dispatcher and re-renders. Callers await
        /// it so the status is set before they return or wait.
        /// </summary>
        private Task SetBridgeFeedStatusAsync(string status)
        {
            return InvokeAsync(() =>
            {
                bridgeFeedStatus = status;
                StateHasChanged();
            });
        }

        /// <summary>
        /// Returns a copy taken under the lock, so render code can enumerate it without holding the
        /// lock.
        /// </summary>
        private List<ProjectChangeFeedItem> GetBridgeFeedSnapshot()
        {
            lock (_bridgeFeedLock)
            {
                return _bridgeFeedItems.ToList();
            }
        }

        /// <summary>
        /// A blank value gives an empty string, and unparseable text is shown as it came. A parsed
        /// value without an offset has Unspecified kind, which ToLocalTime treats as UTC.
        /// </summary>
        private static string FormatBridgeFeedTime(string? timestamp)
        {
            if (string.IsNullOrWhiteSpace(timestamp))
            {
                return "";
            }

            if (DateTime.TryParse(timestamp, out var parsed))
            {
                return parsed.ToLocalTime().ToString("HH:mm:ss");
            }

            return timestamp;
        }

        /// <summary>
        /// "all" becomes a null kind, meaning no kind filter. A blank search uses the plain
        /// snapshot; otherwise the search snapshot is used. Either way at most 64 notes come back.
        /// </summary>
        private List<NodeModel> GetExecutionMemorySnapshot()
        {
            var kindFilter = executionKindFilter == "all" ? null : executionKindFilter;
            if (string.IsNullOrWhiteSpace(executionSearchText))
            {
                return StateService.GetExecutionNotesSnapshot(kind: kindFilter, take: 64);
            }

            return StateService.SearchExecutionNotesSnapshot(executionSearchText, kind: kindFilter, take: 64);
        }

        /// <summary>
        /// Groups the filtered notes by agent id, names each group, finds its newest reflection and
        /// metrics, and orders the groups so the one with the most recent note comes first.
        /// </summary>
        private List<ExecutionMemoryGroup> GetExecutionMemoryGroups()
        {
            var notes = GetExecutionMemorySnapshot();
            if (notes.Count == 0)
            {
                return new List<ExecutionMemoryGroup>();
            }

            // Maps fleet agent ids in "D" format to display names, matching case-insensitively,
            // with empty Guids left out so unassigned notes never pick up a name.
            var agentNameMap = FleetService.GetSnapshot()
                .Agents
                .Where(agent => agent.Id != Guid.Empty)
                .ToDictionary(agent => agent.Id.ToString("D"), agent => agent.Name, StringComparer.OrdinalIgnoreCase);

            // Notes with no agentId metadata share the "unassigned" key and form one group.
            return notes
                .GroupBy(GetExecutionAgentId)
                .Select(group =>
                {
                    var groupedNotes = group
                        .OrderByDescending(note => note.UpdatedAt)
                        .ToList();

                    // Because the notes are already newest first, this picks the most recent
                    // reflection note; it is later cut to 120 characters for the summary line.
                    var latestReflection = groupedNotes
                        .FirstOrDefault(note => GetExecutionKind(note) == "reflection")?.Response;

                    var metrics = BuildGroupMetrics(groupedNotes);

                    // Unknown ids are shown by their first eight characters; for example
                    // "abcdef1234" becomes "Agent abcdef12". A shorter id is shown whole.
                    var agentName = agentNameMap.TryGetValue(group.Key, out var resolvedName)
                        ? resolvedName
                        : string.IsNullOrWhiteSpace(group.Key) || group.Key == "unassigned"
                            ? "Unassigned"
                            : $"Agent {group.Key[..Math.Min(8, group.Key.Length)]}";

                    return new ExecutionMemoryGroup
                    {
                        AgentId = group.Key,
                        AgentName = agentName,
                        LatestReflection = TruncateExecutionNote(latestReflection, 120),
                        Metrics = metrics,
                        Notes = groupedNotes
                    };
                })
                .OrderByDescending(group => group.Notes.FirstOrDefault()?.UpdatedAt ?? DateTime.MinValue)
                .ToList();
        }

        /// <summary>
        /// Counts up to 256 notes per normalized kind, ignoring the current filter and search.
        /// "all" is set to the total, overwriting any group whose kind is literally "all", and each
        /// filter key gets at least zero.
        /// </summary>
        private Dictionary<string, int> GetExecutionMemoryCounts()
        {
            var notes = StateService.GetExecutionNotesSnapshot(take: 256);
            var counts = notes
                .GroupBy(GetExecutionKind)
                .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);

            counts["all"] = notes.Count;
            foreach (var filter in ExecutionKindFilters)
            {
                counts.TryAdd(filter, 0);
            }

            return counts;
        }

        /// <summary>
        /// A kind is normalized by trimming and lowercasing, so " Blocker " counts as blocker. A
        /// missing or blank kind gives "note", which has no chip of its own and is counted only
        /// under "all".
        /// </summary>
        private static string GetExecutionKind(NodeModel note)
        {
            if (note.Metadata is not null && note.Metadata.TryGetValue("kind", out var kind) && !string.IsNullOrWhiteSpace(kind))
            {
                return kind.Trim().ToLowerInvariant();
            }

            return "note";
        }

        /// <summary>
        /// The id is trimmed but its case is kept; a missing or blank value gives "unassigned",
        /// which the group naming turns into Unassigned.
        /// </summary>
        private static string GetExecutionAgentId(NodeModel note)
        {
            if (note.Metadata is not null && note.Metadata.TryGetValue("agentId", out var agentId) && !string.IsNullOrWhiteSpace(agentId))
            {
                return agentId.Trim();
            }

            return "unassigned";
        }

        /// <summary>
        /// Known kinds get fixed labels. Any other kind is shown with underscores replaced by
        /// spaces, so risk_flag becomes "risk flag".
        /// </summary>
        private static string GetExecutionKindLabel(string kind)
        {
            return kind switch
            {
                "all" => "All",
                "artifact" => "Artifact",
                "reflection" => "Reflection",
                "next_action" => "Next",
                "blocker" => "Blocker",
                "evidence" => "Evidence",
                "decision" => "Decision",
                _ => kind.Replace("_", " ")
            };
        }

        /// <summary>
        /// Joins whichever of the three metadata values are non-blank, in a fixed order. For
        /// example goalProgress "40%" and profitScore "0.7" give "progress 40% · profit 0.7". No
        /// metadata gives an empty string.
        /// </summary>
        private static string BuildExecutionMetrics(NodeModel note)
        {
            if (note.Metadata is null || note.Metadata.Count == 0)
            {
                return string.Empty;
            }

            var parts = new List<string>();

            if (note.Metadata.TryGetValue("goalProgress", out var progress) && !string.IsNullOrWhiteSpace(progress))
            {
                parts.Add($"progress {progress}");
            }

            if (note.Metadata.TryGetValue("survivalScore", out var survival) && !string.IsNullOrWhiteSpace(survival))
            {
                parts.Add($"survival {survival}");
            }

            if (note.Metadata.TryGetValue("profitScore", out var profit) && !string.IsNullOrWhiteSpace(profit))
            {
                parts.Add($"profit {profit}");
            }

            return string.Join(" · ", parts);
        }

        /// <summary>
        /// Uses the newest note that has metrics. If none has any, the newest note is used, which
        /// also yields an empty string.
        /// </summary>
        private static string BuildGroupMetrics(IEnumerable<NodeModel> notes)
        {
            var orderedNotes = notes.OrderByDescending(note => note.UpdatedAt).ToList();
            var metricsNote = orderedNotes.FirstOrDefault(note => !string.IsNullOrWhiteSpace(BuildExecutionMetrics(note)))
                ?? orderedNotes.FirstOrDefault();

            return metricsNote is null ? string.Empty : BuildExecutionMetrics(metricsNote);
        }

        /// <summary>
        /// Trims the text and returns it unchanged if it fits. Otherwise it keeps maxLength minus
        /// one characters, trims trailing space and appends an ellipsis, so the result never
        /// exceeds maxLength. For example 300 characters with a limit of 260 become 259 characters
        /// plus "…".
        /// </summary>
        private static string TruncateExecutionNote(string? text, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return "";
            }

            var trimmed = text.Trim();
            if (trimmed.Length <= maxLength)
            {
                return trimmed;
            }

            // Math.Max keeps the slice from going negative, so a maxLength of 0 yields the
            // ellipsis alone.
            return trimmed[..Math.Max(0, maxLength - 1)].TrimEnd() + "…";
        }

        /// <summary>
        /// The default DateTime means the time is unknown and is shown as blank; any other value is
        /// shown as local HH:mm:ss.
        /// </summary>
        private static string FormatExecutionNoteTime(DateTime timestamp)
        {
            return timestamp == default ? "" : timestamp.ToLocalTime().ToString("HH:mm:ss");
        }

        /// <summary>
        /// Places a new run above all earlier agent step nodes. With steps at 0, -220 and -440, the
        /// new base is -440 - 260 = -700, which leaves a wider gap than the 220 between steps. With
        /// no step nodes the base is 0.
        /// </summary>
        private double GetNextAgentStepBaseY()
        {
            var existingAgentSteps = StateService.AllNodes
                .Where(node => node.Metadata.TryGetValue("IsAgentStep", out var isAgentStep) &&
                               string.Equals(isAgentStep, "true", StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (existingAgentSteps.Count == 0)
            {
                return 0;
            }

            // Uses the current positions, so step nodes dragged on the canvas through
            // UpdateNodePosition move the next run's base too.
            return existingAgentSteps.Min(node => node.PositionY) - 260;
        }

        /// <summary>
        /// State-service changes may come from outside the renderer, so the re-render is queued
        /// through InvokeAsync.
        /// </summary>
        private void OnStateChange()
        {
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Navigation between the two routes of this page is ignored, so the canvas and the feed
        /// keep running there.
        /// </summary>
        private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
        {
            // Hide the canvas and stop feed polling whenever the user navigates to a different page.
            var path = new Uri(e.Location).AbsolutePath;
            if (path.Equals("/planmaster", StringComparison.OrdinalIgnoreCase) ||
                path.Equals("/planagent", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Cancels polling. StartBridgeFeedPolling will not start another loop while the old
            // task reference is kept.
            try { _bridgeFeedPollingCts?.Cancel(); } catch { }
            _ = InvokeAsync(async () =>
            {
                try { await JS.InvokeVoidAsync("planAgent.hide"); }
                catch (Microsoft.JSInterop.JSDisconnectedException) { /* circuit gone */ }
                catch { }
            });
        }

        /// <summary>
        /// Detaches handlers, hides the canvas, cancels polling and waits up to 1.5 seconds for the
        /// loop to finish. It then disposes the token source, detaches the agent handlers and
        /// releases the interop reference.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            StateService.OnChange -= OnStateChange;
            NavManager.LocationChanged -= OnLocationChanged;
            if (dotNetHelper is not null)
            {
                // Hide PlanAgent JS canvas so it doesn't stay on top of the next page.
                try { await JS.InvokeVoidAsync("planAgent.hide"); }
                catch (Microsoft.JSInterop.JSDisconnectedException) { /* circuit gone */ }
            }

            if (_bridgeFeedPollingCts is not null)
            {
                try { _bridgeFeedPollingCts.Cancel(); } catch { }
            }

            if (_bridgeFeedPollingTask is not null)
            {
                // WhenAny bounds the wait: whichever finishes first, the loop or the 1500 ms
                // delay, lets disposal continue.
                try { await Task.WhenAny(_bridgeFeedPollingTask, Task.Delay(1500)); }
                catch (OperationCanceledException) { }
                catch { }
            }

            // Both references are cleared after disposal, so a later StartBridgeFeedPolling would
            // create a new loop.
            _bridgeFeedPollingCts?.Dispose();
            _bridgeFeedPollingCts = null;
            _bridgeFeedPollingTask = null;

            // Only present when a run was started; the same handlers EnsureAgentService attached
            // are detached here.
            if (agentService != null)
            {
                agentService.OnStepStarted -= OnStepStarted;
                agentService.OnStepCompleted -= OnStepCompleted;
                agentService.OnApprovalRequired -= OnApprovalRequired;
                agentService.OnAgentCompleted -= OnAgentCompleted;
                agentService.OnAgentFailed -= OnAgentFailed;
            }
            // Disposed last, after the hide call that depended on it being non-null.
            dotNetHelper?.Dispose();
        }
    }
}
