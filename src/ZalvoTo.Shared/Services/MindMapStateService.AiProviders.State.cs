/*
 * Works out where a Task step's AI request goes, shapes managed requests to the gateway's plan,
 * runs Codex through the bridge, and keeps a Codex run's record on the node. ResolveAiConfigAsync
 * reads the shared CurrentAiSettings, reloading it on request, and returns a ResolvedAiConfig that
 * carries an Error instead of throwing when the provider is unusable.
 * ApplySmartManagedRoutingAndReserveAsync then rewrites an OpenRouterRequest in place, but only
 * for Managed Cloud. ExecuteBusinessAutomationCodexAsync returns the answer with metadata from
 * BuildBusinessAutomationCodexMetadata, and ApplyBusinessAutomationCodexMetadata writes that
 * metadata to a node's fixed set of keys or clears them.
 */
using System.Text.Json;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Models;
using OpenRouterReasoningConfig = ZalvoTo.Shared.Services.CodeMasterStateService.OpenRouterReasoningConfig;
using OpenRouterRequest = ZalvoTo.Shared.Services.CodeMasterStateService.OpenRouterRequest;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// The provider a Task step's AI request goes to, resolved from the AI settings: Codex through
/// the bridge, a local Ollama server, the signed-in managed gateway, or OpenRouter with the
/// user's own key (chat completions in each HTTP case).
/// </summary>
public partial class MindMapStateService : IMindMapService
{
    private const string OpenRouterChatCompletionsUrl = "https://openrouter.ai/api/v1/chat/completions";
    /// <summary>
    /// Used only for BYOK when ByokModel is blank or whitespace.
    /// </summary>
    private const string OpenRouterFallbackModel = "openai/gpt-oss-20b:free";

    /// <summary>Where and how one request is sent. Error is set when the provider cannot be used as configured.</summary>
    private sealed record ResolvedAiConfig(
        AiProvider Provider,
        string ApiUrl,
        string ApiKey,
        string Model,
        string? Error = null,
        string? ReasoningEffort = null);

    /// <summary>The answer of a Codex run with the thread, files and tools it reported.</summary>
    private sealed record BusinessAutomationCodexTextResult(string Text, BusinessAutomationCodexMetadata Metadata);

