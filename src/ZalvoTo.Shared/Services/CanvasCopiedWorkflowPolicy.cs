/*
 * Turns a copied canvas note's workflow program into an inert, versioned draft, then later
 * promotes that draft into a fresh task root. Attach reads the original's program, or an earlier
 * draft, and gives every block a new id. It forces decisions and repeats to manual, turns event
 * blocks into human-review steps, validates the result and stores either the draft or a failure
 * notice on the copy. Read and the private Validate reload and recheck a stored draft against its
 * node id. Prepare needs the Fingerprint taken at preview time. It keeps only allowed presentation
 * keys and writes the ai-task automation keys with the draft's program.
 */
using System;
using System.Collections.Generic;
using ZalvoTo.Core.Models;
using ZalvoTo.Kernel;
using System.Linq;
using System.Text.Json;

namespace ZalvoTo.Shared.Services;

public static class CanvasCopiedWorkflowPolicy
{
    // Versioned portable metadata. A copy remains a definition until it is
    // explicitly prepared as a new Task.
    public const string DraftKey = "CanvasCopiedWorkflowDraftV1";
    /// <summary>
    /// Holds the failure message set by Attach; a successful Attach removes it so a stale notice
    /// does not remain.
    /// </summary>
    public const string NoticeKey = "CanvasCopyWorkflowNoticeV1";
    /// <summary>
    /// Applied to the serialized draft both when Attach writes it and when Read loads it.
    /// </summary>
    public const int MaxCharacters = 420_000;

    public static void Attach(NodeModel original, NodeModel copy)
    {
        var serialized = original.Metadata.GetValueOrDefault("TaskBusinessProgramV1");
        var notes = Array.Empty<string>();
        try
        {
            // When the original is itself an unprepared copy (a draft but no program), its draft
            // program and review notes are carried forward.
            if (string.IsNullOrWhiteSpace(serialized) && original.Metadata.ContainsKey(DraftKey))
            {
                var old = Read(original);
                serialized = TaskBusinessProgramPolicy.Serialize(old.Program);
                notes = old.ReviewNotes;
            }
            // With nothing to copy, Attach returns without adding a draft or a notice.
            if (string.IsNullOrWhiteSpace(serialized)) return;
            var source = TaskBusinessProgramPolicy.Read(serialized, original.Id);
            // Parents and edges are remapped through this table, so the copy shares no block ids
            // with the original.
            var ids = source.Blocks.ToDictionary(block => block.Id, _ => Guid.NewGuid());
            var now = DateTimeOffset.UtcNow;
            // A new program rooted at the copy, with a fresh ProgramId. Revision 1 is required
            // later by Validate.
            var program = new TaskBusinessProgram
            {
                RootId = copy.Id, ProgramId = Guid.NewGuid(), Revision = 1,
                Goal = source.Goal, CreatedAt = now, UpdatedAt = now,
            };
            var reviewNotes = new List<string>(notes);
            foreach (var sourceBlock in source.Blocks)
            {
                // The serialize/deserialize round trip gives an independent block, so the changes
                // below never touch the source blocks.
                var block = JsonSerializer.Deserialize<TaskBusinessProgramBlock>(
                    JsonSerializer.Serialize(sourceBlock, ProductionSpacePolicy.Json), ProductionSpacePolicy.Json)!;
                block.Id = ids[sourceBlock.Id];
                // Guid.Empty marks a top-level block and is kept as is.
                block.ParentId = sourceBlock.ParentId == Guid.Empty ? Guid.Empty : ids[sourceBlock.ParentId];
                if (block.Decision is { } decision) decision.Mode = "manual";
                if (block.Repeat is { } repeat) block.Repeat = repeat with { Mode = "manual" };
                // An event block would stay armed in the copy. It becomes a human-review step with
                // no Event, and the original condition text is kept in the instruction for the
                // user.
                if (block.Event is { } trigger)
                {
                    var note = sourceBlock.Title + (trigger.Source == "timer"
                        ? ": Timer cleared; choose a new time. / 예약 시각을 다시 지정하세요."
                        : ": Event binding cleared; choose a new matching condition. / 이벤트 대상을 다시 지정하세요.");
                    reviewNotes.Add(note);
                    block.Kind = "human-review";
                    block.Event = null;
                    block.Instruction = "Copied event is paused. Review a new time or event binding before continuing. "
                        + "복제된 대기 단계입니다. 새 예약 시각 또는 이벤트 대상을 확인한 뒤 진행하세요."
                        + "\n\nOriginal condition / 원래 조건: " + trigger.Condition;
                }
                program.Blocks.Add(block);
            }
            program.Edges = source.Edges.Select(edge => edge with { FromId = ids[edge.FromId], ToId = ids[edge.ToId] }).ToList();
            // Distinct merges identical notes, e.g. two timer blocks with the same title, or notes
            // already carried from an earlier draft.
            var draft = new CanvasCopiedWorkflowDraft(1, program, reviewNotes.Distinct().ToArray());
            // Validates against the copy's id before storing; a failure falls into the notice
            // branch below.
            Validate(draft, copy.Id);
            var serializedDraft = JsonSerializer.Serialize(draft, ProductionSpacePolicy.Json);
            if (serializedDraft.Length > MaxCharacters)
                throw new InvalidOperationException("Copied workflow exceeds its supported size.");
            copy.Metadata[DraftKey] = serializedDraft;
            copy.Metadata.Remove(NoticeKey);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // Only JSON and validation failures are caught here, and in that case no draft is
            // written.
            copy.Metadata[NoticeKey] =
                "Workflow could not be restored. Instructions and source history remain available. / 업무 구조는 복원하지 못했습니다. 지시와 원본 기록은 보존했습니다.";
        }
    }

