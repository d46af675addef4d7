/*
 * Plans, generates, checkpoints and retries a batch of PNG deliverables for one canvas Task step.
 * It also lists a Task's produced files and saves board view state before a canvas is created.
 * ExecuteMixedTaskImagesAsync hashes the request inputs and plans the items once through the
 * selected provider. It then generates the items one at a time behind a capacity gate, recording
 * each item's status ("ready", "requesting", "uncertain", failed) in a MixedImageJob. That job is
 * written to a workspace file and to the step's metadata before and after every request, so an
 * interrupted run resumes from the saved state rather than repeating requests.
 * RetryMixedTaskImageAsync re-enters that run through RunOwnedCanvasTaskAsync after its own checks
 * pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Markdig;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services
{
    public partial class MindMapStateService : IMindMapService
    {
        /// <summary>
        /// Revises one image by key after refusing a busy Task, feedback over 3000 characters, or
        /// an independent run whose image attempts already reached its limit.
        /// </summary>
        public async Task RetryMixedTaskImageAsync(Guid rootId,Guid stepId,string key,string feedback,
            bool uncertainAcknowledged,CancellationToken ct=default)
        {
            if(IsCanvasTaskBusy(rootId)) throw new InvalidOperationException(
                "Wait for this Task to settle before revising an image.");
            if(feedback.Length>3000)throw new InvalidOperationException("Use a shorter image revision.");
            if(_independentTextRunner)
            {
                EnsureIndependentProductionScope(rootId);
                var usage=GetTaskRequestUsage(rootId)??throw new IOException(
                    "Read the saved usage before requesting another image.");
                // Only attempts whose Mode is "image" count; with a limit of 3, three image
                // attempts refuse a fourth even if text attempts also exist.
                if(usage.Attempts.Count(attempt=>attempt.Mode=="image")>=_independentProduction.MaxImageRequests)
                    throw new TaskRequestLimitException("independent_image_limit");
            }
            // The image's own checks refuse before the run, so a refusal leaves the Task's status
            // as it was.
            var state=GetMixedTaskImages(rootId,stepId)?? throw new InvalidOperationException(
                "That image result is no longer available.");
            // Items still "requesting", or keys not in the plan, match nothing and are refused.
            var item=state.Items.FirstOrDefault(i=>i.Spec.Key==key&&i.Status is "ready"
                or "failed"or "uncertain")?? throw new InvalidOperationException(
                "That image cannot be revised.");
            // An uncertain item may already have produced a file, so the user must confirm before
            // another request is sent.
            if(item.Status=="uncertain"&&!uncertainAcknowledged)
                throw new InvalidOperationException("Confirm that no duplicate image was saved.");
            // A ready image needs feedback to revise, while failed items and acknowledged
            // uncertain items may be retried with empty feedback.
            if(item.Status=="ready"&&string.IsNullOrWhiteSpace(feedback))
                throw new InvalidOperationException("Describe what should change in this image.");
            // The image step raises its authorized requests by one, then runs again with the
            // steps that depend on it, and the Task's result is written from that run.
            await RunOwnedCanvasTaskAsync(rootId,ct,t=>RequestMixedImageAsync(rootId,stepId,key,feedback,
                uncertainAcknowledged,t),false,true);
        }

        /// <summary>
        /// Combines the image and file lists recorded on each generated child node with the site
        /// files recorded on the Task root.
        /// </summary>
        public IReadOnlyList<TaskProducedFile> GetTaskProducedFiles(Guid rootId)
        {
            var list=new List<TaskProducedFile>();
            foreach(var child in GetCanvasTaskGeneratedChildNodes(rootId))
            {
                // A child whose metadata cannot be read is skipped, so one bad record does not
                // hide the other children's files.
                try{list.AddRange(TaskProducedFiles.Read(child.Metadata.GetValueOrDefault(
                    "TaskProducedFilesV1"),rootId,child.Id));}catch{}
            }
            // Child entries under the site folder are dropped so the root's TaskSiteFilesV1 list
            // is the single source for site paths.
            var sitePrefix=TaskProducedFiles.SiteFolder(rootId)+"/";
            var siteFiles=TaskProducedFiles.Read(GetNodeClone(rootId)?.Metadata.GetValueOrDefault(
                "TaskSiteFilesV1"),rootId,null);
            // DistinctBy keeps the first entry for each path in the order
            // CurrentBusinessPrototypeFiles yields; the result is sorted ordinally and capped at
            // 128 files.
            return CurrentBusinessPrototypeFiles(rootId,list.Where(f=>!f.Path.StartsWith(sitePrefix,
                StringComparison.Ordinal)).Concat(siteFiles)).DistinctBy(f=>f.Path).OrderBy(f=>f.Path,
                    StringComparer.Ordinal).Take(128).ToArray();
        }

        /// <summary>
        /// Returns null when the step is gone, belongs to another Task root, or its saved image
        /// state cannot be parsed.
        /// </summary>
        public MixedImageJob GetMixedTaskImages(Guid rootId,Guid stepId)
        {
            var step=GetNodeClone(stepId);
            if(step==null||TaskRootFor(step)!=rootId)return null;
            try
            {
                return TaskProducedFiles.ReadImages(step.Metadata.GetValueOrDefault(
                    "TaskMixedImagesV1"),rootId,stepId);
            }catch{return null;}
        }

        /// <summary>
        /// The path is relative to the workspace; the "N" format writes each GUID as 32 hex digits
        /// without hyphens.
        /// </summary>
        static string MixedImageCheckpoint(Guid root,Guid step)=>
            $"/.vellelin/tasks/{root:N}/images-{step:N}.json";

        /// <summary>
        /// Persists the job first to a verified workspace file and then to the step's metadata; any
        /// failure throws so no further image request starts.
        /// </summary>
        async Task CheckpointMixedImagesAsync(NodeModel node,MixedImageJob state,
            CancellationToken ct)
        {
            var workspace= await RequireTaskFilesWorkspaceAsync(state.RootId,ct,state.Workspace);
            var owner=CaptureBoardMutationOwner();
            var json=JsonSerializer.Serialize(state,ProductionSpacePolicy.Json);
            // Re-parsing the serialized state validates it before anything is written; the parsed
            // value is discarded.
            TaskProducedFiles.ReadImages(json,state.RootId,state.StepId);
            var path=workspace+MixedImageCheckpoint(state.RootId,state.StepId);
            // Everything before the last slash is the parent folder, e.g.
            // "/.vellelin/tasks/{root}/images-{step}.json" yields "/.vellelin/tasks/{root}".
            if(!await _bridgeService.CreateDirectoryAsync(
                path[..path.LastIndexOf('/')],ct))throw new IOException(
                "The image checkpoint folder is unavailable.");
            await RequireTaskFilesWorkspaceAsync(state.RootId,ct,workspace);
            // The file is read back and compared with the written JSON, so a silent or partial
            // write counts as failure.
            if(!await _bridgeService.WriteFileAsync(path,json,ct) ||
                await _bridgeService.ReadFileAsync(path,ct)!=json)
                throw new IOException("The image request checkpoint was not verified. No next image will start.");
            EnsureCanvasTaskRunCurrent(ct);
            // The metadata update runs only if the board owner captured before the file work is
            // still current; otherwise the run is cancelled.
            if(!TryExecuteBoardOwnerMutation(owner,()=>
            {
                 var target=GetNodeClone(node.Id)??throw new OperationCanceledException(ct);
                target.Metadata["TaskMixedImagesV1"]=json;
                // Only ready items with a file are listed here, so produced-file listings show
                // completed images only.
                target.Metadata["TaskProducedFilesV1"]=JsonSerializer.Serialize(state.Items
                    .Where(i=>i.Status=="ready"&&i.File!=null).Select(i=>i.File),
                        ProductionSpacePolicy.Json);
                ReplaceNodeSnapshotWithoutUndo(target,true,true);
            }))throw new OperationCanceledException(ct);
            await CheckpointIndependentExecutionAsync(ct);
        }

        /// <summary>
        /// Runs a step's image job: it gathers up to four reference images, hashes the inputs, and
        /// loads or creates the plan, then generates pending items in order until one does not
        /// finish ready.
        /// </summary>
        async Task<BusinessAutomationExecutionResult> ExecuteMixedTaskImagesAsync(
            NodeModel node,string instruction,IReadOnlyList<string> inbound,
            IReadOnlyList<BusinessAutomationContextSource> context,DateTime ranAt,
            CancellationToken ct)
        {
            // The independent runner's shared gate takes precedence over this service's own image
            // gate.
            var imageCapacity=_independentSharedImageCapacity??_mixedImageCapacity;
            var rootId=TaskRootFor(node);
            // The root's excerpt is replaced with the stable request and brief, so the request
            // hash does not shift when the root's displayed excerpt changes.
            context=StableMixedImageContext(rootId,context);
            var workspace= await RequireTaskFilesWorkspaceAsync(rootId,ct);
            var referenceIds=ResolveCanvasTaskReferenceNodeIds(node,context);
            var selectedMedia=BuildSelectedMediaContext(referenceIds);
            // Selected board images fill the four slots first and input image files take the rest;
            // with three selected images, one input file is added.
            var selected=selectedMedia.SelectedImages.Take(4).ToArray();
            var imageRefs=new List<CodexImageReference>();
            foreach(var media in selected)
            {
                var (bytes,contentType)=await ResolveSelectedMediaBytesAsync(media,ct);
                // Each reference is limited to 12,000,000 bytes, and all references together to
                // 20,000,000.
                if(bytes.Length>12_000_000)
                    throw new InvalidOperationException("A reference image is too large.");
                imageRefs.Add(new(bytes,contentType,media.FileName));
            }
            foreach(var input in InputTaskFiles(node)
                .Where(f=>f.Kind=="image").Take(Math.Max(0,4-imageRefs.Count)))
                imageRefs.Add(new(await VerifyTaskFileAsync(input,workspace,ct),"image/png",input.Name));
            if(imageRefs.Sum(r=>r.ImageBytes.Length)>20_000_000)
                throw new InvalidOperationException("Use smaller image references.");
            // The identity covers the instruction, input files as path:sha256 sorted by path,
            // reference image hashes, and context excerpt hashes sorted by node id; a change to
            // any of them changes the request hash.
            var identity=new List<string>{instruction};
            identity.AddRange(InputTaskFiles(node).OrderBy(f=>f.Path,StringComparer.Ordinal)
                .Select(f=>f.Path+":"+f.Sha256));
            identity.AddRange(imageRefs.Select(r=>CanvasImageBatchPolicy.Hash(r.ImageBytes)));
            identity.AddRange(context.OrderBy(c=>c.NodeId,StringComparer.Ordinal)
                .Select(c=>c.NodeId+":"+CanvasImageBatchPolicy.Hash(c.Excerpt??"")));
            var requestHash=CanvasImageBatchPolicy.Hash(string.Join("\n",identity));
            // The workspace checkpoint takes precedence over the node's metadata copy.
            var checkpoint=await ReadTaskCheckpointAsync(rootId,workspace,
                $"images-{node.Id:N}.json",ct);
            var state=TaskProducedFiles.ReadImages(checkpoint??
                node.Metadata.GetValueOrDefault("TaskMixedImagesV1"),rootId,node.Id);
            // A saved job from different inputs or another workspace is refused rather than
            // overwritten, which keeps its earlier results.
            if(state!=null&&(state.RequestHash!=requestHash||
                ProjectLaunchPolicy.WorkspaceToken(state.Workspace)!=ProjectLaunchPolicy.WorkspaceToken(workspace)))
                throw new InvalidOperationException("The image instructions or project changed. Start a new image job; the previous results are kept.");
            // A new job is planned read-only under a schema of 1–48 items, each 16–2048 pixels per
            // side, and the plan must contain exactly the requested count.
            if(state==null)
            {
                var requested=ResolveCanvasTaskImageCount(instruction);
                var plan=await ExecuteBusinessAutomationSelectedProviderAsync(node,
                    "task-mixed-image-plan",$"Plan exactly {requested} distinct static PNG deliverables for this image job. Do not return generic numbered variations. Each item needs its own subject, purpose and bounded dimensions. Do not generate any image now.\nRequest:\n{instruction}\nUpstream data:\n{FormatBusinessAutomationInputs(inbound,0,6)}\nReferences:\n{FormatBusinessAutomationContextSources(context)}",ct,
                    "{\"type\":\"object\",\"additionalProperties\":false,\"required\":[\"title\",\"style\",\"items\"]," +
                    "\"properties\":{\"title\":{\"type\":\"string\"},\"style\":{\"type\":\"string\"},\"items\":" +
                    "{\"type\":\"array\",\"minItems\":1,\"maxItems\":48,\"items\":{\"type\":\"object\"," +
                    "\"additionalProperties\":false,\"required\":[\"key\",\"name\",\"category\",\"prompt\"," +
                    "\"width\",\"height\",\"transparent\",\"pixelArt\"],\"properties\":{\"key\":{\"type\":\"string\"}," +
                    "\"name\":{\"type\":\"string\"},\"category\":{\"type\":\"string\",\"enum\":" +
                    "[\"background\",\"character\",\"item\",\"skill\",\"ui\",\"other\"]},\"prompt\":{\"type\":\"string\"}," +
                    "\"width\":{\"type\":\"integer\",\"minimum\":16,\"maximum\":2048},\"height\":{\"type\":\"integer\",\"minimum\":16,\"maximum\":2048}," +
                    "\"transparent\":{\"type\":\"boolean\"},\"pixelArt\":{\"type\":\"boolean\"}}}}}}",
                    "Return only the bounded image-item JSON schema. This is planning, not execution. No tools, file edits or external actions.",
                    "read_only",false,"disabled");
                var parsed=CanvasImageBatchPolicy.ParsePlan(plan.Text);
                if(parsed.Items.Count!=requested)
                    throw new InvalidOperationException(
                        "The image list did not match the requested quantity. No image was generated.");
                RequireCreativeImageOutputLimit(node,parsed.Items.Count);
                // AuthorizedRequests starts at the planned count, giving one request per item;
                // further requests need the retry path to raise it.
                state=new MixedImageJob{RootId=rootId,StepId=node.Id,Workspace=workspace,
                    RequestHash=requestHash,Style=parsed.Style,
                    Items=parsed.Items.Select(i=>new MixedImageItem{Spec=i}).ToList(),
                    AuthorizedRequests=requested};
                // The plan is saved before any generation, so a restarted run resumes the same
                // items.
                await CheckpointMixedImagesAsync(node,state,ct);
            }
            _currentTaskWorkLease.Value?.Dispose();
            _currentTaskWorkLease.Value=null;
            foreach(var item in state.Items)
            {
                EnsureCanvasTaskRunCurrent(ct);
                // Finished images are re-verified in the workspace instead of being requested
                // again.
                if(item.Status=="ready")
                {
                    await VerifyTaskFileAsync(item.File,workspace,ct);
                    continue;
                }
                // A "requesting" status found here means an earlier run stopped mid-request; it is
                // saved as uncertain, and the check below then stops the batch.
                if(item.Status=="requesting")
                {
                    item.Status="uncertain";
                    item.Error="Interrupted request. Check the existing result before requesting another image.";
                    await CheckpointMixedImagesAsync(node,state,ct);
                }
                // An uncertain or failed item halts the batch, so later items wait until that item
                // is resolved.
                if(item.Status is "uncertain"or MediaGenerationStatusFailed)break;
                // For example, with 4 authorized requests and 4 used, this throws; each item is
                // also capped at 5 attempts.
                if(state.UsedRequests>=state.AuthorizedRequests||item.Attempts>=5)
                    throw new InvalidOperationException("No more image attempts were authorized.");
                await imageCapacity.WaitAsync(ct);
                try
                {
                    var owner=_canvasTaskRunOwner.Value;
                    using var workLease=owner==null?null:
                        await AcquireTaskWorkAsync(owner.RootId,ct);
                    EnsureCanvasTaskRunCurrent(ct);
                    RequireCreativeImageOutputLimit(node,state.Items.Count);
                    // Counters and the "requesting" status are saved before the call, so an
                    // interruption leaves a record that a request may have been sent.
                    item.AttemptId=Guid.NewGuid();
                    item.Attempts++;state.UsedRequests++;item.Status="requesting";item.Error="";
                    await CheckpointMixedImagesAsync(node,state,ct);
                    await GenerateMixedImageItemAsync(state,item,node,imageRefs,ct);
                    await CheckpointMixedImagesAsync(node,state,ct);
                    if(item.Status!="ready")break;
                }
                catch(OperationCanceledException){throw;}
                // The allowance refused the request before it was sent: the item, uncounted, waits
                // for the user's review of the allowance and its retry.
                catch(TaskRequestLimitException limit){item.Status=MediaGenerationStatusFailed;item.Error=TaskRequestUsagePolicy.Message(limit.Code);
                    item.Attempts--;state.UsedRequests--;await CheckpointMixedImagesAsync(node,state,ct);break;}
                catch(Exception error)
                {
                    // A failure during the request becomes uncertain because the image may still
                    // have been delivered; an earlier failure is plain failed.
                    item.Status=item.Status=="requesting"
                        ?"uncertain"
                        :MediaGenerationStatusFailed;
                    item.Error="Image delivery could not be confirmed. Completed files are kept; retry only after checking the request.";
                    await LogToConsole("[MixedImages] "+error.Message);
                    await CheckpointMixedImagesAsync(node,state,ct);break;
                }
                finally{imageCapacity.Release();}
            }
            // The step completes only when every item is ready; otherwise the summary names each
            // unfinished item and its status.
            var done=state.Items.Count(i=>i.Status=="ready");
            var allDone=done==state.Items.Count;
            var summary=$"Images saved: {done}/{state.Items.Count}\n"+string.Join("\n",state.Items.Where(i=>i.Status=="ready")
                .Select(i=>$"{i.Spec.Name}: {i.File.Path} ({i.Spec.Width}x{i.Spec.Height}, sha256 {i.File.Sha256})"));
            if(!allDone)summary+="\nNot completed: "+string.Join(", ",state.Items.Where(i=>i.Status!="ready")
                .Select(i=>i.Spec.Name+" — "+i.Status));
            return BuildBusinessAutomationExecutionResult(summary,allDone?MediaGenerationStatusCompleted:MediaGenerationStatusFailed,
                allDone?"Images saved":"Image needs attention","mixed-image-production",
                0,false,!allDone,
                allDone?"":"An image needs review or an explicit retry. No automatic repeat was sent.",
                ["Media.ImageGenerate","Files.HashVerified"],
                "",summary);
        }

        /// <summary>
        /// Fails when the Task root was removed. The request comes from CanvasTaskUserRequest
        /// metadata, falling back to the root's instruction, and the project brief is appended.
        /// </summary>
        IReadOnlyList<BusinessAutomationContextSource> StableMixedImageContext(Guid rootId,
            IReadOnlyList<BusinessAutomationContextSource> context)
        {
            var root=GetNodeClone(rootId)??throw new InvalidOperationException(
                "The original Task was removed.");
            var request=TryGetNodeMetadata(root,"CanvasTaskUserRequest")??ResolveBusinessAutomationInstruction(root);
            var stable=request+"\n"+root.Metadata.GetValueOrDefault("TaskProjectBriefV1");
            // Only the source whose NodeId parses to the root id is replaced; its excerpt is
            // marked untruncated, and other sources pass through unchanged.
            return context.Select(source=>Guid.TryParse(source.NodeId,out var id)&&id==rootId?
                source with{Excerpt=stable,Truncated=false}:source).ToArray();
        }

        /// <summary>
        /// Without a board id the method only reports whether the owner is still current; otherwise
        /// it snapshots the board and camera before a new canvas replaces them.
        /// </summary>
        async Task<bool> PreserveBoardBeforeCreatingCanvasAsync(BoardMutationOwner owner)
        {
            if(owner.BoardId is not Guid boardId)return IsBoardMutationOwnerCurrent(owner);
            // The last loaded camera, cursor and bookmarks are fallbacks for when the JavaScript
            // reads fail or return null.
            var x=LastLoadedCameraX;var y=LastLoadedCameraY;var z=LastLoadedCameraZ;
            var cursorX=LastLoadedCursorX;var cursorY=LastLoadedCursorY;var bookmarks=_currentCameraBookmarks;
            try
            {
                var camera=await _jsRuntime.InvokeAsync<CameraStateDto>("mindMap.getCameraState");
                if(camera!=null){x=camera.x;y=camera.y;z=camera.z;cursorX=camera.cursorX;cursorY=camera.cursorY;}
            }
            catch{}
            // The owner is rechecked after the awaited JavaScript call, because another board may
            // have taken over meanwhile.
            if(!IsBoardMutationOwnerCurrent(owner))return false;
            try
            {
                var currentBookmarks=await _jsRuntime.InvokeAsync<string>("mindMap.getCameraBookmarks");
                bookmarks=currentBookmarks??bookmarks;
            }
            catch{}
            TabExitBoardPersistenceRequest pending=null;bool saveViewOnly=false;
            if(!TryExecuteBoardOwnerMutation(owner,() =>
            {
                CacheBoardViewState(boardId,x,y,z,cursorX,cursorY,SelectedNode?.Id);
                lock(_lock)
                {
                    // Nodes are cloned under the lock, so the cached snapshot does not share node
                    // objects with the live board.
                    _boardCache[boardId]=new BoardSnapshot
                    {Nodes=_allNodes.Select(n=>n.Clone()).ToList(),Title=CurrentBoardTitle,
                        ThumbnailUrl=GetKnownProjectThumbnailUrl(boardId),CamX=x,CamY=y,CamZ=z,CurX=cursorX,CurY=cursorY,
                        CameraBookmarks=bookmarks};
                }
                // The skip flag is one-shot: it is cleared and this save is skipped, but the
                // snapshot above stays cached.
                if(_skipNextTabSwitchSave){_skipNextTabSwitchSave=false;return;}
                pending=CaptureTabExitBoardPersistenceRequest(boardId,CurrentBoardTitle,x,y,z,cursorX,cursorY,bookmarks);
                // A view-only save happens only when there is no full persistence request and the
                // view changed meaningfully.
                saveViewOnly=pending==null&&HasMeaningfulViewStateChange(boardId,x,y,z,cursorX,cursorY);
            }))return false;
            // Neither persistence call is awaited; the method returns as soon as they start.
            if(pending!=null)PersistTabExitBoardSnapshotBestEffortAsync(pending);
            else if(saveViewOnly)PersistBoardViewStateToDatabaseAsync(boardId,x,y,z,cursorX,cursorY);
            return IsBoardMutationOwnerCurrent(owner);
        }

        public NewsletterViewOwner CurrentNewsletterViewOwner
        {
            get
            {
                var owner=CaptureBoardMutationOwner();
                // The board id is exposed only while the owner is settled, and the epoch is passed
                // through in every case.
                return new NewsletterViewOwner(owner.IsSettled?owner.BoardId:null,owner.Epoch);
            }
        }

        public bool CanOpenNewsletterExample
        {
            get
            {
                // A nonzero opening counter means an example is already being opened.
                if(_newsletterOpening!=0)return false;
                var owner=CaptureBoardMutationOwner();
                // The example opens only on a settled, loaded board that has no nodes.
                return owner.IsSettled&&owner.BoardId!=null&&AllNodes.Count==0;
            }
        }
    }
}
