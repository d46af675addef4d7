/*
 * Creates, reads and updates code notes, which are memo nodes on the code canvas marked through
 * their metadata. Every canvas access goes through CodeMasterStateService. New notes are built
 * from drafts and added in one batch beside the selected node. Reads take copies and decode the
 * metadata strings back into enums, ids, times and lists. Updates clone the node, apply only the
 * patch fields that are set, and replace the node only when something actually changed. Lists are
 * cleaned the same way on write and on read: trimmed, blanks removed and case-insensitive
 * duplicates dropped.
 */
using System.Text.Json;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services.CodeNotes;

/// <summary>
/// Code notes on the /code canvas: memo nodes whose SemanticType is "CodeNote". The title is the
/// node prompt, the body its response; kind, status, sync state, the related files, namespaces,
/// symbols, acceptance criteria, output artifacts and the linked mission/work item are kept in
/// the CodeNote* metadata keys (lists as JSON string arrays).
/// </summary>
public sealed class CodeNoteService
{
    /// <summary>
    /// This SemanticType value, together with the memo content type, marks a node as a code note.
    /// </summary>
    private const string SemanticTypeValue = "CodeNote";
    /// <summary>
    /// The size of every new note. The width also sets the step between notes in one batch, and it
    /// is used as the anchor width when nothing is selected.
    /// </summary>
    public const int DefaultNodeWidth = 460;
    public const int DefaultNodeHeight = 280;

    private readonly CodeMasterStateService _codeMaster;

    public CodeNoteService(CodeMasterStateService codeMaster)
    {
        _codeMaster = codeMaster;
    }

    /// <summary>Adds one note to the right of the selected node and selects it.</summary>
    public Guid AddCodeNote(CodeNoteDraft draft)
    {
        // When the draft is null, AddCodeNotes skips it, so nothing is selected and Guid.Empty is
        // returned.
        var ids = AddCodeNotes([draft]);
        if (ids.Count > 0)
        {
            _codeMaster.SelectNode(ids[0]);
        }

        return ids.Count > 0 ? ids[0] : Guid.Empty;
    }

    /// <summary>Adds the notes side by side in one batch, in draft order, and returns their ids.</summary>
    public IReadOnlyList<Guid> AddCodeNotes(IEnumerable<CodeNoteDraft> drafts)
    {
        // Placement starts 20 units to the right of the selected node, level with its top edge.
        // With nothing selected, it starts at x 480 (0 + 460 + 20), y 0.
        var anchor = _codeMaster.SelectedNode?.Clone();
        var x = (anchor?.PositionX ?? 0) + (anchor?.Width ?? DefaultNodeWidth) + 20;
        var y = anchor?.PositionY ?? 0;
        var now = DateTime.UtcNow;
        var nodes = new List<NodeModel>();
        // A null sequence adds nothing. Null drafts are skipped without using up a slot, because
        // the offset counts only the nodes already built.
        foreach (var draft in drafts ?? [])
        {
            if (draft == null)
            {
                continue;
            }

            // With the anchor at x 100 and width 300, three notes land at x 420, 900 and 1380,
            // each 460 wide with a 20 gap. A blank title becomes Code Note. Every note starts as
            // Draft and Unlinked, with a fresh CodeNoteId in N format and an empty output artifact
            // list.
            var node = new NodeModel
            {
                ContentType = "memo",
                Prompt = string.IsNullOrWhiteSpace(draft.Title) ? "Code Note" : draft.Title.Trim(),
                Response = draft.Body?.Trim() ?? string.Empty,
                PositionX = x + nodes.Count * (DefaultNodeWidth + 20),
                PositionY = y,
                PositionZ = 0,
                Width = DefaultNodeWidth,
                Height = DefaultNodeHeight,
                IsLoading = false,
                CreatedAt = now,
                UpdatedAt = now,
                Metadata = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    [CodeNoteKeys.SemanticType] = SemanticTypeValue,
                    [CodeNoteKeys.CodeNoteId] = Guid.NewGuid().ToString("N"),
                    [CodeNoteKeys.CodeNoteKind] = draft.Kind.ToString(),
                    [CodeNoteKeys.Status] = CodeNoteStatus.Draft.ToString(),
                    [CodeNoteKeys.SyncState] = CodeNoteSyncState.Unlinked.ToString(),
                    [CodeNoteKeys.Why] = draft.Why?.Trim() ?? string.Empty,
                    [CodeNoteKeys.RelatedFilesJson] = WriteList(draft.RelatedFiles),
                    [CodeNoteKeys.RelatedNamespacesJson] = WriteList(draft.RelatedNamespaces),
                    [CodeNoteKeys.RelatedSymbolsJson] = WriteList(draft.RelatedSymbols),
                    [CodeNoteKeys.AcceptanceCriteriaJson] = WriteList(draft.AcceptanceCriteria),
                    [CodeNoteKeys.OutputArtifactsJson] = "[]"
                }
            };
            nodes.Add(node);
        }

