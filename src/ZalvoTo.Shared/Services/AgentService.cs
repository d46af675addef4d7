using Microsoft.JSInterop;
using ZalvoTo.Shared.System;
using ZalvoTo.Shared.Services;
using ZalvoTo.Shared.Models;
using ZalvoTo.Core.Interfaces;
using System.Net.Http.Json;
using System.Text.Json;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Agent Service - Main interface for Agent System
/// Integrates Agent System with AI service, Tool System, and Approval UI
/// </summary>
public class AgentService
{
    private readonly HttpClient _httpClient;
    private readonly IJSRuntime _jsRuntime;
    private readonly AgentSystem _agentSystem;
    private readonly ToolSystem _toolSystem;
    private readonly string _toolWorkspacePath;
    private readonly IBridgeService? _bridgeService;
    private readonly AgentRuntimeSettingsStore? _runtimeSettingsStore;
    private readonly AppLanguageService? _appLanguageService;
    private readonly IAuthService? _authService;
    private readonly string _supabaseUrl;
    private string _apiKey;
    private CancellationTokenSource? _codexSdkRunCts;
    private const string LOG_CAT = "Visualization";

    public AiConfigSnapshot? LastAiConfig { get; private set; }
    public bool HasBridge => _bridgeService != null;
    public bool IsBridgeConnected => _bridgeService?.IsConnected ?? false;
    public string WorkspaceRootPath => _toolWorkspacePath;

    /// <summary>
    /// Event raised when agent step starts
    /// </summary>
    public event Action<AgentInstance, AgentStep>? OnStepStarted;

    /// <summary>
    /// Event raised when agent step completes
    /// </summary>
    public event Action<AgentInstance, AgentStep>? OnStepCompleted;

    /// <summary>
    /// Event raised when approval is required
    /// </summary>
    public event Action<AgentInstance, AgentStep>? OnApprovalRequired;

    /// <summary>
    /// Event raised when agent completes
    /// </summary>
    public event Action<AgentInstance>? OnAgentCompleted;

    /// <summary>
    /// Event raised when agent fails
    /// </summary>
    public event Action<AgentInstance, string>? OnAgentFailed;

    private readonly LogService _log = LogService.Instance;
    private readonly HashSet<string> _registeredPluginIds = new(StringComparer.OrdinalIgnoreCase);
    private AgentRuntimeProfile _runtimeProfile = AgentRuntimeProfile.AllowAll();

    public AgentService(
        HttpClient httpClient,
        IJSRuntime jsRuntime,
        AgentRuntimeSettingsStore? runtimeSettingsStore = null,
        string? toolWorkspacePath = null,
        AppLanguageService? appLanguageService = null,
        IAuthService? authService = null,
        string? supabaseUrl = null)
    {
        _httpClient = httpClient;
        _jsRuntime = jsRuntime;
        _bridgeService = null;
        _runtimeSettingsStore = runtimeSettingsStore;
        _appLanguageService = appLanguageService;
        _authService = authService;
        _supabaseUrl = (supabaseUrl ?? string.Empty).TrimEnd('/');

        var defaultWorkspacePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "ZalvoTo",
            "Workspace"
        );

        var workspacePath = ResolveDirectWorkspacePath(defaultWorkspacePath, toolWorkspacePath);
        _toolWorkspacePath = workspacePath;
        Directory.CreateDirectory(workspacePath);
        _toolSystem = new ToolSystem(workspacePath);

        // Hardcoded fallback for Direct Mode
        var finalEndpoint = "https://openrouter.ai/api/v1/chat/completions";
        _apiKey = "";

        _agentSystem = new AgentSystem(_httpClient, _toolSystem, finalEndpoint, _apiKey, BuildAiLanguageInstruction);

