/*
 * Tracks whether a produced site passed its local checks and whether a small number of repair
 * rounds may run. TaskCheckReport holds the observed checks for one planned criterion.
 * TaskRepairAttempt records one repair round with reports and file snapshots from before and after
 * it. TaskCompletionState stores the reports keyed by criterion StepId, along with the repair
 * budget. Read deserializes a stored state and rejects it whole if any field breaks its bounds.
 * CanStartRound gates each new repair round, and ReportMarkdown renders a state for display.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace ZalvoTo.Shared.Services;
public sealed record TaskCheckReport(bool Passed,bool Valid,IReadOnlyList<TaskObservedCheck> Checks,string Summary,string SiteHash,DateTimeOffset CheckedAt){
    /// <summary>
    /// Lists only the failed checks, separated by blank lines; a null ExitCode prints as "not
    /// observed" rather than as a number.
    /// </summary>
    public string Failures=>string.Join("\n\n",Checks.Where(c=>!c.Passed).Select(c=>
        c.Criterion + "\n" + c.Evidence + "\nCommand: " + c.Command + "\nObserved exit: " + (c.ExitCode?.ToString()??"not observed")));
    /// <summary>
    /// A report can be repaired only if it is valid, has failed, and every check actually ran, with
    /// at least one of them failing.
    /// </summary>
    public bool Repairable=>Valid && !Passed && Checks.Count>0 && Checks.All(c=>c.Observed) && Checks.Any(c=>!c.Passed);
}
/// <summary>
/// Read requires Before on every attempt, while After may stay null until the recheck produces a
/// report.
/// </summary>
public sealed class TaskRepairAttempt{
    public Guid Id{get;set;}=Guid.NewGuid();
    public Guid StepId{get;set;}
    public TaskCheckReport Before{get;set;}
    public TaskCheckReport After{get;set;}
    public string FixStatus{get;set;}="queued";
    public string CheckStatus{get;set;}="queued";
    public string Reason{get;set;}="";
    public string Notice{get;set;}="";
    /// <summary>
    /// An empty file name means no snapshot was taken. Otherwise Read requires the path
    /// rootFolder/repairs/{Id:N}/{first 12 hex chars of the matching hash}.html.
    /// </summary>
    public string BeforeFile{get;set;}="";
    public string AfterFile{get;set;}="";
    public string BeforeHash{get;set;}="";
    public string AfterHash{get;set;}="";
}
public sealed class TaskCompletionState{
    public int Version{get;set;}=1;
    public Guid RootId{get;set;}
    public Guid AuthorizedRun{get;set;}
    public string Goal{get;set;}="";
    public string Notice{get;set;}="";
    public List<TaskCompletionCriterion> Criteria{get;set;}=new();
    /// <summary>
    /// Keyed by the StepId of a criterion, and Read rejects keys that match no criterion.
    /// </summary>
    public Dictionary<Guid,TaskCheckReport> Reports{get;set;}=new();
    public List<TaskRepairAttempt> Repairs{get;set;}=new();
    public bool GoalReviewRequired{get;set;}
    public TaskGoalReviewState GoalReview{get;set;}
    public bool RepairAllowed{get;set;}
    /// <summary>
    /// Extra calls already spent on repairs, which Read keeps between 0 and MaxExtraCalls.
    /// </summary>
    public int UsedCalls{get;set;}
    public DateTimeOffset? Deadline{get;set;}
    public int Revision{get;set;}
}
public static partial class TaskCompletion{
    public const string Key="TaskCompletionChecksV1", ConsentKey="TaskLocalRepairConsentV1", Checkpoint="completion-checks.json";
    // Repairs are bounded locally: 2 repair rounds can add at most 4 Codex calls.
    // This is a non-financial invocation and time bound, not a dollar-price guarantee.
    public const int MaxRounds=2, MaxExtraCalls=4, MaxMinutes=10;
    /// <summary>
    /// The limits in this text are typed out instead of being built from MaxRounds, MaxExtraCalls
    /// and MaxMinutes, so the text must be edited along with those constants.
    /// </summary>
    public const string ConsentText="If actual local checks fail, allow up to 2 repair rounds (at most 4 extra Codex requests, 10 minutes for the repair session). Only the isolated site's index.html may change. Images, check scripts, original source and external services are not repair targets. Stop keeps completed files. This is an invocation/time limit, not a dollar price guarantee.";
    /// <summary>
    /// A round needs room for two more calls: UsedCalls 2 allows one (2&lt;=4-2), but UsedCalls 3
    /// does not. A null Deadline always blocks a round.
    /// </summary>
    public static bool CanStartRound(TaskCompletionState state,DateTimeOffset now)=>
        state.RepairAllowed && state.Repairs.Count<MaxRounds && state.UsedCalls<=MaxExtraCalls-2 && state.Deadline is { } d && d>now;
    /// <summary>
    /// Trims the value and collapses each whitespace run to one space; the 80 ms regex timeout
    /// makes oversized input throw instead of hanging.
    /// </summary>
    public static string Normalize(string value)=>Regex.Replace(value.Trim(),"\\s+"," ",RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(80));
    /// <summary>
    /// Sorting paths ordinally makes the hash depend only on the set of files and not on their
    /// order. Each entry keeps just its path, content hash and size.
    /// </summary>
    public static string SiteHash(IReadOnlyList<TaskProducedFile> files)=>CanvasImageBatchPolicy.Hash(JsonSerializer.Serialize(files.OrderBy(f=>f.Path,StringComparer.Ordinal).Select(f=>new{f.Path,f.Sha256,f.Bytes}),ProductionSpacePolicy.Json));
    /// <summary>
    /// The "N" format writes the Guid as 32 hex digits with no hyphens.
    /// </summary>
    public static string SceneId(Guid id,string stage)=>"repair-"+id.ToString("N")+"-"+stage;
    public static void ValidateReport(TaskCheckReport report){
        // A null Summary fails the length pattern, and the site hash must be exactly 64 lowercase
        // hex characters.
        if(report is null || report.Summary is not {Length:<=5000} || report.Checks is null || report.Checks.Count>41 || !Regex.IsMatch(report.SiteHash??"","^[a-f0-9]{64}$"))
            throw new InvalidOperationException("Invalid saved check report.");
        foreach(TaskObservedCheck c in report.Checks) {
            // A check may be marked passed only if it was observed and exited with 0, while a
            // failed check may have no exit code.
            if(c is null || c.Criterion is not {Length:<=500} || c.Evidence is not {Length:<=5000} || c.Command is not {Length:<=4000} || c.CommandId is not{Length:<=200}
                || c.Passed && (!c.Observed||c.ExitCode!=0))
                throw new InvalidOperationException("Saved check lacks matching evidence.");
        }
        // An overall pass needs a valid, non-empty report in which every single check passed.
        if(report.Passed && (!report.Valid || report.Checks.Count==0 || report.Checks.Any(c=>!c.Passed))) throw new InvalidOperationException("Completion has no supporting checks.");
    }
    /// <summary>
    /// Returns null for blank input and throws for any record it cannot fully accept, so callers
    /// never receive a partly validated state.
    /// </summary>
    public static TaskCompletionState? Read(string? json,Guid root){
        if(string.IsNullOrWhiteSpace(json)) return null;
        // The size cap is checked before deserializing, so oversized input is never parsed.
        if(json.Length>230_000) throw new InvalidOperationException("Completion record is too large.");
        TaskCompletionState state=JsonSerializer.Deserialize<TaskCompletionState>(json,ProductionSpacePolicy.Json)??throw new InvalidOperationException("Completion record is unreadable.");
        // Criteria must have unique, non-empty StepIds because reports and repairs refer to
        // criteria by that id.
        if(state.Version!=1||state.RootId!=root||state.AuthorizedRun==Guid.Empty||state.Goal is not{Length:<=10_000}||state.Criteria is not{Count:<=24}||state.Criteria.Any(c=>c is null||c.StepId==Guid.Empty||c.Title is not{Length:<=180}||c.Instruction is not{Length:<=6000})||state.Criteria.Select(c=>c.StepId).Distinct().Count()!=state.Criteria.Count||state.Reports is not{Count:<=24}|| state.Repairs is null || state.Repairs.Count>MaxRounds || state.UsedCalls is < 0 or>MaxExtraCalls || state.Notice is not{Length:<=2000} || state.Revision<0) throw new InvalidOperationException("Completion state has unsupported bounds.");
        var gr=state.GoalReview;
        // A "passed" review must list no missing items and must include evidence, while a
        // "missing" review needs at least one missing item.
        if(gr is not null && (gr.Status is not ("passed"or"missing"or"unverified") || gr.Missing is not{Count:<=16} || gr.Missing.Any(item=>string.IsNullOrWhiteSpace(item) || item.Length>500) || gr.Summary is not{Length:<=1200} || gr.Evidence is not{Length:<=1200} || gr.OutputStepId==Guid.Empty || !Regex.IsMatch(gr.OutputHash??"","^[a-f0-9]{64}$") || gr.CheckedAt==default || (gr.Status=="passed" && (gr.Missing.Count!=0 || string.IsNullOrWhiteSpace(gr.Evidence))) || (gr.Status=="missing" && gr.Missing.Count==0))) throw new InvalidOperationException("Completion goal review has unsupported bounds.");
        foreach(KeyValuePair<Guid,TaskCheckReport> r in state.Reports) {
            if(!state.Criteria.Any(c=>c.StepId==r.Key)) throw new InvalidOperationException("Unknown checker.");
            ValidateReport(r.Value);
        }
        foreach(TaskRepairAttempt r in state.Repairs) {
            if(r is null||r.Id==Guid.Empty||!state.Criteria.Any(c=>c.StepId==r.StepId)||r.Reason is null||r.Notice is null||r.BeforeFile is null||r.AfterFile is null||r.Reason.Length>8000||r.Notice.Length>2000)throw new InvalidOperationException("Invalid repair state.");
            if(r.FixStatus is not ("queued"or"running"or"completed"or"failed"or"uncertain") || r.CheckStatus is not ("queued"or"running"or"completed"or"failed"or"blocked"or"uncertain"))throw new InvalidOperationException("Invalid repair state.");
            // Before is always validated, so a null one throws; After is validated only once it is
            // present.
            ValidateReport(r.Before); if(r.After is not null) ValidateReport(r.After);
            // Each file name and hash pair is checked only when the file name is non-empty, and
            // the hash prefix must match the file name.
            foreach((string file,string hash) in new[]{(r.BeforeFile,r.BeforeHash),(r.AfterFile,r.AfterHash)})
                if(file.Length>0 && (!TaskProducedFiles.SafePath(file,root) || !Regex.IsMatch(hash,"^[a-f0-9]{64}$") || file!=TaskProducedFiles.RootFolder(root)+$"/repairs/{r.Id:N}/{hash[..12]}.html")) throw new InvalidOperationException("Invalid repair history file.");
        }
        return state;
    }
    /// <summary>
    /// Assumes the state has already passed Read: it dereferences GoalReview.Missing and Evidence
    /// without null checks.
    /// </summary>
    public static string ReportMarkdown(TaskCompletionState state){
        StringBuilder b=new("# Completion checks\n\n"); b.AppendLine("Goal: "+state.Goal+"\n");
        if(state.GoalReviewRequired){
            var r=state.GoalReview; b.AppendLine("## Original goal review\n");
            b.AppendLine(r is null?"Not yet reviewed against the original request.\n":r.Status+": "+r.Summary+"\n"+(r.Missing.Count==0?"":"Missing: "+string.Join("; ",r.Missing)+"\n")+(r.Evidence.Length==0?"":"Evidence from final result: "+r.Evidence+"\n"));
        }
        b.AppendLine("\n## Planned checks\n");
        foreach(TaskCompletionCriterion c in state.Criteria) b.AppendLine("### "+c.Title+"\n\n"+c.Instruction+"\n");
        // With no planned criteria, the report states outright that nothing was tested.
        if(state.Criteria.Count==0) b.AppendLine("No explicit validation step was planned. Completed production does not prove the product has been tested.");
        b.AppendLine("\n## Actual results\n");
        foreach(KeyValuePair<Guid,TaskCheckReport> r in state.Reports){
            b.AppendLine("### "+(r.Value.Passed?"Checks passed":"Needs attention")+"\n\n"+r.Value.Summary);
            // The receipt line is left out when CommandId is empty.
            foreach(TaskObservedCheck c in r.Value.Checks) b.AppendLine("\n"+(c.Passed?"PASS: ":"NOT PASSED: ")+c.Criterion+"\n"+c.Evidence+(c.CommandId.Length==0?"":"\nCommand receipt: "+c.CommandId)+"\nCommand: "+c.Command+"\nObserved exit: "+(c.ExitCode?.ToString()??"not observed"));
        }
        // Prints the budget used so far, for example "1/2 rounds; 2/4 additional calls."
        b.AppendLine($"\n## Bounded repairs\n\n{state.Repairs.Count}/{MaxRounds} rounds; {state.UsedCalls}/{MaxExtraCalls} additional calls.\n");
        foreach(TaskRepairAttempt r in state.Repairs) b.AppendLine("### Repair "+r.Id+"\n\nReason: "+r.Reason+"\nFix: "+r.FixStatus+"; recheck: "+r.CheckStatus+"\nBefore: "+r.BeforeFile+"\nAfter: "+r.AfterFile+"\n"+r.Notice+"\n");
        // The caveats are appended on every render, whatever the check results were.
        b.AppendLine("\n"+state.Notice+"\n\nChecks describe recorded evidence, not complete visual, legal or business approval. A zero exit code alone does not prove all requirements. No account action or public deployment was performed by this repair feature.");
        return b.ToString();
    }
}
