namespace ZalvoTo.Shared.Models;

/// <summary>The issues a template check found; valid when there are none.</summary>
public sealed class CanvasTemplateValidationResult
{
    public List<CanvasTemplateValidationIssue> Issues { get; } = new();
    public bool IsValid => Issues.Count == 0;

    public void Add(string code, string message) => Issues.Add(new CanvasTemplateValidationIssue(code, message));
}

public sealed record CanvasTemplateValidationIssue(string Code, string Message);
