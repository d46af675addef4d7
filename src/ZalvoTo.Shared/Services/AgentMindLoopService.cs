/*
 * Maintains an agent's mind-state object through a goal loop. It normalizes and caps the state's
 * lists, records queued and active goals, decisions and reflection results, and renders the state
 * as a prompt text packet or as JSON workspace memory. EnsureMindStateConsistency is the shared
 * normalizer: the goal-update methods call it before writing, and ApplyReflectionAndReplan calls
 * it both before and after copying a reflection's output into the state. Workspace memory
 * round-trips by storing touched files, artifact refs and decisions as prefixed working-memory
 * strings ("Touched file:", "Artifact ref:", "Decision:"), which BuildWorkspaceNodeMemoryState
 * later parses back out. Every method mutates the passed state in place; the class itself holds no
 * fields.
 */
using System.Text.Json;
using ZalvoTo.Shared.System;

namespace ZalvoTo.Shared.Services;

public sealed class AgentMindLoopService
{
    /// <summary>
    /// Normalizes a mind state in place and does nothing on null. Mission and CurrentFocus are
    /// filled only when blank, while CurrentIntent is overwritten whenever activeGoal is non-blank.
    /// ActiveIntentions is rebuilt, the last result and reflection summary are prepended to working
    /// memory, scores and pass limits get floors, and each list is deduplicated and capped.
    /// </summary>
    public void EnsureMindStateConsistency(
        AgentMindState? mindState,
        string? goal,
        string? activeGoal,
        IEnumerable<string>? pendingGoalInstructions,
        string? lastResult)
    {
        if (mindState == null)
        {
            return;
        }

        // A null sequence is treated as empty, and blank instructions are dropped before they can
        // become the mission or an intention.
        var pending = (pendingGoalInstructions ?? [])
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .ToList() ?? [];

        if (string.IsNullOrWhiteSpace(mindState.Mission))
        {
            // The fallback order is goal, then activeGoal, then the first pending instruction. If
            // all of them are blank, Mission becomes an empty string, not null.
            mindState.Mission = FirstNonEmpty(goal ?? string.Empty, activeGoal ?? string.Empty, pending.FirstOrDefault() ?? string.Empty);
        }

        if (!string.IsNullOrWhiteSpace(activeGoal))
        {
            mindState.CurrentIntent = activeGoal;
        }

        if (string.IsNullOrWhiteSpace(mindState.CurrentFocus))
        {
            // Runs after CurrentIntent may already have been set from activeGoal, so the intent
            // fallback only matters when activeGoal is blank.
            mindState.CurrentFocus = FirstNonEmpty(activeGoal ?? string.Empty, mindState.CurrentIntent ?? string.Empty, mindState.Mission);
        }

        // Rebuilt from scratch on each call: active goal first, then pending instructions, then
        // next actions, with case-insensitive duplicates removed (the first one wins) and a cap of
        // 8. Example: active "A", pending ["a","B"], next ["C"] gives ["A","B","C"]. NextActions
        // is only cut to 4 further down, so here its full list can feed in.
        mindState.ActiveIntentions = (string.IsNullOrWhiteSpace(activeGoal) ? Array.Empty<string>() : new[] { activeGoal! })
            .Concat(pending)
            .Concat(mindState.NextActions)
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(8)
            .ToList();

        if (!string.IsNullOrWhiteSpace(lastResult))
        {
            // The last result is collapsed to a single line of at most 180 chars and labelled, so
            // it reads as one working-memory entry.
            var recent = $"Latest result: {NormalizeSingleLine(lastResult, 180)}";
            mindState.WorkingMemory = MergeDistinctFront(mindState.WorkingMemory, [recent], 8);
        }

        // Merged after the last result, so the reflection entry ends up at the very front of
        // working memory.
        if (!string.IsNullOrWhiteSpace(mindState.LastReflectionSummary))
        {
            var reflectionMemory = $"Reflection: {NormalizeSingleLine(mindState.LastReflectionSummary, 180)}";
            mindState.WorkingMemory = MergeDistinctFront(mindState.WorkingMemory, [reflectionMemory], 8);
        }

        var isResearchMission = ResearchMissionHeuristics.IsPersistentResearchMission(
            mindState.Mission,
            goal,
            activeGoal,
            mindState.CurrentFocus,
            mindState.CurrentIntent,
            mindState.LastReflectionSummary);
        // Because of the && short-circuit, the business check runs only for research missions;
        // otherwise it is false.
        var isBusinessMission = isResearchMission && ResearchMissionHeuristics.IsBusinessOpportunityMission(
            mindState.Mission,
            goal,
            activeGoal,
            mindState.CurrentFocus,
            mindState.CurrentIntent,
            mindState.LastReflectionSummary);
        mindState.MissionProgress = AgentMindState.Clamp01(mindState.MissionProgress);
        // A survival score of zero or below is replaced by 1 before Clamp01. For example, -0.3 and
        // 0 both become 1, while 0.4 passes through as 0.4.
        mindState.SurvivalScore = AgentMindState.Clamp01(mindState.SurvivalScore <= 0d ? 1d : mindState.SurvivalScore);
        mindState.ProfitScore = AgentMindState.Clamp01(mindState.ProfitScore);
        // At least one auto replan is always allowed.
        mindState.MaxAutoReplans = Math.Max(1, mindState.MaxAutoReplans);
        if (isResearchMission)
        {
            // Research missions raise the replan limit to the heuristic minimum, but a larger
            // configured value is kept.
            mindState.MaxAutoReplans = Math.Max(mindState.MaxAutoReplans, ResearchMissionHeuristics.GetMinimumAutoReplans(isBusinessMission));
        }

        // Negative counts and limits are floored at zero.
        mindState.StretchPassCount = Math.Max(0, mindState.StretchPassCount);
        mindState.MaxStretchPasses = Math.Max(0, mindState.MaxStretchPasses);
        if (isResearchMission)
        {
            mindState.MaxStretchPasses = Math.Max(
                mindState.MaxStretchPasses,
                ResearchMissionHeuristics.GetMinimumStretchPasses(isBusinessMission));
        }
        // Per-list caps: blockers 6, open loops 8, facts 8, next actions 4, failure patterns 6.
        // Distinct keeps the first occurrence, so entries placed at the front by earlier merges
        // survive the cut.
        mindState.Blockers = mindState.Blockers.Where(item => !string.IsNullOrWhiteSpace(item)).Distinct(StringComparer.OrdinalIgnoreCase).Take(6).ToList();
        mindState.OpenLoops = mindState.OpenLoops.Where(item => !string.IsNullOrWhiteSpace(item)).Distinct(StringComparer.OrdinalIgnoreCase).Take(8).ToList();
        mindState.LearnedFacts = mindState.LearnedFacts.Where(item => !string.IsNullOrWhiteSpace(item)).Distinct(StringComparer.OrdinalIgnoreCase).Take(8).ToList();
        mindState.NextActions = mindState.NextActions.Where(item => !string.IsNullOrWhiteSpace(item)).Distinct(StringComparer.OrdinalIgnoreCase).Take(4).ToList();
        mindState.FailurePatterns = mindState.FailurePatterns.Where(item => !string.IsNullOrWhiteSpace(item)).Distinct(StringComparer.OrdinalIgnoreCase).Take(6).ToList();
        // Empty Guids are removed and duplicates collapsed; this list has no cap.
        mindState.ArtifactNodeIds = mindState.ArtifactNodeIds.Where(id => id != Guid.Empty).Distinct().ToList();
    }

