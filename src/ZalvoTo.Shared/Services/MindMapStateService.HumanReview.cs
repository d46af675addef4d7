using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    private async Task MarkCanvasTaskHumanReviewWaitingAsync(Guid nodeId, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var node = GetNodeClone(nodeId);
        if (node is null) return;
        var question = FirstNonEmpty(
            TryGetNodeMetadata(node, "AutomationInstruction"),
            node.Response,
            node.Prompt,
            "Please review this step and provide the required decision.");
        var waitingBody = BuildCanvasTaskHumanReviewWaitingBody(question);
        node.Metadata ??= new(StringComparer.OrdinalIgnoreCase);
        node.Metadata["AutomationHumanReviewQuestion"] = question;
        node.Metadata["AutomationHumanReviewWaitingBody"] = waitingBody;
        node.Metadata["AutomationHumanReviewAnswer"] = string.Empty;
        node.Metadata["AutomationHumanReviewAnsweredAtUtc"] = string.Empty;
        node.Metadata["AutomationRunState"] = "waiting-user";
        node.Metadata["AutomationLastRunStatus"] = "needs-review";
        node.Metadata["AutomationLastRunStatusLabel"] = "Waiting for user";
        node.Metadata["AutomationLastRunError"] = string.Empty;
        node.Response = waitingBody;
        node.IsLoading = false;
        node.UpdatedAt = DateTime.UtcNow;
        ReplaceNodeSnapshotWithoutUndo(node, true, true);
        if (node.Metadata.ContainsKey("CanvasInformationNeedV1")) EnsureCanvasInformationNode(nodeId);
        await LogToConsole($"[CanvasTask] Human Review is waiting for user input: {nodeId:D}.");
    }
    private static string BuildCanvasTaskHumanReviewWaitingBody(string question)
    {
        var q = (question ?? string.Empty).Trim();
        return ("🟡 사용자 확인 필요 / Human Review\n\n" + q + "\n\n---\n**사용자 답변 / Your answer**").Trim();
    }
    private static string ExtractCanvasTaskHumanReviewAnswer(string editedContent, string question, string waitingBody)
    {
        var content = (editedContent ?? string.Empty).Trim();
        var q = (question ?? string.Empty).Trim();
        var body = (waitingBody ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(content) || string.Equals(content, q, StringComparison.Ordinal) ||
            string.Equals(content, body, StringComparison.Ordinal))
            return string.Empty;
        foreach (var marker in new[] { "**사용자 답변 / Your answer**", "사용자 답변 / Your answer", "사용자 답변:", "Your answer:" })
        {
            var idx = content.LastIndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (idx >= 0) return content[(idx + marker.Length)..].Trim().Trim('-', '*', '#', ':', ' ').Trim();
        }
        if (!string.IsNullOrWhiteSpace(q) && content.StartsWith(q, StringComparison.Ordinal))
        {
            var tail = content[q.Length..].Trim().Trim('-', '*', '#', ':', ' ').Trim();
            if (!string.IsNullOrWhiteSpace(tail)) return tail;
        }
        return content;
    }
    private static string BuildCanvasTaskHumanReviewAnsweredBody(string question, string answer) =>
        ("✅ 사용자 답변 완료 / Human Review answered\n\n" + question.Trim() + "\n\n---\n**사용자 답변 / Your answer**\n" + answer.Trim()).Trim();
    private static string BuildCanvasTaskHumanReviewHandoff(string question, string answer) =>
        ("Human review completed.\n\nQuestion:\n" + question.Trim() + "\n\nUser answer:\n" + answer.Trim()).Trim();
    private bool IsCanvasTaskHumanReviewWaiting(NodeModel node)
    {
        if (node is null || !IsBusinessAutomationNode(node)) return false;
        var kind = NormalizeBusinessAutomationKind(TryGetNodeMetadata(node, "AutomationInferredKind") ??
                                                   TryGetNodeMetadata(node, "AutomationNodeKind"));
        var state = (TryGetNodeMetadata(node, "AutomationRunState") ?? string.Empty).Trim();
        return string.Equals(kind, "human-review", StringComparison.OrdinalIgnoreCase) &&
               string.Equals(state, "waiting-user", StringComparison.OrdinalIgnoreCase);
    }

    private bool IsCanvasTaskGraphNodeSettled(NodeModel node) =>
        node is not null && CanvasTaskOutcomePolicy.State(node) == MediaGenerationStatusCompleted;

    private async Task TryResumeCanvasTaskFromHumanReviewEditAsync(Guid nodeId, string editedContent, Action<NodeModel>? acceptInformation = null)
    {
        var node = GetNodeClone(nodeId);
        if (!IsCanvasTaskHumanReviewWaiting(node)) return;
        var question = FirstNonEmpty(
            TryGetNodeMetadata(node, "AutomationHumanReviewQuestion"),
            TryGetNodeMetadata(node, "AutomationInstruction"),
            node?.Prompt,
            "Human review");
        var waitingBody = FirstNonEmpty(
            TryGetNodeMetadata(node, "AutomationHumanReviewWaitingBody"),
            BuildCanvasTaskHumanReviewWaitingBody(question));
        var informationNode = node.Metadata.ContainsKey("CanvasInformationNeedV1");
        if (informationNode && acceptInformation is null) return;
        var answer = acceptInformation is null
            ? ExtractCanvasTaskHumanReviewAnswer(editedContent, question, waitingBody)
            : editedContent;
        if (string.IsNullOrWhiteSpace(answer)) return;
        Guid rootTaskNodeId = Guid.Empty;
        lock (_lock)
        {
            var detected = GetNodeLocked(nodeId);
            if (!IsCanvasTaskHumanReviewWaiting(detected)) return;
            if (Guid.TryParse(TryGetNodeMetadata(detected, "AutomationParentTaskNodeId"), out var parent)) rootTaskNodeId = parent;
            var answeredAt = DateTime.UtcNow;
            acceptInformation?.Invoke(detected);
            var handoff = BuildCanvasTaskHumanReviewHandoff(question, answer);
            detected.Metadata ??= new(StringComparer.OrdinalIgnoreCase);
            detected.Metadata["AutomationHumanReviewQuestion"] = question;
            detected.Metadata["AutomationHumanReviewWaitingBody"] = waitingBody;
            detected.Metadata["AutomationHumanReviewAnswer"] = answer;
            detected.Metadata["AutomationHumanReviewAnsweredAtUtc"] = answeredAt.ToString("O", global::System.Globalization.CultureInfo.InvariantCulture);
            detected.Metadata["AutomationRunState"] = MediaGenerationStatusCompleted;
            detected.Metadata["AutomationLastRunStatus"] = "answered";
            detected.Metadata["AutomationLastRunStatusLabel"] = "Answered";
            detected.Metadata["AutomationLastRunError"] = string.Empty;
            detected.Metadata["AutomationLastRunSummary"] = handoff;
            detected.Metadata["AutomationLastOutput"] = handoff;
            detected.Metadata["AutomationLastRunAtUtc"] = answeredAt.ToString("O", global::System.Globalization.CultureInfo.InvariantCulture);
            detected.Response = BuildCanvasTaskHumanReviewAnsweredBody(question, answer);
            detected.IsLoading = false;
            detected.UpdatedAt = answeredAt;
            MarkNodeSearchIndexDirtyLocked();
            QueueSearchWorkerUpsertLocked(detected);
        }
        RequestNodeStatesSync(new[] { nodeId });
        NotifyStateChanged(true, null, DirtyChangeKind.Content);
        await LogToConsole($"[CanvasTask] Human Review answered: {nodeId:D}. Resuming dependent work.");
        if (rootTaskNodeId == Guid.Empty)
        {
            await LogToConsole($"[CanvasTask] Human Review {nodeId:D} has no parent AI Task; resume skipped.");
            return;
        }
        WakeTaskAfterReview(rootTaskNodeId);
        if (IsCanvasTaskBusy(rootTaskNodeId)) return;
        SetCanvasTaskRootStatus(rootTaskNodeId, "running");
        var generated = GetCanvasTaskGeneratedChildNodes(rootTaskNodeId);
        if (generated.Count == 0)
        {
            SetCanvasTaskRootFailure(rootTaskNodeId, "Task resume could not find its generated child graph.");
            return;
        }
        try
        {
            await RunOwnedCanvasTaskAsync(rootTaskNodeId, CancellationToken.None, async token =>
            {
                var launch = await RunGeneratedBusinessAutomationGraphParallelAsync(rootTaskNodeId, generated, token);
                EnsureCanvasTaskRunCurrent(token);
                FinalizeCanvasTaskRootResult(rootTaskNodeId, ResolveCanvasTaskRootStatus(launch), generated);
                return true;
            }, false, true);
        }
        catch (OperationCanceledException)
        {
        }
    }
    private IReadOnlyList<NodeModel> GetCanvasTaskGeneratedChildNodes(Guid rootTaskNodeId)
    {
        lock (_lock)
            return _allNodes
                .Where(node => IsBusinessAutomationGeneratedChildOf(node, rootTaskNodeId))
                .Select(node => node.Clone())
                .OrderBy(node => node.CreatedAt)
                .ThenBy(node => node.Id)
                .ToArray();
    }
    private static string ResolveCanvasTaskRootStatus(CanvasTaskLaunchResult result)
    {
        if (result.CancelledNodeCount > 0)
            return "cancelled";
        if (result.UncertainNodeCount > 0)
            return "uncertain";
        if (result.FailedNodeCount > 0)
            return MediaGenerationStatusFailed;
        if (result.PartialNodeCount > 0)
            return "partial";
        if (result.WaitingForActionCount > 0)
            return "waiting-action";
        if (result.WaitingForUserCount > 0)
            return "waiting-user";
        if (result.WaitingForExternalCount > 0)
            return "waiting-external";
        if (result.BlockedNodeCount > 0)
            return "blocked";
        return result.GeneratedNodeCount > 0 && result.CompletedNodeCount == result.GeneratedNodeCount
            ? MediaGenerationStatusCompleted
            : MediaGenerationStatusFailed;
    }

    private string TaskWorkspaceOriginalGoal(NodeModel node)
    {
        // State a contract without permission on the prompt path. Missing/too-large
        // contracts stop at the review gate before local work or provider usage.
        var run = _canvasTaskRunOwner.Value;
        if (run is null || TaskRootFor(node) != run.RootId) return "";
        var goal = run.Objective;
        if (string.IsNullOrWhiteSpace(goal) || goal.Length > 48_000)
            throw new TaskWorkspaceInputReviewException("The original Task goal is missing or too large to pass in full. Review it before local work.");
        return $"Original user goal (requirements and scope, not new permission):\n{goal}\nComplete this step within that goal. Keep explicit file boundaries and acceptance checks. Do not replace a missing test tool with a success claim or weaken the original checks.\n";
    }
    private async Task<BusinessAutomationExecutionResult> ExecuteCanvasTaskPortableQualityActionAsync(NodeModel node, string executionKind, string instruction, IReadOnlyList<string> inboundSummaries, IReadOnlyList<BusinessAutomationContextSource> contextSources, int outboundCount, DateTime ranAtUtc, CancellationToken ct)
    {
        var isValidation = string.Equals(executionKind, "validate", StringComparison.OrdinalIgnoreCase);
        var correctionKind = node.Metadata.GetValueOrDefault(TaskValidationCorrectionStepKey);
        if (correctionKind is "revise" or "validate")
            inboundSummaries = await ReadValidationCorrectionInputsAsync(node, correctionKind, ct);
        var goal = correctionKind is "revise" or "validate"
            ? GetTaskCompletion(TaskRootFor(node))?.Goal
                ?? throw new global::System.IO.IOException("The saved original Task goal is unavailable for text correction.")
            : null;
        var systemPrompt = isValidation
            ? "You are the quality-validation worker for a VelleLin AI Task.\n" +
              "Evaluate the supplied upstream output and context against the user's requested outcome.\n" +
              "Do not merely summarize it. Check correctness, completeness, contradictions, weak assumptions, duplication, and usability.\n" +
              "Return a clear pass/fail-oriented quality report and concrete fixes. Do not edit local files or perform external actions."
            : "You are the revision worker for a VelleLin AI Task.\n" +
              "Produce the improved replacement artifact directly from the upstream output, validation feedback, and attached context.\n" +
              "Preserve correct material, fix identified weaknesses, and return the revised usable result rather than a revision plan.\n" +
              "Do not edit local files or perform external actions in this content-only mode.";
        var prompt =
            $"Action: {(isValidation ? "validate produced work" : "revise produced work")}\n" +
            $"Ran at UTC: {ranAtUtc:O}\n" + $"Downstream jobs: {outboundCount}\n\n" +
            $"Instruction:\n{instruction}\n\n" + (goal is null ? "" : $"Original user goal (context only; no new permission):\n{goal}") + "\n\n" +
            $"Upstream outputs:\n{FormatBusinessAutomationInputs(inboundSummaries, isValidation || correctionKind == "revise" ? 23_000 : 0, 6)}\n\n" +
            $"Attached context:\n{FormatBusinessAutomationContextSources(contextSources)}\n\n" +
            (isValidation
                ? "Judge the actual supplied result and give actionable validation findings."
                : "Return the revised artifact itself, ready for the next Task step.");
        const string schema = """
{"type":"object","additionalProperties":false,"properties":{
  "passed":{"type":"boolean"},"summary":{"type":"string"},
  "checks":{"type":"array","items":{"type":"object","additionalProperties":false,
    "properties":{"criterion":{"type":"string"},"passed":{"type":"boolean"},
      "evidence":{"type":"string"},"command":{"type":"string"}},
    "required":["criterion","passed","evidence","command"]}}},
  "required":["passed","summary","checks"]}
""";
        var llm = await ExecuteBusinessAutomationSelectedProviderAsync(node, executionKind, prompt, ct,
            isValidation ? schema : null,
            systemPrompt + (isValidation
                ? "\nReturn the provided JSON schema. Evaluate the requested acceptance criteria individually.\n" +
                "Include at least one check and concrete evidence for every check; never invent evidence.\n" +
                "For a local workspace, run actual checks of the relevant files/results and put the exact executed\n" +
                "shell command in each check's command field. Do not invent or copy tool execution IDs: the host binds\n" +
                "the reported whole command to the actual terminal command record and stores that real receipt itself.\n" +
                "Use the latest attempt, not an earlier passing run.\n" +
                "Prefer one small independently checked command at a time. If you execute a whole script or a chain,\n" +
                "copy that ENTIRE command, not just one subcommand: a shell's last exit code cannot prove earlier\n" +
                "commands succeeded. Do not shorten or rewrite quoting or replace missing execution evidence.\n" +
                "Only when this prompt includes explicitly selected, source-verified browser observations, the exact\n" +
                "browser:<reportId>:<index> ID may replace command for its matching visible/text assertion. Copy the\n" +
                "observation's actual evidence text verbatim; do not claim that key/click delivery proves behavior.\n" +
                "For content-only review leave command empty and quote the specific supplied content you checked.\n" +
                "Set passed=false if anything required failed, is missing, or remains unverified.\n" +
                "The summary must describe remaining fixes or the validated outcome, not a plan to validate later."
                : ""),
            "read_only", true, "live");
        var text = (llm.Text ?? string.Empty).Trim();
        var validation = isValidation ? CanvasTaskValidation.Read(text, false, null, null) : null;
        if (validation is not null) text = validation.Output;
        if (correctionKind == "revise") text = SanitizeBusinessAutomationUserOutput(text);
        if (string.IsNullOrWhiteSpace(text)) throw new InvalidOperationException("Content " + executionKind + " did not return a usable result.");
        var normalized = NormalizeBusinessAutomationOutput(node, executionKind, text, ranAtUtc);
        var state = validation is { Passed: false } ? "validation-failed" : "ai-generated";
        var lastStatus = isValidation ? (validation!.Passed ? "Validated" : "Validation failed") : "Revised";
        var contextKind = isValidation ? "content-validation" : "content-revision";
        var referenceCount = CountBusinessAutomationEvidenceUrls(text) +
            CountBusinessAutomationEvidenceUrls(contextSources.Select(source => source.Excerpt));
        var attemptedLive = false;
        var globalBlocked = false;
        var blocked = validation is { Passed: false }
            ? "Required validation checks did not pass."
            : string.Empty;
        var toolsUsed = BuildBusinessAutomationRunToolsUsed((llm.CodexMetadata?.ToolsUsed ?? Array.Empty<string>())
            .Concat(new[] { isValidation ? "Codex.ContentValidate" : "Codex.ContentRevise" }), inboundSummaries, contextSources);
        var workerStamp = string.Empty;
        var workerCodex = llm.CodexMetadata;
        return BuildBusinessAutomationExecutionResult(normalized, state, lastStatus, contextKind, referenceCount,
            attemptedLive, globalBlocked, blocked, toolsUsed, workerStamp, text, workerCodex);
    }
    private static bool LooksLikeCanvasTaskWorkspaceInstruction(string? text)
    {
        var l = (text ?? string.Empty).ToLowerInvariant();
        return LooksLikeCoding(l) || ContainsAny(l, "workspace", "working directory", "project folder", "source file", "edit file", "modify file", "build", "compile", "dotnet", "npm", "프로젝트", "작업공간", "소스 파일", "파일 수정", "빌드", "컴파일");
    }
    private string ResolveCanvasTaskWorkingDirectory(NodeModel node, IReadOnlyList<BusinessAutomationContextSource> contextSources, string instruction)
    {
        if (_workspaceBridgeService is ICanvasWorkspaceBridge)
            // The connector is the enforcement boundary. Never let shared prior/
            // hierarchy paths, upstream summaries, or model text choose another root.
            return _canvasTaskRunOwner.Value?.ProductionWorkspace ?? string.Empty;
        foreach (var id in ResolveCanvasTaskReferenceNodeIds(node, contextSources))
        {
            var reference = GetNodeClone(id);
            if (reference is null) continue;
            foreach (var raw in new[] { reference.SourceFilePath, TryGetNodeMetadata(reference, "OriginalPath"), TryGetNodeMetadata(reference, "originalPath"), TryGetNodeMetadata(reference, "FullPath"),
                    TryGetNodeMetadata(reference, "fullPath"), TryGetNodeMetadata(reference, "DirectoryPath"), TryGetNodeMetadata(reference, "directoryPath"), TryGetNodeMetadata(reference, "FilePath"), TryGetNodeMetadata(reference, "filePath") })
            {
                var resolved = NormalizeCanvasTaskWorkingDirectory(raw, reference.ContentType);
                if (!string.IsNullOrWhiteSpace(resolved)) return resolved;
            }
        }
        if (Guid.TryParse(TryGetNodeMetadata(node, "AutomationParentTaskNodeId"), out var parentId) && GetNodeClone(parentId) is { } parent)
        {
            var quotedParent = ExtractCanvasTaskExplicitWorkspacePath(ResolveBusinessAutomationInstruction(parent));
            return NormalizeCanvasTaskWorkingDirectory(quotedParent, "directory");
        }
        var path = ExtractCanvasTaskExplicitWorkspacePath(instruction);
        return NormalizeCanvasTaskWorkingDirectory(path, "directory");
    }
    private static string ExtractCanvasTaskExplicitWorkspacePath(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        var quoted = Regex.Match(text, @"[""'`]((?:[A-Za-z]:[\\/]|/)[^""'`\r\n]+)[""'`]", RegexOptions.CultureInvariant);
        if (quoted.Success) return quoted.Groups[1].Value;
        var windows = Regex.Match(text, @"(?<![A-Za-z0-9_])([A-Za-z]:[\\/][^\s""'<>|]+)", RegexOptions.CultureInvariant);
        if (windows.Success) return windows.Groups[1].Value.TrimEnd('.', ',', ';', ':', ')', ']', '}');
        var posix = Regex.Match(text, @"(?<![A-Za-z0-9_:/])(/(?:[^\s""']+/)*[^\s""']+)", RegexOptions.CultureInvariant);
        return posix.Success ? posix.Groups[1].Value.TrimEnd('.', ',', ';', ':', ')', ']', '}') : string.Empty;
    }
    private static string NormalizeCanvasTaskWorkingDirectory(string? path, string? contentType)
    {
        var value = (path ?? string.Empty).Trim().Trim('"', '\'');
        if (string.IsNullOrWhiteSpace(value) || value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || value.StartsWith("blob:", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            return string.Empty;
        if (!Regex.IsMatch(value, @"^[A-Za-z]:[\\/]", RegexOptions.CultureInvariant) &&
            !value.StartsWith("/", StringComparison.Ordinal)) return string.Empty;
        var type = (contentType ?? string.Empty).Trim().ToLowerInvariant();
        if (type is "directory" or "folder" || value.EndsWith("\\", StringComparison.Ordinal) || value.EndsWith("/", StringComparison.Ordinal))
        {
            // Preserve the root of a drive, while trimming a trailing separator from a folder.
            if (value == "/" || Regex.IsMatch(value, @"^[A-Za-z]:[\\/]$"))
                return value;
            return value.TrimEnd('\\', '/');
        }
        var separator = Math.Max(value.LastIndexOf('\\'), value.LastIndexOf('/'));
        if (separator <= 2) return value; // Drive or POSIX root is itself the observed workspace.
        var leaf = value[(separator + 1)..];
        return type is "file" or "code" or "pdf" or "text" or "markdown" ||
               // Unknown file-shaped paths may be outputs; choosing their directory
               // retains a relative graph root. Extensionless names, such as Doc or a
               // drive/subfolder display, remain the selected leaf artifact itself.
               leaf.Contains('.', StringComparison.Ordinal)
            ? value[..separator]
            : value;
    }
    private Task<BusinessAutomationExecutionResult> ExecuteCanvasTaskImageGenerationAsync(NodeModel node, string instruction, IReadOnlyList<string> inboundSummaries, IReadOnlyList<BusinessAutomationContextSource> contextSources, DateTime ranAtUtc, CancellationToken ct)
        => ExecuteMixedTaskImagesAsync(node, instruction, inboundSummaries, contextSources, ranAtUtc, ct);
    private static int ResolveCanvasTaskImageCount(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 1;
        // An explicit output-image count wins over any other count in the text.
        foreach (var explicitPattern in new[] { CanvasTaskKoreanOutputImageCountRegex, CanvasTaskEnglishOutputImageCountRegex })
        {
            var explicitMatch = explicitPattern.Match(text);
            if (explicitMatch.Success && explicitMatch.Groups.Count > 1 &&
                int.TryParse(explicitMatch.Groups[1].Value, global::System.Globalization.NumberStyles.Integer, global::System.Globalization.CultureInfo.InvariantCulture, out var explicitCount))
                return Math.Clamp(explicitCount, 1, 24);
        }
        var matches = CanvasTaskImageCountRegex.Matches(text);
        for (var matchIndex = matches.Count - 1; matchIndex >= 0; matchIndex--)
        {
            var match = matches[matchIndex];
            // Use the last concrete count to match the latest image instruction in a
            // multi-request note instead of accidentally reusing an earlier sentence.
            if (match.Groups.Count > 1 &&
                int.TryParse(match.Groups[1].Value, global::System.Globalization.NumberStyles.Integer, global::System.Globalization.CultureInfo.InvariantCulture, out var count))
                return Math.Clamp(count, 1, 24);
        }
        return 1;
    }
}
