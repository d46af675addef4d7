/*
 * Applies a reviewed browser repair by inserting a revise step and a recheck step between a failed
 * task step and the output step that depended on it. It first confirms that the workspace, the
 * repair allowance and the saved browser evidence still match the reviewed report. It then checks
 * the new dependency map and pin types, backs up every evidence source file, and saves the repair
 * state as requested. Only after that does it change the board in one undo group, mark the state
 * applied and persist. ensureCurrent is called before any work and after each file read and backup
 * write.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel.DataAnnotations;
using System.Runtime.InteropServices;
using System.Xml.Schema;
using Markdig;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Core.Services;

namespace ZalvoTo.Shared.Services
{
    public partial class MindMapStateService : IMindMapService
    {
        private async Task<bool> ApplyTaskBrowserRepairAsync(
            TaskBrowserRepairPreview request,
            BrowserRepairConsent context,
            Action ensureCurrent,
            CancellationToken token)
        {
            ensureCurrent();
            // Item1 is the failed step, whose instruction becomes the recheck instruction. Item3
            // is the output step that depends on it, and it also anchors the new nodes. Item2 is
            // only recorded in the state, together with a hash of its result.
            var candidate = BrowserRepairCandidate(request.RootId, context.Report.Id);
            await RequireTaskFilesWorkspaceAsync(request.RootId, token, context.Project);
            await RequireBrowserRepairAllowanceAsync(request.RootId, context.Board, token);
            var evidence = await ReadVerifiedBrowserEvidenceAsync(request.RootId, request.FailedStepId, context.Report.Id,
                request.Directory, token, true, false);
            // A mismatch means the findings differ from what the user consented to, so the repair
            // stops before anything is written.
            if (evidence.Saved.ReportHash != context.Report.ReportHash)
                throw new IOException("Browser findings changed after review.");
            const string BinaryCorrection = "Fix only the concrete failure in the verified browser observations supplied by the host. Keep the original goal, correct behavior, test files and acceptance criteria. Work only in the approved local app directory. Do not publish, use external accounts or network, remove tests, or change expected values to match broken behavior. The selected source snapshots are backed up by the host. Make the smallest actual local correction, then report changed files and remaining checks. A fresh browser check of the unchanged action list is mandatory afterward; do not report browser success yourself.";
            var plan = new BusinessAutomationGraphPlan(
                new List<BusinessAutomationGraphNodePlan>
                {
                    new("revise", "Repair the observed browser failure", BinaryCorrection, null, null, null),
                    new("validate", "Recheck after the browser repair", candidate.Item1.Instruction, null, null, null),
                }, new List<BusinessAutomationGraphEdgePlan>(), null);
            CanvasTaskPanelSnapshot snapshot; IReadOnlyList<NodeModel> children; NodeModel anchor;
            snapshot = GetCanvasTaskPanelSnapshot(request.RootId);
            children = GetCanvasTaskGeneratedChildNodes(request.RootId);
            anchor = GetNodeClone(candidate.Item3.Id);
            // New nodes share the output step's X and sit 140 below the lowest generated child's
            // bottom edge. For example, children at Y 100 with height 80 and Y 300 with height 60
            // give max 360, so Y is 500. added[0] is revise and added[1] is validate, following
            // plan order.
            var added = CreateBusinessAutomationGraphPlanNodes(plan, snapshot.Request, snapshot.Request,
                NumberOrZero(anchor.PositionX), children.Max(n => NumberOrZero(n.PositionY) + n.Height) + 140d,
                DateTime.UtcNow, request.RootId).Item1;
            added[0].Metadata["TaskBrowserRepairStepV1"] = "revise";
            added[1].Metadata["TaskBrowserRepairStepV1"] = "validate";
            // The output step stops waiting on the failed step and waits on the recheck instead.
            // For example, After [A, F] becomes [A, R].
            var outputAfter = candidate.Item3.After.Where(id => id != candidate.Item1.Id)
                .Append(added[1].Id).ToArray();
            // The hashes fingerprint the root instruction, the failed step's result and
            // instruction, the revise instruction and the Item2 result, so later code can compare
            // against them.
            var state = new TaskBrowserRepairState(1, request.RootId, Guid.NewGuid(), candidate.Item1.Id,
                candidate.Item2.Id, candidate.Item3.Id, added[0].Id, added[1].Id, context.Project,
                request.Directory, CanvasImageBatchPolicy.Hash(ResolveBusinessAutomationInstruction(GetNodeClone(request.RootId))),
                context.Report, evidence.Result.Files, request.Entry, request.Actions,
                CanvasImageBatchPolicy.Hash(candidate.Item1.Result),
                CanvasImageBatchPolicy.Hash(candidate.Item1.Instruction),
                CanvasImageBatchPolicy.Hash(ResolveBusinessAutomationInstruction(added[0])),
                CanvasImageBatchPolicy.Hash(candidate.Item2.Result), outputAfter, "requested");
            // Keys and members use the "D" GUID format with ordinal comparison, so they must match
            // exactly.
            var dependencies = snapshot.Steps
                .ToDictionary(s => s.Id.ToString("D"), s => s.After.Select(id => id.ToString("D")).ToHashSet(StringComparer.Ordinal));
            dependencies.Add(state.ReviseId.ToString("D"), new HashSet<string> { state.FailedId.ToString("D") });
            dependencies.Add(state.RecheckId.ToString("D"), new HashSet<string> { state.ReviseId.ToString("D") });
            dependencies[state.OutputId.ToString("D")] = outputAfter.Select(id => id.ToString("D")).ToHashSet(StringComparer.Ordinal);
            // The proposed graph goes through the dependency ordering before anything is written,
            // and its result is not kept.
            CanvasTaskDependencies.Order(dependencies);
            // Single throws unless exactly one edge links the failed step to the output step, and
            // this happens before any backup or board change.
            var replaced = GetBusinessAutomationEdgesForRepair().Single(e =>
                e.SourceNodeId == state.FailedId.ToString("D") && e.TargetNodeId == state.OutputId.ToString("D"));
            foreach (var (source, target) in new[]
            {
                (state.FailedId, state.ReviseId), (state.ReviseId, state.RecheckId), (state.RecheckId, state.OutputId),
            })
            {
                // The new nodes are not on the board yet, so they are looked up in added first,
                // and existing nodes are cloned.
                var from = GetBusinessAutomationPin(added.FirstOrDefault(n => n.Id == source) ?? GetNodeClone(source),
                    "result", "AutomationOutputPins");
                var to = GetBusinessAutomationPin(added.FirstOrDefault(n => n.Id == target) ?? GetNodeClone(target),
                    "input", "AutomationInputPins");
                if (from is null || to is null || !BusinessAutomationPinTypesCompatible(from.Type, to.Type))
                    throw new IOException("Repair result pins cannot be connected.");
            }
            for (var index = 0; index < state.Files.Length; index++)
            {
                var file = state.Files[index];
                var bytes = await _bridgeService.ReadFileBytesAsync(request.Directory + "/" + file.Path, token);
                ensureCurrent();
                // Each source must still match the evidence in both byte count and hash. Otherwise
                // the backup would not be the reviewed snapshot.
                if (bytes is null || bytes.Length != file.Bytes || CanvasImageBatchPolicy.Hash(bytes) != file.Sha256)
                    throw new IOException("Source changed before backup: " + file.Path);
                await WriteNewTaskBytesAsync(request.RootId, context.Project, TaskBrowserRepair.BackupPath(state, index), bytes, token);
                ensureCurrent();
            }
            // The state is saved as requested before the board changes, so the backups are
            // recorded even if the mutation fails.
            await SaveBrowserRepairStateAsync(state, null, context.Board, token);
            // Nodes, the three new edges and removal of the old edge share one undo group. A false
            // return is reported as cancellation.
            if (!TryExecuteBoardOwnerMutation(context.Board, () =>
            {
                using var undoGroup = _undoRedo.BeginGroup("Add reviewed browser repair");
                AddNodesSyncWithUndo(added, "Add reviewed browser repair");
                foreach (var (source, target) in new[]
                {
                    (state.FailedId, state.ReviseId), (state.ReviseId, state.RecheckId), (state.RecheckId, state.OutputId)
                }) if (CreateBusinessAutomationEdge(source, "result", target, "input", out var error) is null)
                    throw new IOException("Repair connection failed: " + error);
                // The direct failed-to-output edge is deleted only after the replacement path
                // exists.
                if (!DeleteBusinessAutomationEdge(replaced.Id, out _, out var deleteError))
                    throw new IOException("Could not replace the output dependency: " + deleteError);
            })) throw new OperationCanceledException(token);
            // The second argument serializes the state as it was before this update, still marked
            // requested.
            await SaveBrowserRepairStateAsync(state with { Status = "applied" },
                JsonSerializer.Serialize(state, ProductionSpacePolicy.Json), context.Board, token);
            // The repaired graph is checked on the board before it is checkpointed and persisted.
            RequireTaskBrowserRepairGraph(request.RootId);
            await CheckpointProductionSpaceAsync(token);
            await PersistProductionBoardOnSettleAsync(request.RootId, context.Board);
            return true;
        }
    }
}
