using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Supabase;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.PageSegmenter;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;
using System.Text.Unicode;

using Microsoft.Extensions.DependencyInjection;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Threading;
using Markdig;

namespace ZalvoTo.Shared.Services
{
    public partial class MindMapStateService : IMindMapService
    {
        private (
            CanvasTaskPanelStep Source,
            CanvasTaskPanelStep Failed,
            CanvasTaskPanelStep Output
        )? CodeCorrectionCandidate(Guid rootId)
        {
            var node = GetNodeClone(rootId);
            var panel = GetCanvasTaskPanelSnapshot(rootId);
            if (node == null || panel == null || panel.Steps.Count > 22 ||
                !HasTaskRequestAllowance(rootId) ||
                node.Metadata.ContainsKey(CodeCorrectionKey) ||
                node.Metadata.ContainsKey(TaskValidationCorrectionKey) ||
                node.Metadata.ContainsKey("TaskLocalRepairV1") ||
                node.Metadata.ContainsKey("TaskBrowserRepairV1") ||
                node.Metadata.GetValueOrDefault("TaskIsolatedLaunchV1") == "true" ||
                IsLaunchPreparationOnly(node) || GetCanvasImageBatch(rootId) != null)
                return null;
            var failedSteps = panel.Steps.Where(step => step.Kind == "validate" &&
                step.Status == "validation-failed").ToArray();
            var outputs = panel.Steps.Where(step => step.Kind == "output").ToArray();
            if (failedSteps.Length != 1 || outputs.Length != 1 || failedSteps[0].After.Count != 1 ||
                outputs[0].Status != "blocked" ||
                !outputs[0].After.Contains(failedSteps[0].Id) ||
                panel.Steps.Any(step => step.Status is MediaGenerationStatusFailed or
                    "partial" or "uncertain" or
                    "waiting-user" or "cancelled"))
                return null;
            var source = panel.Steps.SingleOrDefault(step => step.Id == failedSteps[0].After[0]);
            var sourceNode = GetNodeClone(failedSteps[0].Id);
            if (source is not { Status: MediaGenerationStatusCompleted,
                Kind: "execute" or "revise" } ||
                sourceNode.Metadata.GetValueOrDefault("AutomationLastRunSourceMode") != "workspace-agent" ||
                panel.Steps.Any(step => step.Id != outputs[0].Id && step.After.Contains(failedSteps[0]
                    .Id)) || source.Result.Length + failedSteps[0].Result.Length > 22000 ||
                string.IsNullOrWhiteSpace(failedSteps[0].Result) ||
                ResolveBusinessAutomationInstruction(sourceNode).Length > 6000)
                return null;
            return (source, failedSteps[0], outputs[0]);
        }

        private CodeCorrection ReadCodeCorrection(Guid rootId)
        {
            var value = GetNodeClone(rootId)?.Metadata.GetValueOrDefault(CodeCorrectionKey);
            if (value == null) return null;
            if (value.Length > 14000) throw new IOException("The saved code correction is too large.");
            var state = JsonSerializer.Deserialize<CodeCorrection>(value,
                ProductionSpacePolicy.Json);
            if (state == null || state.Root != rootId || state.Project.Length == 0 ||
                state.Directory.Length == 0 || new[]
                { state.Source, state.Failed, state.Output, state.Revise, state.Recheck }
                    .Any(id => id == Guid.Empty || id == rootId) ||
                new[] { state.Source, state.Failed, state.Output, state.Revise, state.Recheck }
                    .Distinct().Count() != 5 || state.Status is not
                ("requested" or "applied") ||
                state.OutputAfter == null || state.OutputAfter.Length > 24 ||
                !state.OutputAfter.Contains(state.Failed) ||
                state.GoalHash.Length != DeltaSaveMaxChangedNodes ||
                state.SourceHash.Length != DeltaSaveMaxChangedNodes ||
                state.FailureHash.Length != DeltaSaveMaxChangedNodes)
                throw new IOException("The saved code correction is invalid.");
            return state;
        }