    public static CanvasCopiedWorkflowDraft Read(NodeModel note)
    {
        var serialized = note.Metadata.GetValueOrDefault(DraftKey);
        // Missing, blank or oversized drafts are refused before parsing.
        if (string.IsNullOrWhiteSpace(serialized) || serialized.Length > MaxCharacters)
            throw new InvalidOperationException("The copied workflow draft is missing or too large. Reopen its preview.");
        var draft = JsonSerializer.Deserialize<CanvasCopiedWorkflowDraft>(serialized, ProductionSpacePolicy.Json)
            ?? throw new InvalidOperationException("The copied workflow draft cannot be read.");
        // The draft must be rooted at this note's id, so a draft moved onto another node fails.
        Validate(draft, note.Id);
        return draft;
    }

    private static void Validate(CanvasCopiedWorkflowDraft draft, Guid rootId)
    {
        // A null Mode in a decision also counts as "not manual" in the check below and is
        // rejected.
        if (draft.Version != 1 || draft.Program is null
            || draft.ReviewNotes is null || draft.ReviewNotes.Length > 384
            || draft.ReviewNotes.Any(note => note is null || note.Length > 800))
            throw new InvalidOperationException("Invalid copied workflow draft.");
        // The executable Task contract is still the single source of truth.
        TaskBusinessProgramPolicy.Validate(draft.Program, rootId);
        // After the task contract check, enforces inertness: revision 1, no event bindings, and
        // manual or absent decisions and repeats.
        if (draft.Program.Revision != 1 || draft.Program.Blocks.Any(block =>
            block.Event is not null
            || block.Decision is { Mode: not "manual" }
            || block.Repeat is not null && block.Repeat.Mode != "manual"))
            throw new InvalidOperationException("A copied workflow cannot contain an armed trigger or automatic decision.");
    }

    /// <summary>
    /// Hashes the whole serialized node, so any change to a serialized field between preview and
    /// Prepare alters the result.
    /// </summary>
    public static string Fingerprint(NodeModel node)
        => CanvasImageBatchPolicy.Hash(JsonSerializer.Serialize(node, ProductionSpacePolicy.Json));

