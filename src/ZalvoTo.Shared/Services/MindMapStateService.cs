/*
 * Maps canvas workspace nodes to the task that last ran their work under a business program, and
 * checks whether another work cycle can be prepared. ReadCanvasOperationAlias builds a per-root
 * projection of each block's latest receipt from the program's runtime metadata. That projection
 * is cached by the raw runtime and definition strings, and the cache is dropped when the board
 * mutation owner changes. Task resolution, status and folding all read from it.
 * PrepareCanvasBusinessOperation uses ReadCanvasOperationState to require a fully completed
 * previous run and enough allowance. It then widens the selection along edges, verifies every
 * recorded result, and stores a single ticket with a stamp of the current evidence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services
{
    public partial class MindMapStateService : IMindMapService {
        /// <summary>
        /// Returns (Guid.Empty, null) when the node is missing, is itself an occurrence root, or
        /// has no follow-up seed. Otherwise it returns the program root, plus the alias for id when
        /// id is one of that program's blocks.
        /// </summary>
        private (Guid RootId, OperationAlias? Alias) ReadCanvasOperationAlias(Guid id) {
            // Derived read model only; the hashed program remains the source and
            // its receipt is still revalidated before work is reused.
            var node = GetNodeClone(id);
            if (node == null || TaskBusinessProgramRuntimePolicy.IsOccurrenceRoot(node) ||
                !node.Metadata.TryGetValue("CanvasWorkspaceFollowUpV1", out var raw))
                return (Guid.Empty, null);
            // The explicit occurrence program root wins when it parses as a Guid. Otherwise the
            // seed's ProposalId is used, and Guid.Empty when neither is present.
            var root = Guid.TryParse(
                node.Metadata.GetValueOrDefault("TaskBusinessProgramOccurrenceProgramRoot"),
                out var occurrenceProgram) ? occurrenceProgram
                : JsonSerializer.Deserialize<CanvasFollowUpSeed>(
                    raw,CanvasWorkspaceRevisionPolicy.Json)?.ProposalId ?? Guid.Empty;
            var program = GetNodeClone(root);
            var runtimeRaw = program?.Metadata.GetValueOrDefault("TaskBusinessProgramRuntimeV1") ?? "";
            // A plain substring check skips full parsing when no canvas operation was ever
            // recorded; the root is still returned with a null alias.
            if (!runtimeRaw.Contains("\"canvasOperation\"", StringComparison.Ordinal))
                return (root, null);
            var gate = CaptureBoardMutationOwner();
            // The cache belongs to one board mutation owner; once that owner is no longer current,
            // every projection is discarded and the new owner is recorded.
            if (!IsBoardMutationOwnerCurrent(_operationProjectionOwner)) { _operationProjections.Clear(); _operationProjectionOwner = gate; }
            var definitionRaw = program!.Metadata.GetValueOrDefault("TaskBusinessProgramV1") ?? "";
            // A cached projection is reused only while both raw metadata strings are identical, so
            // any textual change to either forces a rebuild.
            if (!_operationProjections.TryGetValue(root, out var projection) ||
                projection.Runtime != runtimeRaw || projection.Definition != definitionRaw) {
                var definition = TaskBusinessProgramPolicy.Read(definitionRaw, root);
                var state = TaskBusinessProgramRuntimePolicy.Read(runtimeRaw,definition);
                // First() throws InvalidOperationException when the runtime has no runs; public
                // callers catch that type.
                var latest = state.Runs.OrderByDescending(r=>r.StartedAt).First();
                var items = new Dictionary<Guid,OperationAlias>();
                foreach (var block in latest.Blocks) {
                    // Takes the highest-Sequence receipt for this block, limited to the latest
                    // run.
                    var receipt = state.Occurrences
                        .Where(o=>o.ProgramRunId==latest.Id && o.BlockId==block.BlockId)
                        .OrderByDescending(o=>o.Sequence).FirstOrDefault();
                    var original = receipt == null ? null : CanvasBusinessOperationsPolicy.OriginalReceipt(state,receipt);
                    // Observed task roots come from every run, not only the latest, and leave out
                    // reused results and receipts with an empty task root.
                    var observed = state.Occurrences
                        .Where(o=>o.BlockId==block.BlockId && o.Kind=="work" &&
                            o.Trigger!="reused-result" && o.TaskRootId!=Guid.Empty)
                        .Select(o=>o.TaskRootId).Distinct().ToArray();
                    // Without a receipt, TaskId falls back to the block id and ReceiptId stays
                    // empty; ResolveCanvasOperationTask treats that as unresolved.
                    items[block.BlockId]=new OperationAlias(
                        original?.TaskRootId??block.BlockId, original?.Id??Guid.Empty,
                        block.Status, observed);
                }
                projection=new OperationProjection(runtimeRaw,definitionRaw,items);
                // Simple size cap: on reaching 64 roots the whole cache is cleared before the new
                // entry is added.
                if (_operationProjections.Count >= 64) _operationProjections.Clear();
                _operationProjections[root]=projection;
            }
            return (root, projection.Items.GetValueOrDefault(id));
        }
        /// <summary>
        /// Returns the aliased task id only when that task's metadata names the same receipt, this
        /// block and this program root, all in "D" Guid format. In every other case, including
        /// parse failures, it returns the input id.
        /// </summary>
        public Guid ResolveCanvasOperationTask(Guid id) {
            try {
                var (rootId, alias) = ReadCanvasOperationAlias(id);
                if (alias == null || alias.TaskId == Guid.Empty ||
                    alias.ReceiptId == Guid.Empty) return id;
                var task = GetNodeClone(alias.TaskId);
                return task?.Metadata.GetValueOrDefault(
                        "TaskBusinessProgramOccurrenceId") == alias.ReceiptId.ToString("D") &&
                    task.Metadata.GetValueOrDefault(
                    "TaskBusinessProgramOccurrenceBlockId") == id.ToString("D") &&
                    task.Metadata.GetValueOrDefault(
                    "TaskBusinessProgramOccurrenceProgramRoot") == rootId.ToString("D")
                    ? task.Id : id;
            } catch (Exception ex) when (
                ex is JsonException or InvalidOperationException) { return id; }
        }
        /// <summary>
        /// Null means no alias could be read; a parse or lookup failure reports "unconfirmed"
        /// instead.
        /// </summary>
        public string? ReadCanvasOperationWorkStatus(Guid id) {
            try { return ReadCanvasOperationAlias(id).Alias?.Status; }
            catch (Exception ex) when (
                ex is JsonException or InvalidOperationException) { return "unconfirmed"; }
        }
        /// <summary>
        /// A preparation node folds only when the status is null or completed, it is not a repeat
        /// and not marked for review, and its resolved task is idle with a completed outcome. Any
        /// other status, or a parse failure, leaves it unfolded.
        /// </summary>
        public bool IsCanvasPreparationFolded(Guid id) {
            if (CanvasOperationShowAll) return false;
            try {
                var node=GetNodeClone(id); if(node?.Metadata.ContainsKey("CanvasWorkspaceFollowUpV1")!=true) return false;
                var role=CanvasBusinessOperationsPolicy.Read(node);
                var item=ReadCanvasOperationWorkStatus(id);
                return item==null||item==MediaGenerationStatusCompleted
                    ? !(role.Kind=="repeat" || role.NeedsReview || IsCanvasTaskBusy(ResolveCanvasOperationTask(id))) &&
                      GetNodeClone(ResolveCanvasOperationTask(id))is {} child &&
                      CanvasTaskOutcomePolicy.State(child)==MediaGenerationStatusCompleted
                    : false;
            }
            catch(Exception ex) when(ex is JsonException or InvalidOperationException) { return false; }
        }
        /// <summary>
        /// An empty string means the next cycle could be prepared now; otherwise the text is the
        /// message of the first failed check.
        /// </summary>
        public string CanvasOperationHoldReason(Guid proposalId) {
            try { ReadCanvasOperationState(proposalId); return ""; }
            catch(Exception ex) when(ex is JsonException or InvalidOperationException) { return ex.Message; }
        }
        /// <summary>
        /// Checks run in a fixed order (settled board, definition, binding, previous run, history
        /// limits, seeds, allowance), so the first failure decides the message.
        /// </summary>
        private (TaskBusinessProgram definition,TaskBusinessProgramRuntime state,TaskBusinessProgramRun previous,
            CanvasBusinessExecutionBudget budget) ReadCanvasOperationState(Guid proposalId) {
            var gate=CaptureBoardMutationOwner();
            if(!gate.IsSettled) throw new InvalidOperationException("Wait for the original Canvas to load.");
            var definition=GetTaskBusinessProgram(proposalId)??throw new InvalidOperationException("The business definition is missing.");
            CanvasBusinessWorkPolicy.ValidateBinding(GetNodeClone(proposalId)!.Metadata.GetValueOrDefault("CanvasBusinessWorkBindingV1")??"",definition);
            var state=ReadOrCreateTaskBusinessProgramRuntime(definition);
            var previous=state.Runs.OrderByDescending(r=>r.StartedAt).FirstOrDefault();
            // With no runs at all, previous is null and previous?.Status differs from completed,
            // so the method throws rather than dereferencing null. The previous run must also have
            // no reserved requests, no unfinished blocks and an unchanged definition. No run may
            // be waiting, and there must be no active occurrence or recorded settlement.
            if(previous?.Status!=MediaGenerationStatusCompleted || previous.RequestsReserved!=0 ||
               previous.Blocks.Any(b=>b.Status!=MediaGenerationStatusCompleted) ||
               previous.DefinitionJson!=TaskBusinessProgramPolicy.Serialize(definition) ||
               state.Runs.Any(r=>r.Status is "running" or "waiting-event" or "waiting-decision" or "waiting-recovery") ||
               GetActiveTaskBusinessProgramOccurrenceCount(proposalId)>0 ||
               HasProgramSettlement(proposalId,previous.Id,gate))
                throw new InvalidOperationException("Finish or recover the current work round before starting the next one.");
            // History caps: a 128th run is refused, and so is 500 saved occurrences with 13
            // blocks, because 513 exceeds 512.
            if(state.Runs.Count>=128 || state.Occurrences.Count+definition.Blocks.Count>512)
                throw new InvalidOperationException("The saved business history is full. No previous work was deleted.");
            foreach(var block in definition.Blocks)
                RequireCanvasBusinessWorkSeed(block.Id,proposalId,false);
            // The tuple is bound with "is var" so Remaining can be checked inside one expression;
            // a missing allowance throws before that check.
            return(definition,state,previous,
                ReadCanvasBusinessExecutionBudget(proposalId)??
                throw new InvalidOperationException("The original business allowance is missing."))
                is var operation && operation.Item4.Remaining>=4 ? operation :
                throw new InvalidOperationException("The original business allowance has fewer than four requests left. It was not reset for another cycle.");
        }
        /// <summary>
        /// Finds this block's latest receipt in the previous run and follows it to the original
        /// receipt. It accepts that receipt only if the live panel is idle and completed, its
        /// result hash equals the recorded hash, and the task node still carries matching
        /// occurrence, program and block metadata.
        /// </summary>
        private TaskBusinessProgramOccurrence RequireCanvasOperationResult(TaskBusinessProgram program,TaskBusinessProgramRuntime state,
            TaskBusinessProgramRun previous,Guid blockId) {
            var receipt=state.Occurrences.Where(o=>o.ProgramRunId==previous.Id && o.BlockId==blockId)
                .OrderByDescending(o=>o.Sequence).FirstOrDefault()??throw new InvalidOperationException("A previous work result is missing.");
            var original=CanvasBusinessOperationsPolicy.OriginalReceipt(state,receipt);
            var node=GetNodeClone(original.TaskRootId); var snapshot=GetCanvasTaskPanelSnapshot(original.TaskRootId);
            if(original.Status!=MediaGenerationStatusCompleted || original.ResultSha256==null || snapshot==null ||
               snapshot.Busy || snapshot.Status!=MediaGenerationStatusCompleted ||
               CanvasImageBatchPolicy.Hash(snapshot.Result??"")!=original.ResultSha256 ||
               node?.Metadata.GetValueOrDefault("TaskBusinessProgramOccurrenceId")!=original.Id.ToString("D") ||
               node.Metadata.GetValueOrDefault("TaskBusinessProgramOccurrenceProgramRoot")!=program.RootId.ToString("D") ||
               node.Metadata.GetValueOrDefault("TaskBusinessProgramOccurrenceBlockId")!=blockId.ToString("D"))
                throw new InvalidOperationException("The saved result changed or is not verified. Inspect the original work before reusing it.");
            return original;
        }
        /// <summary>
        /// Hashes the definition, runtime state, block nodes, resolved output nodes, file manifests
        /// and allowance together, so a change to any of them yields a different stamp.
        /// </summary>
        private string CanvasOperationStamp(TaskBusinessProgram program,TaskBusinessProgramRuntime state)=>
            CanvasBusinessPolicy.Hash(JsonSerializer.Serialize(new{Definition=TaskBusinessProgramPolicy.Serialize(program),State=state,
                Workspace=program.Blocks.Select(b=>GetNodeClone(b.Id)), Outputs=program.Blocks.Select(b=>GetNodeClone(ResolveCanvasOperationTask(b.Id))),
            Files=program.Blocks.Select(b=>CanvasOperationFileEvidence(ResolveCanvasOperationTask(b.Id))),
                Budget=ReadCanvasBusinessExecutionBudget(program.RootId)},CanvasWorkspaceRevisionPolicy.Json));
        /// <summary>
        /// Generated children are ordered by Id so the evidence array, and therefore the stamp, is
        /// deterministic. Each manifest must parse, or an InvalidOperationException wraps the parse
        /// error.
        /// </summary>
        private object[] CanvasOperationFileEvidence(Guid rootId) =>
            GetCanvasTaskGeneratedChildNodes(rootId).OrderBy(n=>n.Id).Select(node => {
                var raw=node.Metadata.GetValueOrDefault("TaskProducedFilesV1");try{TaskProducedFiles.Read(raw,rootId,node.Id);}catch(Exception ex) when(ex is JsonException or InvalidOperationException){throw new InvalidOperationException("A preparation file record is invalid. Inspect the original work before reusing it.",ex);}return (object)new{node.Id,Manifest=raw};
            }).ToArray();

        public CanvasOperationReview PrepareCanvasBusinessOperation(Guid proposalId,string input,
            IEnumerable<Guid>? requested=null,int maxRequests=32) {
            EnsureDesktopTaskAdmission();
            // Input is trimmed first, so whitespace-only text counts as empty and is rejected.
            input=(input??"").Trim(); if(input.Length is < 1 or > 6000) throw new InvalidOperationException("Describe this cycle's new input or purpose in 1–6,000 characters.");
            if(maxRequests is < 4 or > 128) throw new InvalidOperationException("Choose a per-cycle limit between 4 and 128 requests.");
            // The gate is captured before the state checks and is kept in the ticket with the
            // stamp.
            var gate=CaptureBoardMutationOwner();var(definition,state,previous,budget)=ReadCanvasOperationState(proposalId);
            // Duplicate ids, or ids that are not blocks of this definition, reject the whole
            // request.
            var requestedIds=(requested??Array.Empty<Guid>()).ToArray(); if(requestedIds.Distinct().Count()!=requestedIds.Length || requestedIds.Any(id=>definition.Blocks.All(b=>b.Id!=id))) throw new InvalidOperationException("Choose original work from this business only.");
            var ordinary=definition.Blocks.ToDictionary(b=>b.Id,b=>ReadCanvasWorkLifecycle(b.Id));
            // Selection starts as the requested blocks plus every block whose lifecycle kind is
            // "repeat".
            var selected=requestedIds.Concat(definition.Blocks.Where(p=>ordinary[p.Id].Kind=="repeat").Select(p=>p.Id)).ToHashSet();
            if(selected.Count==0) throw new InvalidOperationException("Choose recurring or explicitly requested work. Nothing needs another execution yet.");
            // Repeats passes over the edges until nothing is added, so for A→B→C with A selected,
            // both B and C become selected whatever the edge order.
            var changed=true; while(changed){changed=false;foreach(var edge in definition.Edges)if(selected.Contains(edge.FromId)&&selected.Add(edge.ToId))changed=true;}
            var items=new List<CanvasOperationItem>();
            foreach(var block in definition.Blocks){
                // Every block's recorded result must verify, including selected ones; pick is true
                // for blocks that will reuse their result.
                RequireCanvasOperationResult(definition,state,previous,block.Id);var pick=!selected.Contains(block.Id);
                if(pick&&ordinary[block.Id].NeedsReview) throw new InvalidOperationException("Preparation marked for review must be explicitly refreshed: "+block.Title);
                // The reason is chosen in priority order: reuse, explicit request, recurring, then
                // refreshed because an upstream block was selected.
                items.Add(new(block.Id,block.Title,ordinary[block.Id].Kind,pick,
                    pick?"Reuse the recorded result":requestedIds.Contains(block.Id)?"Requested for this cycle":ordinary[block.Id].Kind=="repeat"?"Runs each cycle":"Required input is being refreshed"));
            }
            // The cycle limit is the smaller of maxRequests and the remaining allowance, so 32
            // requested with 10 left gives 10. The review expires ten minutes after the current
            // UTC time.
            var review=new CanvasOperationReview(Guid.NewGuid(),proposalId,previous.Id,budget.Remaining,Math.Min(maxRequests,budget.Remaining),items.ToArray(),DateTimeOffset.UtcNow.AddMinutes(10));
            // Only one ticket is kept, so preparing again replaces any earlier review.
            _canvasOperationTicket=new(review,gate,input,requestedIds,CanvasOperationStamp(definition,state));return review;
        }
    }
}
