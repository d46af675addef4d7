/*
 * Builds progress report cards from either an agent step or a tranche reflection, each with a
 * title, a four-section text body, string metadata and a publish flag. Both public builders gather
 * facts, risks, next-exploration items and a rationale from their inputs, falling back through
 * several sources when one is empty. They then pass the results to BuildDigest, which adds
 * placeholder text for empty sections, formats bullets and records metadata. Text helpers split
 * observations into lines, strip bullet or number prefixes, flatten line breaks, truncate and drop
 * case-insensitive duplicates. The only shared state is a read-only list of tool names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ZalvoTo.Shared.System;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Report card returned by both builders; Content is four headed sections and Metadata always
/// carries scope, cardStyle and evidenceGain.
/// </summary>
public sealed class AgentProgressReportDigest
{
    /// <summary>
    /// Set by BuildDigest from the caller's publish decision; a step with no tool, facts or phase
    /// change comes back false.
    /// </summary>
    public bool ShouldPublish { get; set; }

    public string Title { get; set; } = "진행 리포트";

    public string Content { get; set; } = string.Empty;

    public Dictionary<string, string> Metadata { get; set; } = new();
}

/// <summary>
/// Input for a single step report; Phase together with PreviousPhaseKey decides whether the phase
/// changed.
/// </summary>
public sealed class AgentStepDigestInput
{
    public AgentMindState MindState { get; set; } = new();

    public IReadOnlyList<AgentCanvasMemoryNote> CanvasNotes { get; set; } = Array.Empty<AgentCanvasMemoryNote>();

    public AgentExplorationPhaseState? Phase { get; set; }

    public string? PreviousPhaseKey { get; set; }

    public AgentStep? Step { get; set; }
}

/// <summary>
/// Input for an end-of-tranche report; the flags on Reflection choose the title, phase key and
/// rationale.
/// </summary>
public sealed class AgentReflectionDigestInput
{
    public AgentMindState MindState { get; set; } = new();

    public IReadOnlyList<AgentCanvasMemoryNote> CanvasNotes { get; set; } = Array.Empty<AgentCanvasMemoryNote>();

    public string Goal { get; set; } = string.Empty;

    public string? ActiveGoal { get; set; }

    public bool Succeeded { get; set; }

    public AgentReflectionResult Reflection { get; set; } = new();
}

/// <summary>
/// Builds compact report cards from agent steps and reflections. Every list is capped at three
/// entries and every line is flattened and truncated, so cards stay a fixed size.
/// </summary>
public static class StepDigestService
{
    /// <summary>
    /// Matched after trimming and ignoring case; any name starting with "Browser." also counts as a
    /// milestone without being listed here.
    /// </summary>
    private static readonly string[] MilestoneTools =
    {
        "ApplyPatch",
        "RunBuild",
        "RunTests",
        "GetDiagnostics",
        "RecordArtifact",
        "Web.Search",
        "Web.FetchPage",
        "Extract.Structured",
        "Evidence.Save",
        "FinalAnswer"
    };

    /// <summary>
    /// A null input, mind state or step is replaced by an empty default, so a missing step still
    /// yields a report titled "step 1".
    /// </summary>
    public static AgentProgressReportDigest BuildStepProgressReport(AgentStepDigestInput? input)
    {
        input ??= new AgentStepDigestInput();

        var mind = input.MindState ?? new AgentMindState();
        var step = input.Step ?? new AgentStep();
        var phase = input.Phase;
        // A phase counts as changed only when it has a non-blank key that differs from the
        // previous key, ignoring case; a null previous key with a keyed phase counts as a change.
        var phaseChanged = phase is not null
            && !string.IsNullOrWhiteSpace(phase.Key)
            && !string.Equals(input.PreviousPhaseKey, phase.Key, StringComparison.OrdinalIgnoreCase);

        // Observation lines containing risk words are routed to risks, never to facts, so one line
        // cannot show up in both sections.
        var facts = ExtractFacts(step.Observation);
        if (facts.Count == 0 && !string.IsNullOrWhiteSpace(phase?.Summary))
        {
            // This fallback fact also raises evidence gain to at least 1 and forces publishing,
            // even when the step itself produced nothing.
            facts.Add(NormalizeSingleLine(phase.Summary, 180));
        }

        // Blockers come first, so when there are more than three candidates the observation risks
        // and phase gap are the ones dropped.
        var risks = MergeDistinct(
                mind.Blockers,
                ExtractRisks(step.Observation),
                string.IsNullOrWhiteSpace(phase?.Gap) ? Array.Empty<string>() : new[] { phase.Gap })
            .Take(3)
            .ToList();

        // Next items come from the mind's actions, then the phase candidates, then a fixed
        // sentence, so this list is never empty for step reports.
        var nextExploration = NormalizeList(mind.NextActions, 3);
        if (nextExploration.Count == 0)
        {
            nextExploration = NormalizeList(phase?.Candidates, 3);
        }
        if (nextExploration.Count == 0)
        {
            // Because this fallback always fires when both sources are empty, BuildDigest's
            // next-exploration placeholder is never used for step reports.
            nextExploration.Add("이번 결과를 다음 tranche 입력으로 정리합니다.");
        }

        // Search and browser tools count as at least one unit of evidence even when no fact line
        // survived filtering.
        var evidenceGain = ComputeStepEvidenceGain(step, facts);
        // Any one condition publishes the step; a step with no tool, no facts and no phase change
        // stays quiet.
        var shouldPublish = phaseChanged
            || evidenceGain > 0
            || facts.Count > 0
            || IsMilestoneTool(step.ToolName);

        // The final literal guarantees a non-empty rationale when the phase and mind state give
        // none.
        var why = FirstNonEmpty(
            phase?.Why,
            mind.CurrentDecisionRationale,
            phase?.Summary,
            "지금 단계에서 목표 대비 간극을 가장 많이 줄이는 다음 행동을 유지합니다.");

        // Prefers the phase title, otherwise the tool name cut to 48 characters, otherwise "step
        // N".
        var title = FirstNonEmpty(phase?.Title, BuildStepTitle(step), "진행");
        return BuildDigest(
            title: $"진행 리포트 · {title}",
            scope: "step",
            phaseKey: phase?.Key,
            phaseTitle: phase?.Title,
            evidenceGain: evidenceGain,
            toolName: step.ToolName,
            stepNumber: step.StepNumber,
            shouldPublish: shouldPublish,
            facts: facts,
            risks: risks,
            nextExploration: nextExploration,
            why: why);
    }

    /// <summary>
    /// A null input, mind state or reflection is replaced by an empty default, so an empty
    /// reflection counts as incomplete and continues the tranche.
    /// </summary>
    public static AgentProgressReportDigest BuildReflectionProgressReport(AgentReflectionDigestInput? input)
    {
        input ??= new AgentReflectionDigestInput();

        var mind = input.MindState ?? new AgentMindState();
        var reflection = input.Reflection ?? new AgentReflectionResult();
        // The tranche continues when a replan is requested, even if the reflection also reports
        // completion.
        var continueTranche = reflection.ShouldAutoReplan || !reflection.IsComplete;

        // Reflection facts are capped at three; the mind's last reflection summary becomes the
        // single fact only when no usable fact remains.
        var facts = NormalizeList(reflection.Facts, 3);
        if (facts.Count == 0 && !string.IsNullOrWhiteSpace(mind.LastReflectionSummary))
        {
            facts.Add(NormalizeSingleLine(mind.LastReflectionSummary, 180));
        }

        // Blockers are listed before open loops, so with more than three unique entries the open
        // loops are dropped first.
        var risks = MergeDistinct(
                reflection.Blockers,
                reflection.OpenLoops)
            .Take(3)
            .ToList();

        // A complete reflection with no next actions keeps this list empty, which can leave
        // nothing to publish.
        var nextExploration = NormalizeList(reflection.NextActions, 3);
        if (nextExploration.Count == 0 && !reflection.IsComplete)
        {
            nextExploration.Add("남은 frontier를 다시 랭킹해 다음 tranche를 준비합니다.");
        }

        var title = continueTranche
            ? "진행 리포트 · 다음 tranche"
            : "진행 리포트 · tranche 정리";

        // The checks run in priority order: stretch review wins over auto-replan, which wins over
        // completion.
        var why = reflection.ShouldStretchReview
            ? "현재 tranche는 목표를 거의 충족했고, 추가 개선 가치가 남아 있어 초과 달성 패스를 우선합니다."
            : reflection.ShouldAutoReplan
                ? "이번 run은 끝났지만 미션 frontier와 추가 탐구 가치가 남아 있어 다음 tranche를 이어갑니다."
                : reflection.IsComplete
                    ? "현재 tranche에서는 추가 기대가치보다 정리 가치가 높아, 산출물 구조화와 handoff를 우선합니다."
                    : FirstNonEmpty(
                        mind.CurrentDecisionRationale,
                        "위험과 비용을 통과한 후보 중에서, 근거와 재사용성을 가장 많이 늘리는 경로를 선택했습니다.");
        // Evidence gain here is just the fact count (0 to 3); publishing is decided before
        // BuildDigest adds placeholders, so placeholder text never triggers a publish on its own.
        return BuildDigest(
            title: title,
            scope: "tranche",
            phaseKey: continueTranche ? "tranche-continue" : "tranche-close",
            phaseTitle: continueTranche ? "다음 라운드 준비" : "라운드 정리",
            evidenceGain: facts.Count,
            toolName: null,
            stepNumber: null,
            shouldPublish: facts.Count > 0 || risks.Count > 0 || nextExploration.Count > 0,
            facts: facts,
            risks: risks,
            nextExploration: nextExploration,
            why: why);
    }

    /// <summary>
    /// Shared assembler for both report kinds; the inputs are already normalized and capped, but it
    /// caps and truncates again when formatting.
    /// </summary>
    private static AgentProgressReportDigest BuildDigest(
        string title,
        string scope,
        string? phaseKey,
        string? phaseTitle,
        int evidenceGain,
        string? toolName,
        int? stepNumber,
        bool shouldPublish,
        IReadOnlyList<string> facts,
        IReadOnlyList<string> risks,
        IReadOnlyList<string> nextExploration,
        string why)
    {
        // Empty sections get a fixed placeholder, so the content always has four headed blocks and
        // is never blank.
        var normalizedFacts = facts.Count > 0
            ? facts
            : new[] { "이번 단계에서는 새 사실보다 현재 상태 정리가 우선이었습니다." };
        var normalizedRisks = risks.Count > 0
            ? risks
            : new[] { "즉시 치명 blocker는 없지만, 추가 검증 전까지 결론을 닫지 않습니다." };
        var normalizedNextExploration = nextExploration.Count > 0
            ? nextExploration
            : new[] { "현재 결과를 다음 행동 입력으로 승격합니다." };

        // Each section is a header line, up to three "- " bullets and a blank separator; the
        // rationale is flattened and cut to 220 characters.
        var content = string.Join(Environment.NewLine, new[]
        {
            "이번에 확인한 것",
            BuildBulletBlock(normalizedFacts),
            string.Empty,
            "남은 위험",
            BuildBulletBlock(normalizedRisks),
            string.Empty,
            "다음 탐구",
            BuildBulletBlock(normalizedNextExploration),
            string.Empty,
            "왜 이 선택을 했는가",
            BuildBulletBlock(new[] { NormalizeSingleLine(why, 220) })
        });

        var metadata = new Dictionary<string, string>
        {
            ["scope"] = scope,
            ["cardStyle"] = "compact",
            ["evidenceGain"] = evidenceGain.ToString()
        };

        // Optional keys are added only when non-blank, so consumers must treat phaseKey,
        // phaseTitle, toolName and stepNumber as possibly absent.
        if (!string.IsNullOrWhiteSpace(phaseKey))
        {
            metadata["phaseKey"] = phaseKey;
        }

        if (!string.IsNullOrWhiteSpace(phaseTitle))
        {
            metadata["phaseTitle"] = phaseTitle;
        }

        if (!string.IsNullOrWhiteSpace(toolName))
        {
            // The tool name is stored trimmed, while phaseKey and phaseTitle are stored as given.
            metadata["toolName"] = toolName.Trim();
        }

        if (stepNumber.HasValue)
        {
            // Reflection reports pass null here, so stepNumber appears only on step reports.
            metadata["stepNumber"] = stepNumber.Value.ToString();
        }

        return new AgentProgressReportDigest
        {
            Title = title,
            Content = content,
            ShouldPublish = shouldPublish && !string.IsNullOrWhiteSpace(content),
            Metadata = metadata
        };
    }

    /// <summary>
    /// Risk lines are filtered out before the limit of three, so a risk line early in the
    /// observation does not use up a fact slot.
    /// </summary>
    private static List<string> ExtractFacts(string? observation)
    {
        return SplitMeaningfulLines(observation)
            .Where(line => !LooksLikeRisk(line))
            .Take(3)
            .Select(line => NormalizeSingleLine(line, 180))
            .ToList();
    }

    /// <summary>
    /// Uses the same line split and limit of three as ExtractFacts, keeping only lines that
    /// LooksLikeRisk accepts.
    /// </summary>
    private static List<string> ExtractRisks(string? observation)
    {
        return SplitMeaningfulLines(observation)
            .Where(LooksLikeRisk)
            .Take(3)
            .Select(line => NormalizeSingleLine(line, 180))
            .ToList();
    }

    /// <summary>
    /// Substring matching that ignores case, so "errors", "failed" and "warnings" all match; a fact
    /// line such as "0 errors" is classified as a risk.
    /// </summary>
    private static bool LooksLikeRisk(string line)
    {
        return line.Contains("fail", StringComparison.OrdinalIgnoreCase)
            || line.Contains("error", StringComparison.OrdinalIgnoreCase)
            || line.Contains("unable", StringComparison.OrdinalIgnoreCase)
            || line.Contains("blocked", StringComparison.OrdinalIgnoreCase)
            || line.Contains("warning", StringComparison.OrdinalIgnoreCase)
            || line.Contains("missing", StringComparison.OrdinalIgnoreCase)
            || line.Contains("위험", StringComparison.OrdinalIgnoreCase)
            || line.Contains("실패", StringComparison.OrdinalIgnoreCase)
            || line.Contains("막힘", StringComparison.OrdinalIgnoreCase)
            || line.Contains("오류", StringComparison.OrdinalIgnoreCase);
    }

    private static List<string> SplitMeaningfulLines(string? text)
    {
        // Normalizes CRLF to LF, trims each line and strips repeated leading markers. Digits are
        // stripped only when followed by "." or ")" and then whitespace or the line end. For
        // example, "- 1. Build ok" becomes "Build ok" (8 characters, kept), while "3.5 GB used"
        // keeps its number. Lines shorter than 8 characters after stripping are dropped.
        return (text ?? string.Empty)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => Regex.Replace(line.Trim(), @"^(?:[-*•.)\s]|\d+[.)](?=\s|$))+", string.Empty))
            .Where(line => line.Length >= 8)
            .ToList();
    }

    /// <summary>
    /// Tools outside the evidence-gathering set score exactly their fact count, so a RunBuild step
    /// with no facts scores 0.
    /// </summary>
    private static int ComputeStepEvidenceGain(AgentStep step, IReadOnlyList<string> facts)
    {
        var toolName = step?.ToolName?.Trim() ?? string.Empty;

        if (toolName.Equals("Web.Search", StringComparison.OrdinalIgnoreCase)
            || toolName.Equals("Web.FetchPage", StringComparison.OrdinalIgnoreCase)
            || toolName.Equals("Extract.Structured", StringComparison.OrdinalIgnoreCase)
            || toolName.Equals("Evidence.Save", StringComparison.OrdinalIgnoreCase)
            || toolName.StartsWith("Browser.", StringComparison.OrdinalIgnoreCase))
        {
            // For example, a Web.Search step with no fact lines scores 1, and one with three fact
            // lines scores 3.
            return Math.Max(1, facts.Count);
        }

        return facts.Count;
    }

    /// <summary>
    /// A null or blank name is never a milestone; otherwise the name is trimmed before the
    /// case-insensitive lookup.
    /// </summary>
    private static bool IsMilestoneTool(string? toolName)
    {
        var normalized = toolName?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return false;
        }

        return MilestoneTools.Any(tool => string.Equals(tool, normalized, StringComparison.OrdinalIgnoreCase))
            || normalized.StartsWith("Browser.", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Tool names are flattened and cut to 48 characters so a long name cannot bloat the card
    /// title.
    /// </summary>
    private static string BuildStepTitle(AgentStep step)
    {
        if (!string.IsNullOrWhiteSpace(step?.ToolName))
        {
            return NormalizeSingleLine(step.ToolName, 48);
        }

        // A missing step or a step number of zero or less is shown as "step 1".
        return $"step {Math.Max(1, step?.StepNumber ?? 1)}";
    }

    /// <summary>
    /// Blank items are skipped before the limit of three is applied, and an empty input gives an
    /// empty string under the header.
    /// </summary>
    private static string BuildBulletBlock(IEnumerable<string> items)
    {
        return string.Join(Environment.NewLine, items
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Take(3)
            .Select(item => $"- {NormalizeSingleLine(item, 220)}"));
    }

    /// <summary>
    /// Items are normalized before removing duplicates, so entries that differ only in case or
    /// surrounding whitespace merge, and the limit counts unique items; a null source gives an
    /// empty list.
    /// </summary>
    private static List<string> NormalizeList(IEnumerable<string>? items, int limit)
    {
        return items?
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Select(item => NormalizeSingleLine(item, 220))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(limit)
            .ToList() ?? new List<string>();
    }

    /// <summary>
    /// Null lists and blank items are skipped; order is kept and the first spelling of a
    /// case-insensitive duplicate wins. The result is lazy and unbounded until the caller applies
    /// Take.
    /// </summary>
    private static IEnumerable<string> MergeDistinct(params IEnumerable<string>?[] lists)
    {
        return lists
            .Where(list => list is not null)
            .SelectMany(list => list!)
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Select(item => NormalizeSingleLine(item, 220))
            .Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the first non-blank value trimmed, or an empty string when every value is null or
    /// blank.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Null becomes empty. CR and LF each become one space without collapsing runs, and the length
    /// check is done after trimming.
    /// </summary>
    private static string NormalizeSingleLine(string? value, int maxLength)
    {
        var normalized = (value ?? string.Empty)
            .Replace('\r', ' ')
            .Replace('\n', ' ')
            .Trim();

        if (normalized.Length <= maxLength)
        {
            return normalized;
        }

        // Cuts to maxLength-1 characters plus an ellipsis, so the result never exceeds maxLength;
        // with maxLength 5, "abcdefgh" becomes "abcd…".
        return normalized[..Math.Max(0, maxLength - 1)].TrimEnd() + "…";
    }
}