        // All notes go to the canvas in a single AddNodes call, and only when there is at least
        // one.
        if (nodes.Count > 0)
        {
            _codeMaster.AddNodes(nodes);
        }

        return nodes.Select(node => node.Id).ToList();
    }

    /// <summary>All code notes (copies), or only those with the given ids, in canvas order.</summary>
    public IReadOnlyList<NodeModel> GetCodeNotes(IEnumerable<Guid>? nodeIds = null)
    {
        // Null means every note. An empty id list yields no notes, because the set is then empty.
        HashSet<Guid>? wanted = nodeIds == null ? null : [.. nodeIds];
        return _codeMaster.AllNodes
            .Where(IsCodeNoteNode)
            .Where(node => wanted == null || wanted.Contains(node.Id))
            .Select(node => node.Clone())
            .ToList();
    }

    /// <summary>
    /// ContentType matches ignoring case, while the SemanticType value must match exactly.
    /// </summary>
    public bool IsCodeNoteNode(NodeModel? node)
        => node is not null
           && string.Equals(node.ContentType, "memo", StringComparison.OrdinalIgnoreCase)
           && string.Equals(TryGetMetadata(node, CodeNoteKeys.SemanticType), SemanticTypeValue, StringComparison.Ordinal);

    /// <summary>
    /// Missing, blank or unparseable status text reads as Draft, and parsing ignores case.
    /// </summary>
    public CodeNoteStatus GetStatus(NodeModel? node) => ReadEnum(TryGetMetadata(node, CodeNoteKeys.Status), CodeNoteStatus.Draft);

    public CodeNoteSyncState GetSyncState(NodeModel? node) => ReadEnum(TryGetMetadata(node, CodeNoteKeys.SyncState), CodeNoteSyncState.Unlinked);

    public IReadOnlyList<string> GetRelatedFiles(NodeModel? node) => ReadList(node, CodeNoteKeys.RelatedFilesJson);

    public IReadOnlyList<string> GetRelatedNamespaces(NodeModel? node) => ReadList(node, CodeNoteKeys.RelatedNamespacesJson);

    public IReadOnlyList<string> GetRelatedSymbols(NodeModel? node) => ReadList(node, CodeNoteKeys.RelatedSymbolsJson);

    public IReadOnlyList<string> GetOutputArtifacts(NodeModel? node) => ReadList(node, CodeNoteKeys.OutputArtifactsJson);

    /// <summary>
    /// An empty Guid in the metadata counts as no link, the same as missing text.
    /// </summary>
    public Guid? GetLinkedMissionId(NodeModel? node) => Guid.TryParse(TryGetMetadata(node, CodeNoteKeys.LinkedMissionId), out var id) && id != Guid.Empty ? id : null;

    public Guid? GetLinkedWorkItemId(NodeModel? node) => Guid.TryParse(TryGetMetadata(node, CodeNoteKeys.LinkedWorkItemId), out var id) && id != Guid.Empty ? id : null;

    /// <summary>
    /// Reads the round-trip text that UpdateCodeNote writes and always returns UTC.
    /// </summary>
    public DateTime? GetLastAppliedAtUtc(NodeModel? node)
        => DateTime.TryParse(TryGetMetadata(node, CodeNoteKeys.LastAppliedAtUtc), null, global::System.Globalization.DateTimeStyles.RoundtripKind, out var value)
            ? value.ToUniversalTime()
            : null;

    /// <summary>Sets status and sync state, and the links and file lists that are given.</summary>
    public bool SetCodeNoteState(
        Guid nodeId,
        CodeNoteStatus status,
        CodeNoteSyncState syncState,
        Guid? linkedMissionId,
        Guid? linkedWorkItemId,
        IReadOnlyList<string>? relatedFiles,
        IReadOnlyList<string>? outputArtifacts,
        string description = "Set code note state")
        => UpdateCodeNote(nodeId, new CodeNotePatch(
            Status: status,
            SyncState: syncState,
            RelatedFiles: relatedFiles,
            OutputArtifacts: outputArtifacts,
            LinkedMissionId: linkedMissionId,
            LinkedWorkItemId: linkedWorkItemId), description);

    /// <summary>
    /// Applies a patch; returns false when the node is no code note or nothing changed. Lists
    /// are trimmed, blanks dropped and duplicates removed ignoring case.
    /// </summary>
    public bool UpdateCodeNote(Guid nodeId, CodeNotePatch patch, string description = "Update code note")
    {
        // Works on a clone. It returns false and changes nothing when the node is missing, is not
        // a code note, or the patch is null.
        var before = _codeMaster.GetNodeClone(nodeId);
        if (!IsCodeNoteNode(before) || patch == null)
        {
            return false;
        }

        var after = before!.Clone();
        // Makes sure the metadata dictionary exists before SetIfGiven writes into it.
        after.Metadata ??= new Dictionary<string, string>(StringComparer.Ordinal);
        if (patch.Title != null)
        {
            after.Prompt = string.IsNullOrWhiteSpace(patch.Title) ? "Code Note" : patch.Title.Trim();
        }

        if (patch.Body != null)
        {
            after.Response = patch.Body.Trim();
        }

        // A null patch field keeps the stored value, while an empty string or empty list
        // overwrites it, so passing an empty list clears that list.
        SetIfGiven(after, CodeNoteKeys.Why, patch.Why?.Trim());
        SetIfGiven(after, CodeNoteKeys.CodeNoteKind, patch.Kind?.ToString());
        SetIfGiven(after, CodeNoteKeys.Status, patch.Status?.ToString());
        SetIfGiven(after, CodeNoteKeys.SyncState, patch.SyncState?.ToString());
        SetIfGiven(after, CodeNoteKeys.RelatedFilesJson, patch.RelatedFiles == null ? null : WriteList(patch.RelatedFiles));
        SetIfGiven(after, CodeNoteKeys.RelatedNamespacesJson, patch.RelatedNamespaces == null ? null : WriteList(patch.RelatedNamespaces));
        SetIfGiven(after, CodeNoteKeys.RelatedSymbolsJson, patch.RelatedSymbols == null ? null : WriteList(patch.RelatedSymbols));
        SetIfGiven(after, CodeNoteKeys.AcceptanceCriteriaJson, patch.AcceptanceCriteria == null ? null : WriteList(patch.AcceptanceCriteria));
        SetIfGiven(after, CodeNoteKeys.OutputArtifactsJson, patch.OutputArtifacts == null ? null : WriteList(patch.OutputArtifacts));
        SetIfGiven(after, CodeNoteKeys.LinkedMissionId, patch.LinkedMissionId?.ToString("D"));
        SetIfGiven(after, CodeNoteKeys.LinkedWorkItemId, patch.LinkedWorkItemId?.ToString("D"));
        SetIfGiven(after, CodeNoteKeys.LastAppliedAtUtc, patch.LastAppliedAtUtc?.ToUniversalTime().ToString("O"));

        // Compares the whole node as JSON before UpdatedAt is stamped. A patch that writes the
        // same values therefore returns false, and ReplaceNode is not called.
        if (JsonSerializer.Serialize(before) == JsonSerializer.Serialize(after))
        {
            return false;
        }

        after.UpdatedAt = DateTime.UtcNow;
        return _codeMaster.ReplaceNode(after);
    }

    private static void SetIfGiven(NodeModel node, string key, string? value)
    {
        if (value != null)
        {
            node.Metadata[key] = value;
        }
    }

    /// <summary>
    /// For example, " a.cs", "A.cs", "" and "b.cs" are stored as ["a.cs","b.cs"]; Distinct keeps
    /// the first spelling it meets.
    /// </summary>
    private static string WriteList(IEnumerable<string>? values)
        => JsonSerializer.Serialize((values ?? [])
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList());

    /// <summary>
    /// Applies the same cleanup as WriteList, so lists edited elsewhere still come back cleaned.
    /// Blank or malformed JSON gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> ReadList(NodeModel? node, string key)
    {
        var raw = TryGetMetadata(node, key);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return Array.Empty<string>();
        }

        try
        {
            return (JsonSerializer.Deserialize<List<string>>(raw) ?? [])
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (JsonException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Whitespace-only values count as missing, and every getter then returns its default.
    /// </summary>
    private static string? TryGetMetadata(NodeModel? node, string key)
        => node?.Metadata != null && node.Metadata.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : null;

    /// <summary>
    /// Case-insensitive parse with a fallback, used for status and sync state.
    /// </summary>
    private static TEnum ReadEnum<TEnum>(string? raw, TEnum fallback) where TEnum : struct, Enum
        => Enum.TryParse(raw, ignoreCase: true, out TEnum parsed) ? parsed : fallback;
}