    /// <summary>
    /// Records a queued instruction as the current intent and focus. The state is first normalized
    /// against its own mission and intent, with no pending items or result, and then overwritten
    /// with the instruction cut to 220 chars.
    /// </summary>
    public void UpdateMindForQueuedGoal(AgentMindState? mindState, string? instruction)
    {
        if (mindState == null)
        {
            return;
        }

        EnsureMindStateConsistency(mindState, mindState.Mission, mindState.CurrentIntent, [], null);

        var normalized = NormalizeSingleLine(instruction, 220);
        // Seeds Mission only when normalization still left it blank, so an existing mission is
        // never replaced by a queued instruction.
        if (string.IsNullOrWhiteSpace(mindState.Mission))
        {
            mindState.Mission = normalized;
        }

        mindState.CurrentIntent = normalized;
        mindState.CurrentFocus = normalized;
        // The new goal goes to the front of intentions, and older ones fill in after it up to 8.
        mindState.ActiveIntentions = MergeDistinctFront(mindState.ActiveIntentions, [normalized], 8);
        mindState.WorkingMemory = MergeDistinctFront(mindState.WorkingMemory, [$"Queued goal: {normalized}"], 8);
        // Removes the queued text from next actions, so the same instruction is not listed both as
        // the intent and as a candidate, then caps the list at 4.
        mindState.NextActions = mindState.NextActions.Where(item => !string.Equals(item, normalized, StringComparison.OrdinalIgnoreCase)).Take(4).ToList();
    }

