/*
 * Builds one AgentService runner per desk agent, wired with the optional bridge, settings store,
 * language and auth services, the backend URL, an OpenRouter key, every registered plugin and the
 * role's runtime profile. Each runner is wrapped in a handle that subscribes the caller's
 * callbacks to its events and owns a per-run cancellation source. The intended sequence is
 * BeginRun before a run, CompleteRun after it, and DisposeAsync once, which cancels any work and
 * unsubscribes the callbacks.
 */
using ZalvoTo.Core.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using System.Net.Http;
using ZalvoTo.Shared.Services;
using ZalvoTo.Shared.System;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Creates isolated desk-agent runtimes with the same tool and key-bridge resolution used by the system agent.
/// Each returned runtime owns one AgentService instance and therefore one execution history.
/// </summary>
public sealed class ExecutionAgentRuntimeFactory
{
    private readonly HttpClient _httpClient;
    private readonly IJSRuntime _jsRuntime;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
    /// <summary>
    /// Optional: when no bridge is registered this stays null and Create picks the AgentService
    /// constructor that takes no bridge.
    /// </summary>
    private readonly IBridgeService? _bridgeService;
    private readonly AgentRuntimeSettingsStore _runtimeSettingsStore;
    private readonly AppLanguageService _appLanguageService;
    private readonly IAuthService _authService;
    private readonly string _supabaseUrl;
    private readonly RoleCatalogService _roleCatalog;
    private readonly IReadOnlyList<IAgentPlugin> _plugins;

    public ExecutionAgentRuntimeFactory(
        HttpClient httpClient,
        IJSRuntime jsRuntime,
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        IServiceProvider serviceProvider)
    {
        _httpClient = httpClient;
        _jsRuntime = jsRuntime;
        _configuration = configuration;
        _bridgeService = serviceProvider.GetService<IBridgeService>();
        // The null-forgiving operator only silences warnings, so an unregistered service is passed
        // on as null; RoleCatalogService below uses GetRequiredService and throws instead.
        _runtimeSettingsStore = serviceProvider.GetService<AgentRuntimeSettingsStore>()!;
        _appLanguageService = serviceProvider.GetService<AppLanguageService>()!;
        _authService = serviceProvider.GetService<IAuthService>()!;
        // The environment variable takes precedence over configuration, and missing both gives an
        // empty string; TrimEnd strips every trailing '/', so "a//" becomes "a".
        _supabaseUrl = (Environment.GetEnvironmentVariable("SUPABASE_URL")
                        ?? configuration["Supabase:Url"]
                        ?? string.Empty).TrimEnd('/');
        _roleCatalog = serviceProvider.GetRequiredService<RoleCatalogService>();
        // The plugin list is materialized once, so every runtime created later registers the same
        // plugin instances.
        _plugins = serviceProvider.GetServices<IAgentPlugin>().ToList();
    }

    public ExecutionAgentRuntimeHandle Create(
        Guid agentId,
        AgentRole role,
        string? toolWorkspacePath,
        Action<AgentInstance, AgentStep> onStepStarted,
        Action<AgentInstance, AgentStep> onStepCompleted,
        Action<AgentInstance, AgentStep> onApprovalRequired,
        Action<AgentInstance> onAgentCompleted,
        Action<AgentInstance, string> onAgentFailed)
    {
        AgentService runner = _bridgeService is not null
            ? new AgentService(
                _httpClient,
                _jsRuntime,
                _bridgeService,
                _runtimeSettingsStore,
                toolWorkspacePath,
                _appLanguageService,
                _authService,
                _supabaseUrl)
            : new AgentService(
                _httpClient,
                _jsRuntime,
                _runtimeSettingsStore,
                toolWorkspacePath,
                _appLanguageService,
                _authService,
                _supabaseUrl);

        // Lookup order is the two configuration keys, then the environment variable; a missing or
        // whitespace-only key skips SetApiKey.
        var openRouterKey = _configuration["OpenRouter:ApiKey"]
                            ?? _configuration["OpenRouterApiKey"]
                            ?? Environment.GetEnvironmentVariable("OPENROUTER_API_KEY");
        if (!string.IsNullOrWhiteSpace(openRouterKey))
        {
            runner.SetApiKey(openRouterKey);
        }

        foreach (var plugin in _plugins)
        {
            runner.RegisterPlugin(plugin);
        }
        // The role's profile is applied after all plugins are registered.
        runner.ApplyRuntimeProfile(_roleCatalog.GetRuntimeProfile(role));

        return new ExecutionAgentRuntimeHandle(
            agentId,
            runner,
            onStepStarted,
            onStepCompleted,
            onApprovalRequired,
            onAgentCompleted,
            onAgentFailed);
    }
}

