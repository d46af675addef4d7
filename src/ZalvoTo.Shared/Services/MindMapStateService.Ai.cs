/*
 * Applies a reviewed Canvas workspace revision to the live board as a single undoable step. Apply
 * first re-checks that the stored proposal, its continuation link and the board state still match
 * the preview and that no running Task depends on the records. It then builds every change
 * off-board: updated and new text records, follow-up Task nodes with their context sources, layout
 * positions, moved neighbours, visuals and company teams. Only after all of that succeeds does it
 * consume the ticket and run the mutations inside one batch and one undo group, ending with an
 * applied marker on the proposal node.
 */
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;
using ZalvoTo.Shared.Services.Layout;
using ZalvoTo.Shared.Services.UndoRedo;
using ZalvoTo.Shared.Services.UndoRedo.Commands;
using Supabase.Postgrest;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZalvoTo.Shared.Services
{
    public partial class MindMapStateService : IMindMapService
    {
        private sealed partial class RevisionApplyScope
        {
            /// <summary>
            /// The ticket is still present, so this revision has not been applied yet. The proposal
            /// node's stored plan JSON must equal a fresh serialization of the reviewed plan, and
            /// it must have no applied marker. Any edit after review, or a second apply, is
            /// rejected before anything changes.
            /// </summary>
            internal void Apply() { if (!owner._canvasRevisionTickets.ContainsKey(token)){throw new InvalidOperationException("This revision was already applied.");} owner.RequireCanvasBusinessContinuation(preview.Continuation); NodeModel? anchorBeforeApply = owner.RequireCanvasBusinessAttachment(preview.Expansion,preview.Plan);owner.RequireCanvasCodeProjectReview(preview); owner.RequireCanvasCompanyAssignments(preview.Expansion,preview.Plan);owner.RequireCanvasWorkspaceSources(ticket.Board,ticket.PermissionGeneration,preview.Sources);owner.RequireCanvasVisualContext(preview.Sources,ticket.VisualContext); if (owner.IsDragging || owner._resizeBeforeState!=null){throw new InvalidOperationException("Finish moving or resizing nodes before applying this revision.");} NodeModel original=owner.GetNodeClone(preview.ProposalId)??throw new InvalidOperationException("The revision Task was removed."); if (original.Metadata.GetValueOrDefault("CanvasBusinessContinuationV1")!=(preview.Continuation==null?null:CanvasBusinessContinuationPolicy.Serialize(preview.Continuation))){throw new InvalidOperationException("The reviewed continuation link changed. Nothing was applied.");} string proposalJson=JsonSerializer.Serialize(preview.Plan,CanvasWorkspaceRevisionPolicy.Json); if (original.Metadata.GetValueOrDefault("CanvasWorkspaceProposalV1")!=proposalJson || original.Metadata.ContainsKey("CanvasWorkspaceAppliedV1")) {throw new InvalidOperationException("The saved revision changed or was already applied.");}
            // Only "update" changes are checked, because they overwrite existing records that a
            // running or planning Task may be reading; added records cannot be in use.
            CanvasWorkspaceImpact[] impact=owner.FindCanvasWorkspaceImpact(preview.Plan.Changes.Where(c=>c.Operation=="update").Select(c=>Guid.Parse(c.NodeId))); if (impact.Any(i=>i.Running || i.Status=="running" || i.Status=="planning")) {throw new InvalidOperationException("A Task is using these records. Stop it before editing its inputs, or create revised copies instead. Its execution history was preserved.");}
            // Keys start as the source ids in "D" format. Dictionary.Add below throws on a
            // repeated key, so change and work keys must be unique and must not collide with
            // source ids.
            Dictionary<string,Guid> keyToId=preview.Sources.ToDictionary(s=>s.Id.ToString("D"),s=>s.Id,StringComparer.Ordinal);
            foreach(CanvasWorkspaceChange change in preview.Plan.Changes) keyToId.Add(change.Key,change.Operation=="update"?Guid.Parse(change.NodeId):Guid.NewGuid());
            List<(NodeModel Before,NodeModel Next)> updates=new();List<NodeModel> reports=new(),works=new();
            Dictionary<Guid,NodeModel> projections=new();
            // Placement anchors on the attachment anchor if there is one, else on the proposal
            // node when it is a business root, else on the first source that resolves to a node.
            NodeModel? frameAnchor=anchorBeforeApply ?? (CanvasBusinessFlow.IsRoot(original)?original:preview.Sources.Select(SourceNode).FirstOrDefault(n=>n!=null));
            // New items start to the right of the anchor, with a 320 gap for business or team
            // layouts and 96 otherwise. Example: an anchor at X 100 with width 400 and a 96 gap
            // gives x = 596. With no anchor, both x and y are 0.
            double x=frameAnchor==null?0:frameAnchor.PositionX+Math.Max(1,frameAnchor.Width)+(businessLayout!=null||CanvasWorkflowStyles.IsTeamStyle(preview.LayoutTemplateId)?320:96),y=frameAnchor?.PositionY??0;int generated=0;
            // Every operation other than "update" creates a node. Nodes fill two columns 560 apart
            // and step up 440 per row, so generated = 3 lands at (x+560, y-440). Sources resolve
            // through keyToId, so they may name source ids or any change key but not work keys,
            // which are added later. TokenCount is a rough estimate: 900 characters give 300.
            foreach(CanvasWorkspaceChange change in preview.Plan.Changes){NodeModel next;if(change.Operation=="update"){NodeModel before=owner.GetNodeClone(keyToId[change.Key]);if(!owner.CanAiModifyCanvasNode(before.Id))throw new InvalidOperationException("A user record is locked. Nothing was applied.");next=before.Clone();updates.Add((before,next));}else{next=new NodeModel{Id=keyToId[change.Key],ContentType="text",Width=460,Height=320,PositionX=x+(generated%2*560),PositionY=y-(generated/2*440),CreatedAt=DateTime.UtcNow,Metadata=new(){["CanvasWorkspaceAuthorV1"]="ai"}};generated++;reports.Add(next);}if(change.Operation=="add"){next.Metadata["CanvasBusinessAreaV1"]=change.Area;next.Metadata["CanvasBusinessSubgroupV1"]=change.Subgroup;}next.Prompt=change.Title;next.Response=change.Content;next.IsLoading=false;next.UpdatedAt=DateTime.UtcNow;next.RenderedHtml=null;next.TokenCount=change.Content.Length/3;next.CachedContextString=string.Empty;next.Width=Math.Max(320,next.Width);next.Height=CanvasBusinessWorkflowLayout.TextHeight(change.Content,next.Height);next.Metadata["CanvasWorkspaceChangeV1"]=preview.ProposalId.ToString("D");next.Metadata["CanvasWorkspaceSourcesV1"]=JsonSerializer.Serialize(change.Sources.Select(key=>keyToId[key]).ToArray());
            projections[next.Id]=next;}
            // Work sources may name sources, changes or earlier work items. Completed task results
            // are kept as given but marked non-editable. Other sources are snapshotted from the
            // projected state, so a Task sees the revised text rather than the board's current
            // text.
            foreach(CanvasWorkspaceWork work in preview.Plan.Work){var workSources=work.Sources.Select(key=>keyToId[key]).Distinct().Select(id=>{var source=preview.Sources.FirstOrDefault(s=>s.Id==id);if(source?.Kind=="completed-task-result")return source with{Editable=false};var projected=projections.GetValueOrDefault(id)??owner.GetNodeClone(id);return new CanvasWorkspaceSource(id,projected.Prompt??"",projected.Response??"",CanvasWorkspaceRevisionPolicy.Revision(projected),false);}).ToArray();string taskRequest=work.Instruction+"\n\nRequested Canvas change:\n"+preview.Request+CanvasBusinessBriefPolicy.TaskContext(preview.Plan.BusinessBrief);
            if(preview.Continuation!=null)taskRequest+="\n\nORIGINAL BUSINESS GOAL:\n"+preview.Continuation.Goal;
            // Single throws unless exactly one code project matches the key. Task nodes continue
            // the same two-column grid after the records.
            if(taskRequest.Length>90000)throw new InvalidOperationException("A follow-up assignment is too large. No revision was applied.");NodeModel task=owner.CreateBusinessAutomationNode(BusinessAutomationNodeCatalog.Resolve("ai-task"),work.Title,taskRequest,x+(generated%2*560),y-(generated/2*440),DateTime.UtcNow);generated++;task.Metadata["AutomationNodeRole"]="root";task.Metadata["AutomationInstruction"]=taskRequest;task.Metadata["CanvasTaskUserRequest"]=taskRequest;task.Metadata["AutomationRunState"]="not-run";task.Metadata["CanvasWorkspaceAuthorV1"]="ai";if(work.CodeProject.Length>0)task.Metadata["CanvasCodeProjectV1"]=CanvasCodeProjectPolicy.Serialize(preview.CodeProjects.Single(p=>p.Key==work.CodeProject).Project);
            // The seed keeps the full assignment and source snapshots. If it exceeds 120000
            // characters, Apply throws instead of truncating.
            task.Metadata["CanvasWorkspaceFollowUpV1"]=JsonSerializer.Serialize(new CanvasFollowUpSeed(preview.ProposalId,taskRequest,workSources){CodeProject=work.CodeProject.Length==0?null:preview.CodeProjects.Single(p=>p.Key==work.CodeProject).Project},CanvasWorkspaceRevisionPolicy.Json);if(task.Metadata["CanvasWorkspaceFollowUpV1"].Length>120000)throw new InvalidOperationException("The complete assignment and result references are too large. No work was applied or shortened.");task.Metadata["CanvasWorkspaceSourcesV1"]=JsonSerializer.Serialize(workSources.Select(r=>r.Id));task.Metadata["CanvasBusinessAreaV1"]=work.Area;task.Metadata["CanvasBusinessSubgroupV1"]=work.Subgroup;
            // The run policy defaults to "once". The work key is registered here, so only later
            // work items can reference this Task.
            task.Metadata["CanvasWorkLifecycleV1"]=CanvasBusinessOperationsPolicy.Write(new CanvasWorkLifecycle(work.RunPolicy??"once",1,false));works.Add(task);keyToId.Add(work.Key,task.Id);projections[task.Id]=task;}
            // The program exists only when there is work. The space falls back to the expansion's
            // space, then the first non-empty source space, then the proposal id in "N" format.
            TaskBusinessProgram? generatedProgram=works.Count==0?null:CanvasBusinessWorkPolicy.Create(preview.ProposalId,preview.Plan,preview.Plan.Work.ToDictionary(w=>w.Key,w=>keyToId[w.Key],StringComparer.Ordinal));string businessSpace=preview.Expansion?.Space??preview.Sources.Select(SourceSpace).FirstOrDefault(s=>!string.IsNullOrEmpty(s))??preview.ProposalId.ToString("N");
            foreach(NodeModel created in reports.Concat(works))created.Metadata["CanvasBusinessSpaceV1"]=businessSpace;
            owner.AttachNewCanvasBusinessWork(preview,reports.Concat(works).ToArray());
            if(businessLayout==null)owner.ArrangeNewCanvasWorkspaceArtifacts(reports.Concat(works).ToArray(),preview.LayoutTemplateId,x,y,generatedProgram);else owner.PlaceCanvasBusinessWorkflow(preview,reports.Concat(works).ToArray(),keyToId,businessLayout,x,y);
            var selected=preview.Sources.Select(s=>s.Id).ToHashSet();Dictionary<Guid,CanvasSpaceFrame> space=new();
            // Room is made separately for AI-business nodes and other nodes. Selected sources and
            // nodes the AI may not move are passed with false, like the incoming nodes.
            foreach(var layer in projections.Values.GroupBy(CanvasLayerPolicy.IsAiBusiness)){var existing=owner._allNodes.Where(n=>CanvasLayerPolicy.IsAiBusiness(n)==layer.Key).Select(n=>ToSpaceFrame(n,!selected.Contains(n.Id)&&owner.CanAiMoveCanvasNode(n))).ToArray();var incoming=layer.Select(n=>ToSpaceFrame(n,false)).ToArray();foreach(var kv in businessLayout!=null?CanvasBusinessWorkflowLayout.MakeRoom(existing,incoming):owner.ResolveCanvasWorkspaceSpace(preview.LayoutTemplateId,businessSpace,existing,incoming))space.Add(kv.Key,kv.Value);}
            // The indexer throws if the layout returned no frame for a projected node.
            foreach(NodeModel projected in projections.Values){var f=space[projected.Id];projected.PositionX=f.X;projected.PositionY=f.Y;owner.StampCanvasWorkspaceLayout(projected,f,preview.LayoutTemplateId);}
            // Frames for nodes outside the projections are existing nodes shifted to make room,
            // and they become one frame command.
            var movedUnchanged=space.Where(p=>!projections.ContainsKey(p.Key)).ToArray();var frame=owner.CreateCanvasTemplateFrameCommand(movedUnchanged.Select(p=>p.Value),preview.LayoutTemplateId,ticket.Board,"Make room for Canvas work","open");
            // The applied record keeps the prior prompt and response of each updated node next to
            // the new ids.
            string appliedJson=JsonSerializer.Serialize(new{SchemaVersion=1,ProposalId=preview.ProposalId,Request=preview.Request,Layout=preview.LayoutTemplateId,AppliedAt=DateTimeOffset.UtcNow,Updated=updates.Select(e=>new{e.Before.Id,e.Before.Prompt,e.Before.Response}),Changed=updates.Select(e=>e.Next.Id),Added=reports.Select(n=>n.Id),WorkIds=works.Select(n=>n.Id),Impact=impact,Runs="Canvas changed; existing runs and their receipts were not reset or replayed. New Tasks require explicit start."},CanvasWorkspaceRevisionPolicy.Json);
            // Visuals resolve ids against projections first, so they can refer to nodes that are
            // not on the board yet.
            CanvasVisualDocument visual=CanvasVisualLanguage.Resolve(preview.ProposalId,preview.Plan.Visuals,keyToId,id=>projections.GetValueOrDefault(id)??owner.GetNodeClone(id));
            owner.RequireCanvasVisualCapacity(visual);
            string? visualJson=CanvasVisualLanguage.Serialize(visual);
// The ticket is removed only after every step that can throw has run. A failure up to this point
// leaves the ticket in place and the board unchanged. ToDictionary throws if two team assignments
// name the same node.
string? briefJson=preview.Plan.BusinessBrief==null?null:JsonSerializer.Serialize(CanvasBusinessBriefPolicy.Resolve(preview.Plan.BusinessBrief,preview.Plan.Work,keyToId),CanvasWorkspaceRevisionPolicy.Json);string companyTeamsJson=owner.CreateCanvasCompanyRoles(preview,reports.Concat(works).ToArray(),businessSpace);Dictionary<Guid,string> companyOriginal=preview.Plan.TeamAssignments.ToDictionary(a=>Guid.Parse(a.NodeId),ReadOriginalTeam),companyTarget=preview.Plan.TeamAssignments.ToDictionary(a=>Guid.Parse(a.NodeId),a=>a.Team);owner._canvasRevisionTickets.Remove(token);
            // The group opens with a guard whose condition, checked under the owner's lock, holds
            // only while none of the created Tasks has been started.
            owner.BeginBatchUpdate();try{using(owner._undoRedo.BeginGroup("Apply reviewed Canvas revision")){Guid[] createdTaskIds=works.Select(task=>task.Id).ToArray();owner._undoRedo.RecordCommand(new ReplayGuardCommand("Preserve started Canvas work",()=>{lock(owner._lock)return createdTaskIds.All(id=>!owner._canvasWorkspaceStartedTasks.Contains(id));}));
            foreach(var update in updates)owner._undoRedo.ExecuteCommand(new UpdateNodeSnapshotCommand(owner,update.Before,update.Next,"Revise Canvas record"));
            if(frame!=null)owner._undoRedo.ExecuteCommand(frame);
            if(companyOriginal.Count>0)owner._undoRedo.ExecuteCommand(new CanvasCompanyAssignmentCommand(owner,ticket.Board,companyOriginal,companyTarget));
            // Nodes are added before edges are created, so both ends of each context edge exist.
            owner.AddNodesSyncWithUndo(reports.Concat(works),"Add Canvas artifacts and Tasks");
            // Each Task gets a context edge from every source in its stored seed, which matches
            // the workSources built above.
            foreach(NodeModel task in works)foreach(CanvasWorkspaceSource source in JsonSerializer.Deserialize<CanvasFollowUpSeed>(task.Metadata["CanvasWorkspaceFollowUpV1"],CanvasWorkspaceRevisionPolicy.Json)!.Sources)owner.CreateBusinessAutomationEdge(source.Id,"context",task.Id,"context",out _);
            NodeModel afterOriginal=original.Clone();
            // Writing the applied marker onto the proposal node is what makes a later apply fail
            // the metadata check.
            afterOriginal.Metadata["CanvasWorkspaceAppliedV1"]=appliedJson;afterOriginal.Metadata["CanvasBusinessSpaceV1"]=businessSpace;afterOriginal.Metadata["CanvasCompanyTeamsV1"]=companyTeamsJson;if(briefJson!=null)afterOriginal.Metadata["CanvasBusinessBriefV1"]=briefJson;
            if(businessLayout!=null)afterOriginal.Metadata["CanvasBusinessWorkflowLayoutV1"]="task-workflow-v1";if(preview.CodeProjects.Length!=0)afterOriginal.Metadata["CanvasCodeProjectsV1"]=JsonSerializer.Serialize(preview.CodeProjects,CanvasWorkspaceRevisionPolicy.Json);if(preview.Plan.Attachment!=null)afterOriginal.Metadata[CanvasBusinessAttachmentKey]=JsonSerializer.Serialize(preview.Plan.Attachment,CanvasWorkspaceRevisionPolicy.Json);if(generatedProgram!=null){afterOriginal.Metadata["TaskBusinessProgramV1"]=TaskBusinessProgramPolicy.Serialize(generatedProgram);afterOriginal.Metadata["CanvasBusinessWorkBindingV1"]=CanvasBusinessWorkPolicy.Bind(generatedProgram);}if(visual.Elements.Length!=0)afterOriginal.Metadata["CanvasVisualLanguageV1"]=visualJson!;
            // The proposal update is recorded last, inside the same group, so undo reverts it
            // together with the changes.
            owner._undoRedo.ExecuteCommand(new UpdateNodeSnapshotCommand(owner,original,afterOriginal,"Record applied Canvas revision"));}
            // EndBatchUpdate runs in finally, so a throw inside the group still closes the batch.
            owner.NotifyStateChanged(true,null,DirtyChangeKind.Content);}finally{owner.EndBatchUpdate();}
            // Sync is requested for updated and moved nodes. The result reports the updated, added
            // and Task ids and how many unchanged nodes moved.
            owner.RequestNodeStatesSync(updates.Select(e=>e.Next.Id).Concat(movedUnchanged.Select(p=>p.Key)).ToArray());applied=new CanvasWorkspaceApplied(preview.ProposalId,updates.Select(e=>e.Next.Id).ToArray(),reports.Select(n=>n.Id).ToArray(),works.Select(n=>n.Id).ToArray(),movedUnchanged.Length);
        }
        }
    }
}
