/*
 * Runs Codex prompts for task analysis and validation, tracks which run owns a task root through a
 * lease stored in the root's metadata, and clears task state on reset. BeginCanvasTaskOwner builds
 * an owner object and writes an active lease that records the run id and stage of any earlier
 * active lease. ResetCanvasTaskRun releases every owner registered for the root, cancels
 * non-terminal trace steps, strips owned metadata and requeues unfinished children. The static
 * helpers reduce a launch result to a root status string and rewrite the statuses, trace and
 * objects of a shared production snapshot according to its busy flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Markdig;
using Markdig.Extensions.Tables;
using Microsoft.AspNetCore.Components.Authorization;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services
{
    public partial class MindMapStateService
    {
        /// <summary>
        /// Validation runs get extra evidence rules appended to the system prompt, the "analyze"
        /// intent and a JSON result schema that requires passed, summary and checks. Other runs use
        /// "coding" and no schema.
        /// </summary>
        private async Task<CodexSdkTaskRunResult> RunTaskAnalysisPromptAsync(
            string systemPrompt,
            string prompt,
            string workingDir,
            string? model,
            string reasoningEffort,
            string? attemptThread = null,
            bool isValidation = false,
            string executionKind = "runtime",
            bool isBrowserRepairRevision = false,
            bool isBrowserRepairRecheck = false)
        {
            // Either browser repair flag selects the workspace-write provider, a non-ephemeral
            // session and disabled network; otherwise the run uses full access, an ephemeral
            // session and live network. CancellationToken.None is passed because the method takes
            // no token.
            var coreResult = await CodexSdkTaskRunner.RunPromptAsync(
                BuildCodexPrompt(
                    systemPrompt + (isValidation ? "\nReturn the provided JSON schema. Evaluate the requested acceptance criteria individually.\nInclude at least one check and concrete evidence for every check; never invent evidence.\nFor a local workspace, run actual checks of the relevant files/results and put the exact executed\nshell command in each check's command field. Do not invent or copy tool execution IDs: the host binds\nthe reported whole command to the actual terminal command record and stores that real receipt itself.\nUse the latest attempt, not an earlier passing run.\nPrefer one small independently checked command at a time. If you execute a whole script or a chain,\ncopy that ENTIRE command, not just one subcommand: a shell's last exit code cannot prove earlier\ncommands succeeded. Do not shorten or rewrite quoting or replace missing execution evidence.\nOnly when this prompt includes explicitly selected, source-verified browser observations, the exact\nbrowser:<reportId>:<index> ID may replace command for its matching visible/text assertion. Copy the\nobservation's actual evidence text verbatim; do not claim that key/click delivery proves behavior.\nFor content-only review leave command empty and quote the specific supplied content you checked.\nSet passed=false if anything required failed, is missing, or remains unverified.\nThe summary must describe remaining fixes or the validated outcome, not a plan to validate later." : ""),
                    prompt),
                _bridgeService,
                new CodexSdkTaskRunOptions(
                    WorkingDirectory: workingDir,
                    Model: model,
                    ReasoningEffort: reasoningEffort,
                    AttemptThread: attemptThread,
                    Intent: isValidation ? "analyze" : "coding",
                    ExecutionKind: executionKind,
                    ProviderId: isBrowserRepairRevision || isBrowserRepairRecheck ? "codex-workspace-write" : "codex-full-access",
                    ApprovalPolicy: "on-request",
                    Ephemeral: !(isBrowserRepairRevision || isBrowserRepairRecheck),
                    ExternalNetworkAccess: isBrowserRepairRevision || isBrowserRepairRecheck ? "disabled" : "live",
                    ResultSchemaJson: isValidation
                        ? "{\"type\":\"object\",\"additionalProperties\":false,\"properties\":{\n  \"passed\":{\"type\":\"boolean\"},\"summary\":{\"type\":\"string\"},\n  \"checks\":{\"type\":\"array\",\"items\":{\"type\":\"object\",\"additionalProperties\":false,\n    \"properties\":{\"criterion\":{\"type\":\"string\"},\"passed\":{\"type\":\"boolean\"},\n      \"evidence\":{\"type\":\"string\"},\"command\":{\"type\":\"string\"}},\n    \"required\":[\"criterion\",\"passed\",\"evidence\",\"command\"]}}},\n  \"required\":[\"passed\",\"summary\",\"checks\"]}"
                        : null),
                CancellationToken.None,
                async (request, ct) => await _core.RunCodexAsyncForUser(
                    GetCurrentUserId(),
                    request.Prompt,
                    request.WorkingDirectory,
                    request.Model,
                    request.ReasoningEffort,
                    request.AttemptThread,
                    request.Intent,
                    request.ExecutionKind,
                    request.ResultSchemaJson,
                    request.ProviderId,
                    request.ApprovalPolicy,
                    request.Ephemeral,
                    request.ExternalNetworkAccess,
                    ct).ConfigureAwait(false));
            // The core result is copied field by field, and each check is rebuilt as a
            // CodexSdkTaskCheckResult with the same criterion, pass flag, evidence and command.
            return new CodexSdkTaskRunResult
            {
                Output = coreResult.Output,
                Passed = coreResult.Passed,
                Summary = coreResult.Summary,
                Checks = coreResult.Checks.Select(c => new CodexSdkTaskCheckResult(c.Criterion, c.Passed, c.Evidence, c.Command)).ToList(),
                ResumeId = coreResult.ResumeId,
                AppServerJson = coreResult.AppServerJson,
                AssistantSummaryJson = coreResult.AssistantSummaryJson,
                ExitCode = coreResult.ExitCode
            };
        }

        /// <summary>
        /// An immutable record of the run that currently owns a root; Observer is the launch's
        /// cancellation token, and the provider, model and working directory are fixed at claim
        /// time.
        /// </summary>
        private sealed class CanvasTaskRunOwner
        {
            public Guid OwnerId { get; }
            public CancellationToken Observer { get; }
            /// <summary>Reset detaches its observer before cancelling. A foreground checked launch keeps this
            /// true after its promise completes (Esc); a background queue or activity mirror is not useful here.</summary>
            public bool ObserverStopOnTerminal { get; }
            public Guid RootId { get; }
            public string? Provider { get; }
            public string? Model { get; }
            public string WorkingDirectory { get; }
            public int? ImageBatchRevision { get; }

            public CanvasTaskRunOwner(Guid ownerId, CancellationToken observer, bool observerStopOnTerminal, Guid root, string? provider, string? model, string workingDirectory, int? imageRevision)
            {
                OwnerId = ownerId; Observer = observer; ObserverStopOnTerminal = observerStopOnTerminal; RootId = root; Provider = provider;
                Model = model; WorkingDirectory = workingDirectory; ImageBatchRevision = imageRevision;
            }
        }

        /// <summary>
        /// A missing root or an image-batch root yields no owner, and callers treat that as a
        /// reused or absent run.
        /// </summary>
        private CanvasTaskRunOwner? BeginCanvasTaskOwner(Guid rootId, CancellationToken observer, bool observerStopOnTerminal)
        {
            var node = GetNodeClone(rootId);
            if (node is null || CanvasImageBatchPolicy.IsBatch(node))
            {
                return null;
            }
            // Each claim gets a fresh run id, which is also written into the lease as the run
            // identity.
            var ownerId = Guid.NewGuid();
            var effective = ResolveAutomationAi(node);
            var workingDir = ResolveCodexWorkingDirectory();
            var now = DateTime.UtcNow;
            // The root is read a second time for the writes below, and the claim fails loudly if
            // it vanished in between.
            var root = GetNodeClone(rootId) ?? throw new InvalidOperationException("Task root disappeared while claiming ownership.");
            string? previousRunId = null;
            string? previousStage = null;
            if (root.Metadata.TryGetValue("TaskExecutionLeaseV1", out var rawLease))
            {
                try
                {
                    // Only an active lease contributes a previous run id and stage; an inactive or
                    // unparsable lease leaves both null.
                    if (global::System.Text.Json.JsonSerializer.Deserialize<CanvasTaskExecutionLease>(rawLease, CanvasImageBatchPolicy.JsonOptions) is { Active: true } lease)
                    {
                        previousRunId = lease.RunId;
                        previousStage = lease.Stage;
                    }
                }
                catch (global::System.Text.Json.JsonException)
                {
                    // Replacing an unreadable lease must not be blocked by serialized garbage.
                }
            }
            var owner = new CanvasTaskRunOwner(ownerId, observer, observerStopOnTerminal, rootId, effective.ModelProvider, effective.Model,
                workingDir, CanvasImageBatchPolicy.BeginTaskRun(root, now));
            // The boolean lease field is true only when an earlier active run id exists and the
            // owner has an image batch revision; for example, a prior run with revision 3 gives
            // true, while a null revision gives "" from ToString and so gives false.
            root.Metadata[TaskExecutionLeaseMetadataKey] = global::System.Text.Json.JsonSerializer.Serialize(new CanvasTaskExecutionLease(
                true, ownerId.ToString("D"), CanvasLeaseOwnerFactPolicy.ProcessId7(), now, now, CanvasTaskOwner.WorkSession,
                CanvasTaskOwner.RedactForDisplay(workingDir),
                !string.IsNullOrWhiteSpace(previousRunId) && !string.IsNullOrWhiteSpace(owner.ImageBatchRevision?.ToString()),
                previousRunId, previousStage), CanvasImageBatchPolicy.JsonOptions);
            AppendTaskLoopTrace(root, "task-run-started", "Task run started", "task started", "Task execution started", $"Provider: {effective.ModelProvider}\nRun: {ownerId:D}");
            // The lease and trace are saved onto the node together in one snapshot replacement.
            ReplaceNodeSnapshotWithoutUndo(root, true, true);
            return owner;
        }

        public void ResetCanvasTaskRun(Guid rootId)
        {
            // Matching owner ids are copied into a list first, so the loop does not enumerate
            // _canvasTaskRuns while owners are being released.
            var tasks = _canvasTaskRuns.Where(p => p.Value.RootId == rootId).Select(p => p.Key).ToList();
            foreach (var ownerId in tasks) TryReleaseCanvasTaskOwner(rootId, ownerId, cancelObserver: true);
            var root = GetNodeClone(rootId);
            // Batch roots are reset through the image-batch policy and return early, so their
            // children are not requeued here. A trace entry is added only if an effective lease
            // existed.
            if (root != null && CanvasImageBatchPolicy.IsBatch(root))
            {
                var hadEffective = CanvasImageBatchPolicy.GetLease(root, "effective") is not null;
                CanvasImageBatchPolicy.Reset(root, DateTime.UtcNow);
                if (hadEffective) AppendTaskLoopTrace(root, "run-reset", "Pano reset", "done", "Cleared stale cards and restored a resumable queue.", "The deck can now start again from the planned images.");
                ReplaceNodeSnapshotWithoutUndo(root, true, true);
                return;
            }
            if (root != null)
            {
                var had = false;
                if (root.Metadata.TryGetValue(TaskTranscriptMetadataKey, out var raw))
                {
                    try
                    {
                        var trace = global::System.Text.Json.JsonSerializer.Deserialize<CanvasTaskDurableTrace>(
                            raw, CanvasImageBatchPolicy.JsonOptions);
                        if (trace is not null)
                        {
                            // Every trace step whose normalized status is non-terminal becomes
                            // cancelled, and the trace is re-serialized only when at least one
                            // step changed.
                            foreach (var step in trace.Nodes.Where(item =>
                                CanvasTaskActivityPolicy.IsNonTerminal(
                                    CanvasTaskActivityPolicy.NormalizeStatus(item.Status))))
                            {
                                step.Status = CanvasTaskActivityPolicy.StatusCancelled;
                                had = true;
                            }
                            if (had)
                            {
                                root.Metadata[TaskTranscriptMetadataKey] = global::System.Text.Json.JsonSerializer.Serialize(
                                    trace, CanvasImageBatchPolicy.JsonOptions);
                            }
                        }
                    }
                    catch (global::System.Text.Json.JsonException)
                    {
                        // Identity removal below still clears the unreadable bounded evidence.
                    }
                }
                // The |= makes had true if any owned key was present, and the root is only marked
                // cancelled and saved when something was actually removed or a trace step was cancelled.
                foreach (var key in TaskOwnedMetadataKeys) had |= root.Metadata.Remove(key);
                // The root is marked cancelled and saved only when a trace step changed or an
                // owned key was removed; a root with nothing to clear is left as it is.
                if (had)
                {
                    SetCanvasTaskRootStatus(rootId, "cancelled");
                    var message = "Task owner cleared; the bounded workbench was not discarded.";
                    root.Metadata["AutomationLastRunError"] = message;
                    root.Metadata["AutomationLastRunSummary"] = message;
                    ReplaceNodeSnapshotWithoutUndo(root, true, true);
                }
            }
            // Children are requeued even when the root is missing; terminal children keep their
            // outcome, and any other child goes back to queued with its error cleared.
            foreach (var node in GetCanvasTaskGeneratedChildNodes(rootId))
            {
                var state = CanvasTaskOutcomePolicy.State(node);
                if (!CanvasTaskOutcomePolicy.IsTerminal(state))
                {
                    node.Metadata["AutomationRunState"] = MediaGenerationStatusQueued;
                    node.Metadata["AutomationLastRunStatus"] = "not-run";
                    node.Metadata["AutomationLastRunError"] = "";
                    ReplaceNodeSnapshotWithoutUndo(node, true, true);
                }
            }
        }

        public void RunGeneratedBusinessAutomationGraph(Guid rootId)
        {
            // The returned task is discarded, so this call returns at once and does not observe
            // the run's exceptions.
            _ = RunGeneratedBusinessAutomationGraphAsync(rootId);
        }

        /// <summary>
        /// Cancelled outranks blocked, and no runs or zero failures count as done; for example, 3
        /// run with 0 failed gives "done", and 3 run with 1 failed gives "failed".
        /// </summary>
        private static string ResolveCanvasTaskRootStatus(CanvasTaskLaunchResult result)
        {
            if (result.Cancelled) return "cancelled";
            if (result.Blocked) return "blocked";
            return result.NodesRun <= 0 || result.FailedNodes == 0 ? "done" : "failed";
        }

        /// <summary>
        /// The trace policy runs first and the object policy second. The assistant status is then
        /// observed again against the original Busy flag, and the text is remapped for that final
        /// status.
        /// </summary>
        private static ProductionSnapshot CanonicalizeSharedProductionSnapshot(ProductionSnapshot snapshot)
        {
            var sanitized = ApplySharedProductionObjectPolicy(ApplySharedProductionTracePolicy(snapshot));
            var status = CanvasTaskActivityPolicy.ObservedStatus(sanitized.Assistant.Status, snapshot.Busy);
            var assistant = sanitized.Assistant with
            {
                Status = status,
                Text = ApplySharedProductionTextPolicy(sanitized.Assistant.Text, status),
                Trace = sanitized.Assistant.Trace
            };
            return sanitized with { Assistant = assistant };
        }

        private static ProductionSnapshot ApplySharedProductionTracePolicy(ProductionSnapshot snapshot)
        {
            // Each trace node's status is observed against Busy. Running is true only for a
            // non-empty, busy trace whose aggregate status is non-terminal, so Busy false always
            // gives Running false.
            var nodes = snapshot.Trace.Nodes.Select(item => item with
            {
                Status = CanvasTaskActivityPolicy.ObservedStatus(item.Status, snapshot.Busy)
            }).ToArray();
            var trace = snapshot.Trace with
            {
                Nodes = nodes,
                Running = nodes.Length != 0 && snapshot.Busy && CanvasTaskActivityPolicy.IsNonTerminal(
                    CanvasTaskActivityPolicy.AggregateStatus(nodes.Select(item => item.Status)))
            };
            var assistant = snapshot.Assistant with
            {
                Status = CanvasTaskActivityPolicy.ObservedStatus(snapshot.Assistant.Status, snapshot.Busy),
                Trace = trace
            };
            return snapshot with { Trace = trace, Assistant = assistant };
        }

        private static ProductionSnapshot ApplySharedProductionObjectPolicy(ProductionSnapshot snapshot)
        {
            // An empty object array is returned unchanged.
            if (snapshot.Objects.Length == 0)
            {
                return snapshot;
            }

            // Each object keeps only its observed status and work trace. Instruction, result,
            // error and activity are blanked, and a null WorkTrace stays null.
            var objects = snapshot.Objects.Select(item => item with
            {
                Status = CanvasTaskActivityPolicy.ObservedStatus(item.Status, snapshot.Busy),
                Instruction = "",
                Result = "",
                Error = "",
                Activity = "",
                WorkTrace = item.WorkTrace?.Select(node => node with
                {
                    Status = CanvasTaskActivityPolicy.ObservedStatus(node.Status, snapshot.Busy)
                }).ToArray()
            }).ToArray();
            return snapshot with { Objects = objects };
        }

        private static string? ApplySharedProductionTextPolicy(string? text, string status)
        {
            // Text changes only through the status-dependent check-action remapping.
            return CanvasTaskActivityPolicy.RemapCheckAction(text, status);
        }
    }
}
