/*
 * Persists three kinds of task state, each guarded against stale or concurrent edits.
 * SaveReviewedCodeCorrectionAsync checks that the stored correction still equals the caller's
 * previous value in both node metadata and a task checkpoint. It then writes the correction JSON
 * to a per-task folder through the bridge, reads it back, applies it to the board and checkpoints.
 * SaveTaskBusinessProgramAsync uses an expected revision as an optimistic lock before storing
 * program JSON in node metadata. ReleaseTaskBusinessProgramBlockReservationAsync runs under a
 * runtime gate and moves a block's reserved request count into the run's used count.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZalvoTo.Core;
using ZalvoTo.Core.Models;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services
{
    public partial class MindMapStateService : ZalvoTo.Core.Interfaces.IMindMapService
    {
        private async Task SaveReviewedCodeCorrectionAsync(MindMapStateService.CodeCorrection state, string previous, CancellationToken ct)
        {
            MindMapStateService.CodeCorrectionSave correction = new MindMapStateService.CodeCorrectionSave();
            correction.service = this;
            correction.state = state;
            correction.ct = ct;
            correction.previous = previous;
            MindMapStateService.CanvasTaskRunOwner owner = _canvasTaskRunOwner.Value;
            // A missing run owner fails before any workspace access or comparison.
            if (owner == null) throw new IOException("No correction run owner.");
            EnsureCanvasTaskRunCurrent(ct);
            await RequireTaskFilesWorkspaceAsync(state.Root, ct, state.Project);
            NodeModel node = GetNodeClone(state.Root);
            // If the node is gone, the lookup yields null, so this counts as a change whenever
            // previous is non-null.
            bool changed = node?.Metadata.GetValueOrDefault(CodeCorrectionKey) != previous;
            if (!changed)
                changed = await ReadTaskCheckpointAsync(state.Root, state.Project, CodeCorrectionFile, ct) != previous;
            if (changed)
                throw new IOException("The saved correction changed. No new request was sent.");
            correction.json = JsonSerializer.Serialize(state, ProductionSpacePolicy.Json);
            string taskFolder = state.Project.TrimEnd('/', '\\') + string.Format("/.vellelin/tasks/{0:N}", state.Root);
            // The checks short-circuit in order: folder creation, write, then a read-back compared
            // with the serialized text. Any failure stops the remaining steps and leads to the
            // IOException.
            bool failed = !await _bridgeService.CreateDirectoryAsync(taskFolder, ct)
                || !await _bridgeService.WriteFileAsync(taskFolder + "/reviewed-code-correction.json", correction.json, ct)
                || await _bridgeService.ReadFileAsync(taskFolder + "/reviewed-code-correction.json", ct) != correction.json;
            if (failed)
                throw new IOException("Could not save the reviewed correction.");
            // The file is already written at this point, so a rejected board mutation surfaces as
            // cancellation rather than as a save failure.
            if (!TryExecuteBoardOwnerMutation(owner.Board, correction.PutOnTaskRoot))
                throw new OperationCanceledException(ct);
            // Checkpoints run only after both the file and the board mutation have succeeded.
            await CheckpointProductionSpaceAsync(ct);
            await CheckpointIndependentExecutionAsync(ct);
        }

        private async Task SaveTaskBusinessProgramAsync(TaskBusinessProgram program, int expectedRevision, MindMapStateService.BoardMutationOwner board, string description, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            if (!IsBoardMutationOwnerCurrent(board))
                throw new InvalidOperationException("The active Canvas changed. Reopen the Task before editing its business program.");
            Dictionary<string, string> metadata = (GetNodeClone(program.RootId) ?? throw new InvalidOperationException("The Task no longer exists.")).Metadata;
            string storedJson = metadata == null ? null : metadata.GetValueOrDefault("TaskBusinessProgramV1");
            // A revision of 0 means the caller expects no program to exist yet, so any stored,
            // non-blank JSON is a conflict.
            if (expectedRevision == 0)
            {
                if (!string.IsNullOrWhiteSpace(storedJson))
                    throw new InvalidOperationException("A business program was created by another edit. Reload it before continuing.");
            }
            else
            {
                // When a nonzero revision is expected but nothing is stored, this is also treated
                // as a conflict, not as a first save.
                TaskBusinessProgram stored = string.IsNullOrWhiteSpace(storedJson) ? null : TaskBusinessProgramPolicy.Read(storedJson, program.RootId);
                bool conflict;
                if (stored != null)
                {
                    conflict = stored.Revision != expectedRevision;
                }
                else
                    conflict = true;
                if (conflict)
                    throw new InvalidOperationException("The business program changed. Reload the latest version before editing.");
            }
            string json = TaskBusinessProgramPolicy.Serialize(program);
            // A false result from the metadata update is reported as an IOException.
            if (!UpdateNodeMetadata(program.RootId, "TaskBusinessProgramV1", json, description))
                throw new IOException("The business program did not change.");
            ct.ThrowIfCancellationRequested();
            await Task.CompletedTask;
        }

        private async Task ReleaseTaskBusinessProgramBlockReservationAsync(Guid programRootId, Guid runId, Guid blockId, int reserved, Guid childTaskRootId, CancellationToken ct)
        {
            MindMapStateService.RunBlockMatch match = new MindMapStateService.RunBlockMatch();
            match.runId = runId;
            match.blockId = blockId;
            // Used defaults to the full reservation and is lowered to the attempts actually
            // recorded; for example, reserved 5 with 3 attempts gives 3. If the usage lookup
            // throws, the code falls back to the full reservation.
            int used = reserved;
            if (childTaskRootId != Guid.Empty)
            {
                try
                {
                    TaskRequestUsageState usage = GetTaskRequestUsage(childTaskRootId);
                    used = Math.Min(reserved, usage == null ? reserved : usage.Attempts.Count);
                }
                catch
                {
                    used = reserved;
                }
            }
            // The gate serializes the read-modify-write of the runtime so that concurrent releases
            // do not overwrite each other's counts.
            await _taskBusinessProgramRuntimeGate.WaitAsync(ct);
            try
            {
                TaskBusinessProgram program = GetTaskBusinessProgram(programRootId);
                if (program == null)
                    return;
                TaskBusinessProgramRuntime rt = ReadOrCreateTaskBusinessProgramRuntime(program);
                // SingleOrDefault throws if the runtime holds more than one matching run or block.
                TaskBusinessProgramRun run = rt.Runs.SingleOrDefault(match.IsRun);
                TaskBusinessProgramRunBlockState blockState = run?.Blocks.SingleOrDefault(match.IsBlock);
                if (run == null || blockState == null)
                    return;
                int reservation = blockState.RequestReservation;
                // For example, RequestsReserved 8 with a block reservation of 5 gives 3. With
                // RequestsUsed 10, used 3 and MaxRequests 12, the result is min(12, 10 + min(5,
                // 3)) = 12.
                run.RequestsReserved = Math.Max(0, run.RequestsReserved - reservation);
                run.RequestsUsed = Math.Min(run.MaxRequests, run.RequestsUsed + Math.Min(reservation, Math.Max(0, used)));
                // Zeroing the block's reservation makes a repeated release add nothing, because
                // min(0, used) is 0.
                blockState.RequestReservation = 0;
                run.UpdatedAt = DateTimeOffset.UtcNow;
                MindMapStateService.TouchTaskBusinessProgramRuntime(rt, program);
                await SaveTaskBusinessProgramRuntimeAsync(program, rt, ct);
            }
            finally
            {
                // The release is in finally, so the gate is freed even when saving throws.
                _taskBusinessProgramRuntimeGate.Release();
            }
        }
    }
}
