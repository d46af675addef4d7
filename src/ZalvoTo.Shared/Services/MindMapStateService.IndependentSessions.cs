/*
 * Keeps "independent" Tasks, each run by its own worker MindMapStateService built from a saved
 * record, and it also manages a per-Canvas basket of knowledge cases that feed business proposals.
 * A session's operations go through RunIndependentOperationAsync, which always ends by writing the
 * session's journal file and raising IndependentTasksChanged. The journal write is a
 * compare-and-swap on the file text held in LastSaved. RefreshIndependentTaskProjections copies
 * each worker's panel status back onto the matching root node of the host board. The knowledge
 * basket is tied to a captured board context and empties itself whenever that context changes.
 */
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;
using Microsoft.JSInterop;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using CoreNodeModel = ZalvoTo.Core.Models.NodeModel;
using Process = System.Diagnostics.Process;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    public event Action? IndependentTasksChanged;
    public IReadOnlyList<IndependentTaskSession> IndependentTasks
    {
        // Sorts a copy under _lock, newest first, so callers can enumerate it without holding the
        // lock.
        get { lock (_lock) return _independentTasks.Values.OrderByDescending(s => s.Record.CreatedAt).ToArray(); }
    }
    /// <summary>
    /// A missing node gives null, which the == true comparison turns into false.
    /// </summary>
    public bool IsIndependentTask(Guid rootId) => GetNodeClone(rootId)?.Metadata.ContainsKey("IndependentTaskExecutionV1") == true;
    public IndependentTaskSession? GetIndependentTask(Guid rootId) { lock (_lock) return _independentTasks.GetValueOrDefault(rootId); }
    /// <summary>
    /// Admission is checked before waiting on _independentAdmission, so starts run one at a time;
    /// the release sits in finally, and a cancelled wait never reaches it.
    /// </summary>
    public async Task<Guid> StartIndependentTextTaskAsync(string goal, IEnumerable<Guid>? references = null, CancellationToken ct = default)
    { EnsureDesktopTaskAdmission(); await _independentAdmission.WaitAsync(ct); try { return await StartIndependentTextTaskAsync(goal, references, null, null, null, null, ct); } finally { _independentAdmission.Release(); } }
    private IndependentTaskSession MakeIndependentSession(IndependentTaskRecord record, string workspace, string? saved)
    {
        var selected = record.Models;
        // The worker gets most dependencies as null and a stand-alone JS runtime for text Tasks,
        // or a production wrapper over the real one. It shares the host's image capacity, host
        // slots and work capacity, so concurrency limits apply across all sessions. Parent exit is
        // read through Volatile.Read on the host flag. Text Tasks get an empty image model, and
        // planner, worker and reviewer models come from record.Models.
        var worker = new MindMapStateService(_httpClient, record.Production == null ? new IndependentTaskJs() : new IndependentProductionJs(_jsRuntime), "", null, null, null, null, null, null, null, null, null, null, _bridgeService, null, null, null, null, null, null, null, _appLanguageService, null){_independentTextRunner=true,_independentProduction=record.Production,_independentSharedImageCapacity=_mixedImageCapacity,_independentExpectedWorkspace=workspace,_desktopParentExitRequested=()=>Volatile.Read(ref _desktopTerminalExitRequested)!=0,_independentSharedSlots=_independentHostSlots,_independentSharedWorkCapacity=_taskOperationCapacity,CurrentAiSettings=new AiSettings{Provider=AiProvider.OpenAiCodex,CodexTextModel=selected.Planner.Model,CodexReasoningEffort=selected.Planner.Effort,ImageRouterImageModel=record.Production==null?"":AiSettings.BuildCodexImageModelId(record.Production.ImageModel,record.Production.ImageQuality),TaskAi=new TaskAiSettings{Custom=true,PlannerModel=selected.Planner.Model,PlannerEffort=selected.Planner.Effort,WorkerModel=selected.Worker.Model,WorkerEffort=selected.Worker.Effort,ReviewerModel=selected.Reviewer.Model,ReviewerEffort=selected.Reviewer.Effort}}};
        // The worker gets clones, so its edits do not touch record.Nodes until a checkpoint
        // replaces that list.
        worker.AddNodesSync(record.Nodes.Select(n => n.Clone()));
        // A session restored from saved text starts read-only; the first verified save clears the
        // flag.
        var session = new IndependentTaskSession{Record=record,Runtime=worker,Workspace=workspace,LastSaved=saved,RestoredReadOnly=saved!=null,Notice=record.Notice};
        // The hook is set after the session exists because the lambda captures it; the worker
        // reaches it through CheckpointIndependentExecutionAsync.
        worker._independentCheckpoint=ct=>SaveIndependentJournalAsync(session,ct);
        if (record.Schedule != null) worker._scheduleExecutionBoundary=() => ScheduledTaskPolicy.ReadRecordBasedFile(record.Goal);
        return session;
    }
    private async Task RunIndependentOperationAsync(IndependentTaskSession session, Func<Task> work)
    {
        // The notice is cleared first, so a notice left after the run describes only this run.
        try { session.Notice=""; await work(); }
        catch (OperationCanceledException) { session.Notice="Stopped. Completed work is kept; review unfinished work before continuing."; }
        catch (Exception ex) { session.Notice=ProductionSpacePolicy.Clip(ex.Message,1400); if (!session.Runtime.IsCanvasTaskBusy(session.Record.RootId) && session.Runtime.GetCanvasTaskPanelSnapshot(session.Record.RootId)?.Status is "running" or "planning") session.Runtime.SetCanvasTaskRootFailure(session.Record.RootId,session.Notice); }
        finally
        {
            // CancellationToken.None makes stopped and failed runs save as well. A save failure
            // replaces the run's notice.
            try { await SaveIndependentJournalAsync(session, CancellationToken.None); }
            catch (Exception saveEx) { session.Notice="The execution record could not be verified. Keep this app open. "+ProductionSpacePolicy.Clip(saveEx.Message,1000); }
            IndependentTasksChanged?.Invoke();
        }
    }
    private async Task SaveIndependentJournalAsync(IndependentTaskSession session, CancellationToken ct)
    {
        // JournalGate serializes saves for one session, so concurrent checkpoints cannot
        // interleave their read-compare-write steps.
        await session.JournalGate.WaitAsync(ct);
        try
        {
            // Example: workspace "C:/w/" becomes "C:/w/.vellelin/tasks/<RootId in N
            // format>/independent-task.json".
            string folder=session.Workspace.TrimEnd('/','\\'), dir=folder+$"/.vellelin/tasks/{session.Record.RootId:N}", path=dir+"/independent-task.json";
            ValidateIndependentProductionReady(_independentProduction, folder);
            var confirmed=await _bridgeService.ReadFileAsync(path,ct);
            // The file must still hold exactly LastSaved. When LastSaved is null, the file must
            // also not exist, so a file that exists but reads as null is treated as changed.
            if (confirmed!=session.LastSaved || (confirmed==null && await _bridgeService.FileExistsAsync(path,ct))) throw new IOException("The independent Task record changed or became unreadable. No following request is authorized.");
            // checkpoint is the same object as session.Record, so these assignments and the
            // Revision increment change the live record before anything is written.
            var checkpoint=session.Record; checkpoint.Nodes=session.Runtime.AllNodes.Select(n=>n.Clone()).ToList(); checkpoint.Active=session.Runtime.IsCanvasTaskBusy(checkpoint.RootId); checkpoint.Notice=ProductionSpacePolicy.Clip(session.Notice,1500); checkpoint.UpdatedAt=DateTimeOffset.UtcNow; checkpoint.Revision++;
            // The JSON goes back through IndependentTaskPolicy.Read with the expected ids and
            // folder. Its result is discarded, so any exception it raises stops the save before
            // writing.
            string json=JsonSerializer.Serialize(checkpoint,ProductionSpacePolicy.Json); IndependentTaskPolicy.Read(json,checkpoint.RootId,checkpoint.ExecutionId,checkpoint.OriginBoardId,folder);
            // The check is repeated because the awaits since the first check give production state
            // time to change.
            ValidateIndependentProductionReady(_independentProduction, folder);
            if (!await _bridgeService.CreateDirectoryAsync(dir,ct)) throw new IOException("Cannot create the independent Task record folder.");
            // A second comparison right before the write narrows the window for another writer.
            if (await _bridgeService.ReadFileAsync(path, ct) != session.LastSaved) throw new IOException("The independent record changed before saving.");
            // The file is read back and must match byte for byte; otherwise the checkpoint counts
            // as unverified.
            if(!await _bridgeService.WriteFileAsync(path,json,ct) || await _bridgeService.ReadFileAsync(path,ct)!=json) throw new IOException("Independent Task checkpoint verification failed.");
            // LastSaved moves only after verification, so the next save compares against what is
            // actually on disk.
            session.LastSaved=json; session.RestoredReadOnly=false;
        }
        finally { session.JournalGate.Release(); }
    }
    public async Task AnswerIndependentTaskAsync(Guid rootId, Guid stepId, string answer)
    { EnsureDesktopTaskAdmission(); var session=GetIndependentTask(rootId)??throw new InvalidOperationException("Open the Task first."); if(!session.Runtime.IsCanvasTaskBusy(rootId)&&_independentHostSlots.CurrentCount==0) throw new InvalidOperationException("Two independent Tasks are active. Wait for a slot before answering and continuing this Task; the question has not been changed."); if(!session.Runtime.GetCanvasTaskPanelSnapshot(rootId).Steps.Any(s=>s.Id==stepId&&s.Kind=="human-review"&&s.Status=="waiting-user")) throw new InvalidOperationException("This question is no longer waiting for an answer."); session.Completion=RunIndependentOperationAsync(session,()=>session.Runtime.AnswerCanvasTaskPanelReviewAsync(stepId,answer)); await session.Completion; }
    public void StopIndependentTask(Guid rootId) { GetIndependentTask(rootId)?.Runtime.StopCanvasTask(rootId); }
    public async Task CheckpointIndependentTaskAsync(Guid rootId) { if (GetIndependentTask(rootId) is {} session) await SaveIndependentJournalAsync(session, CancellationToken.None); }
    public void RefreshIndependentTaskProjections()
    {
        // Projection is skipped while dragging and during the idle grace window after a transient
        // interaction.
        if (_isDragging || (DateTime.UtcNow - _lastTransientInteractionUtc)<AutoSaveIdleGraceWindow) return;
        var owner = CaptureBoardMutationOwner();
        if (!owner.IsSettled) return;
        foreach (var session in IndependentTasks)
        {
            // A null CurrentBoardId is compared as Guid.Empty.
            if (session.Record.OriginBoardId != (CurrentBoardId ?? Guid.Empty)) continue;
            Guid id=session.Record.RootId; var root=GetNodeClone(id);
            // Only a root node whose execution id (D format) matches this record is updated, so a
            // reused or pasted node is left alone.
            if (root?.Metadata.GetValueOrDefault("IndependentTaskExecutionV1") != session.Record.ExecutionId.ToString("D")) continue;
            var snap=session.Runtime.GetCanvasTaskPanelSnapshot(id); if(snap==null)continue;
            // Example: an empty Result with status "running" shows the goal as the response and
            // the label "Independent text · running".
            string response=string.IsNullOrWhiteSpace(snap.Result)?session.Record.Goal:snap.Result;
            if(root.Response!=response || root.Metadata.GetValueOrDefault("AutomationRunState") != snap.Status) TryExecuteBoardOwnerMutation(owner,()=>
                {
                    var c=GetNodeClone(id);
                    // The node is read again inside the mutation because the board may have
                    // changed since the outer check.
                    if(c?.Metadata.GetValueOrDefault("IndependentTaskExecutionV1") != session.Record.ExecutionId.ToString("D")) return;
                    c.Response=response;
                    c.Metadata["AutomationRunState"]=snap.Status;
                    c.Metadata["AutomationLastRunStatus"]=snap.Status;
                    c.Metadata["AutomationLastRunStatusLabel"]=(session.Record.Production==null?"Independent text · ":"Independent production · ")+snap.Status;
                    c.Metadata["AutomationLastOutput"]=snap.Result;
                    // The projection is written without undo, so status updates do not fill the
                    // user's undo history.
                    ReplaceNodeSnapshotWithoutUndo(c,true,true,true);
            });
        }
    }
    /// <summary>
    /// Only worker instances have the hook; on the host this completes immediately.
    /// </summary>
    private Task CheckpointIndependentExecutionAsync(CancellationToken ct) => _independentCheckpoint?.Invoke(ct)??Task.CompletedTask;
    public event Action? KnowledgeSelectionChanged;
    public event Action<string>? KnowledgeBrowserRequested;
    public BusinessKnowledgeReader KnowledgeReader => _knowledgeReader ??= new BusinessKnowledgeReader(_httpClient,_authService);
    public KnowledgeBoardContext KnowledgeContext() { var o=CaptureBoardMutationOwner(); return new KnowledgeBoardContext(o.BoardId,o.Epoch,o.IsSettled); }
    /// <summary>
    /// A context is current only when it was settled and equals a freshly captured one, so any
    /// board switch or epoch change invalidates it.
    /// </summary>
    public bool IsKnowledgeContextCurrent(KnowledgeBoardContext context) => context.Settled&&context==KnowledgeContext();
    /// <summary>
    /// A basket captured under another context is emptied before it is returned, so selections
    /// never carry across Canvases.
    /// </summary>
    public KnowledgeCase[] ReadKnowledgeSelection() { var owner=KnowledgeContext(); if(_knowledgeBasketOwner!=owner){_knowledgeBasket.Clear();_knowledgeBasketOwner=owner;} return _knowledgeBasket.ToArray(); }
    public void SelectKnowledgeCase(KnowledgeBoardContext context, KnowledgeCase item)
    { if(!IsKnowledgeContextCurrent(context))throw new OperationCanceledException("The Canvas changed."); ReadKnowledgeSelection(); if(BusinessKnowledgeReader.ParseCard(item.Detail)!=item.Card||item.Detail.TryGetProperty("evidence",out var ev)==false||ev.GetRawText()!=item.Evidence.GetRawText()) throw new InvalidOperationException("The selected source snapshot changed."); int old=_knowledgeBasket.FindIndex(i=>KnowledgeEvidencePolicy.Identity(i)==KnowledgeEvidencePolicy.Identity(item)); if(old<0&&_knowledgeBasket.Count>=5)throw new InvalidOperationException("Choose up to five cases for one focused proposal."); var saved=item with{SelectedAt=DateTimeOffset.UtcNow}; if(old>=0)_knowledgeBasket[old]=saved;else _knowledgeBasket.Add(saved); KnowledgeSelectionChanged?.Invoke(); }
    public void ClearKnowledgeSelection() { _knowledgeBasket.Clear(); _knowledgeBasketOwner=KnowledgeContext(); KnowledgeSelectionChanged?.Invoke(); }
    /// <summary>
    /// Reading first resets a stale basket, so removal applies to the current context.
    /// </summary>
    public void RemoveKnowledgeCase(string identity) { ReadKnowledgeSelection(); _knowledgeBasket.RemoveAll(i=>KnowledgeEvidencePolicy.Identity(i)==identity); KnowledgeSelectionChanged?.Invoke(); }
    public void OpenKnowledgeBrowser(string section="playbook") { if(!BusinessKnowledgeReader.Sections.Contains(section))throw new ArgumentException("Unknown section."); KnowledgeBrowserRequested?.Invoke(section); }
    public Guid[] SaveSelectedKnowledgeCases(KnowledgeBoardContext context)
    {
        var items=ReadKnowledgeSelection(); if(!IsKnowledgeContextCurrent(context)||items.Length==0) throw new InvalidOperationException("Choose cases on the current Canvas first.");
        // No text is cut. Example: three texts of 20000 characters each stay under the 48000
        // single limit but total 60000, which is over 58000, so the request is refused.
        var texts=items.Select(KnowledgeEvidencePolicy.SourceText).ToArray(); if(texts.Any(s=>s.Length>48000)||texts.Sum(s=>s.Length)>58000) throw new InvalidOperationException("These complete cases exceed one proposal's context. Select fewer cases; no evidence was truncated.");
        var owner=CaptureBoardMutationOwner(); var additions=new List<CoreNodeModel>(); var ids=new List<Guid>();
        // New nodes go 560 below the lowest upper-layer node, or at 0 when there is none.
        var upper=AllNodes.Where(CanvasLayerPolicy.UsesUpperLayer).ToArray(); double bottom=upper.Length==0?0:upper.Max(n=>n.PositionY)+560;
        for(int index=0;index<items.Length;index++)
        { var item=items[index]; var exists=AllNodes.FirstOrDefault(n=>n.Metadata?.GetValueOrDefault("KnowledgeIdentity")==KnowledgeEvidencePolicy.Identity(item)&&n.Metadata.GetValueOrDefault("KnowledgeVersion")==item.Card.Version&&n.Metadata.GetValueOrDefault("KnowledgeDetailHash")==CanvasBusinessPolicy.Hash(item.Detail.GetRawText())&&n.Response==KnowledgeEvidencePolicy.DisplayText(item));
          // An identical existing node, with the same identity, version, detail hash and text, is
          // reused, and its id keeps its place in the returned order.
          if(exists!=null){ids.Add(exists.Id);continue;}
          // X position counts only new nodes, so reused items leave no gap; the 580 spacing is the
          // 480 width plus 100.
          var node=new CoreNodeModel{ContentType="text",Prompt=item.Card.Title,Response=KnowledgeEvidencePolicy.DisplayText(item),Width=480,Height=320,PositionX=additions.Count*580,PositionY=bottom,IsAiEnabled=false,IsWordWrap=true}; node.Metadata["KnowledgeEvidenceV1"]=JsonSerializer.Serialize(item,CanvasWorkspaceRevisionPolicy.Json); node.Metadata["KnowledgeIdentity"]=KnowledgeEvidencePolicy.Identity(item); node.Metadata["KnowledgeVersion"]=item.Card.Version; node.Metadata["KnowledgeDetailHash"]=CanvasBusinessPolicy.Hash(item.Detail.GetRawText()); additions.Add(node); ids.Add(node.Id);
        }
        // The context is checked again inside the owner mutation. All additions form one undo
        // step, and a refused mutation is reported as cancellation.
        if(!TryExecuteBoardOwnerMutation(owner,()=>{ if(!IsKnowledgeContextCurrent(context))throw new OperationCanceledException("The Canvas changed."); if(additions.Count>0)AddNodesSyncWithUndo(additions,"Save selected knowledge evidence");}))throw new OperationCanceledException("The Canvas changed.");
        return ids.ToArray();
    }
    public async Task<CanvasWorkspacePreview> ProposeKnowledgeBusinessAsync(KnowledgeBoardContext context,string direction,bool playbook,CancellationToken ct)
    {
        // A null direction becomes empty; over 1600 characters after trimming is rejected.
        direction=(direction??"").Trim(); if(direction.Length>1600)throw new InvalidOperationException("Keep the project direction under 1,600 characters.");
        var items=ReadKnowledgeSelection(); if(items.Length==0||(playbook&&!items.Any(i=>i.Card.Section=="playbook")))throw new InvalidOperationException("Choose at least one Playbook case to use its business method.");
        // Selected cases are saved to the board before the proposal, so they exist as nodes even
        // if proposing fails. The selected node is added only if it is a plain text note.
        Guid[] selected=SaveSelectedKnowledgeCases(context); var refs=new List<Guid>(); if(SelectedNode is {} preferred&&CanvasWorkspaceRevisionPolicy.IsText(preferred)&&!IsBusinessAutomationRootAiTaskNode(preferred)&&!IsCanvasTaskPanelOnlyNode(preferred))refs.Add(preferred.Id);
        // Business records are added only when exactly one work plan exists, capped at four and
        // matched by that plan's id in N format.
        var rows=ReadCanvasBusinessWorkPlans(); if(rows.Length==1)refs.AddRange(AllNodes.Where(n=>CanvasLayerPolicy.IsAiBusiness(n)&&n.Metadata.GetValueOrDefault("CanvasBusinessSpaceV1")==rows[0].Id.ToString("N")&&CanvasWorkspaceRevisionPolicy.IsText(n)&&!IsBusinessAutomationRootAiTaskNode(n)).Take(4).Select(n=>n.Id));
        Guid[] ids=selected.Concat(refs).Distinct().ToArray();
        // The board title is JSON-serialized, so quotes and line breaks inside it stay quoted in
        // the request.
        string request=KnowledgeEvidencePolicy.PlanRequest(direction,playbook)+"\nWorkspace title (context only): "+JsonSerializer.Serialize(CurrentBoardTitle)+"\nSelected source notes also include the explicit selected project note and, only when unambiguous, up to four existing AI-authored business records. Do not invent missing project/code details. Preserve their original outcomes and avoid duplicate work.";
        var preview=await ProposeCanvasTaskFlowAsync(request,ids,ct,playbook?"workflow-playbook":"workflow-company");
        // The await can span a board change, so the context is checked again before the result is
        // used.
        if(!IsKnowledgeContextCurrent(context))throw new OperationCanceledException("The Canvas changed.");
        if(preview.Plan.BusinessBrief==null||preview.Plan.Work.Length==0)throw new InvalidOperationException("The proposal needs a concrete business brief and actionable work. Review the saved planning result.");
        // Sources are compared as D-format strings; at least one saved evidence node must appear
        // in a change or work item.
        var referenced=preview.Plan.Changes.SelectMany(c=>c.Sources).Concat(preview.Plan.Work.SelectMany(w=>w.Sources)).ToHashSet(); if(!selected.Any(id=>referenced.Contains(id.ToString("D"))))throw new InvalidOperationException("The proposal did not retain its selected evidence references.");
        return preview;
    }
}