    /// <summary>
    /// The goal is passed to the consistency pass as activeGoal, so CurrentIntent is set from the
    /// raw goal first and then overwritten with its 220-char normalized form.
    /// </summary>
    public void UpdateMindForActiveGoal(AgentMindState? mindState, string? goal)
    {
        if (mindState == null)
        {
            return;
        }

        EnsureMindStateConsistency(mindState, mindState.Mission, goal, [], null);
        var active = NormalizeSingleLine(goal, 220);
        mindState.CurrentIntent = active;
        mindState.CurrentFocus = active;
        mindState.ActiveIntentions = MergeDistinctFront(mindState.ActiveIntentions, [active], 8);
        mindState.WorkingMemory = MergeDistinctFront(mindState.WorkingMemory, [$"Active goal: {active}"], 8);
    }

    /// <summary>
    /// Stores the chosen candidate's rationale and tool loop; a null state or candidate is a no-op.
    /// Blank values become null on the state, and non-blank ones are also prepended to working
    /// memory under a limit of 12.
    /// </summary>
    public void RememberGoalSelection(AgentMindState? mindState, CandidateAction? candidate)
    {
        if (mindState == null || candidate == null)
        {
            return;
        }

        // Strips a trailing tool-loop clause from the rationale first, so the tool loop is not
        // stored twice.
        var rationale = NormalizeSingleLine(RemovePreferredToolLoopSuffix(candidate.Rationale, candidate.PreferredToolLoop), 220);
        var preferredToolLoop = NormalizeSingleLine(candidate.PreferredToolLoop, 220);

        mindState.CurrentDecisionRationale = string.IsNullOrWhiteSpace(rationale) ? null : rationale;
        mindState.PreferredToolLoop = string.IsNullOrWhiteSpace(preferredToolLoop) ? null : preferredToolLoop;

        var memoryEntries = new List<string>();
        if (!string.IsNullOrWhiteSpace(rationale))
        {
            memoryEntries.Add($"Decision: {rationale}");
        }

        if (!string.IsNullOrWhiteSpace(preferredToolLoop))
        {
            memoryEntries.Add($"Tool loop: {preferredToolLoop}");
        }

        if (memoryEntries.Count > 0)
        {
            // "Decision:" comes before "Tool loop:", and both go ahead of older memory entries.
            mindState.WorkingMemory = MergeDistinctFront(mindState.WorkingMemory, memoryEntries, 12);
        }
    }

    /// <summary>
    /// Builds a one-line timeline message. The order of preference is rationale with tool loop,
    /// rationale alone, tool loop alone, and finally the selected goal. Returns null when all of
    /// them are blank; the rationale and goal are cut to 116 chars.
    /// </summary>
    public string? BuildGoalSelectionTimelineMessage(AgentMindState? mind, string? selectedGoal)
    {
        var rationale = NormalizeSingleLine(mind?.CurrentDecisionRationale, 116);
        var toolLoop = SummarizeToolLoopForTimeline(mind?.PreferredToolLoop);
        if (!string.IsNullOrWhiteSpace(rationale) && !string.IsNullOrWhiteSpace(toolLoop))
        {
            return $"선택 근거 · {rationale} · 도구 {toolLoop}";
        }

        if (!string.IsNullOrWhiteSpace(rationale))
        {
            return $"선택 근거 · {rationale}";
        }

        if (!string.IsNullOrWhiteSpace(toolLoop))
        {
            return $"도구 루프 · {toolLoop}";
        }

        var goal = NormalizeSingleLine(selectedGoal, 116);
        return string.IsNullOrWhiteSpace(goal) ? null : $"선택 목표 · {goal}";
    }