    /*
      Prepare a copied reusable workflow for a new request. Carry structure and
      role definitions only. Drop every execution system key; the copy then creates
      its own Task Run when explicitly started and cannot inherit the original's
      running, hold, completion or authorized folder evidence.
    */
    public static NodeModel Prepare(NodeModel note, string expectedFingerprint)
    {
        // Rejects a note that changed since the preview, is still loading, or already holds a
        // program or automation marker.
        if (Fingerprint(note) != expectedFingerprint || note.IsLoading
            || note.Metadata.ContainsKey("TaskBusinessProgramV1")
            || note.Metadata.GetValueOrDefault("SemanticType") == "BusinessAutomationNode")
            throw new InvalidOperationException("The copied note changed or was already prepared. Review it again.");
        var preview = Read(note);
        // Changes go to a clone, so the caller's note stays as it was if a later step throws.
        var prepared = note.Clone();
        // Refuses rather than filters any Task* or Automation* key other than
        // AutomationOutgoingEdges, compared case-insensitively, e.g. "taskRunState".
        if (prepared.Metadata.Keys.Any(key => key.StartsWith("Task", StringComparison.OrdinalIgnoreCase)
            || key.StartsWith("Automation", StringComparison.OrdinalIgnoreCase) && key != "AutomationOutgoingEdges"))
            throw new InvalidOperationException("The copy contains old execution state. Do not restore it as a Task.");
        prepared.Metadata = prepared.Metadata.Where(kv =>
            CanvasBusinessCopyPolicy.IsCopiedPresentationKey(kv.Key)
            || kv.Key == "AutomationOutgoingEdges"
            || kv.Key == "CanvasVisualLanguageV1"
            || kv.Key == "CanvasCopiedFromV1").ToDictionary(kv => kv.Key, kv => kv.Value);
        prepared.ContentType = "memo";
        prepared.SourceFilePath = null;
        prepared.IsChunkedText = false;
        prepared.IsLoading = false;
        // These removals drop the keys even if IsCopiedPresentationKey accepted them above.
        prepared.Metadata.Remove(DraftKey);
        prepared.Metadata.Remove("CanvasCopyRequiresNewTaskV1");
        prepared.Metadata.Remove("OriginalPath");
        prepared.Metadata.Remove("originalPath");
        prepared.Metadata.Remove("IsExternalText");
        var definition = BusinessAutomationNodeCatalog.Resolve("ai-task");
        prepared.Metadata["SemanticType"] = "BusinessAutomationNode";
        prepared.Metadata["AutomationNodeKind"] = "ai-task";
        prepared.Metadata["AutomationNodeRole"] = "root";
        // The program goal becomes both the user request and the instruction.
        prepared.Metadata["CanvasTaskUserRequest"] = preview.Program.Goal;
        prepared.Metadata["AutomationInstruction"] = preview.Program.Goal;
        prepared.Metadata["AutomationInputPins"] = BusinessAutomationNodeCatalog.SerializePins(
            definition.Inputs);
        prepared.Metadata["AutomationOutputPins"] = BusinessAutomationNodeCatalog.SerializePins(
            definition.Outputs);
        prepared.Metadata["AutomationResultPins"] = BusinessAutomationNodeCatalog.SerializePins(
            definition.ResultPins);
        prepared.Metadata["AutomationRunState"] = "idle";
        prepared.Metadata["CanvasDirectorStatus"] = "idle";
        // Writing the program under this key makes a second Prepare on the result fail the first
        // check.
        prepared.Metadata["TaskBusinessProgramV1"] = TaskBusinessProgramPolicy.Serialize(preview.Program);
        prepared.Metadata["CanvasCopiedWorkflowPreparedV1"] = "definition-only";
        return prepared;
    }
}
