/*
 * Turns a snapshot of an agent's run into one AgentExplorationPhaseState. The state names the
 * current phase, a reason, the open gap and three suggested tool moves. Build first normalises its
 * inputs with the private helpers: blank list items are dropped, the objective is picked, and text
 * is flattened and capped. It then walks a fixed chain of checks and returns at the first match,
 * so earlier checks mask later ones. Nothing is kept between calls.
 */
namespace ZalvoTo.Shared.System;

/// <summary>
/// The exploration phase an agent is in: a stable key, a display title, what the phase does,
/// why it was chosen, what is still missing and the next candidate moves.
/// </summary>
public sealed class AgentExplorationPhaseState
{
    /// <summary>
    /// Build only ever sets one of repair-build, stabilize, orient, gather-evidence, explore, build
    /// or verify here, so this value is a dependable switch key.
    /// </summary>
    public string Key { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;
    public string? Why { get; init; }
    public string? Gap { get; init; }
    /// <summary>
    /// Build always fills exactly three candidates, listed in suggested order.
    /// </summary>
    public List<string> Candidates { get; init; } = [];
}

/// <summary>
/// Picks the exploration phase from the agent's latest step. Failures come first (compile, then
/// runtime), then orientation before any tool ran, then evidence gathering for research that has
/// not met its evidence quota, then explore / build / verify by progress.
/// </summary>
public static class AgentExplorationPhaseGuide
{
    /// <summary>
    /// The result depends only on the arguments, and every return path yields a fully populated
    /// state. Null sequences and null strings are treated as empty.
    /// </summary>
    public static AgentExplorationPhaseState Build(
        string? goal,
        string? mission,
        string? thought,
        IEnumerable<string>? logicalSections,
        IEnumerable<string>? runtimeErrors,
        IEnumerable<string>? compileErrors,
        double progressRatio,
        bool isResearchContext,
        int successfulEvidenceSteps,
        int requiredEvidenceSteps,
        string? toolName,
        bool hasExecutedTool)
    {
        // Mission wins over goal when both are set. With both blank the objective is an empty
        // string, so the orient and explore summaries end right after the colon.
        var objective = Shorten(FirstNonEmpty(mission, goal), 120);
        var compile = Clean(compileErrors);
        var runtime = Clean(runtimeErrors);
        var sections = Clean(logicalSections);
        // NaN becomes 0 and every value is clamped to 0..1, so 1.4 reads as 1 (verify) and -0.2
        // reads as 0 (explore); infinities clamp the same way.
        var progress = Math.Clamp(double.IsNaN(progressRatio) ? 0d : progressRatio, 0d, 1d);
        var lastTool = string.IsNullOrWhiteSpace(toolName) ? null : toolName.Trim();

        // Compile errors beat every other case, even a run that never executed a tool. Summary
        // carries the total count, but only the first cleaned error appears in Gap, capped at 180
        // characters.
        if (compile.Count > 0)
        {
            return new AgentExplorationPhaseState
            {
                Key = "repair-build",
                Title = "빌드 오류 복구",
                Summary = $"컴파일 오류 {compile.Count}건을 먼저 해소합니다.",
                Why = "빌드가 깨진 상태에서는 다른 진척을 검증할 수 없습니다.",
                Gap = Shorten(compile[0], 180),
                Candidates = ["GetDiagnostics로 오류 위치를 확인", "ReadFileRange로 해당 구간을 읽고 ApplyPatch로 수정", "RunBuild로 다시 확인"]
            };
        }

        // Runtime errors are considered only once the build is clean. A non-blank last tool name
        // is appended to the summary in parentheses.
        if (runtime.Count > 0)
        {
            return new AgentExplorationPhaseState
            {
                Key = "stabilize",
                Title = "오류 안정화",
                Summary = $"직전 단계의 오류를 해소합니다{(lastTool == null ? "" : $" ({lastTool})")}.",
                Why = "같은 실패를 반복하지 않도록 원인을 먼저 좁힙니다.",
                Gap = Shorten(runtime[0], 180),
                Candidates = ["오류 메시지의 원인을 SearchInFiles로 추적", "인자나 경로를 고쳐 같은 도구를 다시 실행", "막히면 NodeMemory.Upsert로 blocker를 기록"]
            };
        }

        // With no tool run yet the phase is orient, whatever the progress or research settings.
        // The agent's thought becomes Why when it is non-blank after flattening; otherwise a fixed
        // fallback text is used.
        if (!hasExecutedTool)
        {
            return new AgentExplorationPhaseState
            {
                Key = "orient",
                Title = "목표 파악",
                Summary = $"목표를 이해하고 첫 관찰을 준비합니다: {objective}",
                Why = Shorten(thought, 180) is { Length: > 0 } reason ? reason : "아직 실행한 도구가 없습니다.",
                Gap = "작업 공간과 현재 상태에 대한 관찰이 없습니다.",
                Candidates = ["NodeMemory.Recall로 이전 기억을 확인", "ListDirectory나 SearchInFiles로 작업 공간을 훑기", "목표를 작은 단계로 나누기"]
            };
        }

        // A negative requirement counts as 0, so the quota can only trigger with a positive
        // requirement. Example: 1 of 3 gives missing = 2, while Summary still prints the raw
        // required value.
        if (isResearchContext && successfulEvidenceSteps < Math.Max(0, requiredEvidenceSteps))
        {
            var missing = Math.Max(0, requiredEvidenceSteps) - successfulEvidenceSteps;
            return new AgentExplorationPhaseState
            {
                Key = "gather-evidence",
                Title = "근거 수집",
                Summary = $"근거 {successfulEvidenceSteps}/{requiredEvidenceSteps}건을 확보했습니다.",
                Why = "리서치 결론은 충분한 외부 근거가 모인 뒤에만 정리합니다.",
                Gap = $"근거 {missing}건이 더 필요합니다.",
                Candidates = ["Web.Search로 새 출처 찾기", "Web.FetchPage와 Extract.Structured로 내용 정리", "Evidence.Save로 근거 보존"]
            };
        }

        // Progress bands are: below 0.34 explore, 0.34 up to just below 0.75 build, and 0.75 or
        // more verify; for example, 0.5 lands in build. Gap lists only the first three cleaned
        // sections.
        if (progress < 0.34d)
        {
            return new AgentExplorationPhaseState
            {
                Key = "explore",
                Title = "탐색",
                Summary = $"필요한 정보와 관련 위치를 찾습니다: {objective}",
                Why = "진척이 초기 단계라 관찰을 넓히는 것이 가장 이득입니다.",
                Gap = sections.Count > 0 ? "아직 다루지 않은 부분: " + string.Join(", ", sections.Take(3)) : "무엇을 바꿔야 하는지 아직 좁혀지지 않았습니다.",
                Candidates = ["SearchInFiles로 관련 코드 찾기", "ReadFileRange로 핵심 구간 읽기", "NodeMemory.Upsert로 발견한 사실 기록"]
            };
        }

        // The P0 format prints the clamped ratio as a whole percentage in the current culture, so
        // 0.5 shows as 50 percent.
        if (progress < 0.75d)
        {
            return new AgentExplorationPhaseState
            {
                Key = "build",
                Title = "구현",
                Summary = $"찾은 내용을 바탕으로 결과물을 만듭니다 (진척 {progress:P0}).",
                Why = "관찰이 충분해 이제 변경을 적용할 차례입니다.",
                Gap = sections.Count > 0 ? "남은 부분: " + string.Join(", ", sections.Take(3)) : "결과물이 아직 완성되지 않았습니다.",
                Candidates = ["ApplyPatch로 변경 적용", "RunBuild로 빌드 확인", "RecordArtifact로 중간 결과 기록"]
            };
        }

        return new AgentExplorationPhaseState
        {
            Key = "verify",
            Title = "검증과 마무리",
            Summary = $"결과를 검증하고 정리합니다 (진척 {progress:P0}).",
            Why = "대부분의 단계를 마쳐 품질 확인과 전달이 남았습니다.",
            Gap = "검증 결과와 최종 요약이 남았습니다.",
            Candidates = ["RunTests나 GetDiagnostics로 검증", "RecordArtifact로 결과 정리", "FinalAnswer로 요약 전달"]
        };
    }

    /// <summary>
    /// Null input yields an empty list. Blank items are dropped and the rest are trimmed, keeping
    /// their original order.
    /// </summary>
    private static List<string> Clean(IEnumerable<string>? values)
        => (values ?? []).Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()).ToList();

    private static string FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;

    /// <summary>
    /// CR and LF become spaces and the text is trimmed. Text longer than maxLength is cut to
    /// maxLength-1 characters, end-trimmed and given one ellipsis, so for a positive maxLength the
    /// result never exceeds it. Example: a 200-character error with 180 keeps its first 179
    /// characters plus the ellipsis.
    /// </summary>
    private static string Shorten(string? value, int maxLength)
    {
        var single = (value ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
        return single.Length <= maxLength ? single : single[..Math.Max(0, maxLength - 1)].TrimEnd() + "…";
    }
}
