/*
 * Turns an agent command node's written objective into a stored execution plan. PlanAsync looks up
 * the node, decides the mode and role from keyword checks on the objective, and builds lists of
 * skill, tool and concept tags. For coding work it also links existing Code Notes or plans new
 * ones. It then writes the plan back to the node with status Planned and returns it. The keyword
 * helpers are static and work on the objective text alone, so the same text always gives the same
 * classification.
 */
using System.Text.RegularExpressions;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Services.CodeNotes;

namespace ZalvoTo.Shared.Services.AgentCommands;

/// <summary>
/// Keeps no state beyond the four injected services, so each call reads the current command and
/// note data through them.
/// </summary>
public sealed class AgentCommandPlannerService
{
    /// <summary>
    /// Supplies the focused project's graph context refs, which are used only when new Code Notes
    /// are planned.
    /// </summary>
    private readonly CodeMasterStateService _codeMaster;
    /// <summary>
    /// Source of the command nodes and their fields, and the target of the final plan update.
    /// </summary>
    private readonly AgentCommandService _commands;
    /// <summary>
    /// Creates Code Notes on the canvas from the objective when a coding command has none linked.
    /// </summary>
    private readonly CodeNotePlannerService _codeNotePlanner;
    /// <summary>
    /// Used to map already linked ids to the notes it returns for them.
    /// </summary>
    private readonly CodeNoteService _codeNotes;

    public AgentCommandPlannerService(
        CodeMasterStateService codeMaster,
        AgentCommandService commands,
        CodeNotePlannerService codeNotePlanner,
        CodeNoteService codeNotes)
    {
        _codeMaster = codeMaster;
        _commands = commands;
        _codeNotePlanner = codeNotePlanner;
        _codeNotes = codeNotes;
    }

