using Microsoft.JSInterop;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;
using ZalvoTo.Shared.Services.UndoRedo;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// The state every other piece stands on: the services the canvas uses, the open board and its
/// nodes, the undo history and the lock that guards them.
/// </summary>
public partial class MindMapStateService : IMindMapService
{
    /// <summary>Guards the board, its nodes and the per-board runtime maps.</summary>
    private readonly object _lock = new();
    /// <summary>Taken before <see cref="_lock"/> whenever board ownership itself moves.</summary>
    private readonly object _boardOwnershipLock = new();

    private readonly HttpClient _httpClient;
    private readonly IJSRuntime _jsRuntime;
    private readonly string _openRouterApiKey;
    private readonly IServiceProvider _serviceProvider;
    private readonly IDatabaseService? _databaseService;
    private readonly IProjectStorageSelectionService? _projectStorageSelectionService;
    private readonly IAuthService? _authService;
    private readonly Supabase.Client? _supabase;
    private readonly RuntimeSettingsPersistenceService? _settingsPersistence;
    private readonly SessionStatePersistenceService? _sessionStatePersistence;
    private readonly BrowserStorageService? _localStorage;
    private readonly TokenService? _tokenService;
    private readonly CalsaVexService? _calsaVex;
    /// <summary>The bridge the service was built with; <c>_bridgeService</c> scopes it per canvas.</summary>
    private readonly IBridgeService _workspaceBridgeService;
    private readonly ZalvoTo.Shared.System.MemorySystem? _memorySystem;
    // Resolved on first use: the factory takes every IAgentPlugin, and the PlanMaster plug-in takes this service.
    private readonly Func<ExecutionAgentRuntimeFactory?>? _executionAgentRuntimeFactorySource;
    private ExecutionAgentRuntimeFactory? _executionAgentRuntimeFactoryValue;
    private ExecutionAgentRuntimeFactory? _executionAgentRuntimeFactory => _executionAgentRuntimeFactoryValue ??= _executionAgentRuntimeFactorySource?.Invoke();
    // Read by the AI routing, allowance and media pieces.
    private readonly Microsoft.Extensions.Configuration.IConfiguration? _configuration;
    private readonly ModelCatalogService? _modelCatalog;
    private readonly PricingService? _pricing;
    private readonly IStorageService? _storageService;
    private readonly AgentRuntimeSettingsStore? _runtimeSettingsStore;
    private readonly AppLanguageService? _appLanguageService;
    private readonly Microsoft.Extensions.Logging.ILogger<MindMapStateService>? _logger;
    private readonly UndoRedoManager _undoRedo = new();
    /// <summary>The open board's undo history.</summary>
    private UndoRedoManager UndoRedo => _undoRedo;

    /// <summary>The open board. Its node list is <see cref="_allNodes"/>.</summary>
    private BoardModel _mindBoard = new();

    /// <summary>The live nodes of the open board (the board's own list).</summary>
    private List<NodeModel> _allNodes
    {
        get => _mindBoard.Nodes;
        set => _mindBoard.Nodes = value;
    }

    /// <summary>
    /// Argument order as the independent worker copy passes it. Every service after the JS runtime
    /// may be left out: a worker runs without them, and dependency injection leaves out what is not
    /// registered.
    /// </summary>
    public MindMapStateService(
        HttpClient httpClient,
        IJSRuntime jsRuntime,
        string openRouterApiKey = "",
        IServiceProvider? serviceProvider = null,
        IDatabaseService? databaseService = null,
        IProjectStorageSelectionService? projectStorageSelectionService = null,
        IAuthService? authService = null,
        Supabase.Client? supabase = null,
        RuntimeSettingsPersistenceService? settingsPersistence = null,
        SessionStatePersistenceService? sessionStatePersistence = null,
        BrowserStorageService? localStorage = null,
        TokenService? tokenService = null,
        CalsaVexService? calsaVex = null,
        IBridgeService? bridgeService = null,
        ZalvoTo.Shared.System.MemorySystem? memorySystem = null,
        Func<ExecutionAgentRuntimeFactory?>? executionAgentRuntimeFactory = null,
        Microsoft.Extensions.Configuration.IConfiguration? configuration = null,
        ModelCatalogService? modelCatalog = null,
        PricingService? pricing = null,
        IStorageService? storageService = null,
        AgentRuntimeSettingsStore? runtimeSettingsStore = null,
        AppLanguageService? appLanguageService = null,
        Microsoft.Extensions.Logging.ILogger<MindMapStateService>? logger = null)
    {
        _httpClient = httpClient;
        _jsRuntime = jsRuntime;
        _openRouterApiKey = openRouterApiKey ?? "";
        _serviceProvider = serviceProvider ?? EmptyServiceProvider.Instance;
        _databaseService = databaseService;
        _projectStorageSelectionService = projectStorageSelectionService;
        _authService = authService;
        _supabase = supabase;
        _settingsPersistence = settingsPersistence;
        _sessionStatePersistence = sessionStatePersistence;
        _localStorage = localStorage;
        _tokenService = tokenService;
        _calsaVex = calsaVex;
        _workspaceBridgeService = bridgeService!;
        _memorySystem = memorySystem;
        _executionAgentRuntimeFactorySource = executionAgentRuntimeFactory
            ?? (serviceProvider == null ? null : () => (ExecutionAgentRuntimeFactory?)serviceProvider.GetService(typeof(ExecutionAgentRuntimeFactory)));
        _configuration = configuration;
        _modelCatalog = modelCatalog;
        _pricing = pricing;
        _storageService = storageService;
        _runtimeSettingsStore = runtimeSettingsStore;
        _appLanguageService = appLanguageService;
        _logger = logger;
        _undoRedo.OnStateChanged += () => NotifyStateChanged();
        if (_appLanguageService != null)
            _appLanguageService.Changed += () => NotifyStateChanged();
    }

    /// <summary>Answers no service, so a worker built without a provider fails plainly.</summary>
    private sealed class EmptyServiceProvider : IServiceProvider
    {
        public static readonly EmptyServiceProvider Instance = new();
        public object? GetService(Type serviceType) => null;
    }
}
