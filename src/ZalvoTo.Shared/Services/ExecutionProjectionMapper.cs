/*
 * Turns an agent fleet snapshot into the payload a canvas view draws: one node per non-archived
 * agent, ordered by Sequence, carrying position, CSS classes, labels, progress, console text, a
 * suggested next step, a scope feed and result items. BuildAgentCanvasPayload first builds
 * id-keyed lookups for missions and work items, then resolves each agent's current mission and
 * work item and hands them to the builders. The next step is computed once per agent and reused by
 * the console lines, and the progress value feeds both the progress label and its tooltip. Result
 * items come from file paths found in outcome text plus scored artifacts, de-duplicated by path or
 * title. The only shared state is the two static compiled regexes, and every text field passes
 * through the single-line or multi-line normalizers, which truncate with an ellipsis.
 */
using System.Text.RegularExpressions;

namespace ZalvoTo.Shared.Services;

public sealed class ExecutionProjectionMapper
{
    /// <summary>
    /// Matches a Markdown link whose target starts with a drive letter and backslash or with a
    /// slash, so http links never match here. "[report](/out/r.md)" yields label "report" and
    /// target "/out/r.md". The target ends at the first ')', so a path containing ')' is cut short.
    /// </summary>
    private static readonly Regex MarkdownPathLinkRegex = new(@"\[(?<label>[^\]]+)\]\((?<target>(?:[A-Za-z]:\\|/)[^)]+)\)", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Finds a bare path that starts with a drive letter or a single slash ("//host" is excluded)
    /// and is not preceded by a word character or slash. It runs up to whitespace, ']' or ')' and
    /// must end in one of the listed extensions. A path inside a Markdown link, such as
    /// "(/out/r.md)", is matched again here. The path-keyed de-duplication in AddResultItem keeps
    /// it only once.
    /// </summary>
    private static readonly Regex BareFilePathRegex = new(@"(?<![\w/])(?<path>(?:[A-Za-z]:\\|/(?!/))[^\s\]\)]+\.(?:md|txt|json|csv|html|pdf|png|jpg|jpeg|gif|webp|xml|yml|yaml|cs|js|ts|tsx|razor))", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Null Missions, WorkItems or Agents lists are treated as empty, and Guid.Empty ids are
    /// dropped everywhere. Duplicate non-empty ids in missions, work items or agents make
    /// ToDictionary throw an ArgumentException. Labels is always an empty list.
    /// </summary>
    public ExecutionAgentCanvasPayload BuildAgentCanvasPayload(
        AgentFleetSnapshot snapshot,
        IReadOnlyCollection<Guid> selectedAgentIds,
        Guid? selectedAgentId,
        IReadOnlyCollection<Guid>? autoContinueAgentIds = null)
    {
        // With empty ids filtered out, Guid.Empty can never mark a node as selected. The set gives
        // constant-time lookups for IsSelected.
        var selectedIdSet = selectedAgentIds.Where(id => id != Guid.Empty).ToHashSet();
        var autoContinueIdSet = (autoContinueAgentIds ?? Array.Empty<Guid>()).Where(id => id != Guid.Empty).ToHashSet();
        // Entries with an empty Id are left out, so the later lookup with Guid.Empty for an agent
        // without a mission always misses.
        var missionMap = (snapshot.Missions ?? new List<AgentFleetMissionSnapshot>()).Where(item => item.Id != Guid.Empty).ToDictionary(item => item.Id);
        var workItemMap = (snapshot.WorkItems ?? new List<AgentFleetWorkItemSnapshot>()).Where(item => item.Id != Guid.Empty).ToDictionary(item => item.Id);
        // OrderBy is stable, so agents with equal Sequence keep their snapshot order.
        var agents = (snapshot.Agents ?? new List<AgentFleetAgentSnapshot>())
            .Where(agent => !agent.IsArchived)
            .OrderBy(agent => agent.Sequence)
            .ToList();
        // The result is keyed by agent Id and built before the projection, so each node only does
        // a lookup.
        var projectedPositions = BuildClusteredPositions(agents, snapshot, missionMap, workItemMap);

        return new ExecutionAgentCanvasPayload
        {
            SelectedAgentId = selectedAgentId?.ToString(),
            SelectedAgentIds = selectedIdSet.Select(id => id.ToString()).ToList(),
            Agents = agents.Select(agent =>
            {
                // A null CurrentMissionId becomes Guid.Empty, which is never a key, so mission
                // stays null. The same happens for the work item on the next line.
                missionMap.TryGetValue(agent.CurrentMissionId ?? Guid.Empty, out var mission);
                workItemMap.TryGetValue(agent.CurrentWorkItemId ?? Guid.Empty, out var workItem);
                // The next step is null while the agent is running or in an active state. It feeds
                // both the NextStep fields and BuildConsoleLines.
                var nextStep = BuildNextStep(agent, mission, workItem);
                var progressValue = BuildProgressValue(agent);
                // The fallback uses the same XOffset and Y that BuildClusteredPositions uses, so a
                // node always gets coordinates.
                var projectedPosition = projectedPositions.TryGetValue(agent.Id, out var projected)
                    ? projected
                    : new ExecutionCanvasPoint(agent.XOffset, agent.Y);

                return new ExecutionAgentCanvasNode
                {
                    Id = agent.Id.ToString(),
                    WorldX = projectedPosition.X,
                    WorldY = projectedPosition.Y,
                    StateClass = GetExecutionStateCssClass(agent.State),
                    RoleClass = string.IsNullOrWhiteSpace(agent.RoleCssClass) ? "specialist" : agent.RoleCssClass,
                    RoleLabel = string.IsNullOrWhiteSpace(agent.RoleLabel) ? agent.Role.ToString() : agent.RoleLabel,
                    RoleIcon = string.IsNullOrWhiteSpace(agent.RoleIcon) ? CanvasIconCatalog.GetRole("specialist") : agent.RoleIcon,
                    IsSelected = selectedIdSet.Contains(agent.Id),
                    Name = agent.Name ?? string.Empty,
                    StateText = string.IsNullOrWhiteSpace(agent.StateText) ? agent.State.ToString() : agent.StateText,
                    GoalLabel = BuildGoalShortText(agent.Goal),
                    GoalTooltip = string.IsNullOrWhiteSpace(agent.Goal) ? "목표가 없습니다." : NormalizeSingleLine(agent.Goal, 300),
                    ActivityLabel = string.IsNullOrWhiteSpace(agent.ActivityLine) ? BuildDefaultActivityLine(agent.State) : agent.ActivityLine,
                    ActivityTooltip = string.IsNullOrWhiteSpace(agent.ActivityLine) ? BuildDefaultActivityLine(agent.State) : agent.ActivityLine,
                    ActivityLogs = BuildActivityLogs(agent),
                    ProgressLabel = BuildProgressLabel(agent, progressValue),
                    ProgressTooltip = BuildProgressTooltip(agent, progressValue),
                    ProgressValue = progressValue,
                    ConsoleMetrics = BuildConsoleMetrics(agent),
                    ConsoleLines = BuildConsoleLines(agent, nextStep),
                    RunPauseIcon = agent.IsRunning || IsActiveExecutionState(agent.State) ? CanvasIconCatalog.RunPause : CanvasIconCatalog.Run,
                    RunPauseTooltip = agent.IsRunning || IsActiveExecutionState(agent.State) ? "일시중지" : "실행",
                    MissionId = mission?.Id.ToString(),
                    MissionState = mission?.StateText,
                    WorkItemId = workItem?.Id.ToString(),
                    WorkItemTitle = workItem?.Title,
                    WorkItemState = workItem?.StateText,
                    NextStepLabel = nextStep?.Summary ?? string.Empty,
                    NextStepInstruction = nextStep?.Instruction ?? string.Empty,
                    NextStepTooltip = nextStep?.Tooltip ?? string.Empty,
                    AutoContinueEnabled = autoContinueIdSet.Contains(agent.Id),
                    ScopeFeedItems = BuildScopeFeedItems(agent, mission, workItem),
                    ResultItems = BuildResultItems(snapshot, agent, mission, workItem)
                };
            }).ToList(),
            Labels = new List<ExecutionAgentCanvasLabel>()
        };
    }

    /// <summary>
    /// Maps each agent Id to its own XOffset and Y unchanged. A duplicate agent Id throws from
    /// ToDictionary.
    /// </summary>
    private static Dictionary<Guid, ExecutionCanvasPoint> BuildClusteredPositions(
        IReadOnlyList<AgentFleetAgentSnapshot> agents,
        AgentFleetSnapshot snapshot,
        IReadOnlyDictionary<Guid, AgentFleetMissionSnapshot> missionMap,
        IReadOnlyDictionary<Guid, AgentFleetWorkItemSnapshot> workItemMap)
    {
        return agents.ToDictionary(
            agent => agent.Id,
            agent => new ExecutionCanvasPoint(agent.XOffset, agent.Y));
    }

    /// <summary>
    /// Builds the activity log: a status line from ActivityLine (or the state's default text),
    /// followed by up to 24 timeline messages, newest first. Each message is flattened to at most
    /// 140 characters.
    /// </summary>
    private static List<string> BuildActivityLogs(AgentFleetAgentSnapshot agent)
    {
        var lines = new List<string>();
        var activityLine = string.IsNullOrWhiteSpace(agent.ActivityLine)
            ? BuildDefaultActivityLine(agent.State)
            : agent.ActivityLine;
        if (!string.IsNullOrWhiteSpace(activityLine))
        {
            lines.Add("상태 · " + activityLine);
        }

        // The original index is captured before sorting, so entries with equal timestamps put the
        // later-appended one first. Blank messages are removed before Take, so up to 24 non-blank
        // lines survive.
        var timeline = (agent.Timeline ?? new List<AgentFleetTimelineEntry>())
            .Select((item, index) => new { item, index })
            .OrderByDescending(x => x.item.Timestamp)
            .ThenByDescending(x => x.index)
            .Select(x => NormalizeSingleLine(x.item.Message, 140))
            .Where(message => !string.IsNullOrWhiteSpace(message))
            .Take(24)
            .ToList();

        foreach (var item in timeline)
        {
            lines.Add(item);
        }

        if (lines.Count == 0)
        {
            lines.Add("대기 중");
        }

        return lines;
    }

    /// <summary>
    /// Blends mission progress and loop progress into a value from 0 to 1. Loop progress is
    /// CurrentIteration/MaxIterations clamped, or 0 when MaxIterations is 0 or less. With mission
    /// progress 0.3 and 6/10 loops, the result is max(0.3, 0.6×0.72 = 0.432) = 0.432. With no
    /// mission progress, a Running agent at 2/10 gets max(0.18, 0.156) = 0.18, and at 5/10 gets
    /// 0.39. Paused and unlisted states return raw loop progress.
    /// </summary>
    private static double BuildProgressValue(AgentFleetAgentSnapshot agent)
    {
        var missionProgress = Clamp01(agent.MindState?.MissionProgress ?? 0);
        var iterationProgress = agent.MaxIterations > 0
            ? Clamp01((double)agent.CurrentIteration / Math.Max(1, agent.MaxIterations))
            : 0d;

        // Checked before mission progress, so a completed agent always shows a full bar whatever
        // its mind state says.
        if (agent.State == AgentFleetState.Completed)
        {
            return 1d;
        }

        if (missionProgress > 0)
        {
            return Math.Max(missionProgress, iterationProgress * 0.72d);
        }

        // Each listed state has a floor, so a queued or failed agent with no loops still shows a
        // sliver of progress.
        return agent.State switch
        {
            AgentFleetState.Queued => Math.Max(0.06d, iterationProgress * 0.2d),
            AgentFleetState.Planning => Math.Max(0.12d, iterationProgress * 0.35d),
            AgentFleetState.Running => Math.Max(0.18d, iterationProgress * 0.78d),
            AgentFleetState.WaitingTool => Math.Max(0.22d, iterationProgress * 0.78d),
            AgentFleetState.Failed => Math.Max(0.08d, iterationProgress * 0.55d),
            AgentFleetState.Stopped => Math.Max(0.04d, iterationProgress * 0.4d),
            _ => iterationProgress
        };
    }

    private static string BuildProgressLabel(AgentFleetAgentSnapshot agent, double progressValue)
    {
        // Rounds away from zero: 0.125 becomes 12.5 and then 13.
        var percent = (int)Math.Round(Clamp01(progressValue) * 100d, MidpointRounding.AwayFromZero);
        // A completed agent gets a fixed 100% label, a failed one a different prefix with the real
        // percent, and every other state the generic prefix.
        if (agent.State == AgentFleetState.Completed)
        {
            return "완료 100%";
        }

        if (agent.State == AgentFleetState.Failed)
        {
            return $"중단 {percent}%";
        }

        return $"진척 {percent}%";
    }

    /// <summary>
    /// Builds a three-line tooltip: progress percent, loops as max(0, current)/max(1, max) (so
    /// MaxIterations 0 shows "/1"), then SurvivalScore and ProfitScore as clamped, rounded
    /// percents. A null MindState is replaced by a default snapshot.
    /// </summary>
    private static string BuildProgressTooltip(AgentFleetAgentSnapshot agent, double progressValue)
    {
        var mind = agent.MindState ?? new AgentMindStateSnapshot();
        var progressPercent = (int)Math.Round(Clamp01(progressValue) * 100d, MidpointRounding.AwayFromZero);
        var survivalPercent = (int)Math.Round(Clamp01(mind.SurvivalScore) * 100d, MidpointRounding.AwayFromZero);
        var efficiencyPercent = (int)Math.Round(Clamp01(mind.ProfitScore) * 100d, MidpointRounding.AwayFromZero);

        return $"목표 진척 {progressPercent}%\n루프 {Math.Max(0, agent.CurrentIteration)}/{Math.Max(1, agent.MaxIterations)}\n생존 {survivalPercent}% · 효율 {efficiencyPercent}%";
    }

    /// <summary>
    /// Produces at most three short console metrics, and the loop count is always first. Next come
    /// pending goals, then blockers. When there are no blockers, the tool-loop category and
    /// next-action count are tried instead. The stretch and reflection counts fill any slots that
    /// remain.
    /// </summary>
    private static List<string> BuildConsoleMetrics(AgentFleetAgentSnapshot agent)
    {
        var metrics = new List<string>
        {
            $"루프 {Math.Max(0, agent.CurrentIteration)}/{Math.Max(1, agent.MaxIterations)}"
        };

        var mind = agent.MindState ?? new AgentMindStateSnapshot();
        // Takes PreferredToolLoop, or else the text after "Tool loop:" in working memory.
        // BuildToolLoopMetric then maps it to a category label, or to null when no known tool name
        // appears.
        var toolLoopMetric = BuildToolLoopMetric(FirstNonEmpty(
            mind.PreferredToolLoop,
            ExtractWorkingMemoryValue(mind, "Tool loop:")));
        if ((agent.PendingGoals?.Count ?? 0) > 0)
        {
            // The null-forgiving operator holds because the count check above returns 0 for a null
            // list.
            metrics.Add($"대기 {agent.PendingGoals!.Count}");
        }

        var blockers = mind.Blockers?.Count ?? 0;
        if (blockers > 0)
        {
            metrics.Add($"막힘 {blockers}");
        }
        else
        {
            var nextActions = mind.NextActions?.Count ?? 0;
            if (!string.IsNullOrWhiteSpace(toolLoopMetric) && metrics.Count < 3)
            {
                metrics.Add(toolLoopMetric);
            }

            if (nextActions > 0 && metrics.Count < 3)
            {
                metrics.Add($"다음 {nextActions}");
            }
        }

        // When blockers exist, the else branch skipped the tool-loop metric, so this adds it if a
        // slot remains. The Contains check stops it being added twice when the else branch already
        // added it.
        if (metrics.Count < 3 && !string.IsNullOrWhiteSpace(toolLoopMetric) && !metrics.Contains(toolLoopMetric, StringComparer.OrdinalIgnoreCase))
        {
            metrics.Add(toolLoopMetric);
        }

        if (metrics.Count < 3 && mind.StretchPassCount > 0)
        {
            metrics.Add($"초과 {mind.StretchPassCount}");
        }

        if (metrics.Count < 3 && mind.ReflectionCount > 0)
        {
            metrics.Add($"반성 {mind.ReflectionCount}");
        }

        // Drops blanks and case-insensitive duplicates, then caps the list at three.
        return metrics
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(3)
            .ToList();
    }

    /// <summary>
    /// Builds up to four console lines, each with a short prefix and a body cut to 76 characters.
    /// In order they are: latest phase, current focus, blocker or next step, decision, tool loop,
    /// reflection or newest timeline message, and stretch count. The first three are added without
    /// a count check. Only the later ones test lines.Count &lt; 4.
    /// </summary>
    private static List<string> BuildConsoleLines(AgentFleetAgentSnapshot agent, ExecutionAgentCanvasNextStep? nextStep)
    {
        var lines = new List<string>();
        var mind = agent.MindState ?? new AgentMindStateSnapshot();
        // OrderByDescending is stable, so among phase entries with equal timestamps the
        // earlier-appended one wins here. RemovePhasePrefix strips the stored phase prefix so it
        // is not doubled with this line's own prefix.
        var latestPhase = (agent.Timeline ?? new List<AgentFleetTimelineEntry>())
            .OrderByDescending(item => item.Timestamp)
            .Where(item => string.Equals(item.Category, "phase", StringComparison.OrdinalIgnoreCase))
            .Select(item => NormalizeSingleLine(RemovePhasePrefix(item.Message), 76))
            .FirstOrDefault(item => !string.IsNullOrWhiteSpace(item));
        if (!string.IsNullOrWhiteSpace(latestPhase))
        {
            lines.Add("탐구 · " + latestPhase);
        }

        // Tries CurrentFocus, then CurrentIntent, then ActiveGoal, then Goal, and uses the first
        // non-blank one, trimmed.
        var currentFocus = FirstNonEmpty(
            mind.CurrentFocus,
            mind.CurrentIntent,
            agent.ActiveGoal,
            agent.Goal);
        if (!string.IsNullOrWhiteSpace(currentFocus))
        {
            lines.Add("초점 · " + NormalizeSingleLine(currentFocus, 76));
        }

        // The first non-blank blocker takes the place of the next-step line, so an agent that has
        // a blocker never shows its next step here.
        var blocker = mind.Blockers?.FirstOrDefault(item => !string.IsNullOrWhiteSpace(item));
        if (!string.IsNullOrWhiteSpace(blocker))
        {
            lines.Add("막힘 · " + NormalizeSingleLine(blocker, 76));
        }
        else
        {
            // The computed next step wins over the first listed next action. It is null while the
            // agent is active, so active agents fall back to NextActions.
            var nextStepText = FirstNonEmpty(
                nextStep?.Summary,
                mind.NextActions?.FirstOrDefault(item => !string.IsNullOrWhiteSpace(item)));
            if (!string.IsNullOrWhiteSpace(nextStepText))
            {
                lines.Add("다음 · " + NormalizeSingleLine(nextStepText, 76));
            }
        }

        var decisionText = FirstNonEmpty(
            mind.CurrentDecisionRationale,
            ExtractWorkingMemoryValue(mind, "Decision:"));
        if (!string.IsNullOrWhiteSpace(decisionText) && lines.Count < 4)
        {
            lines.Add("선택 · " + NormalizeSingleLine(decisionText, 76));
        }

        var preferredToolLoop = FirstNonEmpty(
            mind.PreferredToolLoop,
            ExtractWorkingMemoryValue(mind, "Tool loop:"));
        // SummarizeToolLoop shortens the chain, so "Web.Search -> Web.FetchPage" is shown as
        // "Search -> Fetch".
        if (!string.IsNullOrWhiteSpace(preferredToolLoop) && lines.Count < 4)
        {
            lines.Add("도구 · " + NormalizeSingleLine(SummarizeToolLoop(preferredToolLoop), 76));
        }

        var reflectionText = mind.LastReflectionSummary;
        if (!string.IsNullOrWhiteSpace(reflectionText) && lines.Count < 4)
        {
            lines.Add("반성 · " + NormalizeSingleLine(reflectionText, 76));
        }
        else if (lines.Count < 4)
        {
            var latestTimeline = (agent.Timeline ?? new List<AgentFleetTimelineEntry>())
                .OrderByDescending(item => item.Timestamp)
                .Select(item => NormalizeSingleLine(item.Message, 76))
                .FirstOrDefault(item => !string.IsNullOrWhiteSpace(item));
            if (!string.IsNullOrWhiteSpace(latestTimeline))
            {
                lines.Add("최근 · " + latestTimeline);
            }
        }

        if (mind.StretchPassCount > 0 && lines.Count < 4)
        {
            lines.Add($"초과 · 목표 충족 후 {mind.StretchPassCount}회 추가 검토");
        }

        // The default state text always returns non-blank text, so the result is never empty.
        if (lines.Count == 0)
        {
            lines.Add("상태 · " + BuildDefaultActivityLine(agent.State));
        }

        return lines
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(4)
            .ToList();
    }

    /// <summary>
    /// Assembles up to four feed items in priority order: work item, actionbook hint, decision,
    /// tool loop, latest phase, mission objective, newest review-wait entry, then up to three
    /// timeline entries. Earlier sources push later ones past the final Take(4). seenTexts drops
    /// any item whose normalized text repeats, ignoring case.
    /// </summary>
    private static List<ExecutionAgentCanvasFeedItem> BuildScopeFeedItems(
        AgentFleetAgentSnapshot agent,
        AgentFleetMissionSnapshot? mission,
        AgentFleetWorkItemSnapshot? workItem)
    {
        var items = new List<ExecutionAgentCanvasFeedItem>();
        var seenTexts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var mind = agent.MindState ?? new AgentMindStateSnapshot();
        // Sorted newest first, with ties going to the later-appended entry. The list is reused for
        // the phase, review-wait and timeline sections.
        var orderedTimeline = (agent.Timeline ?? new List<AgentFleetTimelineEntry>())
            .Select((item, index) => new { item, index })
            .OrderByDescending(x => x.item.Timestamp)
            .ThenByDescending(x => x.index)
            .ToList();
        var latestPhase = orderedTimeline
            .Where(x => string.Equals(x.item.Category, "phase", StringComparison.OrdinalIgnoreCase))
            .Select(x => NormalizeSingleLine(RemovePhasePrefix(x.item.Message), 96))
            .FirstOrDefault(item => !string.IsNullOrWhiteSpace(item));

        if (workItem != null)
        {
            // The rail text shows the work item title. The tooltip adds its state and the goal,
            // kept multi-line and cut to 280 characters.
            AddScopeFeedItem(items, seenTexts, "status", "Work item · " + NormalizeSingleLine(workItem.Title, 96), $"{workItem.StateText} · {workItem.Title}\n{NormalizeMultiLine(workItem.Goal, 280)}");
            // An actionbook item is added only when the parser returns a hint for the goal text.
            var actionbookHint = ExecutionActionbookHintParser.TryParse(workItem.Goal);
            if (actionbookHint != null)
            {
                AddScopeFeedItem(items, seenTexts, "actionbook", actionbookHint.RailText, actionbookHint.Tooltip);
            }
        }

        var decisionText = FirstNonEmpty(
            mind.CurrentDecisionRationale,
            ExtractWorkingMemoryValue(mind, "Decision:"));
        // When a decision summary is shown, timeline entries in the "decision" category are
        // filtered out below, so the same decision does not appear twice.
        var hasDecisionSummary = !string.IsNullOrWhiteSpace(decisionText);
        if (!string.IsNullOrWhiteSpace(decisionText))
        {
            AddScopeFeedItem(items, seenTexts, "decision", decisionText, BuildDecisionFeedTooltip(agent, decisionText));
        }

        var preferredToolLoop = FirstNonEmpty(
            mind.PreferredToolLoop,
            ExtractWorkingMemoryValue(mind, "Tool loop:"));
        if (!string.IsNullOrWhiteSpace(preferredToolLoop))
        {
            AddScopeFeedItem(items, seenTexts, "toolloop", SummarizeToolLoop(preferredToolLoop), BuildToolLoopFeedTooltip(agent, preferredToolLoop));
        }

        if (!string.IsNullOrWhiteSpace(latestPhase))
        {
            AddScopeFeedItem(items, seenTexts, "phase", "탐구 phase · " + latestPhase, latestPhase);
        }

        if (mission != null)
        {
            // A mission with a blank objective adds nothing, even if it has a state.
            var missionStatus = NormalizeSingleLine(mission.Objective, 84);
            if (!string.IsNullOrWhiteSpace(missionStatus))
            {
                AddScopeFeedItem(items, seenTexts, "status", "Mission · " + missionStatus, string.IsNullOrWhiteSpace(mission.StateText)
                    ? mission.Objective
                    : $"{mission.StateText} · {mission.Objective}");
            }
        }

        // Because the list is newest first, this picks the most recent review-wait entry. Its
        // tooltip keeps the full raw message.
        var reviewWait = orderedTimeline
            .FirstOrDefault(x => string.Equals(x.item.Category, "review-wait", StringComparison.OrdinalIgnoreCase));

        if (reviewWait != null)
        {
            AddScopeFeedItem(items, seenTexts, "review-wait", NormalizeSingleLine(reviewWait.item.Message, 120), reviewWait.item.Message ?? string.Empty);
        }

        // Review-wait entries, decision entries (when a summary exists) and low-signal messages
        // are filtered out before Take(3). Blank messages count as low-signal. Duplicate texts can
        // still be rejected by AddScopeFeedItem, leaving fewer than three.
        foreach (var entry in orderedTimeline
            .Where(x => !string.Equals(x.item.Category, "review-wait", StringComparison.OrdinalIgnoreCase))
            .Where(x => !hasDecisionSummary || !string.Equals(x.item.Category, "decision", StringComparison.OrdinalIgnoreCase))
            .Where(x => !IsLowSignalScopeTimeline(x.item.Message))
            .Take(3))
        {
            var text = NormalizeSingleLine(entry.item.Message, 96);
            if (!string.IsNullOrWhiteSpace(text))
            {
                AddScopeFeedItem(items, seenTexts, GetTimelineFeedKind(entry.item), text, BuildTimelineFeedTooltip(entry.item));
            }
        }

        // The fallback guarantees at least one "thinking" item, built from the activity line or
        // the state's default text.
        if (items.Count == 0)
        {
            var fallbackText = string.IsNullOrWhiteSpace(agent.ActivityLine)
                ? BuildDefaultActivityLine(agent.State)
                : agent.ActivityLine;
            AddScopeFeedItem(items, seenTexts, "thinking", fallbackText, fallbackText);
        }

        return items.Take(4).ToList();
    }

    /// <summary>
    /// Collects up to four result items. File paths found in the agent's last result come first,
    /// then those in the work item outcome, then those in the mission outcome. Artifacts follow,
    /// ranked by relevance and then by creation time. All sources share seenKeys, so a file found
    /// in several places appears once.
    /// </summary>
    private static List<ExecutionAgentCanvasResultItem> BuildResultItems(
        AgentFleetSnapshot snapshot,
        AgentFleetAgentSnapshot agent,
        AgentFleetMissionSnapshot? mission,
        AgentFleetWorkItemSnapshot? workItem)
    {
        var items = new List<ExecutionAgentCanvasResultItem>();
        var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        AddLinkedResultItems(items, seenKeys, agent.LastResult, "agent-result");
        AddLinkedResultItems(items, seenKeys, workItem?.LastOutcome, "work-item-result");
        AddLinkedResultItems(items, seenKeys, mission?.LastOutcome, "mission-result");

        // When the mission or work item was not found in the snapshot, the agent's raw current ids
        // are used, so artifacts can still match on them.
        var currentMissionId = mission?.Id ?? agent.CurrentMissionId;
        var currentWorkItemId = workItem?.Id ?? agent.CurrentWorkItemId;
        // Only artifacts with a positive score are kept. Example: an artifact made by this agent,
        // for the same work item, with a usable path scores 6 + 5 + 4 = 15. Timestamps that fail
        // to parse become DateTime.MinValue and sort last within their score.
        var artifactScores = (snapshot.Artifacts ?? new List<AgentFleetArtifactRecord>())
            .Select(artifact => new
            {
                Artifact = artifact,
                Score = GetArtifactRelevanceScore(artifact, agent.Id, currentMissionId, currentWorkItemId),
                CreatedAtUtc = ParseArtifactTimestamp(artifact.CreatedAtUtc)
            })
            .Where(item => item.Score > 0)
            .Where(item => IsDisplayableResultArtifact(item.Artifact))
            .OrderByDescending(item => item.Score)
            .ThenByDescending(item => item.CreatedAtUtc);

        foreach (var item in artifactScores)
        {
            AddResultItem(
                items,
                seenKeys,
                item.Artifact.Kind,
                NormalizeSingleLine(item.Artifact.Title, 96),
                BuildArtifactResultSubtitle(item.Artifact),
                BuildArtifactResultPreview(item.Artifact),
                BuildArtifactResultTooltip(item.Artifact),
                item.Artifact.Path);

            // If linked items already filled four slots, one artifact is still added before this
            // check breaks. The Take(4) below trims it.
            if (items.Count >= 4)
            {
                break;
            }
        }

        return items.Take(4).ToList();
    }

    /// <summary>
    /// Returns null for a null agent, a running agent, or the Queued, Planning, Running and
    /// WaitingTool states. Otherwise it walks the candidate texts in order and returns the first
    /// extracted instruction that does not match the agent's goal, active goal or work item goal.
    /// The comparison ignores case and is made on single-line text cut to 220 characters.
    /// </summary>
    public ExecutionAgentCanvasNextStep? BuildNextStep(
        AgentFleetAgentSnapshot? agent,
        AgentFleetMissionSnapshot? mission,
        AgentFleetWorkItemSnapshot? workItem)
    {
        if (agent == null || agent.IsRunning || IsActiveExecutionState(agent.State))
        {
            return null;
        }

        foreach (var candidate in EnumerateNextStepCandidates(agent, mission, workItem))
        {
            if (!TryExtractNextStep(candidate.Text, out var instruction)
                || LooksLikeDuplicateOutcome(instruction, agent.Goal)
                || LooksLikeDuplicateOutcome(instruction, agent.ActiveGoal)
                || LooksLikeDuplicateOutcome(instruction, workItem?.Goal))
            {
                continue;
            }

            // The summary is cut to 84 characters, while Instruction keeps the cleaned text of up
            // to 240. The tooltip falls back to the instruction when the candidate has none.
            return new ExecutionAgentCanvasNextStep
            {
                Summary = NormalizeSingleLine(instruction, 84),
                Instruction = instruction,
                Tooltip = string.IsNullOrWhiteSpace(candidate.Tooltip) ? instruction : candidate.Tooltip.Trim()
            };
        }

        return null;
    }

    /// <summary>
    /// Flattens the text to at most 180 characters and skips it when blank. HashSet.Add returns
    /// false on a case-insensitive repeat, which drops that item. A blank kind becomes "info", and
    /// a blank tooltip falls back to the text.
    /// </summary>
    private static void AddScopeFeedItem(
        List<ExecutionAgentCanvasFeedItem> items,
        HashSet<string> seenTexts,
        string kind,
        string? text,
        string? tooltip)
    {
        var normalized = NormalizeSingleLine(text, 180);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return;
        }

        if (!seenTexts.Add(normalized))
        {
            return;
        }

        items.Add(new ExecutionAgentCanvasFeedItem
        {
            Kind = string.IsNullOrWhiteSpace(kind) ? "info" : kind,
            Text = normalized,
            Tooltip = string.IsNullOrWhiteSpace(tooltip) ? normalized : tooltip.Trim()
        });
    }

    /// <summary>
    /// Joins the decision with focus, the first blocker and the first next action, one per line.
    /// This takes Blockers[0] as is, and the final filter drops it if it is blank.
    /// </summary>
    private static string BuildDecisionFeedTooltip(AgentFleetAgentSnapshot agent, string decisionText)
    {
        var lines = new List<string> { decisionText.Trim() };
        if (!string.IsNullOrWhiteSpace(agent.MindState?.CurrentFocus))
        {
            lines.Add("초점: " + agent.MindState.CurrentFocus);
        }

        if (agent.MindState?.Blockers != null && agent.MindState.Blockers.Count > 0)
        {
            lines.Add("막힘: " + agent.MindState.Blockers[0]);
        }

        if (agent.MindState?.NextActions != null && agent.MindState.NextActions.Count > 0)
        {
            lines.Add("다음: " + agent.MindState.NextActions[0]);
        }

        return string.Join("\n", lines.Where(item => !string.IsNullOrWhiteSpace(item)));
    }

    /// <summary>
    /// Joins the raw tool loop with intent and decision rationale lines, skipping blank ones.
    /// </summary>
    private static string BuildToolLoopFeedTooltip(AgentFleetAgentSnapshot agent, string preferredToolLoop)
    {
        var lines = new List<string> { preferredToolLoop.Trim() };
        if (!string.IsNullOrWhiteSpace(agent.MindState?.CurrentIntent))
        {
            lines.Add("의도: " + agent.MindState.CurrentIntent);
        }

        if (!string.IsNullOrWhiteSpace(agent.MindState?.CurrentDecisionRationale))
        {
            lines.Add("이유: " + agent.MindState.CurrentDecisionRationale);
        }

        return string.Join("\n", lines.Where(item => !string.IsNullOrWhiteSpace(item)));
    }

    /// <summary>
    /// Scans outcome text, flattened to 2400 characters with line breaks kept, for file paths.
    /// Markdown links come first and bare paths second. Each found path is passed as both tooltip
    /// and path, so it becomes the de-duplication key. That is why a bare match of a path already
    /// taken from a link is skipped.
    /// </summary>
    private static void AddLinkedResultItems(
        List<ExecutionAgentCanvasResultItem> items,
        HashSet<string> seenKeys,
        string? text,
        string sourceLabel)
    {
        var normalizedText = NormalizeMultiLine(text, 2400);
        if (string.IsNullOrWhiteSpace(normalizedText))
        {
            return;
        }

        foreach (Match match in MarkdownPathLinkRegex.Matches(normalizedText))
        {
            var target = match.Groups["target"].Value;
            // TryNormalizeDisplayPath rejects http and https targets and paths without an
            // extension or file name.
            if (!TryNormalizeDisplayPath(target, out var path))
            {
                continue;
            }

            var label = match.Groups["label"].Value;
            // A whitespace-only label falls back to the file name. The preview shows the path plus
            // the whole source text, cut to 720 characters.
            AddResultItem(
                items,
                seenKeys,
                ClassifyResultKindFromPath(path),
                NormalizeSingleLine(string.IsNullOrWhiteSpace(label) ? Path.GetFileName(path) : label, 96),
                BuildLinkedResultSubtitle(path, sourceLabel),
                BuildLinkedResultPreview(path, normalizedText),
                path,
                path);
        }

        foreach (Match match in BareFilePathRegex.Matches(normalizedText))
        {
            if (!TryNormalizeDisplayPath(match.Groups["path"].Value, out var path))
            {
                continue;
            }

            AddResultItem(
                items,
                seenKeys,
                ClassifyResultKindFromPath(path),
                NormalizeSingleLine(Path.GetFileName(path), 96),
                BuildLinkedResultSubtitle(path, sourceLabel),
                BuildLinkedResultPreview(path, normalizedText),
                path,
                path);
        }
    }

    /// <summary>
    /// Adds a result card unless its title is blank or its key was already seen. The key is the
    /// normalized path when one is available. Otherwise it is "title|subtitle", or just the title
    /// when the subtitle is blank. Preview and tooltip are cut to 1200 characters each, and each
    /// falls back on the other, with the title as the last resort.
    /// </summary>
    private static void AddResultItem(
        List<ExecutionAgentCanvasResultItem> items,
        HashSet<string> seenKeys,
        string? kind,
        string? title,
        string? subtitle,
        string? preview,
        string? tooltip,
        string? path = null)
    {
        var normalizedTitle = NormalizeSingleLine(title, 96);
        if (string.IsNullOrWhiteSpace(normalizedTitle))
        {
            return;
        }

        var normalizedSubtitle = NormalizeSingleLine(subtitle, 96);
        var seenKey = string.IsNullOrWhiteSpace(normalizedSubtitle)
            ? normalizedTitle
            : normalizedTitle + "|" + normalizedSubtitle;
        var normalizedPath = string.Empty;
        if (TryNormalizeDisplayPath(path, out var directPath))
        {
            normalizedPath = directPath;
        }
        else if (tooltip?.IndexOfAny(new[] { '\r', '\n' }) < 0 && TryNormalizeDisplayPath(tooltip, out var tooltipPath))
        {
            normalizedPath = tooltipPath;
        }

        if (!string.IsNullOrWhiteSpace(normalizedPath))
        {
            seenKey = normalizedPath;
        }

        if (!seenKeys.Add(seenKey))
        {
            return;
        }

        var normalizedPreview = NormalizeMultiLine(preview, 1200);
        var normalizedTooltip = NormalizeMultiLine(tooltip, 1200);

        items.Add(new ExecutionAgentCanvasResultItem
        {
            Kind = string.IsNullOrWhiteSpace(kind) ? "result" : kind.Trim(),
            Title = normalizedTitle,
            Subtitle = normalizedSubtitle,
            Preview = string.IsNullOrWhiteSpace(normalizedPreview) ? normalizedTooltip : normalizedPreview,
            Tooltip = string.IsNullOrWhiteSpace(normalizedTooltip)
                ? (string.IsNullOrWhiteSpace(normalizedPreview) ? normalizedTitle : normalizedPreview)
                : normalizedTooltip,
            Path = string.IsNullOrWhiteSpace(normalizedPath) ? null : normalizedPath
        });
    }

    /// <summary>
    /// Trims the input and rejects blank text and http/https URLs. It then strips surrounding
    /// quotes and requires an extension and a non-blank file name. "\"C:\\out\\a.md\"" yields
    /// C:\out\a.md, while "/out/folder" fails for lack of an extension. On failure, normalizedPath
    /// may still hold the stripped text, so callers read it only when true is returned.
    /// </summary>
    private static bool TryNormalizeDisplayPath(string? path, out string normalizedPath)
    {
        normalizedPath = string.Empty;
        var candidate = (path ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(candidate)
            || candidate.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || candidate.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        normalizedPath = candidate.Trim('"', '\'');
        return !string.IsNullOrWhiteSpace(normalizedPath)
            && Path.HasExtension(normalizedPath)
            && !string.IsNullOrWhiteSpace(Path.GetFileName(normalizedPath));
    }

    /// <summary>
    /// Puts the parent folder name before the source label. "/out/reports/a.md" with "agent-result"
    /// gives "reports · agent-result". A file with no named parent folder gets the label alone.
    /// </summary>
    private static string BuildLinkedResultSubtitle(string path, string sourceLabel)
    {
        var folder = Path.GetFileName(Path.GetDirectoryName(path) ?? string.Empty);
        if (string.IsNullOrWhiteSpace(folder))
        {
            return NormalizeSingleLine(sourceLabel, 72);
        }

        return NormalizeSingleLine(folder + " · " + sourceLabel, 72);
    }

    private static string BuildLinkedResultPreview(string path, string sourceText)
    {
        var previewLines = new List<string>
        {
            "Path: " + path
        };

        var normalizedSource = NormalizeMultiLine(sourceText, 720);
        if (!string.IsNullOrWhiteSpace(normalizedSource))
        {
            previewLines.Add(string.Empty);
            previewLines.Add(normalizedSource);
        }

        return string.Join("\n", previewLines);
    }

    /// <summary>
    /// Path.GetExtension includes the dot, and the value is lower-cased before matching. Unlisted
    /// extensions fall back to "result".
    /// </summary>
    private static string ClassifyResultKindFromPath(string path)
    {
        var extension = Path.GetExtension(path)?.Trim().ToLowerInvariant();
        return extension switch
        {
            ".png" or ".jpg" or ".jpeg" or ".gif" or ".webp" => "image",
            ".csv" or ".json" or ".xml" or ".yml" or ".yaml" => "data",
            ".md" or ".txt" or ".pdf" or ".html" => "document",
            ".cs" or ".ts" or ".tsx" or ".js" or ".razor" => "code",
            _ => "result"
        };
    }

    /// <summary>
    /// Scoring: the same agent adds 6, the same work item adds 5 and the same mission adds 3. Empty
    /// ids never match. A usable display path adds 4, but only when the artifact already matched
    /// one of those, so a path alone never makes an artifact relevant.
    /// </summary>
    private static int GetArtifactRelevanceScore(
        AgentFleetArtifactRecord artifact,
        Guid agentId,
        Guid? missionId,
        Guid? workItemId)
    {
        var score = 0;
        if (artifact.AgentId == agentId)
        {
            score += 6;
        }

        if (workItemId.HasValue && workItemId.Value != Guid.Empty && artifact.WorkItemId == workItemId.Value)
        {
            score += 5;
        }

        if (missionId.HasValue && missionId.Value != Guid.Empty && artifact.MissionId == missionId.Value)
        {
            score += 3;
        }

        if (score > 0 && TryNormalizeDisplayPath(artifact.Path, out _))
        {
            score += 4;
        }

        return score;
    }

    /// <summary>
    /// Kind "archive" is excluded after trimming and lower-casing. Otherwise at least one of title,
    /// summary, content or path must be non-blank.
    /// </summary>
    private static bool IsDisplayableResultArtifact(AgentFleetArtifactRecord artifact)
    {
        var normalizedTitle = NormalizeSingleLine(artifact.Title, 120);
        var normalizedSummary = NormalizeSingleLine(artifact.Summary, 120);
        var normalizedContent = NormalizeMultiLine(artifact.Content, 400);
        var normalizedPath = NormalizeSingleLine(artifact.Path, 220);
        var normalizedKind = (artifact.Kind ?? string.Empty).Trim().ToLowerInvariant();

        return normalizedKind != "archive"
            && (!string.IsNullOrWhiteSpace(normalizedTitle)
                || !string.IsNullOrWhiteSpace(normalizedSummary)
                || !string.IsNullOrWhiteSpace(normalizedContent)
                || !string.IsNullOrWhiteSpace(normalizedPath));
    }

    /// <summary>
    /// The subtitle is chosen in this order: the parent folder with a fixed suffix, then a summary
    /// that differs from the title (ignoring case), then the formatted creation time, then the
    /// kind.
    /// </summary>
    private static string BuildArtifactResultSubtitle(AgentFleetArtifactRecord artifact)
    {
        if (TryNormalizeDisplayPath(artifact.Path, out var path))
        {
            var folder = Path.GetFileName(Path.GetDirectoryName(path) ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(folder))
            {
                return NormalizeSingleLine(folder + " · 생성된 파일", 88);
            }
        }

        var normalizedSummary = NormalizeSingleLine(artifact.Summary, 88);
        if (!string.IsNullOrWhiteSpace(normalizedSummary)
            && !string.Equals(normalizedSummary, NormalizeSingleLine(artifact.Title, 88), StringComparison.OrdinalIgnoreCase))
        {
            return normalizedSummary;
        }

        if (TryFormatArtifactTimestamp(artifact.CreatedAtUtc, out var timestamp))
        {
            return timestamp;
        }

        return NormalizeSingleLine(artifact.Kind, 40);
    }

    /// <summary>
    /// With a usable path, the preview starts with a "Path:" line, followed by content (1100
    /// characters) or summary (320). Without one, it uses content (1200), then summary (400), then
    /// the title.
    /// </summary>
    private static string BuildArtifactResultPreview(AgentFleetArtifactRecord artifact)
    {
        if (TryNormalizeDisplayPath(artifact.Path, out var path))
        {
            var fileHint = "Path: " + path;
            var content = NormalizeMultiLine(artifact.Content, 1100);
            if (!string.IsNullOrWhiteSpace(content))
            {
                return fileHint + "\n\n" + content;
            }

            var summary = NormalizeMultiLine(artifact.Summary, 320);
            if (!string.IsNullOrWhiteSpace(summary))
            {
                return fileHint + "\n\n" + summary;
            }

            return fileHint;
        }

        var normalizedContent = NormalizeMultiLine(artifact.Content, 1200);
        if (!string.IsNullOrWhiteSpace(normalizedContent))
        {
            return normalizedContent;
        }

        var normalizedSummary = NormalizeMultiLine(artifact.Summary, 400);
        if (!string.IsNullOrWhiteSpace(normalizedSummary))
        {
            return normalizedSummary;
        }

        return NormalizeSingleLine(artifact.Title, 120);
    }

    /// <summary>
    /// The tooltip holds the title, time and path lines, then a blank separator line and the full
    /// preview. The separator is added only when something comes before the preview.
    /// </summary>
    private static string BuildArtifactResultTooltip(AgentFleetArtifactRecord artifact)
    {
        var lines = new List<string>();

        var title = NormalizeSingleLine(artifact.Title, 160);
        if (!string.IsNullOrWhiteSpace(title))
        {
            lines.Add(title);
        }

        if (TryFormatArtifactTimestamp(artifact.CreatedAtUtc, out var timestamp))
        {
            lines.Add(timestamp);
        }

        if (TryNormalizeDisplayPath(artifact.Path, out var path))
        {
            lines.Add(path);
        }

        var preview = BuildArtifactResultPreview(artifact);
        if (!string.IsNullOrWhiteSpace(preview))
        {
            if (lines.Count > 0)
            {
                lines.Add(string.Empty);
            }

            lines.Add(preview);
        }

        return string.Join("\n", lines);
    }

    /// <summary>
    /// DateTime.TryParse uses the current culture. Null or unparsable text maps to
    /// DateTime.MinValue so it sorts last.
    /// </summary>
    private static DateTime ParseArtifactTimestamp(string createdAtUtc)
    {
        return DateTime.TryParse(createdAtUtc, out var parsed) ? parsed : DateTime.MinValue;
    }

    private static bool TryFormatArtifactTimestamp(string createdAtUtc, out string text)
    {
        text = string.Empty;
        if (!DateTime.TryParse(createdAtUtc, out var parsed))
        {
            return false;
        }

        // ToLocalTime treats a parsed value of Unspecified kind as UTC before converting it.
        text = parsed.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        return true;
    }

    /// <summary>
    /// A blank candidate or baseline is never treated as a duplicate, so a missing goal cannot
    /// block a next step.
    /// </summary>
    private static bool LooksLikeDuplicateOutcome(string? candidate, string? baseline)
    {
        var normalizedCandidate = NormalizeSingleLine(candidate, 220);
        var normalizedBaseline = NormalizeSingleLine(baseline, 220);
        if (string.IsNullOrWhiteSpace(normalizedCandidate) || string.IsNullOrWhiteSpace(normalizedBaseline))
        {
            return false;
        }

        return string.Equals(normalizedCandidate, normalizedBaseline, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Flags timeline messages too routine for the scope feed: blank text, the run-start prefix,
    /// the fixed completion phrases, or an exact match for the bare completion text. Messages are
    /// flattened to 200 characters before these checks.
    /// </summary>
    private static bool IsLowSignalScopeTimeline(string? message)
    {
        var normalized = NormalizeSingleLine(message, 200);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return true;
        }

        if (normalized.StartsWith("실행 시작:", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (normalized.Contains("에이전트 완료 이벤트 수신", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("handoff summary 저장 및 deliverables 정리 완료", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("최종 답변 정리 중", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("최종 답변 반영 중", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("실행 완료", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// A lazy iterator. BuildNextStep stops pulling once it accepts an instruction, so later
    /// sources are not built. Outcomes come first, then timeline messages newest first. The work
    /// item and mission tooltips prepend state and title or objective.
    /// </summary>
    private static IEnumerable<(string Text, string Tooltip)> EnumerateNextStepCandidates(
        AgentFleetAgentSnapshot agent,
        AgentFleetMissionSnapshot? mission,
        AgentFleetWorkItemSnapshot? workItem)
    {
        if (!string.IsNullOrWhiteSpace(agent.LastResult))
        {
            yield return (agent.LastResult, agent.LastResult);
        }

        if (!string.IsNullOrWhiteSpace(workItem?.LastOutcome))
        {
            yield return (workItem.LastOutcome, $"{workItem.StateText} · {workItem.Title}\n{workItem.LastOutcome}".Trim());
        }

        if (!string.IsNullOrWhiteSpace(mission?.LastOutcome))
        {
            yield return (mission.LastOutcome, $"{mission.StateText} · {mission.Objective}\n{mission.LastOutcome}".Trim());
        }

        foreach (var entry in (agent.Timeline ?? new List<AgentFleetTimelineEntry>()).OrderByDescending(item => item.Timestamp))
        {
            if (string.IsNullOrWhiteSpace(entry.Message))
            {
                continue;
            }

            yield return (entry.Message, entry.Message);
        }
    }

    /// <summary>
    /// Markers are tried in array order, not by their position in the text. Each marker uses its
    /// first occurrence, and the first one whose tail yields at least 10 cleaned characters wins.
    /// The longer "다음으로는" comes before "다음으로", so a match does not leave a stray trailing character
    /// at the start of the instruction.
    /// </summary>
    private static bool TryExtractNextStep(string? text, out string instruction)
    {
        instruction = string.Empty;
        var normalized = NormalizeMultiLine(text, 1200);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return false;
        }

        string[] markers =
        {
            "다음 단계는",
            "다음 단계:",
            "그다음 단계는",
            "그 다음 단계는",
            "다음으로는",
            "다음으로"
        };

        foreach (var marker in markers)
        {
            var index = normalized.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                continue;
            }

            // Separators such as colons, dashes, arrows and middle dots that follow the marker are
            // stripped before the step text.
            var candidate = normalized[(index + marker.Length)..].TrimStart(' ', '\t', '\r', '\n', ':', '-', '>', '·');
            if (string.IsNullOrWhiteSpace(candidate))
            {
                continue;
            }

            candidate = TakeLeadingStepSegment(candidate);
            candidate = CleanupNextStepInstruction(candidate);
            if (string.IsNullOrWhiteSpace(candidate) || candidate.Length < 10)
            {
                continue;
            }

            instruction = candidate;
            return true;
        }

        return false;
    }

    private static string TakeLeadingStepSegment(string text)
    {
        var candidate = text.Trim();
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return string.Empty;
        }

        // Cutoff candidates are a paragraph break, the start of a numbered or bulleted list line,
        // or a connective phrase that starts a following step. Each is searched
        // case-insensitively.
        var cutoff = Math.Min(candidate.Length, 320);
        string[] markers =
        {
            "\r\n\r\n",
            "\n\n",
            "\r\n1.",
            "\n1.",
            "\r\n- ",
            "\n- ",
            "\r\n•",
            "\n•",
            "그다음",
            "그 다음",
            "이후에는",
            "구체적으로는",
            "그 결과",
            "1. "
        };

        foreach (var marker in markers)
        {
            var index = candidate.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (index > 0)
            {
                cutoff = Math.Min(cutoff, index);
            }
        }

        // The first period after any leading item number ends the step, even one inside a file
        // name or version number. "Open a.md and edit" is cut to "Open a.".
        var sentenceEnd = candidate.IndexOf('.', Regex.Match(candidate, @"^\d+\.\s*").Length);
        if (sentenceEnd >= 0)
        {
            cutoff = Math.Min(cutoff, sentenceEnd + 1);
        }

        // The cutoff is the smallest of 320 characters, the earliest marker found past position 0,
        // and that period plus one. "Run the build. Then ship" therefore yields "Run the
        // build.". A marker at index 0 is ignored, so text that opens with "1. " is not cut to
        // nothing.
        return candidate[..Math.Max(0, cutoff)].Trim();
    }

    /// <summary>
    /// Strips bullet and dash characters from both ends, then flattens line breaks and caps the
    /// text at 240 characters.
    /// </summary>
    private static string CleanupNextStepInstruction(string? text)
    {
        var candidate = (text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return string.Empty;
        }

        candidate = candidate.Trim(' ', '\t', '\r', '\n', '-', '•', '·');
        return NormalizeSingleLine(candidate, 240);
    }

    /// <summary>
    /// Chooses a feed kind. Category checks come first (decision, error/failed, complete), then
    /// lower-cased tool-name substrings in a fixed order. Only then are step, observe and run
    /// mapped to "thinking". A "step" entry whose tool is web.search therefore becomes "web". An
    /// unrecognised category is returned lower-cased, and an empty one gives "info".
    /// </summary>
    private static string GetTimelineFeedKind(AgentFleetTimelineEntry entry)
    {
        var category = (entry.Category ?? string.Empty).Trim().ToLowerInvariant();
        var toolName = (entry.ToolName ?? string.Empty).Trim().ToLowerInvariant();

        if (category == "decision")
        {
            return "decision";
        }

        if (category is "error" or "failed")
        {
            return "error";
        }

        if (category == "complete")
        {
            return "result";
        }

        if (toolName.Contains("web.search", StringComparison.Ordinal))
        {
            return "web";
        }

        if (toolName.Contains("browser.actionbook", StringComparison.Ordinal)
            || toolName.Contains("browser.open", StringComparison.Ordinal)
            || toolName.Contains("browser.act", StringComparison.Ordinal))
        {
            return "browser";
        }

        if (toolName.Contains("browser.extract", StringComparison.Ordinal)
            || toolName.Contains("browser.snapshot", StringComparison.Ordinal)
            || toolName.Contains("web.fetchpage", StringComparison.Ordinal)
            || toolName.Contains("extract.structured", StringComparison.Ordinal)
            || toolName.Contains("download.file", StringComparison.Ordinal))
        {
            return "document";
        }

        if (toolName.Contains("evidence.save", StringComparison.Ordinal))
        {
            return "result";
        }

        // A broad substring, so any tool name containing "edit" lands here unless an earlier rule
        // matched it.
        if (toolName.Contains("writefile", StringComparison.Ordinal)
            || toolName.Contains("edit", StringComparison.Ordinal))
        {
            return "editing";
        }

        if (toolName.Contains("executeshell", StringComparison.Ordinal)
            || toolName.Contains("shell", StringComparison.Ordinal)
            || toolName.Contains("code.", StringComparison.Ordinal))
        {
            return "code";
        }

        if (toolName.Contains("readfile", StringComparison.Ordinal))
        {
            return "document";
        }

        if (toolName.Contains("finalanswer", StringComparison.Ordinal))
        {
            return "result";
        }

        if (category is "step" or "observe" or "run")
        {
            return "thinking";
        }

        if (!string.IsNullOrWhiteSpace(category))
        {
            return category;
        }

        return "info";
    }

    /// <summary>
    /// Puts a "Tool:" line before the message when a tool name exists.
    /// </summary>
    private static string BuildTimelineFeedTooltip(AgentFleetTimelineEntry entry)
    {
        var toolName = string.IsNullOrWhiteSpace(entry.ToolName) ? string.Empty : "Tool: " + entry.ToolName;
        var message = entry.Message ?? string.Empty;
        return string.IsNullOrWhiteSpace(toolName) ? message : toolName + "\n" + message;
    }

    private static bool IsActiveExecutionState(AgentFleetState state)
    {
        return state is AgentFleetState.Planning or AgentFleetState.Running or AgentFleetState.WaitingTool or AgentFleetState.Queued;
    }

    /// <summary>
    /// Paused has its own class. Any state not listed maps to "idle".
    /// </summary>
    private static string GetExecutionStateCssClass(AgentFleetState state)
    {
        return state switch
        {
            AgentFleetState.Queued => "queued",
            AgentFleetState.Planning => "planning",
            AgentFleetState.Running => "running",
            AgentFleetState.WaitingTool => "waiting",
            AgentFleetState.Paused => "paused",
            AgentFleetState.Stopped => "stopped",
            AgentFleetState.Failed => "failed",
            AgentFleetState.Completed => "completed",
            _ => "idle"
        };
    }

    private static string BuildDefaultActivityLine(AgentFleetState state)
    {
        return state switch
        {
            AgentFleetState.Queued => "실행 대기 중",
            AgentFleetState.Planning => "다음 행동 결정 중",
            AgentFleetState.Running => "작업 진행 중",
            AgentFleetState.WaitingTool => "도구 처리 대기 중",
            AgentFleetState.Paused => "일시중지됨",
            AgentFleetState.Completed => "작업 완료",
            AgentFleetState.Stopped => "중지됨",
            AgentFleetState.Failed => "오류 발생",
            _ => "대기 중"
        };
    }

    /// <summary>
    /// Returns the text after the first working-memory entry that starts with the prefix, ignoring
    /// case. "Decision: refine query" gives "refine query". An entry holding only the prefix
    /// returns an empty string, which FirstNonEmpty then skips.
    /// </summary>
    private static string? ExtractWorkingMemoryValue(AgentMindStateSnapshot? mind, string prefix)
    {
        if (mind?.WorkingMemory == null || string.IsNullOrWhiteSpace(prefix))
        {
            return null;
        }

        foreach (var item in mind.WorkingMemory)
        {
            if (!string.IsNullOrWhiteSpace(item)
                && item.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return item[prefix.Length..].Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// Matching is on lower-cased substrings, and the first group that matches wins. "Web.Search
    /// -&gt; RunBuild" gives the research label because that group is checked first. Null is
    /// returned when nothing matches.
    /// </summary>
    private static string? BuildToolLoopMetric(string? preferredToolLoop)
    {
        if (string.IsNullOrWhiteSpace(preferredToolLoop))
        {
            return null;
        }

        var normalized = preferredToolLoop.ToLowerInvariant();
        if (normalized.Contains("web.search", StringComparison.Ordinal)
            || normalized.Contains("web.fetchpage", StringComparison.Ordinal)
            || normalized.Contains("browser.actionbook", StringComparison.Ordinal)
            || normalized.Contains("extract.structured", StringComparison.Ordinal)
            || normalized.Contains("evidence.save", StringComparison.Ordinal))
        {
            return "도구 조사";
        }

        if (normalized.Contains("runbuild", StringComparison.Ordinal)
            || normalized.Contains("runtests", StringComparison.Ordinal)
            || normalized.Contains("getdiagnostics", StringComparison.Ordinal))
        {
            return "도구 검증";
        }

        if (normalized.Contains("applypatch", StringComparison.Ordinal))
        {
            return "도구 수정";
        }

        if (normalized.Contains("recordartifact", StringComparison.Ordinal)
            || normalized.Contains("finalanswer", StringComparison.Ordinal))
        {
            return "도구 전달";
        }

        if (normalized.Contains("nodememory", StringComparison.Ordinal))
        {
            return "도구 기억";
        }

        return null;
    }

    /// <summary>
    /// Splits on "-&gt;", simplifies and de-duplicates the segments, and keeps at most five, adding
    /// a trailing ellipsis segment when more exist. "Web.Search -&gt; Web.FetchPage -&gt;
    /// Web.Search" becomes "Search -&gt; Fetch". If every segment simplifies to blank, the
    /// flattened original is returned, cut to 76 characters.
    /// </summary>
    private static string SummarizeToolLoop(string preferredToolLoop)
    {
        if (string.IsNullOrWhiteSpace(preferredToolLoop))
        {
            return string.Empty;
        }

        var segments = preferredToolLoop
            .Split("->", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(SimplifyToolLoopSegment)
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (segments.Count == 0)
        {
            return NormalizeSingleLine(preferredToolLoop, 76);
        }

        var visibleSegments = segments.Take(5).ToList();
        var summary = string.Join(" -> ", visibleSegments);
        if (segments.Count > visibleSegments.Count)
        {
            summary += " -> …";
        }

        return summary;
    }

    private static string RemovePhasePrefix(string? message)
    {
        var normalized = (message ?? string.Empty).Trim();
        if (!normalized.StartsWith("탐구 phase · ", StringComparison.OrdinalIgnoreCase))
        {
            return normalized;
        }

        // Removes the prefix once, after the case-insensitive check, and trims what follows.
        return normalized["탐구 phase · ".Length..].Trim();
    }

    /// <summary>
    /// Alternatives separated by '/' are simplified recursively, de-duplicated and joined with '+'.
    /// "Web.Search/SearchInFiles" collapses to a single "Search" because both map to that name.
    /// </summary>
    private static string SimplifyToolLoopSegment(string segment)
    {
        var normalized = segment.Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        if (normalized.Contains('/', StringComparison.Ordinal))
        {
            var parts = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(SimplifyToolLoopSegment)
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (parts.Count > 1)
            {
                return string.Join("+", parts);
            }

            if (parts.Count == 1)
            {
                return parts[0];
            }
        }

        // Exact, case-sensitive names. Any other segment has "Browser.Actionbook" replaced and is
        // cut to 18 characters: 17 plus an ellipsis.
        return normalized switch
        {
            "NodeMemory.Recall" => "Recall",
            "NodeMemory.Upsert" => "Memory",
            "Web.Search" => "Search",
            "Web.FetchPage" => "Fetch",
            "Browser.Actionbook" => "Render",
            "Extract.Structured" => "Extract",
            "Evidence.Save" => "Evidence",
            "SearchInFiles" => "Search",
            "ReadFileRange" => "Read",
            "ApplyPatch" => "Patch",
            "RunBuild" => "Build",
            "RunTests" => "Tests",
            "GetDiagnostics" => "Diag",
            "RecordArtifact" => "Artifact",
            "FinalAnswer" => "Answer",
            _ => NormalizeSingleLine(normalized.Replace("Browser.Actionbook", "Render", StringComparison.OrdinalIgnoreCase), 18)
        };
    }

    private static string? FirstNonEmpty(params string?[] values)
    {
        // Returns the first value that is not null or whitespace, trimmed, or null when there is
        // none.
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
    }

    private static double Clamp01(double value)
    {
        return Math.Clamp(value, 0d, 1d);
    }

    private static string BuildGoalShortText(string? goal)
    {
        var normalized = NormalizeSingleLine(goal, 52);
        return string.IsNullOrWhiteSpace(normalized) ? "목표 없음" : normalized;
    }

    private static double Clamp(double value, double min, double max)
    {
        return Math.Max(min, Math.Min(max, value));
    }

    /// <summary>
    /// Carriage returns and line feeds each become a space, so "\r\n" leaves two spaces. Inner
    /// spaces are not collapsed. Text over the limit keeps maxLength−1 characters, trims their end
    /// and appends an ellipsis. With limit 10, "abcdefghijkl" becomes "abcdefghi…".
    /// </summary>
    private static string NormalizeSingleLine(string? text, int maxLength)
    {
        var normalized = (text ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        return normalized.Length <= maxLength ? normalized : normalized[..Math.Max(0, maxLength - 1)].TrimEnd() + "…";
    }

    private static string NormalizeMultiLine(string? text, int maxLength)
    {
        // "\r\n" and lone "\r" both become "\n" before trimming. Truncation matches the
        // single-line form, so the result never exceeds maxLength.
        var normalized = (text ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        return normalized.Length <= maxLength ? normalized : normalized[..Math.Max(0, maxLength - 1)].TrimEnd() + "…";
    }
}
