namespace ZalvoTo.Shared.Services;

/// <summary>
/// A page the in-app browser fetched: address, title, raw HTML and readable text, and the
/// headings, links, buttons and inputs found on it with their "h-N"/"link-N"/... reference ids.
/// InputValues holds what was typed into inputs during the session.
/// </summary>
public sealed class BrowserAutomationPage
{
    public string Url { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Html { get; init; } = string.Empty;
    public string ReadableText { get; init; } = string.Empty;
    public string ContentType { get; init; } = string.Empty;
    public DateTimeOffset RetrievedAt { get; init; } = DateTimeOffset.UtcNow;
    public IReadOnlyList<BrowserAutomationHeading> Headings { get; init; } = [];
    public IReadOnlyList<BrowserAutomationLink> Links { get; init; } = [];
    public IReadOnlyList<BrowserAutomationButton> Buttons { get; init; } = [];
    public IReadOnlyList<BrowserAutomationInput> Inputs { get; init; } = [];
    public Dictionary<string, string> InputValues { get; init; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed record BrowserAutomationHeading(string RefId, string Level, string Text);

public sealed record BrowserAutomationLink(string RefId, string Text, string Url);

public sealed record BrowserAutomationButton(string RefId, string Text, string? ActionUrl, string? Type);

public sealed record BrowserAutomationInput(string RefId, string? Name, string? Type, string? Placeholder, string? Value);