    /// <summary>
    /// Runs a reflection and folds its result into the state. A null state throws, and a null input
    /// becomes an all-default input. The order is: normalize, reflect, replace the state's lists
    /// with the reflection's lists, record a failure pattern, then normalize again so the
    /// reflection's output also gets the caps and floors.
    /// </summary>
    public AgentMindLoopReflectionOutcome ApplyReflectionAndReplan(
        AgentMindState mindState,
        AgentMindLoopReflectionInput input,
        CompletionJudge? completionJudge = null)
    {
        if (mindState == null)
        {
            throw new ArgumentNullException(nameof(mindState));
        }

        input ??= new AgentMindLoopReflectionInput();
        EnsureMindStateConsistency(mindState, input.Goal, input.ActiveGoal, input.PendingGoalInstructions, input.LastResult);

        // The mission handed to the reflection falls back to input.Goal when the state's mission
        // is blank.
        var reflection = ReflectAndReplanService.Reflect(mindState, new AgentReflectionContext
        {
            Mission = FirstNonEmpty(mindState.Mission, input.Goal),
            ActiveGoal = input.ActiveGoal,
            LastResult = input.LastResult,
            FailureMessage = input.FailureMessage,
            Succeeded = input.Succeeded,
            Budget = input.Budget ?? new AgentFleetBudgetSnapshot(),
            PendingGoalCount = input.PendingGoalCount,
            ArtifactCount = input.ArtifactCount,
            HistoricalEvaluationScore = input.HistoricalEvaluationScore,
            CanvasNotes = input.CanvasNotes ?? []
        }, completionJudge);

        // The counter and timestamp advance on every call, whether the run succeeded or failed.
        mindState.ReflectionCount++;
        mindState.LastReflectionAtUtc = DateTime.UtcNow;
        mindState.LastReflectionSummary = reflection.Summary;
        mindState.Mission = FirstNonEmpty(mindState.Mission, input.Goal);
        // A non-blank input active goal wins; otherwise the existing intent is kept (trimmed).
        mindState.CurrentIntent = FirstNonEmpty(input.ActiveGoal, mindState.CurrentIntent ?? string.Empty);
        mindState.CurrentFocus = FirstNonEmpty(input.ActiveGoal, mindState.CurrentFocus ?? string.Empty, mindState.Mission);
        mindState.MissionProgress = reflection.MissionProgress;
        mindState.SurvivalScore = reflection.SurvivalScore;
        mindState.ProfitScore = reflection.ProfitScore;
        // These assignments replace the lists wholesale, so anything the reflection did not return
        // is dropped from the state.
        mindState.LearnedFacts = reflection.Facts;
        mindState.Blockers = reflection.Blockers;
        mindState.OpenLoops = reflection.OpenLoops;
        mindState.NextActions = reflection.NextActions;
        mindState.WorkingMemory = reflection.WorkingMemory;
        // A failure message is recorded only on failure with a non-blank message; it is placed
        // newest first and the list is capped at 6.
        if (!input.Succeeded && !string.IsNullOrWhiteSpace(input.FailureMessage))
        {
            mindState.FailurePatterns = MergeDistinctFront(mindState.FailurePatterns, [NormalizeSingleLine(input.FailureMessage, 180)], 6);
        }

        // The second pass re-caps the reflection's lists, rebuilds intentions from the new next
        // actions, and puts the new "Reflection:" summary into working memory.
        EnsureMindStateConsistency(mindState, input.Goal, input.ActiveGoal, input.PendingGoalInstructions, input.LastResult);

        // On success the note is an artifact holding up to 4000 chars of the last result; on
        // failure it is a blocker holding up to 2000 chars of the failure message. The suggested
        // instruction is the reflection's first next action, or null when it returned none.
        return new AgentMindLoopReflectionOutcome
        {
            Reflection = reflection,
            ArtifactNoteKind = input.Succeeded ? "artifact" : "blocker",
            ArtifactNoteTitle = input.Succeeded ? "실행 결과" : "실행 blocker",
            ArtifactNoteContent = input.Succeeded
                ? NormalizeMultiLine(input.LastResult, 4000)
                : NormalizeMultiLine(input.FailureMessage, 2000),
            SuggestedNextInstruction = reflection.NextActions.FirstOrDefault()
        };
    }

