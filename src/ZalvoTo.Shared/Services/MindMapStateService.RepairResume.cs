/*
 * Decides whether a blocked validation step in a canvas task run may get one more automatic local
 * repair round, and records that round if so. The method reads the saved repair state and a
 * task-panel snapshot, then rejects every graph shape except one blocked, previously failed check
 * feeding a single blocked output. Next it checks the observed failure evidence, the prototype
 * files and their tests, the stop conditions and the remaining request allowance. It then backs up
 * the files, appends a round, saves it and rebuilds the repair graph. Most rejections return false
 * with a notice; cancellation is rethrown.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using OnnxTensor = Microsoft.ML.OnnxRuntime.Tensors.DenseTensor<float>;
using NamedOnnxValue = Microsoft.ML.OnnxRuntime.NamedOnnxValue;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Markdig;
using UglyToad.PdfPig;
using System.Text.Json.Serialization;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Components.Forms;
using System.IO.Compression;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PdfObject = UglyToad.PdfPig.Content.Page;
using UglyToad.PdfPig.DocumentLayoutAnalysis.ReadingOrderDetector;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;
namespace ZalvoTo.Shared.Services;
public partial class MindMapStateService : ZalvoTo.Core.Interfaces.IMindMapService
{
        public async Task<bool> ResumeAutomaticLocalRepairAsync ( global :: System .
        Guid rootId , CancellationToken ct = default )
    {
            // Returns false unless a run owner exists and its production allows at least one
            // repair round.
            if ( _canvasTaskRunOwner.Value is not { } owner ||
            owner.BusinessProduction is not { MaxRepairRounds : > 0 } prod )
            {
                return false;
            }
            try
            {
                // Any failure from the handoff check reaches the catch below and becomes a review
                // notice.
                await VerifyBusinessProductionHandoffAsync( ct );
                LocalRepairState state = await ReadLocalRepairAsync
                (rootId, ct);

                CanvasTaskPanelSnapshot snapshot =
GetCanvasTaskPanelSnapshot (
 rootId );
// Holds the step ids that failed in earlier rounds; with no saved state it is empty, so no step
// qualifies below.
HashSet<Guid> history = state?.Rounds.Select ( r => r.FailedId ).ToHashSet() ?? new();
// Keeps blocked steps that failed before and are not yet counted as repaired; exactly one must
// remain.
HashSet<Guid> repaired = CanvasTaskOutcomePolicy.RepairedValidationIds( snapshot.Steps); CanvasTaskPanelStep[] review = snapshot.Steps.Where( step=>StringComparer.Ordinal.Equals ( step.Status, "blocked" ) &&
history . Contains ( step .Id ) && !repaired .Contains ( step.Id ) ). ToArray( );
if ( review.Length!=1 )
{
   return false;
}
CanvasTaskPanelStep check= review[0];
CanvasTaskPanelStep[] outputs=snapshot.Steps.Where ( s => s.Kind == "output")
.ToArray ();
// The only output must be blocked and depend on the check, the check must have one predecessor,
// the graph may hold at most 22 steps, and no step may be failed or unsettled.
if ( outputs.Length!=1||outputs[0].Status!= "blocked"||
!outputs[0].After.Contains(check.Id)||check.After.Count!=1||
snapshot.Steps.Count>22||
snapshot.Steps.Any(s=>s.Status is MediaGenerationStatusFailed or "partial"or
"cancelled" or "uncertain" or "waiting-user")
)
{
    return false;
}
// Single throws if zero or several steps follow the check, and the catch turns that into a notice.
CanvasTaskPanelStep repair = snapshot.Steps.Single( s => s.After.Contains( check.Id ));
if ( repair.Status!=MediaGenerationStatusCompleted ||
     repair.Kind is not ( "execute" or "revise" ))
{
    return false;
}
// Only completion-check or completion-claim steps may follow the output.
if ( snapshot.Steps.Any( s => s . After.Contains ( outputs[0].Id ) &&
                 s.Kind is not "completion-check"
                 and not "completion-claim" ))

{
    return false;
}
NodeModel node = GetNodeClone( check.Id);
// Evidence is used only from a run whose source mode was workspace-agent.
if ( !StringComparer.Ordinal.Equals ( node.Metadata.GetValueOrDefault (
 "AutomationLastRunSourceMode"),"workspace-agent")) return false;
    string command =
node.Metadata.GetValueOrDefault ( "AutomationLastOutput" )
        ?? string.Empty;
   LocalRepairObservation observation = TaskLocalRepair.ReadObservation ( node.Metadata.GetValueOrDefault ( "TaskLocalValidationV1"),command );
if ( !TaskLocalRepair.HasObservedFailure( observation ) )
{       SetLocalRepairNotice(rootId,
"Required validation did not have complete observed command evidence. Review that blocker; no speculative code repair was started." ); return false;
}
// Ordinal path order keeps the SourceHash input stable between calls.
var changedFiles = InputTaskFiles( node ).Where(f=>f.Kind=="prototype")
.OrderBy(f=>f.Path,StringComparer.Ordinal).ToArray();

// Needs between one and DeltaSaveMaxChangedNodes files, at most 3,000,000 bytes in total, and at
// least one path that IsTest accepts.
if (changedFiles.Length<1||changedFiles.Length>DeltaSaveMaxChangedNodes
||changedFiles.Sum(f=>f.Bytes)>3_000_000L
||!changedFiles.Any(f=>TaskLocalRepair.IsTest(f.Path)))
{
    SetLocalRepairNotice(rootId,"Automatic repair needs existing protected tests and at most 64 source files / 3 MB. Original work is preserved for review.");
    return false;
}
string failureKey=TaskLocalRepair.FailureKey(observation);
string workspaceHash=TaskLocalRepair.SourceHash(changedFiles);
// A non-null reason from the saved rounds, round limit, workspace hash or failure key ends the
// attempt.
string? stop=TaskLocalRepair.StopReason(state,prod.MaxRepairRounds,workspaceHash,failureKey);
if(stop!=null)
{
    SetLocalRepairNotice(rootId,stop);
    return false;
}
if(!HasTaskRequestAllowance(rootId))
{
    throw new IOException("Automatic repair needs the original bounded request allowance.");
}
TaskRequestUsageState usage=(await ReadRequestUsageAsync(rootId,owner.Board,ct)).Item1;
// Uses the latest grant's limit; three more requests must fit, so a limit of 10 allows 7 past
// attempts but not 8.
if(TaskRequestUsagePolicy.Denial(usage,_requestUsageClock.GetUtcNow(),owner.RunId)!=null
||usage.Attempts.Count+3>usage.Grants[^1].RequestLimit)
{
    SetLocalRepairNotice(rootId,"Repair, recheck and delivery need three remaining requests in the original allowance. No budget was reset or increased.");
    return false;
}
// The stamp is taken before the backups; if it changes during the writes, the method stops by
// cancellation.
string ownerHash=OutputRevisionGraphStamp(rootId);
Guid repairId=Guid.NewGuid();
List<TaskProducedFile> backups=new();
foreach(TaskProducedFile f in changedFiles)
{
    byte[] bytes=await VerifyTaskFileAsync(f,prod.Project,ct);
    // Swaps the prototype prefix for repair-history plus the round id, so
    // "<root>/prototype/src/a.cs" becomes "<root>/repair-history/<id>/src/a.cs".
    string backupPath=TaskProducedFiles.RootFolder(rootId)+"/repair-history/"+repairId
        .ToString("N")+"/"+f.Path[(TaskProducedFiles.RootFolder(rootId)+"/prototype/").Length..];
    await WriteNewTaskBytesAsync(rootId,prod.Project,backupPath,bytes,ct);
    backups.Add(f with{Path=backupPath,Kind="repair-backup"});
}
if(OutputRevisionGraphStamp(rootId)!=ownerHash)
    throw new OperationCanceledException(ct);
string instruction=state?.Rounds[0].Instruction??ResolveBusinessAutomationInstruction(node);
// Oversized evidence aborts the round instead of being cut down.
if(instruction.Length>6_000||command.Length>12_000)
    throw new IOException("Full repair evidence exceeds the supported size; it was not truncated.");
var newRound=new LocalRepairRound
(
    repairId,
    check.Id,
    repair.Id,
    outputs[0].Id,
    Guid.NewGuid(),
    Guid.NewGuid(),
    instruction,

    command,
    CanvasImageBatchPolicy.Hash(command),
    failureKey,
    workspaceHash,
    changedFiles,
    backups.ToArray(),
    state?.Rounds[0].RequiredCommands??observation.Checks.Select(c=>c.Command).Distinct(StringComparer.Ordinal).ToArray(),
    outputs[0].After.ToArray(),
    "requested"
);
// Keeps the earlier rounds in order, adds the new one, and stores a hash of the root's production
// metadata.
var next=new LocalRepairState
(
 1,rootId,CanvasImageBatchPolicy.Hash(GetNodeClone(rootId).Metadata["CanvasBusinessProductionV1"]),(state?.Rounds??Array.Empty<LocalRepairRound>()).Append(newRound)
.ToArray()
);
// The previous state's JSON is passed along with the new state.
await SaveLocalRepairAsync(next,state==null?null:TaskLocalRepair.Json(state),ct);
await RecoverLocalRepairGraphAsync(rootId,ct);
SetLocalRepairNotice(rootId,$"Added local repair {next.Rounds.Length}/{prod.MaxRepairRounds} and independent recheck. Original code snapshot, tests, failed evidence and request allowance are preserved.");
return true;      
 
 }
 catch(OperationCanceledException){throw;}catch(Exception ex)
 {
     // The exception message is clipped to 350 characters before it is shown.
     SetLocalRepairNotice(rootId,"Local repair requires review. No uncertain action was replayed: "+ProductionSpacePolicy.Clip(ex.Message,350));
     return false;
 }
 }
}
