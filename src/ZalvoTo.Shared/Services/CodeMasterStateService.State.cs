using Microsoft.Extensions.Configuration;
using Microsoft.JSInterop;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;
using ZalvoTo.Shared.Services.CodeNotes;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// The state the other pieces share: services, the memo nodes of the /code canvas, the opened
/// project's symbol index and change feed, the AI annotation snapshot, and their read views.
/// </summary>
public partial class CodeMasterStateService
{
    private const string CodeMapSchemaVersion = "codemap.view@1.0.0";
    private const string CodeMapPromptPackVersion = "codemap.prompts@1.2.0";
    private const string DefaultViewId = "feature_map";
    private const string DefaultOutputLanguage = "ko-KR";
    private const string AiCacheStoragePrefix = "codemaster:ai-snapshot:";

    private const int PrimaryAiRequestTimeoutLiteMs = 30_000;
    private const int PrimaryAiRequestTimeoutStandardMs = 45_000;
    private const int PrimaryAiRequestTimeoutDeepMs = 90_000;
    private const int PrimaryAiRequestTimeoutCodexStandardMs = 120_000;
    private const int PrimaryAiRequestTimeoutCodexDeepMs = 180_000;
    private const int NarrativeAiRequestTimeoutLiteMs = 20_000;
    private const int NarrativeAiRequestTimeoutStandardMs = 30_000;
    private const int NarrativeAiRequestTimeoutDeepMs = 60_000;
    private const int NarrativeAiRequestTimeoutCodexLiteMs = 60_000;
    private const int NarrativeAiRequestTimeoutCodexStandardMs = 90_000;
    private const int NarrativeAiRequestTimeoutCodexDeepMs = 120_000;
    private const int InsightBundleTimeoutMs = 20_000;
    private const int InsightBundleRetryDelayMs = 800;

    private readonly HttpClient _httpClient;
    private readonly IJSRuntime _jsRuntime;
    private readonly IBridgeService? _bridgeService;
    private readonly BrowserStorageService? _browserStorage;
    private readonly AgentRuntimeSettingsStore? _runtimeSettingsStore;
    private readonly IAuthService? _authService;
    private readonly AppLanguageService? _appLanguageService;
    private readonly string? _apiKey;
    private readonly string? _supabaseUrl;

    // _lock guards the canvas nodes and selection; _projectLock the project index, change feed,
    // graph lookups and AI annotations.
    private readonly object _lock = new();
    private readonly object _projectLock = new();
    private readonly List<NodeModel> _allNodes = new();
    private NodeModel? _selectedNode;
    private ProjectGraphSelectionContext? _projectGraphSelection;

    private string? _projectRootPath;
    private ProjectSymbolIndex? _projectSymbolIndex;
    private readonly List<BridgeEvent> _changeFeed = new();
    private readonly Dictionary<string, string> _fileGraphNodeIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _symbolGraphNodeIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<ProjectGraphNode>> _classGraphNodesByFile = new(StringComparer.OrdinalIgnoreCase);

    private ProjectAiAnnotationSnapshot _aiAnnotationSnapshot = new();
    private readonly Dictionary<string, ProjectAiAnnotation> _aiAnnotationByNodeId = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _aiAnalysisLock = new(1, 1);
    private DateTime _lastAiAnalysisAtUtc = DateTime.MinValue;
    private int _aiInsightStreamVersion;
    private string _currentAiLevel = "standard";
    private bool _autoAiRefreshEnabled;

    private readonly object _symbolRefreshDebounceLock = new();
    private CancellationTokenSource? _symbolRefreshDebounceCts;

