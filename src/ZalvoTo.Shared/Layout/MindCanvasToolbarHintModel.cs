namespace ZalvoTo.Shared.Layout;

/// <summary>The short hint shown above the canvas toolbar until it fades.</summary>
public sealed record MindCanvasToolbarHintModel(string Title, string Message, string? Shortcut);
