/*
 * Turns a Template Studio canvas into a template manifest. Compile fills in defaults on the draft,
 * sorts the canvas nodes by Z, then Y, then X, and splits them into input nodes (studio type
 * "template.input") and content nodes. Each group becomes manifest entries built from node
 * metadata. Missing values are derived from the node title, content type or studio type, and
 * duplicates are reported and dropped. The finished manifest is then checked by the injected
 * CanvasTemplateValidator, whose issues are appended after the studio's own. Compile also uses the
 * public slug, studio-type and compile-target helpers, so changing their mappings changes compiled
 * output.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Keeps no state beyond the validator, so one instance can compile any number of drafts; Compile
/// does, however, write normalized values back into the draft it is given.
/// </summary>
public sealed class CanvasTemplateStudioCompilerService
{
    /// <summary>
    /// Metadata keys read from canvas nodes; StudioNodeTypeKey, TemplateRoleKey and
    /// CompileTargetKey are also written into each compiled node's metadata.
    /// </summary>
    public const string StudioNodeTypeKey = "studioNodeType";
    public const string TemplateNodeIdKey = "templateNodeId";
    public const string TemplateRoleKey = "templateRole";
    public const string CompileTargetKey = "compileTarget";
    /// <summary>
    /// Read only from input nodes; each of these keys feeds one field of
    /// CanvasTemplateInputManifest in BuildInputs.
    /// </summary>
    public const string InputKeyMetadataKey = "inputKey";
    public const string InputTypeMetadataKey = "inputType";
    public const string InputDescriptionMetadataKey = "inputDescription";
    public const string InputPlaceholderMetadataKey = "inputPlaceholder";
    public const string InputDefaultValueMetadataKey = "inputDefaultValue";
    public const string InputRequiredMetadataKey = "inputRequired";
    public const string InputOptionsMetadataKey = "inputOptions";

    private readonly CanvasTemplateValidator _validator;

    public CanvasTemplateStudioCompilerService(CanvasTemplateValidator validator)
    {
        _validator = validator;
    }

    /// <summary>
    /// Returns the manifest, its indented JSON and all issues together. The manifest is produced
    /// even when issues exist, so callers must inspect Issues before using it. A null node list
    /// compiles as empty, and null entries are skipped.
    /// </summary>
    public CanvasTemplateStudioCompileResult Compile(CanvasTemplateStudioDraft draft, IReadOnlyList<NodeModel> nodes)
    {
        var issues = new List<CanvasTemplateValidationIssue>();
        // Mutates and returns the caller's draft, or a fresh default when draft is null, so the
        // filled-in defaults are visible to the caller afterwards.
        var normalizedDraft = CreateNormalizedDraft(draft);
        // Lower Z values come first, and within a layer nodes are read top to bottom, then left to
        // right; this order decides which of two nodes with the same key or id is kept.
        var orderedNodes = (nodes ?? Array.Empty<NodeModel>())
            .Where(node => node != null)
            .OrderBy(node => node.PositionZ)
            .ThenBy(node => node.PositionY)
            .ThenBy(node => node.PositionX)
            .ToList();
        if (string.IsNullOrWhiteSpace(normalizedDraft.TemplateId))
        {
            issues.Add(new CanvasTemplateValidationIssue("studio.templateId", "Template Studio draft must define a template id."));
        }

        if (string.IsNullOrWhiteSpace(normalizedDraft.TemplateTitle))
        {
            issues.Add(new CanvasTemplateValidationIssue("studio.templateTitle", "Template Studio draft must define a template title."));
        }

        // Matching uses the trimmed metadata value, ignoring case. Every node that is not an input
        // becomes a template node, including one with no studio type at all.
        var inputNodes = orderedNodes
            .Where(node => string.Equals(ReadMetadata(node, StudioNodeTypeKey), "template.input", StringComparison.OrdinalIgnoreCase))
            .ToList();
        var templateNodes = orderedNodes
            .Where(node => !string.Equals(ReadMetadata(node, StudioNodeTypeKey), "template.input", StringComparison.OrdinalIgnoreCase))
            .ToList();

        var inputs = BuildInputs(inputNodes, issues);
        var nodesManifest = BuildTemplateNodes(templateNodes, issues);
        var manifest = new CanvasTemplateManifest
        {
            Id = normalizedDraft.TemplateId,
            Version = normalizedDraft.Version,
            Tier = normalizedDraft.Tier,
            Status = normalizedDraft.Status,
            BoardTitle = string.IsNullOrWhiteSpace(normalizedDraft.BoardTitle)
                ? normalizedDraft.TemplateTitle
                : normalizedDraft.BoardTitle,
            Inputs = inputs,
            Nodes = nodesManifest
        };

        // Validator issues are appended after the studio issues, so the duplicate reports from
        // BuildInputs and BuildTemplateNodes come first in the list.
        var validation = _validator.ValidateTemplateManifest(manifest);
        issues.AddRange(validation.Issues);

        return new CanvasTemplateStudioCompileResult
        {
            Template = manifest,
            ManifestJson = JsonSerializer.Serialize(manifest, JsonOptions),
            Issues = issues
        };
    }

    /// <summary>
    /// Title falls back to a fixed name, and the id is its slug; for example, board title "Sales
    /// Plan" gives id "sales-plan".
    /// </summary>
    public CanvasTemplateStudioDraft CreateDefaultDraft(string? boardTitle = null)
    {
        var title = string.IsNullOrWhiteSpace(boardTitle) ? "Template Studio Draft" : boardTitle.Trim();
        return new CanvasTemplateStudioDraft
        {
            TemplateTitle = title,
            TemplateId = Slugify(title),
            BoardTitle = title
        };
    }

    /// <summary>
    /// Lowercases the value, replaces each run of characters outside a-z and 0-9 with one dash, and
    /// trims edge dashes; for example, "  My Template!! v2 " becomes "my-template-v2". Non-ASCII
    /// letters also become dashes. Input with no ASCII letter or digit yields the fixed fallback,
    /// so the result is never empty.
    /// </summary>
    public string Slugify(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "template-studio-draft";
        }

        var normalized = value.Trim().ToLowerInvariant();
        normalized = Regex.Replace(normalized, "[^a-z0-9]+", "-");
        normalized = Regex.Replace(normalized, "-+", "-").Trim('-');
        return string.IsNullOrWhiteSpace(normalized) ? "template-studio-draft" : normalized;
    }

    /// <summary>
    /// Maps a canvas content type to a studio type, ignoring case; a null node and any unlisted
    /// type both become "template.note".
    /// </summary>
    public string GetDefaultStudioNodeType(NodeModel? node)
    {
        if (node == null)
        {
            return "template.note";
        }

        var normalized = (node.ContentType ?? string.Empty).Trim().ToLowerInvariant();
        return normalized switch
        {
            "aiprompt" => "template.prompt",
            "output" => "template.output",
            "checklist" => "template.checklist",
            "section" => "template.section",
            _ => "template.note"
        };
    }

    /// <summary>
    /// A blank studio type is first derived from the node's content type. Listed studio types map
    /// to fixed targets, such as "template.knowledge" to "memo". Anything else, including
    /// "template.note", keeps the node's own untrimmed ContentType, so a note node of type "code"
    /// compiles to "code"; without a node or content type the result is "note".
    /// </summary>
    public string GetDefaultCompileTarget(string studioNodeType, NodeModel? node = null)
    {
        var normalized = (studioNodeType ?? string.Empty).Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            normalized = GetDefaultStudioNodeType(node);
        }

        return normalized switch
        {
            "template.input" => "input",
            "template.prompt" => "aiPrompt",
            "template.output" => "output",
            "template.knowledge" => "memo",
            "template.checklist" => "checklist",
            "template.section" => "section",
            _ => string.IsNullOrWhiteSpace(node?.ContentType) ? "note" : node!.ContentType
        };
    }

    /// <summary>
    /// Uses the same studio-type keys as GetDefaultCompileTarget, with null and unlisted types
    /// shown as "Note".
    /// </summary>
    public string GetDisplayRoleLabel(string? studioNodeType)
    {
        return (studioNodeType ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "template.input" => "Input",
            "template.prompt" => "Prompt",
            "template.output" => "Output",
            "template.knowledge" => "Knowledge",
            "template.section" => "Section",
            "template.checklist" => "Checklist",
            _ => "Note"
        };
    }

    /// <summary>
    /// Fills blank fields with defaults and trims the rest, in place. TemplateTitle is set first
    /// because TemplateId and BoardTitle fall back to it. An explicit TemplateId is also slugified,
    /// so "My Id" becomes "my-id".
    /// </summary>
    private CanvasTemplateStudioDraft CreateNormalizedDraft(CanvasTemplateStudioDraft? draft)
    {
        if (draft == null)
        {
            return CreateDefaultDraft();
        }

        draft.TemplateTitle = string.IsNullOrWhiteSpace(draft.TemplateTitle) ? "Template Studio Draft" : draft.TemplateTitle.Trim();
        draft.TemplateId = string.IsNullOrWhiteSpace(draft.TemplateId)
            ? Slugify(draft.TemplateTitle)
            : Slugify(draft.TemplateId);
        draft.Category = string.IsNullOrWhiteSpace(draft.Category) ? "custom" : draft.Category.Trim();
        draft.Version = string.IsNullOrWhiteSpace(draft.Version) ? "0.1.0" : draft.Version.Trim();
        draft.Tier = string.IsNullOrWhiteSpace(draft.Tier) ? "draft" : draft.Tier.Trim();
        draft.Status = string.IsNullOrWhiteSpace(draft.Status) ? "draft" : draft.Status.Trim();
        draft.BoardTitle = string.IsNullOrWhiteSpace(draft.BoardTitle) ? draft.TemplateTitle : draft.BoardTitle.Trim();
        return draft;
    }

    /// <summary>
    /// Produces one input per node with a distinct key, taken from inputKey metadata or else from
    /// the slugified title. Keys compare ignoring case, so a later "Topic" after "topic" is
    /// reported and dropped while the earlier one is kept.
    /// </summary>
    private List<CanvasTemplateInputManifest> BuildInputs(IReadOnlyList<NodeModel> inputNodes, List<CanvasTemplateValidationIssue> issues)
    {
        var inputs = new List<CanvasTemplateInputManifest>();
        var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var node in inputNodes)
        {
            var title = GetNodeTitle(node);
            var key = ReadMetadata(node, InputKeyMetadataKey);
            if (string.IsNullOrWhiteSpace(key))
            {
                key = Slugify(title);
            }

            if (!seenKeys.Add(key))
            {
                issues.Add(new CanvasTemplateValidationIssue("studio.input.duplicate", $"Template Studio input '{key}' is duplicated."));
                continue;
            }

            // Description falls back to the node's Response text. Required is true only when the
            // metadata parses as boolean true (e.g. "True"), so "yes" or "1" leave it false.
            inputs.Add(new CanvasTemplateInputManifest
            {
                Key = key,
                Type = NormalizeInputType(ReadMetadata(node, InputTypeMetadataKey)),
                Label = string.IsNullOrWhiteSpace(title) ? key : title,
                Description = ReadMetadata(node, InputDescriptionMetadataKey, node.Response),
                Placeholder = ReadMetadata(node, InputPlaceholderMetadataKey),
                DefaultValue = ReadMetadata(node, InputDefaultValueMetadataKey),
                Required = bool.TryParse(ReadMetadata(node, InputRequiredMetadataKey), out var required) && required,
                Options = ParseInputOptions(ReadMetadata(node, InputOptionsMetadataKey))
            });
        }

        return inputs;
    }

    /// <summary>
    /// Turns each non-input node into one manifest node, taking id, role and compile target from
    /// metadata when set and deriving them otherwise. Ids compare ignoring case; a later duplicate
    /// is reported and skipped.
    /// </summary>
    private List<CanvasTemplateNodeManifest> BuildTemplateNodes(IReadOnlyList<NodeModel> nodes, List<CanvasTemplateValidationIssue> issues)
    {
        var templateNodes = new List<CanvasTemplateNodeManifest>();
        var seenNodeIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var nodeIndex = 1;

        foreach (var node in nodes)
        {
            var studioNodeType = ReadMetadata(node, StudioNodeTypeKey);
            if (string.IsNullOrWhiteSpace(studioNodeType))
            {
                studioNodeType = GetDefaultStudioNodeType(node);
            }

            var nodeId = ReadMetadata(node, TemplateNodeIdKey);
            // Without an explicit id the slugified title is used; untitled nodes all slug to the
            // same fallback id, so only the first untitled node without templateNodeId is kept.
            if (string.IsNullOrWhiteSpace(nodeId))
            {
                nodeId = Slugify(GetNodeTitle(node));
            }

            if (string.IsNullOrWhiteSpace(nodeId))
            {
                nodeId = $"node-{nodeIndex++}";
            }

            if (!seenNodeIds.Add(nodeId))
            {
                issues.Add(new CanvasTemplateValidationIssue("studio.node.duplicate", $"Template Studio node '{nodeId}' is duplicated."));
                continue;
            }

            var compileTarget = ReadMetadata(node, CompileTargetKey);
            if (string.IsNullOrWhiteSpace(compileTarget))
            {
                compileTarget = GetDefaultCompileTarget(studioNodeType, node);
            }

            // The default role is the studio type with "template." removed; for example,
            // "template.prompt" gives "prompt".
            var templateRole = ReadMetadata(node, TemplateRoleKey);
            if (string.IsNullOrWhiteSpace(templateRole))
            {
                templateRole = studioNodeType.Replace("template.", string.Empty, StringComparison.OrdinalIgnoreCase);
            }

            // The source content type is stored under its own key because the manifest node's
            // ContentType is replaced by the compile target.
            var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [TemplateRoleKey] = templateRole,
                [StudioNodeTypeKey] = studioNodeType,
                [CompileTargetKey] = compileTarget,
                ["studioSourceContentType"] = node.ContentType ?? "note"
            };

            // Non-positive sizes become 340 by 220, so compiled nodes meet the validator's
            // positive-size rule.
            templateNodes.Add(new CanvasTemplateNodeManifest
            {
                Id = nodeId,
                ContentType = compileTarget,
                Title = GetNodeTitle(node),
                Body = node.Response ?? string.Empty,
                X = node.PositionX,
                Y = node.PositionY,
                Z = node.PositionZ,
                Width = node.Width <= 0 ? 340 : node.Width,
                Height = node.Height <= 0 ? 220 : node.Height,
                Metadata = metadata
            });
        }

        return templateNodes;
    }

    /// <summary>
    /// The title is the node's trimmed Prompt; a blank prompt gives an empty title.
    /// </summary>
    private static string GetNodeTitle(NodeModel node)
    {
        if (!string.IsNullOrWhiteSpace(node.Prompt))
        {
            return node.Prompt.Trim();
        }

        return string.Empty;
    }

    /// <summary>
    /// Blank or whitespace metadata counts as missing. The fallback is trimmed too, and an absent
    /// fallback yields an empty string, so callers never receive null.
    /// </summary>
    private static string ReadMetadata(NodeModel node, string key, string? fallback = null)
    {
        if (node?.Metadata != null && node.Metadata.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
        {
            return value.Trim();
        }

        return fallback?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Only "select" and "textarea" are kept, ignoring case; anything else, blank included, becomes
    /// "text", so compiled inputs pass the validator's input type check.
    /// </summary>
    private static string NormalizeInputType(string? value)
    {
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        return normalized switch
        {
            "select" => "select",
            "textarea" => "textarea",
            _ => "text"
        };
    }

    /// <summary>
    /// Each non-blank line is "value|label", split at the first bar only. For example, "us|United
    /// States" gives value "us" and label "United States", "ca" uses "ca" for both, and "a|b|c"
    /// gets label "b|c". A line such as "|x" is skipped because its value is empty.
    /// </summary>
    private static List<CanvasTemplateInputOptionManifest> ParseInputOptions(string? raw)
    {
        var options = new List<CanvasTemplateInputOptionManifest>();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return options;
        }

        var lines = raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var line in lines)
        {
            var parts = line.Split('|', 2, StringSplitOptions.TrimEntries);
            var value = parts[0];
            var label = parts.Length > 1 && !string.IsNullOrWhiteSpace(parts[1]) ? parts[1] : value;
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            options.Add(new CanvasTemplateInputOptionManifest
            {
                Value = value,
                Label = label
            });
        }

        return options;
    }

    /// <summary>
    /// Indented so ManifestJson is readable; one instance is shared by every Compile call.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };
}