    /// <summary>
    /// Every service after the JS runtime may be missing: without the bridge no project opens,
    /// without storage the AI snapshot cache is skipped, without settings the OpenRouter key from
    /// configuration is used.
    /// </summary>
    public CodeMasterStateService(
        HttpClient httpClient,
        IJSRuntime jsRuntime,
        IBridgeService? bridgeService = null,
        BrowserStorageService? browserStorage = null,
        AgentRuntimeSettingsStore? runtimeSettingsStore = null,
        IAuthService? authService = null,
        AppLanguageService? appLanguageService = null,
        IConfiguration? configuration = null)
    {
        _httpClient = httpClient;
        _jsRuntime = jsRuntime;
        _bridgeService = bridgeService;
        _browserStorage = browserStorage;
        _runtimeSettingsStore = runtimeSettingsStore;
        _authService = authService;
        _appLanguageService = appLanguageService;
        _apiKey = configuration?["OpenRouter:ApiKey"];
        _supabaseUrl = configuration?["Supabase:Url"];
        if (_bridgeService != null)
        {
            _bridgeService.OnBridgeEvent += HandleBridgeEvent;
        }
    }

    public event Action? OnChange;
    public event Action<ProjectGraphDelta>? OnProjectGraphDelta;
    public event Action<ProjectAiAnnotationDelta>? OnProjectAiAnnotationDelta;

    public IReadOnlyList<NodeModel> AllNodes
    {
        get { lock (_lock) { return _allNodes.ToList(); } }
    }

    public NodeModel? SelectedNode
    {
        get { lock (_lock) { return _selectedNode; } }
    }

    public NodeModel? GetNodeClone(Guid nodeId)
    {
        lock (_lock)
        {
            return _allNodes.FirstOrDefault(node => node.Id == nodeId)?.Clone();
        }
    }

    /// <summary>The file or symbol last picked in the project graph, normalized as it is stored.</summary>
    public ProjectGraphSelectionContext? CurrentProjectGraphSelection
    {
        get { lock (_projectLock) { return _projectGraphSelection; } }
        set
        {
            var normalized = NormalizeProjectGraphSelection(value);
            lock (_projectLock) { _projectGraphSelection = normalized; }
            NotifyStateChanged();
        }
    }

    public string? ProjectRootPath
    {
        get { lock (_projectLock) { return _projectRootPath; } }
    }

    public List<ProjectFileSymbolInfo> ProjectFiles
    {
        get { lock (_projectLock) { return _projectSymbolIndex?.Files?.ToList() ?? new List<ProjectFileSymbolInfo>(); } }
    }

    public int ProjectFileCount
    {
        get { lock (_projectLock) { return _projectSymbolIndex == null ? 0 : Math.Max(_projectSymbolIndex.TotalFiles, _projectSymbolIndex.Files?.Count ?? 0); } }
    }

    public int ProjectSymbolCount
    {
        get { lock (_projectLock) { return _projectSymbolIndex?.TotalSymbols ?? 0; } }
    }

    /// <summary>Newest first, as the bridge reported them.</summary>
    public List<BridgeEvent> ChangeFeed
    {
        get { lock (_projectLock) { return _changeFeed.ToList(); } }
    }

    public ProjectGraphSnapshot CurrentProjectGraphSnapshot
    {
        get
        {
            lock (_projectLock)
            {
                return new ProjectGraphSnapshot
                {
                    Nodes = _projectSymbolIndex?.Nodes?.ToList() ?? new List<ProjectGraphNode>(),
                    Edges = _projectSymbolIndex?.Edges?.ToList() ?? new List<ProjectGraphEdge>(),
                    LayoutHint = _projectSymbolIndex?.LayoutHint ?? new ProjectGraphLayoutHint()
                };
            }
        }
    }

    public ProjectAiAnnotationSnapshot CurrentProjectAiSnapshot
    {
        get { lock (_projectLock) { return _aiAnnotationSnapshot; } }
    }

    public string CurrentAiLevel
    {
        get { lock (_projectLock) { return _currentAiLevel; } }
    }

    public bool IsAutoAiRefreshEnabled
    {
        get { lock (_projectLock) { return _autoAiRefreshEnabled; } }
    }

    /// <summary>The selected node when it is a code note; code notes are picked one at a time.</summary>
    public IReadOnlyList<Guid> GetSelectedCodeNoteNodeIds()
    {
        lock (_lock)
        {
            return _selectedNode != null && IsCodeNoteNode(_selectedNode)
                ? new[] { _selectedNode.Id }
                : Array.Empty<Guid>();
        }
    }

