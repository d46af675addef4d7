/*
 * Checks template catalogs, single template manifests and the nodes produced when a template is
 * instantiated. Every problem is collected as a coded issue instead of stopping at the first.
 * ValidateCatalog runs ValidateTemplateManifest on each template and merges the issues.
 * ValidateInstantiation checks required inputs, unresolved variables through the injected
 * CanvasTemplateVariableResolver, and the source metadata that instantiated nodes must carry.
 * Supported input and content types are fixed sets compared ignoring case.
 */
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services;

public sealed class CanvasTemplateValidator
{
    /// <summary>
    /// Input types accepted by ValidateTemplateManifest; the comparer ignores case, so "Select"
    /// passes.
    /// </summary>
    private static readonly HashSet<string> SupportedInputTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "text",
        "textarea",
        "select"
    };

    /// <summary>
    /// Content types a template node or instantiated node may use; the comparer ignores case, so
    /// "aiprompt" matches "aiPrompt".
    /// </summary>
    private static readonly HashSet<string> SupportedContentTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "text",
        "note",
        "memo",
        "markdown",
        "code",
        "checklist",
        "section",
        "aiPrompt",
        "link",
        "output",
        "status",
        "image",
        "file",
        "directory"
    };

    private readonly CanvasTemplateVariableResolver _variableResolver;

    public CanvasTemplateValidator(CanvasTemplateVariableResolver variableResolver)
    {
        _variableResolver = variableResolver;
    }

    /// <summary>
    /// Null or blank types are rejected before the set lookup.
    /// </summary>
    public bool IsSupportedInputType(string? type)
    {
        return !string.IsNullOrWhiteSpace(type) && SupportedInputTypes.Contains(type);
    }

    public bool IsSupportedContentType(string? contentType)
    {
        return !string.IsNullOrWhiteSpace(contentType) && SupportedContentTypes.Contains(contentType);
    }

    /// <summary>
    /// Catalog-level checks come first, then each launcher, then every template's own issues in
    /// catalog order. A launcher missing both id and label yields two issues.
    /// </summary>
    public CanvasTemplateValidationResult ValidateCatalog(CanvasTemplateCatalogManifest catalog)
    {
        var result = new CanvasTemplateValidationResult();

        if (string.IsNullOrWhiteSpace(catalog.SchemaVersion))
        {
            result.Add("catalog.schemaVersion", "Catalog schemaVersion is required.");
        }

        foreach (var launcher in catalog.Launchers)
        {
            if (string.IsNullOrWhiteSpace(launcher.Id))
            {
                result.Add("launcher.id", "Launcher id is required.");
            }

            if (string.IsNullOrWhiteSpace(launcher.Label))
            {
                result.Add("launcher.label", $"Launcher '{launcher.Id}' must have a label.");
            }
        }

        foreach (var template in catalog.Templates)
        {
            var templateValidation = ValidateTemplateManifest(template);
            foreach (var issue in templateValidation.Issues)
            {
                result.Issues.Add(issue);
            }
        }

        return result;
    }

    /// <summary>
    /// Each rule adds its own coded issue rather than stopping early. Duplicate keys and ids are
    /// grouped ignoring case and reported once per key, so inputs keyed "topic", "Topic" and
    /// "TOPIC" give one duplicate issue. Blank keys are left out of that grouping and reported by
    /// the per-item checks instead.
    /// </summary>
    public CanvasTemplateValidationResult ValidateTemplateManifest(CanvasTemplateManifest template)
    {
        var result = new CanvasTemplateValidationResult();

        if (string.IsNullOrWhiteSpace(template.Id))
        {
            result.Add("template.id", "Template id is required.");
        }

        if (string.IsNullOrWhiteSpace(template.Version))
        {
            result.Add("template.version", $"Template '{template.Id}' must define a version.");
        }

        if (string.IsNullOrWhiteSpace(template.BoardTitle))
        {
            result.Add("template.boardTitle", $"Template '{template.Id}' must define a boardTitle.");
        }

        var duplicateInputKeys = template.Inputs
            .Where(input => !string.IsNullOrWhiteSpace(input.Key))
            .GroupBy(input => input.Key, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToList();

        foreach (var duplicateKey in duplicateInputKeys)
        {
            result.Add("template.inputs.duplicate", $"Template '{template.Id}' contains duplicate input key '{duplicateKey}'.");
        }

        // Each input is checked independently, so one input can add key, label and type issues at
        // once.
        foreach (var input in template.Inputs)
        {
            if (string.IsNullOrWhiteSpace(input.Key))
            {
                result.Add("template.input.key", $"Template '{template.Id}' contains an input with no key.");
            }

            if (string.IsNullOrWhiteSpace(input.Label))
            {
                result.Add("template.input.label", $"Template '{template.Id}' input '{input.Key}' must define a label.");
            }

            if (!IsSupportedInputType(input.Type))
            {
                result.Add("template.input.type", $"Template '{template.Id}' input '{input.Key}' uses unsupported type '{input.Type}'.");
            }
        }

        var duplicateNodeIds = template.Nodes
            .Where(node => !string.IsNullOrWhiteSpace(node.Id))
            .GroupBy(node => node.Id, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToList();

        foreach (var duplicateNodeId in duplicateNodeIds)
        {
            result.Add("template.nodes.duplicate", $"Template '{template.Id}' contains duplicate node id '{duplicateNodeId}'.");
        }

        foreach (var node in template.Nodes)
        {
            if (string.IsNullOrWhiteSpace(node.Id))
            {
                result.Add("template.node.id", $"Template '{template.Id}' contains a node without an id.");
            }

            if (!IsSupportedContentType(node.ContentType))
            {
                result.Add("template.node.contentType", $"Template '{template.Id}' node '{node.Id}' uses unsupported contentType '{node.ContentType}'.");
            }

            // Zero or negative width or height is rejected; the same rule is applied again to
            // instantiated nodes.
            if (node.Width <= 0 || node.Height <= 0)
            {
                result.Add("template.node.size", $"Template '{template.Id}' node '{node.Id}' must have positive width and height.");
            }
        }

        return result;
    }

    /// <summary>
    /// Checks the result of instantiating template through the given launcher and option. It covers
    /// required inputs, unresolved variables in the board title and in every node's title, body and
    /// metadata values, and the provenance metadata on the nodes.
    /// </summary>
    public CanvasTemplateValidationResult ValidateInstantiation(
        CanvasLauncherManifest launcher,
        CanvasTemplateOptionManifest option,
        CanvasTemplateManifest template,
        IReadOnlyDictionary<string, string> inputValues,
        string boardTitle,
        IReadOnlyList<NodeModel> nodes)
    {
        var result = new CanvasTemplateValidationResult();

        foreach (var input in template.Inputs)
        {
            // A missing key leaves value null, which counts as blank, so an absent required input
            // and an empty one are reported alike.
            inputValues.TryGetValue(input.Key, out var value);
            if (input.Required && string.IsNullOrWhiteSpace(value))
            {
                result.Add("instantiation.requiredInput", $"Template '{template.Id}' requires input '{input.Key}'.");
            }
        }

        AddUnresolvedVariableIssues(result, "instantiation.boardTitle", boardTitle, $"Board title for template '{template.Id}' contains unresolved variables.");

        foreach (var node in nodes)
        {
            if (!IsSupportedContentType(node.ContentType))
            {
                result.Add("instantiation.contentType", $"Instantiated node '{node.Id}' uses unsupported contentType '{node.ContentType}'.");
            }

            if (node.Width <= 0 || node.Height <= 0)
            {
                result.Add("instantiation.nodeSize", $"Instantiated node '{node.Id}' must have positive width and height.");
            }

            AddUnresolvedVariableIssues(result, "instantiation.nodePrompt", node.Prompt, $"Instantiated node '{node.Id}' contains unresolved variables in title.");
            AddUnresolvedVariableIssues(result, "instantiation.nodeBody", node.Response, $"Instantiated node '{node.Id}' contains unresolved variables in body.");

            foreach (var entry in node.Metadata)
            {
                AddUnresolvedVariableIssues(result, "instantiation.nodeMetadata", entry.Value, $"Instantiated node '{node.Id}' contains unresolved variables in metadata '{entry.Key}'.");
            }
        }

        // Only the first node is checked for the option id, and only when the option has one. With
        // no nodes the read value is empty, so a non-empty option id is then reported as not
        // preserved.
        var optionMetadata = nodes.Count > 0 ? GetMetadataValue(nodes[0], "sourceOptionId") : string.Empty;
        if (!string.IsNullOrWhiteSpace(option?.Id) && !string.Equals(optionMetadata, option.Id, StringComparison.OrdinalIgnoreCase))
        {
            result.Add("instantiation.optionMetadata", $"Instantiated nodes for template '{template.Id}' did not preserve option metadata.");
        }

        // These checks apply to every node, compare ignoring case, and treat a missing key as
        // empty; with no nodes Any is false, so none of them add an issue.
        if (nodes.Any(node => !string.Equals(GetMetadataValue(node, "sourceTemplateId"), template.Id, StringComparison.OrdinalIgnoreCase)))
        {
            result.Add("instantiation.templateMetadata", $"Instantiated nodes for template '{template.Id}' did not preserve source template metadata.");
        }

        if (nodes.Any(node => !string.Equals(GetMetadataValue(node, "sourceTemplateVersion"), template.Version, StringComparison.OrdinalIgnoreCase)))
        {
            result.Add("instantiation.templateVersionMetadata", $"Instantiated nodes for template '{template.Id}' did not preserve source template version metadata.");
        }

        if (nodes.Any(node => !string.Equals(GetMetadataValue(node, "sourceLauncherId"), launcher.Id, StringComparison.OrdinalIgnoreCase)))
        {
            result.Add("instantiation.launcherMetadata", $"Instantiated nodes for template '{template.Id}' did not preserve launcher metadata.");
        }

        return result;
    }

    /// <summary>
    /// Adds at most one issue per checked value, listing every unresolved name after the message,
    /// joined by commas.
    /// </summary>
    private void AddUnresolvedVariableIssues(CanvasTemplateValidationResult result, string code, string value, string message)
    {
        var unresolved = _variableResolver.FindUnresolvedVariables(value);
        if (unresolved.Count > 0)
        {
            result.Add(code, $"{message} Missing: {string.Join(", ", unresolved)}");
        }
    }

    /// <summary>
    /// A missing key reads as an empty string, so it fails the equality checks against a non-empty
    /// id.
    /// </summary>
    private static string GetMetadataValue(NodeModel node, string key)
    {
        return node.Metadata.TryGetValue(key, out var value) ? value : string.Empty;
    }
}
