/*
 * Holds the state and small checks used by canvas task runs: recording and recovering a paid video
 * request, scanning a prototype folder into bounded file records, matching program-run blocks to
 * occurrences, releasing shared code-project slots, filtering nodes and usages, and guarding
 * canvas creation. Video recording re-reads the stored state and compares its hash with the
 * approved one before it saves, and only then marks the step node as running. Recovery holds
 * _taskVideoGate for the whole attempt and passes a callback that re-checks the run, board
 * ownership and source stamp.
 */
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using Markdig;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;
public partial class MindMapStateService : IMindMapService
{
sealed partial class TaskVideoRequestRecorder
{
internal async Task RecordVideoRequestAsync()
{
videoApproval.EnsureCurrent(); (videoApproval.state,videoApproval.previous)=await videoApproval.service.ReadVideoStateAsync(videoApproval.p.RootId,videoApproval.p.StepId,videoApproval.consent.Workspace,token);
// The save goes ahead only if the stored state still hashes to the approved value and fewer than
// five requests are recorded; with four entries the fifth is added, and with five this throws.
if(CanvasImageBatchPolicy.Hash(videoApproval.previous)!=videoApproval.consent.StateHash || videoApproval.state.RequestHistory.Count>=5) throw new IOException("The approved video state changed.");
// The request id is appended to RequestHistory, which is what the five-entry cap above counts.
videoApproval.state.RequestId=videoApproval.consent.Quote.RequestId; videoApproval.state.RequestHistory.Add(videoApproval.state.RequestId); videoApproval.state.UserId=videoApproval.consent.Quote.UserId; videoApproval.state.Points=videoApproval.p.Points; videoApproval.state.Size=videoApproval.p.Size; videoApproval.state.Seconds=videoApproval.p.Seconds; videoApproval.state.SelectedImage=videoApproval.consent.ImageId; videoApproval.state.Status="requesting"; videoApproval.state.Notice="Video request is being sent. Closing this view does not repeat or cancel provider work.";
// Durably record the owned quote before starting the paid operation.
await videoApproval.service.SaveVideoStateAsync(videoApproval.state,videoApproval.previous,videoApproval.consent.Workspace,videoApproval.consent.Board,token);
// The node is updated only after the state is saved; a missing node is treated as cancellation.
var requested=videoApproval.service.GetNodeClone(videoApproval.p.StepId)??throw new OperationCanceledException(token); requested.Metadata["AutomationRunState"]="running"; requested.Metadata["AutomationLastRunStatus"]="running"; requested.Metadata["AutomationLastRunStatusLabel"]="Video request in progress"; requested.Metadata["AutomationLastOutput"]=videoApproval.state.Notice; requested.Metadata["AutomationLastRunSummary"]=videoApproval.state.Notice; videoApproval.service.ReplaceNodeSnapshotWithoutUndo(requested,true,true,true);
}
}
sealed class TaskVideoRecovery
{
/// <summary>
/// These fields are set by the caller before RecoverAsync runs; failure is filled only when
/// recovery throws.
/// </summary>
public CancellationToken ct; public MindMapStateService service; public BoardMutationOwner board; public Guid root,step; public string stamp, workspace; public TaskVideoState state; public NodeModel original; public string failure;
/// <summary>
/// Throws if the token is cancelled, the board owner changed, or the step's source stamp no longer
/// matches the captured stamp.
/// </summary>
internal void EnsureCurrent(){ct.ThrowIfCancellationRequested(); if(!service.IsBoardMutationOwnerCurrent(board) || service.VideoSourceStamp(root,step,true)!=stamp) throw new InvalidOperationException("The video work changed during recovery.");}
/// <summary>
/// Returns true only when a completed result was stored as a file and the task continued; any other
/// outcome returns false or rethrows cancellation.
/// </summary>
internal async Task<bool> RecoverAsync(CancellationToken token)
{
await service._taskVideoGate.WaitAsync(token);
// On any exception the failure text is recorded and the video kept for review, passing
// CancellationToken.None when cancelled so that save still runs; cancellation is rethrown with its
// original stack, other errors return false, and the gate is always released.
try
{
EnsureCurrent(); state=(await service.ReadVideoStateAsync(root,step,workspace,token)).Item1;
// The callback lets the recovery call re-run both the canvas-run check and EnsureCurrent.
var result=await service._calsaVex.RecoverVideoResultAsync(state.RequestId,state.UserId,token,()=>{service.EnsureCanvasTaskRunCurrent(token);EnsureCurrent();});
if(result.Status==MediaGenerationStatusCompleted){await service.CompleteTaskVideoFileAsync(original,state,result.Result,workspace,board,token);await service.ContinueAfterTaskVideoAsync(root,token);return true;}
// The previous state is re-read just before saving. "failed" or "quoted" become "rejected"; any
// other non-completed status becomes "unconfirmed", and neither path sends a new request.
var previous=(await service.ReadVideoStateAsync(root,step,workspace,token)).Item2;state.Status=result.Status is MediaGenerationStatusFailed or "quoted"?"rejected":"unconfirmed";state.Notice=result.Status is MediaGenerationStatusFailed or "quoted"?"The server has no completed video for this request. Review a new quote to try again; nothing was automatically resent. Check your account for billing status.":"The saved request is still running or unconfirmed. No new video request was sent. Check it again later.";
await service.SaveVideoStateAsync(state,previous,workspace,board,token);service.SetVideoReviewStatus(root,step,state.Notice);return false;
}
catch(Exception exception){failure=VideoFailure(exception);await service.KeepVideoForReviewAsync(root,step,workspace,board,failure,token.IsCancellationRequested?CancellationToken.None:token);if(exception is OperationCanceledException)ExceptionDispatchInfo.Capture(exception).Throw();return false;}
finally{service._taskVideoGate.Release();}
}
}
sealed class PrototypeSourceScan
{
public int visited; public MindMapStateService service; public CanvasBusinessProductionRun p; public CancellationToken ct; public HashSet<string> allowedExtensions; public List<TaskProducedFile> files; public long total; public NodeModel result; public HashSet<string> sourceExtensions;
internal async Task CollectAsync(string relative,int depth)
{
// visited counts directories across the whole scan, so more than 80 folders or a depth past 8
// aborts it.
if(depth>8 || ++visited>80) throw new IOException("The prototype source tree exceeds its bounded review size.");
await service.RequireTaskFilesWorkspaceAsync(p.RootId,ct,p.Project);
var entries=await service._bridgeService.ListDirectoryAsync(p.Project+"/"+relative,ct)??throw new IOException("The prototype folder could not be inspected.");
// Ordinal sorting keeps the file order the same between scans.
foreach(var entry in entries.OrderBy(e=>e.Name,StringComparer.Ordinal))
{
var path=relative+"/"+entry.Name; if(!TaskProducedFiles.SafePath(path,p.RootId)) continue;
// Dependency, build and test-output folders are skipped without counting toward the limits.
if(entry.IsDirectory){if(entry.Name is "node_modules" or "bin" or "obj" or "dist" or "coverage" or "test-results") continue; await CollectAsync(path,depth+1); continue;}
if(!entry.IsFile || !allowedExtensions.Contains(Path.GetExtension(entry.Name))) continue;
// Limits are 128 files, 1 to 2,000,000 bytes each and 12,000,000 bytes in total; for example, a
// total of 11,500,000 plus a 600,000-byte file gives 12,100,000 and throws.
if(files.Count>=128 || entry.Size<1 || entry.Size>2000000 || total+entry.Size>12000000) throw new IOException("The prototype source files exceed the bounded verification size.");
var bytes=await service._bridgeService.ReadFileBytesAsync(p.Project+"/"+path,ct);
// A read length that differs from the listed size means the file changed after listing.
if(bytes==null || bytes.Length!=entry.Size) throw new IOException("A prototype file changed while its result was recorded.");
total+=bytes.Length; files.Add(new TaskProducedFile(path,p.RootId,result.Id,result.Id,"prototype",entry.Name,path,CanvasImageBatchPolicy.Hash(bytes),bytes.Length,0,0));
}
}
/// <summary>
/// Matches by extension, so only files whose extension is in sourceExtensions count as source.
/// </summary>
internal bool IsSourceFile(TaskProducedFile file)=>sourceExtensions.Contains(Path.GetExtension(file.Name));
}
sealed class ProgramRunBusyCheck
{
public MindMapStateService service; public TaskBusinessProgramRun run;
internal bool IsBlockBusy(TaskBusinessProgramBlock block)=>service.IsCanvasTaskBusy(block.Id);
}
sealed class ProgramRunBlockMatch
{
public TaskBusinessProgramRunBlockState state; public ProgramRunBusyCheck runScope;
/// <summary>
/// Both the run id and the block id must match.
/// </summary>
internal bool Matches(TaskBusinessProgramOccurrence occurrence)=>occurrence.ProgramRunId==runScope.run.Id && occurrence.BlockId==state.BlockId;
}
sealed class WorkBindingFilter
{
public Guid? planId;
/// <summary>
/// With no planId any node carrying the work-binding key matches; otherwise only that node does.
/// </summary>
internal bool Matches(NodeModel node)=>(!planId.HasValue || node.Id==planId.Value) && node.Metadata.ContainsKey("CanvasBusinessWorkBindingV1");
}
sealed class LatestProgramRun
{
public TaskBusinessProgramRun latest;
}
sealed class LatestRunBlockMatch
{
public TaskBusinessProgramRunBlockState block; public LatestProgramRun latestRun;
internal bool IsLatestOccurrence(TaskBusinessProgramOccurrence occurrence)=>occurrence.ProgramRunId==latestRun.latest.Id && occurrence.BlockId==block.BlockId;
/// <summary>
/// Reusable work is a "work" occurrence of the same block that has a task root and did not itself
/// come from reuse.
/// </summary>
internal bool IsReusableWork(TaskBusinessProgramOccurrence occurrence)=>occurrence.BlockId==block.BlockId && occurrence.Kind=="work" && occurrence.Trigger!="reused-result" && occurrence.TaskRootId!=Guid.Empty;
}
sealed class CodeProjectSlotLease
{
public bool entered; public CodeProjectSlot slot; public MindMapStateService service; public CanvasCodeProjectBinding project;
internal void Release()
{
if(entered) slot.Gate.Release();
// The user count drops even when the gate was never entered; the last user removes the slot and
// disposes its gate.
lock(service._lock){if(--slot.Users==0){service._canvasCodeProjectSlots.Remove(project.Id);slot.Gate.Dispose();}}
}
}
sealed class SettledUsageFilter
{
public TaskRequestUsageState[] usages;
internal bool IsSettled((NodeModel Node,int Index) item)
{
// A node that has run but has no usage record is unsettled; a not-run node with no record counts
// as settled.
if(CanvasTaskOutcomePolicy.State(item.Node)!="not-run" && usages[item.Index]==null) return false;
// With a record, every attempt needs both a cost and a settle time.
var usage=usages[item.Index]; return usage==null || usage.Attempts.All(a=>a.CostUsd.HasValue && a.SettledAt.HasValue);
}
}
sealed class BusinessSpaceFilter
{
public string space;
/// <summary>
/// A null space matches no node.
/// </summary>
internal bool InSpace(NodeModel node)=>space!=null && node.Metadata.GetValueOrDefault("CanvasBusinessSpaceV1")==space;
}
sealed class CanvasCreationGuard
{
public bool edited; public Func<bool> requestCurrent; public MindMapStateService service; public BoardMutationOwner owner; public long navigation; public Func<bool> restoredNotice;
internal void MarkEdited(){edited=true;}
/// <summary>
/// Any edit, stale request, new board owner or later navigation makes the guard stale;
/// Interlocked.Read gives an atomic read of the 64-bit counter.
/// </summary>
internal bool IsCurrent()=>!edited && requestCurrent() && service.IsBoardMutationOwnerCurrent(owner) && navigation==Interlocked.Read(ref service._canvasNavigationRequest);
internal void EnsureCurrent(){if(!IsCurrent()) throw new OperationCanceledException();}
/// <summary>
/// Unlike IsCurrent, this ignores edits and board ownership and checks only the request and
/// navigation.
/// </summary>
internal void CaptureRestoredNotice(){if(requestCurrent() && navigation==Interlocked.Read(ref service._canvasNavigationRequest)) restoredNotice=service.CaptureCanvasCreationViewGuard();}
}
sealed partial class NewCanvasStorageCommit
{
public Action commitStorage; public CanvasCreationGuard guard;
}
}
