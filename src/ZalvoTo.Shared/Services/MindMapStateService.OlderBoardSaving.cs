using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Core.Utilities;
using ZalvoTo.Shared.Services.InformationFetching;
using ZalvoTo.Shared.Services.Kernel;
using ZalvoTo.Shared.Services.Layout;
using ZalvoTo.Shared.Services.Nodes;
using ZalvoTo.Shared.Services.Security;
using SharedWords = ZalvoTo.Shared.Services.CanvasTaskWords;
using SharedPanel = ZalvoTo.Shared.Services.CanvasTaskPanel;
using SharedPath = ZalvoTo.Shared.Services.CanvasTaskPath;
using SharedPersistence = ZalvoTo.Shared.Services.CanvasTaskPersistence;
using Microsoft.Extensions.Configuration;
using AiModelOptions = ZalvoTo.Shared.Services.AI.ModelOptions;
using AiModelReasoningEffort = ZalvoTo.Shared.Services.AI.ModelReasoningEffort;
using AiModelFrontend = ZalvoTo.Shared.Services.AI.ModelFrontend;
using MicrosoftJSRuntime = Microsoft.JSInterop.IJSRuntime;
using Microsoft.Extensions.DependencyInjection;





namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    private sealed class RecoveryConsent(Guid id, RecoveryConsentView view, Guid owner)
    {
        public Guid Id { get; } = id;
        public Guid Owner { get; } = owner;
        public RecoveryConsentView View { get; } = view;
        public RecoveryConsentResponse Response { get; } = new();
    }
    private async Task<bool> FinalizeSaveAsync(
        Task<(bool successful, long databaseMilliseconds)> databaseWrite,
        Guid persistedBoardId,
        Guid ownedBoardId,
        Stopwatch totalStopwatch,
        long snapshotMilliseconds,
        List<NodeModel> durableNodes,
        string title,
        double cameraX,
        double cameraY,
        double cameraZoom,
        double cursorX,
        double cursorY,
        ProjectThumbnailSaveState thumbnailState)
    {
        // Finish the shared mutation snapshot before shutdown. This write is
        // synchronous, so it cannot be interrupted by process termination and
        // guarantees create/edit/move/delete ordering per-board.
        SaveActiveBoardSyncSnapshot(markBoardDirty: false);

        // Both the database write and the snapshot write must finish before the camera state is
        // updated, so a failed write still records where the camera was when the save started.
        var (saveSuccessful, databaseMilliseconds) = await databaseWrite;
        UpdateSaveCameraState(
            persistedBoardId,
            ownedBoardId,
            cameraX,
            cameraY,
            cameraZoom,
            cursorX,
            cursorY);

        totalStopwatch.Stop();
        var totalMilliseconds = totalStopwatch.ElapsedMilliseconds;
        Console.WriteLine($"[SaveBoardAsync] ✅ COMPLETE - Total: {totalMilliseconds}ms (Snapshot: {snapshotMilliseconds}ms, DB: {databaseMilliseconds}ms)");

        // The thresholds are in milliseconds. Under 200 logs nothing, 200 to 999 logs as
        // acceptable, and 1000 or more logs as slow. A failed save logs none of these lines.
        if (saveSuccessful && totalMilliseconds < 200)
        { /* Save completed within the quality budget. */ }
        else if (saveSuccessful && totalMilliseconds < 1000)
            Console.WriteLine($"[SaveBoardAsync] ⚡ ACCEPTABLE - Save within budget ({totalMilliseconds}ms)");
        else if (saveSuccessful)
            Console.WriteLine($"[SaveBoardAsync] ⚠️ SLOW - Save exceeds target ({totalMilliseconds}ms)");

        // The thumbnail is written only after a successful write. It is fire-and-forget, so its
        // faults never reach the caller and never change the return value.
        if (saveSuccessful)
        {
            // The authoritative database read waits in a background continuation.
            // Running it before the write could persist the previous title or
            // node set under a newly requested thumbnail revision.
            _ = SaveProjectThumbnailAsync(persistedBoardId, durableNodes, title, thumbnailState);
        }

        return saveSuccessful;
    }

    private sealed record BuildResolution(
        string Status,
        string? Reason,
        string? DocumentJson = null,
        string? Summary = null);

    private sealed class BuildExecution
    {
        public BuildExecution(NodeModel node, CancellationTokenSource cancellation)
        {
            Node = node;
            Cancellation = cancellation;
        }

        public NodeModel Node { get; }
        public CancellationTokenSource Cancellation { get; }
        public Task<bool> Task { get; set; } = System.Threading.Tasks.Task.FromResult(false);
        public BuildResolution? PendingResolution { get; set; }
        public int ResolutionPolls { get; set; }
    }

    private sealed record FilesystemBridgeCommand(string Path, JsonElement Body, Guid BatchId);

    /// <summary>
    /// The persistence reservation is taken before anything else and must be completed exactly
    /// once. The flag makes the success, cancellation and fault paths settle it only once between
    /// them.
    /// </summary>
    public async Task<bool> SaveBoardAsync(bool includeJsonMirror = false, ProjectStorageMode? pinnedMode = null)
    {
        const string storageTarget = "project-material-source-of-truth";
        var reservationCompleted = false;
        var persistenceReservation = BeginBoardPersistenceReservation<bool>();
        void RollbackReservation()
        {
            if (!reservationCompleted)
                CompleteBoardPersistenceReservation(persistenceReservation, false);
        }

        async Task SkipReservationAsync()
        {
            if (reservationCompleted)
                return;

            reservationCompleted = true;
            await persistenceReservation.SkipAsync(false);
        }

        ActiveStorageTarget.Set(storageTarget);
        try
        {
            // User-mutable cues and progress remain sibling metadata so live
            // edits cannot block or be overwritten by a derived-memory build.
            // The pass result is folded back into the same owned snapshot when
            // it is complete; newer user edits still win their respective keys.
            var boardId = _mindBoard.Id;
            // The id and mutation version are read before the reservation completes. The later
            // dirty check compares the live version against this value, so a concurrent edit shows
            // up as a newer version.
            var boardMutationVersion = _mindBoard.MutationVersion;
            // Completing the reservation as true before the persist lets a waiting board switch
            // proceed. After this point the catch paths must not settle it again, which is why the
            // flag is set right after.
            await CompleteBoardPersistenceReservationAsync(persistenceReservation, true);
            reservationCompleted = true;
            var result = await PersistBoardAsync(boardId, boardMutationVersion, includeJsonMirror, pinnedMode);
            // The memory refresh is started without awaiting it, after the persist returns,
            // whether or not the persist succeeded.
            _ = StartCanvasRagMemoryRefreshAsync(boardId, $"{storageTarget}:refresh");
            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns false instead of throwing. The reservation is skipped only if
            // it was not already completed.
            await SkipReservationAsync();
            return false;
        }
        catch
        {
            // Any other fault rolls the reservation back as false if it was still open. It then
            // tags the target with an error suffix and rethrows.
            RollbackReservation();
            ActiveStorageTarget.Set($"{storageTarget}:error");
            throw;
        }
        finally
        {
            // The storage target is cleared on every exit path, including the rethrow.
            ActiveStorageTarget.Clear();
        }
    }

    private async Task<bool> PersistBoardAsync(Guid boardId, long boardMutationVersion, bool includeJsonMirror, ProjectStorageMode? pinnedMode)
    {
        EnsureCanvasTaskRunCurrent();
        var saveOwner = RequireBoardMutationOwner(boardId, "Save");
        if (pinnedMode == ProjectStorageMode.Cloud && !IsAuthenticated)
            ActiveStorageTarget.Set("project-material-cloud-auth-required");

        var totalSw = Stopwatch.StartNew();
        var sw = Stopwatch.StartNew();
        // AI typing updates the canvas twice per character. The snapshot shares
        // its immutable frozen models and serializes on this cooperative owner
        // thread, so a storage save does not clone and serialize the whole
        // board on that UI-critical path. Each thumbnail request still copies
        // its active snapshot before leaving the owner. Board switches,
        // explicit full saves, dirty JSON memory, and CPU-budget protection pay
        // the deep copy because they can forcibly drain a live read queue.
        lock (_lock)
        {
            // This fails fast if ownership moved between the reservation and the snapshot request.
            // It happens before any snapshot work is done.
            EnsureBoardMutationOwnerCurrentLocked(saveOwner);
        }

        var snapshotResult = await CreateActiveBoardSnapshotAsync(allowSharedFastSnapshot: true);
        // Losing the owner during the snapshot aborts quietly with false. Nothing is marked dirty,
        // because the board now belongs to someone else.
        if (snapshotResult.OwnerLost || !IsBoardMutationOwnerCurrent(saveOwner))
        {
            ActiveStorageTarget.Set("project-material-stale-owner");
            return false;
        }
        if (snapshotResult.TimedOut || !snapshotResult.BoardSafeToWrite || snapshotResult.Board is null)
        {
            lock (_lock)
            {
                EnsureBoardMutationOwnerCurrentLocked(saveOwner);
                // If the board is already dirty or has moved past the captured version, a later
                // save will cover it. Both the busy case and the unsafe case return false here
                // without throwing.
                if (_boardDirty || _mindBoard.MutationVersion != boardMutationVersion)
                {
                    ActiveStorageTarget.Set(snapshotResult.TimedOut
                        ? "project-material-busy-already-dirty"
                        : "project-material-unsafe-snapshot-already-dirty");
                    return false;
                }
            }

            // A timeout with an unchanged board marks it dirty, so a later periodic save retries
            // it. An unsafe snapshot of an unchanged board throws instead.
            if (snapshotResult.TimedOut)
            {
                ActiveStorageTarget.Set("project-material-busy");
                _boardDirty = true;
                return false;
            }

            var unsafeReason = snapshotResult.FaultReason ?? "project-material-unsafe-snapshot";
            ActiveStorageTarget.Set(unsafeReason);
            throw new InvalidOperationException("Material snapshot is not consistent enough to persist.");
        }

        var board = snapshotResult.Board;
        var liveNodesSnapshot = snapshotResult.Nodes;
        sw.Stop();

        Console.WriteLine($"[SaveBoardAsync] Snapshot: {sw.ElapsedMilliseconds}ms ({board.Nodes.Count} nodes)");
        var storageSnapshot = CreateProjectStorageSnapshot(board);
        var snapshotMs = sw.ElapsedMilliseconds;

        var nodesToSave = board.Nodes;
        var db = _serviceProvider.GetRequiredService<IDatabaseService>();
        var cameraX = CamX;
        var cameraY = CamY;
        var cameraZ = CamZ;
        var cursorX = CurX;
        var cursorY = CurY;

        ProjectThumbnailSaveState thumbnailState;
        lock (_lock)
        {
            // The thumbnail write state is taken under the lock so that each save gets its own
            // revision. A later save supersedes an earlier one.
            thumbnailState = AllocateProjectThumbnailWriteStateLocked();
        }

        // The storage write runs on the thread pool and never throws. Failures come back as false
        // along with the elapsed milliseconds, and FinalizeSaveAsync reports them.
        var databaseWrite = Task.Run(async () =>
        {
            var dbSw = Stopwatch.StartNew();
            try
            {
                // A pinned mode goes through the selection service only when that service exists.
                // Otherwise the active database service writes the board, and the pinned mode is
                // ignored.
                if (pinnedMode.HasValue && _projectStorageSelectionService != null)
                    await _projectStorageSelectionService.SaveBoardAsync(pinnedMode.Value, board, includeJsonMirror);
                else
                    await db.SaveBoardAsync(board, includeJsonMirror);
                dbSw.Stop();
                Console.WriteLine($"[SaveBoardAsync] DB Save: {dbSw.ElapsedMilliseconds}ms ({nodesToSave.Count} nodes)");
                return (true, dbSw.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                dbSw.Stop();
                Console.WriteLine($"[Background Save] Error: {ex.Message}");
                return (false, dbSw.ElapsedMilliseconds);
            }
        });

        // Reserve delivery order before yielding. Queued JS interop callbacks can
        // then run this method synchronously in call order instead of being
        // scheduled in the nondeterministic order in which they reached their
        // first candidate semaphore wait.
        var thumbnailReservation = QueueProjectThumbnailReservationAsync(
            board.Id,
            liveNodesSnapshot,
            board.Title,
            thumbnailState);
        // Close the last synchronous-return gap before off-path native cleanup
        // runs. Queued JS interop callbacks may call async save methods in call
        // order, so a late reservation from the older turn must not be reachable
        // after the newer turn has already reserved.
        await Task.Yield();

        // The database id and the owned board id are passed separately. If the board changed
        // meanwhile, the camera goes only to the board that was persisted.
        var saveSuccessful = await FinalizeSaveAsync(
            databaseWrite,
            board.Id,
            boardId,
            totalSw,
            snapshotMs,
            liveNodesSnapshot,
            board.Title,
            cameraX,
            cameraY,
            cameraZ,
            cursorX,
            cursorY,
            thumbnailState);
        if (!saveSuccessful)
            return false;
        // If the owner changed during the write, the thumbnail reservation is dropped if it has
        // not been written yet. The save still returns false even though storage was written.
        if (!IsBoardMutationOwnerCurrent(saveOwner))
        {
            thumbnailReservation.CancelIfUnwritten();
            ActiveStorageTarget.Set("project-material-stale-owner");
            return false;
        }

        var savedSnapshot = CaptureMindBoardSyncSnapshot(board);


        EnsureCanvasTaskRunCurrent();
        // The previous full mirror is reused as a diff base only when it matches this node
        // snapshot. Otherwise null forces a full rewrite.
        var reuseFullMirror = IsCurrentFullMirrorSnapshot(liveNodesSnapshot);
        var mirrored = false;
        if (includeJsonMirror)
        {
            // An explicit full-memory copy is authoritative no matter which
            // backend selected at launch supplied the storage snapshot.
            mirrored = await TryWriteProjectJsonMirrorAsync(
                board,
                nodesToSave,
                reuseFullMirror ? _lastFullMirrorNodes : null,
                boardMutationVersion,
                snapshotResult.ExternalMutationScope,
                saveOwner,
                true);
        }


        // When a mirror was requested, a failed mirror fails the whole save even though storage
        // was written.
        if (includeJsonMirror && !mirrored)
            return false;

        if (await TryCommitSavedBoardSyncSnapshotAsync(savedSnapshot, saveOwner))
        {
            // The dirty flag is cleared only when the mirror was also written and the snapshot
            // commit succeeded. A save without a mirror leaves the board dirty.
            if (mirrored)
                _boardDirty = false;
        }
        return true;
    }

    private async Task<bool> TryWriteProjectJsonMirrorAsync(
        BoardModel board,
        List<NodeModel> nodes,
        List<NodeModel>? previousFullNodes,
        long boardMutationVersion,
        bool mutationScopeComplete,
        BoardMutationOwner? saveOwner,
        bool updateFullMirrorIndex)
    {
        // The version mark is recorded only after a successful write, so a failed mirror leaves
        // the previous version recorded.
        var (success, _) = await TryRunProjectJsonMirrorWriteAsync(board, nodes, previousFullNodes, updateFullMirrorIndex);
        if (!success)
            return false;

        MarkProjectJsonMirrorVersion(board.Id, boardMutationVersion, mutationScopeComplete, saveOwner);
        return true;
    }

    private async Task<bool> WriteJsonMirrorIfDirty()
    {
        var saveOwner = TryGetCurrentCanvasTaskRunOwner()?.BoardMutationOwner;
        if (saveOwner is null || !IsBoardMutationOwnerCurrent(saveOwner))
            return false;

        long boardMutationVersion;
        lock (_lock)
        {
            boardMutationVersion = _mindBoard.MutationVersion;
            // The early return true means no write is needed. This applies only when the board is
            // clean and the mirror already matches the current version.
            if (!_boardDirty && _lastProjectJsonMirrorVersion == boardMutationVersion)
                return true;
        }

        var snapshotResult = await CreateActiveBoardSnapshotAsync();
        if (snapshotResult.OwnerLost || !IsBoardMutationOwnerCurrent(saveOwner))
            return false;
        if (snapshotResult.TimedOut || !snapshotResult.BoardSafeToWrite || snapshotResult.Board is null)
            return false;

        var snapshottedBoard = snapshotResult.Board;
        var snapshottedNodes = snapshotResult.Nodes;
        var storageSnapshot = CreateProjectStorageSnapshot(snapshottedBoard);
        // Without a durable storage source no mirror is written, so the JSON copy never exists
        // unless the primary storage does.
        var hasDurableSource = await HasDurableProjectStorageSourceAsync(snapshottedBoard, storageSnapshot);
        if (!hasDurableSource)
            return false;

        var db = _serviceProvider.GetRequiredService<IDatabaseService>();
        await db.SaveBoardAsync(snapshottedBoard, false);
        var reuseFullMirror = IsCurrentFullMirrorSnapshot(snapshottedNodes);
        var mirrored = await TryWriteProjectJsonMirrorAsync(
            snapshottedBoard,
            snapshottedBoard.Nodes,
            reuseFullMirror ? _lastFullMirrorNodes : null,
            boardMutationVersion,
            snapshotResult.ExternalMutationScope,
            saveOwner,
            true);

        if (!mirrored)
            return false;

        var mutationVersion = boardMutationVersion;
        var committed = false;
        lock (_lock)
        {
            EnsureBoardMutationOwnerCurrentLocked(saveOwner);
            // The dirty flag is cleared only if no mutation arrived during the writes. A newer
            // version keeps it dirty and returns false.
            if (_mindBoard.MutationVersion == mutationVersion)
            {
                _boardDirty = false;
                committed = true;
            }
        }
        return committed;
    }

    private async Task Project4MaintenanceLoopAsync(CancellationToken cancellation)
    {
        // The delay throws OperationCanceledException on cancellation. The filter below lets that
        // end the loop instead of being logged.
        while (!cancellation.IsCancellationRequested)
        {
            await Task.Delay(CanvasProject4MaintenanceInterval, cancellation);
            // Reconciliation must observe the same operation owner that is
            // normally creating these generated-output locks; otherwise a
            // background maintenance pass can misclassify a still-active
            // mutation batch as orphaned and roll it back mid-creation.
            // Behind that owner, bound the compensating recovery pass: while
            // a run owns the maintenance board, a worker can keep the same
            // cooperative owner queue occupied and starve maintenance even
            // though run shutdown already did durable recovery on this thread.
            // Always proceed on cancellation or a repaired generated-id value;
            // otherwise leave the bounded pass cancelled and retry next cycle.
            try
            {
                using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                // This is a four-second budget per pass, linked to the loop token. A pass that
                // overruns is cancelled and tried again after the next interval.
                budget.CancelAfter(TimeSpan.FromSeconds(4));
                await InvokeCanvasTaskMaintenanceAsync(async passCancellation =>
                {
                    var changedIds = await RunProject4SpatialJsonMaintenanceAsync();
                    var repairedGeneratedIds = await RepairLegacyProject4GeneratedWorkspaceStartedIdsAsync();
                    var repaired = false;
                    if (repairedGeneratedIds && TryCompleteCurrentCanvasTaskRunOwnedBoard(out var owner, out var board))
                        repaired = await PersistStartedIdRecoveryAsync(owner!, board!, repairCurrentBoard: true);
                    // Completed or interrupted MindMap maintenance is already
                    // a source-of-truth write. Marking it dirty would make the
                    // next close/periodic save rewrite nodes and cycles without
                    // any new user edit (the duplicate unchanged-node work that
                    // motivated the row-level fixed point).
                    if (!changedIds.Any())
                        return true;
                    var logical = await TryPrepareCanvasLogicalMindMapMemoryAsync();
                    // This picks the first changed id found in the logical memory snapshot. The
                    // group's max UpdatedAt is computed but not used to pick the id. It falls back
                    // to Guid.Empty when memory is not ready or nothing matches.
                    var unchangedNodeId = logical.IsReady
                        ? logical.Snapshot()?.Nodes
                            .Select(node => new { node.Id, node.UpdatedAt })
                            .Where(node => changedIds.Contains(node.Id))
                            .GroupBy(node => node.Id)
                            .Select(group => new
                            {
                                group.Key,
                                UpdatedAt = group.Max(node => node.UpdatedAt)
                            })
                            .FirstOrDefault()?.Key ?? Guid.Empty
                        : Guid.Empty;
                    var structuralMutationId = UnchangedMaintenanceMutationId.Create(
                        "mindmap.update",
                        unchangedNodeId);
                    return await ProtectMindMapUnchangedMaintenanceAsync(
                        logical,
                        structuralMutationId,
                        null,
                        passCancellation);
                }, cancellation: budget.Token);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failed pass is only logged, so the loop keeps running. Cancellation is not
                // caught and escapes to the caller.
                Console.WriteLine($"[MindMapStateService] Project 4 maintenance pass failed closed: {ex.Message}");
            }
        }
    }

    private async Task<HashSet<Guid>> RunProject4SpatialJsonMaintenanceAsync()
    {
        EnsureCanvasTaskRunCurrent();
        IReadOnlyList<NodeModel>? snapshot;
        lock (_lock)
        {
            // The cached full mirror is used only when it is still exact for the current owner.
            // Otherwise a fresh, possibly slower, snapshot is taken.
            snapshot = _getActiveFullMirrorSnapshotLocked();
        }

        if (snapshot is null)
        {
            var snapshotResult = await CreateActiveBoardSnapshotAsync();
            // An unusable snapshot yields an empty set, which the caller treats as "nothing
            // changed".
            if (snapshotResult.TimedOut || !snapshotResult.BoardSafeToWrite || snapshotResult.Nodes is null)
                return new HashSet<Guid>();
            EnsureCanvasTaskRunCurrent();
            snapshot = snapshotResult.Nodes;
        }

        var candidates = RowLocalPlacementMaintenance.Candidates(snapshot);
        if (candidates.Count == 0)
            return new HashSet<Guid>();

        foreach (var node in candidates)
        {
            EnsureCanvasTaskRunCurrent();
            ApplyNodeMutationLocked(BoardMutationKind.NodeMoved, node.Id, () =>
            {
                lock (_lock)
                {
                    // Preserve the selected material's exact creation order. A maintenance move must not make a local-first workspace look recently edited or reshuffle its ownership neighborhood.
                    var updatedAt = node.UpdatedAt;
                    RowLocalPlacementMaintenance.Apply(_getActiveNode(node.Id), node);
                    // Apply may change UpdatedAt, so the saved value is written back afterwards. A
                    // maintenance move therefore never counts as a user edit.
                    _getActiveNode(node.Id)!.UpdatedAt = updatedAt;
                }
            });
        }

        Console.WriteLine($"[MindMapStateService] Project 4 maintenance changed {candidates.Count} non-overlapping node(s).");
        // The returned ids are the candidates, not a confirmed change, and contain no duplicates.
        return candidates.Select(node => node.Id).ToHashSet();
    }



    private sealed class CameraStateResult
    {
        public double X { get; init; }
        public double Y { get; init; }
        public double Zoom { get; init; }
    }

    /// <summary>
    /// Only a CameraSnapshot supplies real values. Null or any other type falls back to the given
    /// coordinates.
    /// </summary>
    private static CameraStateResult CaptureCameraState(object? cameraState, double fallbackX, double fallbackY, double fallbackZoom)
    {
        return cameraState switch
        {
            CanvasViewportService.CameraSnapshot snapshot => new CameraStateResult
            {
                X = snapshot.X,
                Y = snapshot.Y,
                Zoom = snapshot.Zoom
            },
            _ => new CameraStateResult
            {
                X = fallbackX,
                Y = fallbackY,
                Zoom = fallbackZoom
            }
        };
    }

    private void UpdateSaveCameraState(Guid? persistedBoardId, Guid ownedBoardId, double cameraX, double cameraY, double cameraZoom, double cursorX, double cursorY)
    {
        lock (_lock)
        {
            // The live camera and cursor are updated only when the persisted id still matches the
            // active owned board.
            var isActiveBoardGeneration = _mindBoard != null &&
                IsEditableOwnedBoardIdLocked(persistedBoardId, ownedBoardId);

            if (isActiveBoardGeneration)
            {
                var activeOwnedBoardId = CurrentOwnedBoardIdLocked();
                CommitActiveCameraStateLocked(camera =>
                {
                    camera.X = cameraX;
                    camera.Y = cameraY;
                    camera.Zoom = cameraZoom;
                }, activeOwnedBoardId);
                CurX = cursorX;
                CurY = cursorY;
                _mindBoard!.CursorX = cursorX;
                _mindBoard!.CursorY = cursorY;
            }
            else if (persistedBoardId.HasValue)
            {
                // Cancellation, board generation, or owner changed while the
                // background DB save was in flight. Update only the board that
                // was actually persisted so its camera never overwrites the
                // current board's display metadata.
                ApplyCameraToOwnedBoardLocked(persistedBoardId.Value, ownedBoardId, camera =>
                {
                    camera.Current.X = cameraX;
                    camera.Current.Y = cameraY;
                    camera.Current.Zoom = cameraZoom;
                    camera.Current.CursorX = cursorX;
                    camera.Current.CursorY = cursorY;
                });
            }
        }
    }

    public async Task<bool> SaveBoardWithSnapshotAsync(BoardModel persistedBoardSnapshot, bool includeJsonMirror = false, ProjectStorageMode? pinnedMode = null)
    {
        // Restore and other full-board writers already own this process, and
        // they intentionally
        // need a copy of the exact material they are writing. This overload is
        // therefore the only full-board write that deliberately pays the
        // SnapshotBoard deep copy, its complete-structure integrity proof, the
        // whole-board database replacement, and the whole-board JSON mirror.
        // Normal mutations use the incremental SaveBoardAsync()/SaveMindMapAsync()
        // paths instead.

        const string storageTarget = "project-material-source-of-truth";
        var reservationCompleted = false;
        var persistenceReservation = BeginBoardPersistenceReservation<bool>();
        ActiveStorageTarget.Set(storageTarget);
        try
        {
            var boardId = _mindBoard.Id;
            var boardMutationVersion = _mindBoard.MutationVersion;
            var boardMutationScope = TryGetBoardMutationScopeSince(boardMutationVersion);
            var pinnedStorage = pinnedMode;
            // As in SaveBoardAsync, the version and scope are captured before the reservation
            // completes. The later commit compares the live version against this one.
            await CompleteBoardPersistenceReservationAsync(persistenceReservation, true);
            reservationCompleted = true;
            return await PersistKnownCompleteBoardSnapshotAsync(
                boardId,
                boardMutationVersion,
                boardMutationScope,
                persistedBoardSnapshot,
                includeJsonMirror,
                pinnedStorage);
        }
        catch (OperationCanceledException)
        {
            if (reservationCompleted)
                return false;

            // A switch requested this save and is awaiting its durable
            // ownership handoff. Skip through the shutdown path so the next
            // board cannot expose a true cooperative save delegate and deadlock
            // before SaveBoardWithSnapshotAsync can enter that shared turn.
            reservationCompleted = true;
            // This settles as false and does not roll back, so the waiting switch still gets its
            // handoff.
            await CompleteBoardPersistenceReservationAsync(persistenceReservation, false);
            return false;
        }
        catch
        {
            var rollbackBoardId = persistedBoardSnapshot.Id;
            // The rollback names the snapshot's board id, because the live board may already
            // differ from the one being written.
            if (!reservationCompleted)
                CompleteBoardPersistenceReservation(persistenceReservation, false, rollbackBoardId);
            ActiveStorageTarget.Set($"{storageTarget}:error");
            throw;
        }
        finally
        {
            ActiveStorageTarget.Clear();
        }
    }

    private async Task<bool> PersistKnownCompleteBoardSnapshotAsync(
        Guid boardId,
        long boardMutationVersion,
        TaskMutationScope? boardMutationScope,
        BoardModel persistedBoardSnapshot,
        bool includeJsonMirror,
        ProjectStorageMode? pinnedMode)


    {
        if (pinnedMode == ProjectStorageMode.Cloud && !IsAuthenticated)
            ActiveStorageTarget.Set("project-material-cloud-auth-required");

        var totalStopwatch = Stopwatch.StartNew();
        EnsureCanvasTaskRunCurrent();
        var saveOwner = RequireBoardMutationOwner(boardId, "Full board save");
        // The supplied board is deep-copied under the save owner. Later edits by the caller do not
        // affect what gets written.
        var board = SnapshotBoardOwned(persistedBoardSnapshot, saveOwner, BoardSnapshotStructure.CompleteAndEditable);
        var liveNodesSnapshot = board.Nodes.ToList();
        var storageSnapshot = CreateProjectStorageSnapshot(board);
        var snapshotMilliseconds = totalStopwatch.ElapsedMilliseconds;
        Console.WriteLine($"[SaveBoardAsync] Explicit complete snapshot: {snapshotMilliseconds}ms ({board.Nodes.Count} nodes)");

        var nodesToSave = board.Nodes;
        var databaseService = _serviceProvider.GetRequiredService<IDatabaseService>();
        var cameraX = CamX;
        var cameraY = CamY;
        var cameraZ = CamZ;
        var cursorX = CurX;
        var cursorY = CurY;
        ProjectThumbnailSaveState thumbnailState;
        lock (_lock)
        {
            thumbnailState = AllocateProjectThumbnailWriteStateLocked();
        }

        var databaseWrite = Task.Run(async () =>
        {
            var databaseStopwatch = Stopwatch.StartNew();
            try
            {
                // Route an already-selected cloud backend through the same
                // selector it came from, so explicit cloud saves stay
                // synchronized even if the active selection changes while this
                // task is running.
                //
                // Without a selection this overload still uses the earlier
                // active-backend behavior. Reserved local startup passes their
                // own explicit backend, but prior schema snapshots and cleanup
                // must not see a newly selected cloud project before
                // switch-intent cleanup and the marker commit; cloud candidates
                // use SaveBoardIntoAsync() instead.
                if (pinnedMode.HasValue && _projectStorageSelectionService != null)
                    await _projectStorageSelectionService.SaveBoardAsync(pinnedMode.Value, board, includeJsonMirror);
                else
                    await databaseService.SaveBoardAsync(board, includeJsonMirror);
                databaseStopwatch.Stop();
                Console.WriteLine($"[SaveBoardAsync] Explicit DB save: {databaseStopwatch.ElapsedMilliseconds}ms ({nodesToSave.Count} nodes)");
                return (true, databaseStopwatch.ElapsedMilliseconds);
            }
            catch (Exception exception)
            {
                databaseStopwatch.Stop();
                Console.WriteLine($"[SaveBoardAsync] Explicit DB error: {exception.Message}");
                return (false, databaseStopwatch.ElapsedMilliseconds);
            }
        });

        // Reserve before the earliest yield, then schedule off this UI/JS
        // interop continuation so thumbnail capture, cleanup, and a hosted
        // queued-read return cannot run "almost synchronously" before the first
        // outer `await` returns.
        var thumbnailReservation = QueueProjectThumbnailReservationAsync(
            board.Id,
            liveNodesSnapshot,
            board.Title,
            thumbnailState);
        // Close the last synchronous-return gap and let the native save settle
        // before foreign cleanup can close runtime-owned handles.
        await Task.Yield();

        var saveSuccessful = await FinalizeSaveAsync(
            databaseWrite,
            board.Id,
            boardId,
            totalStopwatch,
            snapshotMilliseconds,
            liveNodesSnapshot,
            board.Title,
            cameraX,
            cameraY,
            cameraZ,
            cursorX,
            cursorY,
            thumbnailState);

        // A complete explicit save also satisfies an older partial dirty board.
        // Commit atomically with the committed revision snapshot; a concurrent
        // user mutation remains at a newer revision and therefore stays dirty.
        lock (_lock)
        {
            var committableCurrentOwner = saveSuccessful && IsBoardMutationOwnerCurrent(saveOwner);
            // Clearing is skipped if the save failed, the owner changed, or the version moved on.
            if (committableCurrentOwner && _mindBoard.MutationVersion == boardMutationVersion)
            {
                _boardDirty = false;
            }
        }

        if (includeJsonMirror && saveSuccessful)
        {
            EnsureCanvasTaskRunCurrent();
            // The caller supplies the complete board they intend to become the
            // fallback mirror's lifetime _mindBoard graph. Existing freeze entries come
            // from that same board, and changeScope fully describes every node.
            var written = await TryWriteProjectJsonMirrorAsync(
                board,
                nodesToSave,
                null,
                boardMutationVersion,
                true,
                saveOwner,
                true);
            // When a mirror is requested, the result of the mirror write is what gets returned.
            return written;
        }

        return saveSuccessful;
    }

    private List<NodeModel>? _getActiveFullMirrorSnapshotLocked()
    {
        if (_lastFullMirrorNodes is null)
            return null;

        var mirrorOwner = TryGetCurrentCanvasTaskRunOwner()?.BoardMutationOwner;
        if (mirrorOwner is null || !IsBoardMutationOwnerCurrent(mirrorOwner))
            return null;

        // The cache is returned only if no mutation happened since the last mirror version.
        if (_mindBoard != null && TryGetBoardMutationScopeSinceLocked(_lastProjectJsonMirrorVersion) == TaskMutationScope.None)
            return _lastFullMirrorNodes;
        // Do not trust the cached previous mirror as the upcoming full mirror's
        // diff base. _mindBoard.MutationXMin is a trustworthy changed-id source
        // from an older mirror; _lastFullMirrorNodes only says what the most
        // recent commit was. The caller can be reconciling storage several
        // mirror versions after _lastFullMirrorNodes, and using it as a base would
        // miss intermediate accidental moves.
        return null;
    }

    private TaskMutationScope? TryGetBoardMutationScopeSince(long version)
    {
        lock (_lock)
            return TryGetBoardMutationScopeSinceLocked(version);
    }

    private async Task<bool> SaveBoardWithSnapshotLegacyCallerAsync(BoardModel persistedBoardSnapshot, bool includeJsonMirror = false)
    {
        // Compatibility shim for old callers that already did their own BoardModel
        // snapshotting. New code should use SaveBoardAsync() or
        // SaveBoardWithSnapshotAsync(persistedBoardSnapshot).
        //
        // This overload must not touch active live _mindBoard nodes. It copies
        // only the supplied BoardModel, then writes that copy. That keeps the
        // term "local workspace" accurate: no hidden live snapshot is taken here.

        return await SaveBoardWithSnapshotAsync(persistedBoardSnapshot, includeJsonMirror);
    }

    // ====== DELETE ALL DATA ======
    public async Task DeleteAllDataAsync()
    {
        var databaseService = _serviceProvider.GetRequiredService<IDatabaseService>();

        // Runs, preview servers and activation scopes are stopped before the database is wiped, so
        // nothing writes into it while it is cleared.
        await CancelAllCodexRunsAsync();
        await CancelAllAgentRunsAsync();
        await StopAllActivePreviewServersAsync();
        await ReleaseLocalActivationScopesAsync();

        await databaseService.DeleteAllDataAsync();


        // Clear local storage cache
        if (_localStorage != null)
        {
            try
            {
                await _localStorage.RemoveItemAsync("zalvoto_local_project");
                await _localStorage.RemoveItemAsync("zalvoto_last_canvas_version");
            }
            catch { }
        }

        // Clear in-memory state
        _mindBoard = new BoardModel
        {
            Id = Guid.NewGuid(),
            Title = CanvasLocalizationService.Text(CurrentInterfaceCulture, CanvasLocalizationKeys.FallbackTitle),
            CreatedAt = DateTime.UtcNow
        };
        _activeModelWorkspaceOwner = new BoardModelWorkspaceBinding();

        // The next board must not inherit this board's live memory overlay.
        // Delete the durable copy before clearing the in-memory overlay so a
        // crash cannot recover stale semantic scores on a later launch.
        await RemoveCurrentMemoryIndexAsync();
        _ = StartCanvasRagMemoryRefreshAsync(_mindBoard.Id, "delete-all");
        _lastFullMirrorNodes = null;
        // A value of -1 never equals a real mutation version, so the next mirror check treats the
        // blank board as out of date.
        _lastProjectJsonMirrorVersion = -1;
        ClearProjectThumbnailWriteState();
        // Cancellation owns private copies; only public, non-blocking reset once
        // deletion has succeeded marks the blank board dirty.
        InvalidateSharedStatePublicReads();
        ReleaseOpenProjectBackup();
        DestroyAllCodexSessions();
        // The blank board is marked dirty so that the next save persists it.
        _boardDirty = true;

        await WriteHistorySummaryAsync();

        SendMessage("history");
        SendMessage("restart");
        RequestRestart();
    }
    public int GetEffectiveMaxCodexSessions()
    {
        const int maximum = 5;
        
        var memoryInfo = GC.GetGCMemoryInfo();
        // With at least 64 GiB assumed, the result divided by 8 GiB is at least 8. Clamping to 5
        // then makes the result always 5.
        var recommendedMemory = Math.Max(64L * 1024 * 1024 * 1024, memoryInfo.TotalAvailableMemoryBytes);
        
        return (int)Math.Min(maximum, recommendedMemory / (8L * 1024 * 1024 * 1024));
    }

    // ====== PERFORMANCE: Optimized MindBoard access ======

    public Task<BoardModel?> GetMindBoardCopyAsync()
    {
        lock (_lock)
        {
            // Copies are made under the lock so callers never hold live models.
            var board = _mindBoard == null ? null : CopyBoardOwned(_mindBoard, false);
            return Task.FromResult(board);
        }
    }

    public List<NodeModel> GetAllNodes()
    {
        lock (_lock)
        {
            return _mindBoard.Nodes.Select(n => NodeModel.Clone(n)!).ToList();
        }
    }

    public List<CycleModel> GetAllCycles()
    {
        lock (_lock)
        {
            return _mindBoard.Cycles.Select(c => CycleModel.Clone(c)!).ToList();
        }
    }

    public int GetNodeCount()
    {
        lock (_lock)
        {
            return _mindBoard.Nodes.Count;
        }
    }

    public int GetCycleCount()
    {
        lock (_lock)
        {
            return _mindBoard.Cycles.Count;
        }
    }


    public (List<NodeModel>?, string, double, double, double) CaptureWorkspaceState()
    {
        lock (_lock)
        {
            if (_mindBoard == null)
                return (new List<NodeModel>(), CanvasLocalizationService.Text(CurrentInterfaceCulture, CanvasLocalizationKeys.FallbackTitle), 0, 0, 0.55);

            return (
                _mindBoard.Nodes.Select(n => NodeModel.Clone(n)!).ToList(),
                _mindBoard.Title,
                CurrentCamX,
                CurrentCamY,
                CurrentCamZoom
            );
        }
    }

    // ====== INITIALIZATION ======
    private async Task StartCodexCompletionListenerAsync()
    {
        await Task.CompletedTask;
    }

    private void ApplyPersistedBoard(BoardModel board)
    {
        lock (_lock)
        {
            _mindBoard = new BoardModel
            {
                Id = board.Id,
                MutationVersion = board.MutationVersion,
                Title = board.Title,
                CreatedAt = board.CreatedAt,
                LastOpenedAt = board.LastOpenedAt,
                Nodes = board.Nodes.ToList(),
                Cycles = board.Cycles.ToList(),
                Metadata = board.Metadata?.ToDictionary(x => x.Key, x => x.Value) ?? new Dictionary<string, string>(),
                NodeCounter = board.NodeCounter,
                CyclePlusOffsetX = board.CyclePlusOffsetX,
                CyclePlusOffsetY = board.CyclePlusOffsetY
            };
            _ensureViewportState(_mindBoard.Id);
            _projectActivationResumed = false;
            // Scope tracking restarts at 0 for the loaded board, so older versions have no scope.
            _boardMutationScopesById.Clear();
            _boardMutationScopeBase = 0;
            _clearNodeAutomationRuntimeState();
            RecalculateNodeCounterLocked();
        }
        ClearActiveBoardHotCache();
    }

    public void SendMessage(string message)
    {
        EnsureCachedInterfaceCulture();
        MessageNotice = CanvasLocalizationService.ShouldReportZalvoToTelemetry(CurrentInterfaceCulture)
            ? message
            : CanvasLocalizationService.Text(CurrentInterfaceCulture, CanvasLocalizationKeys.MessageReceived);
        _ = LogMessageAsync(message);
        NotifyStateChanged();
    }

    private async Task LogMessageAsync(string message)
    {
        await AppendEventLogEntryAsync(
            "message",
            TryGetActiveBoardId(),
            TryGetSelectedNodeId(),
            null,
            message,
            null);
    }
    public void OpenModal(string title, string? cateador, string? color)
    {
        var creationOverlay = IsCreationModalOpen(title);
        if (creationOverlay)
        {
            lock (_lock)
            {
                EnterCreationModalLocked();
                ModalTitle = CreationModalTitles.Canonical;
                ModalMode = "overlay";
                // When no color is given, the creation overlay falls back to this color.
                ModalColor = color ?? "#526F98";
                ModalCategoryId = CreationModalTypes.Normalize(cateador);
            }
        }
        else if (string.Equals(title, "Configuración", StringComparison.OrdinalIgnoreCase))
        {
            OpenConfigModal(CloudSettingsMessages.SettingsTitle(CurrentInterfaceCulture), "Panel");
        }
        else
        {
            lock (_lock)
            {
                ModalTitle = title;
                ModalMode = "full";
                ModalColor = color;
                ModalCategoryId = null;
            }
        }
        ModalIsOpen = true;
        NotifyStateChanged();

        if (string.Equals(title, "Codex", StringComparison.OrdinalIgnoreCase))
        {
            _ = LoadCodexUsageAsync();
        }

        if (string.Equals(title, "Preview", StringComparison.OrdinalIgnoreCase)
            || string.Equals(title, "Contribution Preview", StringComparison.OrdinalIgnoreCase))
        {
            _ = RefreshContributionPreviewAsync();
        }

    }


    private async Task SwitchBoardCoreAsync(
        Guid boardId,
        BoardSwitchActivationToken? activationToken = null,
        IEnumerable<Guid>? initialStableNodeIds = null)
    {
        if (activationToken is not null)
            ValidateBoardSwitchActivationToken(activationToken);

        // UI clicks are normal cross-thread requests; owner commands call this
        // path directly while their agent hop owns the runtime turn.
        var pendingSwitch = CompleteActivationReconciliation(
            await EnqueueMindMapSchedulerCommandAsync(
                $"mindmap.board:{boardId:D}",
                () => {
                    lock (_lock)
                    {
                        var switchedActivation = SwitchBoardLocked(
                            boardId,
                            activationToken,
                            initialStableNodeIds);
                        return CaptureActivationReconciliationLocked(
                            switchedActivation,
                            CanvasViewportHistoryKind.BoardSwitch);
                    }
                },
                BoardSwitchCancellationTimeout));
        // A pending reconciliation restores the selection instead of preloading. Secondary state
        // for the new board is not loaded on that path.
        if (pendingSwitch is not null)
        {
            RestoreActivationSelectionState(pendingSwitch);
            return;
        }


        // Yielding lets the switch render before the secondary data loads.
        await Task.Yield();
        await PreloadSwitchedBoardSecondaryStateAsync(boardId);
    }

    public void CloseModal()
    {
        lock (_lock)
        {
            // The creation modal is exited under the lock before the open flag drops, which keeps
            // that state in step with the flag.
            ExitCreationModalIfNeededLocked();
        }
        ModalIsOpen = false;
        NotifyStateChanged();
    }
}
