/*
 * Reads, writes and validates a work lifecycle stored as JSON in node metadata, and checks that
 * operating cycles recorded in a runtime state are consistent. Read and Write accept the same
 * kinds and revision floor, so a written value reads back. ValidateCycles checks each operating
 * run against its previous run, then resolves every reused-result occurrence through
 * OriginalReceipt.
 */
using System.Text.Json;
using ZalvoTo.Core.Models;
namespace ZalvoTo.Shared.Services;
/// <summary>Selected visible work inside an explicit business operating cycle.</summary>
public sealed record CanvasOperationRun(Guid PreviousRunId,Guid[] WorkIds)
{[global::System.Text.Json.Serialization.JsonIgnore(Condition=global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] public CanvasOperationRuleSnapshot[]? Rules{get;init;}}
public sealed record CanvasOperationItem(Guid Id,string Title,string Kind,bool Reused,string Reason);
public sealed record CanvasOperationReview(Guid Token,Guid ProposalId,Guid PreviousRunId,int RequestsAvailable,int RequestLimit,CanvasOperationItem[] Items,DateTimeOffset ExpiresAt);
/// <summary>Typed lifecycle interpretation over bounded work metadata.</summary>
public static class CanvasBusinessOperationsPolicy
{
 public const string LifecycleKey="CanvasWorkLifecycleV1";
 public static readonly string[] Kinds=["once","repeat","on-demand"];
 public const string ReuseTrigger="reused-result";
 /// <summary>
 /// A missing node, metadata or key yields ("once", 1, false). Raw text over 512 characters throws
 /// before any parsing. A null result, an unknown kind or a revision below 1 also throws.
 /// </summary>
 public static CanvasWorkLifecycle Read(NodeModel? node)
  {var raw=node?.Metadata?.GetValueOrDefault(LifecycleKey);if(raw==null)return new("once",1,false);if(raw.Length>512)throw new InvalidOperationException("The work lifecycle is unreadable.");var value=JsonSerializer.Deserialize<CanvasWorkLifecycle>(raw,CanvasWorkspaceRevisionPolicy.Json);if(value==null||!Kinds.Contains(value.Kind)||value.Revision<1)throw new InvalidOperationException("Review the work lifecycle before running it.");return value;}
 /// <summary>
 /// ValidateCycles calls this on each frozen rule only for its checks and discards the JSON.
 /// </summary>
 public static string Write(CanvasWorkLifecycle value){if(!Kinds.Contains(value.Kind)||value.Revision<1)throw new InvalidOperationException("Choose once, each cycle, or when requested.");return JsonSerializer.Serialize(value,CanvasWorkspaceRevisionPolicy.Json);} 
 /// <summary>
 /// Non-reused occurrences come back unchanged. A reused one must name, by TriggerId, exactly one
 /// original that is not itself reused and belongs to a different run. Both must be completed, with
 /// matching block, task root, result and hash, and the original must start no later. Reuse
 /// therefore cannot chain.
 /// </summary>
 public static TaskBusinessProgramOccurrence OriginalReceipt(TaskBusinessProgramRuntime state,TaskBusinessProgramOccurrence item)
  {if(item.Trigger!=ReuseTrigger)return item;if(!Guid.TryParse(item.TriggerId,out var id))throw new InvalidOperationException("Missing reused-result identity.");var original=state.Occurrences.SingleOrDefault(o=>o.Id==id);if(original==null||original.Trigger==ReuseTrigger||original.BlockId!=item.BlockId||original.Status!="completed"||item.Status!="completed"||original.TaskRootId!=item.TaskRootId||original.ResultSha256!=item.ResultSha256||original.Result!=item.Result||original.ProgramRunId==item.ProgramRunId||original.StartedAt>item.StartedAt)throw new InvalidOperationException("A reused result no longer matches its original execution.");return original;}
 /// <summary>
 /// Each operating run needs one distinct, completed previous run that started no later and has an
 /// identical definition. It needs 1 to 12 distinct work ids, each among its blocks, and no other
 /// run may follow the same previous run. Rules, when present, pair one-to-one with those work ids.
 /// </summary>
 public static void ValidateCycles(TaskBusinessProgramRuntime state)
  {foreach(var run in state.Runs.Where(r=>r.CanvasOperation!=null)){var op=run.CanvasOperation!;var previous=state.Runs.SingleOrDefault(r=>r.Id==op.PreviousRunId);if(previous==null||previous.Id==run.Id||previous.Status!="completed"||previous.StartedAt>run.StartedAt||previous.DefinitionJson!=run.DefinitionJson||op.WorkIds==null||op.WorkIds.Length is<1 or>12||op.WorkIds.Distinct().Count()!=op.WorkIds.Length||op.WorkIds.Any(id=>!run.Blocks.Any(b=>b.BlockId==id))||state.Runs.Count(r=>r.CanvasOperation?.PreviousRunId==previous.Id)!=1)throw new InvalidOperationException("Invalid operating cycle or duplicate next cycle.");var rules=op.Rules;if(rules!=null){if(rules.Length!=op.WorkIds.Length||rules.Any(r=>r==null||r.Rule==null)||rules.Select(r=>r.WorkId).Distinct().Count()!=rules.Length||rules.Any(r=>!op.WorkIds.Contains(r.WorkId)))throw new InvalidOperationException("Invalid frozen operating-work lifecycle.");foreach(var rule in rules)Write(rule.Rule);}}
  // A reused occurrence must belong to an operating run whose selected WorkIds exclude its block.
  foreach(var reused in state.Occurrences.Where(o=>o.Trigger==ReuseTrigger)){var owner=state.Runs.SingleOrDefault(r=>r.Id==reused.ProgramRunId);if(owner?.CanvasOperation==null||owner.CanvasOperation.WorkIds.Contains(reused.BlockId))throw new InvalidOperationException("Reused evidence is not a fresh work execution.");OriginalReceipt(state,reused);}
 }
}