        private CodeCorrection RequireCodeCorrectionGraph(Guid rootId)
        {
            var state = ReadCodeCorrection(rootId);
            if (state == null) return null;
            var panel = GetCanvasTaskPanelSnapshot(rootId) ??
                throw new IOException("The original Task is missing.");
            var source = panel.Steps.SingleOrDefault(n => n.Id == state.Source);
            var failed = panel.Steps.SingleOrDefault(n => n.Id == state.Failed);
            var revise = panel.Steps.SingleOrDefault(n => n.Id == state.Revise);
            var recheck = panel.Steps.SingleOrDefault(n => n.Id == state.Recheck);
            var output = panel.Steps.SingleOrDefault(n => n.Id == state.Output);
            if (state.Status != "applied" ||
                source?.Status != MediaGenerationStatusCompleted ||
                failed?.Status != "validation-failed" ||
                CanvasImageBatchPolicy.Hash(panel.Request) != state.GoalHash ||
                CanvasImageBatchPolicy.Hash(source.Result) != state.SourceHash ||
                CanvasImageBatchPolicy.Hash(failed.Result) != state.FailureHash ||
                ResolveBusinessAutomationInstruction(GetNodeClone(state.Failed)) !=
                    state.CheckInstruction || revise?.Kind != "revise" ||
                recheck?.Kind != "validate" ||
                output?.Kind != "output" ||
                !revise.After.ToHashSet().SetEquals(new[] { state.Source, state.Failed }) ||
                !recheck.After.ToHashSet().SetEquals(new[] { state.Revise }) ||
                !output.After.ToHashSet().SetEquals(state.OutputAfter.Where(
                    id => id != state.Failed && id != state.Source).Append(state.Recheck)) ||
                CodeCorrectionCardInstruction(GetNodeClone(state.Revise)) !=
                    CodeCorrectionInstruction ||
                CodeCorrectionCardInstruction(GetNodeClone(state.Recheck)) !=
                    SanitizeGeneratedBusinessAutomationVisibleText(
                        CodeRecheckInstruction(state.CheckInstruction), panel.Request))
                throw new IOException("The saved correction is incomplete or its original work changed. No code was repeated.");
            return state;
        }

        private static string CodeCorrectionCardInstruction(NodeModel node) =>
            CanvasTaskOutcomePolicy.State(node) == "running"
                ? node.Metadata.GetValueOrDefault("AutomationInstruction")?.Trim() ?? ""
                : ResolveBusinessAutomationInstruction(node);

        private static string CodeRecheckInstruction(string original) => original +
            "\nRecheck the corrected actual files against the SAME original criteria, including every recorded failure. Do not edit source or weaken tests. Report observed commands and remaining defects; do not treat a worker summary as proof.";

        private async Task VerifyCodeCorrectionAsync(Guid rootId, CancellationToken ct)
        {
            var state = RequireCodeCorrectionGraph(rootId);
            if (state == null) return;
            if (!HasTaskRequestAllowance(rootId))
                throw new IOException("The correction lost its original request allowance.");
            await RequireTaskFilesWorkspaceAsync(rootId, ct, state.Project);
            if (await ReadTaskCheckpointAsync(rootId, state.Project, CodeCorrectionFile, ct) !=
                GetNodeClone(rootId).Metadata.GetValueOrDefault(CodeCorrectionKey))
                throw new IOException("The correction checkpoint differs from its original Task.");
        }

        private async Task RequireCodeCorrectionAllowanceAsync(Guid rootId, BoardMutationOwner board,
            CancellationToken ct)
        {
            if (!HasTaskRequestAllowance(rootId))
                throw new IOException("A correction needs the original request allowance.");
            var (usage, _, _) = await ReadRequestUsageAsync(rootId, board, ct);
            var clientIndependentDenial = TaskRequestUsagePolicy.Denial(usage, _requestUsageClock.GetUtcNow(),
                Guid.Empty);
            if (clientIndependentDenial != null || usage.Attempts.Count + 3 >
                usage.Grants[^1].RequestLimit)
                throw new IOException("Correction, recheck and delivery need three remaining requests. Review the existing allowance first.");
        }

