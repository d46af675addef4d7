/*
 * Loads a canvas launcher catalog from a JSON resource embedded in this assembly, once and on
 * first use, and answers lookups against it. LoadCatalog deserializes the resource,
 * SanitizeCatalog drops malformed or duplicate entries and dangling template references, and the
 * injected validator must then accept the result or loading throws. Every public getter reads the
 * cached result through the Lazy field, so the first call pays the load cost and surfaces any load
 * failure. Lookups by id ignore case.
 */
using System.Text.Json;
using System.Reflection;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services;

public sealed class CanvasTemplateCatalogService
{
    private const string CatalogResourceSuffix = "canvas-launcher.catalog.json";
    private readonly CanvasTemplateValidator _validator;
    /// <summary>
    /// Built in thread-safe mode, so concurrent first calls run LoadCatalog once; in that mode an
    /// exception from LoadCatalog is cached and rethrown on every later access.
    /// </summary>
    private readonly Lazy<CanvasTemplateCatalogManifest> _catalog;

    public CanvasTemplateCatalogService(CanvasTemplateValidator validator)
    {
        _validator = validator;
        _catalog = new Lazy<CanvasTemplateCatalogManifest>(LoadCatalog, true);
    }

    public IReadOnlyList<CanvasLauncherManifest> GetLaunchers()
    {
        return _catalog.Value.Launchers;
    }

    public CanvasLauncherManifest? GetLauncher(string launcherId)
    {
        if (string.IsNullOrWhiteSpace(launcherId))
        {
            return null;
        }

        return _catalog.Value.Launchers.FirstOrDefault(item =>
            string.Equals(item.Id, launcherId, StringComparison.OrdinalIgnoreCase));
    }

