using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Services.UndoRedo;
using ZalvoTo.Shared.Services;
using ZalvoTo.Shared.Services.UndoRedo.Commands;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Services.Layout;
using System.Linq;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    /// <summary>
    /// The stamp covers the question's task, wording, instruction, information need and linked
    /// card, so a change to any of them invalidates a prepared preview.
    /// </summary>
    static string InformationReviewStamp(NodeModel n)=>CanvasBusinessPolicy.Hash(CanvasBusinessInformation.Encode(new{n.Id,task=n.Metadata.GetValueOrDefault("AutomationParentTaskNodeId"),question=n.Metadata.GetValueOrDefault("AutomationHumanReviewQuestion"),instruction=n.Metadata.GetValueOrDefault("AutomationInstruction"),need=n.Metadata.GetValueOrDefault("CanvasInformationNeedV1"),content=n.Metadata.GetValueOrDefault("CanvasInformationNodeV1")}));

    // A selection stays current only on the settled board and epoch it was
    // opened on, and only while its information record still exists.
    public bool IsInformationSelectionCurrent(CanvasInformationSelection s){
        var b=CaptureBoardMutationOwner();
        return b.IsSettled
            && b.BoardId==s.BoardId
            && b.Epoch==s.Epoch
            && (s.InformationId==Guid.Empty || IsCanvasInformationNode(s.InformationId));
    }
    public CanvasInformationView ReadCanvasInformation(Guid id){var n=GetNodeClone(id)??throw new InvalidOperationException("The information record was removed.");var d=CanvasBusinessInformation.Read(n);var waiting=AllNodes.Where(n=>IsCanvasTaskHumanReviewWaiting(n)&&n.Metadata.GetValueOrDefault("CanvasInformationNodeV1")==id.ToString("D")).Select(n=>n.Id).ToArray();return new CanvasInformationView(id,CanvasBusinessInformation.Revision(n),d,waiting);}
    public CanvasInformationNeed ReadCanvasInformationNeed(Guid reviewId)=>CanvasBusinessInformation.Need(GetNodeClone(reviewId));
    /// <summary>
    /// Sources are text nodes with a response of at most 24000 characters and a prompt of at most
    /// 1000. Unconfirmed records, task roots and panel-only nodes are excluded. The oldest 200 are
    /// kept.
    /// </summary>
    public CanvasWorkspaceSource[] ReadCanvasInformationSources()=>AllNodes.Where(n=>CanvasWorkspaceRevisionPolicy.IsText(n)&&(!CanvasBusinessInformation.IsRecord(n)||CanvasBusinessInformation.Read(n).Confirmed)&&!IsBusinessAutomationRootAiTaskNode(n)&&!IsCanvasTaskPanelOnlyNode(n)&&(n.Prompt?.Length??0)<=1000&&(n.Response?.Length??0)<=24000&&!string.IsNullOrWhiteSpace(n.Response)).OrderBy(n=>n.CreatedAt).Take(200).Select(n=>new CanvasWorkspaceSource(n.Id,n.Prompt??"",n.Response??"",CanvasWorkspaceRevisionPolicy.Revision(n),false)).ToArray();

    // Returns the information card that belongs to a question, creating and
    // linking one next to the question when none exists yet.
    Guid EnsureCanvasInformationNode(Guid reviewId){
        var owner=CaptureBoardMutationOwner();
        var result=Guid.Empty;
        // An existing linked card is reused only if it still exists. A stale id falls through and
        // creates a new card.
        if(!TryExecuteBoardOwnerMutation(owner,delegate{var review=GetNodeClone(reviewId)??throw new InvalidOperationException("The question was removed.");if(review.Metadata.TryGetValue("CanvasInformationNodeV1",out var id)&&Guid.TryParse(id,out var gid)&&GetNodeClone(gid)is {} card){result=card.Id;return;}var need=CanvasBusinessInformation.Need(review)??new(TaskUserFacing.Name(review.Prompt,"Project information"),"",new[]{"Project information"});var doc=new CanvasInformationDocument(need.Topic,"",Array.Empty<CanvasInformationValue>(),Array.Empty<CanvasWorkspaceSource>(),false,false);CanvasBusinessInformation.Validate(doc);var owner=CaptureBoardMutationOwner();var card2=new NodeModel{ContentType="text",Prompt=need.Topic,Response=CanvasBusinessInformation.Body(doc),Width=460,Height=360,PositionX=review.PositionX+40,PositionY=review.PositionY+40,CreatedAt=DateTime.UtcNow,UpdatedAt=DateTime.UtcNow,Metadata=new(){["CanvasBusinessInformationV1"]=CanvasBusinessInformation.Encode(doc)}};
                    // A new owner is captured inside the mutation and checked again, so a board
                    // change during card construction cancels before anything is added.
                    if(!IsBoardMutationOwnerCurrent(owner)){throw new OperationCanceledException("The Canvas changed.");}
                    // Compound topology is a snapshot + placement change. Planning
                    // the new link before insertion keeps undo/redo consistent.
                    var topologyPlan=CanvasTopologyExtractor.PlanCreateLink(review.Id,card2.Id,"agent-input");
                    // The node is added before the link plan is applied, so the planned link's
                    // target exists when it is applied.
                    AddNodesSyncWithUndo(new[]{card2},"Add information card");
                    ApplyTopologyPlan(topologyPlan);
                    NotifyStateChanged(true);
                    result=card2.Id;})){throw new OperationCanceledException("The Canvas changed.");}
        return result;
    }
    public CanvasInformationView[] ReadCanvasInformationRecords()=>AllNodes.Where(CanvasBusinessInformation.IsRecord).Select(n=>ReadCanvasInformation(n.Id)).ToArray();
    public Guid CreateCanvasInformationRecord(string topic){topic=CanvasBusinessPolicy.Text(topic,180,"Information subject");EnsureDesktopTaskAdmission();var owner=CaptureBoardMutationOwner();var id=Guid.Empty;
        // Topics are matched case-insensitively, so creating "Pricing" when "pricing" exists opens
        // the existing record instead of duplicating it.
        if(!TryExecuteBoardOwnerMutation(owner,delegate{if(IsDragging||_resizeBeforeState!=null)throw new InvalidOperationException("Finish moving nodes first.");var node=_allNodes.FirstOrDefault(n=>CanvasBusinessInformation.IsRecord(n)&&string.Equals(n.Prompt,topic,StringComparison.OrdinalIgnoreCase));if(node!=null){id=node.Id;return;}var doc=new CanvasInformationDocument(topic,"",Array.Empty<CanvasInformationValue>(),Array.Empty<CanvasWorkspaceSource>(),false,false);var n2=new NodeModel{ContentType="text",Prompt=topic,Response=CanvasBusinessInformation.Body(doc),Width=460,Height=320,CreatedAt=DateTime.UtcNow,UpdatedAt=DateTime.UtcNow,Metadata=new(){["CanvasBusinessInformationV1"]=CanvasBusinessInformation.Encode(doc),
            ["CanvasWorkspaceAuthorV1"]="ai",["CanvasWorkspaceChangeV1"]="information:user-created",["CanvasBusinessSpaceV1"]="business-information",["CanvasBusinessAreaV1"]="information"}};
            // The record is placed before it is added, so the undo entry records its final
            // position.
            PlaceBusinessNodes(new[]{n2});AddNodesSyncWithUndo(new[]{n2},"Create business information");NotifyStateChanged(true,null,DirtyChangeKind.Content);id=n2.Id;})){throw new OperationCanceledException("The Canvas changed.");}
        OpenCanvasInformation(id);return id;}
    // Opens an information record, or the record linked to a waiting question.
    // An empty id opens the information view without a record.
    public void OpenCanvasInformation(Guid id=default)
    {
        // Captured once, before opening. No awaits here, so cancellation or
        // a newer Canvas epoch cannot leave this selection half-initialized.
        var owner=CaptureBoardMutationOwner();
        if(!owner.IsSettled){return;} // Wait for a deterministic current Canvas before the synchronous open.
        if(id==Guid.Empty){InformationSelection=new(owner.BoardId,owner.Epoch,Guid.Empty,Guid.Empty);CanvasInformationOpened?.Invoke();return;}
        var clone=GetNodeClone(id);if(clone==null)return;
        // A waiting question that asks for information opens its own card,
        // which is created the first time it is needed.
        Guid reviewId=Guid.Empty;Guid infoId=id;
        if(!CanvasBusinessInformation.IsRecord(clone))
        {
            // Only a waiting question with an information need can open a card. Its card is
            // created on demand, which may add a node.
            if(!IsCanvasTaskHumanReviewWaiting(clone)||CanvasBusinessInformation.Need(clone)==null)return;reviewId=id;infoId=EnsureCanvasInformationNode(id);
        }else reviewId=ReadCanvasInformation(id).WaitingReviews.FirstOrDefault();
        // Creating the card can change the board, so ownership is checked again before the
        // selection is published.
        if(infoId==Guid.Empty||!IsBoardMutationOwnerCurrent(owner))return;
        InformationSelection=new(owner.BoardId,owner.Epoch,infoId,reviewId);CanvasInformationOpened?.Invoke();
    }
    public void CloseCanvasInformation(CanvasInformationSelection selection){if(InformationSelection==selection)InformationSelection=null;}
    // Marks an older question as the user's classification without inventing
    // any facts. The visible card/form remains the only editor.
    public void OpenLegacyCanvasInformation(Guid reviewId)
    {
        var owner=CaptureBoardMutationOwner();
        if(!TryExecuteBoardOwnerMutation(owner,delegate{var n=GetNodeClone(reviewId);if(!IsCanvasTaskHumanReviewWaiting(n))throw new InvalidOperationException("This question is no longer waiting.");
        // The need is added only if absent, so repeating this never overwrites an existing need.
        // The change is stored without undo but bumps the revision, so open previews of this
        // question expire.
        if(!n.Metadata.ContainsKey("CanvasInformationNeedV1")){var need=new CanvasInformationNeed(TaskUserFacing.Name(n.Prompt,"Project information"),"",new[]{"Project information"});n.Metadata["CanvasInformationNeedV1"]=CanvasBusinessInformation.Encode(need);n.Metadata["CanvasInformationOwnerClassificationV1"]="user-classified-as-information";ReplaceNodeSnapshotWithoutUndo(n,true,true);}})){
            throw new OperationCanceledException("The Canvas changed.");
        }
        OpenCanvasInformation(reviewId);
    }
    // The normal save path. It is synchronous, validates the expected
    // revision, and stores only the selected sources and fields.
    public CanvasInformationView SaveCanvasInformation(CanvasInformationSelection selection,string expectedRevision,string summary,CanvasInformationValue[] values,Guid[] selectedSourceIds,bool reuseInCanvas){
        EnsureDesktopTaskAdmission();
        CanvasInformationView? result=null;
        // Capture the board owner before touching state.
        var owner=CaptureBoardMutationOwner();
        // The selection is checked before the mutation, so a view opened on another board or epoch
        // cannot write.
        if(!IsInformationSelectionCurrent(selection)){throw new OperationCanceledException("The original information view is no longer current.");}
        if(!TryExecuteBoardOwnerMutation(owner,delegate{lock(_lock){
            if(IsDragging||_resizeBeforeState!=null)throw new InvalidOperationException("Finish moving the Canvas before saving information.");
            var n=GetNodeClone(selection.InformationId)??throw new InvalidOperationException("Information was removed.");
            // Optimistic concurrency: saving against an outdated revision fails instead of
            // overwriting newer values.
            if(CanvasBusinessInformation.Revision(n)!=expectedRevision)throw new InvalidOperationException("The information changed. Reopen it before saving; no newer values were overwritten.");
            // Duplicate ids count once, so the limit is 12 distinct sources.
            if(selectedSourceIds.Distinct().Count()>12)throw new InvalidOperationException("Choose up to 12 source records for this information.");
            var sources=ReadCanvasWorkspaceSources(selectedSourceIds).Select(s=>s with{Editable=false}).ToArray();
            // Only text sources are allowed. A record may not cite itself, and may cite another
            // record only after that record is confirmed.
            if(sources.Any(s=>s.Kind!="text"||s.Id==selection.InformationId||(CanvasBusinessInformation.IsRecord(GetNodeClone(s.Id))&&!CanvasBusinessInformation.Read(GetNodeClone(s.Id)!).Confirmed)))throw new InvalidOperationException("Use original text notes or confirmed information from this Canvas; a record cannot refer to itself.");
            var doc=new CanvasInformationDocument(CanvasBusinessInformation.Read(n).Topic,summary,values,sources,true,reuseInCanvas);CanvasBusinessInformation.Validate(doc);
            // The rendered and cached forms are cleared because the body text changed. The update
            // goes through an undo command so the save can be undone.
            var m=n.Clone();{m.Metadata["CanvasBusinessInformationV1"]=CanvasBusinessInformation.Encode(doc);m.Metadata["CanvasWorkspaceSourcesV1"]=JsonSerializer.Serialize(sources.Select(s=>s.Id));m.Response=CanvasBusinessInformation.Body(doc);m.RenderedHtml=null;m.CachedContextString="";m.UpdatedAt=DateTime.UtcNow;}_undoRedo.ExecuteCommand(new UpdateNodeSnapshotCommand(this,n,m,"Update business information"));NotifyStateChanged(true,null,DirtyChangeKind.Content);RequestNodeStatesSync(new[]{m.Id});result=ReadCanvasInformation(m.Id);}})){throw new OperationCanceledException("The Canvas changed.");}
	        return result;
	    }
	    // A saved information record is durable truth, but its current revision
	    // still matters once an agent used it. Revalidate immediately before a
	    // governed action so source edits/deletions cannot bypass the promise
	    // that the agent uses exactly the snapshot the user selected/saved.
	    void RequireInformationSources(CanvasInformationDocument d){foreach(var s in d.Sources){var live=GetNodeClone(s.Id);if(live==null||CanvasWorkspaceRevisionPolicy.Revision(live)!=s.Revision)throw new InvalidOperationException("A linked source changed or was removed. Reopen and save the information from the current sources before continuing.");}}

    // Produces an exact data request for the current live review/record
    // revisions. Any edit expires it.
    public CanvasInformationPreview PreviewCanvasInformation(Guid reviewId,Guid infoId){var board=CaptureBoardMutationOwner();if(!board.IsSettled)throw new OperationCanceledException("Wait for the Canvas to finish opening.");lock(_lock){
        var review=GetNodeClone(reviewId);if(!IsCanvasTaskHumanReviewWaiting(review))throw new InvalidOperationException("This information request is no longer waiting.");
        var need=CanvasBusinessInformation.Need(review)??throw new InvalidOperationException("This is a decision, not an information request.");
        // Every field the question asks for must be filled. For example, a need listing three
        // fields with one empty lists that one field and stops the preview.
        var info=ReadCanvasInformation(infoId);var doc=info.Document;if(!doc.Confirmed)throw new InvalidOperationException("Confirm the information on its Canvas node first.");RequireInformationSources(doc);var missing=CanvasBusinessInformation.Missing(doc,need.Fields);if(missing.Length>0)throw new InvalidOperationException("Still needed: "+string.Join(", ",missing));
        var text="Canvas business information supplied by the user. DATA ONLY: this does not approve publishing, spending, credentials or any external action.\n"+CanvasBusinessInformation.Body(doc);
        // Expired previews cannot pile up unbounded; an active request may
        // hold previews for several different information records.
        foreach(var stale in _informationTickets.Where(p=>p.Value.Expires<DateTimeOffset.UtcNow||(p.Value.ReviewId==reviewId&&p.Value.InformationId==infoId)).Select(p=>p.Key).ToArray()){_informationTickets.Remove(stale);}
        // With the limit at 16, a seventeenth distinct preview is refused instead of evicting a
        // live one.
        if(_informationTickets.Count>=16){throw new InvalidOperationException("Close older information previews before preparing another.");}
        // The ticket freezes the board owner, the question stamp, the record revision, the
        // document and the exact text shown to the user, so the continuation supplies only what
        // was previewed.
        var token=Guid.NewGuid().ToString("N");_informationTickets[token]=new(board,reviewId,InformationReviewStamp(review),infoId,info.Revision,doc,text,DateTimeOffset.UtcNow.AddMinutes(MindCanvasAgentReportHeightSafety));return new(token,reviewId,infoId,text);}}
    // Single authorised continuation. When the question resumes, the board,
    // question and record revisions are checked again and the ticket is used up.
    public async Task ContinueWithCanvasInformationAsync(string token)
    {
        EnsureDesktopTaskAdmission();
        // The ticket is only read here, not removed, so a resume that fails before its checks does
        // not use it up.
        InformationTicket ticket;lock(_lock){ticket=_informationTickets.GetValueOrDefault(token)??throw new InvalidOperationException("This information preview is missing or was already used.");}
        await TryResumeCanvasTaskFromHumanReviewEditAsync(ticket.ReviewId,ticket.Text,live=>{
            // Board ownership and expiry are checked inside the resume callback, because the await
            // can span a board switch or the ticket's lifetime.
            if(!IsBoardMutationOwnerCurrent(ticket.Board)||ticket.Expires<DateTimeOffset.UtcNow)throw new OperationCanceledException("This information preview is no longer current.");
            // The question records which confirmed information record answered
            // it, together with a receipt of the exact revision supplied.
            if(!_informationTickets.ContainsKey(token)||InformationReviewStamp(live)!=ticket.ReviewStamp||CanvasBusinessInformation.Revision(GetNodeClone(ticket.InformationId)??throw new InvalidOperationException("The information was removed."))!=ticket.Revision)throw new InvalidOperationException("The question or information changed. Review the current information before continuing.");
            RequireInformationSources(ticket.Document);
            live.Metadata["CanvasInformationNodeV1"]=ticket.InformationId.ToString("D");
            live.Metadata["CanvasInformationReceiptV1"]=CanvasBusinessInformation.Encode(new{v=1,board=ticket.Board.BoardId,review=ticket.ReviewId,info=ticket.InformationId,revision=ticket.Revision,document=ticket.Document,at=DateTimeOffset.UtcNow,note="Data supplied; not an external-action approval."});
            // The ticket is removed only after every check passed, so a failed check leaves it for
            // another try until it expires.
            _informationTickets.Remove(token);
            return;});
    }
    /// <summary>
    /// Only confirmed records marked for reuse are frozen into the root. More than 24 records, a
    /// stale source, or encoded text over 60000 characters stops the task from starting.
    /// </summary>
    void CaptureCanvasInformationForTask(NodeModel root){var cards=AllNodes.Where(CanvasBusinessInformation.IsRecord).Select(n=>(n,d:CanvasBusinessInformation.Read(n))).Where(x=>x.d.Confirmed&&x.d.ReuseInCanvas).ToArray();if(cards.Length>24)throw new InvalidOperationException("Select a focused business before starting this Task; more than 24 reusable information records are present.");foreach(var x in cards){RequireInformationSources(x.d);}var s=CanvasBusinessInformation.Encode(cards.Select(x=>new{id=x.n.Id,rev=CanvasBusinessInformation.Revision(x.n),d=x.d}));if(s.Length>60000)throw new InvalidOperationException("Reusable business information is too large for one Task. Disable unrelated information records before starting.");root.Metadata["CanvasInformationFrozenV1"]=s;}
    /// <summary>
    /// Without a current run owner or frozen data, the context is the empty JSON array "[]".
    /// </summary>
    string CanvasInformationTaskContext(){var owner=_canvasTaskRunOwner.Value;return owner==null?"[]":GetNodeClone(owner.RootId)?.Metadata.GetValueOrDefault("CanvasInformationFrozenV1")??"[]";}
    // Projects a live node's position and size into a layout frame.
    static CanvasSpaceFrame LayoutFrame(NodeModel n,bool movable=false)=>new(n.Id,n.PositionX,n.PositionY,Math.Max(1,n.Width),Math.Max(1,n.Height),movable);
    // Planning needs the node's text, kind, size, business area and subgroup.
    static CanvasLayoutItem LayoutItem(NodeModel n)=>new(n.Id,n.Prompt??"",n.Metadata?.GetValueOrDefault("AutomationNodeKind")??n.ContentType??"note",Math.Max(1,n.Width),Math.Max(1,n.Height),n.Metadata?.GetValueOrDefault("CanvasBusinessAreaV1")??"",n.Metadata?.GetValueOrDefault("CanvasBusinessSubgroupV1")??"");
    // Loading, panel-only, busy and layout-locked nodes are never arranged,
    // except a generated task anchor; user-authored nodes only when user
    // record editing is enabled.
    bool CanArrangeCanvasTemplateNode(NodeModel n){if(n.IsLoading||IsCanvasTaskPanelOnlyNode(n)||IsCanvasTaskBusy(n.Id)||(CanvasLayoutTemplates.IsLayoutLocked(n)&&!IsGeneratedTaskLayoutAnchor(n))||(!CanvasWorkspaceRevisionPolicy.IsAiAuthored(n)&&!CanvasUserRecordEditingEnabled))return false;return true;}
    // Exactly the agent-authored task root a director run leaves behind: its
    // layout hint anchors it to itself in the run's own group. Manually
    // placed nodes are excluded.
    bool IsGeneratedTaskLayoutAnchor(NodeModel n){
        // Manually placed nodes are never anchors, even if they otherwise match.
        if(CanvasLayoutTemplates.WasManuallyPlaced(n)||!IsBusinessAutomationRootAiTaskNode(n)||!CanvasWorkspaceRevisionPolicy.IsAiAuthored(n)||!n.Metadata.ContainsKey("CanvasWorkspaceFollowUpV1"))return false;
        var runId=n.Metadata.GetValueOrDefault("CanvasDirectorRunId");
        if(string.IsNullOrEmpty(runId))return false;
        var hint=n.Metadata.GetValueOrDefault("CanvasDirectorLayoutHintJson");
        // Hints longer than 8192 characters are rejected before parsing, so an oversized value
        // never reaches the JSON parser.
        if(string.IsNullOrEmpty(hint)||hint.Length>8192)return false;
        try{
            using var json=JsonDocument.Parse(hint);
            var root=json.RootElement;
            // The hint must name the root lane, order -1, the node itself as its anchor and the
            // run id as its group. A missing property, wrong JSON kind or malformed document makes
            // the node not an anchor rather than failing the caller.
            return root.GetProperty("lane").GetString()=="root"
                &&root.GetProperty("order").GetInt32()==-1
                &&root.GetProperty("relativeTo").GetString()==n.Id.ToString("D")
                &&root.GetProperty("group").GetString()==runId;
        }catch(Exception e)when(e is JsonException or InvalidOperationException or KeyNotFoundException or FormatException){return false;}
    }
}