        private async Task AppendReviewedCodeCorrectionAsync(CodeCorrection s, CancellationToken ct)
        {
            var run = _canvasTaskRunOwner.Value ??
                throw new IOException("No correction owner.");
            var candidate = CodeCorrectionCandidate(s.Root) ??
                throw new IOException("The failed check changed before correction.");
            if (candidate.Source.Id != s.Source || candidate.Failed.Id != s.Failed ||
                candidate.Output.Id != s.Output || CanvasImageBatchPolicy.Hash(candidate.Source.Result) !=
                    s.SourceHash || CanvasImageBatchPolicy.Hash(candidate.Failed.Result) !=
                    s.FailureHash || CanvasImageBatchPolicy.Hash(GetCanvasTaskPanelSnapshot(s.Root).Request) !=
                    s.GoalHash)
                throw new IOException("The reviewed code correction is stale.");
            await RequireCodeCorrectionAllowanceAsync(s.Root, run.Board, ct);
            var panel = GetCanvasTaskPanelSnapshot(s.Root);
            var output = GetNodeClone(s.Output);
            var plan = new BusinessAutomationGraphPlan([
                new("revise", "Correct the failed local work", CodeCorrectionInstruction,
                    null, null, null),
                new("validate", "Recheck the corrected local work",
                    CodeRecheckInstruction(s.CheckInstruction), null, null, null)], [], null);
            var generatedChildren = GetCanvasTaskGeneratedChildNodes(s.Root);
            var (added, _) = CreateBusinessAutomationGraphPlanNodes(plan, panel.Request, panel.Request,
                NumberOrZero(output.PositionX), generatedChildren.Max(
                    n => NumberOrZero(n.PositionY) + Math.Max(1, n.Height)) + 140,
                DateTime.UtcNow, s.Root);
            added[0].Id = s.Revise;
            added[1].Id = s.Recheck;
            var edges = GetBusinessAutomationEdgesForRepair();
            var replaced = edges.Single(edge => edge.SourceNodeId ==
                s.Source.ToString("D") && edge.TargetNodeId == s.Failed.ToString("D"));
            var sourceEdge = edges.SingleOrDefault(edge =>
                edge.SourceNodeId == s.Failed.ToString("D") && edge.TargetNodeId == s.Output.ToString("D"));
            NodeModel NodeFor(Guid id) => added.FirstOrDefault(n => n.Id == id) ?? GetNodeClone(id);
            // Validate every new outgoing endpoint before the first snapshot changes.
            var links = new (Guid Source, Guid Target)[]
            {
                    (s.Source, s.Revise), (s.Failed, s.Revise), (s.Revise, s.Recheck), (s.Recheck, s.Output)
            };
            foreach (var (source, target) in links)
            {
                var left = GetBusinessAutomationPin(NodeFor(source), "result",
                    "AutomationOutputPins");
                var right = GetBusinessAutomationPin(NodeFor(target), "input",
                    "AutomationInputPins");
                if (left == null || right == null ||
                    !BusinessAutomationPinTypesCompatible(left.Type, right.Type))
                    throw new IOException("Correction result pins cannot connect.");
            }
            // This first mark is deliberately emitted before any new node or edge.
            await SaveReviewedCodeCorrectionAsync(s, null, ct);
            if (!TryExecuteBoardOwnerMutation(run.Board, () =>
            {
                _allNodes.AddRange(added);
                // The failed check's link to the output gives way to the recheck's link.
                if (sourceEdge != null && !DeleteBusinessAutomationEdge(sourceEdge.Id, out _, out var deleteError))
                    throw new IOException(deleteError);
                foreach (var (source, target) in links)
                    if (CreateBusinessAutomationEdge(source, "result", target, "input", out var edgeError) is null)
                        throw new IOException(edgeError);
            })) throw new OperationCanceledException(ct);
            // Durably mark the whole atomic batch before a worker receives the new prompt.
            await SaveReviewedCodeCorrectionAsync(s with { Status = "applied" },
                JsonSerializer.Serialize(s, ProductionSpacePolicy.Json), ct);
            await VerifyCodeCorrectionAsync(s.Root, ct);
            // Persist the applied Task mark only after that validation has repeated the original
            // immutable setup, folder, local-first prompts and request allowance.
            await PersistProductionBoardOnSettleAsync(s.Root, run.Board);
            if (SyncStatus == "Save Failed")
                throw new IOException("The correction needs a verified board save before execution.");
        }

        public Task<TaskCodeWorkerStatus> GetTaskCodeWorkerStatusAsync(CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            return Task.FromResult(new TaskCodeWorkerStatus(false, false, false, false,
                "Claude support has ended. Select Codex for new local code work. Existing work and execution records are preserved."));
        }

