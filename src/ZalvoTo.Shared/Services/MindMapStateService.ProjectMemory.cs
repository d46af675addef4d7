using System.Linq;
using System.Collections.Concurrent;
using System.Net.Http.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.JSInterop;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Markdig;
using System.IO.Compression;
using ZalvoTo.Shared.Models;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using OpenRouterRequest = ZalvoTo.Shared.Services.CodeMasterStateService.OpenRouterRequest;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    // Another version of the launch preparation, kept out of the build: it reads an Advanced
    // review from a task-result list that no piece holds and never registers its draft, so
    // StartProjectLaunchTaskAsync could not accept it. PrepareProjectLaunchAsync (.LaunchPreparation.cs) is the
    // copy that builds.
#if ADVANCED_REVIEW_LAUNCH_PREPARATION
    public async Task<ProjectLaunchDraft> PrepareProjectLaunchTaskAsync(
        Guid rootId, string stageId, CancellationToken ct = default)
    {
        // The board owner is captured before any await, so later workspace checks are tied to the
        // canvas that started the preparation.
        var owner = CaptureBoardMutationOwner();
        await _taskExecutionLock.WaitAsync(ct);
        string folder;
        ProjectLaunchState before;
        List<string> markers;
        string? localChanges;
        try
        {
            folder = await RequireLaunchWorkspaceAsync(rootId, owner, null, ct);
            before = await ReadProjectLaunchStateAsync(folder, ct);
            var files = await _bridgeService.ListDirectoryAsync(folder, ct);
            markers = ProjectLaunchPolicy.ProjectMarkers(files ?? []);
            localChanges = await _bridgeService.GetGitChangesAsync(folder, ct);
        }
        finally { _taskExecutionLock.Release(); }

        // The live panel snapshot is preferred; stored results are parsed only when no snapshot
        // exists. The last matching review wins, and it must have finished after it started.
        var line = (GetCanvasTaskPanelSnapshot(rootId)?.Results ??
                    ParseTaskResultList(GetTaskNodeState(rootId)?.ResultsJson))
            .LastOrDefault(result => result.CorrelationId == ADVANCED_FINAL_REVIEW_CORRELATION_ID &&
                result.SourceNodeId is { } reviewNode &&
                result.CompletedAtUnixMs > result.StartedAtUnixMs &&
                ProjectLaunchPolicy.AcceptedReview(
                    result.Status, result.Summary, result.Details, result.ErrorMessage, result.VisibleOutput,
                    markers, localChanges ?? "", debugSidecarAccepted: false, localChangesKnown: true,
                    terminalState: result.TerminalStateV1, failureClass: result.FailureClassV1,
                    exactTask: result.WorkTraceV1.ExactTasksV1.Any(element =>
                        element.Kind == "content" && element.Origin == "task")));
        if (line is null)
            throw new InvalidOperationException(
                "No settled Advanced Technical review belongs to this source Task. Run Advanced first.");
        // The accepted summary is shown only when legacy result content is displayable and still
        // passes review; otherwise the draft gets the neutral label "Existing review".
        var review = new ProjectLaunchReview(rootId, line.SourceNodeId!.Value, line.CompletedAtUnixMs,
            line.DisplayLegacyResultContentV1 && ProjectLaunchPolicy.AcceptedReview(line.Status, line.Summary,
                line.Details, line.ErrorMessage, line.VisibleOutput, markers, localChanges ?? "",
                debugSidecarAccepted: false, localChangesKnown: true,
                terminalState: line.TerminalStateV1, failureClass: line.FailureClassV1,
                exactTask: line.WorkTraceV1.ExactTasksV1.Any(element =>
                    element.Kind == "content" && element.Origin == "task")) ?
                line.Summary : "Existing review");
        return ProjectLaunchPolicy.Prepare(rootId, review, before, localChanges ?? "", markers, stageId);
    }
