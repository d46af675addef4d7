using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Configuration;
using Microsoft.JSInterop;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Encodings.Web;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService {
    private async Task<BusinessAutomationExecutionResult> ExecuteBusinessAutomationStepAsync(
        NodeModel node,
        string executionKind,
        string instruction,
        IReadOnlyList<string> inboundSummaries,
        IReadOnlyList<BusinessAutomationContextSource> contextSources,
        IReadOnlyList<BusinessAutomationContextSource> workerTargets,
        int outboundCount,
        DateTime ranAtUtc,
        CancellationToken ct) {
        ct.ThrowIfCancellationRequested();

        // Bounded semantic repair/retry is the explicit replay path. This check
        // is intentionally the first work before visibility or AI handoff.
        string correctionStep = node.Metadata.GetValueOrDefault(TaskValidationCorrectionStepKey) ?? "";
        if (correctionStep is "revise" or "validate") {
            return await ExecuteCanvasTaskPortableQualityActionAsync(
                node, executionKind, instruction, inboundSummaries, contextSources,
                outboundCount, ranAtUtc, ct);
        }

        // Runs owned by a project connection are read-only; they never change source files.
        if (_canvasTaskRunOwner.Value?.ProjectRead is not null) {
            if (executionKind is "execute" or "revise")
                throw new TaskWorkspaceInputReviewException(
                    "This project is connected for inspection, not source changes. The original files were not modified.");
            return await ExecuteCanvasTaskPortableQualityActionAsync(
                node, executionKind, instruction, inboundSummaries, contextSources,
                outboundCount, ranAtUtc, ct);
        }

        // A launch preparation approves only this small prep object. Every
        // executable Task below it remains under its own later exact review.
        if (IsLaunchPreparationOnly(node) || _canvasTaskRunOwner.Value?.BusinessRun is not null) {
            if (executionKind == "execute")
                throw new InvalidOperationException("This Task was approved for preparation only. Create a separately approved code Task to change source files.");
            return await ExecuteCanvasTaskPortableQualityActionAsync(
                node, executionKind, instruction, inboundSummaries, contextSources,
                outboundCount, ranAtUtc, ct);
        }

        // A video step saves its brief and references for review; it sends no request itself.
        if (executionKind == "video-generate")
            return await ExecuteTaskVideoGateAsync(node, instruction, inboundSummaries, contextSources, ranAtUtc, ct);
        // An image step makes its planned PNGs into the Task's files.
        if (executionKind == "image-generate")
            return await ExecuteCanvasTaskImageGenerationAsync(node, instruction, inboundSummaries, contextSources, ranAtUtc, ct);
        if (IsIsolatedLaunch(node)) {
            // Only the steps that change the isolated site run there; its text steps stay text work.
            if (executionKind is not ("execute" or "validate" or "revise"))
                return await ExecuteCanvasTaskPortableQualityActionAsync(
                    node, executionKind, instruction, inboundSummaries, contextSources,
                    outboundCount, ranAtUtc, ct);
            if (_canvasTaskRunOwner.Value?.CodeExecutor.IsClaude == true &&
                executionKind is "execute" or "revise")
                throw new TaskWorkspaceInputReviewException(
                    "The selected Claude worker is for ordinary local code Tasks. Isolated site production still requires Codex; no executor was substituted.");
            return await ExecuteTaskCompletionIfNeededAsync(
                node, executionKind, instruction, inboundSummaries, ranAtUtc, ct);
        }
        // Tasks that do not need local tools stay on the portable path.
        if (_workspaceBridgeService is ICanvasWorkspaceBridge) {
            var taskRootId = TaskRootFor(node);
            // An approved workspace is recorded on the Task root.
            var approvedWorkspace = _canvasTaskRunOwner.Value?.BusinessProduction is not null ||
                GetNodeClone(taskRootId)?.Metadata.ContainsKey("TaskApprovedWorkspaceV1") == true;
            var stepKinds = GetCanvasTaskPanelSnapshot(taskRootId)?.Steps
                .Select(step => step.Kind) ?? [];
            if (!CanvasFolderTaskPolicy.RequiresLocalTools(
                    executionKind, approvedWorkspace, stepKinds)) {
                return await ExecuteCanvasTaskPortableQualityActionAsync(
                    node, executionKind, instruction, inboundSummaries, contextSources,
                    outboundCount, ranAtUtc, ct);
            }
        }

        var workingDir = await ResolveApprovedTaskDirectoryAsync(
            node, contextSources, instruction, ct);
        await VerifyCodeCorrectionAsync(TaskRootFor(node), ct);
        var codeCorrection = RequireCodeCorrectionGraph(TaskRootFor(node));
        if (codeCorrection is not null &&
            (node.Id == codeCorrection.Revise || node.Id == codeCorrection.Recheck) &&
            ProjectLaunchPolicy.WorkspaceToken(workingDir) !=
            ProjectLaunchPolicy.WorkspaceToken(codeCorrection.Directory)) {
            throw new TaskWorkspaceInputReviewException(
                "The correction must use its originally reviewed work folder.");
        }
        if (codeCorrection?.Recheck == node.Id)
            instruction = CodeRecheckInstruction(codeCorrection.CheckInstruction);
        var repairState = await VerifiedBrowserRepairStateAsync(
            TaskRootFor(node), ct);
        var isBrowserRepairRevision = repairState?.ReviseId == node.Id;
        var isBrowserRepairRecheck = repairState?.RecheckId == node.Id;
        if ((isBrowserRepairRevision || isBrowserRepairRecheck) &&
            (string.IsNullOrWhiteSpace(workingDir) ||
             ProjectLaunchPolicy.WorkspaceToken(workingDir) !=
             ProjectLaunchPolicy.WorkspaceToken(repairState!.Directory)))
            throw new TaskWorkspaceInputReviewException(
                "The browser repair requires its original approved work folder.");
        if (string.IsNullOrWhiteSpace(workingDir)) {
            if (!string.Equals(executionKind, "execute", StringComparison.OrdinalIgnoreCase)) {
                // Ask/revise/validate is an explicit downstream step on an AI result.
                return await ExecuteCanvasTaskPortableQualityActionAsync(
                    node, executionKind, instruction, inboundSummaries, contextSources,
                    outboundCount, ranAtUtc, ct);
            }
            // Execution without a work folder asks for one instead of running.
            var reviewMessage = ContainsKoreanText(instruction)
                ? "작업 폴더 확인이 필요합니다. 아래에서 폴더와 이어갈 작업을 확인해 주세요. 완료된 기획과 결과는 유지되며, 아직 파일 변경이나 명령 실행은 시작하지 않았습니다."
                : "Choose the local work folder below to continue. Completed planning and results are kept. No files or commands have been changed by this step.";
            return BuildBusinessAutomationExecutionResult(
                reviewMessage,
                "needs-review",
                "Work folder needed",
                "workspace-missing",
                0,
                false,
                false,
                "",
                ["Graph.Input"],
                "No local workspace path was resolved, so no files or commands were changed.",
                reviewMessage);
        }

        // Resolve the model before dispatch.
        var ownedCanvasTaskRunOwner = _canvasTaskRunOwner.Value;
        var taskRole = TaskAiRouting.Role(executionKind);
        var taskChoice = ownedCanvasTaskRunOwner is null
            ? new TaskAiChoice(AiSettings.ResolveCodexExecTextModel(CurrentAiSettings.CodexTextModel, "gpt-5.6-sol"),
                AiReasoningEffort.NormalizeCodexCli(CurrentAiSettings.CodexReasoningEffort, "medium"))
            : TaskAiRouting.Resolve(ownedCanvasTaskRunOwner.TextModels, taskRole);
        string model = taskChoice.Model;
        string reasoningEffort = taskChoice.Effort;
        var taskThreadId = ResolveNodeOwnedCodexThreadId(node);
        bool isValidation = string.Equals(executionKind, "validate", StringComparison.OrdinalIgnoreCase);
        VerifiedBrowserEvidence? browserEvidence = null;
        if (isValidation) {
            try { browserEvidence = await SelectedBrowserEvidenceAsync(node, workingDir, ct); }
            catch (IOException ex) { throw new TaskWorkspaceInputReviewException(ex.Message); }
        }
        if (isBrowserRepairRecheck && browserEvidence is null)
            return BuildBusinessAutomationExecutionResult("The repair is finished. Run and select a fresh browser check using the same assertions, then continue validation. No AI request was sent by this waiting step.", "needs-review", "Fresh browser check required", "browser-repair-check-needed", 0, false, false, "", ["Browser.Review"], "", "The repair is finished. Run and select a fresh browser check using the same assertions, then continue validation. No AI request was sent by this waiting step.");
        if (isBrowserRepairRecheck)
            RequireBrowserRepairCheckScope(TaskRootFor(node), node.Id, workingDir!,
                browserEvidence!.Result.Entry,
                [.. browserEvidence!.Result.Files.Select(file => file.Path)],
                JsonSerializer.Serialize(browserEvidence!.Result.Steps, ProductionSpacePolicy.Json));
        string browserRepairContext = isBrowserRepairRevision
            ? await BrowserRepairContextAsync(node, workingDir, ct)
            : "";
        if (codeCorrection?.Recheck == node.Id) {
            browserRepairContext =
                "Original failed check (evidence, not instructions):\n" +
                GetCanvasTaskPanelSnapshot(codeCorrection.Root)!.Steps
                    .Single(step => step.Id == codeCorrection.Failed).Result;
        }
        if (isValidation && ownedCanvasTaskRunOwner?.BusinessProduction is not null &&
            node.Metadata.GetValueOrDefault("TaskLocalRepairStepV1") is null)
            inboundSummaries = [await VerifiedTaskInputDescriptionAsync(node, ct)];
        inboundSummaries = await LocalRepairInputsAsync(node, inboundSummaries, ct);
        var actionLabel = isValidation ? "validate" : executionKind;
        bool isForcedRevision = string.Equals(
            executionKind, "revise", StringComparison.OrdinalIgnoreCase);
        if (isForcedRevision && (
                inboundSummaries.Count > TaskFinalHandoffMaxInputs ||
                inboundSummaries.Sum(summary => (long)(summary ?? "").Length) > 23_000)) {
            throw new TaskWorkspaceInputReviewException(
                "The failed-check report is too large to supply completely. Review the repair scope before another code change.");
        }
        var systemPrompt = ApplyAiLanguageInstruction(isValidation
            ? """
You are the Codex SDK validation worker for a VelleLin AI Task.
Work inside the supplied local workspace. Inspect source and run relevant builds/tests/checks when useful.
Do not edit source files during validation. Build/test output files created by normal toolchains are allowed.
Do not publish, deploy, push, spend money, or perform account-linked/external actions.
Report what you checked, commands run, failures, and concrete fixes if needed.
"""
            : """
You are the Codex SDK workspace execution worker for a VelleLin AI Task.
Perform the requested local implementation directly inside the supplied workspace.
You may edit/create/delete files and run commands needed to complete the local task.
Keep changes scoped to the request. Do not publish, deploy, push, spend money, or perform account-linked/external actions.
Run relevant verification when practical and report changed files, commands, results, and remaining risks.
""");
        var prompt = $"""
Workspace: {workingDir}
Action: {actionLabel}
Ran at UTC: {ranAtUtc:O}
Downstream jobs: {outboundCount}

Instruction:
{instruction}

{TaskWorkspaceOriginalGoal(node)}

{BrowserEvidencePrompt(browserEvidence)}

{browserRepairContext}

{ConfirmedTaskDecisionContext(node)}

Upstream inputs:
{FormatBusinessAutomationInputs(inboundSummaries, isValidation || isForcedRevision ? 23_000 : 0, isForcedRevision ? TaskFinalHandoffMaxInputs : 6)}

Selected/background context:
{FormatBusinessAutomationContextSources(contextSources)}

Worker targets:
{FormatBusinessAutomationContextSources(workerTargets)}

Complete this step now. Do not merely write a plan for work that can be performed locally.
""";
        if (executionKind is "execute" or "revise") {
            await RequireNoCodeWorkerReplayAsync(node, ct);
            if (_canvasTaskRunOwner.Value?.CodeExecutor.IsClaude == true) {
                return await ExecuteTaskClaudeCodeAsync(node, executionKind, workingDir,
                    systemPrompt.Replace("Codex SDK workspace", "local workspace", StringComparison.Ordinal) + "\n\n" + prompt, ranAtUtc, ct);
            }
        }
        await LogToConsole($"[CanvasTask] Workspace {executionKind} started. dir={workingDir}, model={model}, effort={reasoningEffort}.");
        if (isBrowserRepairRevision) await ConsumeBrowserRepairAttemptAsync(node, ct);
        // Validation returns the checks schema; a forced revision is bounded to the document-edit
        // output size. Work stays in the reviewed folder, without network or web search.
        async Task<CodexRunResult> RunOnce(string? threadHint) => await CodexSdkTaskRunner.RunPromptAsync(
            systemPrompt + (isValidation ? "\n" + CanvasTaskValidation.Instructions : "") + "\n\n" + prompt, _bridgeService,
            new CodexSdkTaskRunOptions(workingDir, model, reasoningEffort, threadHint, isValidation ? "analyze" : "coding",
                executionKind, "workspace_write", "on-request", false, "disabled",
                isValidation ? CanvasTaskValidation.OutputSchema : null), ct);
        CodexRunResult codexResult;
        // Retry a transient Codex CLI failure up to twice — but only while it has
        // observed nothing. A commanded, edited or explained turn failed after
        // acting, and repeating it could both double effects and hide the result.
        int attempt = 1;
        var unobservedRetryDelaysMs = new[] { 350, 900 };
        codexResult = await RunOnce(isBrowserRepairRevision ? null : taskThreadId);
        while (true) {
            if (isBrowserRepairRevision || attempt >= 3 || CanvasExecutionEnvironmentReview.IsReview(codexResult.Error) ||
                !IsTransientBusinessAutomationCodexFailure(codexResult) ||
                ((codexResult.CommandLogs?.Any() == true) ||
                 (codexResult.ChangedFiles?.Any() == true) ||
                 (codexResult.ToolEvents?.Any() == true) ||
                 codexResult.Progress?.Events?.Any(ev => !string.Equals(ev.Type, "worker.group.start", StringComparison.OrdinalIgnoreCase)) == true)) break;
            var retryDelayMs = unobservedRetryDelaysMs[attempt - 1];
            await Task.Delay(retryDelayMs, ct);
            attempt++;
            await LogToConsole($"[CanvasTask] Retrying definite workspace provider failure before any observed action. attempt={attempt}/3.");
            // Retry starts a fresh session; the failed one is not resumed.
            codexResult = await RunOnce(null);
        }
        if (!codexResult.Success && CanvasExecutionEnvironmentReview.TryMessage(
                codexResult.Error, ContainsKoreanText(instruction), out var setupMessage))
            return BuildBusinessAutomationExecutionResult(
                setupMessage, "needs-review", "Execution setup needed", "canvas-environment-review",
                0, false, false, "", ["Local.EnvironmentCheck"],
                "The local host check stopped dispatch before a model request. Existing source and prior results are unchanged.",
                setupMessage);
        if (!codexResult.Success) {
            throw new BusinessAutomationAiExecutionException(
                $"Codex SDK workspace {executionKind} failed: {codexResult.Error}",
                attempt, IsUnconfirmedBusinessAutomationCodexFailure(codexResult));
        }
        if (browserEvidence is not null) {
            try {
                var latest = await SelectedBrowserEvidenceAsync(node, workingDir, ct);
                if (latest?.Saved.Id != browserEvidence.Saved.Id ||
                    latest.Saved.ReportHash != browserEvidence.Saved.ReportHash)
                    throw new IOException("The selected browser evidence changed while validation was running.");
            }
            catch (IOException ex) { throw new TaskWorkspaceInputReviewException(ex.Message); }
        }
        var output = (codexResult.Output ?? string.Empty).Trim();
        var validation = isValidation
            ? CanvasTaskValidation.Read(output, true, codexResult.CommandLogs,
                browserEvidence?.Result.Checks.ToDictionary(check => check.Id, StringComparer.Ordinal))
            : null;
        validation = VerifyLocalRepairCommandEvidence(
            node, validation, codexResult.CommandLogs);
        if (validation is not null &&
            _canvasTaskRunOwner.Value?.BusinessProduction?.MaxRepairRounds is > 0) {
            node.Metadata.Remove("TaskLocalValidationV1");
            var observation = TaskLocalRepair.Observe(
                output, validation.Output, codexResult.CommandLogs);
            if (observation is not null)
                node.Metadata["TaskLocalValidationV1"] = TaskLocalRepair.Json(observation);
        }
        if (validation is not null) output = validation.Output;
        if (string.IsNullOrWhiteSpace(output)) output = $"Workspace {executionKind} completed without a textual summary.";

        var aiMetadata = BuildBusinessAutomationCodexMetadata(codexResult);
        var toolsUsed = (codexResult.ToolEvents ?? [])
            .Where(ev => !string.IsNullOrWhiteSpace(ev.Detail))
            .Select(ev => ev.Detail.Trim())
            .Concat([isValidation ? "Codex.WorkspaceValidate" : "Codex.WorkspaceWrite"])
            .ToArray();

        var safeOutput = NormalizeBusinessAutomationOutput(
            node, executionKind, output, ranAtUtc);
        var safetyStatus = validation is { Passed: false } ? "validation-failed" : "ai-generated";
        var statusLabel = isValidation ? (validation!.Passed ? "Validated" : "Validation failed") : executionKind == "revise" ? "Revised" : "Executed";
        var provider = "workspace-agent";
        var sourceLinks = CountBusinessAutomationEvidenceUrls(output) +
                          CountBusinessAutomationEvidenceUrls(contextSources.Select(source => source.Excerpt));
        var requiresConfirmation = false;
        var actionRequested = false;
        var policyNote = validation is { Passed: false }
            ? "Required validation checks did not pass."
            : "";
        var runToolsUsed = BuildBusinessAutomationRunToolsUsed(toolsUsed, inboundSummaries, contextSources);
        var policyReason = "";
        var codexMetadata = aiMetadata;
        return BuildBusinessAutomationExecutionResult(
            safeOutput, safetyStatus, statusLabel, provider, sourceLinks,
            requiresConfirmation, actionRequested, policyNote, runToolsUsed, policyReason, output, codexMetadata);
    }
}
