namespace ZalvoTo.Shared.Models;

/// <summary>The header of a template being built on a board in Template Studio.</summary>
public sealed class CanvasTemplateStudioDraft
{
    public string TemplateId { get; set; } = string.Empty;
    public string TemplateTitle { get; set; } = string.Empty;
    public string BoardTitle { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string Tier { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
}

/// <summary>A compiled template with its JSON and every issue found while compiling it.</summary>
public sealed class CanvasTemplateStudioCompileResult
{
    public CanvasTemplateManifest Template { get; init; } = new();
    public string ManifestJson { get; init; } = string.Empty;
    public List<CanvasTemplateValidationIssue> Issues { get; init; } = new();
    public bool IsValid => Issues.Count == 0;
}