    /// <summary>
    /// The code the user points at now: the project graph selection, else the selected node's
    /// files (a code note's related files or a symbol node's file and line).
    /// </summary>
    public IReadOnlyList<CodeContextRef> GetCurrentCodeContextRefs()
    {
        var selectionRefs = GetFocusedProjectGraphContextRefs();
        if (selectionRefs.Count > 0)
        {
            return selectionRefs;
        }

        Guid? selectedId;
        lock (_lock)
        {
            selectedId = _selectedNode?.Id;
        }

        return selectedId.HasValue ? GetCodeContextRefsForNodes(new[] { selectedId.Value }) : Array.Empty<CodeContextRef>();
    }

    /// <summary>The project graph selection as a code reference, or nothing when none is picked.</summary>
    public IReadOnlyList<CodeContextRef> GetFocusedProjectGraphContextRefs()
    {
        var selection = CurrentProjectGraphSelection;
        if (selection == null || string.IsNullOrWhiteSpace(selection.FilePath))
        {
            return Array.Empty<CodeContextRef>();
        }

        return new[] { new CodeContextRef(selection.FilePath, selection.StartLine, selection.EndLine, selection.Label) };
    }

    /// <summary>
    /// The files the given nodes refer to: a code note's related files, a symbol node's file and
    /// line. Repeated files count once, compared ignoring case.
    /// </summary>
    public IReadOnlyList<CodeContextRef> GetCodeContextRefsForNodes(IEnumerable<Guid> nodeIds)
    {
        var wanted = new HashSet<Guid>(nodeIds ?? Array.Empty<Guid>());
        List<NodeModel> nodes;
        lock (_lock)
        {
            nodes = _allNodes.Where(node => wanted.Contains(node.Id)).Select(node => node.Clone()).ToList();
        }

        var result = new List<CodeContextRef>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in nodes)
        {
            if (IsCodeNoteNode(node))
            {
                foreach (var file in ReadCodeNoteStringList(node, CodeNoteKeys.RelatedFilesJson))
                {
                    if (seen.Add(file))
                    {
                        result.Add(new CodeContextRef(file, Label: node.Prompt));
                    }
                }

                continue;
            }

            var symbolFile = TryGetMetadata(node, "ProjectSymbolFile");
            if (!string.IsNullOrWhiteSpace(symbolFile) && seen.Add(symbolFile))
            {
                int? line = int.TryParse(TryGetMetadata(node, "ProjectSymbolLine"), out var parsedLine) ? parsedLine : null;
                result.Add(new CodeContextRef(symbolFile, line, line, TryGetMetadata(node, "ProjectSymbolName")));
            }
        }

        return result;
    }

    private static bool IsCodeNoteNode(NodeModel node) =>
        string.Equals(TryGetMetadata(node, CodeNoteKeys.SemanticType), "CodeNote", StringComparison.Ordinal);

    private static string? TryGetMetadata(NodeModel node, string key) =>
        node.Metadata != null && node.Metadata.TryGetValue(key, out var value) ? value : null;

    /// <summary>"ko-KR" or "en-US" after the app language; Korean when no language service is there.</summary>
    private string GetPreferredOutputLanguageCode() =>
        _appLanguageService?.CurrentCode switch
        {
            "en" => "en-US",
            "ko" => "ko-KR",
            _ => DefaultOutputLanguage
        };

    private string BuildAiLanguageInstruction() =>
        _appLanguageService?.BuildAiLanguageInstruction()
        ?? "Language preference: match the user's input language unless the user explicitly asks for a different language.";

    private string ApplyAiLanguageInstruction(string systemPrompt) =>
        systemPrompt + "\n" + BuildAiLanguageInstruction();

    /// <summary>The keywords gathered while a heuristic pass reads one node.</summary>
    private struct HeuristicContext
    {
        public List<string> keywords;
    }
}
