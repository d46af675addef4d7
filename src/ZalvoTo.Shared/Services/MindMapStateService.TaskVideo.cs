/*
 * Runs video-generation steps inside a canvas Task as a gated flow: a step first saves a
 * TaskVideoState holding its prompt and image references, a quote request stores a time-limited
 * consent keyed by a preview token, and redeeming that token sends the creation request, while a
 * separate recovery path checks a request that was sent but not confirmed. Both the apply and
 * recover paths end in CompleteTaskVideoFileAsync, which inspects the returned media through a
 * JavaScript module, writes the video and a JSON record under the Task's produced-files folder and
 * patches the step node. The board mutation owner captured at the start of each call, the source
 * stamp and the hash of the saved state JSON are rechecked after awaits, so a board switch or an
 * edit aborts the work instead of overwriting newer data. The trailing helpers bound concurrent
 * Task work with a per-root semaphore plus a service-wide one, and parse saved work traces.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.JSInterop;
using Supabase.Postgrest.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Models;
namespace ZalvoTo.Shared.Services;
public partial class MindMapStateService : IMindMapService
{
 /// <summary>
 /// Prepares a video step without calling the video service: it saves the brief and references and
 /// returns a needs-review result, leaving quoting and spending to a later, explicit user action.
 /// </summary>
 private async Task<BusinessAutomationExecutionResult> ExecuteTaskVideoGateAsync(NodeModel node,string instruction,IReadOnlyList<string> inbound,IReadOnlyList<BusinessAutomationContextSource> context,DateTime ranAt,CancellationToken ct)
 {
  // Nodes that are not generated Task children take the generic media-prompt path with the
  // "video-generate" kind instead of the gated flow.
  if(!IsBusinessAutomationGeneratedTaskChild(node))return await ExecuteBusinessAutomationMediaPromptAsync(node,"video-generate",instruction,inbound,context,ranAt,ct);
  var root=TaskRootFor(node);var board=CaptureBoardMutationOwner();var workspace=await RequireTaskFilesWorkspaceAsync(root,ct);
  // Counts the root's generated children tagged "video-generate"; for example six such children
  // exceed five and the step is refused before any state is written.
  if(GetCanvasTaskGeneratedChildNodes(root).Count(n=>n.Metadata.GetValueOrDefault("AutomationInferredKind")=="video-generate")>5)throw new InvalidOperationException("Use up to five separately reviewed video steps in one Task.");
  // Ordering the context by NodeId keeps stableText identical whatever order the sources arrive
  // in, so the same inputs always produce the same prompt text.
  context=StableMixedImageContext(root,context);var stableText=string.Join("\n",context.OrderBy(c=>c.NodeId).Select(c=>c.NodeId+":"+c.Excerpt));
  // This stamp is stored as InputHash and compared on every later run; a changed stamp means the
  // saved request no longer matches its inputs.
  var inputHash=VideoSourceStamp(root,node.Id,false);
  // When the node already carries TaskVideoProductionV1 metadata the saved state is reused rather
  // than rebuilt, and a completed file is re-verified first; a checkpoint without that metadata is
  // treated as foreign and the step refuses to replace it.
  if(node.Metadata.ContainsKey("TaskVideoProductionV1")){var (existing,_)=await ReadVideoStateAsync(root,node.Id,workspace,ct);if(existing.InputHash!=inputHash)throw new InvalidOperationException("Video references or instructions changed. Keep the existing result and prepare a new video step.");if(existing.Status=="completed"){await VerifyTaskFileAsync(existing.File,workspace,ct);return VideoExecutionResult(existing);} return VideoExecutionResult(existing);} if(await ReadTaskCheckpointAsync(root,workspace,TaskVideo.Checkpoint(node.Id),ct)!=null)throw new IOException("A previous video checkpoint exists. It was not replaced.");
  // The brief is capped at 16,000 characters and screened for secrets before any state exists, so
  // a rejected brief leaves nothing saved.
  var prompt="Create ONE short video.\nVideo instructions:\n"+instruction+"\nCompleted upstream material:\n"+FormatBusinessAutomationInputs(inbound,0,6)+"\nSelected context:\n"+stableText; if(prompt.Length>16000||ProjectLaunchPolicy.ContainsSecret(prompt))throw new InvalidOperationException("Use a shorter video brief without private credentials.");
  // WorkspaceToken records the workspace this state belongs to; PrepareTaskVideoAsync later passes
  // it back to RequireLaunchWorkspaceAsync to confirm the same workspace.
  var state=new TaskVideoState{RootId=root,StepId=node.Id,WorkspaceToken=ProjectLaunchPolicy.WorkspaceToken(workspace),InputHash=inputHash,Prompt=prompt};
  // Image input files are verified and added with the fixed MIME type "image/png"; other file
  // kinds are not used as references.
  foreach(var input in InputTaskFiles(node).Where(f=>f.Kind=="image")){var bytes=await VerifyTaskFileAsync(input,workspace,ct);await AddTaskVideoReferenceAsync(state,workspace,bytes,"image/png",input.Name,ct);}
  var selectedImages=BuildSelectedMediaContext(ResolveCanvasTaskReferenceNodeIds(node,context)).SelectedImages;
  // Selected canvas images supply their own bytes and MIME type, and an image without a file name
  // is labelled "Reference".
  foreach(var image in selectedImages){var (bytes,mime)=await ResolveSelectedMediaBytesAsync(image,ct);await AddTaskVideoReferenceAsync(state,workspace,bytes,mime,image.FileName??"Reference",ct);}
  // No saved state was read on this path, so null is passed as the previous JSON.
  await SaveVideoStateAsync(state,null,workspace,board,ct);
  return VideoExecutionResult(state);
 }
 /// <summary>
 /// Maps a state to an automation result: only "completed" yields the completed status with the
 /// three media and file tool tags; any other status yields "needs-review" with the
 /// HumanReview.Gate tag.
 /// </summary>
 private BusinessAutomationExecutionResult VideoExecutionResult(TaskVideoState state){var body=TaskVideo.Summary(state);var status=state.Status=="completed"?"completed":"needs-review";var reason=state.Status=="completed"?"Video file saved":"Review video creation";return BuildBusinessAutomationExecutionResult(body,status,reason,"task-video-production",0,false,false,"",state.Status=="completed"?["Media.VideoFile","Files.HashVerified","Media.PlaybackChecked"]:["HumanReview.Gate"],"",TaskVideo.Summary(state));}
 /// <summary>
 /// Quotes a saved video request without spending points and returns a preview whose token must be
 /// redeemed by ApplyTaskVideoAsync. An empty imageId means text-to-video; a non-empty one must
 /// match exactly one saved reference, whose bytes are verified and sent as a data URL.
 /// </summary>
 public async Task<TaskVideoPreview> PrepareTaskVideoAsync(Guid root,Guid step,string imageId,CancellationToken ct=default){if(IsCanvasTaskBusy(root))throw new InvalidOperationException("Wait for this Task's active work to settle before quoting a video.");var board=CaptureBoardMutationOwner();var stamp=VideoSourceStamp(root,step,true);var workspace=await RequireLaunchWorkspaceAsync(root,board,null,ct);var (state,json)=await ReadVideoStateAsync(root,step,workspace,ct);if(!TaskVideo.CanQuote(state))throw new InvalidOperationException("Check the existing saved video request; do not generate it again.");var image=state.References.SingleOrDefault(r=>r.File.Id==imageId);if(imageId.Length>0&&image==null)throw new InvalidOperationException("Select one of this video's saved image references.");var imageUrl=image==null?null:BuildImageDataUrl(await VerifyTaskFileAsync(image.File,workspace,ct),image.Mime);if(_calsaVex==null)throw new InvalidOperationException("VelleLin AI video service is not ready. Your brief and images are kept; no points were used.");
 // The callback lets the quote call recheck that the board, step and source stamp are unchanged
 // while it runs, and the same check repeats right after it returns.
 var quote=await _calsaVex.QuoteVideoAsync(state.Prompt,imageUrl,ct,()=>EnsureVideoQuoteCurrent(root,step,board,stamp));
 EnsureVideoQuoteCurrent(root,step,board,stamp);
 // Calling RequireLaunchWorkspaceAsync again with the state's saved WorkspaceToken ties the quote
 // to the workspace the request was prepared in.
 await RequireLaunchWorkspaceAsync(root,board,state.WorkspaceToken,ct);var preview=new TaskVideoPreview(Guid.NewGuid().ToString("N"),root,step,state.Prompt,image?.File.Name??"Text-to-video (no image)",quote.Size,quote.Seconds,quote.Points,quote.ExpiresAt);
 // Under the lock, expired previews are pruned first, then at most 24 pending consents are kept;
 // the consent stores the hash of the state JSON read above so ApplyTaskVideoAsync can detect any
 // change since the quote.
 lock(_videoConsents){foreach(var expired in _videoConsents.Where(p=>p.Value.Preview.ExpiresAt<DateTimeOffset.UtcNow).Select(p=>p.Key).ToArray())_videoConsents.Remove(expired);if(_videoConsents.Count>=24)throw new InvalidOperationException("Close older video previews first.");_videoConsents.Add(preview.Token,new(preview,quote,board,workspace,stamp,CanvasImageBatchPolicy.Hash(json),imageId));}return preview;
 }
 /// <summary>
 /// Returns a saved reference image as a data URL after verifying its file bytes; if the board
 /// owner changed during the awaits the call is cancelled instead of returning stale data.
 /// </summary>
 public async Task<string> ReadTaskVideoReferenceAsync(Guid root,Guid step,string id,CancellationToken ct){var board=CaptureBoardMutationOwner();var workspace=await RequireLaunchWorkspaceAsync(root,board,null,ct);var (state,_)=await ReadVideoStateAsync(root,step,workspace,ct);var reference=state.References.SingleOrDefault(item=>item.File.Id==id)??throw new InvalidOperationException("Reference not found.");var bytes=await VerifyTaskFileAsync(reference.File,workspace,ct);if(!IsBoardMutationOwnerCurrent(board))throw new OperationCanceledException(ct);return BuildImageDataUrl(bytes,reference.Mime);}
 /// <summary>
 /// Removing the token under the lock makes each preview single-use, so an unknown or already used
 /// token returns false. The state is re-read and its JSON hash compared with the one captured at
 /// quote time before anything is sent.
 /// </summary>
 public async Task<bool> ApplyTaskVideoAsync(string previewToken,CancellationToken ct=default){VideoConsent consent;lock(_videoConsents)if(!_videoConsents.Remove(previewToken,out consent))return false;var p=consent.Preview;lock(_lock)EnsureBoardMutationOwnerCurrentLocked(consent.Board);if(IsCanvasTaskBusy(p.RootId))return false;var original=GetNodeClone(p.StepId);var (state,previous)=await ReadVideoStateAsync(p.RootId,p.StepId,consent.Workspace,ct);if(CanvasImageBatchPolicy.Hash(previous)!=consent.StateHash||!TaskVideo.CanQuote(state))throw new InvalidOperationException("The video request changed since review.");if(_calsaVex==null)throw new InvalidOperationException("VelleLin AI video is not ready.");
  string? failure=null;
  // Inside the owned Task run, a changed board owner or a deleted step node ends the run with
  // false and no request.
  var changed=await RunOwnedCanvasTaskAsync(p.RootId,ct,async token=>{if(!IsBoardMutationOwnerCurrent(consent.Board)||original==null||GetNodeClone(p.StepId)==null)return false;
   // The state is read again inside the run because it may have changed between the first check
   // and the start of the run.
   var(current,currentJson)=await ReadVideoStateAsync(p.RootId,p.StepId,consent.Workspace,token);if(current.RequestId==state.RequestId&&(current.InputHash!=state.InputHash||!TaskVideo.CanQuote(current)))throw new InvalidOperationException("Video request ownership changed.");var currentHash=CanvasImageBatchPolicy.Hash(currentJson);
   // RequestId, InputHash, Points and the JSON hash must all still equal the quoted values; any
   // difference stops the run before points can be spent.
   if(current.RequestId!=state.RequestId||current.InputHash!=state.InputHash||current.Points!=state.Points||currentHash!=consent.StateHash)throw new InvalidOperationException("Video request ownership changed.");
   // The reference whose file id matches the consent's ImageId is passed as the source; with no
   // match the id is null and the request is text-only.
   var source=await _calsaVex.EnsureVideoSourcesAsync(token,state.Prompt,state.References.FirstOrDefault(r=>r.File.Id==consent.ImageId)?.File.Id);var result=await _calsaVex.CreateVideoAsync(p.RootId,p.StepId,state.RequestId,consent.Quote,source.MediaIds,token);
   await CompleteTaskVideoFileAsync(original,state,result,consent.Workspace,consent.Board,token);return true;},false,true);
  // Returns whether the owned run completed and saved the video.
  if(failure!=null&&!changed)throw new InvalidOperationException(failure);return changed;
 }
 /// <summary>
 /// Checks a saved request that was sent but not confirmed, using the stamp, workspace and node
 /// captured here as the baseline for the owned run.
 /// </summary>
 public async Task<bool> RecoverTaskVideoAsync(Guid root,Guid step,CancellationToken ct=default){if(IsCanvasTaskBusy(root))return false;var board=CaptureBoardMutationOwner();var stamp=VideoSourceStamp(root,step,true);var workspace=await RequireLaunchWorkspaceAsync(root,board,null,ct);var original=GetNodeClone(step);var (state,_)=await ReadVideoStateAsync(root,step,workspace,ct);if(!TaskVideo.CanRecover(state))throw new InvalidOperationException("There is no unconfirmed saved video request to check.");if(_calsaVex==null)throw new InvalidOperationException("Sign in to check the saved VelleLin AI request.");
  string? failure=null;
  // If the stamp changed, the state no longer allows recovery, or the service still reports the
  // request as unconfirmed, the run returns false and leaves the saved state untouched.
  var changed=await RunOwnedCanvasTaskAsync(root,ct,async token=>{if(original==null||!CanvasTaskSourceStampMatches(root,step,true,stamp))return false;var(current,_)=await ReadVideoStateAsync(root,step,workspace,token);if(!TaskVideo.CanRecover(current))return false;var result=await _calsaVex.RecoverVideoAsync(root,step,current.RequestId,token);if(result.IsUnconfirmed)return false;
   await CompleteTaskVideoFileAsync(original,current,result.Result,workspace,board,token);
   return true;},false,true);if(failure!=null)throw new InvalidOperationException(failure);
  return changed;}
 /// <summary>
 /// Turns a service result into a verified local video file and a completed step; every check that
 /// fails throws, so the state never reaches "completed" without a written, matching file.
 /// </summary>
 private async Task CompleteTaskVideoFileAsync(NodeModel original,TaskVideoState state,JsonElement result,string workspace,BoardMutationOwner board,CancellationToken ct){
  // The latest saved state replaces the passed one only when it still belongs to the same request
  // and inputs, so fields saved since then are kept.
  var (latest,latestJson)=await ReadVideoStateAsync(state.RootId,state.StepId,workspace,ct);if(latest.RequestId!=state.RequestId||latest.InputHash!=state.InputHash)throw new IOException("Video request ownership changed.");state=latest;
  // "result-ready" is saved before inspection so an interruption leaves a record that a server
  // result exists.
  state.Status="result-ready";state.Notice="A server result exists. Checking the actual video before marking it complete.";await SaveVideoStateAsync(state,latestJson,workspace,board,ct);
  // The imported module is always disposed in the finally block.
  var module=await _jsRuntime.InvokeAsync<IJSObjectReference>("import",ct,"./_content/ZalvoTo.Shared/js/task-video-media.mjs?v=20260922-video-v1");try{
   // Checks the inspected video against the quote: base64 text over 27,000,000 characters is
   // refused, the MIME sniffed from the bytes must equal the reported one, and duration must be
   // within 0.6 s, so a 5-second quote accepts 4.4 to 5.6 s. Size is parsed as "WxH", so
   // "1280x720" requires exactly 1280 by 720.
   var inspected=await module.InvokeAsync<TaskVideoBytes>("inspectResult",ct,result.GetRawText(),state.Size,state.Seconds);EnsureCanvasTaskRunCurrent(ct);if(inspected.Base64.Length>27_000_000)throw new IOException("The video exceeds its bounded file size.");var bytes=Convert.FromBase64String(inspected.Base64);var mime=TaskVideo.Mime(bytes);if(mime!=inspected.Mime||inspected.Width<16||inspected.Height<16||!double.IsFinite(inspected.Duration)||Math.Abs(inspected.Duration-state.Seconds)>0.6)throw new IOException("The video did not match its quoted dimensions/duration.");var dimensions=state.Size.Split('x');if(inspected.Width!=int.Parse(dimensions[0])||inspected.Height!=int.Parse(dimensions[1]))throw new IOException("The returned size differs from the approved video size.");
   // The file is named by RequestId under a per-step folder, with .mp4 for video/mp4 and .webm
   // otherwise; after writing, the original node must still be patchable or the run is cancelled.
   var relative=TaskProducedFiles.RootFolder(state.RootId)+$"/video-{state.StepId:N}/{state.RequestId:N}"+(mime=="video/mp4"?".mp4":".webm");await WriteNewTaskBytesAsync(state.RootId,workspace,relative,bytes,ct);if(!CanPatchCanvasTaskNode(board,original!))throw new OperationCanceledException("The original video step was edited while working.",ct);
   (_,latestJson)=await ReadVideoStateAsync(state.RootId,state.StepId,workspace,ct);state.File=new("video-"+state.StepId.ToString("N"),state.RootId,state.StepId,Guid.Empty,"video",original.Prompt??"Video",relative,CanvasImageBatchPolicy.Hash(bytes),bytes.Length,inspected.Width,inspected.Height);state.Duration=inspected.Duration;state.Poster=inspected.Poster;state.Status="completed";state.Notice="Video saved and playable. Review the content before publishing.";await SaveVideoStateAsync(state,latestJson,workspace,board,ct);
   // The response node is a clone of the original with run metadata mirroring
   // VideoExecutionResult, and the produced file is recorded as a one-item TaskProducedFilesV1
   // list.
   var response=original.Clone();response.Response=TaskVideo.Summary(state);response.IsLoading=false;response.Metadata["AutomationRunState"]="completed";response.Metadata["AutomationLastRunStatus"]="completed";response.Metadata["AutomationLastRunStatusLabel"]="Video saved";response.Metadata["AutomationLastRunIsPartial"]="false";response.Metadata["AutomationLastRunIsFallback"]="false";response.Metadata["AutomationLastRunError"]="";response.Metadata["AutomationLastOutput"]=response.Response;response.Metadata["AutomationLastRunSummary"]=response.Response;response.Metadata["AutomationLastRunToolsUsed"]="Media.VideoFile, Files.HashVerified, Media.PlaybackChecked";response.Metadata["TaskProducedFilesV1"]=JsonSerializer.Serialize(new[]{state.File},ProductionSpacePolicy.Json);
   // The node is patched before the JSON record is written next to the video with the same
   // request-named path, and the production space is checkpointed last.
   if(!ApplyCanvasTaskJobResult(board,original,response))throw new OperationCanceledException(ct);await WriteNewTaskBytesAsync(state.RootId,workspace,TaskProducedFiles.RootFolder(state.RootId)+$"/video-{state.StepId:N}/{state.RequestId:N}.json",JsonSerializer.SerializeToUtf8Bytes(new{version=1,requestId=state.RequestId,points=state.Points,size=state.Size,seconds=state.Seconds,duration=state.Duration,file=state.File,basis="Video decoded and exact local file verified. This is not artistic, factual or legal approval."},ProductionSpacePolicy.Json),ct);await CheckpointProductionSpaceAsync(ct);
   return;
  }finally{if(module!=null)await module.DisposeAsync();}
 }
 /// <summary>
 /// Resumes the Task after a video step by running the root's generated graph again and finalizing
 /// the root status from that result.
 /// </summary>
 private async Task ContinueAfterTaskVideoAsync(Guid root,CancellationToken ct){SetCanvasTaskRootStatus(root,"running");var nodes=GetCanvasTaskGeneratedChildNodes(root);var result=await RunGeneratedBusinessAutomationGraphParallelAsync(root,nodes,ct);EnsureCanvasTaskRunCurrent(ct);FinalizeCanvasTaskRootResult(root,ResolveCanvasTaskRootStatus(result),nodes);}
 /// <summary>
 /// Marks a step as waiting for review; it does nothing if the node is gone or belongs to a
 /// different root.
 /// </summary>
 private void SetVideoReviewStatus(Guid root,Guid step,string message){var node=GetNodeClone(step);if(node==null||TaskRootFor(node)!=root)return;node.Metadata["AutomationRunState"]="waiting-user";node.Metadata["AutomationLastRunStatus"]="needs-review";node.Metadata["AutomationLastRunStatusLabel"]="Video needs review";node.Metadata["AutomationLastRunError"]=message;ReplaceNodeSnapshotWithoutUndo(node,true,true,true);SetCanvasTaskRootStatus(root,"waiting-user");}
 /// <summary>
 /// Records a failure message on the saved state, clipped to 480 characters, without touching a
 /// completed video; a state still marked "requesting" becomes "unconfirmed" because the request
 /// may have reached the service.
 /// </summary>
 private async Task KeepVideoForReviewAsync(Guid root,Guid step,string workspace,BoardMutationOwner board,string message,CancellationToken ct){if(!IsBoardMutationOwnerCurrent(board))return;try{var (state,json)=await ReadVideoStateAsync(root,step,workspace,ct);if(state.Status=="completed")return;if(state.Status=="requesting")state.Status="unconfirmed";state.Notice=ProductionSpacePolicy.Clip(message,480);await SaveVideoStateAsync(state,json,workspace,board,ct);if(IsBoardMutationOwnerCurrent(board))SetVideoReviewStatus(root,step,state.Notice);}catch{}}
 /// <summary>
 /// Turns exceptions into user messages: known service codes get specific text, any other service
 /// code is treated as possibly completed or charged, cancellation and other errors get their own
 /// wording.
 /// </summary>
 private static string VideoFailure(Exception ex)=>ex is CalsaVexException aiError?aiError.Code switch{"service_unavailable" or "model_unavailable" or "video_quote_unavailable"=>"VelleLin AI video service is not ready. Your brief and references are kept; no new video was generated.","sign_in_required"=>"Sign in to the original VelleLin account before continuing this video request.","insufficient_points"=>"The video needs more points. The brief remains saved; no automatic request was sent.","quote_expired"=>"The video quote expired. Review a fresh quote; the previous video was not automatically repeated.",_=>"The video request is not confirmed. Check the saved request; it may already have completed or used points."}:ex is OperationCanceledException?"Stopped. Check any saved request before trying again.":"Video file or scope verification did not finish. The saved request and previous results are kept; do not generate it again without checking.";

 /// <summary>
 /// Playback is only offered for a completed state with a file; the bytes are re-verified and the
 /// MIME type re-sniffed on every read.
 /// </summary>
 public async Task<TaskVideoBytes> ReadTaskVideoForPlaybackAsync(Guid root,Guid step,CancellationToken ct){var board=CaptureBoardMutationOwner();var workspace=await RequireLaunchWorkspaceAsync(root,board,null,ct);var(state,_)=await ReadVideoStateAsync(root,step,workspace,ct);if(state.Status!="completed"||state.File==null)throw new IOException("No completed video file is available.");var bytes=await VerifyTaskFileAsync(state.File,workspace,ct);if(!IsBoardMutationOwnerCurrent(board))throw new OperationCanceledException(ct);return new TaskVideoBytes(Convert.ToBase64String(bytes),TaskVideo.Mime(bytes),state.File.Width,state.File.Height,state.Duration,state.Poster);}
  /// <summary>
  /// Acquires a per-root slot and then a service-wide slot; the returned lease holds both.
  /// </summary>
  private async Task<TaskWorkLease> AcquireTaskWorkAsync(Guid root,CancellationToken ct){
   await VerifyCarriedInputsAsync(root,ct);
   // Creating the semaphore under _lock keeps each root on a single four-slot semaphore; if
   // waiting for the service slot fails, the root slot is released before rethrowing so it is not
   // leaked.
   SemaphoreSlim slots;lock(_lock){if(!_taskWorkSlots.TryGetValue(root,out slots))_taskWorkSlots[root]=slots=new(4,4);} await slots.WaitAsync(ct);var serviceCapacity=_independentSharedWorkCapacity??_taskOperationCapacity;try{await serviceCapacity.WaitAsync(ct);}catch{slots.Release();throw;}return new TaskWorkLease(slots,serviceCapacity);
  }
  /// <summary>
  /// The lease is disposed when the work finishes or throws.
  /// </summary>
  private async Task<T> WithTaskWorkSlotAsync<T>(Guid root,Func<Task<T>> work,CancellationToken ct){using var lease=await AcquireTaskWorkAsync(root,ct);EnsureCanvasTaskRunCurrent(ct);return await work();}
  /// <summary>
  /// Runs one generated node under work slots; the kinds "execute", "revise" and "validate" also
  /// take the workspace writer lock first, so those kinds run one at a time.
  /// </summary>
  private async Task<bool> RunTaskJobWithSlotsAsync(Guid nodeId,CancellationToken ct){
   var node=GetNodeClone(nodeId);if(node==null)return false;var root=TaskRootFor(node);
   var kind=NormalizeBusinessAutomationKind(node.Metadata.GetValueOrDefault("AutomationInferredKind"));bool writes;switch(kind){case"execute":case"revise":case"validate":writes=true;break;default:writes=false;break;}
   // The previous ambient lease is saved so the finally block can restore it after this node's
   // lease is disposed.
   if(writes)await _taskWorkspaceWriter.WaitAsync(ct);var prior=_currentTaskWorkLease.Value;TaskWorkLease? lease=null;
   try{lease=await AcquireTaskWorkAsync(root,ct);_currentTaskWorkLease.Value=lease;EnsureCanvasTaskRunCurrent(ct);return await RunCanvasTaskGeneratedNodeAsync(nodeId,ct);}finally{lease?.Dispose();_currentTaskWorkLease.Value=prior;if(writes)_taskWorkspaceWriter.Release();}
  }
  /// <summary>
  /// A trace owner is current only while its board owner is current and the root's active run still
  /// has the same RunId.
  /// </summary>
  private bool IsTaskWorkTraceOwnerCurrent(CanvasTaskRunOwner owner){if(!IsBoardMutationOwnerCurrent(owner.Board))return false;lock(_lock)return _canvasTaskRuns.GetValueOrDefault(owner.RootId)?.RunId==owner.RunId;}
  /// <summary>
  /// Picks Korean text when the current run's objective contains Korean, otherwise English.
  /// </summary>
  private string TaskWorkText(string korean,string english)=>ContainsKoreanText(_canvasTaskRunOwner.Value?.Objective)?korean:english;
  /// <summary>
  /// Parsed traces are cached by their JSON string, so repeated reads of the same saved text reuse
  /// one parsed list.
  /// </summary>
  private static IReadOnlyList<ProductionWorkTraceNode> ReadTaskWorkTrace(string json)=>string.IsNullOrWhiteSpace(json)?Array.Empty<ProductionWorkTraceNode>():_savedTraceCache.GetValue(json,raw=>new(ReadUncachedTaskWorkTrace(raw))).Nodes;
  /// <summary>
  /// Malformed JSON, a null result or any single invalid node all yield an empty list rather than a
  /// partial one.
  /// </summary>
  private static IReadOnlyList<ProductionWorkTraceNode> ReadUncachedTaskWorkTrace(string json){if(string.IsNullOrWhiteSpace(json))return Array.Empty<ProductionWorkTraceNode>();try{var values=JsonSerializer.Deserialize<List<ProductionWorkTraceNode>>(json,ProductionSpacePolicy.Json);return values==null||!values.All(ValidTaskWorkTraceNode)?Array.Empty<ProductionWorkTraceNode>():values.AsReadOnly();}catch(JsonException){return Array.Empty<ProductionWorkTraceNode>();}}
  /// <summary>
  /// A node is valid only with a non-empty Id of at most 256 characters and every other text field
  /// within its length limit, for example Title up to 100 and Detail up to 2000.
  /// </summary>
  internal static bool ValidTaskWorkTraceNode(ProductionWorkTraceNode item)=>item is{Id.Length:>0 and <=256,Title.Length:<=100,Detail.Length:<=2000,ParentId.Length:<=256,Status.Length:<=32,Kind.Length:<=32,StartedAtUtc.Length:<=40,UpdatedAtUtc.Length:<=40};
}
