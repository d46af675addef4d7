/*
 * Keeps agent commands as memo nodes in the shared CodeMasterStateService, storing each command
 * twice: as a readable body of "## " sections in the node's Response and as flat Metadata entries.
 * Most getters parse the body first and fall back to Metadata, but status and linked IDs live only
 * in Metadata and the objective only in the body. Updates clone the stored node, merge a patch
 * over the current values, rebuild both body and Metadata, and replace the node only when its
 * serialized form changed. Raw user edits go through the same path after being parsed into a
 * patch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services.AgentCommands;

public sealed class AgentCommandService
{
    /// <summary>
    /// Web defaults use camelCase names; the same options serialize the Metadata lists and drive
    /// the change check in NodesEquivalent.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    public const int DefaultNodeWidth = 500;
    public const int DefaultNodeHeight = 300;

    /// <summary>
    /// Owns every node; this service reads and writes nodes only through it.
    /// </summary>
    private readonly CodeMasterStateService _codeMaster;

    public AgentCommandService(CodeMasterStateService codeMaster)
    {
        _codeMaster = codeMaster;
    }

    /// <summary>
    /// Explicit x/y win; otherwise the node sits 520 to the right of the selected node at the same
    /// Y, or at (520, 0) with no selection. Example: selected node at (100, 40) and no coordinates
    /// gives (620, 40). The role defaults to Researcher, and the planner fields and link lists
    /// start empty ("[]" in Metadata).
    /// </summary>
    public NodeModel BuildAgentCommandNode(AgentCommandDraft draft, double? x = null, double? y = null)
    {
        var now = DateTime.UtcNow;

        var anchor = _codeMaster.SelectedNode?.Clone();
        var posX = x ?? (anchor?.PositionX ?? 0) + 520;
        var posY = y ?? anchor?.PositionY ?? 0;
        var requestedRole = draft.RequestedRole ?? AgentRole.Researcher;

        return new NodeModel
        {
            ContentType = "memo",
            Prompt = string.IsNullOrWhiteSpace(draft.Title) ? "Agent" : draft.Title.Trim(),
            Response = BuildMemoBody(
                string.IsNullOrWhiteSpace(draft.Objective) ? string.Empty : draft.Objective.Trim(),
                draft.Constraints,
                draft.Mode,
                requestedRole,
                plannerSummary: null,
                plannedSkills: Array.Empty<string>(),
                plannedTools: Array.Empty<string>(),
                plannedConcepts: Array.Empty<string>()),
            PositionX = posX,
            PositionY = posY,
            PositionZ = 0,
            Width = DefaultNodeWidth,
            Height = DefaultNodeHeight,
            IsLoading = false,
            CreatedAt = now,
            UpdatedAt = now,
            Metadata = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["SemanticType"] = "AgentCommand",
                ["AgentCommandId"] = Guid.NewGuid().ToString("N"),
                ["AgentCommandMode"] = draft.Mode.ToString(),
                ["AgentCommandStatus"] = AgentCommandStatus.Draft.ToString(),
                ["AgentCommandRequestedRole"] = requestedRole.ToString(),
                ["AgentCommandConstraints"] = draft.Constraints?.Trim() ?? string.Empty,
                ["AgentCommandPlannerSummary"] = string.Empty,
                ["AgentCommandPlannedSkills"] = "[]",
                ["AgentCommandPlannedTools"] = "[]",
                ["AgentCommandPlannedConcepts"] = "[]",
                ["AgentCommandLinkedCodeNotes"] = "[]",
                ["AgentCommandWorkItems"] = "[]",
                ["memoColor"] = GetMemoColor(AgentCommandStatus.Draft, draft.Mode),
                ["memoIcon"] = GetMemoIcon(draft.Mode)
            }
        };
    }

    /// <summary>
    /// Selecting the new node makes it the anchor, so the next call without coordinates lands
    /// another 520 to its right.
    /// </summary>
    public Guid AddAgentCommand(AgentCommandDraft draft, double? x = null, double? y = null)
    {
        var node = BuildAgentCommandNode(draft, x, y);
        _codeMaster.AddNodes([node]);
        _codeMaster.SelectNode(node.Id);
        return node.Id;
    }

    public IReadOnlyList<NodeModel> GetAgentCommands()
    {
        // Matching nodes are cloned, so edits to the returned list do not reach the stored nodes.
        return _codeMaster.AllNodes
            .Where(IsAgentCommandNode)
            .Select(node => node.Clone())
            .ToList();
    }

    /// <summary>
    /// Both checks are needed: content type "memo" (any case) and SemanticType exactly
    /// "AgentCommand"; null gives false.
    /// </summary>
    public bool IsAgentCommandNode(NodeModel? node)
    {
        return node is not null
               && string.Equals(node.ContentType, "memo", StringComparison.OrdinalIgnoreCase)
               && string.Equals(TryGetMetadata(node, "SemanticType"), "AgentCommand", StringComparison.Ordinal);
    }

    /// <summary>
    /// Read only from Metadata; a missing, blank or unknown value yields Draft.
    /// </summary>
    public AgentCommandStatus GetStatus(NodeModel? node)
    {
        return ReadEnum(TryGetMetadata(node, "AgentCommandStatus"), AgentCommandStatus.Draft);
    }

    /// <summary>
    /// A "## Mode" section in the body overrides Metadata. Enum.TryParse also accepts numeric text,
    /// so a section reading "1" parses as that value. With neither source usable the mode is Task.
    /// </summary>
    public AgentCommandMode GetMode(NodeModel? node)
    {
        if (Enum.TryParse(ParseMemoSections(node?.Response).Mode, ignoreCase: true, out AgentCommandMode parsed))
        {
            return parsed;
        }

        return ReadEnum(TryGetMetadata(node, "AgentCommandMode"), AgentCommandMode.Task);
    }

    /// <summary>
    /// Same precedence as GetMode, but the final fallback is Ceo, not the Researcher default used
    /// at creation.
    /// </summary>
    public AgentRole GetRequestedRole(NodeModel? node)
    {
        if (Enum.TryParse(ParseMemoSections(node?.Response).RequestedRole, ignoreCase: true, out AgentRole parsed))
        {
            return parsed;
        }

        return ReadEnum(TryGetMetadata(node, "AgentCommandRequestedRole"), AgentRole.Ceo);
    }

    /// <summary>
    /// Only text above the first "## " heading counts; there is no Metadata fallback, so a body
    /// without that text yields an empty objective.
    /// </summary>
    public string GetObjective(NodeModel? node)
    {
        return ParseMemoSections(node?.Response).Objective;
    }

    /// <summary>
    /// A non-blank body section wins; otherwise the Metadata copy, then an empty string.
    /// </summary>
    public string GetConstraints(NodeModel? node)
    {
        var parsed = ParseMemoSections(node?.Response);
        if (!string.IsNullOrWhiteSpace(parsed.Constraints))
        {
            return parsed.Constraints;
        }

        return TryGetMetadata(node, "AgentCommandConstraints") ?? string.Empty;
    }

    public string GetPlannerSummary(NodeModel? node)
    {
        var parsed = ParseMemoSections(node?.Response);
        if (!string.IsNullOrWhiteSpace(parsed.PlannerSummary))
        {
            return parsed.PlannerSummary;
        }

        return TryGetMetadata(node, "AgentCommandPlannerSummary") ?? string.Empty;
    }

    /// <summary>
    /// A non-empty list parsed from the body wins over the JSON list in Metadata.
    /// </summary>
    public IReadOnlyList<string> GetPlannedSkills(NodeModel? node)
    {
        var parsed = ParseMemoSections(node?.Response);
        return parsed.PlannedSkills.Count > 0 ? parsed.PlannedSkills : ReadStringList(node, "AgentCommandPlannedSkills");
    }

    public IReadOnlyList<string> GetPlannedTools(NodeModel? node)
    {
        var parsed = ParseMemoSections(node?.Response);
        return parsed.PlannedTools.Count > 0 ? parsed.PlannedTools : ReadStringList(node, "AgentCommandPlannedTools");
    }

    public IReadOnlyList<string> GetPlannedConcepts(NodeModel? node)
    {
        var parsed = ParseMemoSections(node?.Response);
        return parsed.PlannedConcepts.Count > 0 ? parsed.PlannedConcepts : ReadStringList(node, "AgentCommandPlannedConcepts");
    }

    /// <summary>
    /// Stored only in Metadata; entries that are not valid GUIDs are dropped by ReadGuidList.
    /// </summary>
    public IReadOnlyList<Guid> GetLinkedCodeNoteNodeIds(NodeModel? node)
    {
        return ReadGuidList(node, "AgentCommandLinkedCodeNotes");
    }

    public Guid? GetLinkedMissionId(NodeModel? node)
    {
        return TryParseGuid(TryGetMetadata(node, "AgentCommandMissionId"));
    }

    public IReadOnlyList<Guid> GetLinkedWorkItemIds(NodeModel? node)
    {
        return ReadGuidList(node, "AgentCommandWorkItems");
    }

    public DateTime? GetLastExecutedAtUtc(NodeModel? node)
    {
        return ReadDateTime(TryGetMetadata(node, "AgentCommandLastExecutedAtUtc"));
    }

    /// <summary>
    /// Each patch field that is null keeps the current value, read through the getters above. An
    /// empty string or empty list is not null and clears the field. Mission ID and last-executed
    /// time cannot be cleared this way: null falls back, and their keys are only ever written.
    /// Returns false for non-command nodes and for edits that change nothing.
    /// </summary>
    public bool UpdateAgentCommand(Guid nodeId, AgentCommandPatch patch, string description = "Update agent command")
    {
        var before = _codeMaster.GetNodeClone(nodeId);
        if (!IsAgentCommandNode(before))
        {
            return false;
        }

        var after = before.Clone();
        var title = patch.Title ?? after.Prompt ?? "Agent";
        var objective = patch.Objective ?? GetObjective(after);
        var constraints = patch.Constraints ?? GetConstraints(after);
        var mode = patch.Mode ?? GetMode(after);
        var requestedRole = patch.RequestedRole ?? GetRequestedRole(after);
        var status = patch.Status ?? GetStatus(after);
        var plannerSummary = patch.PlannerSummary ?? GetPlannerSummary(after);
        // Normalizing trims items, drops blanks and removes case-insensitive duplicates, keeping
        // the first spelling.
        var plannedSkills = NormalizeList(patch.PlannedSkills ?? GetPlannedSkills(after));
        var plannedTools = NormalizeList(patch.PlannedTools ?? GetPlannedTools(after));
        var plannedConcepts = NormalizeList(patch.PlannedConcepts ?? GetPlannedConcepts(after));
        var linkedCodeNoteNodeIds = NormalizeGuidList(patch.LinkedCodeNoteNodeIds ?? GetLinkedCodeNoteNodeIds(after));
        var linkedWorkItemIds = NormalizeGuidList(patch.LinkedWorkItemIds ?? GetLinkedWorkItemIds(after));
        Guid? linkedMissionId = patch.LinkedMissionId ?? GetLinkedMissionId(after);
        DateTime? lastExecutedAtUtc = patch.LastExecutedAtUtc ?? GetLastExecutedAtUtc(after);

        after.Prompt = string.IsNullOrWhiteSpace(title) ? "Agent" : title.Trim();
        // The body is regenerated from known fields only, so text in unrecognized "## " sections
        // of the old body is dropped.
        after.Response = BuildMemoBody(objective, constraints, mode, requestedRole, plannerSummary, plannedSkills, plannedTools, plannedConcepts);
        after.IsLoading = false;
        after.Metadata ??= new Dictionary<string, string>(StringComparer.Ordinal);
        after.Metadata["SemanticType"] = "AgentCommand";
        // The command ID survives updates and is only minted when it is missing or blank.
        after.Metadata["AgentCommandId"] = TryGetMetadata(after, "AgentCommandId") ?? Guid.NewGuid().ToString("N");
        after.Metadata["AgentCommandMode"] = mode.ToString();
        after.Metadata["AgentCommandStatus"] = status.ToString();
        after.Metadata["AgentCommandRequestedRole"] = requestedRole.ToString();
        after.Metadata["AgentCommandConstraints"] = constraints ?? string.Empty;
        after.Metadata["AgentCommandPlannerSummary"] = plannerSummary ?? string.Empty;
        after.Metadata["AgentCommandPlannedSkills"] = JsonSerializer.Serialize(plannedSkills, JsonOptions);
        after.Metadata["AgentCommandPlannedTools"] = JsonSerializer.Serialize(plannedTools, JsonOptions);
        after.Metadata["AgentCommandPlannedConcepts"] = JsonSerializer.Serialize(plannedConcepts, JsonOptions);
        // GUIDs are written in hyphenated "D" form, which TryParseGuid reads back.
        after.Metadata["AgentCommandLinkedCodeNotes"] = JsonSerializer.Serialize(linkedCodeNoteNodeIds.Select(id => id.ToString("D")).ToList(), JsonOptions);
        after.Metadata["AgentCommandWorkItems"] = JsonSerializer.Serialize(linkedWorkItemIds.Select(id => id.ToString("D")).ToList(), JsonOptions);
        after.Metadata["memoColor"] = GetMemoColor(status, mode);
        after.Metadata["memoIcon"] = GetMemoIcon(mode);

        if (linkedMissionId.HasValue)
        {
            after.Metadata["AgentCommandMissionId"] = linkedMissionId.Value.ToString("D");
        }

        if (lastExecutedAtUtc.HasValue)
        {
            // Stored as a UTC round-trip ("O") string so ReadDateTime can restore it exactly.
            after.Metadata["AgentCommandLastExecutedAtUtc"] = lastExecutedAtUtc.Value.ToUniversalTime().ToString("O");
        }

        // The comparison runs before UpdatedAt is touched; otherwise every call would look like a
        // change and trigger a replace.
        if (NodesEquivalent(before, after))
        {
            return false;
        }

        after.UpdatedAt = DateTime.UtcNow;
        return _codeMaster.ReplaceNode(after);
    }

    /// <summary>
    /// Turns user-edited memo text into a full patch. Constraints, planner summary and lists are
    /// taken from the text as parsed, so deleting a section from the text clears it. Status and
    /// links are not in the patch and are kept. Mode and role fall back to the stored node when the
    /// text has no parsable value.
    /// </summary>
    public bool UpdateAgentCommandFromRawContent(Guid nodeId, string title, string rawResponse, string description = "Update agent command raw content")
    {
        var before = _codeMaster.GetNodeClone(nodeId);
        if (!IsAgentCommandNode(before))
        {
            return false;
        }

        var parsed = ParseMemoSections(rawResponse);
        // Text that starts directly with a heading has no leading objective, so a looser scan of
        // the Mode and Requested Role sections is tried instead.
        var objective = string.IsNullOrWhiteSpace(parsed.Objective)
            ? ExtractLooseObjective(rawResponse)
            : parsed.Objective;
        var mode = Enum.TryParse(parsed.Mode, ignoreCase: true, out AgentCommandMode parsedMode)
            ? parsedMode
            : GetMode(before);
        var requestedRole = Enum.TryParse(parsed.RequestedRole, ignoreCase: true, out AgentRole parsedRole)
            ? parsedRole
            : GetRequestedRole(before);

        return UpdateAgentCommand(nodeId, new AgentCommandPatch(
            Title: title,
            Objective: objective,
            Constraints: parsed.Constraints,
            Mode: mode,
            RequestedRole: requestedRole,
            PlannerSummary: parsed.PlannerSummary,
            PlannedSkills: parsed.PlannedSkills,
            PlannedTools: parsed.PlannedTools,
            PlannedConcepts: parsed.PlannedConcepts), description);
    }

    /// <summary>
    /// Gathers objective text from lines above any heading and from the Mode and Requested Role
    /// sections. Each of those two sections loses its first non-blank line, which holds the enum
    /// value. Example: "## Mode\nTask\nFix the build" skips "Task" and returns "Fix the build".
    /// Every other section is ignored.
    /// </summary>
    private static string ExtractLooseObjective(string? response)
    {
        if (string.IsNullOrWhiteSpace(response))
        {
            return string.Empty;
        }

        var normalized = response.Replace("\r\n", "\n", StringComparison.Ordinal);
        var lines = normalized.Split('\n');
        var buffer = new List<string>();
        var sectionCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        string? currentSection = null;

        foreach (var raw in lines)
        {
            var trimmed = raw.Trim();
            if (trimmed.StartsWith("## ", StringComparison.Ordinal))
            {
                currentSection = trimmed[3..].Trim();
                continue;
            }

            if (string.IsNullOrWhiteSpace(currentSection))
            {
                // Leading blank lines are skipped, but blanks after content are kept to preserve
                // paragraph breaks.
                if (!string.IsNullOrWhiteSpace(trimmed) || buffer.Count > 0)
                {
                    buffer.Add(raw);
                }
                continue;
            }

            if (!currentSection.Equals("Mode", StringComparison.OrdinalIgnoreCase) &&
                !currentSection.Equals("Requested Role", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(trimmed))
            {
                if (buffer.Count > 0)
                {
                    buffer.Add(string.Empty);
                }
                continue;
            }

            // Counts are keyed by section name, so a repeated "## Mode" heading does not skip its
            // first line again.
            sectionCounts.TryGetValue(currentSection, out var seen);
            sectionCounts[currentSection] = seen + 1;

            // First line in each control section is structural and should not leak into Objective.
            if (seen == 0)
            {
                continue;
            }

            buffer.Add(raw);
        }

        return string.Join("\n", buffer).Trim();
    }

    /// <summary>
    /// CRLF is normalized first, since AppendLine in BuildMemoBody may write "\r\n". After
    /// trimming, a heading must start with "## " including the space; "##Mode" is ordinary text.
    /// Section names match case-insensitively, and a repeated heading appends to the same section.
    /// Lines before the first heading form the objective.
    /// </summary>
    private static ParsedMemoSections ParseMemoSections(string? response)
    {
        if (string.IsNullOrWhiteSpace(response))
        {
            return new ParsedMemoSections(
                string.Empty, string.Empty, string.Empty, string.Empty, string.Empty,
                Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>());
        }

        var normalized = response.Replace("\r\n", "\n", StringComparison.Ordinal);
        var lines = normalized.Split('\n');
        var sections = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var objectiveBuffer = new StringBuilder();
        string? currentSection = null;

        foreach (var rawLine in lines)
        {
            var trimmed = rawLine.Trim();
            if (trimmed.StartsWith("## ", StringComparison.Ordinal))
            {
                currentSection = trimmed[3..].Trim();
                if (!sections.ContainsKey(currentSection))
                {
                    // The section is registered even when empty, so a heading followed by nothing
                    // still reads as present but blank.
                    sections[currentSection] = [];
                }

                continue;
            }

            if (string.IsNullOrWhiteSpace(currentSection))
            {
                objectiveBuffer.AppendLine(rawLine);
                continue;
            }

            sections[currentSection].Add(rawLine);
        }

        return new ParsedMemoSections(
            Objective: objectiveBuffer.ToString().Trim(),
            Constraints: ReadTextSection(sections, "Constraints"),
            Mode: ReadTextSection(sections, "Mode"),
            RequestedRole: ReadTextSection(sections, "Requested Role"),
            PlannerSummary: ReadTextSection(sections, "Planner Summary"),
            PlannedSkills: ReadListSection(sections, "Planned Skills"),
            PlannedTools: ReadListSection(sections, "Planned Tools"),
            PlannedConcepts: ReadListSection(sections, "Planned Concepts"));
    }

    /// <summary>
    /// Lines are joined and trimmed as a whole, which removes the blank separator lines that
    /// BuildMemoBody places between sections.
    /// </summary>
    private static string ReadTextSection(IReadOnlyDictionary<string, List<string>> sections, string key)
    {
        if (!sections.TryGetValue(key, out var lines) || lines.Count == 0)
        {
            return string.Empty;
        }

        return string.Join("\n", lines).Trim();
    }

    /// <summary>
    /// Example: lines "- Build", "* build" and "Test" yield ["Build", "Test"]: bullets are
    /// stripped, blanks dropped and duplicates compared case-insensitively. Only one leading "- "
    /// or "* " is removed.
    /// </summary>
    private static IReadOnlyList<string> ReadListSection(IReadOnlyDictionary<string, List<string>> sections, string key)
    {
        if (!sections.TryGetValue(key, out var lines) || lines.Count == 0)
        {
            return Array.Empty<string>();
        }

        return lines
            .Select(line => line.Trim())
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Select(line => line.StartsWith("- ", StringComparison.Ordinal) || line.StartsWith("* ", StringComparison.Ordinal)
                ? line[2..].Trim()
                : line)
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Writes the objective without a heading, then sections in a fixed order, each separated by
    /// blank lines. Blank text sections and empty lists are omitted, while Mode and Requested Role
    /// always appear because they come from enum values. ParseMemoSections reads this layout back.
    /// </summary>
    private static string BuildMemoBody(
        string objective,
        string? constraints,
        AgentCommandMode mode,
        AgentRole requestedRole,
        string? plannerSummary,
        IReadOnlyList<string>? plannedSkills,
        IReadOnlyList<string>? plannedTools,
        IReadOnlyList<string>? plannedConcepts)
    {
        var builder = new StringBuilder();
        var trimmedObjective = (objective ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(trimmedObjective))
        {
            builder.AppendLine(trimmedObjective);
        }

        AppendSection(builder, "Constraints", constraints);
        AppendSection(builder, "Mode", mode.ToString());
        AppendSection(builder, "Requested Role", requestedRole.ToString());
        AppendSection(builder, "Planner Summary", plannerSummary);
        AppendListSection(builder, "Planned Skills", plannedSkills);
        AppendListSection(builder, "Planned Tools", plannedTools);
        AppendListSection(builder, "Planned Concepts", plannedConcepts);

        return builder.ToString().Trim();
    }

    private static void AppendSection(StringBuilder builder, string title, string? value)
    {
        var normalized = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return;
        }

        // The separator is only added after earlier content, so the body never begins with blank
        // lines.
        if (builder.Length > 0)
        {
            builder.AppendLine();
            builder.AppendLine();
        }

        builder.Append("## ").AppendLine(title);
        builder.AppendLine(normalized);
    }

    /// <summary>
    /// Items are prefixed with "- ", which ReadListSection strips when reading. Items are written
    /// as given, so trimming and de-duplication must happen before this call.
    /// </summary>
    private static void AppendListSection(StringBuilder builder, string title, IReadOnlyList<string>? values)
    {
        if (values is null || values.Count == 0)
        {
            return;
        }

        if (builder.Length > 0)
        {
            builder.AppendLine();
            builder.AppendLine();
        }

        builder.Append("## ").AppendLine(title);
        foreach (var item in values)
        {
            builder.Append("- ").AppendLine(item);
        }
    }

    /// <summary>
    /// A null sequence or null items are treated as empty, and blank items are dropped.
    /// </summary>
    private static List<string> NormalizeList(IEnumerable<string>? values)
    {
        return (values ?? Array.Empty<string>())
            .Select(value => (value ?? string.Empty).Trim())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Guid.Empty and duplicates are removed; the first occurrence keeps its position.
    /// </summary>
    private static List<Guid> NormalizeGuidList(IEnumerable<Guid>? values)
    {
        return (values ?? Array.Empty<Guid>())
            .Where(value => value != Guid.Empty)
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Missing or blank keys, malformed JSON and a JSON null all produce an empty list rather than
    /// an exception.
    /// </summary>
    private static IReadOnlyList<string> ReadStringList(NodeModel? node, string key)
    {
        var raw = TryGetMetadata(node, key);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return Array.Empty<string>();
        }

        try
        {
            return JsonSerializer.Deserialize<List<string>>(raw, JsonOptions) ?? new List<string>();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Entries that fail to parse as GUIDs are dropped silently.
    /// </summary>
    private static IReadOnlyList<Guid> ReadGuidList(NodeModel? node, string key)
    {
        return ReadStringList(node, key)
            .Select(TryParseGuid)
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .ToList();
    }

    /// <summary>
    /// The parsed value is converted to UTC, so a stored "O" string with a Z suffix comes back as
    /// the same instant.
    /// </summary>
    private static DateTime? ReadDateTime(string? raw)
    {
        return DateTime.TryParse(raw, out var value)
            ? value.ToUniversalTime()
            : null;
    }

    /// <summary>
    /// Blank values count as missing, which sends the getters to their defaults.
    /// </summary>
    private static string? TryGetMetadata(NodeModel? node, string key)
    {
        if (node?.Metadata is null)
        {
            return null;
        }

        return node.Metadata.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : null;
    }

    /// <summary>
    /// Parsing ignores case; null or unknown text returns the fallback.
    /// </summary>
    private static TEnum ReadEnum<TEnum>(string? raw, TEnum fallback) where TEnum : struct, Enum
    {
        return Enum.TryParse<TEnum>(raw, ignoreCase: true, out var value)
            ? value
            : fallback;
    }

    private static Guid? TryParseGuid(string? raw)
    {
        return Guid.TryParse(raw, out var value) ? value : null;
    }

    /// <summary>
    /// Any difference in any serialized property counts as a change, including Metadata values and
    /// body text.
    /// </summary>
    private static bool NodesEquivalent(NodeModel before, NodeModel after)
    {
        var beforeJson = JsonSerializer.Serialize(before, JsonOptions);
        var afterJson = JsonSerializer.Serialize(after, JsonOptions);
        return string.Equals(beforeJson, afterJson, StringComparison.Ordinal);
    }

    /// <summary>
    /// Example: Planned with Coding gives "violet", Planned with any other mode gives "sky". Draft
    /// and any unlisted status fall to "gray".
    /// </summary>
    private static string GetMemoColor(AgentCommandStatus status, AgentCommandMode mode)
    {
        return status switch
        {
            AgentCommandStatus.Planned => mode == AgentCommandMode.Coding ? "violet" : "sky",
            AgentCommandStatus.Ready => "sky",
            AgentCommandStatus.Running => "amber",
            AgentCommandStatus.Completed => "mint",
            AgentCommandStatus.Failed or AgentCommandStatus.Cancelled => "rose",
            _ => "gray"
        };
    }

    /// <summary>
    /// Every mode maps to the same icon.
    /// </summary>
    private static string GetMemoIcon(AgentCommandMode mode)
    {
        return "robot";
    }

    /// <summary>
    /// ParseMemoSections fills every text field with an empty string and every list with an empty
    /// list when its section is absent, never null. Mode and RequestedRole stay as raw text, and
    /// callers parse them.
    /// </summary>
    private sealed record ParsedMemoSections(
        string Objective,
        string Constraints,
        string Mode,
        string RequestedRole,
        string PlannerSummary,
        IReadOnlyList<string> PlannedSkills,
        IReadOnlyList<string> PlannedTools,
        IReadOnlyList<string> PlannedConcepts);
}
