namespace ZalvoTo.Shared.Models;

/// <summary>
/// A board template: its inputs are asked for when a launcher creates the board, and its nodes
/// may hold {{key}} placeholders that the inputs fill.
/// </summary>
public sealed class CanvasTemplateManifest
{
    public string Id { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string Tier { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string BoardTitle { get; set; } = string.Empty;
    public List<CanvasTemplateInputManifest> Inputs { get; set; } = new();
    public List<CanvasTemplateNodeManifest> Nodes { get; set; } = new();
}

/// <summary>An input field; Type is "text", "textarea" or "select".</summary>
public sealed class CanvasTemplateInputManifest
{
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Type { get; set; } = "text";
    public string Description { get; set; } = string.Empty;
    public string Placeholder { get; set; } = string.Empty;
    public string DefaultValue { get; set; } = string.Empty;
    public bool Required { get; set; }
    public List<CanvasTemplateInputOptionManifest> Options { get; set; } = new();
}

public sealed class CanvasTemplateInputOptionManifest
{
    public string Value { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
}

/// <summary>A node the template places: Title becomes the prompt, Body the response.</summary>
public sealed class CanvasTemplateNodeManifest
{
    public string Id { get; set; } = string.Empty;
    public string ContentType { get; set; } = "note";
    public string Title { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public Dictionary<string, string> Metadata { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