    /// <summary>
    /// Renders the state as plain-text prompt lines without modifying it; a null input or state is
    /// replaced by an empty default. Sections with no non-blank items are left out entirely.
    /// </summary>
    public string BuildMindPacket(AgentMindLoopPacketInput? input)
    {
        input ??= new AgentMindLoopPacketInput();
        var state = input.MindState ?? new AgentMindState();
        // The scores use the "0.00" format, so 0.456 prints as 0.46, with the decimal separator
        // taken from the current culture.
        var lines = new List<string>
        {
            "Cognitive State:",
            $"- Mission: {FirstNonEmpty(state.Mission, input.Goal)}",
            $"- Current intent: {FirstNonEmpty(state.CurrentIntent ?? string.Empty, input.ActiveGoal, input.Goal)}",
            $"- Current focus: {FirstNonEmpty(state.CurrentFocus ?? string.Empty, state.CurrentIntent ?? string.Empty, state.Mission)}",
            $"- Mission progress: {state.MissionProgress:0.00}",
            $"- Survival score: {state.SurvivalScore:0.00}",
            $"- Profit score: {state.ProfitScore:0.00}",
            "- Treat survival as a hard constraint, user mission as direct work, and profit/efficiency as a tie-breaker.",
            "- Think internally, but only write meaningful artifacts, evidence, blockers, decisions, and next actions to PlanMaster notes."
        };

        if (!string.IsNullOrWhiteSpace(state.CurrentDecisionRationale))
        {
            lines.Add($"- Current decision: {state.CurrentDecisionRationale}");
        }

        if (!string.IsNullOrWhiteSpace(state.PreferredToolLoop))
        {
            lines.Add($"- Preferred tool loop: {state.PreferredToolLoop}");
        }

        // Section limits differ from the storage caps: working memory 6, open loops 5, blockers 4,
        // facts 5, next actions 3, canvas notes 4.
        AppendBulletSection(lines, "Working memory", state.WorkingMemory, 6);
        AppendBulletSection(lines, "Open loops", state.OpenLoops, 5);
        AppendBulletSection(lines, "Blockers", state.Blockers, 4);
        AppendBulletSection(lines, "Learned facts", state.LearnedFacts, 5);
        AppendBulletSection(lines, "Candidate next actions", state.NextActions, 3);
        // Each canvas note shows its kind and its title, or the first 90 chars of its content when
        // the title is blank.
        AppendBulletSection(lines, "External canvas memory", (input.CanvasNotes ?? Enumerable.Empty<AgentCanvasMemoryNote>())
            .Select(note => $"[{note.Kind}] {FirstNonEmpty(note.Title, NormalizeSingleLine(note.Content, 90))}"), 4);

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Projects the state through BuildWorkspaceNodeMemoryState and serializes it as indented JSON.
    /// A null state yields the projection of an empty state.
    /// </summary>
    public string SerializeWorkspaceNodeMemory(AgentMindState? mindState)
    {
        return JsonSerializer.Serialize(BuildWorkspaceNodeMemoryState(mindState), new JsonSerializerOptions
        {
            WriteIndented = true
        });
    }

    /// <summary>
    /// Returns null for blank input, for a JSON null literal and for any deserialization exception.
    /// Callers therefore cannot tell malformed JSON apart from absent memory.
    /// </summary>
    public NodeMemoryState? DeserializeWorkspaceNodeMemory(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<NodeMemoryState>(raw);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Merges persisted workspace memory into the live state, with workspace entries placed ahead
    /// of existing ones. Mission is overwritten whenever the workspace has one (trimmed, not
    /// truncated). The intent is cut to 220 chars, and focus is filled only when blank.
    /// </summary>
    public void MergeWorkspaceNodeMemory(AgentMindState mindState, NodeMemoryState? workspaceMemory)
    {
        if (mindState == null || workspaceMemory == null)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(workspaceMemory.Mission))
        {
            mindState.Mission = workspaceMemory.Mission.Trim();
        }

        if (!string.IsNullOrWhiteSpace(workspaceMemory.CurrentIntent))
        {
            var normalizedIntent = NormalizeSingleLine(workspaceMemory.CurrentIntent, 220);
            mindState.CurrentIntent = normalizedIntent;
            if (string.IsNullOrWhiteSpace(mindState.CurrentFocus))
            {
                mindState.CurrentFocus = normalizedIntent;
            }
        }

        mindState.LearnedFacts = MergeDistinctFront(mindState.LearnedFacts, workspaceMemory.Facts, 8);
        mindState.OpenLoops = MergeDistinctFront(mindState.OpenLoops, workspaceMemory.OpenLoops, 8);
        mindState.Blockers = MergeDistinctFront(mindState.Blockers, workspaceMemory.Blockers, 6);
        mindState.FailurePatterns = MergeDistinctFront(mindState.FailurePatterns, workspaceMemory.FailurePatterns, 6);
        // Workspace decisions land in Constraints. BuildWorkspaceNodeMemoryState reads Constraints
        // back into Decisions, which completes the round trip.
        mindState.Constraints = MergeDistinctFront(mindState.Constraints, workspaceMemory.Decisions, 8);

        // Order of the incoming entries: workspace working memory, then touched files, decisions
        // and artifact refs re-encoded as prefixed strings. Together they go ahead of existing
        // memory under a cap of 16.
        mindState.WorkingMemory = MergeDistinctFront(
            mindState.WorkingMemory,
            workspaceMemory.WorkingMemory
                .Concat(workspaceMemory.TouchedFiles.Select(item => $"Touched file: {NormalizeSingleLine(item, 180)}"))
                .Concat(workspaceMemory.Decisions.Select(item => $"Decision: {NormalizeSingleLine(item, 180)}"))
                .Concat(workspaceMemory.ArtifactRefs.Select(item => $"Artifact ref: {NormalizeSingleLine(item, 180)}")),
            16);

        var mergedArtifactIds = new List<Guid>(mindState.ArtifactNodeIds);
        foreach (var artifactRef in workspaceMemory.ArtifactRefs)
        {
            if (string.IsNullOrWhiteSpace(artifactRef))
            {
                continue;
            }

            var normalizedRef = artifactRef.Trim();
            // Refs may carry the "plan-note:" prefix that BuildWorkspaceNodeMemoryState writes, so
            // it is stripped before parsing. A ref that is not a Guid, such as a file path, fails
            // TryParse and remains only as working-memory text.
            var idText = normalizedRef.StartsWith("plan-note:", StringComparison.OrdinalIgnoreCase)
                ? normalizedRef["plan-note:".Length..]
                : normalizedRef;

            if (Guid.TryParse(idText, out var artifactId) && artifactId != Guid.Empty)
            {
                mergedArtifactIds.Add(artifactId);
            }
        }

        // Existing IDs come first, then parsed ones, with duplicates collapsed.
        mindState.ArtifactNodeIds = mergedArtifactIds.Where(id => id != Guid.Empty).Distinct().ToList();
    }

    /// <summary>
    /// Projects the state into its persisted form. Each list is trimmed of blanks, normalized to
    /// 220 chars, deduplicated case-insensitively and capped at 24. Touched files and artifact refs
    /// are recovered from prefixed working-memory entries.
    /// </summary>
    private static NodeMemoryState BuildWorkspaceNodeMemoryState(AgentMindState? mindState)
    {
        mindState ??= new AgentMindState();

        // "Touched file: src/a.cs" yields "src/a.cs"; the prefix match ignores case.
        var touchedFiles = mindState.WorkingMemory
            .Where(item => item.StartsWith("Touched file:", StringComparison.OrdinalIgnoreCase))
            .Select(item => NormalizeSingleLine(item["Touched file:".Length..].Trim(), 220))
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(24)
            .ToList();

        // IDs are written as "plan-note:" plus the hyphenated D format, followed by text artifact
        // refs from memory. Case-insensitive dedup keeps a ref once when it appears in both
        // places.
        var artifactRefs = mindState.ArtifactNodeIds
            .Where(id => id != Guid.Empty)
            .Select(id => $"plan-note:{id:D}")
            .Concat(mindState.WorkingMemory
                .Where(item => item.StartsWith("Artifact ref:", StringComparison.OrdinalIgnoreCase))
                .Select(item => NormalizeSingleLine(item["Artifact ref:".Length..].Trim(), 220)))
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(24)
            .ToList();

        // Constraints come first, then "Decision:" memory entries, which include those written by
        // RememberGoalSelection and by MergeWorkspaceNodeMemory.
        var decisions = mindState.Constraints
            .Concat(mindState.WorkingMemory
                .Where(item => item.StartsWith("Decision:", StringComparison.OrdinalIgnoreCase))
                .Select(item => item["Decision:".Length..].Trim()))
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Select(item => NormalizeSingleLine(item, 220))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(24)
            .ToList();

        if (!string.IsNullOrWhiteSpace(mindState.LastReflectionSummary))
        {
            // The latest reflection summary goes at the front of decisions.
            decisions = MergeDistinctFront(decisions, [NormalizeSingleLine(mindState.LastReflectionSummary, 220)], 24);
        }

        // FirstNonEmpty trims the mission and maps blank to an empty string; the intent falls back
        // to focus. The timestamp uses the round-trip "O" format.
        return new NodeMemoryState
        {
            Mission = FirstNonEmpty(mindState.Mission),
            CurrentIntent = FirstNonEmpty(mindState.CurrentIntent ?? string.Empty, mindState.CurrentFocus ?? string.Empty),
            Facts = mindState.LearnedFacts
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Select(item => NormalizeSingleLine(item, 220))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(24)
                .ToList(),
            OpenLoops = mindState.OpenLoops
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Select(item => NormalizeSingleLine(item, 220))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(24)
                .ToList(),
            Blockers = mindState.Blockers
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Select(item => NormalizeSingleLine(item, 220))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(24)
                .ToList(),
            TouchedFiles = touchedFiles,
            ArtifactRefs = artifactRefs,
            FailurePatterns = mindState.FailurePatterns
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Select(item => NormalizeSingleLine(item, 220))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(24)
                .ToList(),
            Decisions = decisions,
            WorkingMemory = mindState.WorkingMemory
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Select(item => NormalizeSingleLine(item, 220))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(24)
                .ToList(),
            UpdatedAtUtc = DateTime.UtcNow.ToString("O")
        };
    }

    /// <summary>
    /// When a tool loop is known, drops the last " Prefer tool loop:" clause and everything after
    /// it. For example, "Fetch data. Prefer tool loop: A -&gt; B" becomes "Fetch data.". When the
    /// tool loop is blank, the rationale is returned whole.
    /// </summary>
    private static string RemovePreferredToolLoopSuffix(string? rationale, string? preferredToolLoop)
    {
        var normalizedRationale = (rationale ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedRationale))
        {
            return string.Empty;
        }

        if (string.IsNullOrWhiteSpace(preferredToolLoop))
        {
            return normalizedRationale;
        }

        var suffixIndex = normalizedRationale.LastIndexOf(" Prefer tool loop:", StringComparison.OrdinalIgnoreCase);
        return suffixIndex < 0
            ? normalizedRationale
            : normalizedRationale[..suffixIndex].Trim();
    }

