namespace ZalvoTo.Shared.Models;

/// <summary>
/// The embedded canvas-launcher catalog: launchers shown on the canvas start screen, sidebar
/// items, and the templates the launchers create boards from. Read from JSON case-insensitively.
/// </summary>
public sealed class CanvasTemplateCatalogManifest
{
    public string SchemaVersion { get; set; } = string.Empty;
    public List<CanvasLauncherManifest> Launchers { get; set; } = new();
    public List<CanvasSidebarItemManifest> SidebarItems { get; set; } = new();
    public List<CanvasTemplateManifest> Templates { get; set; } = new();
}

/// <summary>
/// One launcher. Its options each point at a template; a launcher without options creates its
/// board from the quick-create template.
/// </summary>
public sealed class CanvasLauncherManifest
{
    public string Id { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Prompt { get; set; } = string.Empty;
    public string? QuickCreateTemplateId { get; set; }
    public List<CanvasTemplateOptionManifest> Options { get; set; } = new();
}

public sealed class CanvasTemplateOptionManifest
{
    public string Id { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string TemplateId { get; set; } = string.Empty;
}

/// <summary>
/// A sidebar button: Kind "action" runs ActionKey, Kind "navigation" opens Href; Placement is
/// "main" or "utility".
/// </summary>
public sealed class CanvasSidebarItemManifest
{
    public string Id { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string IconClass { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string? ActionKey { get; set; }
    public string? Href { get; set; }
    public string Placement { get; set; } = string.Empty;
}
