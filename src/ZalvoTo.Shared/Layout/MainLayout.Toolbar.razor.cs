using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using ZalvoTo.Core.Models;
using ZalvoTo.Core.Skills;
using ZalvoTo.Shared.Models;
using ZalvoTo.Shared.Pages;
using ZalvoTo.Shared.Services;
using ZalvoTo.Shared.Services.AgentCommands;

namespace ZalvoTo.Shared.Layout;

/// <summary>
/// The canvas toolbar: search, skills, the run button for executable nodes, the input's model
/// lists and Template Studio.
/// </summary>
public partial class MainLayout : LayoutComponentBase, IDisposable
{
    private const int SkillNodeWidth = 400;
    private const int SkillNodeHeight = 240;
    private const int SkillNodeGap = 40;

    private async Task HandleMindCanvasToolbarSearchInputAsync(ChangeEventArgs args)
    {
        _mindCanvasToolbarSearchQuery = args.Value?.ToString() ?? string.Empty;
        _mindCanvasToolbarSearchBoardId = MapStateService.CurrentBoardId;
        await RunMindCanvasSearchAfterDelayAsync(immediate: false);
    }

    /// <summary>Drops the results and any search still running; closing the input also clears the text.</summary>
    private void ResetMindCanvasToolbarSearch(bool closeInput)
    {
        _mindCanvasToolbarSearchRequestVersion++;
        _mindCanvasToolbarSearchResults = new List<NodeModel>();
        _mindCanvasToolbarSearchSelectedIndex = -1;
        if (closeInput)
            _mindCanvasToolbarSearchQuery = string.Empty;
    }

    private async Task FocusMindCanvasToolbarSearchResultAsync(NodeModel node)
    {
        ResetMindCanvasToolbarSearch(closeInput: true);
        // A result of a board left since the search is not on the canvas any more.
        if (_mindCanvasToolbarSearchBoardId == MapStateService.CurrentBoardId)
            MapStateService.SelectNode(node.Id, centerOnNode: true);
        await InvokeAsync(StateHasChanged);
    }

    private static List<Guid> ParseMindCanvasToolbarSearchIds(IEnumerable<string> ids)
        => ids.Select(id => Guid.TryParse(id, out var parsed) ? parsed : Guid.Empty)
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToList();

    /// <summary>The first line of a node's prompt, else of its response, shortened for a result list.</summary>
    private static string DescribeNode(NodeModel node)
    {
        var text = !string.IsNullOrWhiteSpace(node.Prompt) ? node.Prompt : node.Response ?? string.Empty;
        var line = text.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? string.Empty;
        return line.Length > 80 ? line[..80] + "…" : line;
    }

    /// <summary>The canvas cursor in world coordinates; the origin when the canvas cannot tell.</summary>
    private async Task<(double X, double Y)> GetCurrentMindCanvasCursorAsync()
    {
        try
        {
            var camera = await JS.InvokeAsync<MindMap.MindMapCameraState>("mindMap.getCameraState");
            return camera is null ? (0d, 0d) : (camera.CursorX, camera.CursorY);
        }
        catch (JSException)
        {
            return (0d, 0d);
        }
    }

    private IReadOnlyList<SkillManifest> MindCanvasSkillManifests => SkillRegistry.ListManifests();

    /// <summary>The chosen skill, else the first one listed.</summary>
    private SkillManifest? GetActiveMindCanvasSkillManifest()
    {
        var manifests = MindCanvasSkillManifests;
        return manifests.FirstOrDefault(manifest => string.Equals(manifest.Id, _activeMindCanvasSkillId, StringComparison.OrdinalIgnoreCase))
            ?? manifests.FirstOrDefault();
    }

    /// <summary>A skill works on the text of the selected node, so one with text must be selected.</summary>
    private bool CanRunActiveMindCanvasSkill
        => GetActiveMindCanvasSkillManifest() is not null
            && !_isMindCanvasSkillRunning
            && !string.IsNullOrWhiteSpace(ResolveMindCanvasSkillSourceText(MapStateService.SelectedNode));

    private static string? ResolveMindCanvasSkillSourceText(NodeModel? node)
        => node is null ? null
            : !string.IsNullOrWhiteSpace(node.Response) ? node.Response
            : node.Prompt;

    private string GetMindCanvasSkillLocale() => LanguageService.CurrentCode;

