/*
 * Starts independent text Tasks and stops business program Runs that live Canvas Task workers
 * belong to. Starting one checks the goal, the references, the workspace, the provider and any
 * reviewed production, schedule or memory against live state. It makes sure the board has been
 * saved, writes a root Task node and journals a session record. It then either registers a
 * one-time schedule or launches the planning run in the background. A board mutation owner is
 * captured before and after each await, and the start is abandoned when the Canvas moves on in a
 * way that is not accepted. Stopping first gathers the unfinished program Runs behind the live
 * workers, then stops each one after checking its board again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Numerics.Tensors;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;
using Node = ZalvoTo.Core.Models.NodeModel;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    /// <summary>
    /// Returns the id of the new root Task node. Any failed check throws InvalidOperationException,
    /// IOException or OperationCanceledException, and the checks that run before the root node is
    /// added leave nothing behind.
    /// </summary>
    private async Task<Guid> StartIndependentTextTaskAsync(
        string goal,
        IEnumerable<Guid>? references,
        IndependentProductionScope? production,
        TaskAiRunModels? reviewedModels,
        TaskProjectMemorySnapshot? reviewedMemory,
        ScheduledTaskSeed? scheduled,
        CancellationToken ct)
    {
        EnsureDesktopTaskAdmission();
        // A seed for scheduled work and a production scope cannot be used together, because
        // scheduled work only handles supplied text.
        if (scheduled is not null && production is not null)
            throw new InvalidOperationException(
                "Scheduled work is supplied-text only.");
        // When this service instance is flagged as an independent text runner, it refuses to host
        // another independent Task inside itself.
        if (_independentTextRunner)
            throw new InvalidOperationException(
                "A Task cannot create another independent host.");
        // Trimming before the length check means a goal made only of spaces becomes length 0 and
        // is rejected, e.g. "   " gives 0 < 1.
        goal = goal.Trim();
        if (production is null && CanvasImageBatchPolicy.IsRequest(goal))
            throw new InvalidOperationException(
                "Use regular Task for media generation. Independent mode currently handles supplied text only.");
        var length = goal.Length;
        if (length is < 1 or > 12000)
            throw new InvalidOperationException(
                "Enter a Task goal of at most 12,000 characters.");
        if (_bridgeService is null)
            throw new InvalidOperationException(
                "Connect the local project before starting independent work.");
        if (CurrentAiSettings.Provider != AiProvider.OpenAiCodex)
            throw new InvalidOperationException(
                "Independent text work currently uses Codex only. No paid provider was selected.");
        // Only starts that are not scheduled are limited here. A session counts as active while it
        // has live canvas Tasks or while its Completion has not finished, so two such sessions
        // block a third.
        if (scheduled is null && IndependentTasks.Count(s =>
            s.Runtime.ActiveCanvasTasks.Count > 0 ||
            !s.Completion.IsCompleted) >= 2)
            throw new InvalidOperationException(
                "Two independent Tasks are already active. Let one finish or stop it first.");
        // Keep the live set of independent Task records finite.
        if (IndependentTasks.Count >= TaskFinalHandoffMaxInputs)
        {
            // This cap counts every session in IndependentTasks, finished ones too, since nothing
            // here removes completed records.
            throw new InvalidOperationException(
                "This app session already has 32 independent Task records open. Finish active work and reopen the app before opening more; saved records are retained.");
        }
        // Captured before any save, so the check after the save can tell an accepted first save
        // from some other change to the Canvas.
        var reviewedSource = CaptureBoardMutationOwner();
        var models = reviewedModels ??
            TaskAiRouting.Snapshot(CurrentAiSettings);

        // A new independent execution must not be created from a purely
        // local first document. Publish one authored snapshot first.
        if (_databaseService is not null && CurrentBoardId is null)
        {
            await SaveBoardAsync(null, null, false, false);

            // The pending save tasks are copied while the lock is held and awaited after it is
            // released, so the wait does not hold the queue lock. WaitAsync ends the wait after 20
            // seconds or when ct is cancelled.
            Task[] saves;
            lock (_boardPersistenceQueueLock)
            {
                saves = _boardPersistenceTails.Values.ToArray();
            }
            await Task.WhenAll(saves).WaitAsync(TimeSpan.FromSeconds(20), ct);
            if (CurrentBoardId is null || SyncStatus == "Save Failed")
                throw new IOException(
                    "Save this board successfully before starting independent work.");
        }
        var reviewedVisibleSource = CaptureBoardMutationOwner();
        // The only change to the owner that is accepted is the first save itself. Before it, no
        // board and no load target existed and the owner was settled. After it, the owner is
        // settled, its load target equals the new board id, and its epoch is exactly one higher,
        // e.g. 4 becomes 5.
        var sourceAdvanced =
            reviewedSource.BoardId is null &&
            reviewedSource.LoadTargetId is null &&
            reviewedSource.IsSettled &&
            reviewedVisibleSource.IsSettled &&
            reviewedVisibleSource.BoardId is not null &&
            reviewedVisibleSource.LoadTargetId ==
                reviewedVisibleSource.BoardId &&
            reviewedVisibleSource.Epoch == reviewedSource.Epoch + 1;
        // This strict check applies only to production and scheduled starts. A plain text start
        // still faces the owner checks made later, before the root node is added.
        if ((production is not null || scheduled is not null) &&
            reviewedVisibleSource != reviewedSource &&
            !sourceAdvanced)
            throw new OperationCanceledException(
                "The reviewed source canvas changed while it was being saved. Nothing was started.",
                ct);
        // Empty ids and duplicates are dropped before the cap of 12, so 13 selections that include
        // one duplicate still pass.
        var ids = (references ?? [])
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToArray();
        if (ids.Length > 12)
            throw new InvalidOperationException("Use at most 12 text references.");
        var sourceNodes = new List<Node>();
        foreach (var id in ids)
        {
            var source = GetNodeClone(id) ??
                throw new InvalidOperationException("A selected reference no longer exists.");
            // The type test ignores case, and a reference with no content type is rejected.
            var typeName = source.ContentType?.ToLowerInvariant();
            if (typeName is not ("note" or "memo" or "code" or "text" or "markdown"))
                throw new InvalidOperationException(
                    "Independent text mode accepts text references only. Use regular Task for images, video or file production.");
            // Each reference is copied as a plain note with AI turned off. A missing prompt
            // becomes "Reference" and a missing response becomes empty text.
            sourceNodes.Add(new Node
            {
                Id = source.Id,
                ContentType = "note",
                Prompt = source.Prompt ?? "Reference",
                Response = source.Response ?? "",
                IsAiEnabled = false
            });
        }
        // The limit of 30,000 characters counts the prompt and the response of the normalized
        // copies together.
        if (sourceNodes.Sum(n => (n.Prompt?.Length ?? 0) + (n.Response?.Length ?? 0)) > 30000)
            throw new InvalidOperationException(
                "The selected text references exceed 30,000 characters. Select a smaller set.");

        var workspaceInfo = await _bridgeService.GetWorkspaceAsync(ct);
        var workspace = workspaceInfo?.RootPath;
        if (string.IsNullOrWhiteSpace(workspace))
            throw new InvalidOperationException("Open a local project folder first.");
        ct.ThrowIfCancellationRequested();
        if (production is not null)
        {
            // The reference hash is taken over the normalized copies, not the original nodes, so a
            // reviewed hash has to have been made the same way to match.
            IndependentProductionPolicy.Validate(production);
            if (
                production.WorkspaceToken !=
                    ProjectLaunchPolicy.WorkspaceToken(workspaceInfo!.RootPath) ||
                production.ReferenceHash !=
                    IndependentProductionPolicy.ReferenceHash(sourceNodes))
            {
                throw new InvalidOperationException(
                    "The reviewed workspace or references changed before production started.");
            }
        }
        if (scheduled is not null)
        {
            ScheduledTaskPolicy.Validate(scheduled.State);
            if (scheduled.WorkspaceToken !=
                    ProjectLaunchPolicy.WorkspaceToken(workspace) ||
                scheduled.ReferenceHash !=
                    IndependentProductionPolicy.ReferenceHash(sourceNodes))
            {
                throw new InvalidOperationException(
                    "The scheduled project or selected text changed after review. Nothing was scheduled.");
            }
        }

        // When a reviewed memory snapshot was given, the fresh read must match its source hash and
        // its workspace token. The reviewed snapshot is then the one kept, and otherwise the fresh
        // read is kept.
        var memory = await ReadProjectMemorySeedAsync(workspace, ct);
        if (reviewedMemory is not null &&
            (memory.SourceHash != reviewedMemory.SourceHash ||
             memory.WorkspaceToken != reviewedMemory.WorkspaceToken))
        {
            throw new InvalidOperationException(
                "Project memory changed after the production review. Review the request again; no Task was started.");
        }
        var keptMemory = reviewedMemory ?? memory;
        // The owner is checked both before and after adding the node, because adding the node
        // awaits and the Canvas can change in between. An empty id also counts as a failure.
        if (!IsBoardMutationOwnerCurrent(reviewedVisibleSource))
            throw new OperationCanceledException("The source board changed before Task creation.", ct);
        var rootId = await AddBusinessAutomationNodeWithIdAsync("ai-task");
        if (rootId == Guid.Empty || !IsBoardMutationOwnerCurrent(reviewedVisibleSource))
        {
            throw new OperationCanceledException(
                "The source board changed during Task creation.", ct);
        }
        var executionId = Guid.NewGuid();
        var root = GetNodeClone(rootId)!;
        root.Prompt = MindMapStateService.BuildCanvasTaskRequestTitle(goal);
        root.Response = goal;
        root.IsLoading = false;
        root.Metadata["IndependentTaskExecutionV1"] = executionId.ToString("D");
        root.Metadata["CanvasTaskUserRequest"] = goal;
        root.Metadata["AutomationInstruction"] = goal;
        root.Metadata["AutomationRunState"] = "planning";
        root.Metadata["AutomationLastRunStatus"] = "planning";
        root.Metadata["AutomationLastRunStatusLabel"] = "Independent text Task";
        // A production start overrides the status label, and a scheduled start also overrides the
        // run state and status to "scheduled".
        if (production is not null)
        {
            root.Metadata["IndependentLocalProductionV1"] =
                IndependentProductionPolicy.Hash(production);
            root.Metadata["TaskIsolatedLaunchV1"] = "true";
            root.Metadata["AutomationLastRunStatusLabel"] =
                "Independent local production";
        }
        if (scheduled is not null)
        {
            root.Metadata["ScheduledIndependentTextV1"] =
                ScheduledTaskPolicy.GrantHash(scheduled.State.Grant);
            root.Metadata["AutomationRunState"] = "scheduled";
            root.Metadata["AutomationLastRunStatus"] =
                "scheduled";
            root.Metadata["AutomationLastRunStatusLabel"] =
                "Scheduled text · waiting for its time";
        }
        MindMapStateService.SeedIndependentProjectMemory(root, keptMemory);
        root.Metadata["IndependentTaskWorkspaceV1"] =
            ProjectLaunchPolicy.WorkspaceToken(workspace);
        // Without a current board id, the origin is stored as the all-empty Guid string.
        root.Metadata["IndependentTaskOriginBoardV1"] =
            CurrentBoardId?.ToString("D") ?? Guid.Empty.ToString("D");
        ReplaceNodeSnapshotWithoutUndo(root, true, true, true);
        // Seed only after the placeholder and reviewed brief are written, so
        // the Task context contains the same source without an undo record.
        var seed = root.Clone();
        // The execution marker is removed only from the seed copy. The root keeps it, and the
        // check after settling relies on it.
        seed.Metadata.Remove("IndependentTaskExecutionV1");

        // Version 3 marks scheduled records, 2 marks production records and 1 marks plain text
        // records. Nodes holds the reference copies followed by the seed as the last entry.
        var record = new IndependentTaskRecord
        {
            Version = scheduled is not null ? 3 : production is null ? 1 : 2,
            Production = production,
            Schedule = scheduled?.State,
            RootId = rootId,
            OriginBoardId = CurrentBoardId ?? Guid.Empty,
            ExecutionId = executionId,
            WorkspaceToken = ProjectLaunchPolicy.WorkspaceToken(workspace),
            Goal = goal,
            Models = models,
            CreatedAt = DateTimeOffset.UtcNow,
            ReferenceIds = ids.ToList(),
            Nodes = [.. sourceNodes, seed]
        };
        var session = MakeIndependentSession(record, workspace, null);
        // The session is added before its journal is written, and taken out again if writing
        // fails, so no session stays in memory without a journal.
        lock (_lock) _independentTasks.Add(rootId, session);
        try
        {
            await SaveIndependentJournalAsync(session, ct);
        }
        catch
        {
            lock (_lock) _independentTasks.Remove(rootId);
            throw;
        }
        try
        {
            // After the board settles, the root must still carry this execution id. A different
            // value means another run replaced the node.
            await PersistProductionBoardOnSettleAsync(rootId, reviewedVisibleSource);
            var currentRoot = GetNodeClone(rootId);
            if (!IsBoardMutationOwnerCurrent(reviewedVisibleSource) ||
                currentRoot?.Metadata.GetValueOrDefault(
                    "IndependentTaskExecutionV1") != executionId.ToString("D"))
            {
                throw new OperationCanceledException(
                    "The source Task changed before independent execution started.", ct);
            }
        }
        catch
        {
            // On a settle failure the session stays registered but is marked failed. Its journal
            // is written with CancellationToken.None so that a cancelled caller does not skip
            // recording the failure.
            const string settleFailure =
                "The source board changed before independent execution started. No AI request was sent. Start a new independent Task.";
            session.Notice = settleFailure;
            session.Runtime.SetCanvasTaskRootFailure(rootId, settleFailure);
            await SaveIndependentJournalAsync(session, CancellationToken.None);
            throw;
        }
        // When a database is used, launching needs a current board id, the "Saved" status, no
        // content changes and no ProductionSaveNotice on the root. Otherwise the session runtime
        // and the board root are both marked failed.
        if (_databaseService is not null &&
            (CurrentBoardId is not Guid startedBoardId ||
             SyncStatus != "Saved" ||
             HasContentChanges(startedBoardId) ||
             GetNodeClone(rootId)?.Metadata.ContainsKey("ProductionSaveNotice") == true))
        {
            const string failure =
                "The source board could not be saved before independent execution. No AI request was sent. Save the project and start a new independent Task.";
            session.Notice = failure;
            session.Runtime.SetCanvasTaskRootFailure(rootId, failure);
            SetCanvasTaskRootFailure(rootId, failure);
            await SaveIndependentJournalAsync(session, ct);
            throw new IOException(failure);
        }
        if (scheduled is not null)
        {
            try
            {
                // If registration fails, the session is blocked before the exception is passed on.
                // No Completion is assigned on the scheduled path.
                await RegisterScheduledSessionAsync(session, ct);
            }
            catch (Exception exc)
            {
                BlockScheduledSession(session, exc);
                throw;
            }
            session.Notice =
                "One-time text Task scheduled. No AI request has started. Keep the app and this project open.";
        }
        else
        {
            // The run uses CancellationToken.None, so it does not end when the caller's ct is
            // cancelled.
            session.Completion = RunIndependentOperationAsync(
                session,
                async () =>
                    {
                        await CreateProductionRecordsAsync(session, CancellationToken.None);
                        IndependentProductionScope? claim = null;
                        // The production claim is removed while the lock is held, and only when
                        // the claim stored for that workspace has the same grant id. This way only
                        // one run can use it, and otherwise the plan request gets a null claim.
                        lock (_lock)
                        {
                            if (production is not null &&
                                _independentProductionClaims.TryGetValue(
                                    production.WorkspaceToken,
                                    out var owner) &&
                                owner.GrantId == production.GrantId)
                            {
                                _independentProductionClaims.Remove(
                                    production.WorkspaceToken);
                                claim = production;
                            }
                        }
                        await RequestCanvasTaskPlanAsync(
                            seed,
                            sourceNodes,
                            models,
                            CancellationToken.None,
                            claim);
                    });
        }
        // Raised on both the scheduled path and the launch path, once the session exists.
        IndependentTasksChanged?.Invoke();
        return rootId;
    }

    /// <summary>
    /// Each worker's board must still be current before its metadata is read, and any mismatch
    /// throws instead of skipping the worker. This leaves Runs that were already stopped in place.
    /// </summary>
    private async Task StopIndependentBusinessWorkAsync(
        CancellationToken ct)
    {
        CanvasTaskRunOwner[] workers;
        lock (_lock)
        {
            // Workers are copied while the lock is held, so the checks and awaits that follow run
            // on a fixed set.
            workers = _canvasTaskRuns.Values.ToArray();
        }
        var programRuns = new Dictionary<(Guid ProgramRoot, Guid RunId), BoardMutationOwner>();
        foreach (var worker in workers)
        {
            ct.ThrowIfCancellationRequested();
            if (!IsBoardMutationOwnerCurrent(worker.Board))
            {
                throw new OperationCanceledException(
                    "The Canvas changed while stopping its business work.");
            }
            var node = GetNodeClone(worker.RootId) ??
                throw new InvalidOperationException(
                    "A live Task no longer has its original Canvas record.");
            // An ordinary Task can also execute a user-selected
            // production loop. That occurrence remains a business
            // Run and must stop even when the visible Task is an
            // ordinary office mission rather than a Program Run.
            if (!node.Metadata.TryGetValue(
                    "TaskBusinessProgramOccurrenceProgramRoot",
                    out var programText))
            {
                // Workers with no program occurrence metadata are ordinary Tasks with no business
                // Run to stop.
                continue;
            }
            if (!Guid.TryParse(programText, out var programRoot) ||
                !Guid.TryParse(
                    node.Metadata.GetValueOrDefault(
                        "TaskBusinessProgramOccurrenceId"),
                    out var occurrenceId))
            {
                throw new InvalidOperationException(
                    "The live business Task has an invalid saved owner.");
            }
            var runtime = GetTaskBusinessProgramRuntime(programRoot)
                ?? throw new InvalidOperationException(
                    "The live business Run record is missing.");
            // The occurrence must match both its id and this worker's root, which catches a Task
            // whose metadata points at another occurrence.
            var occurrence = runtime.Occurrences.SingleOrDefault(item =>
                item.Id == occurrenceId &&
                item.TaskRootId == worker.RootId)
                ?? throw new InvalidOperationException(
                    "The live Task differs from its recorded business occurrence.");
            // An occurrence that has no program Run id has nothing to stop.
            if (occurrence.ProgramRunId == Guid.Empty)
            {
                continue;
            }
            var program = runtime.Runs.SingleOrDefault(item =>
                item.Id == occurrence.ProgramRunId)
                ?? throw new InvalidOperationException(
                    "The live Task's business Run is missing.");
            if (!IsFinishedProgramRun(program.Status))
            {
                // TryAdd keeps a single entry per program root and Run, holding the board of the
                // first worker found, so a Run shared by several workers is stopped once.
                programRuns.TryAdd((programRoot, program.Id), worker.Board);
            }
        }
        foreach (var (run, board) in programRuns)
        {
            // The board is checked again before each stop, because earlier stop calls await and
            // the Canvas can change between them.
            if (!IsBoardMutationOwnerCurrent(board))
            {
                throw new OperationCanceledException(
                    "The Canvas changed before its business Run could stop.");
            }
            await StopTaskBusinessProgramRunAsync(
                run.ProgramRoot,
                run.RunId,
                "Business work stopped for desktop exit. Completed results were preserved.",
                ct);
        }
    }
}
