/*
 * Adds, at most once per Task, an automatic text correction after one content-validation step has
 * failed, by inserting a revise step and a recheck step between the draft, the failed check and
 * the blocked output. TryCreateValidationCorrectionAsync first proves the Task has the one simple
 * shape it can rewrite. It then bounds the input sizes, checks the request allowance, rewires the
 * board's automation edges, orders the projected dependencies, and saves its state twice: first
 * "requested", then "applied" with revision 2. Failures other than cancellation are logged and
 * turn into a review note on the Task; cancellation is rethrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Numerics.Tensors;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Markdig;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Microsoft.ML.OnnxRuntime;
using ZalvoTo.Core;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using Supabase;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.PageSegmenter;
using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;
using ZalvoTo.Kernel;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    /// <summary>
    /// Returns true only after the nodes, edges and applied state are all in place. It returns
    /// false without changes when the Task does not match, and false after a review mark when
    /// preparation fails.
    /// </summary>
    private async Task<bool> TryCreateValidationCorrectionAsync(
        Guid rootId,
        CancellationToken ct = default)
    {
        NodeModel? sourceNode = null;
        NodeModel? failedNode = null;
        NodeModel? outputNode = null;
        Guid reviseId;
        Guid recheckId;
        EnsureCanvasTaskRunCurrent(ct);
        var owner = _canvasTaskRunOwner.Value!;
        var task = GetCanvasTaskPanelSnapshot(rootId);
        // Take(2) is enough for the Length != 1 test to tell exactly one failed check from several
        // without scanning every step.
        var check = task?.Steps.Where(step => step.Kind == "validate" &&
            step.Status == "validation-failed").Take(2).ToArray();
        if (owner is null || task is null || check is null || check.Length != 1)
            return false;
        // A root that has vanished is treated as cancellation rather than as an ordinary false.
        var root = GetNodeClone(rootId) ?? throw new OperationCanceledException(ct);
        // A root that already carries correction metadata is never corrected again, so a failing
        // recheck cannot start a second correction.
        if (root.Metadata.ContainsKey(TaskValidationCorrectionKey)) return false;
        var output = task.Steps.Where(step => step.Kind == "output").Take(2).ToArray();
        // Each dependency of the failed check is resolved to its step, and only completed create
        // steps are kept; the guard below requires exactly one.
        var sources = check[0].After.Select(id => task.Steps.FirstOrDefault(candidate => candidate.Id == id))
            .Where(step => step is not null && step.Kind == "create" &&
                step.Status == MediaGenerationStatusCompleted).ToArray();
        // Requires at most 22 steps, one create, one validate, and one blocked output that depends
        // on the failed check, which in turn depends only on the completed create. It also
        // requires no revise, execute or media step, no failed, partial, cancelled or uncertain
        // step, no image batch, no isolated launch, and a pending goal review.
        if (task.Steps.Count > 22 || task.Steps.Count(step => step.Kind == "create") != 1 ||
            task.Steps.Count(step => step.Kind == "validate") != 1 ||
            output.Length != 1 || output[0].Status != "blocked" ||
            !output[0].After.Contains(check[0].Id) ||
            check[0].After.Count != 1 || sources.Length != 1 ||
            task.Steps.Any(step => (step.Kind is "execute" or "revise" or "image-generate" or
                    "video-generate" || step.Status is MediaGenerationStatusFailed or "partial" or
                    "cancelled" or "uncertain")) ||
            GetCanvasImageBatch(rootId) is not null ||
            root.Metadata.GetValueOrDefault("TaskIsolatedLaunchV1") == "true" ||
            GetTaskCompletion(rootId)?.GoalReviewRequired != true)
            return false;
        failedNode = GetNodeClone(check[0].Id);
        sourceNode = GetNodeClone(sources[0]!.Id);
        outputNode = GetNodeClone(output[0].Id);
        // Only failures recorded by a content-validation run qualify.
        if (failedNode?.Metadata.GetValueOrDefault("AutomationLastRunSourceMode") !=
                "content-validation" ||
            sourceNode is null || outputNode is null) return false;
        var findings = failedNode.Metadata.GetValueOrDefault("AutomationLastOutput") ?? "";
        // The ordinal, case-sensitive "FAIL:" marker is taken as the sign of a concrete error;
        // findings without it are left alone.
        if (!findings.Contains("FAIL:", StringComparison.Ordinal)) return false;
        try
        {
            // Size limits raise IOException so the catch below records a review note; for example,
            // a 15000-character draft with 8000 characters of findings totals 23000 and exceeds
            // 22000.
            if (findings.Length > 10000)
                throw new IOException("The saved validation findings exceed the bounded correction input; the full report is preserved and no correction request was sent.");
            // The stamp is taken before the awaited draft read and compared again below; a graph
            // changed in between is treated as cancellation.
            var stamp = OutputRevisionGraphStamp(rootId);
            var draft = await ReadVerifiedCorrectionDraftAsync(rootId, sourceNode, ct);
            if (draft.Length + findings.Length > 22000)
                throw new IOException("The saved draft and validation feedback exceed the bounded correction input.");
            if (HasTaskRequestAllowance(rootId))
            {
                var usage = (await ReadRequestUsageAsync(rootId, owner.Board, ct)).State;
                var now = _requestUsageClock.GetUtcNow();
                var denial = TaskRequestUsagePolicy.Denial(usage, now, owner.RunId);
                // Uses the newest grant's limit: with a limit of 10 and 8 attempts, 8 + 3 = 11 >
                // 10, so the Task is marked for review.
                if (denial is not null || usage.Attempts.Count + 3 > usage.Grants[^1].RequestLimit)
                {
                    MarkTaskValidationCorrectionReviewNeeded(rootId, owner,
                        $"Validation found a specific draft error. Automatic correction needs 3 remaining text requests (revise, recheck, final output). Review the request allowance before continuing.{(denial is null ? "" : $" {TaskRequestUsagePolicy.Message(denial)}")}");
                    return false;
                }
            }
            List<BusinessAutomationEdge> edges;
            // The edges are copied under _lock; every later lookup uses this copy.
            lock (_lock) edges = GetBusinessAutomationEdgesLocked()
                .Where(IsBusinessAutomationFlowEdge).ToList();
            var oldEdge = edges.Where(edge => edge.SourceNodeId == sourceNode.Id.ToString("D") &&
                edge.TargetNodeId == failedNode.Id.ToString("D")).Take(2).ToArray();
            var oldDraftEdge = edges.Where(edge => edge.SourceNodeId == check[0].Id.ToString("D") &&
                edge.TargetNodeId == outputNode.Id.ToString("D")).Take(2).ToArray();
            // The old source-to-check edge must be unique. The correction adds three production
            // edges plus one output link, so 94 existing edges would already exceed 96.
            if (oldEdge.Length != 1 || edges.Count + 3 > 96)
                throw new IOException("The Task correction cannot fit its saved dependency graph.");
            // Having no old output link is allowed; the new link then falls back to the "input"
            // pin.
            if (oldDraftEdge.Length > 1) throw new IOException("The original draft has ambiguous final connections.");
            if (OutputRevisionGraphStamp(rootId) != stamp)
                throw new OperationCanceledException(ct);
            // The code relies on added[0] being the revise node and added[1] the recheck.
            var added = CreateTextValidationCorrectionNodes(rootId,
                task.Request, failedNode, outputNode, default, default);
            reviseId = added[0].Id;
            recheckId = added[1].Id;
            // If the nodes cannot be added under board ownership, the run is no longer owned and
            // the method cancels.
            if (!TryExecuteBoardOwnerMutation(owner.Board, () => _allNodes.AddRange(added)))
                throw new OperationCanceledException(ct);
            AddProductionBusinessAutomationEdge(sourceNode.Id, reviseId);
            AddProductionBusinessAutomationEdge(failedNode.Id, reviseId);
            AddProductionBusinessAutomationEdge(reviseId, recheckId);
            // The output's link from the failed check moves to the recheck and keeps the output's
            // pin; an output has no "input" pin for a new link.
            if (CreateBusinessAutomationEdge(recheckId, "result", outputNode.Id, oldDraftEdge.FirstOrDefault()?.TargetPinId ?? "input", out var linkError) is null)
                throw new IOException(linkError);
            // The old link is deleted only after the new one exists, so a failed link creation
            // leaves the original connection in place.
            if (oldDraftEdge.Length == 1 && !DeleteBusinessAutomationEdge(oldDraftEdge[0].Id, out _, out var deleteError))
                throw new IOException(deleteError);
            // Projects the new dependencies from the pre-change snapshot, keyed by "D"-formatted
            // ids with ordinal comparison; anything Order throws goes to the review path.
            var graph = task.Steps.ToDictionary(step => step.Id.ToString("D"),
                step => step.After.Select(id => id.ToString("D")).ToHashSet(StringComparer.Ordinal));
            graph.Add(reviseId.ToString("D"), new HashSet<string>(StringComparer.Ordinal)
                { sourceNode.Id.ToString("D"), failedNode.Id.ToString("D") });
            graph.Add(recheckId.ToString("D"),
                new HashSet<string>(StringComparer.Ordinal) { reviseId.ToString("D") });
            // The output stops depending on both the failed check and the draft and depends on the
            // recheck instead.
            graph[outputNode.Id.ToString("D")].Remove(failedNode.Id.ToString("D"));
            graph[outputNode.Id.ToString("D")].Remove(sourceNode.Id.ToString("D"));
            graph[outputNode.Id.ToString("D")].Add(recheckId.ToString("D"));
            CanvasTaskDependencies.Order(graph);
            // Hashes of the instruction, draft and findings record the exact inputs the correction
            // was built from.
            var state = new TaskValidationCorrectionState(rootId, sourceNode.Id, failedNode.Id,
                outputNode.Id, reviseId, recheckId,
                CanvasImageBatchPolicy.Hash(ResolveBusinessAutomationInstruction(root)),
                CanvasImageBatchPolicy.Hash(draft), CanvasImageBatchPolicy.Hash(findings),
                "requested", 1);
            await SaveTaskValidationCorrectionAsync(state, null, owner, ct);
            if (!TryExecuteBoardOwnerMutation(owner.Board, () =>
                NotifyStateChanged()))
                throw new OperationCanceledException(ct);
            // The re-read Task must have exactly two more steps. The output's dependencies must
            // equal the old ones minus the check plus the recheck, and the draft and findings must
            // still hash as saved.
            var revised = GetCanvasTaskPanelSnapshot(rootId) ??
                throw new IOException("The corrected Task graph disappeared.");
            if (revised.Steps.Count != task.Steps.Count + 2 || revised.Steps.Single(step =>
                    step.Id == output[0].Id).After.ToHashSet() is var expectedFinal &&
                    !expectedFinal.SetEquals(output[0].After.Where(id => id != check[0].Id)
                        .Append(recheckId)) ||
                CanvasImageBatchPolicy.Hash(GetNodeClone(sourceNode.Id)?.Metadata
                    .GetValueOrDefault("AutomationLastOutput") ?? "") != state.SourceHash ||
                CanvasImageBatchPolicy.Hash(GetNodeClone(failedNode.Id)?.Metadata
                    .GetValueOrDefault("AutomationLastOutput") ?? "") != state.FeedbackHash)
                throw new IOException("The corrected Task graph or original results changed. Review before continuing.");
            // The metadata holds the "requested" revision-1 state, while the saved record moves to
            // "applied" with revision 2.
            var metadata = JsonSerializer.Serialize(state, ProductionSpacePolicy.Json);
            await SaveTaskValidationCorrectionAsync(state with { Status = "applied", Revision = 2 },
                metadata, owner, ct);
            if (!TryExecuteBoardOwnerMutation(owner.Board, () =>
                NotifyStateChanged()))
                throw new OperationCanceledException(ct);
            await CheckpointProductionSpaceAsync(ct);
            await LogToConsole("[CanvasTask] Added one text correction and one recheck after a concrete validation failure; original draft and failure were kept.");
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes through without a review mark.
            throw;
        }
        catch (Exception ex)
        {
            // The message is clipped to 300 characters for the log and to 250 for the review note.
            await LogToConsole($"[CanvasTask] Validation correction needs review: {ProductionSpacePolicy.Clip(ex.Message, 300)}");
            MarkTaskValidationCorrectionReviewNeeded(rootId, owner,
                $"Validation found a draft error, but the one automatic text correction could not be safely prepared. Original work was kept. Review this Task before retrying: {ProductionSpacePolicy.Clip(ex.Message, 250)}");
            return false;
        }
    }
}
