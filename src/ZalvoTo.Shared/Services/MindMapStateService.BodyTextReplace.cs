/*
 * Guards a saved, scoped body-text edit of a task site and other long-running Task steps by
 * re-reading live state before acting. ReplaceExactBodyTextAsync and VerifyTaskInputsAsync compare
 * recorded scope, stamps, writer ids and file hashes against the current node, workspace and
 * files. They throw on any mismatch and repeat the ownership and scope check after their awaits.
 * EnsureProductionImageBatchAndSaveAsync waits for the canvas to go idle, saves and drains queued
 * board saves, then reloads the stored board to confirm the batch revision persisted.
 * ChooseProgramRunPathAsync records a decision occurrence, completes the block and advances the
 * run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services
{
    public partial class MindMapStateService : IMindMapService
    {
        /// <summary>
        /// Checks an exact scoped body-text replacement against the approved
        /// workflow, the observed site and any unconfirmed local command.
        /// Returns whether the site already holds the written files.
        /// </summary>
        private async Task<bool> ReplaceExactBodyTextAsync(TaskSiteTextChange c,
            BoardMutationOwner board, string folder, CancellationToken ct)
        {
            TaskSiteText.Validate(c);
            var root = GetNodeClone(c.RootId);
            // The pending marker holds the owning change id in hyphenated "D" form. A missing or
            // empty value means no owner, and a matching id lets this same edit resume.
            if (root?.Metadata.GetValueOrDefault("TaskSiteTextPendingV1")
                    is { Length: > 0 } owner && owner != c.Id.ToString("D"))
            {
                throw new IOException("Another edit owns this site's pending state.");
            }
            // Ownership and scope are checked before any await, so a stale approval fails before
            // the workspace or files are touched.
            if (!IsBoardMutationOwnerCurrent(board) ||
                SiteTextScope(c.RootId) != c.ScopeHash)
            {
                throw new InvalidOperationException(
                    "The approved workflow changed. This saved edit cannot continue.");
            }
            await RequireLaunchWorkspaceAsync(
                c.RootId, board, ProjectLaunchPolicy.WorkspaceToken(folder), ct);
            // The writer must match, and the affected ids are compared as sets, so the order and
            // duplicates in c.Affected do not matter.
            var (liveWriterId, liveItems) = SiteTextAffected(c.RootId);
            if (liveWriterId != c.WriterId || !liveItems.Select(s => s.Id)
                    .ToHashSet().SetEquals(c.Affected))
                throw new InvalidOperationException("The affected work changed.");
            var before = await VerifyTaskFileAsync(c.Before, folder, ct);
            var after = await VerifyTaskFileAsync(c.After, folder, ct);
            // The throwing decoder makes a page that is not valid UTF-8 fail here instead of being
            // turned into replacement characters. Encoding.UTF8.GetBytes then re-encodes without a
            // byte-order mark.
            var expected = new UTF8Encoding(false, true)
                .GetString(before);
            var replacement = Encoding.UTF8.GetBytes(
                TaskSiteText.Replace(expected, c.Block, c.ProposedText));
            // Byte-for-byte check: the reviewed page must equal the before text with only c.Block
            // swapped for the proposed text.
            if (!after.AsSpan().SequenceEqual(replacement))
                throw new IOException(
                    "The reviewed page version is not the exact scoped text replacement.");
            foreach (var preserved in c.Preserved)
                await VerifyTaskFileAsync(preserved, folder, ct);
            var current = await ScanLaunchSiteAsync(
                c.RootId, c.WriterId, folder, ct);
            // A write that completed leaves every file as recorded except the page, which then holds
            // the approved version, so the observed site may match either snapshot.
            var entry = TaskProducedFiles.SiteFolder(c.RootId) + "/index.html";
            // Copies the recorded site list, changing only the index.html entry to the approved
            // hash and size. For example, with index.html and style.css recorded, only index.html
            // changes and style.css is kept as it was.
            var afterWrite = c.SiteBefore.Select(f => f.Path == entry ? f with { Sha256 = c.After.Sha256, Bytes = c.After.Bytes } : f).ToArray();
            // The site is accepted only if it matches the state before the write or after it. Any
            // third state means something else edited the site.
            if (!SameSiteFiles(c.SiteBefore, current) &&
                !SameSiteFiles(afterWrite, current))
                throw new IOException(
                    "The site changed outside this edit. No file was overwritten.");
            var operation = await ReadTaskCheckpointAsync(
                c.RootId, folder, "site-operation.json", ct);
            if (operation is not null)
            {
                using var document = JsonDocument.Parse(operation);
                // A checkpoint with busy set blocks the edit. A checkpoint without a busy property
                // makes GetProperty throw.
                if (document.RootElement.GetProperty("busy").GetBoolean())
                    throw new IOException(
                        "A previous local command is unconfirmed. Check/stop that command before continuing.");
            }
            // Repeated because the board or scope may have changed during the awaited file and
            // checkpoint reads above.
            if (!IsBoardMutationOwnerCurrent(board) ||
                SiteTextScope(c.RootId) != c.ScopeHash)
            {
                throw new InvalidOperationException("The original work changed.");
            }
            // True means the write already landed and the site matches the approved page. False
            // means the site still matches the recorded state before the write.
            return SameSiteFiles(afterWrite, current);
        }

        /// <summary>
        /// Revalidates approval, the live AI connection, the base graph, the
        /// project workspace and the preserved files.
        /// </summary>
        private async Task VerifyTaskInputsAsync(
            SiteTextSource source, CancellationToken ct)
        {
            // Any non-empty pending marker blocks a new proposal, whoever owns it.
            // ReplaceExactBodyTextAsync, by contrast, lets its own owner continue.
            if ((GetNodeClone(source.Root)?.Metadata.GetValueOrDefault(
                    "TaskSiteTextPendingV1") is { Length: > 0 }))
                throw new InvalidOperationException(
                    "Review the unfinished saved site edit first.");
            ct.ThrowIfCancellationRequested();
            // The AI provider is compared only here. The final check after the awaits re-tests
            // only the board owner and graph stamp.
            if (!IsBoardMutationOwnerCurrent(source.Board) ||
                OutputRevisionGraphStamp(source.Root) != source.Stamp ||
                CurrentAiSettings.Provider != source.Provider)
            {
                throw new InvalidOperationException(
                    "The Task or AI connection changed. Generate and review a new proposal.");
            }
            await RequireLaunchWorkspaceAsync(source.Root, source.Board,
                ProjectLaunchPolicy.WorkspaceToken(source.Folder), ct);
            await CheckRevisionSiteAsync(source.Root, source.Writer, source.Folder, ct);
            foreach (var preserved in source.Preserved)
                await VerifyTaskFileAsync(preserved, source.Folder, ct);
            if (!IsBoardMutationOwnerCurrent(source.Board) ||
                OutputRevisionGraphStamp(source.Root) != source.Stamp)
            {
                throw new InvalidOperationException("The reviewed work changed.");
            }
        }

        /// <summary>
        /// Gets the image batch checkpoint saved before remote image work starts, calling
        /// EnsureImageBatch between waits so a changed batch or a cancellation stops the sequence.
        /// </summary>
        private async Task EnsureProductionImageBatchAndSaveAsync(Guid rootId,
            CanvasImageBatch state, CancellationToken ct)
        {
            EnsureImageBatch(rootId, state, ct);
            var timer = Stopwatch.StartNew();
            // Polls every 125 ms while a drag is active or the last interaction falls inside the
            // idle grace window. After 20 seconds it gives up with an error.
            while (_isDragging || DateTime.UtcNow - _lastTransientInteractionUtc <
                AutoSaveIdleGraceWindow)
            {
                EnsureImageBatch(rootId, state, ct);
                if (timer.Elapsed > TimeSpan.FromSeconds(20))
                    throw new InvalidOperationException(
                        "The canvas stayed busy. Completed images are safe; finish moving or resizing, then continue this Task.");
                await Task.Delay(125, ct);
            }
            EnsureImageBatch(rootId, state, ct);
            // Image production needs a database service and a board that can be saved to a project
            // folder.
            if (!(_databaseService is not null && await CanPersistCurrentBoardAsync()))
                throw new InvalidOperationException(
                    "Save this canvas to a project folder before starting image production.");
            // Persist the current browser graph, then settle pending graph
            // saves already queued before the remote image work begins.
            await SaveBoardAsync();
            object queueLock = _boardPersistenceQueueLock;
            Task[] tails;
            // The queued save tails are copied under the lock and awaited outside it, so the lock
            // is not held across the wait.
            lock (queueLock) { tails = _boardPersistenceTails.Values.ToArray(); }
            // WaitAsync throws on cancellation or if the queued saves take longer than 20 seconds.
            await Task.WhenAll(tails)
                .WaitAsync(TimeSpan.FromSeconds(20), ct);
            EnsureImageBatch(rootId, state, ct);
            var id = CurrentBoardId ?? throw new InvalidOperationException(
                "The canvas save has not completed.");
            var board = await _databaseService.LoadBoardAsync(id);
            EnsureImageBatch(rootId, state, ct);
            var saved = board?.Nodes.FirstOrDefault(n => n.Id == rootId);
            // Confirms the stored node carries this batch revision. A missing node, a batch that
            // cannot be read or a different revision all stop production before any request is
            // sent.
            if (CanvasImageBatchPolicy.Read(saved)?.Revision != state.Revision)
                throw new InvalidOperationException(
                    "The production checkpoint could not be saved. No new image request was sent.");
            await CheckpointProductionSpaceAsync(ct);
        }

        /// <summary>
        /// Stores a human choice under the saved Program Run and advances the run.
        /// </summary>
        public async Task<TaskBusinessProgramRun> ChooseProgramRunPathAsync(
            Guid programRootId, Guid runId, Guid blockId, string choiceId,
            string note, CancellationToken ct = default)
        {
            var (program, run, workflow, block, state) =
                ReadProgramRunContext(programRootId, runId, blockId);
            // Only a decision block in the waiting-decision status accepts a choice.
            if (block.Kind != "decision" ||
                state.Status != "waiting-decision")
                throw new InvalidOperationException(
                    "This Program Run block is not waiting for a decision.");
            // A missing decision or an unknown choice id throws. SingleOrDefault also throws if
            // two choices share the id.
            var choice = block.Decision?.Choices.SingleOrDefault(c => c.Id == choiceId) ??
                throw new InvalidOperationException("Choose one of the frozen decision paths.");
            // The occurrence is recorded first, so its id exists when the block update below adds
            // it to OccurrenceIds.
            var occurrence = await RecordFrozenProgramRunDecisionOccurrenceAsync(
                program, workflow, block, run.Id, choice, note, ct);
            await UpdateProgramRunBlockAsync(programRootId, runId, blockId,
                s => {
                    s.Status = MediaGenerationStatusCompleted;
                    s.ChoiceId = choice.Id;
                    s.Result = choice.Label;
                    s.OccurrenceIds.Add(occurrence.Id);
                }, ct);
            // Returns the run as it stands after advancing past the completed decision.
            return await AdvanceTaskBusinessProgramRunAsync(programRootId, runId, ct);
        }
    }
}