    public IReadOnlyList<CanvasSidebarItemManifest> GetMainSidebarItems()
    {
        // Items whose Placement is neither main nor utility stay in the catalog but are returned
        // by neither getter; a new list is built on each call.
        return _catalog.Value.SidebarItems
            .Where(item => string.Equals(item.Placement, "main", StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    public IReadOnlyList<CanvasSidebarItemManifest> GetUtilitySidebarItems()
    {
        return _catalog.Value.SidebarItems
            .Where(item => string.Equals(item.Placement, "utility", StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    public CanvasTemplateOptionManifest? GetLauncherOption(CanvasLauncherManifest launcher, string? optionId = null)
    {
        if (launcher.Options.Count == 0)
        {
            return null;
        }

        // An id that matches no option, including a null optionId, falls back to the first option:
        // for options [a, b], "B" picks b and "x" picks a.
        return launcher.Options.FirstOrDefault(item => string.Equals(item.Id, optionId, StringComparison.OrdinalIgnoreCase))
            ?? launcher.Options.FirstOrDefault();
    }

    public CanvasTemplateManifest? GetTemplateManifest(CanvasLauncherManifest? launcher, string? optionId = null)
    {
        if (launcher == null)
        {
            return null;
        }

        var selectedOption = GetLauncherOption(launcher, optionId);
        // The selected option's template wins over QuickCreateTemplateId, which is used only when
        // the launcher has no options, since the fallback above picks an option whenever any
        // exist.
        var templateId = selectedOption?.TemplateId ?? launcher.QuickCreateTemplateId;
        if (string.IsNullOrWhiteSpace(templateId))
        {
            return null;
        }

        return GetTemplateManifest(templateId!);
    }

    public CanvasTemplateManifest? GetTemplateManifest(string templateId)
    {
        if (string.IsNullOrWhiteSpace(templateId))
        {
            return null;
        }

        return _catalog.Value.Templates.FirstOrDefault(item =>
            string.Equals(item.Id, templateId, StringComparison.OrdinalIgnoreCase));
    }

    private CanvasTemplateCatalogManifest LoadCatalog()
    {
        var assembly = typeof(CanvasTemplateCatalogService).Assembly;
        // Matching by suffix ignores whatever prefix precedes the file name in the resource name;
        // if several names match, the first one listed is used.
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(name => name.EndsWith(CatalogResourceSuffix, StringComparison.OrdinalIgnoreCase));

        if (resourceName == null)
        {
            throw new InvalidOperationException("Canvas template catalog resource not found: " + CatalogResourceSuffix);
        }

        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException("Unable to open canvas template catalog resource: " + resourceName);
        using var reader = new StreamReader(stream);
        var json = reader.ReadToEnd();
        var parsed = JsonSerializer.Deserialize<CanvasTemplateCatalogManifest>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        });

        if (parsed == null)
        {
            throw new InvalidOperationException("Canvas template catalog could not be deserialized.");
        }

        // Sanitizing runs before validation, so the validator sees only entries that survived the
        // filters; any remaining issue aborts loading with one "Code: Message" line per issue.
        var sanitized = SanitizeCatalog(parsed);
        var validation = _validator.ValidateCatalog(sanitized);
        if (!validation.IsValid)
        {
            var errors = string.Join(Environment.NewLine,
                validation.Issues.Select(issue => issue.Code + ": " + issue.Message));
            throw new InvalidOperationException("Canvas template catalog is invalid." + Environment.NewLine + errors);
        }

        return sanitized;
    }

    /// <summary>
    /// Builds a new manifest but reuses and mutates the parsed template and launcher objects by
    /// reassigning their Inputs, Options and QuickCreateTemplateId. Templates are filtered first
    /// because the launcher checks consult templateIds.
    /// </summary>
    private CanvasTemplateCatalogManifest SanitizeCatalog(CanvasTemplateCatalogManifest catalog)
    {
        // Case-insensitive set, so ids "Doc" and "doc" count as duplicates and the later one is
        // skipped; first occurrences keep their order.
        var templateIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var templates = new List<CanvasTemplateManifest>();
        foreach (var template in catalog.Templates)
        {
            if (string.IsNullOrWhiteSpace(template.Id))
            {
                Console.WriteLine("[CanvasTemplateCatalog] Skipped template with empty id.");
                continue;
            }

            if (!templateIds.Add(template.Id))
            {
                Console.WriteLine("[CanvasTemplateCatalog] Duplicate template id skipped: " + template.Id);
                continue;
            }

            template.Inputs = template.Inputs
                .Where(input =>
                {
                    // An input survives only with a non-blank Key and Label and a Type the
                    // validator accepts; dropping inputs never drops the template itself.
                    var valid = !string.IsNullOrWhiteSpace(input.Key)
                        && !string.IsNullOrWhiteSpace(input.Label)
                        && _validator.IsSupportedInputType(input.Type);

                    if (!valid)
                    {
                        Console.WriteLine("[CanvasTemplateCatalog] Skipped invalid input on template '" + template.Id + "'.");
                    }

                    return valid;
                })
                .ToList();

            templates.Add(template);
        }

        var launchers = new List<CanvasLauncherManifest>();
        var launcherIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var launcher in catalog.Launchers)
        {
            if (string.IsNullOrWhiteSpace(launcher.Id) || string.IsNullOrWhiteSpace(launcher.Label))
            {
                Console.WriteLine("[CanvasTemplateCatalog] Skipped launcher with missing id or label.");
                continue;
            }

            if (!launcherIds.Add(launcher.Id))
            {
                Console.WriteLine("[CanvasTemplateCatalog] Duplicate launcher id skipped: " + launcher.Id);
                continue;
            }

            if (!string.IsNullOrWhiteSpace(launcher.QuickCreateTemplateId)
                && !templateIds.Contains(launcher.QuickCreateTemplateId!))
            {
                Console.WriteLine($"[CanvasTemplateCatalog] Launcher '{launcher.Id}' references missing quick-create template '{launcher.QuickCreateTemplateId}'.");
                // A dangling quick-create reference is cleared instead of dropping the launcher,
                // so GetTemplateManifest returns null for it when it also has no options.
                launcher.QuickCreateTemplateId = null;
            }

            launcher.Options = launcher.Options
                .Where(option =>
                {
                    // Options must point at a template kept above, so any surviving option's
                    // TemplateId resolves in GetTemplateManifest.
                    var valid = !string.IsNullOrWhiteSpace(option.Id)
                        && !string.IsNullOrWhiteSpace(option.Label)
                        && !string.IsNullOrWhiteSpace(option.TemplateId)
                        && templateIds.Contains(option.TemplateId);

                    if (!valid)
                    {
                        Console.WriteLine("[CanvasTemplateCatalog] Skipped invalid option on launcher '" + launcher.Id + "'.");
                    }

                    return valid;
                })
                .ToList();

            launchers.Add(launcher);
        }

        var sidebarItems = catalog.SidebarItems
            .Where(item =>
            {
                // A kind other than action or navigation leaves both flags false, so the item is
                // always dropped; action needs ActionKey and navigation needs Href.
                var isAction = string.Equals(item.Kind, "action", StringComparison.OrdinalIgnoreCase);
                var isNavigation = string.Equals(item.Kind, "navigation", StringComparison.OrdinalIgnoreCase);

                var valid = !string.IsNullOrWhiteSpace(item.Id)
                    && !string.IsNullOrWhiteSpace(item.Label)
                    && !string.IsNullOrWhiteSpace(item.IconClass)
                    && ((isAction && !string.IsNullOrWhiteSpace(item.ActionKey))
                        || (isNavigation && !string.IsNullOrWhiteSpace(item.Href)));

                if (!valid)
                {
                    Console.WriteLine("[CanvasTemplateCatalog] Skipped invalid sidebar item '" + item.Id + "'.");
                }

                return valid;
            })
            .ToList();

        // A blank SchemaVersion defaults to "1.0".
        return new CanvasTemplateCatalogManifest
        {
            SchemaVersion = string.IsNullOrWhiteSpace(catalog.SchemaVersion) ? "1.0" : catalog.SchemaVersion,
            Launchers = launchers,
            SidebarItems = sidebarItems,
            Templates = templates
        };
    }
}