    /// <summary>Places the skill's drafted nodes in a row at the canvas cursor as one undo step.</summary>
    private async Task<List<NodeModel>> AddSkillRunResultToCanvasAsync(SkillManifest manifest, SkillRunResult result)
    {
        var (x, y) = await GetCurrentMindCanvasCursorAsync();
        var nodes = result.CanvasNodes.Select((draft, index) =>
        {
            var node = new NodeModel
            {
                ContentType = string.IsNullOrWhiteSpace(draft.ContentType) ? "markdown" : draft.ContentType,
                Prompt = draft.Title,
                Response = draft.Body,
                PositionX = x + index * (SkillNodeWidth + SkillNodeGap),
                PositionY = y,
                Width = SkillNodeWidth,
                Height = SkillNodeHeight
            };
            node.Metadata["SkillId"] = manifest.Id;
            if (!string.IsNullOrWhiteSpace(draft.Group))
                node.Metadata["SkillGroup"] = draft.Group;
            return node;
        }).ToList();

        if (nodes.Count > 0)
            MapStateService.AddNodesSyncWithUndo(nodes, $"Run skill {manifest.DisplayName}");
        return nodes;
    }

    private bool CanRunSelectedExecutableNode
        => MapStateService.SelectedNode is { } node
            && (IsBusinessAutomationNode(node) || IsMindCanvasAgentNode(node))
            && !_selectedExecutableNodeRunInFlight
            && !_isBusinessAutomationGraphRunning;

    private static bool IsBusinessAutomationRootAiTaskNode(NodeModel? node)
        => MindMapStateService.IsBusinessAutomationRootAiTaskNode(node);

    /// <summary>A business automation node: a root AI Task or a step generated from one.</summary>
    private static bool IsBusinessAutomationNode(NodeModel node)
        => node.Metadata.TryGetValue(BusinessAutomationNodeKeys.SemanticType, out var semanticType)
            && string.Equals(semanticType, BusinessAutomationNodeKeys.SemanticTypeValue, StringComparison.OrdinalIgnoreCase);

    private static bool IsMindCanvasAgentNode(NodeModel node)
        => string.Equals(node.ContentType, "memo", StringComparison.OrdinalIgnoreCase)
            && node.Metadata.TryGetValue("SemanticType", out var semanticType)
            && string.Equals(semanticType, "MindCanvasAgent", StringComparison.Ordinal);

    private static AgentCommandStatus? GetAgentCommandStatus(NodeModel node)
        => node.Metadata.TryGetValue(AgentCommandKeys.Status, out var value)
            && Enum.TryParse<AgentCommandStatus>(value, ignoreCase: true, out var status)
                ? status
                : null;

    /// <summary>
    /// Runs the flow the node belongs to (its Task, when it is a generated step) until it ends or
    /// Stop cancels it.
    /// </summary>
    private async Task RunSelectedBusinessAutomationGraph(Guid nodeId)
    {
        if (_isBusinessAutomationGraphRunning)
            return;

        // A generated step names the Task it was generated from; the flow runs from that Task.
        var node = MapStateService.GetNodeClone(nodeId);
        var rootId = node is not null
            && node.Metadata.TryGetValue(BusinessAutomationNodeKeys.ParentTaskNodeId, out var parent)
            && Guid.TryParse(parent, out var parentId) && parentId != Guid.Empty
                ? parentId
                : nodeId;

        var reportFailure = MapStateService.CaptureTaskFailureReporter(node?.Prompt ?? "", rootId);
        var cts = new CancellationTokenSource();
        _businessAutomationGraphRunCts = cts;
        _isBusinessAutomationGraphRunning = true;
        await InvokeAsync(StateHasChanged);
        try
        {
            var (x, y) = await GetCurrentMindCanvasCursorAsync();
            await MapStateService.GenerateAndRunBusinessAutomationGraphFromNodeAsync(rootId, x, y, cts.Token);
        }
        catch (OperationCanceledException)
        {
            await LogToConsole("[BusinessAutomation] Run stopped.");
        }
        catch (InvalidOperationException ex)
        {
            // A refused run (an empty request, a paused request allowance) is reported as the Task's failure.
            reportFailure(ex is TaskRequestLimitException limit ? new InvalidOperationException(TaskRequestUsagePolicy.Message(limit.Code)) : ex);
        }
        finally
        {
            if (ReferenceEquals(_businessAutomationGraphRunCts, cts))
            {
                _businessAutomationGraphRunCts = null;
                _isBusinessAutomationGraphRunning = false;
            }
            cts.Dispose();
            await InvokeAsync(StateHasChanged);
        }
    }