    /// <summary>
    /// Returns null without changing anything when no matching agent command node exists or its
    /// objective is blank. Otherwise the returned plan is also saved on the node.
    /// </summary>
    public async Task<AgentCommandPlan?> PlanAsync(
        Guid nodeId,
        CancellationToken ct = default)
    {
        // Cancellation is checked once here, and later only the code note planner receives ct, so
        // cancelling after that call returns does not stop the update.
        ct.ThrowIfCancellationRequested();
        // node is null when no command has this id; IsAgentCommandNode is the only gate before
        // node is used.
        var node = _commands.GetAgentCommands().FirstOrDefault(item => item.Id == nodeId);
        if (!_commands.IsAgentCommandNode(node))
        {
            return null;
        }

        var objective = _commands.GetObjective(node);
        if (string.IsNullOrWhiteSpace(objective))
        {
            return null;
        }

        var requestedMode = _commands.GetMode(node);
        var currentRole = _commands.GetRequestedRole(node);
        // Only an Idle mode is reclassified. For example, Idle with "refactor the parser" becomes
        // Coding, while any other requested mode is kept even if the objective mentions code.
        var mode = requestedMode == AgentCommandMode.Idle && LooksLikeCoding(objective)
            ? AgentCommandMode.Coding
            : requestedMode;
        // The role is resolved after the mode so that a mode upgraded to Coding already yields
        // Programmer here.
        var requestedRole = ResolveRequestedRole(objective, mode, currentRole);
        var plannedSkills = new List<string>();
        var plannedTools = new List<string>();
        var plannedConcepts = new List<string>();
        // Empty ids and duplicates are dropped, so the plan lists each linked note once.
        var linkedCodeNoteIds = _commands.GetLinkedCodeNoteNodeIds(node)
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToList();
        var projectContextRefs = _codeMaster.GetFocusedProjectGraphContextRefs();
        string summary;

        if (mode == AgentCommandMode.Coding)
        {
            // With no links, new notes are planned from the objective. That call can return none,
            // which leads to the second summary below.
            if (linkedCodeNoteIds.Count == 0)
            {
                linkedCodeNoteIds.AddRange(await _codeNotePlanner.PlanToCanvasAsync(
                    objective,
                    projectContextRefs,
                    ct));
            }
            else
            {
                // The existing links are replaced by the ids of the notes that GetCodeNotes
                // returns, so the summary count reflects those notes.
                linkedCodeNoteIds = _codeNotes.GetCodeNotes(linkedCodeNoteIds)
                    .Select(item => item.Id)
                    .ToList();
            }

            // Skills are filled only on this coding path. Other modes leave PlannedSkills empty.
            plannedSkills.Add("code-note-plan");
            plannedSkills.Add("code-note-implement");
            plannedSkills.Add("code-note-sync");

            plannedTools.Add("Canvas.CreateCodeNote");
            plannedTools.Add("Canvas.UpdateCodeNote");
            plannedTools.Add("Canvas.LinkCodeNote");
            plannedTools.Add("Canvas.SetCodeNoteState");
            plannedTools.Add("Code.Actionbook");
            plannedTools.Add("Test.Runbook");

            plannedConcepts.Add("design-before-diff");
            plannedConcepts.Add("linked-code-notes");
            plannedConcepts.Add("note-first-implementation");

            // For example, with three linked notes the summary reports the count 3.
            summary = linkedCodeNoteIds.Count > 0
                ? $"코딩 작업으로 분류되어 Code Note {linkedCodeNoteIds.Count}개를 기준 설계 블록으로 연결했습니다."
                : "코딩 작업으로 분류했지만 연결할 Code Note를 만들지 못했습니다.";
        }
        else
        {
            // Research is tested before ops, so "search infra logs" gets the research tools.
            // ResolveRequestedRole uses the same order.
            if (LooksLikeResearch(objective))
            {
                plannedTools.Add("Web.Search");
                plannedTools.Add("Browser.Actionbook");
                plannedTools.Add("FinalAnswer");
                plannedConcepts.Add("evidence-first");
                plannedConcepts.Add("source-backed-summary");
            }
            else if (LooksLikeOps(objective))
            {
                plannedTools.Add("ExecuteShell");
                plannedTools.Add("ReadFile");
                plannedTools.Add("FinalAnswer");
                plannedConcepts.Add("reproducible-ops");
            }
            else
            {
                // This fallback also covers marketing and planning objectives, because those
                // checks only affect the role.
                plannedTools.Add("FinalAnswer");
                plannedConcepts.Add("structured-execution");
            }

            // Only the role goes into this summary. The chosen tools are not described.
            summary = $"{requestedRole} 역할 중심의 자연어 에이전트 실행 계획을 구성했습니다.";
        }

        var plan = new AgentCommandPlan(
            mode,
            requestedRole,
            plannedSkills,
            plannedTools,
            plannedConcepts,
            linkedCodeNoteIds,
            summary);

        // Saves every plan field and sets the status to Planned, replacing whatever lists the node
        // held before.
        _commands.UpdateAgentCommand(nodeId, new AgentCommandPatch(
            Mode: plan.Mode,
            RequestedRole: plan.RequestedRole,
            Status: AgentCommandStatus.Planned,
            PlannerSummary: plan.Summary,
            PlannedSkills: plan.PlannedSkills,
            PlannedTools: plan.PlannedTools,
            PlannedConcepts: plan.PlannedConcepts,
            LinkedCodeNoteNodeIds: plan.LinkedCodeNoteNodeIds),
            "Plan agent command");

        return plan;
    }

    /// <summary>
    /// Only Ceo and Specialist count as open to reassignment, and any other current role is
    /// returned unchanged. The checks then run in a fixed order and the first hit wins, with Ceo as
    /// the default. For example, Specialist in Idle mode with "market research plan" becomes
    /// Researcher, even though "plan" would also match planning.
    /// </summary>
    internal static AgentRole ResolveRequestedRole(
        string objective,
        AgentCommandMode mode,
        AgentRole currentRole)
    {
        if (currentRole is not AgentRole.Ceo and not AgentRole.Specialist)
        {
            return currentRole;
        }

        if (mode == AgentCommandMode.Coding)
        {
            return AgentRole.Programmer;
        }
        if (LooksLikeResearch(objective))
        {
            return AgentRole.Researcher;
        }
        if (LooksLikeOps(objective))
        {
            return AgentRole.Ops;
        }
        if (LooksLikeMarketing(objective))
        {
            return AgentRole.Marketer;
        }
        if (LooksLikePlanning(objective))
        {
            return AgentRole.Planner;
        }
        return AgentRole.Ceo;
    }

