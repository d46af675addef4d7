/*
 * Turns a free-text goal into three fixed code notes for implementation, connections and
 * verification. Each note carries the file paths and labels from the given references or, when
 * none are passed, from the code master's current context. The notes are added in one batch
 * through the note service, then each is patched to Proposed, and the first created note is
 * selected on the code master. All work runs synchronously, and the returned task is already
 * complete.
 */
namespace ZalvoTo.Shared.Services.CodeNotes;

public sealed class CodeNotePlannerService
{
    private readonly CodeMasterStateService _codeMaster;
    private readonly CodeNoteService _codeNotes;

    public CodeNotePlannerService(
        CodeMasterStateService codeMaster,
        CodeNoteService codeNotes)
    {
        _codeMaster = codeMaster;
        _codeNotes = codeNotes;
    }

    public Task<IReadOnlyList<Guid>> PlanToCanvasAsync(
        string goal,
        IReadOnlyList<CodeContextRef>? contextRefs = null,
        CancellationToken ct = default)
    {
        // Cancellation is checked only here; once past this point, every note is created and
        // patched without further checks.
        ct.ThrowIfCancellationRequested();

        // A null goal counts as empty, so a blank or whitespace-only goal returns an empty list
        // and creates no notes.
        var trimmedGoal = (goal ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmedGoal))
        {
            return Task.FromResult<IReadOnlyList<Guid>>(Array.Empty<Guid>());
        }

        // Only null falls back to the current context, so an explicit empty list gives notes with
        // no files or symbols.
        IReadOnlyList<CodeContextRef> references = contextRefs ?? _codeMaster.GetCurrentCodeContextRefs();
        // Deduplication ignores case and keeps the first spelling in order, so "A.cs" followed by
        // "a.cs" yields just "A.cs".
        var filePaths = references
            .Select(reference => reference.FilePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var symbols = references
            .Select(reference => reference.Label)
            .Where(label => !string.IsNullOrWhiteSpace(label))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // When this is Test, the second note is switched to Feature while the first and third
        // notes stay Test.
        var kind = InferKind(trimmedGoal);

        // 결정론적 3노드 스캐폴드.
        var drafts = new List<CodeNoteDraft>
        {
            new(
                Title: BuildShortTitle(trimmedGoal) + " · 구현 블록",
                Body: $"이 노트는 \"{trimmedGoal}\" 구현의 핵심 블록을 정의합니다.",
                Kind: kind,
                Why: "요구를 바로 코드로 밀어 넣지 않고, 구현 단위를 먼저 분리해 구조 검토와 수정 여지를 남깁니다.",
                RelatedFiles: filePaths,
                RelatedNamespaces: Array.Empty<string>(),
                RelatedSymbols: symbols,
                AcceptanceCriteria:
                [
                    "변경 대상 책임이 한 블록으로 설명된다.",
                    "구현 후 어떤 파일이 바뀌는지 추적 가능하다.",
                ]),
            new(
                Title: BuildShortTitle(trimmedGoal) + " · 연결/계약",
                Body: $"이 노트는 \"{trimmedGoal}\" 과정에서 유지해야 할 연결 지점과 계약을 정리합니다.",
                Kind: kind == CodeNoteKind.Test ? CodeNoteKind.Feature : kind,
                Why: "파일, 심볼, 호출 경계가 자연어 의도와 어긋나지 않도록 연결 지점을 먼저 고정합니다.",
                RelatedFiles: filePaths,
                RelatedNamespaces: Array.Empty<string>(),
                RelatedSymbols: symbols,
                AcceptanceCriteria:
                [
                    "관련 파일과 심볼이 최소 1개 이상 연결된다.",
                    "변경 후 영향 범위를 다시 설명할 수 있다.",
                ]),
            new(
                Title: BuildShortTitle(trimmedGoal) + " · 검증",
                Body: $"이 노트는 \"{trimmedGoal}\" 완료를 판단하는 검증 기준을 담습니다.",
                Kind: CodeNoteKind.Test,
                Why: "구현과 검증을 분리해 사후 diff 대신 사전 완료 조건 리뷰를 가능하게 합니다.",
                RelatedFiles: filePaths,
                RelatedNamespaces: Array.Empty<string>(),
                RelatedSymbols: symbols,
                AcceptanceCriteria:
                [
                    "완료 조건이 자연어로 명확히 적혀 있다.",
                    "필요한 테스트나 수동 확인 항목이 적혀 있다.",
                ]),
        };

        var createdIds = _codeNotes.AddCodeNotes(drafts);
        foreach (var id in createdIds)
        {
            // Sync state depends only on file paths, so references that carry labels but no paths
            // leave every note in Draft.
            _codeNotes.UpdateCodeNote(id, new CodeNotePatch(
                Status: CodeNoteStatus.Proposed,
                SyncState: filePaths.Count > 0 ? CodeNoteSyncState.Ready : CodeNoteSyncState.Draft),
                "Promote planned code note");
        }

        // The first planned note is selected, as a single new note is (CodeNoteService.AddCodeNote).
        if (createdIds.Count > 0)
        {
            _codeMaster.SelectNode(createdIds[0]);
        }

        return Task.FromResult(createdIds);
    }

    /// <summary>
    /// The checks run in order and the first match wins, so "fix failing test" becomes Bugfix.
    /// Matching is by substring, so "prefix" also counts as containing "fix".
    /// </summary>
    private static CodeNoteKind InferKind(string goal)
    {
        var lower = goal.ToLowerInvariant();
        if (lower.Contains("bug") || lower.Contains("fix") || lower.Contains("error")
            || lower.Contains("오류") || lower.Contains("버그") || lower.Contains("수정"))
        {
            return CodeNoteKind.Bugfix;
        }

        if (lower.Contains("refactor") || lower.Contains("cleanup") || lower.Contains("리팩터") || lower.Contains("정리"))
        {
            return CodeNoteKind.Refactor;
        }

        if (lower.Contains("test") || lower.Contains("검증") || lower.Contains("테스트"))
        {
            return CodeNoteKind.Test;
        }

        if (lower.Contains("resource") || lower.Contains("문서") || lower.Contains("리소스"))
        {
            return CodeNoteKind.Resource;
        }

        return CodeNoteKind.Feature;
    }

    private static string BuildShortTitle(string goal)
    {
        var trimmed = goal.Trim();
        // A 40-character goal keeps its first 28 characters, drops trailing spaces and gains "…",
        // so a title prefix is at most 29 characters.
        return trimmed.Length <= 28 ? trimmed : trimmed[..28].TrimEnd() + "…";
    }
}