    /// <summary>
    /// Splits on "-&gt;", shortens each step and removes duplicates. For example, "Web.Search -&gt;
    /// Web.FetchPage -&gt; Evidence.Save" gives "Search -&gt; Fetch -&gt; Evidence". If no step
    /// survives, the raw text cut to 68 chars is used instead.
    /// </summary>
    private static string SummarizeToolLoopForTimeline(string? preferredToolLoop)
    {
        if (string.IsNullOrWhiteSpace(preferredToolLoop))
        {
            return string.Empty;
        }

        var steps = preferredToolLoop
            .Split("->", StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(SimplifyToolLoopSegmentForTimeline)
            .Where(step => !string.IsNullOrWhiteSpace(step))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (steps.Count == 0)
        {
            return NormalizeSingleLine(preferredToolLoop, 68);
        }

        // At most four steps are shown, with " ..." added when there are more. Dedup also merges
        // different tools that share a label, so "Web.Search -> SearchInFiles" shows just
        // "Search".
        return steps.Count <= 4
            ? string.Join(" -> ", steps)
            : $"{string.Join(" -> ", steps.Take(4))} ...";
    }

    /// <summary>
    /// Maps a tool name to a short label by exact, case-sensitive match; unknown names are cut to
    /// 18 chars. A segment containing '/' is treated as alternatives: each part is simplified
    /// recursively and joined with '+', so "Web.Search/Web.FetchPage" becomes "Search+Fetch".
    /// </summary>
    private static string SimplifyToolLoopSegmentForTimeline(string segment)
    {
        var normalized = segment.Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        if (normalized.Contains('/', StringComparison.Ordinal))
        {
            var parts = normalized
                .Split('/', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Select(SimplifyToolLoopSegmentForTimeline)
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            return parts.Count switch
            {
                0 => string.Empty,
                1 => parts[0],
                _ => string.Join("+", parts)
            };
        }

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
            _ => NormalizeSingleLine(normalized, 18)
        };
    }

    /// <summary>
    /// Incoming items come first, then existing ones. Each is trimmed, blanks and case-insensitive
    /// duplicates are skipped (the first one wins), and adding stops at the limit. Example:
    /// existing ["a","b"], incoming ["B","c"], limit 3 gives ["B","c","a"].
    /// </summary>
    private static List<string> MergeDistinctFront(IEnumerable<string>? existing, IEnumerable<string>? incoming, int limit)
    {
        var merged = new List<string>();

        void AddRange(IEnumerable<string>? items)
        {
            if (items == null)
            {
                return;
            }

            foreach (var item in items)
            {
                if (string.IsNullOrWhiteSpace(item))
                {
                    continue;
                }

                var normalized = item.Trim();
                if (merged.Any(existingItem => string.Equals(existingItem, normalized, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                merged.Add(normalized);
                // The check runs only after an add, so with a limit of zero or less one item still
                // gets in; the final Take is what returns an empty list then.
                if (merged.Count >= limit)
                {
                    return;
                }
            }
        }

        AddRange(incoming);
        if (merged.Count < limit)
        {
            AddRange(existing);
        }

        return merged.Take(limit).ToList();
    }

    /// <summary>
    /// Returns the first non-blank value trimmed, or an empty string, never null. Null elements
    /// count as blank.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// CR and LF become spaces, but inner space runs are kept. An over-long value keeps maxLength-1
    /// chars plus a one-char ellipsis, so with max 5, "abcdefg" becomes "abcd…".
    /// </summary>
    private static string NormalizeSingleLine(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var collapsed = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return collapsed.Length <= maxLength
            ? collapsed
            : collapsed[..Math.Max(0, maxLength - 1)].TrimEnd() + "…";
    }

    /// <summary>
    /// Line endings become \n. Unlike NormalizeSingleLine, the text is cut to maxLength before
    /// "..." is added, so the result can reach maxLength+3 chars.
    /// </summary>
    private static string NormalizeMultiLine(string? text, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var normalized = text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Trim();
        return normalized.Length <= maxLength ? normalized : normalized[..maxLength].TrimEnd() + "...";
    }

    /// <summary>
    /// The limit counts only non-blank items, and the section header is written only when at least
    /// one item remains.
    /// </summary>
    private static void AppendBulletSection(List<string> lines, string title, IEnumerable<string> items, int limit)
    {
        var bulletItems = items.Where(item => !string.IsNullOrWhiteSpace(item)).Take(limit).ToList();
        if (bulletItems.Count == 0)
        {
            return;
        }

        lines.Add($"{title}:");
        lines.AddRange(bulletItems.Select(item => $"- {item}"));
    }
}