    private static bool LooksLikeCoding(string objective)
    {
        // Lower-casing affects only the Latin keywords, since the Korean ones have no case.
        var lowered = objective.ToLowerInvariant();
        // Keywords are matched as plain substrings of the lower-cased text, except "fix" and "bug",
        // which must start a word ("fixes", "bugs", "hotfix" and "debug" count, "prefix" and
        // "suffix" do not). Any hit makes an Idle command a coding task.
        return lowered.Contains("코드", StringComparison.Ordinal) ||
               lowered.Contains("구현", StringComparison.Ordinal) ||
               lowered.Contains("리팩터", StringComparison.Ordinal) ||
               lowered.Contains("refactor", StringComparison.Ordinal) ||
               lowered.Contains("implement", StringComparison.Ordinal) ||
               Regex.IsMatch(lowered, "(?<![a-z])(fix|bug|hotfix|debug)") ||
               lowered.Contains("테스트", StringComparison.Ordinal);
    }

    private static bool LooksLikeResearch(string objective)
    {
        // Plain substring matching, so longer words such as "researching" or "searches" also
        // match.
        var lowered = objective.ToLowerInvariant();
        return lowered.Contains("조사", StringComparison.Ordinal) ||
               lowered.Contains("연구", StringComparison.Ordinal) ||
               lowered.Contains("리서치", StringComparison.Ordinal) ||
               lowered.Contains("분석", StringComparison.Ordinal) ||
               lowered.Contains("검토", StringComparison.Ordinal) ||
               lowered.Contains("research", StringComparison.Ordinal) ||
               lowered.Contains("analysis", StringComparison.Ordinal) ||
               lowered.Contains("비교", StringComparison.Ordinal) ||
               lowered.Contains("search", StringComparison.Ordinal) ||
               lowered.Contains("reference", StringComparison.Ordinal) ||
               lowered.Contains("시장", StringComparison.Ordinal);
    }

    private static bool LooksLikeOps(string objective)
    {
        var lowered = objective.ToLowerInvariant();
        // "ci" and "cd" count only as words of their own ("ci/cd" does, "decide" and "specific"
        // do not). Lower-casing happens first, so "CI" and "CD" match too.
        return lowered.Contains("배포", StringComparison.Ordinal) ||
               lowered.Contains("운영", StringComparison.Ordinal) ||
               lowered.Contains("infra", StringComparison.Ordinal) ||
               Regex.IsMatch(lowered, "(?<![a-z])(ci|cd)(?![a-z])") ||
               lowered.Contains("로그", StringComparison.Ordinal) ||
               lowered.Contains("브리지", StringComparison.Ordinal);
    }

    /// <summary>
    /// Consulted only for role selection, never for choosing tools.
    /// </summary>
    private static bool LooksLikeMarketing(string objective)
    {
        var lowered = objective.ToLowerInvariant();
        return lowered.Contains("마케팅", StringComparison.Ordinal) ||
               lowered.Contains("포지셔닝", StringComparison.Ordinal) ||
               lowered.Contains("카피", StringComparison.Ordinal) ||
               lowered.Contains("landing", StringComparison.Ordinal) ||
               lowered.Contains("세일즈", StringComparison.Ordinal);
    }

    private static bool LooksLikePlanning(string objective)
    {
        // "plan" is matched as a substring, so "planned", "planning" or "airplane" also match.
        // This check is reached only when every earlier role check failed.
        var lowered = objective.ToLowerInvariant();
        return lowered.Contains("계획", StringComparison.Ordinal) ||
               lowered.Contains("로드맵", StringComparison.Ordinal) ||
               lowered.Contains("우선순위", StringComparison.Ordinal) ||
               lowered.Contains("plan", StringComparison.Ordinal) ||
               lowered.Contains("breakdown", StringComparison.Ordinal);
    }
}