#endif

    public async Task<bool> StartProjectLaunchTaskAsync(
        string token, string reviewedPrompt, CancellationToken ct = default,
        bool allowLocalRepairs = false, TaskRequestLimits? requestLimits = null,
        IReadOnlyList<string>? inputPaths = null)
    {
        LaunchDraftOwner original;
        lock (_projectLaunchDrafts)
        {
            // Removing the draft under the lock makes each preview token usable only once, even
            // when two start requests race.
            if (!_projectLaunchDrafts.Remove(token, out var found)) return false;
            original = found;
        }
        var draft = original.Draft;
        // Previews older than 15 minutes are rejected; the token is already consumed, so a new
        // preparation is needed.
        if (DateTimeOffset.UtcNow - original.Created > TimeSpan.FromMinutes(15))
            throw new InvalidOperationException("Preview expired. Prepare it again.");
        if (string.IsNullOrWhiteSpace(reviewedPrompt) ||
            reviewedPrompt.Length > ImagePromptContextMaxTotalChars ||
            ProjectLaunchPolicy.ContainsSecret(reviewedPrompt))
            throw new InvalidOperationException("Use a bounded work request without passwords or access keys.");
        var folder = await RequireLaunchWorkspaceAsync(draft.RootId, original.Board, draft.WorkspaceToken, ct);
        var currentState = await ReadProjectLaunchStateAsync(folder, ct);
        // The readiness revision must equal the one shown in the preview, so the user always
        // starts what was reviewed.
        if (currentState.Revision != draft.Revision)
            throw new InvalidOperationException(
                "Readiness changed after this preview. Prepare it again before starting.");
        // The workspace is checked again after the state read, because the active folder can
        // change during that await.
        await RequireLaunchWorkspaceAsync(draft.RootId, original.Board, draft.WorkspaceToken, ct);
        if (ProjectLaunchSourceStamp(draft.RootId) != original.SourceStamp)
            throw new InvalidOperationException(
                "The source Task changed after this preview. Prepare it again before starting.");
        if (draft.Stage == "launch-kit" &&
            CurrentAiSettings.Provider != AiProvider.OpenAiCodex)
            throw new InvalidOperationException(
                "Choose Codex before starting this code-and-image launch package. " +
                "No paid provider was selected automatically.");
        // Hashing the serialized carryover catches any change to the reviewed input list since the
        // preview was stamped.
        if (CanvasImageBatchPolicy.Hash(JsonSerializer.Serialize(
                draft.Carryover, ProductionSpacePolicy.Json)) != original.CarryStamp)
            throw new IOException("The reviewed input list was changed. Prepare it again.");
        var selectedCarryover = SelectCarriedFiles(draft.Carryover, inputPaths);
        if (selectedCarryover is not null)
            await VerifyCarryPreviewAsync(
                selectedCarryover, original.Board, folder, ct);
        if (draft.Carryover is not null)
        {
            // selectedCarryover is non-null here whenever draft.Carryover is, since the list was
            // selected from it above; the appended text limits the Task to the checked files.
            reviewedPrompt +=
                "\n\nSelected file scope: use only the " +
                selectedCarryover!.Files.Count + " verified input files supplied to this Task (" +
                selectedCarryover.Files.Count(file => file.Source.Kind == "image") +
                " images). Unchecked files are not inputs. Do not regenerate unchecked " +
                "images or invent available image paths; use a text-only design if none are " +
                "selected, unless the user explicitly requested new generation.";
        }
        await AddAndRunBusinessAutomationTaskFromPromptAsync(reviewedPrompt, [draft.RootId], ct,
            returnToAdvancedReviewFirst: !draft.LocalChanges,
            allowLocalRepairs: draft.Stage == "launch-kit",
            allowLocalFinish: draft.Stage == "launch-kit" && allowLocalRepairs,
            requestLimits, selectedCarryover, null);
        return true;
    }

    public async Task<string> ExportProjectLaunchHandoffAsync(
        ProjectLaunchSnapshot snapshot, CancellationToken ct = default)
    {
        var owner = CaptureBoardMutationOwner();
        if (owner.BoardId != snapshot.BoardId)
            throw new InvalidOperationException("The canvas changed.");
        var folder = await RequireLaunchWorkspaceAsync(snapshot.RootId, owner,
            snapshot.WorkspaceToken, ct);
        // All file-managing operations share this gate, so the checks, write and verify below see
        // one stable package.
        await _productionFileGate.WaitAsync(ct);
        try
        {
            var state = await ReadProjectLaunchStateAsync(folder, ct);
            if (state.Revision != snapshot.State.Revision)
                throw new InvalidOperationException("Refresh the project readiness before exporting.");
            var current = GetCanvasTaskPanelSnapshot(snapshot.RootId) ??
                          throw new InvalidOperationException("Task not available.");
            var files = await _bridgeService.ListDirectoryAsync(folder, ct) ?? [];
            var sourceStamp = CarrySourceStamp(snapshot.RootId);
            var text = ProjectLaunchPolicy.Handoff(state,
                ProjectLaunchPolicy.ProjectMarkers(files), current.Request) +
                await CurrentOutputHandoffAsync(snapshot.RootId, owner, folder, ct);
            var stamp = CanvasImageBatchPolicy.Hash(text);
            var output = folder + $"/vellelin-output-{snapshot.RootId:N}";
            // The file name comes from a hash of the content, so the same handoff always maps to
            // the same file and a re-export reuses it.
            var target = output + "/project-handoff-" + stamp[..12] + ".md";
            await RequireLaunchWorkspaceAsync(snapshot.RootId, owner, snapshot.WorkspaceToken, ct);
            if (!await _bridgeService.CreateDirectoryAsync(output, ct))
                throw new IOException("Could not create the handoff folder.");
            var prior = await _bridgeService.ReadFileAsync(target, ct);
            // An existing file with the same name but different text is never overwritten;
            // identical text is only verified again.
            if (prior is not null && prior != text)
                throw new IOException("An existing handoff differs. It was not overwritten.");
            // Verify, write, and verify once more while no file-management operation can
            // mutate the selected package between those states.
            if (CarrySourceStamp(snapshot.RootId) != sourceStamp ||
                (await ReadProjectLaunchStateAsync(folder, ct)).Revision != snapshot.State.Revision)
                throw new IOException(
                    "The source work changed while preparing this handoff. Export it again.");
            // Only a missing file is written; identical existing content skips the write and goes
            // straight to the final verification.
            if (prior is null)
            {
                await RequireLaunchWorkspaceAsync(snapshot.RootId, owner,
                    snapshot.WorkspaceToken, ct);
                if (!await _bridgeService.WriteFileAsync(target, text, ct))
                    throw new IOException("Handoff was not saved.");
            }
            await RequireLaunchWorkspaceAsync(snapshot.RootId, owner, snapshot.WorkspaceToken, ct);
            // The read-back must match exactly, so the returned path always points to the text
            // built in this call.
            if (await _bridgeService.ReadFileAsync(target, ct) != text)
                throw new IOException("The handoff could not be verified.");
            return target;
        }
        finally { _productionFileGate.Release(); }
    }

    /// <summary>
    /// A node counts as preparation-only when it is flagged itself or its automation parent is.
    /// </summary>
    private bool IsLaunchPreparationOnly(NodeModel node)
        => node.Metadata.GetValueOrDefault("TaskPreparationOnlyV1") == "true" ||
           (Guid.TryParse(node.Metadata.GetValueOrDefault("AutomationParentTaskNodeId"), out var parentId) &&
            GetNodeClone(parentId)?.Metadata.GetValueOrDefault(
                "TaskPreparationOnlyV1") == "true");

    /// <summary>True while a project memory save or clear is in progress.</summary>
    public bool HasProjectMemoryWrite => Volatile.Read(ref _projectMemoryWrites) > 0;

    /// <summary>
    /// Checks a project folder observed in the memory workspace. The runner revalidates it
    /// immediately before memory save/clear so another left-tab project cannot redirect a
    /// reviewed read-modify-write to another folder.
    /// </summary>
    private async Task CheckMemoryWorkspaceAsync(
        string folder, CancellationToken ct)
    {
        var observed = await _bridgeService.GetWorkspaceAsync(ct);
        // Trailing slashes are trimmed and compared ordinally, so a path that differs only in case
        // counts as a different folder.
        if (!string.Equals(observed?.RootPath?.TrimEnd('/', '\\'), folder,
                StringComparison.Ordinal))
            throw new IOException(
                "A different project folder is active. Reload this page before using project memory.");
    }

    private async Task<(ProjectMemoryState State, string? Text)> ReadProjectMemoryFileAsync(
        string folder, CancellationToken ct)
    {
        await CheckMemoryWorkspaceAsync(folder, ct);
        var entries = await _bridgeService.ListDirectoryAsync(
            folder + "/.vellelin/guides", ct) ?? [];
        var memoryEntry = entries.FirstOrDefault(entry =>
            entry.Name.Equals("project-memory-v1.json", StringComparison.OrdinalIgnoreCase));
        // An entry with the memory name that is a folder, or is under 2 or over 300000 bytes,
        // stops both open and save, so such an entry is never replaced.
        if (memoryEntry is not null &&
            (!memoryEntry.IsFile || memoryEntry.Size is < 2 or > 300000))
            throw new IOException(
                "Existing project memory is not a supported text file. It was not replaced.");
        var path = folder + "/.vellelin/guides/project-memory-v1.json";
        var text = await _bridgeService.ReadFileAsync(path, ct);
        // A null read only means "no memory yet" when neither the listing nor the existence check
        // sees the file; otherwise an unreadable file would be treated as empty and then
        // overwritten.
        if (text is null && (memoryEntry is not null ||
                await _bridgeService.FileExistsAsync(path, ct)))
            throw new IOException("Existing project memory could not be read. It was not replaced.");
        // The workspace is checked again after the reads, so a folder switch during them cannot
        // return one project's memory under another folder.
        await CheckMemoryWorkspaceAsync(folder, ct);
        var token = ProjectLaunchPolicy.WorkspaceToken(folder);
        return (ProjectTaskMemory.Read(text, token), text);
    }

    private ProjectMemoryEditor MemoryEditor(
        BoardMutationOwner board, string folder,
        ProjectMemoryState state, string? text)
    {
        // Each editor token is random and can be used once; WriteProjectMemoryAsync removes it
        // before writing.
        var token = Guid.NewGuid().ToString("N");
        lock (_memoryEditors)
        {
            // Expired editors are pruned before the count check, so stale views do not use up the
            // open-editor limit.
            foreach (var expired in _memoryEditors.Where(p => p.Value.Expires < DateTimeOffset.UtcNow)
                         .Select(p => p.Key).ToArray()) _memoryEditors.Remove(expired);
            // The number of open memory views is capped by TaskFinalHandoffMaxInputs; past it,
            // opening fails until older views are closed.
            if (_memoryEditors.Count >= TaskFinalHandoffMaxInputs)
                throw new InvalidOperationException("Close older memory views before opening another.");
            _memoryEditors.Add(token, new MemoryEditorOwner(
                board, folder, text, DateTimeOffset.UtcNow.AddMinutes(15)));
        }
        return new ProjectMemoryEditor(token, folder, state);
    }

    /// <summary>Invalidates a visible draft when its page or canvas closes before saving.</summary>
    public void CloseProjectMemoryEditor(string? token)
    {
        if (token is null) return;
        lock (_memoryEditors) _memoryEditors.Remove(token);
    }

    public async Task<ProjectMemoryEditor> OpenProjectMemoryAsync(
        CancellationToken ct = default)
    {
        if (_independentTextRunner)
            throw new InvalidOperationException(
                "Edit project memory in the main app, not from an executing Task.");
        var owner = CaptureBoardMutationOwner();
        if (!owner.IsSettled)
            throw new InvalidOperationException("Wait for the canvas to finish loading.");
        var workspace = await (_bridgeService?.GetWorkspaceAsync(ct) ?? Task.FromResult<BridgeWorkspaceInfo?>(null));
        if (string.IsNullOrWhiteSpace(workspace?.RootPath))
            throw new InvalidOperationException("Open a local project folder to keep its memory.");
        var folder = workspace.RootPath.TrimEnd('/', '\\');
        await _projectMemoryGate.WaitAsync(ct);
        try
        {
            var (state, text) = await ReadProjectMemoryFileAsync(folder, ct);
            // If the board was replaced while the file was read, no editor is registered for the
            // old canvas.
            if (!IsBoardMutationOwnerCurrent(owner))
                throw new OperationCanceledException("The canvas changed while reading project memory.", ct);
            return MemoryEditor(owner, folder, state, text);
        }
        finally { _projectMemoryGate.Release(); }
    }

    /// <summary>Saves manual memory behind the same gate as automatic seeding.</summary>
    public Task<ProjectMemoryEditor> SaveProjectMemoryAsync(
        string? token, ProjectMemoryContent content, bool enabled,
        CancellationToken ct = default)
        => WriteProjectMemoryAsync(token, ProjectTaskMemory.Normalize(content), enabled,
            false, ct);

    /// <summary>
    /// Clears manual memory through the same reviewed read-modify-write as save. The cleared
    /// state is saved as a new, disabled revision without any earlier history.
    /// </summary>
    public Task<ProjectMemoryEditor> ClearProjectMemoryAsync(
        string? token, CancellationToken ct = default)
        => WriteProjectMemoryAsync(token, ProjectMemoryContent.Empty, false, true, ct);

    private async Task<ProjectMemoryEditor> WriteProjectMemoryAsync(
        string? token, ProjectMemoryContent content, bool enabled, bool clear,
        CancellationToken ct)
    {
        // Independent runners and a pending desktop exit are refused before the token is claimed,
        // so the draft stays valid for a later save.
        if (_independentTextRunner || DesktopTaskExitPending)
            throw new InvalidOperationException(
                "Project memory cannot change from an executing Task or while exiting.");
        MemoryEditorOwner owner;
        lock (_memoryEditors)
        {
            // Claim before acquiring the shared gate, so a racing retry cannot write the
            // same original twice.
            if (!_memoryEditors.Remove(token!, out owner!))
                throw new InvalidOperationException(
                    "Reload project memory before saving again. Your draft has not been saved.");
        }
        // The counter is raised only after the draft is claimed, so HasProjectMemoryWrite never
        // reports a write for a call that fails on a stale or missing token.
        Interlocked.Increment(ref _projectMemoryWrites);
        try
        {
            // The editor claim happens before this wait, so a second save of the same draft fails
            // at once instead of queuing behind the first.
            await _projectMemoryGate.WaitAsync(ct);
            try
            {
                // Re-read under the same lock as saving. The view state is only the reviewed
                // current revision; changing projects or another save preserves the file.
                var (observed, originalText) = await ReadProjectMemoryFileAsync(owner.Workspace, ct);
                if (originalText != owner.Original)
                    throw new IOException(
                        "Project memory changed in another view or on disk. Reload it before saving; the current file was not overwritten.");
                // A clear starts from an empty history, so none of the earlier revisions are
                // carried into the cleared file.
                var history = clear
                    ? new List<ProjectMemoryRevision>()
                    : observed.History.ToList();
                // Revision 0 means no file was ever saved, so there is nothing to archive;
                // otherwise the state being replaced becomes the newest history entry.
                if (!clear && observed.Revision > 0)
                    history.Add(new(observed.Revision, observed.SavedAt, observed.Enabled,
                        observed.Content));
                var saved = new ProjectMemoryState
                {
                    WorkspaceToken = observed.WorkspaceToken,
                    Revision = checked(observed.Revision + 1),
                    SavedAt = DateTimeOffset.UtcNow < observed.SavedAt ? observed.SavedAt : DateTimeOffset.UtcNow,
                    Enabled = enabled,
                    Content = content,
                    History = history.TakeLast(8).ToList()
                };
                var text = JsonSerializer.Serialize(saved, ProductionSpacePolicy.Json);
                // Reading the serialized text back through the same reader rejects a state the
                // next load could not parse, before anything touches disk.
                ProjectTaskMemory.Read(text, saved.WorkspaceToken);
                // The limit is in UTF-8 bytes and matches the 300000 upper size accepted when
                // reading, so a saved file can always be opened again.
                if (Encoding.UTF8.GetByteCount(text) > 300000)
                    throw new IOException("Project memory exceeded its saved-size limit.");
                await CheckMemoryWorkspaceAsync(owner.Workspace, ct);
                if (!await _bridgeService.CreateDirectoryAsync(
                        owner.Workspace + "/.vellelin/guides", ct))
                    throw new IOException("Could not create this project's memory folder.");
                await CheckMemoryWorkspaceAsync(owner.Workspace, ct);
                var path = owner.Workspace + "/.vellelin/guides/project-memory-v1.json";
                // Read the file again just before writing, so a change made after the first read
                // (another view, or an edit on disk) aborts the save instead of being overwritten.
                if (await _bridgeService.ReadFileAsync(path, ct) != originalText)
                    throw new IOException(
                        "Project memory changed before writing. Reload it instead of overwriting the change.");
                var wrote = await _bridgeService.WriteFileAsync(path, text, ct);
                // A write that reports success is still read back; a mismatch leaves the draft
                // unsaved rather than trusting the bridge.
                if (!wrote || await _bridgeService.ReadFileAsync(path, ct) != text)
                    throw new IOException(
                        "Project memory could not be verified after saving. Keep the draft and reload to check it.");
                await CheckMemoryWorkspaceAsync(owner.Workspace, ct);
                // A fresh editor token is issued for the saved text, so the next save compares
                // against what was just written.
                return MemoryEditor(owner.Board, owner.Workspace, saved, text);
            }
            finally { _projectMemoryGate.Release(); }
        }
        finally { Interlocked.Decrement(ref _projectMemoryWrites); }
    }

    private async Task<TaskProjectMemorySnapshot> ReadProjectMemorySeedAsync(string folder, CancellationToken ct)
    {
        await _projectMemoryGate.WaitAsync(ct);
        try
        {
            var (state, text) = await ReadProjectMemoryFileAsync(folder.TrimEnd('/', '\\'), ct);
            return ProjectTaskMemory.Capture(state, text, default);
        }
        finally { _projectMemoryGate.Release(); }
    }

    private async Task<BusinessAutomationLlmResult> ExecuteBusinessAutomationSelectedProviderAsync(
        NodeModel? node,
        string nodeKind,
        string prompt,
        CancellationToken ct,
        string? outputSchemaJson = null,
        string? systemInstruction = null,
        string codexSandbox = "read_only",
        bool codexNetworkAccessEnabled = true,
        string codexWebSearchMode = "live")
    {
        if (node is not null)
        {
            RecordTaskWorkTrace(node.Id, "start", TaskWorkText("작업 시작", "Job started"),
                MediaGenerationStatusCompleted);
            RecordTaskWorkTrace(node.Id, "prepare", TaskWorkText("입력과 선행 결과 준비", "Preparing inputs and prerequisites"),
                MediaGenerationStatusCompleted, parentId: "start");
            RecordTaskWorkTrace(node.Id, "provider", TaskWorkText("AI 요청 처리", "Processing the AI request"),
                "running", parentId: "prepare");
        }
        try
        {
            var result = await ExecuteBusinessAutomationSelectedProviderCoreAsync(
                node, nodeKind, prompt, ct, outputSchemaJson, systemInstruction, codexSandbox,
                codexNetworkAccessEnabled, codexWebSearchMode);
            if (node is not null)
                RecordTaskWorkTrace(node.Id, "provider", TaskWorkText("AI 요청 처리", "Processing the AI request"),
                    MediaGenerationStatusCompleted, parentId: "prepare");
            return result;
        }
        catch
        {
            if (node is not null)
                RecordTaskWorkTrace(node.Id, "provider", TaskWorkText("AI 요청 처리", "Processing the AI request"),
                    MediaGenerationStatusFailed, parentId: "prepare");
            throw;
        }
    }

    private async Task<BusinessAutomationLlmResult> ExecuteBusinessAutomationSelectedProviderCoreAsync(
        NodeModel? node,
        string nodeKind,
        string prompt,
        CancellationToken ct,
        string? outputSchemaJson = null,
        string? systemInstruction = null,
        string codexSandbox = "read_only",
        bool codexNetworkAccessEnabled = true,
        string codexWebSearchMode = "live")
    {
        var provider = (await ResolveAiConfigAsync(false)).Provider;
        if (provider == AiProvider.OpenAiCodex)
        {
            var codex = await ExecuteBusinessAutomationCodexAsync(
                nodeKind, prompt, ct, outputSchemaJson, systemInstruction, codexSandbox,
                codexNetworkAccessEnabled, codexWebSearchMode, node?.Id);
            return new BusinessAutomationLlmResult(codex.Text, codex.Metadata);
        }
        return await ExecuteBusinessAutomationOpenRouterAsync(provider, nodeKind, prompt, ct, outputSchemaJson, systemInstruction);
    }

    private async Task<BusinessAutomationLlmResult> ExecuteBusinessAutomationOpenRouterAsync(
        AiProvider provider,
        string nodeKind,
        string prompt,
        CancellationToken ct,
        string? outputSchemaJson,
        string? systemInstruction)
    {
        ct.ThrowIfCancellationRequested();
        var resolved = await ResolveAiConfigAsync(false);
        // A second resolve guards against the provider switching to Codex after dispatch; only the
        // two OpenRouter modes continue.
        if (resolved.Provider is not (AiProvider.ManagedCloud or AiProvider.BYOK))
            throw new BusinessAutomationAiExecutionException("The selected OpenRouter connection could not be resolved.");
        if (string.IsNullOrWhiteSpace(resolved.ApiKey))
        {
            throw new BusinessAutomationAiExecutionException(
                provider == AiProvider.BYOK
                    ? "BYOK requires an OpenRouter API key in Settings > Connection."
                    : "OpenRouter managed access is not available for this account. Sign in or choose BYOK with your own key.");
        }
        var request = new OpenRouterRequest
        {
            Model = resolved.Model,
            Messages =
            [
                new()
                {
                    Role = "system",
                    Content = ApplyAiLanguageInstruction(systemInstruction ??
                        "You are the AI execution runtime for a VelleLin AI Task.\n" +
                        "Deliver the requested outcome directly. Do not claim to use tools, inspect files, browse the web, publish, spend money,\n" +
                        "or perform account-linked actions unless a separate completed Task step supplies that evidence.\n" +
                        "Do not mention internal provider or runtime names in the user-visible result.")
                },
                new()
                {
                    Role = "user",
                    Content = prompt
                }
            ],
            Reasoning = CreateOpenRouterReasoningConfig(resolved.ReasoningEffort),
            Stream = false
        };
        if (!string.IsNullOrWhiteSpace(outputSchemaJson))
            request.Messages[0].Content += "\n\nReturn only valid JSON matching this schema. Do not wrap it in markdown fences:\n" + outputSchemaJson.Trim();
        // Managed routing can change the model and reserves usage before the request is sent; BYOK
        // skips both.
        if (provider == AiProvider.ManagedCloud)
            await ApplySmartManagedRoutingAndReserveAsync(resolved, request);
        await LogToConsole($"[BusinessAutomation] {provider} run. kind={nodeKind}, model={request.Model}. One paid/provider request; no automatic retry or fallback.");
        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, resolved.ApiUrl);
        httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", resolved.ApiKey);
        httpRequest.Headers.TryAddWithoutValidation("HTTP-Referer", "http://localhost");
        httpRequest.Headers.TryAddWithoutValidation("X-Title", "VelleLin");
        httpRequest.Content = JsonContent.Create(request, options: new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        });
        // One request is sent with no retry, so a failure costs at most one provider call.
        using var response = await _httpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, ct);
        var responseContent = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            var detail = TrimBusinessAutomationText(ExtractBusinessAutomationAiResponseText(responseContent), MindCanvasAgentExecutionReportWidth);
            // When no message text can be pulled from the error body, the raw body, trimmed to the
            // report width, is used instead.
            if (string.IsNullOrWhiteSpace(detail)) detail = TrimBusinessAutomationText(responseContent, MindCanvasAgentExecutionReportWidth);
            throw new BusinessAutomationAiExecutionException(
                $"{(provider == AiProvider.BYOK ? "BYOK" : "OpenRouter")} request failed ({(int)response.StatusCode} {response.ReasonPhrase}). {detail}".Trim());
        }
        var text = ExtractBusinessAutomationAiResponseText(responseContent).Trim();
        if (string.IsNullOrWhiteSpace(text))
            throw new BusinessAutomationAiExecutionException((provider == AiProvider.BYOK ? "BYOK" : "OpenRouter") + " returned no usable result.");
        return new BusinessAutomationLlmResult(text);
    }

    /// <summary>
    /// The hash covers the resolved instruction and the raw metadata instruction, so a change to
    /// either one counts as a different goal.
    /// </summary>
    private static string RequestUsageGoalHash(NodeModel root)
        => CanvasImageBatchPolicy.Hash(
            ResolveBusinessAutomationInstruction(root) + "\n" +
            root.Metadata.GetValueOrDefault("AutomationInstruction"));

    /// <summary>Whether this requested Task has an explicit Start/Finish allowance.</summary>
    public bool HasTaskRequestAllowance(Guid rootId)
    {
        var root = GetNodeClone(rootId);
        // A Task that already has recorded usage still counts as having an allowance after its
        // flag is removed, so existing usage is still reported.
        return root?.Metadata.GetValueOrDefault("TaskRequestAllowanceV1") == "true" ||
               (root?.Metadata.ContainsKey("TaskRequestUsageV1") ?? false);
    }

    /// <summary>
    /// Requests act under the accountable source Task, not the child repair or remediation
    /// node that happens to call the provider. Same-goal continuation therefore shares one
    /// durable allowance even after the source has been started again.
    /// </summary>
    private bool HasCurrentRequestAllowance
    {
        get
        {
            var owner = _canvasTaskRunOwner.Value;
            return owner is not null && (owner.RequestAllowanceEnabled ||
                                         HasTaskRequestAllowance(owner.RootId));
        }
    }

    /// <summary>The exact current usage for the tab's reviewed Start set.</summary>
    public TaskRequestUsageState? GetTaskRequestUsage(Guid rootId)
    {
        try
        {
            // Unparsable usage metadata reports as no usage (null) instead of throwing to the
            // caller.
            return HasTaskRequestAllowance(rootId)
                ? TaskRequestUsagePolicy.Read(
                    GetNodeClone(rootId)?.Metadata.GetValueOrDefault("TaskRequestUsageV1"),
                    rootId)
                : null;
        }
        catch { return null; }
    }
}
