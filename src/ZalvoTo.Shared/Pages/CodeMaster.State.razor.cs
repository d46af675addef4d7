/*
 * Holds state and lifecycle for the page behind /code (project graph, lenses, AI layer, code
 * notes) and /agent (agent fleet canvas). The first render binds the code-agent script, restores
 * the saved fleet and agent commands, then starts the execution session or loads the graph; later
 * renders push a pending graph or dirty agents to the script. Fleet, code-state and selection
 * events arrive through InvokeAsync; fleet data is copied into executionAgents under
 * executionLock, marked dirty and drawn once per render. Disposal unhooks handlers, flushes a
 * pending persist and caches the camera per route.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.JSInterop;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Services;
using ZalvoTo.Shared.Services.AgentCommands;
using ZalvoTo.Shared.Services.CodeNotes;

namespace ZalvoTo.Shared.Pages;

/// <summary>
/// Services, editor state, lifecycle and the small helpers the /code and /agent markup reads.
/// </summary>
public partial class CodeMaster
{
    /// <summary>
    /// The execution camera starts at the world origin's upper-left corner.
    /// </summary>
    private const double ExecutionCameraCornerX = 0;
    private const double ExecutionCameraCornerY = 0;

    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private CodeMasterStateService StateService { get; set; } = null!;
    [Inject] private AgentFleetService FleetService { get; set; } = null!;
    [Inject] private CodeNoteService CodeNoteService { get; set; } = null!;
    [Inject] private CodeNotePlannerService CodeNotePlannerService { get; set; } = null!;
    [Inject] private CodeNoteSyncService CodeNoteSyncService { get; set; } = null!;
    [Inject] private BrowserStorageService BrowserStorage { get; set; } = null!;
    [Inject] private AgentCommandService AgentCommandService { get; set; } = null!;
    [Inject] private ExecutionObservatory ExecutionObservatory { get; set; } = null!;
    [Inject] private ExecutionViewStateService ExecutionViewState { get; set; } = null!;
    [Inject] private IBridgeService? BridgeService { get; set; }
    [Inject] private NavigationManager NavManager { get; set; } = null!;

    /// <summary>
    /// Guards executionAgents and the selection sets, which the fleet sync and the script callbacks
    /// both change.
    /// </summary>
    private readonly object executionLock = new();
    /// <summary>
    /// Guards executionPersistDebounceCts, so checking whether a write is pending and cancelling it
    /// happen as one step.
    /// </summary>
    private readonly object executionPersistSync = new();
    /// <summary>
    /// Guards executionUiRefreshDebounceCts in the same way.
    /// </summary>
    private readonly object executionUiRefreshSync = new();
    /// <summary>
    /// Count 1 of 1, so at most one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim executionPersistSemaphore = new(1, 1);
    private readonly SemaphoreSlim executionAutoContinueSemaphore = new(1, 1);
    private readonly ExecutionProjectionMapper executionProjectionMapper = new();

    /// <summary>
    /// Keyed by agent id and rebuilt whole on each fleet sync. It includes archived agents, which
    /// rendering and selection then filter out.
    /// </summary>
    private readonly Dictionary<Guid, AgentFleetAgentSnapshot> executionAgents = new();
    /// <summary>
    /// Pruned on each fleet sync of agents that are gone or archived. The primary
    /// selectedExecutionAgentId is kept inside this set or cleared.
    /// </summary>
    private readonly HashSet<Guid> selectedExecutionAgentIds = new();
    private readonly HashSet<Guid> executionAutoContinueAgentIds = new();
    private readonly Dictionary<Guid, string> executionAutoContinueIssuedInstructions = new();
    private readonly List<AgentFleetActivityEvent> executionInspectorActivities = new();
    private readonly List<AgentFleetArtifactRecord> executionInspectorArtifacts = new();
    private readonly List<AgentFleetEvaluationRecord> executionInspectorEvaluations = new();
    /// <summary>
    /// Most recent first, with no case-insensitive duplicates, capped at
    /// MaxProjectPathHistoryEntries, and mirrored to browser storage.
    /// </summary>
    private readonly List<string> projectPathHistory = new();
    private List<ProjectAiInsightCard> insightCards = new();

    /// <summary>
    /// Set by fleet syncs and cleared by RenderExecutionAgentsAsync, so many changes between
    /// renders cost one script call.
    /// </summary>
    private bool executionAgentsJsDirty;
    private string executionStatusMessage = "";
    private string executionInspectorErrorMessage = "";
    private string executionInspectorRefreshKey = "";
    /// <summary>
    /// MinValue stands before any real refresh time.
    /// </summary>
    private DateTime executionInspectorLastRefreshAtUtc = DateTime.MinValue;
    private string executionBudgetTokenLimitInput = "";
    private string executionBudgetPointLimitInput = "";
    private string executionBudgetCostLimitInput = "";
    private bool executionBudgetAutoPause = true;
    private string lastPersistedAgentCommandSignature = "";

    private string projectPathInput = "";
    /// <summary>
    /// Matches the default branch of GetCurrentViewHint and is compared case-insensitively by
    /// GetLensClass.
    /// </summary>
    private string currentLens = "all-class-map";
    private string selectedAiLevel = "standard";
    private string aiStatusMessage = "";
    private string aiNarrative = "";
    private string insightSearchQuery = "";
    private bool showInheritanceEdges = true;
    private bool showImportEdges = true;
    private TimeSpan recentChangeWindow = TimeSpan.FromMinutes(30);

    private string agentCommandGoalInput = "";
    private string agentCommandStatusMessage = "";
    private string agentCommandEditorTitle = "";
    private string agentCommandEditorObjective = "";
    private string agentCommandEditorConstraints = "";
    private string agentCommandEditorPlannerSummary = "";
    private string agentCommandEditorPlannedSkills = "";
    private string agentCommandEditorPlannedTools = "";
    private string agentCommandEditorPlannedConcepts = "";

    private string codeNoteGoalInput = "";
    private string codeNoteStatusMessage = "";
    private string codeNoteEditorTitle = "";
    private string codeNoteEditorBody = "";
    private string codeNoteEditorWhy = "";
    private string codeNoteEditorRelatedFiles = "";
    private string codeNoteEditorRelatedNamespaces = "";
    private string codeNoteEditorRelatedSymbols = "";
    private string codeNoteEditorAcceptanceCriteria = "";

    /// <summary>
    /// In the lifecycle here, it is created only on the first render of the execution route and is
    /// cancelled and disposed in DisposeAsync.
    /// </summary>
    private CancellationTokenSource? executionSessionCts;

    // ---- Lifecycle ----

    protected override void OnInitialized()
    {
        // Only the path counts, so a query string or fragment does not change the route.
        isExecutionRoute = IsExecutionRoutePath(new Uri(NavManager.Uri).AbsolutePath);
        // Restores the camera that an earlier instance cached for the execution route.
        if (isExecutionRoute && cachedExecutionRouteCameraState is { } cachedCamera)
        {
            executionCameraX = cachedCamera.X;
            executionCameraY = cachedCamera.Y;
        }

        // Every subscription here is undone in DisposeAsync; each handler marshals onto the
        // renderer through InvokeAsync.
        StateService.OnChange += OnCodeStateChanged;
        FleetService.OnChanged += OnFleetChanged;
        ExecutionViewState.OnSelectionChanged += OnExecutionViewSelectionChanged;
        NavManager.LocationChanged += OnLocationChanged;
        // force: true clears the editor node ids when nothing is selected, so the first selection
        // always loads into the editors.
        SyncCodeNoteEditorFromSelection(force: true);
        SyncAgentCommandEditorFromSelection(force: true);
    }

    /// <summary>
    /// /code and /agent share this component and it takes no parameters, so moving between them
    /// inside the app keeps the same instance without a new render: the route is read again here
    /// and the script and fleet follow it. Leaving for another page changes nothing.
    /// </summary>
    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        var path = new Uri(e.Location).AbsolutePath;
        var executionRoute = IsExecutionRoutePath(path);
        // Stops when the target is neither route, or is the same route as now. For example, /code
        // to another page returns here, and /agent to /agent?tab=x also returns.
        if ((!executionRoute && !IsCodeWorkspaceRoutePath(path)) || executionRoute == isExecutionRoute)
            return;

        // Runs on the component's dispatcher, because the new route state and StateHasChanged must
        // be applied there.
        _ = InvokeAsync(async () =>
        {
            isExecutionRoute = executionRoute;
            // Before the first render the script is not bound yet, so only the flag and fleet
            // snapshot change here, and the first render then reads the new flag.
            if (isJsReady)
            {
                // Turning back to the code route reloads the graph with force, so it is drawn
                // again after being hidden.
                await JS.InvokeVoidAsync("codeAgent.setExecutionMode", isExecutionRoute);
                if (isExecutionRoute)
                    await RestoreExecutionStateAsync();
                else
                    await EnsureProjectGraphLoadedAsync(force: true);
            }

            SyncExecutionFleetSnapshot();
            StateHasChanged();
        });
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
        {
            if (hasPendingGraphRender && isJsReady)
            {
                // Cleared before the await, so a request made during the render sets it again for
                // the next pass.
                hasPendingGraphRender = false;
                await RenderProjectGraphAsync();
            }

            // A fleet change marks the agents dirty; they are read afresh from the fleet and
            // handed to the script once per render.
            if (isExecutionRoute && isJsReady && executionAgentsJsDirty)
            {
                SyncExecutionFleetSnapshot();
                await RenderExecutionAgentsAsync();
            }

            return;
        }

        // Handed to codeAgent.init so the script can call the JSInvokable methods below; it is
        // disposed in DisposeAsync.
        dotNetHelper = DotNetObjectReference.Create(this);
        var history = await BrowserStorage.GetJsonAsync<List<string>>(ProjectPathHistoryStorageKey);
        if (history != null)
        {
            projectPathHistory.Clear();
            // Blank entries are dropped and the list is cut to the cap, even if the stored list
            // grew past it.
            projectPathHistory.AddRange(history.Where(path => !string.IsNullOrWhiteSpace(path)).Take(MaxProjectPathHistoryEntries));
        }

        // Precedence: the project already open, then the newest history entry, then empty.
        projectPathInput = StateService.ProjectRootPath ?? projectPathHistory.FirstOrDefault() ?? "";

        // The code-agent script binds to #code-master-viewport on its first call; the execution
        // route keeps that viewport hidden.
        isJsReady = true;
        // isJsReady is already true, so calls made from here on, including from OnLocationChanged,
        // go to the script.
        await JS.InvokeVoidAsync("codeAgent.init", dotNetHelper);
        await JS.InvokeVoidAsync("codeAgent.setExecutionMode", isExecutionRoute);
        // Both routes restore the saved fleet and agent commands the page persists.
        await RestoreExecutionStateAsync();
        if (isExecutionRoute)
        {
            executionSessionCts = new CancellationTokenSource();
            // Runs in the background with the session token, so disposing the page cancels it.
            _ = MarkExecutionAgentsLoadedWhenSessionReadyAsync(ExecutionInspectorAutoRefreshIntervalMs, executionSessionCts.Token);
        }
        else
        {
            // Filters and lens are applied before loading, and the load is forced when a graph
            // render was asked for before the script was ready; that load covers the pending
            // render, so the flag is cleared.
            await ApplyGraphFiltersAsync();
            await ApplyLensAsync();
            await EnsureProjectGraphLoadedAsync(force: hasPendingGraphRender);
            hasPendingGraphRender = false;
        }

        StateHasChanged();
    }

    public async ValueTask DisposeAsync()
    {
        // Handlers are unhooked first, so no event starts work while the page is being torn down.
        StateService.OnChange -= OnCodeStateChanged;
        FleetService.OnChanged -= OnFleetChanged;
        ExecutionViewState.OnSelectionChanged -= OnExecutionViewSelectionChanged;
        NavManager.LocationChanged -= OnLocationChanged;
        executionSessionCts?.Cancel();
        executionSessionCts?.Dispose();
        lock (executionUiRefreshSync)
        {
            executionUiRefreshDebounceCts?.Cancel();
        }

        // A pending debounced write is flushed now, so leaving the page keeps the last state.
        var hadPendingPersist = false;
        // Checked and cancelled under the lock, but the write is awaited outside it, since an
        // await cannot sit inside a lock block.
        lock (executionPersistSync)
        {
            if (executionPersistDebounceCts is { IsCancellationRequested: false })
            {
                executionPersistDebounceCts.Cancel();
                hadPendingPersist = true;
            }
        }

        if (hadPendingPersist)
        {
            await PersistExecutionStateAsync();
        }

        // Cached under the route the page is leaving, so the next instance on that route starts
        // from this camera.
        var camera = new CodeAgentCameraState(executionCameraX, executionCameraY);
        if (isExecutionRoute) cachedExecutionRouteCameraState = camera;
        else cachedCodeRouteCameraState = camera;
        dotNetHelper?.Dispose();
    }

    /// <summary>
    /// Hands the fleet's live agents and the agent commands to the execution canvas script, one
    /// entry per agent with its place, state and whether it is selected; the dirty flag is cleared
    /// before the call, so a change during the call marks it again.
    /// </summary>
    private async Task RenderExecutionAgentsAsync()
    {
        executionAgentsJsDirty = false;
        List<object> agents;
        // The list is built under the lock so a concurrent fleet sync cannot change
        // executionAgents while it is enumerated; the script call comes after the lock is
        // released.
        lock (executionLock)
        {
            agents = executionAgents.Values
                .Where(agent => !agent.IsArchived)
                .OrderBy(agent => agent.Sequence)
                .Select(agent => (object)new
                {
                    // The "D" form (hyphenated, no braces) is what the script sends back and what
                    // SelectExecutionAgentFromJs parses.
                    id = agent.Id.ToString("D"),
                    name = agent.Name,
                    role = agent.RoleLabel,
                    state = GetExecutionAgentStateClass(agent.State),
                    stateText = agent.StateText,
                    activity = agent.ActivityLine,
                    x = agent.XOffset,
                    y = agent.Y,
                    selected = selectedExecutionAgentIds.Contains(agent.Id),
                    autoContinue = executionAutoContinueAgentIds.Contains(agent.Id)
                })
                .ToList();
        }

        // The agent commands (New Agent, the quickbar) are drawn in a row below the workers.
        var commands = AgentCommandService.GetAgentCommands();
        // Commands are centred on x = 0, 240 apart. With 3 commands the offsets are -1, 0 and 1
        // steps, giving -240, 0 and 240; with 4 they are -1.5 to 1.5 steps, giving -360, -120, 120
        // and 360. A single command sits at 0.
        agents.AddRange(commands.Select((node, index) => (object)new
        {
            id = node.Id.ToString("D"),
            name = node.Prompt,
            role = "Agent",
            state = "idle",
            stateText = AgentCommandService.GetStatus(node).ToString(),
            x = (index - (commands.Count - 1) / 2.0) * 240,
            y = 240.0
        }));

        try
        {
            await JS.InvokeVoidAsync("codeAgent.renderExecutionAgents", agents);
        }
        catch (JSException)
        {
            // Only script errors are caught; the flag is set again so the next render retries the
            // call.
            executionAgentsJsDirty = true;
        }
    }

    /// <summary>
    /// The state class the execution node styles know: running, queued, planning, waiting,
    /// paused, completed, failed, stopped, or idle.
    /// </summary>
    private static string GetExecutionAgentStateClass(AgentFleetState state) => state switch
    {
        AgentFleetState.Running or AgentFleetState.Acting or AgentFleetState.Executing or AgentFleetState.RunningTool => "running",
        AgentFleetState.Queued or AgentFleetState.Scheduled => "queued",
        AgentFleetState.Planning or AgentFleetState.Deciding or AgentFleetState.Learning => "planning",
        AgentFleetState.WaitingTool or AgentFleetState.Waiting or AgentFleetState.AwaitingApproval => "waiting",
        AgentFleetState.Paused => "paused",
        AgentFleetState.Completed => "completed",
        AgentFleetState.Failed or AgentFleetState.Error => "failed",
        AgentFleetState.Stopped => "stopped",
        _ => "idle"
    };

    /// <summary>
    /// Called by the execution canvas script when an agent is clicked: it becomes the selection,
    /// or joins it when additive (shift or ctrl held), and the inspector follows.
    /// </summary>
    [JSInvokable]
    public async Task SelectExecutionAgentFromJs(string agentId, bool additive)
    {
        // Ignored on the code route and for ids that do not parse as a Guid.
        if (!isExecutionRoute || !Guid.TryParse(agentId, out var parsedId))
            return;

        lock (executionLock)
        {
            // Additive keeps the current selection and adds the clicked id; either way the clicked
            // agent is the preferred primary.
            var ids = additive ? selectedExecutionAgentIds.Append(parsedId).ToList() : new List<Guid> { parsedId };
            SetExecutionSelectionLocked(ids, preferredPrimaryId: parsedId);
        }

        // Published after the lock is released; PublishExecutionSelection copies the selection
        // under its own lock.
        PublishExecutionSelection();
        MarkExecutionAgentsJsDirty();
        StateHasChanged();
        await RefreshExecutionInspectorAsync(force: true, showLoading: true);
    }

    /// <summary>Called by the code-agent script when a graph node is clicked: it becomes the project graph selection.</summary>
    [JSInvokable]
    public async Task SelectProjectGraphNodeFromJs(string nodeId)
    {
        // The id is matched against the current graph snapshot; an unknown id or a call on the
        // execution route does nothing.
        var node = StateService.CurrentProjectGraphSnapshot.Nodes.FirstOrDefault(n => n.Id == nodeId);
        if (isExecutionRoute || node is null)
            return;

        StateService.CurrentProjectGraphSelection = new ProjectGraphSelectionContext(
            node.Id, node.FilePath, node.Label, node.Kind, node.Line, null, node.FileId);
        // The script's bool result is not used.
        await JS.InvokeAsync<bool>("codeAgent.focusGraphNode", node.Id);
    }

    /// <summary>Called by the code-agent script when a memo note is clicked: it becomes the selected node.</summary>
    [JSInvokable]
    public async Task SelectCanvasNodeFromJs(string nodeId)
    {
        // Memo notes have Guid ids, so any other id is ignored.
        if (!Guid.TryParse(nodeId, out var id))
            return;

        await SelectCanvasNode(id);
        StateHasChanged();
    }

    /// <summary>
    /// force: false leaves the editor fields, and any edits in them, alone unless the selected node
    /// or its UpdatedAt ticks changed.
    /// </summary>
    private void OnCodeStateChanged()
    {
        _ = InvokeAsync(() =>
        {
            SyncCodeNoteEditorFromSelection(force: false);
            SyncAgentCommandEditorFromSelection(force: false);
            StateHasChanged();
        });
    }

    private void OnExecutionViewSelectionChanged()
    {
        _ = InvokeAsync(() =>
        {
            ApplySelectionFromExecutionViewState();
            StateHasChanged();
        });
    }

    // ---- Older-API call forms: these are the forms the current callers use ----

    /// <summary>
    /// Both reloads need a fresh read past the selection-signature and interval checks.
    /// </summary>
    private Task RefreshExecutionInspectorAsync(bool forceOutcomeReload, bool forceApprovalReload) =>
        RefreshExecutionInspectorAsync(force: forceOutcomeReload || forceApprovalReload);

    /// <summary>
    /// persistImmediatelyIfPending writes at once when a debounced write is already waiting;
    /// flushRemote writes at once, so the state reaches storage before the fleet moves on.
    /// </summary>
    private void ScheduleExecutionStatePersist(int delayMs, bool persistImmediatelyIfPending = false, bool flushRemote = false)
    {
        // Example: flushRemote, or persistImmediatelyIfPending with a write already waiting, gives
        // a delay of 0; otherwise delayMs is used. The agents are always marked dirty.
        bool pending;
        lock (executionPersistSync)
        {
            pending = executionPersistDebounceCts is { IsCancellationRequested: false };
        }

        var immediate = flushRemote || (persistImmediatelyIfPending && pending);
        ScheduleExecutionStatePersist(delayMs: immediate ? 0 : delayMs, markExecutionAgentsDirty: true);
    }

    // ---- Project and lens ----

    private async Task OpenProjectAsync()
    {
        // Null input is treated as empty, and surrounding spaces are removed before the path is
        // used and stored.
        var path = (projectPathInput ?? "").Trim();
        if (string.IsNullOrWhiteSpace(path) || isProjectBusy)
        {
            // While busy, the current message is kept; an empty path gets the prompt to enter one.
            projectStatusMessage = string.IsNullOrWhiteSpace(path) ? "프로젝트 경로를 입력하세요." : projectStatusMessage;
            return;
        }

        // Blocks repeated clicks while the open is awaited; the finally block resets the flag even
        // when the open throws.
        isProjectBusy = true;
        try
        {
            var opened = await StateService.OpenProjectAsync(path);
            projectStatusMessage = opened ? $"프로젝트를 열었습니다: {path}" : $"프로젝트를 열 수 없습니다: {path}";
            if (opened)
            {
                // Moves the path to the front with no case-insensitive duplicate. For example, [A,
                // B, C] with "b" opened becomes [b, A, C], stored as typed, then cut to the cap.
                projectPathHistory.RemoveAll(entry => string.Equals(entry, path, StringComparison.OrdinalIgnoreCase));
                projectPathHistory.Insert(0, path);
                if (projectPathHistory.Count > MaxProjectPathHistoryEntries)
                    projectPathHistory.RemoveRange(MaxProjectPathHistoryEntries, projectPathHistory.Count - MaxProjectPathHistoryEntries);
                await BrowserStorage.SetJsonAsync(ProjectPathHistoryStorageKey, projectPathHistory);
                // The graph and lens are redrawn only when the open succeeds; on failure the
                // previous graph stays.
                await RenderProjectGraphAsync();
                await ApplyLensAsync();
            }
        }
        finally
        {
            isProjectBusy = false;
        }
    }

    private async Task RefreshProjectAsync()
    {
        // Does nothing with no project open or while another project call runs.
        if (isProjectBusy || string.IsNullOrWhiteSpace(StateService.ProjectRootPath)) return;
        isProjectBusy = true;
        try
        {
            await StateService.RefreshProjectSymbolsAsync();
            projectStatusMessage = "프로젝트를 새로 읽었습니다.";
            await RenderProjectGraphAsync();
            // Recently changed nodes are marked again after the graph is redrawn.
            await ApplyRecentlyChangedNodesAsync();
        }
        finally
        {
            isProjectBusy = false;
        }
    }

    private async Task CloseProjectSessionAsync()
    {
        if (isProjectBusy) return;
        isProjectBusy = true;
        try
        {
            await StateService.CloseProjectAsync();
            // The AI layer belongs to the closed project, so its cards, narrative and status are
            // cleared.
            insightCards = new List<ProjectAiInsightCard>();
            aiNarrative = "";
            aiStatusMessage = "";
            projectStatusMessage = "프로젝트를 닫았습니다.";
            await RenderProjectGraphAsync();
        }
        finally
        {
            isProjectBusy = false;
        }
    }

    private string GetLensClass(string lens) =>
        string.Equals(currentLens, lens, StringComparison.OrdinalIgnoreCase) ? "code-lens-btn active" : "code-lens-btn";

    private async Task SetLensAsync(string lens)
    {
        currentLens = lens;
        await ApplyLensAsync();
    }

    /// <summary>
    /// Any lens not listed gets the All Class Map hint.
    /// </summary>
    private string GetCurrentViewHint() => currentLens switch
    {
        "feature-map" => "Feature Map: 기능 단위로 묶은 프로젝트 지도입니다.",
        "annotated-code-flow" => "Annotated Code Flow: AI 주석이 붙은 코드 흐름입니다.",
        _ => "All Class Map: 모든 클래스와 관계를 보여 줍니다."
    };

    private async Task OnAiLevelChangedAsync()
    {
        await RefreshAiLayerAsync(force: false);
        await RenderAiSnapshotAsync();
    }

    private async Task RefreshAiLayerAsync(bool force)
    {
        // Only one refresh runs at a time: a call while one is running returns at once, without
        // queueing, and nothing happens with no project open.
        if (isAiRefreshInFlight || string.IsNullOrWhiteSpace(StateService.ProjectRootPath)) return;
        isAiRefreshInFlight = true;
        aiStatusMessage = "AI 레이어를 갱신하는 중...";
        try
        {
            var snapshot = await StateService.RefreshProjectAiAnnotationsAsync(selectedAiLevel, force);
            isAiSetupRequired = snapshot.SetupRequired;
            // A null key-node list counts as 0.
            aiKeyNodeCount = snapshot.KeyNodeIds?.Count ?? 0;
            aiNarrative = snapshot.Narrative ?? "";
            ApplyInsightCards(snapshot.InsightCards);
            // The setup message wins over whatever status the snapshot carries.
            aiStatusMessage = snapshot.SetupRequired
                ? "AI 설정이 필요합니다. 설정에서 모델을 연결하세요."
                : string.IsNullOrWhiteSpace(snapshot.Status) ? "" : snapshot.Status;
        }
        catch (Exception ex)
        {
            // Any failure becomes a status message instead of propagating; the in-flight flag is
            // reset in finally.
            aiStatusMessage = "AI 레이어 갱신 실패: " + ex.Message;
        }
        finally
        {
            isAiRefreshInFlight = false;
        }
    }

    /// <summary>
    /// The graph script shows the recently changed nodes of the refreshed layer.
    /// </summary>
    private async Task RenderAiSnapshotAsync()
    {
        await ApplyRecentlyChangedNodesAsync();
        StateHasChanged();
    }

    // ---- Agent commands ----

    private NodeModel? GetSelectedAgentCommandNode()
    {
        var selected = StateService.SelectedNode;
        // The selection counts only when it is an agent command node, so selecting any other node
        // yields null.
        return AgentCommandService.IsAgentCommandNode(selected) ? selected : null;
    }

    private IReadOnlyList<NodeModel> GetLinkedCodeNotesForCommand(NodeModel? command) =>
        command == null
            ? Array.Empty<NodeModel>()
            : CodeNoteService.GetCodeNotes(AgentCommandService.GetLinkedCodeNoteNodeIds(command));

    private int GetAgentCommandCount() => AgentCommandService.GetAgentCommands().Count;

    /// <summary>
    /// Both Planned and Ready count as planned.
    /// </summary>
    private int GetPlannedAgentCommandCount() =>
        AgentCommandService.GetAgentCommands().Count(node => AgentCommandService.GetStatus(node) is AgentCommandStatus.Planned or AgentCommandStatus.Ready);

    private int GetRunningAgentCommandCount() =>
        AgentCommandService.GetAgentCommands().Count(node => AgentCommandService.GetStatus(node) == AgentCommandStatus.Running);

    private void SyncAgentCommandEditorFromSelection(bool force)
    {
        var node = GetSelectedAgentCommandNode();
        if (node == null)
        {
            // With nothing selected, force clears the id so the next selection always reloads;
            // without force, the fields keep their text.
            if (force) agentCommandEditorNodeId = null;
            return;
        }

        // UpdatedAt ticks act as a version. The same node with the same ticks keeps the user's
        // edits; a saved change or a different node reloads every field.
        var ticks = node.UpdatedAt.Ticks;
        if (!force && agentCommandEditorNodeId == node.Id && agentCommandEditorVersionTicks == ticks) return;
        agentCommandEditorNodeId = node.Id;
        agentCommandEditorVersionTicks = ticks;
        agentCommandEditorTitle = node.Prompt ?? "";
        agentCommandEditorObjective = AgentCommandService.GetObjective(node);
        agentCommandEditorConstraints = AgentCommandService.GetConstraints(node);
        agentCommandEditorMode = AgentCommandService.GetMode(node);
        agentCommandEditorRequestedRole = AgentCommandService.GetRequestedRole(node);
        agentCommandEditorPlannerSummary = AgentCommandService.GetPlannerSummary(node);
        agentCommandEditorPlannedSkills = string.Join("\n", AgentCommandService.GetPlannedSkills(node));
        agentCommandEditorPlannedTools = string.Join("\n", AgentCommandService.GetPlannedTools(node));
        agentCommandEditorPlannedConcepts = string.Join("\n", AgentCommandService.GetPlannedConcepts(node));
    }

    private Task CreateAgentCommandNoteAsync()
    {
        if (isAgentCommandBusy) return Task.CompletedTask;
        isAgentCommandBusy = true;
        try
        {
            var objective = (agentCommandGoalInput ?? "").Trim();
            // An empty objective gives the title "Agent"; otherwise the objective is brought to
            // one line with 48 as its limit.
            var title = string.IsNullOrWhiteSpace(objective) ? "Agent" : NormalizeSingleLine(objective, 48);
            var nodeId = AgentCommandService.AddAgentCommand(new AgentCommandDraft(title, objective, null, AgentCommandMode.Next, AgentRole.Agent));
            // The new node is selected, so the forced editor sync below loads it.
            StateService.SelectNode(nodeId);
            agentCommandGoalInput = "";
            agentCommandStatusMessage = "Agent를 생성했습니다.";
            if (isExecutionRoute) executionStatusMessage = agentCommandStatusMessage;
            SyncAgentCommandEditorFromSelection(force: true);
            // Written at once if a write is already waiting, otherwise after the usual delay.
            ScheduleExecutionStatePersist(ExecutionStatePersistDelayMs, persistImmediatelyIfPending: true);
        }
        finally
        {
            isAgentCommandBusy = false;
        }

        return Task.CompletedTask;
    }

    private async Task ExecuteSelectedAgentCommandAsync()
    {
        var command = GetSelectedAgentCommandNode();
        // Busy and no selection both stop here with the same message.
        if (command == null || isAgentCommandBusy)
        {
            agentCommandStatusMessage = "먼저 실행할 Agent를 선택하세요.";
            return;
        }

        var objective = AgentCommandService.GetObjective(command);
        if (string.IsNullOrWhiteSpace(objective))
        {
            agentCommandStatusMessage = "Agent의 목표가 비어 있습니다.";
            return;
        }

        isAgentCommandBusy = true;
        try
        {
            var constraints = AgentCommandService.GetConstraints(command);
            // Constraints are appended under a "Constraints:" header. For example, objective "Add
            // tests" with constraint "No new packages" becomes "Add tests\n\nConstraints:\nNo new
            // packages".
            var instruction = string.IsNullOrWhiteSpace(constraints) ? objective : $"{objective}\n\nConstraints:\n{constraints}";
            var linkedNotes = AgentCommandService.GetLinkedCodeNoteNodeIds(command);
            // Linked code notes travel as code context refs, and the tag marks the mission as
            // coming from an agent command.
            var missionId = await FleetService.SubmitMissionAsync(new MissionRequest(
                instruction,
                StateService.GetCodeContextRefsForNodes(linkedNotes),
                RequestedRole: AgentCommandService.GetRequestedRole(command),
                Tags: new[] { "agent-command" }));
            // Links the command to its mission; AutoSyncAgentCommandsFromFleetAsync later finishes
            // the command through this link.
            AgentCommandService.UpdateAgentCommand(command.Id, new AgentCommandPatch(
                Status: AgentCommandStatus.Running,
                LinkedMissionId: missionId,
                LastExecutedAtUtc: DateTime.UtcNow),
                "Execute agent command");
            agentCommandStatusMessage = $"미션을 제출했습니다. Mission: {missionId:D}";
            // The fleet is read at once, so the mission's agent appears without waiting for a
            // fleet event.
            SyncExecutionFleetSnapshot();
            ScheduleExecutionStatePersist(ExecutionStatePersistDelayMs, persistImmediatelyIfPending: true);
        }
        finally
        {
            isAgentCommandBusy = false;
        }
    }

    private void RestorePersistedAgentCommands(List<NodeModel>? nodes)
    {
        if (nodes == null || nodes.Count == 0) return;
        // Only agent command nodes not already present are added; commands already in the state
        // are kept as they are, not overwritten. For example, saved [A, B] with A present adds
        // only B.
        var existing = AgentCommandService.GetAgentCommands().Select(node => node.Id).ToHashSet();
        var missing = nodes.Where(node => AgentCommandService.IsAgentCommandNode(node) && !existing.Contains(node.Id)).ToList();
        if (missing.Count > 0) StateService.AddNodes(missing);
    }

    /// <summary>
    /// Marks each agent command whose mission the fleet finished as completed or failed.
    /// </summary>
    private Task AutoSyncAgentCommandsFromFleetAsync()
    {
        // Archived missions are included, so a command whose agent was archived still resolves.
        // ToDictionary needs mission ids to be unique.
        var missions = FleetService.GetSnapshot(includeArchived: true).Missions.ToDictionary(mission => mission.Id);
        foreach (var command in AgentCommandService.GetAgentCommands())
        {
            // Only Running commands move; a mission in any state other than Completed or Failed
            // leaves the command unchanged.
            if (AgentCommandService.GetStatus(command) != AgentCommandStatus.Running) continue;
            // Skipped when no mission is linked or the linked mission is not in the snapshot.
            if (AgentCommandService.GetLinkedMissionId(command) is not Guid missionId || !missions.TryGetValue(missionId, out var mission)) continue;
            var status = mission.State switch
            {
                AgentFleetMissionState.Completed => AgentCommandStatus.Completed,
                AgentFleetMissionState.Failed => AgentCommandStatus.Failed,
                _ => (AgentCommandStatus?)null
            };
            if (status.HasValue)
                AgentCommandService.UpdateAgentCommand(command.Id, new AgentCommandPatch(Status: status), "Sync agent command from fleet");
        }

        return Task.CompletedTask;
    }

    // ---- Code notes ----

    private NodeModel? GetSelectedCodeNoteNode()
    {
        var ids = StateService.GetSelectedCodeNoteNodeIds();
        // Only the first selected code note drives the editor.
        return ids.Count == 0 ? null : CodeNoteService.GetCodeNotes(new[] { ids[0] }).FirstOrDefault();
    }

    private IReadOnlyList<NodeModel> GetCodeNoteCanvasNodes() => CodeNoteService.GetCodeNotes();

    private int GetCodeNoteCount() => CodeNoteService.GetCodeNotes().Count;

    private int GetApprovedCodeNoteCount() =>
        CodeNoteService.GetCodeNotes().Count(node => CodeNoteService.GetStatus(node) == CodeNoteStatus.Approved);

    private int GetOutOfSyncCodeNoteCount() =>
        CodeNoteService.GetCodeNotes().Count(node => CodeNoteService.GetSyncState(node) == CodeNoteSyncState.OutOfSync);

    private void SyncCodeNoteEditorFromSelection(bool force)
    {
        var node = GetSelectedCodeNoteNode();
        if (node == null)
        {
            if (force) codeNoteEditorNodeId = null;
            return;
        }

        var ticks = node.UpdatedAt.Ticks;
        if (!force && codeNoteEditorNodeId == node.Id && codeNoteEditorVersionTicks == ticks) return;
        codeNoteEditorNodeId = node.Id;
        codeNoteEditorVersionTicks = ticks;
        codeNoteEditorTitle = node.Prompt ?? "";
        codeNoteEditorBody = node.Response ?? "";
        codeNoteEditorWhy = node.Metadata?.GetValueOrDefault(CodeNoteKeys.Why) ?? "";
        // A missing or unparsable kind falls back to Source.
        codeNoteEditorKind = Enum.TryParse<CodeNoteKind>(node.Metadata?.GetValueOrDefault(CodeNoteKeys.CodeNoteKind), out var kind) ? kind : CodeNoteKind.Source;
        codeNoteEditorRelatedFiles = string.Join("\n", CodeNoteService.GetRelatedFiles(node));
        codeNoteEditorRelatedNamespaces = string.Join("\n", CodeNoteService.GetRelatedNamespaces(node));
        codeNoteEditorRelatedSymbols = string.Join("\n", CodeNoteService.GetRelatedSymbols(node));
        codeNoteEditorAcceptanceCriteria = string.Join("\n", ReadCodeNoteList(node, CodeNoteKeys.AcceptanceCriteriaJson));
    }

    private static IReadOnlyList<string> ReadCodeNoteList(NodeModel node, string key)
    {
        var json = node.Metadata?.GetValueOrDefault(key);
        // Missing or blank JSON, malformed JSON and a JSON null all give an empty list.
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<string>();
        try
        {
            return global::System.Text.Json.JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>();
        }
        catch (global::System.Text.Json.JsonException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// One value per line; blank lines are dropped and each value is trimmed.
    /// </summary>
    private static List<string> SplitCodeNoteLines(string? text) =>
        (text ?? "").Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).ToList();

    private static void AppendUniqueCodeNoteValue(List<string> merged, HashSet<string> seen, string? value)
    {
        // The trimmed value is what gets stored; null or blank is skipped, and duplicate detection
        // follows the comparer of the set passed in.
        var trimmed = value?.Trim();
        if (!string.IsNullOrEmpty(trimmed) && seen.Add(trimmed)) merged.Add(trimmed);
    }

    private static string FormatCodeNoteTimestamp(DateTime? utc) =>
        utc.HasValue ? utc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : "-";

    private static string GetArtifactFileName(string? path) =>
        string.IsNullOrWhiteSpace(path) ? "-" : Path.GetFileName(path.Replace('\\', '/').TrimEnd('/'));

    private NodeModel? FindCodeNoteArtifactPreviewNode(string? path) =>
        string.IsNullOrWhiteSpace(path)
            ? null
            : StateService.AllNodes.FirstOrDefault(node =>
                node.Metadata != null
                && node.Metadata.TryGetValue(CodeNoteArtifactPreviewPathKey, out var previewPath)
                && string.Equals(previewPath, path, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Opens an output artifact of a code note as a preview note beside it, reading the file
    /// through the bridge; an existing preview of the same path is selected instead.
    /// </summary>
    private async Task OpenCodeNoteArtifactPreviewAsync(CodeNoteArtifactOpenRequest request)
    {
        // Opening the same artifact again selects the preview it already has instead of adding
        // another.
        var existing = FindCodeNoteArtifactPreviewNode(request.ArtifactPath);
        if (existing != null)
        {
            StateService.SelectNode(existing.Id);
            return;
        }

        var document = await ReadExecutionResultDocumentFromJs(request.ArtifactPath);
        // A missing or unreadable file leaves only a status message, built from the payload's
        // Error.
        if (!document.Exists)
        {
            codeNoteStatusMessage = $"산출물을 열 수 없습니다: {document.Error}";
            return;
        }

        // Without the source note, the preview is placed from 0 with the default width.
        var source = StateService.GetNodeClone(request.NoteId);
        // Placed 40 to the right of the source note's right edge: for a source at X 100 that is
        // 320 wide, the preview sits at X 460, with the same Y.
        var preview = new NodeModel
        {
            Id = Guid.NewGuid(),
            Prompt = document.Title,
            Response = document.Content,
            ContentType = "text",
            PositionX = (source?.PositionX ?? 0) + (source?.Width ?? CodeNoteService.DefaultNodeWidth) + 40,
            PositionY = source?.PositionY ?? 0,
            Width = CodeNoteService.DefaultNodeWidth,
            Height = CodeNoteService.DefaultNodeHeight,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow,
            Metadata = new Dictionary<string, string>
            {
                ["SemanticType"] = CodeNoteArtifactPreviewSemanticType,
                [CodeNoteArtifactPreviewPathKey] = document.Path,
                [CodeNoteArtifactPreviewFormatKey] = document.Format,
                [CodeNoteArtifactPreviewSourceNoteIdKey] = request.NoteId.ToString("D")
            }
        };
        StateService.AddNodes(new[] { preview });
        StateService.SelectNode(preview.Id);
    }

    /// <summary>
    /// Moves linked code notes along with their missions: a finished mission makes its notes
    /// Implemented and in sync, a failed one Blocked and out of sync.
    /// </summary>
    private Task AutoSyncCodeNotesFromFleetAsync()
    {
        // Archived missions are included, as in the agent command sync.
        var missions = FleetService.GetSnapshot(includeArchived: true).Missions.ToDictionary(mission => mission.Id);
        foreach (var note in CodeNoteService.GetCodeNotes())
        {
            // Only notes in Implementing move; a mission in any state other than Completed or
            // Failed leaves the note unchanged.
            if (CodeNoteService.GetStatus(note) != CodeNoteStatus.Implementing) continue;
            if (CodeNoteService.GetLinkedMissionId(note) is not Guid missionId || !missions.TryGetValue(missionId, out var mission)) continue;
            if (mission.State == AgentFleetMissionState.Completed)
            {
                CodeNoteService.UpdateCodeNote(note.Id, new CodeNotePatch(
                    Status: CodeNoteStatus.Implemented, SyncState: CodeNoteSyncState.InSync, LastAppliedAtUtc: DateTime.UtcNow),
                    "Sync code note from fleet");
            }
            else if (mission.State == AgentFleetMissionState.Failed)
            {
                CodeNoteService.UpdateCodeNote(note.Id, new CodeNotePatch(
                    Status: CodeNoteStatus.Blocked, SyncState: CodeNoteSyncState.OutOfSync),
                    "Sync code note from fleet");
            }
        }

        return Task.CompletedTask;
    }

    // ---- Execution fleet ----

    private void SyncExecutionFleetSnapshot()
    {
        // The fleet is read outside the lock and applied inside it.
        var snapshot = FleetService.GetSnapshot(includeArchived: true);
        lock (executionLock)
        {
            // Cleared and refilled, so agents the fleet no longer has drop out; a null agent list
            // leaves the map empty.
            executionAgents.Clear();
            foreach (var agent in snapshot.Agents ?? new List<AgentFleetAgentSnapshot>())
            {
                executionAgents[agent.Id] = agent;
            }

            // Max keeps the local sequence from going down when the snapshot's count is lower.
            executionAgentSequence = Math.Max(executionAgentSequence, snapshot.AgentSequence);
            selectedExecutionAgentIds.RemoveWhere(id => !executionAgents.TryGetValue(id, out var agent) || agent.IsArchived);
            if (selectedExecutionAgentId is Guid primary && !selectedExecutionAgentIds.Contains(primary))
                selectedExecutionAgentId = selectedExecutionAgentIds.FirstOrDefault() is var first && first != Guid.Empty ? first : null;
            SyncExecutionBudgetEditorLocked();
        }

        // Marked dirty so the next render pushes the new agents to the script.
        MarkExecutionAgentsJsDirty();
    }

    /// <summary>
    /// Hydrates the fleet from the mission store; true when agents came back.
    /// </summary>
    private async Task<bool> TryRestoreExecutionFleetFromMissionOpsAsync()
    {
        try
        {
            // Any failure while resuming returns false without syncing.
            await FleetService.ResumeBrowserExecutionAsync();
        }
        catch (Exception)
        {
            return false;
        }

        SyncExecutionFleetSnapshot();
        lock (executionLock)
        {
            // True only when at least one agent is not archived.
            return executionAgents.Values.Any(agent => !agent.IsArchived);
        }
    }

    private void ApplySelectionFromExecutionViewState()
    {
        var ids = ExecutionViewState.GetSelectedAgentIds();
        lock (executionLock)
        {
            // With no selection kept anywhere, the lowest-Sequence live agent is selected, as a
            // restored state without a valid selection does.
            if (ids.Count == 0 && selectedExecutionAgentIds.Count == 0)
                ids = executionAgents.Values.Where(agent => !agent.IsArchived).OrderBy(agent => agent.Sequence).Select(agent => agent.Id).Take(1).ToList();
            // With no ids anywhere and no live agent, the selection is left as it is.
            if (ids.Count == 0) return;
            // updateStatusMessage: false keeps the status line, since this selection came from the
            // shared view state and not from a click.
            SetExecutionSelectionLocked(ids, preferredPrimaryId: ExecutionViewState.GetPrimarySelectedAgentId(), updateStatusMessage: false);
        }
    }

    private void PublishExecutionSelection()
    {
        List<Guid> ids;
        Guid? primary;
        lock (executionLock)
        {
            // Copied under the lock and handed to ExecutionViewState outside it.
            ids = selectedExecutionAgentIds.ToList();
            primary = selectedExecutionAgentId;
        }

        ExecutionViewState.SetSelection(ids, primary);
    }

    private bool TryBuildExecutionAgentNextStep(
        AgentFleetSnapshot snapshot,
        Guid agentId,
        out AgentFleetAgentSnapshot? agent,
        out ExecutionAgentCanvasNextStep? nextStep)
    {
        // False when the agent is not in the snapshot. The mission and work item are optional
        // lookups, and the step counts only when its instruction is not blank.
        agent = snapshot.Agents?.FirstOrDefault(candidate => candidate.Id == agentId);
        nextStep = null;
        if (agent == null) return false;
        var mission = agent.CurrentMissionId is Guid missionId ? snapshot.Missions?.FirstOrDefault(item => item.Id == missionId) : null;
        var workItem = agent.CurrentWorkItemId is Guid workItemId ? snapshot.WorkItems?.FirstOrDefault(item => item.Id == workItemId) : null;
        nextStep = executionProjectionMapper.BuildNextStep(agent, mission, workItem);
        return nextStep != null && !string.IsNullOrWhiteSpace(nextStep.Instruction);
    }

    /// <summary>
    /// Case, surrounding space and runs of white space do not make two instructions different.
    /// </summary>
    private static string NormalizeNextStepInstructionKey(string? instruction) =>
        string.Join(' ', (instruction ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();

    private static bool IsExecutionInstructionAlreadyQueued(AgentFleetAgentSnapshot? agent, string? instruction)
    {
        var key = NormalizeNextStepInstructionKey(instruction);
        // An empty instruction never counts as queued; otherwise it is compared with the active
        // goal and every pending goal.
        if (agent == null || key.Length == 0) return false;
        return NormalizeNextStepInstructionKey(agent.ActiveGoal) == key
            || (agent.PendingGoals ?? new List<string>()).Any(goal => NormalizeNextStepInstructionKey(goal) == key);
    }

    /// <summary>
    /// Only an agent at rest (idle, completed or stopped) is given its next step automatically.
    /// </summary>
    private static bool CanAutoContinueExecutionAgent(ExecutionAgentState state) =>
        state is ExecutionAgentState.Idle or ExecutionAgentState.Completed or ExecutionAgentState.Stopped;

    private Task ApplyExecutionBudgetPolicyAsync() => ConfigureBudgetPolicyAsync();

    private static string GetExecutionModelSummary(AgentFleetAgentSnapshot agent)
    {
        // Blank parts are skipped, so provider "x", model "y" and no effort give "x · y", and no
        // parts at all give "".
        var parts = new[] { agent.ProviderLabel, agent.ModelId, agent.ReasoningEffort }.Where(part => !string.IsNullOrWhiteSpace(part));
        return string.Join(" · ", parts);
    }

    private static string GetExecutionBudgetStatus(AgentFleetAgentSnapshot agent) =>
        agent.Budget == null ? "Tracking only" : (string.IsNullOrWhiteSpace(agent.Budget.StatusText) ? "Tracking only" : agent.Budget.StatusText);

    private static bool HasExecutionBudgetUsage(AgentFleetAgentSnapshot agent) =>
        agent.Budget is { } budget && (budget.TotalTokensUsed > 0 || budget.EstimatedPointsUsed > 0 || budget.EstimatedCostUsd > 0);

    private static string GetExecutionBudgetUsage(AgentFleetAgentSnapshot agent)
    {
        var budget = agent.Budget ?? new AgentFleetBudgetSnapshot();
        // Counts use the current culture's N0 grouping; the cost is invariant with up to four
        // decimals, so 2 shows as "$2" and 0.25 as "$0.25".
        return $"{budget.TotalTokensUsed:N0} tokens · {budget.EstimatedPointsUsed:N0}P · ${budget.EstimatedCostUsd.ToString("0.####", CultureInfo.InvariantCulture)}";
    }

    private static bool HasExecutionBudgetLimits(AgentFleetAgentSnapshot agent) =>
        agent.Budget is { } budget && (budget.TokenBudgetLimit.HasValue || budget.PointBudgetLimit.HasValue || budget.CostBudgetLimitUsd.HasValue);

    private static string GetExecutionBudgetLimits(AgentFleetAgentSnapshot agent)
    {
        var budget = agent.Budget ?? new AgentFleetBudgetSnapshot();
        var limits = new List<string>();
        // Only limits that are set are listed, with "auto-pause" added when the flag is on; no
        // limits give "".
        if (budget.TokenBudgetLimit is int tokens) limits.Add($"{tokens:N0} tokens");
        if (budget.PointBudgetLimit is int points) limits.Add($"{points:N0}P");
        if (budget.CostBudgetLimitUsd is decimal cost) limits.Add("$" + cost.ToString("0.####", CultureInfo.InvariantCulture));
        if (budget.AutoPauseWhenLimitExceeded) limits.Add("auto-pause");
        return string.Join(" · ", limits);
    }

    private static bool HasExecutionDecisionSummary(AgentFleetAgentSnapshot agent) =>
        !string.IsNullOrWhiteSpace(GetExecutionDecisionFocus(agent))
        || !string.IsNullOrWhiteSpace(GetExecutionDecisionRationale(agent))
        || !string.IsNullOrWhiteSpace(GetExecutionToolLoopSummary(agent))
        || !string.IsNullOrWhiteSpace(GetExecutionFirstBlocker(agent))
        || !string.IsNullOrWhiteSpace(GetExecutionFirstNextAction(agent));

    private static string GetExecutionDecisionFocus(AgentFleetAgentSnapshot agent) =>
        agent.MindState?.CurrentFocus ?? agent.MindState?.CurrentIntent ?? "";

    private static string GetExecutionDecisionRationale(AgentFleetAgentSnapshot agent) =>
        agent.MindState?.CurrentDecisionRationale ?? "";

    private static string GetExecutionPreferredToolLoop(AgentFleetAgentSnapshot agent) =>
        agent.MindState?.PreferredToolLoop ?? "";

    /// <summary>
    /// The preferred loop on one line, cut to fit the card.
    /// </summary>
    private static string GetExecutionToolLoopSummary(AgentFleetAgentSnapshot agent) =>
        TruncateForUi(NormalizeSingleLine(GetExecutionPreferredToolLoop(agent), 200), 120);

    private static string GetExecutionFirstBlocker(AgentFleetAgentSnapshot agent) =>
        agent.MindState?.Blockers?.FirstOrDefault(item => !string.IsNullOrWhiteSpace(item)) ?? "";

    private static string GetExecutionFirstNextAction(AgentFleetAgentSnapshot agent) =>
        agent.MindState?.NextActions?.FirstOrDefault(item => !string.IsNullOrWhiteSpace(item)) ?? "";

    private static string FormatTimestamp(string? utcText) =>
        DateTime.TryParse(utcText, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed.ToLocalTime().ToString("MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            : "-";

    /// <summary>
    /// Up to two decimals in invariant form: 0.5 gives "0.5" and 3 gives "3".
    /// </summary>
    private static string FormatEvaluationScore(double score) => score.ToString("0.##", CultureInfo.InvariantCulture);

    // ---- Types of this page ----

    /// <summary>
    /// The camera position kept per route while the page is away.
    /// </summary>
    private sealed record CodeAgentCameraState(double X, double Y);

    /// <summary>
    /// What the execution canvas script gets when it asks for an agent's output document.
    /// </summary>
    public sealed class ExecutionResultDocumentPayload
    {
        /// <summary>
        /// Public with settable properties, so the payload can be serialized across the script
        /// boundary.
        /// </summary>
        public string Path { get; set; } = "";
        public string Title { get; set; } = "";
        /// <summary>
        /// Defaults to "text", the same content type a preview node gets.
        /// </summary>
        public string Format { get; set; } = "text";
        public string Content { get; set; } = "";
        /// <summary>
        /// False by default, so an empty payload reads as a missing document.
        /// </summary>
        public bool Exists { get; set; }
        public bool Truncated { get; set; }
        public string Error { get; set; } = "";
    }

    /// <summary>
    /// The page state kept in browser storage under CodeMaster.ExecutionState.v1. Records of
    /// version 1 held the agents flat in Agents; later ones hold the fleet in FleetSnapshot.
    /// </summary>
    private sealed class ExecutionStateSnapshot
    {
        /// <summary>
        /// Snapshots built now carry version 2.
        /// </summary>
        public int Version { get; set; } = 2;
        public int AgentSequence { get; set; }
        public string? StatusMessage { get; set; }
        /// <summary>
        /// The flat agent list of version-1 records.
        /// </summary>
        public List<LegacyExecutionAgent> Agents { get; set; } = new();
        public Guid? SelectedAgentId { get; set; }
        public List<Guid> SelectedAgentIds { get; set; } = new();
        public List<Guid> AutoContinueAgentIds { get; set; } = new();
        public string? DirectInstructionQueueMode { get; set; }
        /// <summary>
        /// The fleet snapshot of later records, in place of the flat list.
        /// </summary>
        public AgentFleetSnapshot? FleetSnapshot { get; set; }
        public List<NodeModel> AgentCommandNodes { get; set; } = new();
    }

    /// <summary>
    /// The shape of one agent in a version-1 record's Agents list.
    /// </summary>
    private sealed class LegacyExecutionAgent
    {
        public Guid Id { get; set; }
        public int Sequence { get; set; }
        public string? Name { get; set; }
        public string? Goal { get; set; }
        public string? ActiveGoal { get; set; }
        public List<string>? PendingGoals { get; set; }
        public string? StateText { get; set; }
        public string? ActivityLine { get; set; }
        public string? LastMessage { get; set; }
        public int CurrentIteration { get; set; }
        public int MaxIterations { get; set; }
        public double XOffset { get; set; }
        public double Y { get; set; }
        public bool PauseRequested { get; set; }
        public bool StopRequested { get; set; }
        public int CompletedRunCount { get; set; }
        public int FailedRunCount { get; set; }
        public string? LastResult { get; set; }
        public bool IsArchived { get; set; }
        /// <summary>
        /// Kept as text, like the timeline timestamps below.
        /// </summary>
        public string? ArchivedAtUtc { get; set; }
        public List<LegacyExecutionTimelineItem>? Timeline { get; set; }
    }

    private sealed class LegacyExecutionTimelineItem
    {
        /// <summary>
        /// Stored as text, the form FormatTimestamp takes.
        /// </summary>
        public string? Timestamp { get; set; }
        public string? Category { get; set; }
        public string? Message { get; set; }
    }
}