        // Wire events
        WireEvents();
    }

    public AgentService(
        HttpClient httpClient,
        IJSRuntime jsRuntime,
        IBridgeService bridgeService,
        AgentRuntimeSettingsStore? runtimeSettingsStore = null,
        string? toolWorkspacePath = null,
        AppLanguageService? appLanguageService = null,
        IAuthService? authService = null,
        string? supabaseUrl = null)
    {
        _httpClient = httpClient;
        _jsRuntime = jsRuntime;
        _bridgeService = bridgeService ?? throw new ArgumentNullException(nameof(bridgeService));
        _runtimeSettingsStore = runtimeSettingsStore;
        _appLanguageService = appLanguageService;
        _authService = authService;
        _supabaseUrl = (supabaseUrl ?? string.Empty).TrimEnd('/');
        _toolWorkspacePath = ResolveBridgeWorkspacePath(toolWorkspacePath);
        _toolSystem = new ToolSystem(_bridgeService, _toolWorkspacePath);

        // Hardcoded fallback for Bridge: forced to direct OpenRouter
        var bridgeEndpoint = "https://openrouter.ai/api/v1/chat/completions";
        _apiKey = "";

        _agentSystem = new AgentSystem(_httpClient, _toolSystem, bridgeEndpoint, _apiKey, BuildAiLanguageInstruction);
        
        // Wire events
        WireEvents();
        
        _log.Info(LOG_CAT, "AgentService initialized with Bridge service");
    }

    private string BuildAiLanguageInstruction()
    {
        return _appLanguageService?.BuildAiLanguageInstruction()
            ?? "Language preference: match the user's input language unless the user explicitly asks for a different language.";
    }

    private void WireEvents()
    {
        _agentSystem.OnStepStarted += async (agent, step) =>
        {
            OnStepStarted?.Invoke(agent, step);
            await NotifyVisualizationAsync("stepStarted", agent, step);
        };

        _agentSystem.OnStepCompleted += async (agent, step) =>
        {
            OnStepCompleted?.Invoke(agent, step);
            await NotifyVisualizationAsync("stepCompleted", agent, step);
        };

        _agentSystem.OnApprovalRequired += async (agent, step) =>
        {
            OnApprovalRequired?.Invoke(agent, step);
            await NotifyVisualizationAsync("approvalRequired", agent, step);
        };

        _agentSystem.OnAgentCompleted += async agent =>
        {
            OnAgentCompleted?.Invoke(agent);
            await NotifyVisualizationAsync("agentCompleted", agent, null);
        };

        _agentSystem.OnAgentFailed += async (agent, error) =>
        {
            OnAgentFailed?.Invoke(agent, error);
            await NotifyVisualizationAsync("agentFailed", agent, null);
        };
    }

    public async Task<bool> ConnectBridgeAsync()
    {
        if (_bridgeService == null)
        {
            return true;
        }

        return await _bridgeService.ConnectAsync();
    }

    public async Task<bool> CheckBridgeStatusAsync()
    {
        if (_bridgeService == null)
        {
            return true;
        }

        return await _bridgeService.CheckStatusAsync();
    }

    private static string ResolveDirectWorkspacePath(string defaultWorkspacePath, string? customWorkspacePath)
    {
        if (string.IsNullOrWhiteSpace(customWorkspacePath))
        {
            return defaultWorkspacePath;
        }

        if (Path.IsPathRooted(customWorkspacePath))
        {
            return Path.GetFullPath(customWorkspacePath);
        }

        var trimmedRelative = customWorkspacePath
            .Replace('/', Path.DirectorySeparatorChar)
            .Trim(Path.DirectorySeparatorChar);

        return Path.GetFullPath(Path.Combine(defaultWorkspacePath, trimmedRelative));
    }

    private static string ResolveBridgeWorkspacePath(string? customWorkspacePath)
    {
        if (string.IsNullOrWhiteSpace(customWorkspacePath))
        {
            return "/workspace";
        }

        var normalized = customWorkspacePath.Replace('\\', '/').Trim();
        if (normalized.StartsWith("/", StringComparison.Ordinal))
        {
            return normalized.TrimEnd('/');
        }

        var relative = normalized.Trim('/');
        return string.IsNullOrWhiteSpace(relative)
            ? "/workspace"
            : $"/workspace/{relative}";
    }

    public string CombineWorkspacePath(params string[] segments)
    {
        if (_bridgeService != null)
        {
            var combined = string.IsNullOrWhiteSpace(_toolWorkspacePath)
                ? "/workspace"
                : _toolWorkspacePath.Replace('\\', '/').TrimEnd('/');

            foreach (var segment in segments)
            {
                if (string.IsNullOrWhiteSpace(segment))
                {
                    continue;
                }

                var normalized = segment.Replace('\\', '/').Trim('/');
                if (string.IsNullOrWhiteSpace(normalized))
                {
                    continue;
                }

                combined = $"{combined}/{normalized}";
            }

            return combined;
        }

        var combinedPath = _toolWorkspacePath;
        foreach (var segment in segments)
        {
            if (string.IsNullOrWhiteSpace(segment))
            {
                continue;
            }

            var normalizedSegment = segment
                .Replace('/', Path.DirectorySeparatorChar)
                .Trim(Path.DirectorySeparatorChar);

            if (!string.IsNullOrWhiteSpace(normalizedSegment))
            {
                combinedPath = Path.Combine(combinedPath, normalizedSegment);
            }
        }

        return combinedPath;
    }

    public string CombinePath(string basePath, params string[] segments)
    {
        if (_bridgeService != null)
        {
            var combined = string.IsNullOrWhiteSpace(basePath)
                ? _toolWorkspacePath.Replace('\\', '/').TrimEnd('/')
                : basePath.Replace('\\', '/').TrimEnd('/');

            foreach (var segment in segments)
            {
                if (string.IsNullOrWhiteSpace(segment))
                {
                    continue;
                }

                var normalized = segment.Replace('\\', '/').Trim('/');
                if (string.IsNullOrWhiteSpace(normalized))
                {
                    continue;
                }

                combined = $"{combined}/{normalized}";
            }

            return combined;
        }

        var combinedPath = string.IsNullOrWhiteSpace(basePath)
            ? _toolWorkspacePath
            : basePath;

        foreach (var segment in segments)
        {
            if (string.IsNullOrWhiteSpace(segment))
            {
                continue;
            }

            var normalizedSegment = segment
                .Replace('/', Path.DirectorySeparatorChar)
                .Trim(Path.DirectorySeparatorChar);

            if (!string.IsNullOrWhiteSpace(normalizedSegment))
            {
                combinedPath = Path.Combine(combinedPath, normalizedSegment);
            }
        }

        return combinedPath;
    }

    public async Task EnsureDirectoriesAsync(IEnumerable<string> paths, CancellationToken cancellationToken = default)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths)
        {
            if (string.IsNullOrWhiteSpace(path) || !seen.Add(path))
            {
                continue;
            }

            try
            {
                if (_bridgeService != null)
                {
                    await _bridgeService.CreateDirectoryAsync(path, cancellationToken);
                }
                else
                {
                    Directory.CreateDirectory(path);
                }
            }
            catch (Exception ex)
            {
                _log.Warning(LOG_CAT, "Failed to ensure workspace directory", path + " :: " + ex.Message);
            }
        }
    }

    public async Task<bool> WriteWorkspaceFileAsync(string path, string content, CancellationToken cancellationToken = default)
    {
        try
        {
            if (_bridgeService != null)
            {
                return await _bridgeService.WriteFileAsync(path, content, cancellationToken);
            }

            var directPath = ResolveDirectWorkspacePathOrThrow(path);
            var parentDir = Path.GetDirectoryName(directPath);
            if (!string.IsNullOrWhiteSpace(parentDir))
            {
                Directory.CreateDirectory(parentDir);
            }

            await File.WriteAllTextAsync(directPath, content, cancellationToken);
            return true;
        }
        catch (Exception ex)
        {
            _log.Warning(LOG_CAT, "Failed to write workspace file", path + " :: " + ex.Message);
            return false;
        }
    }

    public async Task<string?> ReadWorkspaceFileAsync(string path, CancellationToken cancellationToken = default)
    {
        try
        {
            if (_bridgeService != null)
            {
                return await _bridgeService.ReadFileAsync(path, cancellationToken);
            }

            var directPath = ResolveDirectWorkspacePathOrThrow(path);
            if (!File.Exists(directPath))
            {
                return null;
            }

            return await File.ReadAllTextAsync(directPath, cancellationToken);
        }
        catch (Exception ex)
        {
            _log.Warning(LOG_CAT, "Failed to read workspace file", path + " :: " + ex.Message);
            return null;
        }
    }

    public async Task<List<ZalvoTo.Core.Interfaces.BridgeFileInfo>> ListWorkspaceDirectoryAsync(string path, CancellationToken cancellationToken = default)
    {
        try
        {
            if (_bridgeService != null)
            {
                return await _bridgeService.ListDirectoryAsync(path, cancellationToken);
            }

            var directPath = ResolveDirectWorkspacePathOrThrow(path);
            if (!Directory.Exists(directPath))
            {
                return new List<ZalvoTo.Core.Interfaces.BridgeFileInfo>();
            }

            return new DirectoryInfo(directPath)
                .EnumerateFileSystemInfos()
                .Select(item => new ZalvoTo.Core.Interfaces.BridgeFileInfo
                {
                    Name = item.Name,
                    IsDirectory = (item.Attributes & FileAttributes.Directory) != 0,
                    IsFile = (item.Attributes & FileAttributes.Directory) == 0,
                    Size = item is FileInfo fileInfo ? fileInfo.Length : 0,
                    Modified = item.LastWriteTimeUtc.ToString("O")
                })
                .ToList();
        }
        catch (Exception ex)
        {
            _log.Warning(LOG_CAT, "Failed to list workspace directory", path + " :: " + ex.Message);
            return new List<ZalvoTo.Core.Interfaces.BridgeFileInfo>();
        }
    }

    public async Task<bool> CopyWorkspaceFileAsync(string sourcePath, string destinationPath, CancellationToken cancellationToken = default)
    {
        try
        {
            if (_bridgeService != null)
            {
                return await _bridgeService.CopyFileAsync(sourcePath, destinationPath, cancellationToken);
            }

            var sourceDirectPath = ResolveDirectWorkspacePathOrThrow(sourcePath);
            var destinationDirectPath = ResolveDirectWorkspacePathOrThrow(destinationPath);
            var destinationParent = Path.GetDirectoryName(destinationDirectPath);
            if (!string.IsNullOrWhiteSpace(destinationParent))
            {
                Directory.CreateDirectory(destinationParent);
            }

            File.Copy(sourceDirectPath, destinationDirectPath, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            _log.Warning(LOG_CAT, "Failed to copy workspace file", $"{sourcePath} -> {destinationPath} :: {ex.Message}");
            return false;
        }
    }

    private string ResolveDirectWorkspacePathOrThrow(string path)
    {
        var root = Path.GetFullPath(_toolWorkspacePath);
        if (string.IsNullOrWhiteSpace(path))
        {
            return root;
        }

        var fullPath = Path.IsPathRooted(path)
            ? Path.GetFullPath(path)
            : Path.GetFullPath(Path.Combine(root, path));

        var rootWithSeparator = root.EndsWith(Path.DirectorySeparatorChar)
            ? root
            : root + Path.DirectorySeparatorChar;

        if (!fullPath.Equals(root, StringComparison.OrdinalIgnoreCase)
            && !fullPath.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Path must remain within the current agent workspace");
        }

        return fullPath;
    }

    public void SetApiKey(string apiKey)
    {
        _apiKey = apiKey;
        _agentSystem.SetApiKey(_apiKey);
    }

    private static bool IsValidHttpUrl(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return false;
        }

        return uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
               || uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeHttpBase(string? input, string defaultValue)
    {
        var candidate = string.IsNullOrWhiteSpace(input) ? defaultValue : input.Trim();

        if (!candidate.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !candidate.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            candidate = "http://" + candidate;
        }

        return candidate.TrimEnd('/');
    }

    private async Task<ResolvedAiConfig?> ResolveFromRuntimeSettingsAsync()
    {
        var settings = _runtimeSettingsStore?.GetAiSettings();
        if (settings is null)
        {
            return null;
        }

        switch (settings.Provider)
        {
            case AiProvider.LocalOllama:
            {
                var baseUrl = NormalizeHttpBase(settings.OllamaEndpoint, "http://localhost:11434");
                var endpoint = baseUrl;

                if (endpoint.EndsWith("/v1/chat/completions", StringComparison.OrdinalIgnoreCase))
                {
                    endpoint = baseUrl;
                }
                else if (endpoint.EndsWith("/v1", StringComparison.OrdinalIgnoreCase))
                {
                    endpoint = endpoint + "/chat/completions";
                }
                else
                {
                    endpoint = endpoint + "/v1/chat/completions";
                }

                if (!IsValidHttpUrl(endpoint))
                {
                    return new ResolvedAiConfig
                    {
                        Provider = AiProvider.LocalOllama,
                        Error = $"Invalid Ollama endpoint: '{settings.OllamaEndpoint}'. Use something like http://localhost:11434"
                    };
                }

                return new ResolvedAiConfig
                {
                    Provider = AiProvider.LocalOllama,
                    ApiEndpoint = endpoint,
                    ApiKey = string.Empty,
                    Model = string.IsNullOrWhiteSpace(settings.OllamaModel) ? "llama3" : settings.OllamaModel
                };
            }

            case AiProvider.BYOK:
            {
                var endpoint = "https://openrouter.ai/api/v1/chat/completions";
                var userKey = settings.UserApiKey ?? string.Empty;
                var model = string.IsNullOrWhiteSpace(settings.ByokTextModel) ? "openai/gpt-4o-mini" : settings.ByokTextModel;

                if (string.IsNullOrWhiteSpace(userKey))
                {
                    return new ResolvedAiConfig
                    {
                        Provider = AiProvider.BYOK,
                        ApiEndpoint = endpoint,
                        Model = model,
                        ReasoningEffort = AiReasoningEffort.Normalize(settings.ByokReasoningEffort),
                        Error = "OpenRouter API key is not configured. Set it in AI Settings (BYOK) or switch to Local Ollama."
                    };
                }

                return new ResolvedAiConfig
                {
                    Provider = AiProvider.BYOK,
                    ApiEndpoint = endpoint,
                    ApiKey = userKey,
                    Model = model,
                    ReasoningEffort = AiReasoningEffort.Normalize(settings.ByokReasoningEffort)
                };
            }

            case AiProvider.OpenAiCodex:
            {
                var model = ZalvoTo.Shared.Models.AiSettings.ResolveCodexExecTextModel(settings.CodexTextModel);
                var effort = AiReasoningEffort.Normalize(settings.CodexReasoningEffort);
                return new ResolvedAiConfig
                {
                    Provider = AiProvider.OpenAiCodex,
                    ApiEndpoint = "codex://exec",
                    Model = model,
                    ReasoningEffort = effort
                };
            }

            case AiProvider.GoogleGeminiCli:
            {
                var model = string.IsNullOrWhiteSpace(settings.GeminiTextModel) ? "gemini-3-flash-preview" : settings.GeminiTextModel;
                return new ResolvedAiConfig
                {
                    Provider = AiProvider.GoogleGeminiCli,
                    ApiEndpoint = "gemini://prompt",
                    Model = model
                };
            }

            case AiProvider.ManagedCloud:
            default:
            {
                var managed = await SmartManagedAiGateway.TryResolveAiChatGatewayAsync(_authService, _supabaseUrl);
                if (managed != null)
                {
                    return new ResolvedAiConfig
                    {
                        Provider = AiProvider.ManagedCloud,
                        ApiEndpoint = managed.ApiUrl,
                        ApiKey = managed.ApiKey,
                        Model = string.IsNullOrWhiteSpace(settings.ManagedCloudTextModel) ? "openai/gpt-3.5-turbo" : settings.ManagedCloudTextModel,
                        ReasoningEffort = AiReasoningEffort.Normalize(settings.ManagedCloudReasoningEffort)
                    };
                }

                var userKey = settings.UserApiKey ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(userKey))
                {
                    return new ResolvedAiConfig
                    {
                        Provider = AiProvider.ManagedCloud,
                        ApiEndpoint = "https://openrouter.ai/api/v1/chat/completions",
                        ApiKey = userKey,
                        Model = string.IsNullOrWhiteSpace(settings.ManagedCloudTextModel) ? "openai/gpt-3.5-turbo" : settings.ManagedCloudTextModel,
                        ReasoningEffort = AiReasoningEffort.Normalize(settings.ManagedCloudReasoningEffort)
                    };
                }

                return new ResolvedAiConfig
                {
                    Provider = AiProvider.ManagedCloud,
                    Model = string.IsNullOrWhiteSpace(settings.ManagedCloudTextModel) ? "openai/gpt-3.5-turbo" : settings.ManagedCloudTextModel,
                    ReasoningEffort = AiReasoningEffort.Normalize(settings.ManagedCloudReasoningEffort),
                    Error = "Smart Managed Cloud requires a signed-in session or a configured managed API key."
                };
            }
        }
    }

    private async Task<ResolvedAiConfig> ResolveAiConfigAsync(string? overrideApiKey = null)
    {
        if (!string.IsNullOrWhiteSpace(overrideApiKey))
        {
            return new ResolvedAiConfig
            {
                Provider = AiProvider.BYOK,
                ApiEndpoint = "https://openrouter.ai/api/v1/chat/completions",
                ApiKey = overrideApiKey,
                Model = "openai/gpt-4o-mini",
                ReasoningEffort = "medium"
            };
        }

        var runtimeResolved = await ResolveFromRuntimeSettingsAsync();
        if (runtimeResolved is not null)
        {
            return runtimeResolved;
        }

        return new ResolvedAiConfig
        {
            Provider = AiProvider.BYOK,
            ApiEndpoint = "https://openrouter.ai/api/v1/chat/completions",
            ApiKey = _apiKey ?? string.Empty,
            Model = "openai/gpt-4o-mini",
            ReasoningEffort = "medium"
        };
    }

    /// <summary>
    /// Start a new agent with a goal
    /// </summary>
    public async Task<AgentInstance> StartAgentAsync(
        string goal,
        string? apiKey = null,
        int maxIterations = 10)
    {
        if (string.IsNullOrWhiteSpace(goal))
            throw new ArgumentException("Goal cannot be empty", nameof(goal));

        var aiSettings = _runtimeSettingsStore?.GetAiSettings() ?? new AiSettings();
        var codexModel = AiSettings.ResolveCodexExecTextModel(aiSettings.CodexTextModel);
        var codexEffort = AiReasoningEffort.NormalizeCodexCli(aiSettings.CodexReasoningEffort);
        LastAiConfig = new AiConfigSnapshot
        {
            Provider = AiProvider.OpenAiCodex,
            ApiEndpoint = "codex://typescript-sdk",
            Model = codexModel,
            ReasoningEffort = codexEffort,
            HasApiKey = false,
            Error = _bridgeService == null ? "Codex SDK requires the VelleLin LocalBridge." : null
        };

        var agent = new AgentInstance
        {
            Goal = goal,
            MaxIterations = maxIterations,
            State = AgentState.Thinking,
            StartedAt = DateTime.Now
        };

        if (_bridgeService == null)
        {
            agent.State = AgentState.Failed;
            agent.CompletedAt = DateTime.Now;
            agent.LastError = "Codex SDK requires the VelleLin LocalBridge.";
            OnAgentFailed?.Invoke(agent, agent.LastError);
            await NotifyVisualizationAsync("agentFailed", agent, null);
            return agent;
        }

        CancellationTokenSource? codexRunCts = null;

        try
        {
            await EnsureDirectoriesAsync(new[] { _toolWorkspacePath });
            var workspaceExists = await _bridgeService.DirectoryExistsAsync(_toolWorkspacePath);
            if (!workspaceExists)
            {
                throw new InvalidOperationException("Agent workspace could not be prepared: " + _toolWorkspacePath);
            }

            try { _codexSdkRunCts?.Cancel(); } catch { }
            codexRunCts = new CancellationTokenSource();
            _codexSdkRunCts = codexRunCts;

            await _jsRuntime.InvokeVoidAsync("agentVisualization.onAgentStart", goal);

            var runtimePrompt = string.IsNullOrWhiteSpace(_runtimeProfile.RuntimePrompt)
                ? string.Empty
                : "\n\nAdditional VelleLin runtime context:\n" + _runtimeProfile.RuntimePrompt.Trim();
            var prompt = "[System]\n" + BuildAiLanguageInstruction() +
                "\nExecute the goal using the maintained Codex SDK tools when useful. The current sandbox is read-only: inspect and research, but do not edit files, publish, spend money, or perform account-linked actions. Return a complete Markdown result with evidence and next actions.";
            prompt += runtimePrompt;
            prompt += "\n\n[Goal]\n" + goal.Trim();

            var codexOptions = new CodexSdkTaskRunOptions(
                WorkingDir: _toolWorkspacePath,
                Model: codexModel,
                ReasoningEffort: codexEffort,
                NodeKind: "agent-service",
                Sandbox: "read_only",
                ApprovalPolicy: "on-request",
                WebSearchMode: "live",
                OutputSchemaJson: null);

            var codexRun = await CodexSdkTaskRunner.RunPromptAsync(prompt, _bridgeService, codexOptions, codexRunCts.Token);
            if (!codexRun.Success)
            {
                throw new InvalidOperationException(
                    string.IsNullOrWhiteSpace(codexRun.Error) ? "Codex SDK agent execution failed." : codexRun.Error!);
            }

            var remainingStepBudget = Math.Max(0, maxIterations - 1);
            var reportedEvents = (codexRun.ToolEvents ?? Array.Empty<BridgeCodexToolEvent>()).Take(remainingStepBudget);

            foreach (var toolEvent in reportedEvents)
            {
                var toolStep = new AgentStep
                {
                    StepNumber = agent.Steps.Count + 1,
                    Thought = toolEvent.Status,
                    ToolName = toolEvent.Name,
                    DisplayToolName = toolEvent.Name,
                    Observation = toolEvent.Summary
                };
                agent.Steps.Add(toolStep);
                agent.CurrentIteration = agent.Steps.Count;
                OnStepStarted?.Invoke(agent, toolStep);
                await NotifyVisualizationAsync("stepStarted", agent, toolStep);
                OnStepCompleted?.Invoke(agent, toolStep);
                await NotifyVisualizationAsync("stepCompleted", agent, toolStep);
            }

            var finalStep = new AgentStep
            {
                StepNumber = agent.Steps.Count + 1,
                Thought = "Codex SDK completed the goal.",
                ToolName = "finalanswer",
                DisplayToolName = "Final answer",
                Observation = codexRun.Output
            };
            agent.Steps.Add(finalStep);
            agent.CurrentIteration = agent.Steps.Count;
            OnStepStarted?.Invoke(agent, finalStep);
            await NotifyVisualizationAsync("stepStarted", agent, finalStep);
            OnStepCompleted?.Invoke(agent, finalStep);
            await NotifyVisualizationAsync("stepCompleted", agent, finalStep);

            agent.State = AgentState.Completed;
            agent.CompletedAt = DateTime.Now;
            OnAgentCompleted?.Invoke(agent);
            await NotifyVisualizationAsync("agentCompleted", agent, null);
            return agent;
        }
        catch (OperationCanceledException)
        {
            agent.State = AgentState.Failed;
            agent.CompletedAt = DateTime.Now;
            agent.LastError = "Agent cancelled";
            OnAgentFailed?.Invoke(agent, agent.LastError);
            await NotifyVisualizationAsync("agentFailed", agent, null);
            return agent;
        }
        catch (Exception ex)
        {
            agent.State = AgentState.Failed;
            agent.CompletedAt = DateTime.Now;
            agent.LastError = ex.Message;
            OnAgentFailed?.Invoke(agent, agent.LastError);
            await NotifyVisualizationAsync("agentFailed", agent, null);
            return agent;
        }
        finally
        {
            if (ReferenceEquals(_codexSdkRunCts, codexRunCts))
            {
                _codexSdkRunCts = null;
            }

            codexRunCts?.Dispose();
        }
    }

    /// <summary>
    /// Approve or reject the pending action
    /// </summary>
    public async Task ApproveAndResumeAsync(bool approved)
    {
        await _agentSystem.ResumeAfterApprovalAsync(approved);
    }

    /// <summary>
    /// Cancel the current agent
    /// </summary>
    public void CancelAgent(string? reason = null)
    {
        try
        {
            _codexSdkRunCts?.Cancel();
        }
        catch
        {
        }

        _agentSystem.CancelCurrentAgent(reason);
    }

    /// <summary>
    /// Get current agent state
    /// </summary>
    public AgentInstance? GetCurrentAgent()
    {
        return _agentSystem.CurrentAgent;
    }

    private async Task NotifyVisualizationAsync(string eventType, AgentInstance agent, AgentStep? step)
    {
        try
        {
            var payload = new
            {
                type = eventType,
                agent = new { agent.Id, agent.Name, agent.Goal, State = agent.State.ToString(), agent.CurrentIteration, agent.MaxIterations },
                step = step == null ? null : (object)new
                {
                    step.StepNumber,
                    step.Thought,
                    step.ToolName,
                    step.ActionDisplayName,
                    step.ToolArguments,
                    step.Observation,
                    step.RequiresApproval,
                    step.IsParserErrorStep
                }
            };

            await _jsRuntime.InvokeVoidAsync("agentVisualization.handleEvent", payload);
        }
        catch (Exception ex)
        {
            _log.Warning(LOG_CAT, "Visualization notify failed", ex.Message);
        }
    }

    /// <summary>
    /// Get available tools
    /// </summary>
    public IEnumerable<ToolInfo> GetAvailableTools()
    {
        return _toolSystem.GetAllTools();
    }

    /// <summary>
    /// Register a custom tool
    /// </summary>
    public void RegisterTool(IAgentTool tool)
    {
        _toolSystem.Register(tool);
    }

    /// <summary>
    /// Register a full agent plugin (tools + permissions + lifecycle hooks)
    /// </summary>
    public void RegisterPlugin(IAgentPlugin plugin)
    {
        if (plugin is null)
        {
            return;
        }

        _toolSystem.RegisterPlugin(plugin);
        _registeredPluginIds.Add(plugin.PluginId);
        _agentSystem.RegisterPlugin(plugin);
        _log.Info(LOG_CAT, $"Plugin registered: {plugin.PluginId}");
    }

    public void ApplyRuntimeProfile(AgentRuntimeProfile profile)
    {
        _runtimeProfile = profile ?? AgentRuntimeProfile.AllowAll();
        _agentSystem.ApplyRuntimeProfile(_runtimeProfile);

        if (_runtimeProfile.HasToolRestrictions)
        {
            _toolSystem.SetAllowedTools(
                _runtimeProfile.AllowedToolNames,
                _runtimeProfile.AllowedToolPrefixes);
        }
        else
        {
            _toolSystem.ClearAllowedTools();
        }
    }

    public sealed class AiConfigSnapshot
    {
        public AiProvider Provider { get; init; }
        public string ApiEndpoint { get; init; } = string.Empty;
        public string Model { get; init; } = string.Empty;
        public string? ReasoningEffort { get; init; }
        public bool HasApiKey { get; init; }
        public string? Error { get; init; }
    }

    private sealed class ResolvedAiConfig
    {
        public AiProvider Provider { get; init; }
        public string ApiEndpoint { get; init; } = "https://openrouter.ai/api/v1/chat/completions";
        public string ApiKey { get; init; } = string.Empty;
        public string Model { get; init; } = "openai/gpt-4o-mini";
        public string? ReasoningEffort { get; init; }
        public string? Error { get; init; }
    }
}