    /// <summary>
    /// Resolves the selected provider. reloadSettings first reads the saved AI settings again, so
    /// a change made in another view is used.
    /// </summary>
    private async Task<ResolvedAiConfig> ResolveAiConfigAsync(bool reloadSettings)
    {
        // Without a persistence service, the settings already in memory are used.
        if (reloadSettings && _settingsPersistence != null)
        {
            // A load failure keeps the previous CurrentAiSettings. Only cancellation propagates.
            try { CurrentAiSettings = await _settingsPersistence.LoadAiSettingsAsync(); }
            catch (Exception ex) when (ex is not OperationCanceledException) { }
        }
        // With no settings loaded, every provider falls back to the defaults of a new AiSettings.
        var settings = CurrentAiSettings ?? new AiSettings();
        // The service key is read only by Managed Cloud, and only when the user's own key is
        // blank.
        var fallbackKey = string.IsNullOrWhiteSpace(_openRouterApiKey) ? "" : _openRouterApiKey;
        switch (settings.Provider)
        {
            case AiProvider.OpenAiCodex:
                // Codex has no HTTP endpoint or key. The marker URL only fills ApiUrl, and Error
                // is always null here.
                return new ResolvedAiConfig(AiProvider.OpenAiCodex, "codex://exec", "",
                    AiSettings.ResolveCodexExecTextModel(settings.CodexTextModel), null,
                    AiReasoningEffort.Normalize(settings.CodexReasoningEffort));
            case AiProvider.LocalOllama:
            {
                var endpoint = string.IsNullOrWhiteSpace(settings.OllamaEndpoint) ? "http://localhost:11434" : settings.OllamaEndpoint.Trim().TrimEnd('/');
                // The chat path is completed, not doubled. "…/v1" gains "/chat/completions", a URL
                // that already ends in "/chat/completions" is kept, and anything else gains
                // "/v1/chat/completions".
                var url = endpoint.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase) ? endpoint
                    : endpoint.EndsWith("/v1", StringComparison.OrdinalIgnoreCase) ? endpoint + "/chat/completions"
                    : endpoint + "/v1/chat/completions";
                // Ollama gets no key and no reasoning effort, so ReasoningEffort stays null.
                return new ResolvedAiConfig(AiProvider.LocalOllama, url, "",
                    string.IsNullOrWhiteSpace(settings.OllamaModel) ? "llama3" : settings.OllamaModel.Trim());
            }
            case AiProvider.BYOK:
            {
                // The model is used untrimmed. Only blank values are replaced.
                var model = string.IsNullOrWhiteSpace(settings.ByokModel) ? OpenRouterFallbackModel : settings.ByokModel;
                var key = settings.UserApiKey ?? "";
                // A missing key still yields a config, with the OpenRouter URL and an Error
                // message set.
                return new ResolvedAiConfig(AiProvider.BYOK, OpenRouterChatCompletionsUrl, key, model,
                    string.IsNullOrWhiteSpace(key) ? "OpenRouter API key is not configured." : null,
                    AiReasoningEffort.Normalize(settings.ByokReasoningEffort));
            }
            case AiProvider.ManagedCloud:
            {
                var model = string.IsNullOrWhiteSpace(settings.ManagedCloudTextModel) ? "openai/gpt-3.5-turbo" : settings.ManagedCloudTextModel;
                var effort = AiReasoningEffort.Normalize(settings.ManagedCloudReasoningEffort);
                // A signed-in gateway is preferred; otherwise the user's key, then the service key, against OpenRouter.
                var managed = await SmartManagedAiGateway.TryResolveAiChatGatewayAsync(_authService, _configuration?["Supabase:Url"]);
                // A resolved gateway supplies both URL and key, and the user key is not consulted.
                if (managed != null)
                    return new ResolvedAiConfig(AiProvider.ManagedCloud, managed.ApiUrl, managed.ApiKey, model, null, effort);
                // The user's key wins over the service key. Both blank sets the Error.
                var key = string.IsNullOrWhiteSpace(settings.UserApiKey) ? fallbackKey : settings.UserApiKey;
                return new ResolvedAiConfig(AiProvider.ManagedCloud, OpenRouterChatCompletionsUrl, key, model,
                    string.IsNullOrWhiteSpace(key) ? "Smart Managed Cloud requires a signed-in session or a configured managed API key." : null,
                    effort);
            }
            default:
                // Any other provider keeps its settings.Model but always carries an Error, with
                // empty URL and key.
                return new ResolvedAiConfig(settings.Provider, "", "", settings.Model,
                    $"{settings.Provider} is not available for Task steps. Choose Codex, Ollama, OpenRouter (BYOK) or Managed Cloud.");
        }
    }

    /// <summary>
    /// A blank effort returns null, so the request carries no reasoning object at all.
    /// </summary>
    private static OpenRouterReasoningConfig? CreateOpenRouterReasoningConfig(string? effort) =>
        string.IsNullOrWhiteSpace(effort) ? null : new OpenRouterReasoningConfig { Effort = AiReasoningEffort.Normalize(effort) };

    /// <summary>
    /// Managed requests take the gateway's routing plan: its model, output and reasoning limits,
    /// and, for the account gateway, the points reserved up front for this one request.
    /// </summary>
    private Task ApplySmartManagedRoutingAndReserveAsync(ResolvedAiConfig config, OpenRouterRequest request)
    {
        // Other providers' requests are left untouched. The method does no awaiting and always
        // completes synchronously.
        if (config.Provider != AiProvider.ManagedCloud) return Task.CompletedTask;
        // The plan is built from the message texts, the effort and the requested model. Its route
        // then overwrites the model, the output limit and the reasoning, so the configured model
        // is only an input.
        var plan = SmartManagedAiGateway.BuildPlan(request.Messages.Select(message => message.Content), config.ReasoningEffort, request.Model);
        request.Model = plan.Route.ModelId;
        request.MaxCompletionTokens = plan.Route.MaxOutputTokens;
        request.Reasoning = new OpenRouterReasoningConfig { Effort = plan.Route.ReasoningEffort };
        // Only the account gateway gets the reservation fields. A Managed Cloud fallback to
        // OpenRouter with a key receives the routing but no reserve.
        if (SmartManagedAiGateway.UsesAiChatGateway(config.ApiUrl))
        {
            request.ReservePoints = plan.ReserveHint.ReservePoints;
            request.ManagedWorkload = plan.Route.Workload.ToString();
            request.ManagedModelTier = plan.Route.Tier.ToString();
            request.ClientEstimatedInputTokens = plan.ReserveHint.EstimatedInputTokens;
            request.ClientReservedOutputTokens = plan.ReserveHint.ReservedOutputTokens;
            request.ClientQuoteBasis = plan.ReserveHint.BasisLabel;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// One Codex run through the bridge for a Task step, inside the running Task's workspace when
    /// there is one. A failed run raises the step failure, marked unconfirmed when Codex may have acted.
    /// </summary>
    private async Task<BusinessAutomationCodexTextResult> ExecuteBusinessAutomationCodexAsync(
        string nodeKind,
        string prompt,
        CancellationToken ct,
        string? outputSchemaJson,
        string? systemInstruction,
        string sandbox,
        bool networkAccessEnabled,
        string webSearchMode,
        Guid? nodeId)
    {
        // Cancellation is honoured before the bridge is even checked.
        ct.ThrowIfCancellationRequested();
        if (_bridgeService == null)
            throw new BusinessAutomationAiExecutionException("Codex needs the local bridge. Start the bridge or choose another provider.");
        var settings = CurrentAiSettings ?? new AiSettings();
        // The default instruction is used only when none is given. The language instruction is
        // applied either way.
        var instructions = ApplyAiLanguageInstruction(systemInstruction ??
            "You are the AI execution runtime for a VelleLin AI Task. Deliver the requested outcome directly and report only what you actually did.");
        var node = nodeId is { } id ? GetNodeClone(id) : null;
        // WorkingDir is null when no Task run owner is set. Blank sandbox, web-search, kind and
        // schema inputs take the defaults shown.
        var options = new CodexSdkTaskRunOptions(
            WorkingDir: _canvasTaskRunOwner.Value?.ProductionWorkspace,
            Model: AiSettings.ResolveCodexExecTextModel(settings.CodexTextModel),
            ReasoningEffort: AiReasoningEffort.Normalize(settings.CodexReasoningEffort),
            Intent: string.IsNullOrWhiteSpace(nodeKind) ? "general" : nodeKind,
            NodeKind: string.IsNullOrWhiteSpace(nodeKind) ? "ai-task" : nodeKind,
            Sandbox: string.IsNullOrWhiteSpace(sandbox) ? "read_only" : sandbox,
            NetworkAccessEnabled: networkAccessEnabled,
            WebSearchMode: string.IsNullOrWhiteSpace(webSearchMode) ? "live" : webSearchMode,
            OutputSchemaJson: string.IsNullOrWhiteSpace(outputSchemaJson) ? null : outputSchemaJson);
        // The instruction and prompt are sent as one text, separated by a blank line.
        var result = await CodexSdkTaskRunner.RunPromptAsync(instructions + "\n\n" + prompt, _bridgeService, options, ct,
            (request, token) => DispatchTaskCodexTextAsync(node!, request, token));
        // The unconfirmed flag comes from the run result, so a failed run that may have changed
        // files is not reported as clean.
        if (!result.Success)
            throw new BusinessAutomationAiExecutionException(
                "Codex request failed: " + (string.IsNullOrWhiteSpace(result.Error) ? "no error detail was reported." : result.Error),
                null, IsUnconfirmedBusinessAutomationCodexFailure(result));
        // A whitespace-only output counts as no result. It is raised with the flag set to true,
        // because the run itself succeeded and may have acted.
        var text = (result.Output ?? "").Trim();
        if (text.Length == 0)
            throw new BusinessAutomationAiExecutionException("Codex returned no usable result.", null, true);
        return new BusinessAutomationCodexTextResult(text, BuildBusinessAutomationCodexMetadata(result));
    }

    /// <summary>What a Codex run reported, in the shape kept on the node.</summary>
    private static BusinessAutomationCodexMetadata BuildBusinessAutomationCodexMetadata(CodexRunResult result)
    {
        // Null lists count as empty. Tool names drop blanks, are de-duplicated ordinally and are
        // capped at 32, keeping first-seen order.
        var tools = (result.ToolEvents ?? [])
            .Select(tool => tool.Name)
            .Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.Ordinal).Take(32).ToArray();
        // Commands are not de-duplicated. Three commands a, b, c give "3 command(s): a; b; c", and
        // the joined text is clipped to 1,000 characters.
        var commands = (result.CommandLogs ?? []).Select(log => log.Command).Where(command => !string.IsNullOrWhiteSpace(command)).ToArray();
        // Only the number of approval events is kept, not their content.
        var approvals = (result.ApprovalEvents ?? []).Count;
        // The sandbox field is always left empty here. Changed files are stored as a JSON array of
        // paths, "[]" when there are none.
        return new BusinessAutomationCodexMetadata(
            result.ProviderKind.ToString(),
            result.ThreadId ?? "",
            result.TurnId ?? "",
            "",
            JsonSerializer.Serialize((result.ChangedFiles ?? []).Select(file => file.Path).Where(path => !string.IsNullOrWhiteSpace(path)).ToArray()),
            commands.Length == 0 ? "" : $"{commands.Length} command(s): " + ProductionSpacePolicy.Clip(string.Join("; ", commands), 1_000),
            approvals == 0 ? "" : $"{approvals} approval event(s)",
            tools,
            tools.Length == 0 ? "" : string.Join(", ", tools));
    }

    /// <summary>Keeps a Codex run's record on the node; a run without one clears the previous record.</summary>
    private static void ApplyBusinessAutomationCodexMetadata(Dictionary<string, string> metadata, BusinessAutomationCodexMetadata? codex)
    {
        // This list must name exactly the keys assigned below, so that clearing removes the same
        // set a run writes.
        string[] keys =
        [
            BusinessAutomationNodeKeys.LastCodexProvider, BusinessAutomationNodeKeys.LastCodexThreadId,
            BusinessAutomationNodeKeys.LastCodexTurnId, BusinessAutomationNodeKeys.LastCodexSandbox,
            BusinessAutomationNodeKeys.LastCodexChangedFilesJson, BusinessAutomationNodeKeys.LastCodexCommandLogSummary,
            BusinessAutomationNodeKeys.LastCodexApprovalSummary, BusinessAutomationNodeKeys.LastCodexToolSummary,
        ];
        // A run without metadata removes all eight keys rather than leaving a stale record from an
        // earlier run.
        if (codex is null)
        {
            foreach (var key in keys) metadata.Remove(key);
            return;
        }
        // Every key is overwritten, even with empty strings, so nothing from a previous run
        // survives a new record.
        metadata[BusinessAutomationNodeKeys.LastCodexProvider] = codex.ProviderKind;
        metadata[BusinessAutomationNodeKeys.LastCodexThreadId] = codex.ThreadId;
        metadata[BusinessAutomationNodeKeys.LastCodexTurnId] = codex.TurnId;
        metadata[BusinessAutomationNodeKeys.LastCodexSandbox] = codex.SandboxMode;
        metadata[BusinessAutomationNodeKeys.LastCodexChangedFilesJson] = codex.ChangedFilesJson;
        metadata[BusinessAutomationNodeKeys.LastCodexCommandLogSummary] = codex.CommandLogSummary;
        metadata[BusinessAutomationNodeKeys.LastCodexApprovalSummary] = codex.ApprovalSummary;
        metadata[BusinessAutomationNodeKeys.LastCodexToolSummary] = codex.ToolSummary;
    }
}
