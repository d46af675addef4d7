using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Creates the nodes of a new board from a launcher: picks the option's template (or the
/// quick-create one), fills the {{key}} placeholders from the input values, stamps the source
/// metadata on every node and checks the result with the validator.
/// </summary>
public sealed class CanvasTemplateInstantiationService
{
    private readonly CanvasTemplateCatalogService _catalog;
    private readonly CanvasTemplateVariableResolver _resolver;
    private readonly CanvasTemplateValidator _validator;

    public CanvasTemplateInstantiationService(
        CanvasTemplateCatalogService catalog,
        CanvasTemplateVariableResolver resolver,
        CanvasTemplateValidator validator)
    {
        _catalog = catalog;
        _resolver = resolver;
        _validator = validator;
    }

    /// <summary>
    /// Nodes are placed relative to the origin. A launcher with no template gives no nodes and a
    /// validation issue; a required input left empty is reported, not filled in. A given template
    /// (Template Studio's test) stands for the catalog's.
    /// </summary>
    public (string BoardTitle, List<NodeModel> Nodes, CanvasTemplateValidationResult Validation) Instantiate(
        CanvasLauncherManifest launcher,
        string? optionId,
        IReadOnlyDictionary<string, string>? inputValues,
        double originX = 0,
        double originY = 0,
        CanvasTemplateManifest? template = null)
    {
        var option = _catalog.GetLauncherOption(launcher, optionId);
        template ??= _catalog.GetTemplateManifest(launcher, optionId);
        if (template == null)
        {
            var missing = new CanvasTemplateValidationResult();
            missing.Add("instantiation.template", $"Launcher '{launcher.Id}' has no template to create a board from.");
            return (launcher.Label, new List<NodeModel>(), missing);
        }

        var values = _resolver.NormalizeInputValues(template, inputValues);
        var replacements = _resolver.BuildReplacements(launcher, option, template, values);
        var boardTitle = _resolver.ApplyReplacements(template.BoardTitle, replacements).Trim();
        var now = DateTime.UtcNow;
        var nodes = template.Nodes.Select(source =>
        {
            var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in source.Metadata)
                metadata[entry.Key] = _resolver.ApplyReplacements(entry.Value, replacements);
            metadata["templateNodeId"] = source.Id;
            metadata["sourceTemplateId"] = template.Id;
            metadata["sourceTemplateVersion"] = template.Version;
            metadata["sourceLauncherId"] = launcher.Id;
            metadata["sourceOptionId"] = option?.Id ?? string.Empty;
            return new NodeModel
            {
                ContentType = source.ContentType,
                Prompt = _resolver.ApplyReplacements(source.Title, replacements),
                Response = _resolver.ApplyReplacements(source.Body, replacements),
                PositionX = originX + source.X,
                PositionY = originY + source.Y,
                PositionZ = source.Z,
                Width = source.Width,
                Height = source.Height,
                OriginalHeight = source.Height,
                CreatedAt = now,
                UpdatedAt = now,
                Metadata = metadata
            };
        }).ToList();

        var validation = _validator.ValidateInstantiation(
            launcher, option ?? new CanvasTemplateOptionManifest(), template, values, boardTitle, nodes);
        return (boardTitle, nodes, validation);
    }
}