public sealed class ExecutionAgentRuntimeHandle : IAsyncDisposable
{
    private readonly Action<AgentInstance, AgentStep> _onStepStarted;
    private readonly Action<AgentInstance, AgentStep> _onStepCompleted;
    private readonly Action<AgentInstance, AgentStep> _onApprovalRequired;
    private readonly Action<AgentInstance> _onAgentCompleted;
    private readonly Action<AgentInstance, string> _onAgentFailed;
    /// <summary>
    /// Holds the current run's source; BeginRun replaces it and CompleteRun or DisposeAsync clears
    /// it.
    /// </summary>
    private CancellationTokenSource? _runCts;
    private bool _disposed;

    internal ExecutionAgentRuntimeHandle(
        Guid agentId,
        AgentService runner,
        Action<AgentInstance, AgentStep> onStepStarted,
        Action<AgentInstance, AgentStep> onStepCompleted,
        Action<AgentInstance, AgentStep> onApprovalRequired,
        Action<AgentInstance> onAgentCompleted,
        Action<AgentInstance, string> onAgentFailed)
    {
        AgentId = agentId;
        Runner = runner;
        _onStepStarted = onStepStarted;
        _onStepCompleted = onStepCompleted;
        _onApprovalRequired = onApprovalRequired;
        _onAgentCompleted = onAgentCompleted;
        _onAgentFailed = onAgentFailed;

        // The delegates are kept in fields because DisposeAsync must remove these exact instances
        // with -=.
        Runner.OnStepStarted += _onStepStarted;
        Runner.OnStepCompleted += _onStepCompleted;
        Runner.OnApprovalRequired += _onApprovalRequired;
        Runner.OnAgentCompleted += _onAgentCompleted;
        Runner.OnAgentFailed += _onAgentFailed;
    }

    public Guid AgentId { get; }
    public AgentService Runner { get; }
    public Task? RunningTask { get; set; }

    public CancellationToken BeginRun()
    {
        // After disposal CancellationToken.None is returned, which can never signal cancellation.
        if (_disposed) return CancellationToken.None;
        // Starting a new run cancels the previous run's token before that source is disposed and
        // replaced.
        _runCts?.Cancel();
        _runCts?.Dispose();
        _runCts = new CancellationTokenSource();
        return _runCts.Token;
    }

    public void CompleteRun()
    {
        // Disposes without cancelling, so a token already handed out is never signalled
        // afterwards.
        _runCts?.Dispose();
        _runCts = null;
    }

    /// <summary>
    /// After disposal an approval is ignored and a completed task is returned.
    /// </summary>
    public Task ApproveAndResumeAsync(bool approved)
        => _disposed ? Task.CompletedTask : Runner.ApproveAndResumeAsync(approved);

    public void Cancel(string? reason = null)
    {
        if (_disposed) return;
        // Exceptions from cancelling the source are swallowed so that the runner's own CancelAgent
        // still runs.
        try { _runCts?.Cancel(); } catch { }
        Runner.CancelAgent(reason);
    }

    /// <summary>
    /// Repeated calls return at once because of _disposed; the work is synchronous, and RunningTask
    /// is dropped rather than awaited.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        if (_disposed) return ValueTask.CompletedTask;
        _disposed = true;

        try { _runCts?.Cancel(); Runner.CancelAgent("Runtime disposed"); } catch { }
        Runner.OnStepStarted -= _onStepStarted;
        Runner.OnStepCompleted -= _onStepCompleted;
        Runner.OnApprovalRequired -= _onApprovalRequired;
        Runner.OnAgentCompleted -= _onAgentCompleted;
        Runner.OnAgentFailed -= _onAgentFailed;
        RunningTask = null;
        _runCts?.Dispose();
        _runCts = null;

        return ValueTask.CompletedTask;
    }
}