    private Task ApplyGeneralSettingsToCanvasAsync(GeneralSettings settings)
        => JS.InvokeVoidAsync("mindCanvas.applySettings", new GeneralSettingsDto
        {
            MinimapEnabled = settings.MinimapEnabled,
            GridType = settings.GridType,
            GridSnapEnabled = settings.GridSnapEnabled,
            CursorMode = settings.CursorMode,
            CursorDirection = settings.CursorDirection,
            CameraTraceMode = settings.CameraTraceMode,
            SwapWheelZoomControls = settings.SwapWheelZoomControls,
            ImageLoadSize = settings.ImageLoadSize,
            AiNodeDefaultWidth = settings.AiNodeDefaultWidth,
            AiNodeDefaultHeight = settings.AiNodeDefaultHeight
        }).AsTask();

    private static AiProvider ResolveActiveTextProvider(AiSettings settings)
        => VelleLinReleasePolicy.ForceCodexProvider ? AiProvider.OpenAiCodex : settings.Provider;

    /// <summary>What the text list depends on; a change reloads the lists.</summary>
    private string GetInputCatalogSignature()
    {
        var settings = MapStateService.CurrentAiSettings ?? new AiSettings();
        return $"{ResolveActiveTextProvider(settings)}|{settings.OllamaEndpoint}";
    }

    private async Task<IReadOnlyList<ModelCatalogOption>> ResolveTextCatalogOptionsAsync(AiSettings settings, bool refreshCodexRuntime)
    {
        var provider = ResolveActiveTextProvider(settings);
        var task = refreshCodexRuntime
            ? ModelCatalogService.RefreshTextModelsAsync(provider, settings.OllamaEndpoint)
            : ModelCatalogService.GetTextModelsAsync(provider, settings.OllamaEndpoint);
        return await ResolveCatalogTaskAsync(task, _textModelOptions);
    }

    /// <summary>The loaded list, or the previous one when loading failed.</summary>
    private static async Task<IReadOnlyList<ModelCatalogOption>> ResolveCatalogTaskAsync(Task<IReadOnlyList<ModelCatalogOption>> task, List<ModelCatalogOption> previous)
    {
        try
        {
            return await task ?? previous;
        }
        catch
        {
            return previous;
        }
    }

    /// <summary>Changes a copy of the AI settings and stores it as the current settings.</summary>
    private async Task PersistInputAiSettingsAsync(Action<AiSettings> update)
    {
        var current = MapStateService.CurrentAiSettings ?? new AiSettings();
        var updated = global::System.Text.Json.JsonSerializer.Deserialize<AiSettings>(global::System.Text.Json.JsonSerializer.Serialize(current)) ?? new AiSettings();
        update(updated);
        await MapStateService.PersistAiSettingsAsync(updated);
    }

    private IReadOnlyList<PillDropdownOption> TextModelDropdownOptions
        => _textModelOptions.Select(option => new PillDropdownOption
        {
            Value = option.Id,
            Label = string.IsNullOrWhiteSpace(option.DisplayName) ? option.Label : option.DisplayName
        }).ToList();

    private Task SelectTextModelAsync(string modelId)
        => PersistInputAiSettingsAsync(settings => settings.CodexTextModel = modelId);

    private CanvasTemplateStudioCompilerService? TemplateStudioCompiler
        => Services.GetService(typeof(CanvasTemplateStudioCompilerService)) as CanvasTemplateStudioCompilerService;

    private void ToggleTemplateStudio()
    {
        _isMindCanvasToolsMenuOpen = false;
        _isTemplateStudioMode = !_isTemplateStudioMode;
        if (!_isTemplateStudioMode)
        {
            InvalidateTemplateStudioCompilation(false);
            return;
        }

        if (_templateStudioDraftBoardId != MapStateService.CurrentBoardId)
        {
            _templateStudioDraft = TemplateStudioCompiler?.CreateDefaultDraft(MapStateService.CurrentBoardTitle) ?? new CanvasTemplateStudioDraft();
            _templateStudioDraftBoardId = MapStateService.CurrentBoardId;
        }
        CompileTemplateStudioInternal();
    }

    /// <summary>Compiles the current board into a template; null when the compiler is not available.</summary>
    private CanvasTemplateStudioCompileResult? CompileTemplateStudioInternal()
    {
        var compiler = TemplateStudioCompiler;
        if (compiler is null)
            return null;

        var result = compiler.Compile(_templateStudioDraft, MapStateService.AllNodes.ToList());
        _templateStudioCompiledManifestJson = result.ManifestJson;
        _templateStudioCompiledTemplate = result.Template;
        return result;
    }

    /// <summary>Forgets the compiled template; the test launcher goes too unless it is kept.</summary>
    private void InvalidateTemplateStudioCompilation(bool keepTestLauncher)
    {
        _templateStudioCompiledManifestJson = null;
        _templateStudioCompiledTemplate = null;
        if (!keepTestLauncher)
        {
            _templateStudioTestLauncher = null;
            _templateStudioTestInputValues.Clear();
        }
    }
}
