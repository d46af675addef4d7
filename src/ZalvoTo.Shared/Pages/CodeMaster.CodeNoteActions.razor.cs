/*
 * Handles the CodeMaster page's actions for editing agent commands and for creating, planning,
 * approving, reviewing, syncing and implementing code notes. Most handlers follow one pattern:
 * return early while a busy flag is set, set the flag, call a service, write a Korean status
 * message, and re-read the editor from the current selection before clearing the flag in a finally
 * block. The fields isCodeNoteBusy and isAgentCommandBusy are the shared state that keeps actions
 * in the same area from overlapping. Project-graph context is turned into file, namespace and
 * symbol lists and merged case-insensitively. Fleet change events queue automatic syncs, a
 * debounced UI refresh and a delayed state save.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Services;
using ZalvoTo.Shared.Services.AgentCommands;
using ZalvoTo.Shared.Services.CodeNotes;

namespace ZalvoTo.Shared.Pages;

public partial class CodeMaster : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Saves the agent command editor's fields as one patch. The work is synchronous and returns a
    /// completed task. A blank title is stored as "Agent", and the three planned lists are split
    /// line by line with SplitCodeNoteLines.
    /// </summary>
    private Task SaveSelectedAgentCommandDetailsAsync()
    {
        // A second click while a save is still running is ignored. No message is written.
        if (isAgentCommandBusy)
            return Task.CompletedTask;

        if (!agentCommandEditorNodeId.HasValue)
        {
            agentCommandStatusMessage = "먼저 상세 편집할 Agent를 선택하세요.";
            return Task.CompletedTask;
        }

        // The flag is cleared in the finally block, so an exception from UpdateAgentCommand does
        // not leave the agent editor locked.
        isAgentCommandBusy = true;
        try
        {
            var changed = AgentCommandService.UpdateAgentCommand(
                agentCommandEditorNodeId.Value,
                new AgentCommandPatch(
                    Title: string.IsNullOrWhiteSpace(agentCommandEditorTitle) ? "Agent" : agentCommandEditorTitle.Trim(),
                    Objective: agentCommandEditorObjective,
                    Constraints: agentCommandEditorConstraints,
                    Mode: agentCommandEditorMode,
                    RequestedRole: agentCommandEditorRequestedRole,
                    PlannerSummary: agentCommandEditorPlannerSummary,
                    PlannedSkills: SplitCodeNoteLines(agentCommandEditorPlannedSkills),
                    PlannedTools: SplitCodeNoteLines(agentCommandEditorPlannedTools),
                    PlannedConcepts: SplitCodeNoteLines(agentCommandEditorPlannedConcepts)),
                "Save agent command details");

            agentCommandStatusMessage = changed
                ? "Agent 상세 정보를 저장했습니다."
                : "저장할 변경 사항이 없습니다.";
            // The editor is re-read after the update, so a forced sync picks up the stored values
            // and not the text that was typed.
            SyncAgentCommandEditorFromSelection(force: true);
        }
        finally
        {
            isAgentCommandBusy = false;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The forced sync throws away unsaved edits. The message is chosen after the sync because it
    /// reads agentCommandEditorNodeId, which the sync may have changed.
    /// </summary>
    private Task ReloadSelectedAgentCommandDetailsAsync()
    {
        SyncAgentCommandEditorFromSelection(force: true);
        agentCommandStatusMessage = agentCommandEditorNodeId.HasValue
            ? "Agent 상세 정보를 다시 불러왔습니다."
            : "선택된 Agent가 없습니다.";
        return Task.CompletedTask;
    }

    /// <summary>
    /// The node is selected first, so both editor syncs read the new selection. There is no busy
    /// check here.
    /// </summary>
    private Task SelectCanvasNode(Guid nodeId)
    {
        StateService.SelectNode(nodeId);
        SyncCodeNoteEditorFromSelection(force: true);
        SyncAgentCommandEditorFromSelection(force: true);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Creates a draft note. Its title is the trimmed goal input, or "New Code Note" when the input
    /// is blank. Related files and symbols come from the current code context, with
    /// case-insensitive duplicates dropped: "A.cs" and "a.cs" keep only the first one seen.
    /// </summary>
    private Task CreateCodeNoteAsync()
    {
        if (isCodeNoteBusy)
            return Task.CompletedTask;

        isCodeNoteBusy = true;
        try
        {
            var title = string.IsNullOrWhiteSpace(codeNoteGoalInput) ? "New Code Note" : codeNoteGoalInput.Trim();
            var contextRefs = StateService.GetCurrentCodeContextRefs();
            var relatedFiles = contextRefs.Select(reference => reference.FilePath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var relatedSymbols = contextRefs.Select(reference => reference.Label).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            CodeNoteService.AddCodeNote(new CodeNoteDraft(
                Title: title,
                Body: $"이 노트는 \"{title}\" 구현 블록을 설명합니다.",
                Kind: CodeNoteKind.Feature,
                Why: "코드 생성 전에 자연어 구조를 먼저 검토하기 위한 초안입니다.",
                RelatedFiles: relatedFiles,
                RelatedNamespaces: Array.Empty<string>(),
                RelatedSymbols: relatedSymbols,
                AcceptanceCriteria: new[] { "구현 대상과 완료 조건이 보인다." }));
            codeNoteStatusMessage = "Code Note를 생성했습니다.";
            SyncCodeNoteEditorFromSelection(force: true);
        }
        finally
        {
            isCodeNoteBusy = false;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// A null goal is treated as empty. A blank goal or an action already running makes this a
    /// silent no-op.
    /// </summary>
    private async Task PlanCodeNotesFromGoalAsync()
    {
        var goal = (codeNoteGoalInput ?? string.Empty).Trim();
        if (isCodeNoteBusy || string.IsNullOrWhiteSpace(goal))
            return;

        isCodeNoteBusy = true;
        try
        {
            // The planner is awaited while isCodeNoteBusy stays set, so every other guarded note
            // action is refused until planning finishes. The message reports how many node ids
            // came back.
            var nodeIds = await CodeNotePlannerService.PlanToCanvasAsync(goal);
            codeNoteStatusMessage = nodeIds.Count == 0
                ? "생성된 Code Note가 없습니다."
                : $"Code Note {nodeIds.Count}개를 제안으로 생성했습니다.";
            SyncCodeNoteEditorFromSelection(force: true);
        }
        finally
        {
            isCodeNoteBusy = false;
        }
    }

    /// <summary>
    /// Selection takes precedence. If any notes are selected, exactly those are sent whatever their
    /// status. Only when none are selected does it fall back to every note whose status is
    /// Approved.
    /// </summary>
    private async Task ImplementApprovedCodeNotesAsync()
    {
        if (isCodeNoteBusy)
            return;

        var selectedNoteIds = StateService.GetSelectedCodeNoteNodeIds();
        var selectedNotes = selectedNoteIds.Count > 0
            ? CodeNoteService.GetCodeNotes(selectedNoteIds)
            : CodeNoteService.GetCodeNotes()
                .Where(node => CodeNoteService.GetStatus(node) == CodeNoteStatus.Approved)
                .ToList();

        if (selectedNotes.Count == 0)
        {
            codeNoteStatusMessage = "선택되었거나 Approved 상태인 Code Note가 없습니다.";
            return;
        }

        isCodeNoteBusy = true;
        try
        {
            var contextRefs = StateService.GetCodeContextRefsForNodes(selectedNotes.Select(node => node.Id));
            // Non-blank prompts are joined with ", ". For example, prompts "Login", "" and "Cache"
            // give "Login, Cache".
            var projectionTitles = string.Join(", ", selectedNotes.Select(node => node.Prompt).Where(title => !string.IsNullOrWhiteSpace(title)));

            // One mission covers all the chosen notes. AutoAssign is false and the Programmer role
            // is requested.
            var missionId = await FleetService.SubmitMissionAsync(new MissionRequest(
                $"Implement the approved Code Notes and keep notes in sync. Focus notes: {projectionTitles}",
                contextRefs,
                RequestedRole: AgentRole.Programmer,
                AutoAssign: false,
                AssistWithOpenAi: true,
                Tags: new[] { "code-note-implement", "code-note-sync" }));

            // Each note is linked to the same mission id and moved to Implementing and Planned. If
            // SubmitMissionAsync throws, this loop never runs, no note changes, and the finally
            // block still clears the busy flag.
            foreach (var node in selectedNotes)
            {
                CodeNoteService.UpdateCodeNote(node.Id, new CodeNotePatch(
                    Status: CodeNoteStatus.Implementing,
                    SyncState: CodeNoteSyncState.Planned,
                    LinkedMissionId: missionId),
                    "Queue code note implementation");
            }

            // The "D" format writes the mission Guid as 32 hex digits in hyphenated groups.
            codeNoteStatusMessage = $"구현 미션을 제출했습니다. Mission: {missionId:D}";
        }
        finally
        {
            isCodeNoteBusy = false;
        }
    }

    /// <summary>
    /// Moves every selected note to Approved with sync state Planned. A note counts only when
    /// SetCodeNoteState returns true.
    /// </summary>
    private Task ApproveSelectedCodeNotesAsync()
    {
        if (isCodeNoteBusy)
            return Task.CompletedTask;

        var targetNodeIds = StateService.GetSelectedCodeNoteNodeIds();
        if (targetNodeIds.Count == 0)
        {
            codeNoteStatusMessage = "먼저 Approve할 Code Note를 선택하세요.";
            return Task.CompletedTask;
        }

        isCodeNoteBusy = true;
        try
        {
            // For example, with three notes selected, if one call returns false the message
            // reports 2.
            var changed = 0;
            foreach (var nodeId in targetNodeIds)
            {
                if (CodeNoteService.SetCodeNoteState(
                    nodeId,
                    CodeNoteStatus.Approved,
                    CodeNoteSyncState.Planned,
                    null,
                    null,
                    null,
                    null,
                    "Approve code note"))
                {
                    changed++;
                }
            }

            codeNoteStatusMessage = changed > 0
                ? $"{changed}개 Code Note를 Approved로 올렸습니다."
                : "변경된 Code Note가 없습니다.";
        }
        finally
        {
            isCodeNoteBusy = false;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Same flow as approval, but it sets Reviewed and InSync, with its own message and change
    /// reason.
    /// </summary>
    private Task MarkSelectedCodeNotesReviewedAsync()
    {
        if (isCodeNoteBusy)
            return Task.CompletedTask;

        var targetNodeIds = StateService.GetSelectedCodeNoteNodeIds();
        if (targetNodeIds.Count == 0)
        {
            codeNoteStatusMessage = "먼저 Reviewed로 바꿀 Code Note를 선택하세요.";
            return Task.CompletedTask;
        }

        isCodeNoteBusy = true;
        try
        {
            var changed = 0;
            foreach (var nodeId in targetNodeIds)
            {
                if (CodeNoteService.SetCodeNoteState(
                    nodeId,
                    CodeNoteStatus.Reviewed,
                    CodeNoteSyncState.InSync,
                    null,
                    null,
                    null,
                    null,
                    "Mark code note reviewed"))
                {
                    changed++;
                }
            }

            codeNoteStatusMessage = changed > 0
                ? $"{changed}개 Code Note를 Reviewed로 표시했습니다."
                : "변경된 Code Note가 없습니다.";
        }
        finally
        {
            isCodeNoteBusy = false;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Counting is left to CodeNoteSyncService. It returns the number of notes it changed, and 0
    /// selects the "no change" message.
    /// </summary>
    private Task MarkSelectedCodeNotesOutOfSyncAsync()
    {
        if (isCodeNoteBusy)
            return Task.CompletedTask;

        var targetNodeIds = StateService.GetSelectedCodeNoteNodeIds();
        if (targetNodeIds.Count == 0)
        {
            codeNoteStatusMessage = "먼저 Code Note를 선택하세요.";
            return Task.CompletedTask;
        }

        isCodeNoteBusy = true;
        try
        {
            var changed = CodeNoteSyncService.MarkOutOfSync(targetNodeIds);
            codeNoteStatusMessage = changed > 0
                ? $"{changed}개 Code Note를 OutOfSync로 표시했습니다."
                : "변경된 Code Note 상태가 없습니다.";
        }
        finally
        {
            isCodeNoteBusy = false;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Saves the note editor's fields as one patch. A blank title becomes "Code Note", and the four
    /// list fields are split line by line.
    /// </summary>
    private Task SaveSelectedCodeNoteDetailsAsync()
    {
        if (isCodeNoteBusy)
            return Task.CompletedTask;

        if (!codeNoteEditorNodeId.HasValue)
        {
            codeNoteStatusMessage = "먼저 상세 편집할 Code Note를 선택하세요.";
            return Task.CompletedTask;
        }

        isCodeNoteBusy = true;
        try
        {
            var changed = CodeNoteService.UpdateCodeNote(
                codeNoteEditorNodeId.Value,
                new CodeNotePatch(
                    Title: string.IsNullOrWhiteSpace(codeNoteEditorTitle) ? "Code Note" : codeNoteEditorTitle.Trim(),
                    Body: codeNoteEditorBody,
                    Why: codeNoteEditorWhy,
                    Kind: codeNoteEditorKind,
                    RelatedFiles: SplitCodeNoteLines(codeNoteEditorRelatedFiles),
                    RelatedNamespaces: SplitCodeNoteLines(codeNoteEditorRelatedNamespaces),
                    RelatedSymbols: SplitCodeNoteLines(codeNoteEditorRelatedSymbols),
                    AcceptanceCriteria: SplitCodeNoteLines(codeNoteEditorAcceptanceCriteria)),
                "Update code note details");

            // The message depends on whether UpdateCodeNote reports a change. Saving an unedited
            // form reports that nothing changed.
            codeNoteStatusMessage = changed
                ? "선택한 Code Note 상세 정보를 저장했습니다."
                : "변경된 Code Note 상세 정보가 없습니다.";
            SyncCodeNoteEditorFromSelection(force: true);
        }
        finally
        {
            isCodeNoteBusy = false;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Like the agent reload: the forced sync discards unsaved edits first, then the message checks
    /// whether a note is still selected.
    /// </summary>
    private Task ReloadSelectedCodeNoteDetailsAsync()
    {
        SyncCodeNoteEditorFromSelection(force: true);
        codeNoteStatusMessage = codeNoteEditorNodeId.HasValue
            ? "선택한 Code Note 상세 정보를 다시 불러왔습니다."
            : "현재 선택된 Code Note가 없습니다.";
        return Task.CompletedTask;
    }

    /// <summary>
    /// Copies the project-graph selection into the selected note's related files, namespaces and
    /// symbols. When merge is true, the note's current values come first and the new ones are
    /// appended. When it is false, the lists are replaced, but they still pass through
    /// MergeCodeNoteValues with an empty base so the incoming values are de-duplicated the same
    /// way.
    /// </summary>
    private Task ApplyGraphContextToSelectedCodeNoteAsync(bool merge)
    {
        if (isCodeNoteBusy)
            return Task.CompletedTask;

        // Both preconditions are checked before the busy flag is set, so a missing selection never
        // locks the note actions.
        var selected = GetSelectedCodeNoteNode();
        if (selected is null)
        {
            codeNoteStatusMessage = "먼저 그래프 컨텍스트를 반영할 Code Note를 선택하세요.";
            return Task.CompletedTask;
        }

        var selection = StateService.CurrentProjectGraphSelection;
        if (selection is null)
        {
            codeNoteStatusMessage = "먼저 프로젝트 그래프에서 파일이나 심볼을 선택하세요.";
            return Task.CompletedTask;
        }

        isCodeNoteBusy = true;
        try
        {
            // A blank file path adds no file. For example, a namespace node with no path gives
            // only a namespace entry.
            var incomingFiles = string.IsNullOrWhiteSpace(selection.FilePath)
                ? Array.Empty<string>()
                : new[] { selection.FilePath };
            var (incomingNamespaces, incomingSymbols) = BuildGraphContextSemanticValues(selection);
            var relatedFiles = merge
                ? MergeCodeNoteValues(CodeNoteService.GetRelatedFiles(selected), incomingFiles)
                : MergeCodeNoteValues(Array.Empty<string>(), incomingFiles);
            var relatedNamespaces = merge
                ? MergeCodeNoteValues(CodeNoteService.GetRelatedNamespaces(selected), incomingNamespaces)
                : MergeCodeNoteValues(Array.Empty<string>(), incomingNamespaces);
            var relatedSymbols = merge
                ? MergeCodeNoteValues(CodeNoteService.GetRelatedSymbols(selected), incomingSymbols)
                : MergeCodeNoteValues(Array.Empty<string>(), incomingSymbols);

            // The change reason records whether this was a merge or a replacement. A false result
            // means the lists were already equal to what was stored.
            var changed = CodeNoteService.UpdateCodeNote(
                selected.Id,
                new CodeNotePatch(
                    RelatedFiles: relatedFiles,
                    RelatedNamespaces: relatedNamespaces,
                    RelatedSymbols: relatedSymbols),
                merge
                    ? "Merge project graph context into code note"
                    : "Apply project graph context to code note");

            codeNoteStatusMessage = changed
                ? merge
                    ? "그래프 컨텍스트를 선택한 Code Note에 합쳤습니다."
                    : "그래프 컨텍스트로 선택한 Code Note를 갱신했습니다."
                : "이미 같은 그래프 컨텍스트가 반영되어 있습니다.";
            SyncCodeNoteEditorFromSelection(force: true);
        }
        finally
        {
            isCodeNoteBusy = false;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Walks the existing values first, then the incoming ones, through AppendUniqueCodeNoteValue.
    /// Both passes share one seen set that compares with OrdinalIgnoreCase, so the output keeps
    /// first-seen order and the existing entries win.
    /// </summary>
    private static IReadOnlyList<string> MergeCodeNoteValues(
        IEnumerable<string> existing,
        IEnumerable<string> incoming)
    {
        var merged = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var value in existing)
        {
            AppendUniqueCodeNoteValue(merged, seen, value);
        }

        foreach (var value in incoming)
        {
            AppendUniqueCodeNoteValue(merged, seen, value);
        }

        return merged;
    }

    /// <summary>
    /// Sorts the selection label by the lowercased kind. A blank label yields nothing. A kind
    /// containing "namespace" yields a namespace. "file" and "folder" yield nothing, because the
    /// file path is handled separately. Every other kind, including an empty one, yields a symbol:
    /// kind "Class" with label "Foo" gives symbols ["Foo"].
    /// </summary>
    private static (IReadOnlyList<string> Namespaces, IReadOnlyList<string> Symbols) BuildGraphContextSemanticValues(
        ProjectGraphSelectionContext selection)
    {
        var label = (selection.Label ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(label))
            return (Array.Empty<string>(), Array.Empty<string>());

        // Lowercasing first means "Namespace" or "FILE" match the ordinal checks that follow.
        var kind = (selection.Kind ?? string.Empty).Trim().ToLowerInvariant();
        if (kind.Contains("namespace", StringComparison.Ordinal))
        {
            return (new[] { label }, Array.Empty<string>());
        }

        if (kind is "file" or "folder")
        {
            return (Array.Empty<string>(), Array.Empty<string>());
        }

        return (Array.Empty<string>(), new[] { label });
    }

    /// <summary>
    /// Fleet events may arrive off the render thread, so both auto-syncs are sent through
    /// InvokeAsync. Their tasks are discarded, so this handler does not wait for them.
    /// </summary>
    private void OnFleetChanged()
    {
        _ = InvokeAsync(AutoSyncCodeNotesFromFleetAsync);
        _ = InvokeAsync(AutoSyncAgentCommandsFromFleetAsync);
        ScheduleExecutionUiRefresh(ExecutionUiRefreshDebounceMs);
        ScheduleExecutionStatePersist(ExecutionStatePersistDelayMs, flushRemote: true);
    }

    /// <summary>
    /// Debounces re-renders. Each call cancels the pending refresh and starts a new timer, so only
    /// the last call in a burst renders. For example, three calls 10 ms apart with a 100 ms delay
    /// give one render about 100 ms after the third.
    /// </summary>
    private void ScheduleExecutionUiRefresh(int delayMs = ExecutionUiRefreshDebounceMs)
    {
        CancellationToken token;
        // The lock makes the cancel, dispose and replace of the shared source atomic, so two
        // callers cannot both keep or dispose the same source.
        lock (executionUiRefreshSync)
        {
            executionUiRefreshDebounceCts?.Cancel();
            executionUiRefreshDebounceCts?.Dispose();
            executionUiRefreshDebounceCts = new CancellationTokenSource();
            token = executionUiRefreshDebounceCts.Token;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                // The delay is clamped at zero because Task.Delay treats -1 as infinite and
                // rejects other negative values. A cancelled delay throws, and the catch below
                // swallows it.
                await Task.Delay(Math.Max(0, delayMs), token);
                // Covers a cancellation that lands just as the delay completes.
                if (token.IsCancellationRequested)
                    return;

                // The callback runs on the thread pool, so StateHasChanged must be marshalled back
                // through the component's InvokeAsync.
                await InvokeAsync(StateHasChanged);
            }
            catch (OperationCanceledException)
            {
            }
        });
    }
}