        private async Task RequireNoCodeWorkerReplayAsync(NodeModel node, CancellationToken ct)
        {
            var root = TaskRootFor(node);
            var project = await RequireLaunchWorkspaceAsync(root, CaptureBoardMutationOwner(),
                null, ct);
            var reserved = GetNodeClone(node.Id)?.Metadata
                .ContainsKey("TaskCodeWorkerAttemptV1") == true || await ReadTaskCheckpointAsync(
                root, project, TaskCodeWorkerPolicy.AttemptFile(node.Id), ct) != null;
            if (reserved)
                throw new TaskWorkspaceInputReviewException("This local worker step has a saved dispatch reservation. Its changes may already exist. Inspect the saved work and create a separate reviewed Task if further code work is needed; changing the executor does not authorize replay.");
        }

        private async Task ReserveCodeWorkerAsync(NodeModel node, TaskCodeWorkerRequest q,
            string project, BoardMutationOwner board, CancellationToken ct)
        {
            await RequireNoCodeWorkerReplayAsync(node, ct);
            var json = JsonSerializer.Serialize(new
            {
                q.Schema, q.Id, q.RootId, q.StepId, q.RunId, q.Backend, q.Model, q.Directory,
                q.MaxUsd, q.MaxTurns,
                PromptHash = CanvasImageBatchPolicy.Hash(q.Prompt), Status = "reserved",
                Note = "A reservation is not proof of execution or completion. Unknown outcomes must not be replayed."
            }, ProductionSpacePolicy.Json);
            var folder = $"{project.TrimEnd('/', '\\')}/.vellelin/tasks/{TaskRootFor(node):N}";
            if (!await _bridgeService.CreateDirectoryAsync(folder, ct) ||
                !await _bridgeService.WriteFileAsync(folder + "/" +
                TaskCodeWorkerPolicy.AttemptFile(node.Id), json, ct) ||
                await _bridgeService.ReadFileAsync(folder + "/" +
                TaskCodeWorkerPolicy.AttemptFile(node.Id), ct) != json)
                throw new IOException("The worker request could not be recorded. No request was sent.");
            EnsureCanvasTaskRunCurrent(ct);
            if (!TryExecuteBoardOwnerMutation(board, () =>
            {
                var copy = GetNodeClone(node.Id);
                if (!copy.Metadata.TryAdd("TaskCodeWorkerAttemptV1", json))
                    throw new IOException("The worker reservation already exists.");
                // This marker has no redo record so Undo cannot make a dispatched worker repeatable.
                ReplaceNodeSnapshotWithoutUndo(copy, false, true, true);
            })) throw new OperationCanceledException(ct);
            // The durable ownership proof must precede the first worker invocation.
            await CheckpointProductionSpaceAsync(ct);
            await PersistProductionBoardOnSettleAsync(TaskRootFor(node), board);
            EnsureCanvasTaskRunCurrent(ct);
            if (SyncStatus == "Save Failed")
                throw new IOException("The original board must be saved before worker dispatch.");
        }

        private Task<BusinessAutomationExecutionResult> ExecuteTaskClaudeCodeAsync(
            NodeModel node, string kind, string directory, string prompt, DateTime ranAtUtc, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            return Task.FromException<BusinessAutomationExecutionResult>(
                new TaskWorkspaceInputReviewException("Claude support has ended. Select Codex for new local code work. Existing work and execution records are preserved."));
        }

        public TaskCurrentWorkCaption GetTaskCurrentWorkCaption(ProductionSnapshot snapshot,
            CanvasTaskPanelSnapshot panel = null, string allowancePauseReason = "")
        {
            var language = _appLanguageService?.CurrentCode;
            if (string.IsNullOrWhiteSpace(language) || language == "auto")
            {
                var node = GetNodeClone(snapshot.RootId);
                try
                {
                    language = (CanvasBusinessPolicy.ReadRun(node)?.OutputLanguage ??
                        CanvasBusinessProductionPolicy.Read(node)?.OutputLanguage);
                }
                catch { }
                if (string.IsNullOrWhiteSpace(language))
                    language = ContainsKoreanText(snapshot.Title) ? "ko" : "en";
            }
            return TaskCurrentWorkPresentation.Read(snapshot, panel,
                language.StartsWith("ko", StringComparison.OrdinalIgnoreCase), allowancePauseReason);
        }

    }
}
