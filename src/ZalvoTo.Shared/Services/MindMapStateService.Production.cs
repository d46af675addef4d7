/*
 * Builds the production-space view of a canvas Task and keeps its layout durable. A snapshot
 * combines the task panel's steps, an image batch (carousel) when one exists, and files the task
 * produced into objects, artifacts and task choices. When a carousel exists it replaces the step
 * objects and its items become image artifacts; otherwise persisted files and step results do.
 * Layout saves normalize JSON against the snapshot's object ids, store it in root metadata, write
 * production files and can wait for the board save to settle. Run start records the bridge
 * workspace on the run owner, and checkpoints write production files for that run.
 */
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ZalvoTo.Shared.Services
{
    public partial class MindMapStateService
    {
        /// <summary>
        /// Returns null when either the task panel snapshot or the root node clone is missing, so
        /// callers must handle a null snapshot.
        /// </summary>
        public ProductionSnapshot GetProductionSpaceSnapshot(Guid rootId)
        {
            var task = GetCanvasTaskPanelSnapshot(rootId);
            var root = GetNodeClone(rootId);
            if (task == null || root == null) return null;
            var carousel = GetCanvasImageBatch(rootId);
            // Each step becomes an object with "D"-format ids (hyphenated, no braces); instruction
            // and result are clipped to 16000 characters, the error to 2000, and dependencies
            // become string ids.
            var objects = task.Steps.Select(s => new ProductionObject(
                s.Id.ToString("D"),
                s.Title,
                s.Kind,
                s.Status,
                ProductionSpacePolicy.Clip(s.Instruction,16000),
                ProductionSpacePolicy.Clip(s.Result,16000),
                ProductionSpacePolicy.Clip(s.Error,2000),
                s.After.Select(id => id.ToString("D")).ToArray(),
                ProductionSpacePolicy.Components(s.Kind))).ToList();
            var artifacts = new List<ProductionArtifact>();
            if (carousel != null)
            {
                // A carousel discards the task-step objects. Flow steps are used when present;
                // there only the result is clipped, not instruction or error.
                objects.Clear();
                // Without a flow, each item becomes an "item-" object whose status maps "ready" to
                // "completed" and "generating" to "running", passing others through unchanged.
                if (carousel.Flow != null)
                    objects.AddRange(carousel.Flow.Steps.Select(s => new ProductionObject(s.Id, s.Title, s.Kind, s.Status, s.Instruction, ProductionSpacePolicy.Clip(s.Result,16000), s.Error, s.After.ToArray(), ProductionSpacePolicy.Components(s.Kind))));
                else objects.AddRange(carousel.Items.Select(i => new ProductionObject("item-"+i.Key,i.Name,"image-generate",i.Status=="ready"?"completed":i.Status=="generating"?"running":i.Status,i.Prompt,"",i.Error,Array.Empty<string>(),ProductionSpacePolicy.Components("image-generate"))));
                // Only items with an output node become artifacts. The source is the first
                // image-generate flow step listing the item key, else the matching "item-" object.
                // With export path "out/" and key "a", the path is "out/a.png"; without one the
                // item's AssetPath is used.
                foreach (var item in carousel.Items.Where(i=>i.OutputNodeId!=Guid.Empty))
                {
                    string sourceId = carousel.Flow?.Steps.FirstOrDefault(s => s.Kind == "image-generate" && s.Items.Contains(item.Key))?.Id ?? "item-"+item.Key;
                    artifacts.Add(new ProductionArtifact(item.Key,item.Name,"image",sourceId,item.OutputNodeId,ProductionSpacePolicy.SafePreview(GetCanvasImageBatchPreview(item.OutputNodeId)),string.IsNullOrEmpty(carousel.ExportPath)?item.AssetPath:carousel.ExportPath.TrimEnd('/','\\')+"/"+item.Key+".png",
                        $"{item.Width} × {item.Height}",item.Validated,item.Approved));
                }
            }
            // The canvas image-generate node is authoritative, including its
            // explicitly empty output. Never copy its private PNG history into
            // a different Task that happens to share the project checkout.
            string materializationNotice = "";
            // Persisted files are read only without a carousel. An IOException is caught only when
            // the root carries CanvasBusinessProductionV1; it is then reported as a notice clipped
            // to 500 characters, otherwise it propagates.
            IReadOnlyList<TaskProducedFile> persistedFiles = Array.Empty<TaskProducedFile>();
            if (carousel == null)
            {
                try
                {
                    persistedFiles = GetTaskProducedFiles(rootId);
                } catch (IOException error) when (root.Metadata.ContainsKey("CanvasBusinessProductionV1"))
                {
                    materializationNotice = "Prototype sources need review: " + ProductionSpacePolicy.Clip(error.Message, 500);
                }
            }
            // The file name falls back to the step title, then a localized "Saved result". The
            // preview is the video poster, an image preview when a node is set, or empty. Detail
            // is image dimensions, the step result clipped to 48000 for documents, or fixed text.
            // Validated mirrors a completed step.
            if (carousel == null) foreach (var file in persistedFiles)
            {
                var step = task.Steps.FirstOrDefault(s=>s.Id==file.StepId);
                artifacts.Add(new ProductionArtifact(
                    file.Id,
                    TaskUserFacing.Name(file.Name, TaskUserFacing.Name(step?.Title, ContainsKoreanText(task.Request) ? "저장된 결과물" : "Saved result")),
                    file.Kind, file.StepId.ToString("D"), file.NodeId,
                    file.Kind == "video" ? ProductionSpacePolicy.SafePreview(GetTaskVideo(rootId, file.StepId)?.Poster) : file.Kind == "image" && file.NodeId != Guid.Empty ? ProductionSpacePolicy.SafePreview(GetCanvasImageBatchPreview(file.NodeId)) : "",
                    file.Path, file.Kind=="image" ? $"{file.Width} × {file.Height}" : file.Kind=="document" ? ProductionSpacePolicy.Clip(step?.Result,48000) : "Saved project file",
                    step?.Status == "completed", false));
            }
            // Steps with a result get a "text-" document artifact unless they are human-review or
            // a persisted document already comes from them, avoiding duplicate documents per step.
            foreach (var step in objects.Where(s=>s.Result.Length>0 && s.Kind!="human-review" && !artifacts.Any(a=>a.Kind=="document" && a.SourceId==s.Id)))
                artifacts.Add(new ProductionArtifact("text-"+step.Id, step.Title,"document",step.Id,Guid.Empty,"","",step.Result,false,false));
            // The task result is attributed to the first "output" object, or to "planning" when
            // there is none.
            if (!string.IsNullOrWhiteSpace(task.Result)) artifacts.Add(new ProductionArtifact("final-result","Task result","document",objects.FirstOrDefault(o=>o.Kind=="output")?.Id ?? "planning",rootId,"","",task.Result,false,false));
            // With no objects at all, a busy task shows five chained planning stages. The first is
            // running and each later stage lists the previous one as its dependency.
            if (objects.Count==0)
            {
                if (task.Busy)
                {
                    var korean = ContainsKoreanText(task.Request);
                    var stages = korean
                        ? new[] { ("planning-scope","목표와 범위 읽기","요청의 목표·제약·완료 기준을 정리하고 있습니다."), ("planning-context","자료와 실행 환경 확인","참고 노드, 프로젝트 상태와 사용할 수 있는 실행 경로를 확인합니다."), ("planning-shape","분기와 병렬 작업 설계","서로 독립적으로 진행할 일과 합쳐야 할 지점을 설계합니다."), ("planning-readiness","실행 가능성 점검","실제로 수행할 수 없는 단계나 추가 확인이 필요한 지점을 걸러냅니다."), ("planning-materialize","Workflow 확정","검토된 계획을 실제 Task 노드와 연결로 펼칠 준비를 합니다.") }
                        : new[] { ("planning-scope","Read goal and scope","Reading the objective, constraints, and completion criteria."), ("planning-context","Check context and runtime","Checking references, project state, and available execution routes."), ("planning-shape","Design branches and parallel work","Separating independent work and deciding where results must merge."), ("planning-readiness","Check execution readiness","Filtering unavailable work and places that need explicit review."), ("planning-materialize","Materialize workflow","Preparing to replace this planning trace with the executable Task graph.") };
                    for (int i = 0; i < stages.Length; i++)
                        objects.Add(new ProductionObject(stages[i].Item1, stages[i].Item2, "analyze", i == 0 ? "running" : "queued", stages[i].Item3, "", "", i == 0 ? Array.Empty<string>() : new[] { stages[i - 1].Item1 }, ProductionSpacePolicy.Components("analyze")));
                } else
                {
                    // A non-busy task still marked running or planning has no live planner, so it
                    // is shown as cancelled with retry guidance instead of its raw status.
                    var incomplete = task.Status is "running" or "planning";
                    var korean = ContainsKoreanText(task.Request);
                    objects.Add(new ProductionObject("planning", incomplete ? (korean ? "계획이 중단됨" : "Planning interrupted") : "Plan the work", "analyze",
                        incomplete ? "cancelled" : task.Status, incomplete ? (korean ? "실행 중인 planner가 없습니다. 기존 Task를 유지한 채 Retry Task로 다시 계획할 수 있습니다." : "There is no live planner for this saved state. Keep the Task and use Retry Task to plan it again.") : task.Request,
                        "", "", Array.Empty<string>(), ProductionSpacePolicy.Components("analyze")));
                }
            }
            // Runs after all objects and artifacts are gathered, so both calls see the complete
            // lists.
            ProjectTaskActivity(rootId, task, objects, artifacts);
            ProjectCompletionChecks(rootId, objects, artifacts);
            // Offers at most 80 root Task nodes, excluding occurrence roots, each with its outcome
            // state and busy flag.
            var taskChoices = AllNodes.Where(node =>
                    IsBusinessAutomationRootAiTaskNode(node) &&
                    !TaskBusinessProgramRuntimePolicy.IsOccurrenceRoot(node))
                .Take(80)
                .Select(n=>new ProductionTaskChoice(n.Id,n.Prompt ?? "Task",CanvasTaskOutcomePolicy.State(n),IsCanvasTaskBusy(n.Id))).ToArray();
            // A carousel stage wins. Otherwise it applies the same rule as the planning object:
            // non-busy, no steps and running or planning report "cancelled".
            string status = carousel?.Stage ?? ((!task.Busy && task.Steps.Count==0 && task.Status is "running" or "planning") ? "cancelled" : task.Status);
            // Artifacts are capped at 96. The output folder prefers the carousel export path, and
            // notices are newline-joined with empty ones dropped.
            return new ProductionSnapshot(rootId,CurrentBoardId,carousel?.Title ?? task.Title,task.Request,status,task.Busy,carousel!=null,objects,artifacts.Take(96).ToArray(),taskChoices,root.Metadata.GetValueOrDefault("ProductionSceneLayoutV1") ?? "",
                string.IsNullOrEmpty(carousel?.ExportPath) ? root.Metadata.GetValueOrDefault("ProductionOutputFolder") ?? "" : carousel.ExportPath,
                string.Join("\n",new[]{materializationNotice,root.Metadata.GetValueOrDefault("ProductionSaveNotice") ?? "", root.Metadata.GetValueOrDefault("TaskLocalRepairNoticeV1") ?? ""}.Where(value=>value.Length>0)),
                "task");
        }

        /// <summary>
        /// Ignored unless the board is current and the panel is shown. The owner is captured first
        /// so later mutations and waits are bound to this board.
        /// </summary>
        public async Task SaveProductionLayoutAsync(Guid rootId, Guid? boardId, string json, bool waitForBoardSave = false)
        {
            if (boardId != CurrentBoardId || !ShouldShowCanvasTaskPanel(rootId)) return;
            var owner = CaptureBoardMutationOwner();
            var snapshot = GetProductionSpaceSnapshot(rootId);
            if (snapshot == null) return;
            // With a 500 ms debounce, durations summing to 1000, three objects and two artifacts,
            // the value is 500 × 1005 = 502500.
            double totalWork = AutoSaveMovementDebounceMs * (snapshot.Objects.Sum(ProductionWorkDurationMs) + snapshot.Objects.Count + snapshot.Artifacts.Count);
            var normalized = ProductionSpacePolicy.NormalizeLayout(json, snapshot.Objects.Select(s => s.Id).ToHashSet(), totalWork, 128);
            var node = GetNodeClone(rootId);
            if (node == null) return;
            // An unchanged layout skips the metadata and file writes, but a requested board save
            // is still awaited.
            if (node.Metadata.GetValueOrDefault("ProductionSceneLayoutV1") == normalized)
            {
                if (waitForBoardSave) await PersistProductionBoardOnSettleAsync(rootId, owner);
                return;
            }
            // Re-clones inside the owner mutation so the write applies to the node's state at that
            // moment, not the earlier clone.
            TryExecuteBoardOwnerMutation(owner, () =>
            {
                var current = GetNodeClone(rootId);
                if (current == null) return;
                current.Metadata["ProductionSceneLayoutV1"] = normalized;
                ReplaceNodeSnapshotWithoutUndo(current, true, true, false);
            });
            await WriteProductionFilesAsync(rootId, owner, null, CancellationToken.None, layoutOnly: true);
            if (waitForBoardSave) await PersistProductionBoardOnSettleAsync(rootId, owner);
        }

        /// <summary>
        /// Does nothing without a bridge. The workspace path is stored on the run, and the guide
        /// version stamped once, only while the run's board owner is current.
        /// </summary>
        private async Task InitializeProductionWorkspaceAsync(CanvasTaskRunOwner run, CancellationToken ct)
        {
            if (_bridgeService == null) return;
            try
            {
                var workspace = await _bridgeService.GetWorkspaceAsync(ct);
                EnsureIndependentWorkspace(workspace?.RootPath);
                if (workspace != null && IsBoardMutationOwnerCurrent(run.Board))
                {
                    run.ProductionWorkspace = workspace.RootPath;
                    var root = GetNodeClone(run.RootId);
                    if (root != null && !root.Metadata.ContainsKey("ProductionGuideVersion"))
                    {
                        root.Metadata["ProductionGuideVersion"] = "2026-09-20.1";
                        ReplaceNodeSnapshotWithoutUndo(root, true, true, false);
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch when (!_independentTextRunner) { }
        }

        /// <summary>
        /// Returns without a notice when there is no database, the owner is stale or the board
        /// cannot be persisted. Any failure after that point becomes a save notice.
        /// </summary>
        private async Task PersistProductionBoardOnSettleAsync(Guid rootId, BoardMutationOwner owner)
        {
            if (_databaseService == null || !IsBoardMutationOwnerCurrent(owner)) return;
            try
            {
                if (!await CanPersistCurrentBoardAsync()) return;
                // A checkpoint used to coalesce layout writes until the user went
                // quiet. If the app is then closed or the saved database is reopened,
                // those Task canvas nodes never left memory. Wait for the current
                // human interaction to settle, then await the same ordered board
                // queue used by ordinary mutations. The acknowledged row write is
                // therefore the durability point for this layout snapshot.
                var wait = Stopwatch.StartNew();
                // Polls every 125 ms while dragging or within the idle grace window, rechecking
                // the owner each time; after 15 seconds it throws and ends up as a notice.
                while (_isDragging || DateTime.UtcNow - _lastTransientInteractionUtc < AutoSaveIdleGraceWindow)
                {
                    if (!IsBoardMutationOwnerCurrent(owner)) return;
                    if (wait.Elapsed > TimeSpan.FromSeconds(15))
                        throw new IOException("Canvas stayed busy before saving.");
                    await Task.Delay(125);
                }
                if (!IsBoardMutationOwnerCurrent(owner)) return;

                // Saves the board, then snapshots the queue tails under the lock and waits up to
                // 20 seconds; a timeout throws and is caught below.
                await SaveBoardAsync(explicitTitle:null, overrideBoardId:null,
                    forceImmediate:false, startAutoExecute:false);
                Task[] outstanding;
                lock (_boardPersistenceQueueLock)
                    outstanding = _boardPersistenceTails.Values.ToArray();
                await Task.WhenAll(outstanding).WaitAsync(TimeSpan.FromSeconds(20));
                if (!IsBoardMutationOwnerCurrent(owner)) return;
                if (SyncStatus == "Save Failed")
                    throw new IOException("The Task checkpoint failed.");
            }
            catch (Exception)
            {
                // The notice is stored as ProductionSaveNotice, which GetProductionSpaceSnapshot
                // joins into its notices.
                TryExecuteBoardOwnerMutation(owner, () =>
                {
                    var root = GetNodeClone(rootId); if (root == null) return;
                    root.Metadata["ProductionSaveNotice"] = "The Task finished, but its latest canvas checkpoint could not be verified. Keep the app open and save the project again.";
                    ReplaceNodeSnapshotWithoutUndo(root, true, true, false);
                });
            }
        }

        /// <summary>
        /// Without a current run owner nothing is written; otherwise full production files, not
        /// only the layout, go to the run's workspace.
        /// </summary>
        private Task CheckpointProductionSpaceAsync(CancellationToken ct)
        {
            var run = _canvasTaskRunOwner.Value;
            if (run == null) return Task.CompletedTask;
            return WriteProductionFilesAsync(run.RootId, run.Board, run.ProductionWorkspace, ct, false);
        }
    }
}
