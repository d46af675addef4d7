/*
 * Runs the layout's page state: it works out the current route, shows the canvas on its routes and
 * tracks which popups and menus are open. On init it subscribes to navigation, map-state and
 * language changes, hydrates auth and starts the fleet sync loop. After the first render it
 * registers callbacks with the page script. On each render on a canvas route it starts up the
 * canvas and, once only, loads the model lists. Background loops and timers each own a
 * CancellationTokenSource, and Dispose cancels them all and unsubscribes the handlers.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.JSInterop;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Core.Skills;
using ZalvoTo.Shared.Components;
using ZalvoTo.Shared.Models;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Layout;

/// <summary>
/// The layout's services, page state and lifecycle: which page is shown, the global input text,
/// the popups' open flags, start-up of the canvas on the canvas routes, and clean-up.
/// </summary>
public partial class MainLayout : LayoutComponentBase, IDisposable
{
    [Inject] private MindMapStateService MapStateService { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager NavManager { get; set; } = default!;
    [Inject] private AppLanguageService LanguageService { get; set; } = default!;
    [Inject] private IProjectStorageSelectionService ProjectStorageSelectionService { get; set; } = default!;
    [Inject] private SessionStatePersistenceService SessionStatePersistence { get; set; } = default!;
    [Inject] private IDatabaseService DatabaseService { get; set; } = default!;
    [Inject] private AgentFleetService FleetService { get; set; } = default!;
    [Inject] private ModelCatalogService ModelCatalogService { get; set; } = default!;
    [Inject] private IAuthService AuthService { get; set; } = default!;
    [Inject] private SkillRunner SkillRunner { get; set; } = default!;
    [Inject] private SkillRegistry SkillRegistry { get; set; } = default!;
    [Inject] private ExecutionViewStateService ExecutionViewState { get; set; } = default!;
    [Inject] private PointSimulationService PointSimulation { get; set; } = default!;
    [Inject] private CanvasTemplateVariableResolver CanvasTemplateVariableResolver { get; set; } = default!;
    [Inject] private CanvasTemplateCatalogService CanvasTemplateCatalog { get; set; } = default!;
    [Inject] private CanvasTemplateInstantiationService CanvasTemplateInstantiation { get; set; } = default!;
    [Inject] private IServiceProvider Services { get; set; } = default!;

    [Inject] private AppProductProfileService ProductProfileService { get; set; } = default!;

    /// <summary>
    /// The routes on which the canvas is shown. MindCanvasPlaceholder owns them and "/" too, but
    /// renders the platform home (or a redirect) at "/" and nothing else.
    /// </summary>
    private static readonly string[] MindMapRoutes = { "/mindmap", "/mindcanvas" };

    /// <summary>The text of the global AI input.</summary>
    private string query = string.Empty;
    private string _businessNavigationError = "";
    private string _marketingNavigationError = "";
    private string _mindCanvasToolbarSearchQuery = string.Empty;
    private List<NodeModel> _mindCanvasToolbarSearchResults = new();
    /// <summary>
    /// Starts at -1, which is before any valid list index.
    /// </summary>
    private int _mindCanvasToolbarSearchSelectedIndex = -1;
    private string _mindCanvasSkillStatusKind = "info";
    /// <summary>
    /// Keys compare case-insensitively, so "Topic" and "topic" share one entry.
    /// </summary>
    private readonly Dictionary<string, string> _mindCanvasSkillInputValues = new(StringComparer.OrdinalIgnoreCase);
    private List<ModelCatalogOption> _textModelOptions = new();
    private List<ModelCatalogOption> _imageModelOptions = new();
    private List<ModelCatalogOption> _videoModelOptions = new();
    /// <summary>
    /// Created with an initial and maximum count of 1, so at most one holder can have it at a time.
    /// </summary>
    private readonly SemaphoreSlim _inputCatalogLoadGate = new(1, 1);
    private string? _lastInputCatalogSignature;
    private CanvasTemplateStudioDraft _templateStudioDraft = new();
    private readonly Dictionary<string, string> _templateStudioTestInputValues = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _canvasLauncherInputValues = new(StringComparer.OrdinalIgnoreCase);
    private string? _canvasLauncherValidationMessage;
    /// <summary>
    /// Set only while CreateCanvasFromLauncherAsync runs, so a second click during creation returns
    /// at once.
    /// </summary>
    private bool _isCanvasLauncherCreating;
    private bool _imagePersonal;
    private string _imageSessionKey = string.Empty;
    private OpenAiImageOptions _imageCodexOptions = new();
    /// <summary>
    /// The personal image options start from their own model name, while the Codex options start
    /// from the type's defaults.
    /// </summary>
    private OpenAiImageOptions _imagePersonalOptions = new("gpt-image-2.6-sunburst");
    private bool _isDisposed;
    /// <summary>
    /// Set once on the first render on a canvas route, so the catalog load is started only once for
    /// the layout's lifetime.
    /// </summary>
    private bool _inputCatalogLoadRequested;

    /// <summary>True on the canvas routes, where the kept-alive MindMap is shown behind the page.</summary>
    private bool IsOnMindMapPage => MindMapRoutes.Contains(CurrentRoutePath, StringComparer.OrdinalIgnoreCase)
        && !ProductProfileService.ShouldRenderMarketingHome(CurrentRoutePath);

    /// <summary>
    /// Only the URI's absolute path is normalized, so a query string or fragment never affects
    /// route matching.
    /// </summary>
    private string CurrentRoutePath => NormalizeRoutePath(new Uri(NavManager.Uri).AbsolutePath);

    /// <summary>Pages such as the home, pricing and tools pages are shown without the app chrome.</summary>
    private bool HideAppChrome => ProductProfileService.ShouldHideAppChrome(CurrentRoutePath);

    /// <summary>The global input is hidden in read mode and while the template studio is open.</summary>
    private bool HideGlobalAiInput => _isMindCanvasReadMode || _isTemplateStudioMode;

    /// <summary>
    /// Text, Smart, Medium and Chat all count as text modes; every other mode does not.
    /// </summary>
    private bool IsTextInputMode => selectedInputMode is GlobalAiInputMode.Text or GlobalAiInputMode.Smart or GlobalAiInputMode.Medium or GlobalAiInputMode.Chat;

    private string T(string key) => LanguageService.T(key);

    protected override async Task OnInitializedAsync()
    {
        // The handlers are subscribed before the auth await, so changes raised while auth hydrates
        // still trigger a re-render. Dispose removes each one.
        NavManager.LocationChanged += HandleLocationChanged;
        MapStateService.OnChange += HandleMapStateChanged;
        LanguageService.Changed += HandleMapStateChanged;
        await HydrateAuthStateSafely();
        StartRemoteFleetRegistrySyncLoop();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // JS interop is only available once the component has rendered, so the .NET reference and
        // the script registration wait for the first render.
        if (firstRender)
        {
            selfRef = DotNetObjectReference.Create(this);
            _globalAiInputInitialized = true;
            // The page script calls back on tab visibility changes and on the canvas shortcuts.
            try
            {
                await JS.InvokeVoidAsync("registerMainLayout", selfRef);
            }
            catch (JSException ex)
            {
                // A missing or failing script is only logged, and the layout goes on without the
                // callbacks.
                await LogToConsole($"[MainLayout] Page script callbacks unavailable: {ex.Message}");
            }
        }

        await FinishMarketingDraftAfterRenderAsync();
        if (IsOnMindMapPage)
        {
            await EnsureMindCanvasBootstrapAsync();
            // The model lists load once when the canvas is first shown; the picker reloads them on open.
            if (!_inputCatalogLoadRequested)
            {
                _inputCatalogLoadRequested = true;
                // The load is not awaited, so a slow catalog never holds up rendering.
                _ = EnsureInputCatalogsLoadedAsync();
            }
        }
    }

    private void HandleLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        // Leaving the canvas routes closes the business navigation and the project popup, so they
        // are not left open over another page.
        if (!IsOnMindMapPage)
        {
            CloseBusinessNavigation();
            CloseProjectPopup();
        }
        // InvokeAsync moves the re-render onto the renderer's context, because navigation events
        // may arise outside it.
        _ = InvokeAsync(StateHasChanged);
    }

    private void HandleMapStateChanged()
    {
        // Map-state and language events can still arrive after Dispose, and the flag stops those
        // late events from re-rendering a disposed component.
        if (!_isDisposed)
            _ = InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        _isDisposed = true;
        NavManager.LocationChanged -= HandleLocationChanged;
        MapStateService.OnChange -= HandleMapStateChanged;
        LanguageService.Changed -= HandleMapStateChanged;
        // Cancelling each token stops the timers and loops that own it. Null-conditional calls
        // skip the ones that never started.
        _inputCatalogRefreshCts?.Cancel();
        _remoteFleetRegistrySyncCts?.Cancel();
        _businessAutomationGraphRunCts?.Cancel();
        _sidebarHoverCardLifetimeCts?.Cancel();
        _mindCanvasToolbarHintLifetimeCts?.Cancel();
        // Releases the reference that the page script was given at first render.
        selfRef?.Dispose();
    }

    /// <summary>Lower-case path without a trailing slash; the root stays "/".</summary>
    private static string NormalizeRoutePath(string? path)
    {
        // Example: " /MindMap/ " becomes "/mindmap". "/" and "" both trim to an empty string,
        // which the next line returns as "/".
        var trimmed = (path ?? string.Empty).Trim().TrimEnd('/').ToLowerInvariant();
        return trimmed.Length == 0 ? "/" : trimmed;
    }

    private async Task LogToConsole(string message)
    {
        // Writes synchronously; the method only wraps the write as a Task so callers can await it.
        Console.WriteLine(message);
        await Task.CompletedTask;
    }

    /// <summary>One start-up timing line: stage, milliseconds since the page loaded and details as JSON.</summary>
    private Task LogStartupTimingAsync(string stage, object? details = null)
    {
        var json = details is null ? "" : " " + JsonSerializer.Serialize(details);
        // Writes the stage, the current UTC time in round-trip format and, when details are given,
        // their JSON after a space.
        Console.WriteLine($"[StartupTiming] {stage} at {DateTime.UtcNow:O}{json}");
        return Task.CompletedTask;
    }

    private async Task ShowMindCanvasFeedbackToastAsync(string message, string kind)
    {
        // A "success" kind gets the title "Done" and any other kind gets "Notice". Feedback hints
        // never carry a shortcut.
        SetMindCanvasToolbarHint(kind == "success" ? "Done" : "Notice", message, null);
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>Shows a toolbar hint; it hides itself after the tooltip delay and fade.</summary>
    private void SetMindCanvasToolbarHint(string title, string message, string? shortcut)
    {
        // Cancelling the previous hint's token stops its timer, so an old timer cannot clear or
        // fade this newer hint.
        _mindCanvasToolbarHintLifetimeCts?.Cancel();
        _mindCanvasToolbarHint = new MindCanvasToolbarHintModel(title, message, shortcut);
        _isMindCanvasToolbarHintFading = false;
        var cts = new CancellationTokenSource();
        _mindCanvasToolbarHintLifetimeCts = cts;
        _ = ClearMindCanvasToolbarHintAfterDelayAsync(cts);
    }

    private void ShowSidebarHoverCard(string title, string description, double top)
    {
        // As with the toolbar hint, each card gets its own token, so a replaced card's lifetime
        // task cannot remove the new card.
        _sidebarHoverCardLifetimeCts?.Cancel();
        _sidebarHoverCard = new SidebarHoverCardModel(title, description, top);
        _isSidebarHoverCardFading = false;
        var cts = new CancellationTokenSource();
        _sidebarHoverCardLifetimeCts = cts;
        _ = RunMindCanvasSidebarHoverCardLifetimeAsync(cts);
    }

    private void ClearSidebarHoverCard()
    {
        _sidebarHoverCardLifetimeCts?.Cancel();
        _sidebarHoverCardLifetimeCts = null;
        _sidebarHoverCard = null;
        _isSidebarHoverCardFading = false;
    }

    private void ToggleProjectPopup()
    {
        // Toggles between open and closed through the methods below, so opening still closes the
        // launcher panel and the hover card.
        if (isProjectPopupOpen) CloseProjectPopup();
        else OpenProjectPopup();
    }

    private void OpenProjectPopup()
    {
        // Only one of the project popup and the launcher panel is open at a time.
        CloseCanvasLauncherPanel();
        ClearSidebarHoverCard();
        isProjectPopupOpen = true;
    }

    private void CloseProjectPopup() => isProjectPopupOpen = false;

    private void CloseCanvasLauncherPanel()
    {
        _activeCanvasLauncher = null;
        _selectedCanvasLauncherOptionId = null;
    }

    /// <summary>One button per launcher the product profile shows.</summary>
    private IEnumerable<CanvasLauncherButton> CanvasLauncherButtons =>
        ProductProfileService.FilterLaunchers(CanvasTemplateCatalog.GetLaunchers())
            .Select(l => new CanvasLauncherButton(l, l.Label, l.Description, "fa-solid fa-plus"));

    /// <summary>The open launcher's template: Template Studio's compiled one for its test launcher.</summary>
    private CanvasTemplateManifest? ActiveCanvasLauncherTemplate =>
        _activeCanvasLauncher is not null && _activeCanvasLauncher == _templateStudioTestLauncher ? _templateStudioCompiledTemplate
        : CanvasTemplateCatalog.GetTemplateManifest(_activeCanvasLauncher, _selectedCanvasLauncherOptionId);

    /// <summary>
    /// With no active template the input list is empty, never null, so callers can enumerate it
    /// directly.
    /// </summary>
    private IReadOnlyList<CanvasTemplateInputManifest> CanvasLauncherInputs =>
        ActiveCanvasLauncherTemplate?.Inputs
        ?? (IReadOnlyList<CanvasTemplateInputManifest>)Array.Empty<CanvasTemplateInputManifest>();

    private void OpenCanvasLauncher(CanvasLauncherButton button)
    {
        isProjectPopupOpen = false;
        ClearSidebarHoverCard();
        _activeCanvasLauncher = button.Launcher;
        SelectCanvasLauncherOption(button.OptionId);
    }

    /// <summary>Choosing an option starts its template's inputs from their defaults.</summary>
    private void SelectCanvasLauncherOption(string? optionId)
    {
        _selectedCanvasLauncherOptionId = optionId;
        _canvasLauncherValidationMessage = null;
        // Values from a previously chosen option are dropped; each input of the new template then
        // gets its default value.
        _canvasLauncherInputValues.Clear();
        foreach (var input in CanvasLauncherInputs)
            _canvasLauncherInputValues[input.Key] = CanvasTemplateVariableResolver.GetDefaultInputValue(input);
        StateHasChanged();
    }

    /// <summary>
    /// A null value is stored as an empty string.
    /// </summary>
    private void SetCanvasLauncherInput(string key, string? value) => _canvasLauncherInputValues[key] = value ?? string.Empty;

    /// <summary>Saves the open board, then creates a new board from the launcher's template and opens it.</summary>
    private async Task CreateCanvasFromLauncherAsync()
    {
        if (_activeCanvasLauncher is not { } launcher || _isCanvasLauncherCreating)
            return;
        // Validation runs before any board work, so invalid input leaves the open board untouched
        // and only sets the message below.
        var (title, nodes, validation) = CanvasTemplateInstantiation.Instantiate(launcher, _selectedCanvasLauncherOptionId, _canvasLauncherInputValues, template: ActiveCanvasLauncherTemplate);
        if (!validation.IsValid)
        {
            // All issue messages are joined with spaces into one line.
            _canvasLauncherValidationMessage = string.Join(" ", validation.Issues.Select(i => i.Message));
            return;
        }

        _isCanvasLauncherCreating = true;
        try
        {
            // The open board is saved first, and a failed save stops here before any new board
            // exists. With no open board, no save is attempted.
            if (MapStateService.CurrentBoardId != null && !await MapStateService.SaveCurrentBoardAsync())
            {
                _canvasLauncherValidationMessage = "The open board could not be saved, so no new board was created.";
                return;
            }
            await MapStateService.CreateEmptyBoardAsync(title);
            // Nodes are added in one undoable step labelled "Create from template", and then the
            // new board and the tab list are persisted.
            MapStateService.AddNodesSyncWithUndo(nodes, "Create from template");
            await MapStateService.SaveCurrentBoardAsync();
            await MapStateService.PersistOpenTabs();
            CloseCanvasLauncherPanel();
        }
        finally
        {
            // Runs even when a step throws, so the launcher never stays locked in its creating
            // state.
            _isCanvasLauncherCreating = false;
        }
    }

    /// <summary>Keeps the image settings the user applied; a forgotten key is dropped.</summary>
    private void ApplyImageSettings(ImageGenerationSettings.Change change)
    {
        // Personal options are kept only in this component, while the Codex options are also
        // handed to the map state service.
        _imagePersonal = change.Personal;
        if (change.Personal) _imagePersonalOptions = change.Options;
        else MapStateService.SetCodexImageOptions(_imageCodexOptions = change.Options);
        // Forgetting clears the key. Otherwise a non-empty key replaces the stored one, and an
        // empty key keeps the previous value.
        if (change.ForgetKey) _imageSessionKey = string.Empty;
        else if (change.ReadSessionKey().Length > 0) _imageSessionKey = change.ReadSessionKey();
    }

    private void OpenDebugPopup()
    {
        _isMindCanvasToolsMenuOpen = false;
        isDebugPopupOpen = true;
    }

    private void CloseDebugPopup()
    {
        isDebugPopupOpen = false;
        _debugPopupRequestedTab = null;
    }

    private void OpenAiSettings()
    {
        _isMindCanvasToolsMenuOpen = false;
        isAiSettingsOpen = true;
    }

    private void CloseAiSettings() => isAiSettingsOpen = false;

    private void ToggleImportMenu()
    {
        _isMindCanvasImportMenuOpen = !_isMindCanvasImportMenuOpen;
        // The import, tools and skills menus are mutually exclusive; opening one closes the other
        // two.
        _isMindCanvasToolsMenuOpen = _isMindCanvasSkillsMenuOpen = false;
    }

    private void ToggleToolsMenu()
    {
        _isMindCanvasToolsMenuOpen = !_isMindCanvasToolsMenuOpen;
        _isMindCanvasImportMenuOpen = _isMindCanvasSkillsMenuOpen = false;
    }

    private void ToggleSkillsMenu()
    {
        _isMindCanvasSkillsMenuOpen = !_isMindCanvasSkillsMenuOpen;
        _isMindCanvasImportMenuOpen = _isMindCanvasToolsMenuOpen = false;
    }

    private void OpenResetAllDataConfirm()
    {
        isProfileMenuOpen = false;
        isResetAllDataConfirmOpen = true;
    }

    private void CloseResetAllDataConfirm()
    {
        // While a reset is running, the confirmation cannot be closed, so its progress stays
        // visible.
        if (!isResetAllDataInProgress)
            isResetAllDataConfirmOpen = false;
    }

    /// <summary>Deletes every project of the current storage, then starts the canvas afresh with only its own tab.</summary>
    private async Task ConfirmResetAllDataAsync()
    {
        if (isResetAllDataInProgress)
            return;

        isResetAllDataInProgress = true;
        try
        {
            var mode = await ProjectStorageSelectionService.GetCurrentModeAsync();
            await ProjectStorageSelectionService.ResetAllDataAsync(mode);
            await SessionStatePersistence.ClearBoardSessionAsync();
            // Clearing the flag lets the bootstrap below run again against the emptied storage.
            _mindCanvasBootstrapped = false;
            isResetAllDataConfirmOpen = false;
            await EnsureMindCanvasBootstrapAsync();
            // OpenTabItems is a fresh list copy, so discarding tabs does not change the list being
            // walked.
            foreach (var tab in OpenTabItems)
                MapStateService.DiscardUnopenedTab(tab.BoardId);
            await MapStateService.PersistOpenTabs();
        }
        catch (Exception ex)
        {
            // A failure is only logged; the finally block still unlocks the dialog, which stays
            // open.
            await LogToConsole($"[MainLayout] Reset all data failed: {ex.Message}");
        }
        finally
        {
            isResetAllDataInProgress = false;
        }
    }

    private async Task SignOutAsync()
    {
        // Guards against a second sign-out while one is in progress.
        if (_isSigningOut)
            return;

        _isSigningOut = true;
        _authSignOutFailed = false;
        try
        {
            var result = await AuthService.SignOutAsync();
            // A failed result or an exception sets the failure flag, and the account view is left
            // unchanged.
            _authSignOutFailed = !result.Success;
            if (result.Success)
            {
                _authPresentationRevision++;
                ApplyAccountPresentation(new AuthResult());
                isProfileMenuOpen = false;
            }
        }
        catch
        {
            _authSignOutFailed = true;
        }
        finally
        {
            _isSigningOut = false;
        }
    }

    /// <summary>Shows the signed-in account, or the signed-out view for an empty or failed result.</summary>
    private void ApplyAccountPresentation(AuthResult? user)
    {
        // UserId is used when it is not null, otherwise Email. The account counts as signed in
        // only when the result succeeded and that value is not blank.
        _isAuthenticated = user is { Success: true } && !string.IsNullOrWhiteSpace(user.UserId ?? user.Email);
        _authEmail = _isAuthenticated ? user!.Email ?? string.Empty : string.Empty;
        _authAvatarUrl = _isAuthenticated ? user!.AvatarUrl ?? string.Empty : string.Empty;
        // A canvas bootstrap that was waiting for cloud sign-in is resumed once the account is
        // authenticated.
        if (_isAuthenticated && _mindCanvasBootstrapWaitingForCloudSignIn)
            _ = InvokeAsync(EnsureMindCanvasBootstrapAsync);
    }

    /// <summary>Reads the point wallet; without points in this release the balance stays as it is.</summary>
    private async Task RefreshPointSimulationStateAsync()
    {
        // When VelleLinReleasePolicy turns points off, only the notice is cleared, and the balance
        // and reserved values keep what they held.
        if (!VelleLinReleasePolicy.CalsaVexPointsEnabled)
        {
            _pointSimulationNotice = null;
            return;
        }

        try
        {
            var state = await PointSimulation.GetStateAsync();
            _pointBalance = state.Wallet.Balance;
            _pointReserved = state.Wallet.Reserved;
            _pointSimulationNotice = null;
        }
        catch (Exception ex)
        {
            // On failure the message is shown as a notice, and the last balance read stays in
            // place.
            _pointSimulationNotice = ex.Message;
        }
    }

    /// <summary>Lets the remote fleet registry sync loop run its next pass now.</summary>
    private void WakeRemoteFleetRegistrySyncLoop()
    {
        _remoteFleetRegistrySyncWakeVersion++;
        // TrySetResult does nothing on a signal that has already completed, so repeated wakes
        // never throw. The version count records every wake either way.
        _remoteFleetRegistrySyncWakeSignal?.TrySetResult(true);
    }

    private List<TabItem> OpenTabItems => MapStateService.OpenTabs.ToList();

    /// <summary>A board that cannot be opened (or the open one saved) leaves the open board and says why.</summary>
    private async Task SelectTabAsync(Guid boardId)
    {
        // Selecting the tab that is already open does nothing.
        if (MapStateService.CurrentBoardId == boardId)
            return;
        try
        {
            await MapStateService.SwitchToTab(boardId);
        }
        catch (IOException ex)
        {
            // Only IOException is turned into a hint; any other exception reaches the caller.
            SetMindCanvasToolbarHint("Notice", ex.Message, null);
        }
    }

    /// <summary>Closing the open board's tab first opens its neighbour (the last tab stays open).</summary>
    private async Task CloseTabAsync(Guid boardId)
    {
        if (MapStateService.CurrentBoardId == boardId)
        {
            var tabs = OpenTabItems;
            var index = tabs.FindIndex(t => t.BoardId == boardId);
            // With fewer than two tabs there is no neighbour to switch to, so the last tab is
            // never closed.
            if (tabs.Count < 2)
                return;
            try
            {
                // Example with tabs [A, B, C]: closing A (index 0) switches to B at index 1, and
                // closing C (index 2) switches to B at index 1.
                await MapStateService.SwitchToTab(tabs[index > 0 ? index - 1 : 1].BoardId);
            }
            catch (IOException ex)
            {
                SetMindCanvasToolbarHint("Notice", ex.Message, null);
                // If the switch fails, the tab is not discarded, so the open board keeps its tab.
                return;
            }
        }
        // Tabs other than the open one are discarded directly, with no switch.
        MapStateService.DiscardUnopenedTab(boardId);
        await MapStateService.PersistOpenTabs();
    }

    /// <summary>Runs a generator plug-in on the global input's text; the plug-in adds its node through the state service.</summary>
    private async Task RunGeneratorAsync(IGeneratorPlugin generator)
    {
        var text = await TakeTextInputQueryAsync();
        // A null text means there is nothing to submit, so the generator is not run.
        if (text is null)
            return;

        // The counter is lowered in finally, so a throwing generator still ends the busy state and
        // re-renders.
        _globalSubmitActiveCount++;
        try
        {
            await generator.ExecuteAsync(text, MapStateService);
        }
        finally
        {
            _globalSubmitActiveCount--;
            await InvokeAsync(StateHasChanged);
        }
    }

    private CanvasChatTaskSwitch? _canvasChatTaskSwitch;

    private async Task SubmitGlobalInputAsync()
    {
        var text = await TakeTextInputQueryAsync();
        if (text is null)
            return;

        _globalSubmitActiveCount++;
        try
        {
            // In Task mode the canvas switch runs the submitted text as a Task; only Chat adds a note.
            if (_canvasChatTaskSwitch?.IsTaskMode != true)
                await MapStateService.AddPromptNodeAsync(text);
        }
        finally
        {
            _globalSubmitActiveCount--;
            await InvokeAsync(StateHasChanged);
        }
    }

    private void SetInputMode(GlobalAiInputMode mode)
    {
        // A mode that VelleLinReleasePolicy disables is ignored, and the current selection stays.
        if (VelleLinReleasePolicy.IsInputModeEnabled(mode))
            selectedInputMode = mode;
    }
}
