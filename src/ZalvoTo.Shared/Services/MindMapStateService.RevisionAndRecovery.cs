/*
 * Prepares, applies and reads back revisions of a Task's generated documents, and keeps and
 * retries recovered personal images. A revision takes two steps: PrepareTaskOutputRevisionAsync
 * checks the affected steps, workspace and files, then stores an OutputRevisionApproval under a
 * one-time preview token. ApplyTaskOutputRevisionAsync takes that token and checks everything
 * again before handing the approval to the owned Task run. Both steps rely on the board-owner
 * capture and the graph stamp, so a board switch or graph edit between them cancels the change.
 * Personal image generation sends a Responses request through a retention guard and turns most
 * failures into a user-facing message.
 */
using ZalvoTo.Core.Interfaces; using ZalvoTo.Core.Models; using ZalvoTo.Shared.Models; using System.Runtime.InteropServices; using System.Text; using System.Text.Json;
namespace ZalvoTo.Shared.Services;
public partial class MindMapStateService:IMindMapService{private string OutputRevisionReferenceStamp(Guid rootId){var ids=GetCanvasTaskGeneratedChildNodes(rootId).Select(n=>n.Id).Append(rootId).Select(id=>id.ToString("D")).ToHashSet(StringComparer.Ordinal);lock(_lock){var links=GetBusinessAutomationEdgesLocked().Where(e=>ids.Contains(e.SourceNodeId)&&ids.Contains(e.TargetNodeId)).OrderBy(e=>e.TargetNodeId,StringComparer.Ordinal).ThenBy(e=>e.SourceNodeId,StringComparer.Ordinal).ToArray();var references=links.Select(e=>e.SourceNodeId).Distinct().Order().Select(f=>{var s=GetNodeClone(Guid.Parse(f));
return new{Id=f,Request=s.Metadata.GetValueOrDefault("TaskRequestSourceV1"),Program=s.Metadata.GetValueOrDefault("TaskProgramSourceV1")};}).ToArray();return CanvasImageBatchPolicy.Hash(JsonSerializer.Serialize(new{links,references},ProductionSpacePolicy.Json));}}
/// <summary>
/// Cancellation is checked first. A different board owner or a graph stamp that no longer matches
/// the one taken at prepare time means the Task was edited, so the approval is refused.
/// </summary>
private void CheckRevisionOwner(OutputRevisionApproval approval,CancellationToken ct){ct.ThrowIfCancellationRequested();if(!IsBoardMutationOwnerCurrent(approval.Board)||OutputRevisionGraphStamp(approval.Preview.RootId)!=approval.GraphStamp) throw new InvalidOperationException("The source Task changed. Review the change again before running it.");}
/// <summary>
/// Preview tokens starting with "agent-file-" go to the agent path. The stamp is taken before any
/// await so later checks compare against the graph as it was reviewed. The rows are the affected
/// descendants, in dependency order, so the preview lists steps in run order.
/// </summary>
public async Task<TaskOutputRevisionPreview>PrepareTaskOutputRevisionAsync(Guid rootId,string artifactId,string feedback,CancellationToken ct=default){if(artifactId.StartsWith("agent-file-",StringComparison.Ordinal))return await PrepareAgentRevisionAsync(rootId,artifactId,feedback,ct);feedback=TaskOutputRevision.Feedback(feedback);var owner=CaptureBoardMutationOwner();var (task,node,source)=ResolveRevisionDocument(rootId,artifactId);var stamp=OutputRevisionGraphStamp(rootId);var affected=TaskOutputRevision.Descendants(node.Id,task.Steps);var b=GetNodeClone(rootId).Metadata.GetValueOrDefault("TaskIsolatedLaunchV1")=="true";var byId=task.Steps.ToDictionary(s=>s.Id.ToString("D"));var rows=CanvasTaskDependencies.Order(task.Steps.ToDictionary(s=>s.Id.ToString("D"),s=>s.After.Select(p=>p.ToString("D")).ToHashSet(StringComparer.Ordinal))).Select(id=>byId[id]).Where(s=>affected.Contains(s.Id)).ToArray();
// Only document steps, human-review and web-search are allowed. Execute, validate and revise are
// also allowed, but only when the root is an isolated launch ("TaskIsolatedLaunchV1" is "true").
// Media steps get their own message, and any other kind stops the preview.
foreach(var s in rows){if(s.Kind is "image-generate" or "video-generate")throw new InvalidOperationException("This document controls generated media. Use the media workflow to review that larger change; no generation was started.");if(!TaskOutputRevision.IsDocumentKind(s.Kind)&&s.Kind is not("human-review" or "web-search")&&!(b&&s.Kind is "execute" or "validate" or "revise"))throw new InvalidOperationException("This change affects unsupported work. No steps were restarted.");}
// Website steps can only be replayed by the Codex provider. The provider is recorded in the
// approval so Apply can detect a switch.
var code=rows.Any(s=>s.Kind is "execute" or "validate" or "revise");var provider=CurrentAiSettings.Provider;if(code&&provider!=AiProvider.OpenAiCodex)throw new InvalidOperationException("Updating this local website also needs Codex. Select Codex before reviewing this change.");
var folder=await RequireLaunchWorkspaceAsync(rootId,owner,null,ct);var files=GetTaskProducedFiles(rootId);if(files.Count>128)throw new IOException("The project output list is too large.");
// The file on disk must match the node's last output exactly. Output longer than 48000 characters
// is also rejected, even if it matches.
var bytes=await VerifyTaskFileAsync(source,folder,ct);var older=node.Metadata.GetValueOrDefault("AutomationLastOutput")??"";if(Encoding.UTF8.GetString(bytes)!=older||older.Length>48000)throw new InvalidOperationException("The selected file and current document differ, or the document is too large for this revision view.");
// Every produced file is verified, not just the source. Site checks run only when code steps are
// affected.
foreach(var f in files)await VerifyTaskFileAsync(f,folder,ct);if(code)await CheckRevisionSiteAsync(rootId,node.Id,folder,ct);
// The unchanged count is all steps minus affected ones; for example, 10 steps with 3 affected
// shows 7 preserved. The preview expires 15 minutes after creation.
var preview=new TaskOutputRevisionPreview(Guid.NewGuid().ToString("N"),rootId,node.Id,node.Prompt??"Document",feedback,rows.Select(s=>new TaskOutputRevisionStep(s.Id,s.Title,s.Kind,s.Kind is "execute" or "validate" or "revise")).ToArray(),task.Steps.Count-affected.Count,code?"Updates this document and the listed local website steps in "+TaskProducedFiles.SiteFolder(rootId)+". No deployment, account change or source-project merge.":"Updates this document and the listed dependent work. Independent results and previous files are preserved.",DateTimeOffset.UtcNow.AddMinutes(15));
// The owner and stamp are rechecked after the awaits above, because the board could change while
// files were being verified.
var approval=new OutputRevisionApproval(preview,owner,folder,stamp,provider,source,files);CheckRevisionOwner(approval,ct);
// The workspace is confirmed again, this time against its token. Expired previews are removed
// before the limit is checked, so only live previews count toward the 24 allowed.
await RequireLaunchWorkspaceAsync(rootId,owner,ProjectLaunchPolicy.WorkspaceToken(folder),ct);lock(_outputRevisionApprovals){foreach(var x in _outputRevisionApprovals.Where(p=>p.Value.Preview.ExpiresAt<DateTimeOffset.UtcNow).Select(p=>p.Key).ToArray())_outputRevisionApprovals.Remove(x);if(_outputRevisionApprovals.Count>=24)throw new InvalidOperationException("Close older change previews before preparing another.");_outputRevisionApprovals.Add(preview.Token,approval);}return preview;}
/// <summary>
/// A pending-request flag stops the check. So does a checkpoint whose "busy" property is missing or
/// true. After that, the recorded site file list must match a fresh scan, which catches edits made
/// outside the Task.
/// </summary>
private async Task CheckRevisionSiteAsync(Guid root,Guid step,string folder,CancellationToken ct){var node=GetNodeClone(root);if(node.Metadata.GetValueOrDefault("TaskSiteRequestPendingV1")=="true")throw new IOException("A previous site operation is still unconfirmed.");var text=await ReadTaskCheckpointAsync(root,folder,"site-operation.json",ct);if(text!=null){using var d=JsonDocument.Parse(text);if(!d.RootElement.TryGetProperty("busy",out var busy)||busy.GetBoolean())throw new IOException("A previous site operation is still unconfirmed.");}var recorded=TaskProducedFiles.Read(node.Metadata.GetValueOrDefault("TaskSiteFilesV1"),root);var scanned=await ScanLaunchSiteAsync(root,step,folder,ct);if(!SameSiteFiles(recorded,scanned))throw new IOException("The site was changed outside this Task. No change was started.");}
/// <summary>
/// Any failure here, such as a missing snapshot, an unparsable source id or bad version data,
/// yields an empty list instead of an exception.
/// </summary>
public IReadOnlyList<TaskOutputVersion>GetTaskOutputVersions(Guid root,string artifactId){if(artifactId.StartsWith("agent-file-",StringComparison.Ordinal))return GetAgentOutputVersions(root,artifactId);try{var artifact=GetProductionSpaceSnapshot(root)?.Artifacts.FirstOrDefault(a=>a.Id==artifactId);if(artifact==null||!Guid.TryParse(artifact.SourceId,out var source))return Array.Empty<TaskOutputVersion>();return TaskOutputRevision.ReadVersions(GetNodeClone(source)?.Metadata.GetValueOrDefault("TaskOutputVersionsV1"),root,source);}catch{return Array.Empty<TaskOutputVersion>();}}
/// <summary>
/// The owner is captured before any await. The record must match changeId; SingleOrDefault throws
/// if more than one version has it. If the board changes during the read, the text is withheld and
/// the call ends as cancelled.
/// </summary>
public async Task<string>ReadTaskOutputPreviousAsync(Guid root,string artifactId,Guid changeId,CancellationToken ct=default){var owner=CaptureBoardMutationOwner();if(artifactId.StartsWith("agent-file-",StringComparison.Ordinal))return await ReadAgentOutputPreviousAsync(root,artifactId,changeId,ct);var record=GetTaskOutputVersions(root,artifactId).SingleOrDefault(v=>v.ChangeId==changeId)??throw new InvalidOperationException("That version does not belong to this result.");var folder=await RequireLaunchWorkspaceAsync(root,owner,null,ct);var bytes=await VerifyTaskFileAsync(record.Previous,folder,ct);if(!IsBoardMutationOwnerCurrent(owner))throw new OperationCanceledException(ct);return Encoding.UTF8.GetString(bytes);}
/// <summary>
/// Taking the approval out of the table first makes each preview token usable once, even if the run
/// below fails. Everything checked while preparing (expiry, AI provider, busy state, owner,
/// workspace, files) is checked again here because the board may have changed since. The approved
/// revision is then handed to TryReviseOutputAsync inside the Task's owned run, which revises the
/// document, keeps the previous versions and replays the affected dependent jobs.
/// </summary>
public async Task<bool>ApplyTaskOutputRevisionAsync(string previewToken,CancellationToken ct=default){if(previewToken.StartsWith("agent-change-",StringComparison.Ordinal))return await ApplyAgentRevisionAsync(previewToken,ct);OutputRevisionApproval approval;lock(_outputRevisionApprovals)if(!_outputRevisionApprovals.Remove(previewToken,out approval!))return false;var preview=approval.Preview;if(preview.ExpiresAt<=DateTimeOffset.UtcNow)throw new InvalidOperationException("This change preview expired. Prepare it again.");if(CurrentAiSettings.Provider!=approval.Provider)throw new InvalidOperationException("The AI connection changed. Review the change again.");if(IsCanvasTaskBusy(preview.RootId))throw new InvalidOperationException("This Task is already working.");CheckRevisionOwner(approval,ct);await RequireLaunchWorkspaceAsync(preview.RootId,approval.Board,ProjectLaunchPolicy.WorkspaceToken(approval.Workspace),ct);foreach(var f in approval.Files)await VerifyTaskFileAsync(f,approval.Workspace,ct);CheckRevisionOwner(approval,ct);return await RunOwnedCanvasTaskAsync(preview.RootId,ct,async t=>{CheckRevisionOwner(approval,t);lock(_stateSyncLock){_outputRevisionPreview=preview;_outputRevisionApproval=approval;}return await TryReviseOutputAsync(preview.RootId,t);},false,true);}
/// <summary>
/// Returns a snapshot array taken under the lock, so callers never enumerate the live list.
/// </summary>
public IReadOnlyList<PersonalImageRecovery>GetPersonalImageRecoveries(){lock(_lock)return _recoverablePersonalImages.Select(image=>image.Info).ToArray();}
/// <summary>
/// A claim must succeed before downloading. If the download throws, the entry is removed under the
/// lock; after a successful download it stays in the list.
/// </summary>
public async Task DownloadPersonalImageAsync(Guid id){if(!TryClaimPersonalRecovery(id))throw new InvalidOperationException("The image is no longer available in this browser session.");var retain=false;try{await DownloadRecoveredImageAsync(id);retain=true;}finally{if(!retain)lock(_lock)_recoverablePersonalImages.RemoveAll(x=>x.Info.Id==id);}}
/// <summary>
/// Queues the image for the recovery list and returns the message shown to the user in place of a
/// result.
/// </summary>
private string RecoverPersonalImage(RecoverableImage image){lock(_lock)_recoverablePersonalImages.Add(image);return "The image is available in Image recovery.";}
/// <summary>
/// On success this returns the prompt itself; otherwise it returns a message explaining why no
/// image was produced. Exceptions propagate only in the cancellation cases the catch filters do not
/// cover.
/// </summary>
public async Task<string>RunPersonalOpenAiImageAsync(string prompt,IReadOnlyList<SelectedMediaAsset>? images,OpenAiImageOptions options,string apiKey,Guid expectedBoardId,CancellationToken cancellationToken=default)
{
 const string unavailable="AI image generation is not available.";
 // Limit(1) means the count is either 0 or 1, so this rejects only when no primary user row
 // exists.
 var ownerCheck=await _supabase.From<UserModel>().Where(user=>user.IsPrimary==true).Limit(1).Get(cancellationToken);
 if(ownerCheck.Models.Count!=1)throw new InvalidOperationException(unavailable);
 // Generation is tied to the board open when it started; an empty id or a board switch gives the
 // same generic message.
 if(cancellationToken.IsCancellationRequested||expectedBoardId==Guid.Empty||expectedBoardId!=CurrentBoardId)throw new InvalidOperationException(unavailable);

 // The upload set is disposed when the method exits, on every path.
 using var uploads=ResponsesImagePolicy.CreateUploads(images);
 var body=ResponsesImagePolicy.CreateRequest(prompt,options,uploads);const string model="gpt-image-1.5";
 var saved=new List<string>();bool any=false,cancelled=false;
 // Retention is keyed to the expected board. Saved results are committed through it so they can be
 // recovered if the session goes away.
 var retention=CreateGenerationImageRetention(expectedBoardId);
 try{
  using var request=new HttpRequestMessage(HttpMethod.Post,new Uri("https://api.openai.com/v1/responses"));
  request.Headers.TryAddWithoutValidation("Authorization","Bearer "+apiKey);
  request.Content=new StringContent(body.ToJsonString(),Encoding.UTF8,"application/json");
  // The request must be registered with retention before sending. If registration is refused, the
  // generic catch below turns this into the unavailable message.
  if(!retention.TryRegister(request))throw new InvalidOperationException(unavailable);
  // Reading headers only lets the cancellation guard attach before the body is downloaded.
  using var response=await _httpClient.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cancellationToken);
  var completed=false;
  // The guard's callback marks the run as cancelled when the client is no longer connected.
  using(var responseGuard=await retention.CreateCancellationGuardAsync(response,cancellationToken,connected=>{if(!connected)cancelled=true;},false)){
   if(cancellationToken.IsCancellationRequested)cancelled=true;
   // The body is buffered up to 64 × 1024 × 1024 = 67,108,864 bytes. A larger body or a
   // non-success status throws, which the generic catch turns into the unavailable message.
   await response.Content.LoadIntoBufferAsync(64L*1024*1024);response.EnsureSuccessStatusCode();
   var results=await ResponsesImagePolicy.SaveAsync(response,cancellationToken);if(cancellationToken.IsCancellationRequested)cancelled=true;
   if(!retention.Commit(results)){cancelled=true;return prompt;}
   // Complete fills saved and reports whether anything was saved, cancelled or filtered. Setting
   // completed here keeps the "did not finish" message for earlier exits from the guard block.
   var outcome=ResponsesImagePolicy.Complete(results,model,out saved);completed=true;any=outcome.Saved;
   if(any)return prompt;
   // Filtered results are split into a privacy-filter message and a general safeguard message by
   // inspecting the response and the JSON the guard captured.
   if(outcome.Cancelled)cancelled=true;else if(outcome.Filtered){if(ResponsesImagePolicy.IsPrivacyFiltered(response,responseGuard.ResponseJson))return "A privacy filter stopped generation. No secret or sensitive value was sent intentionally; please remove it and try again.";return "Selection or content safeguards stopped generation. Adjust the mask or prompt and try again.";}else throw new InvalidOperationException("OpenAI did not return image data.");
  }if(!completed)return "OpenAI did not finish the image before cancellation.";
 }
 catch(OperationCanceledException) when(retention.WasCancellationRequested){cancelled=true;}
 catch(Exception)when(!cancellationToken.IsCancellationRequested){}
 // Reached after a swallowed exception or a cancelled outcome. Exceptions raised while the token
 // is cancelled, and not flagged by retention, propagate instead.
 return "AI image generation is not available.";
}
}
