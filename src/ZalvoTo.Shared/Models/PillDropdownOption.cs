namespace ZalvoTo.Shared.Models;

/// <summary>One entry of a pill dropdown, with an optional group header and aspect icon.</summary>
public sealed class PillDropdownOption
{
    public string Value { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    /// <summary>The tooltip; the label is used when blank.</summary>
    public string? Title { get; init; }
    public string? TrailingLabel { get; init; }
    public bool ShowGroupHeader { get; init; }
    public string? GroupLabel { get; init; }
    public bool ShowSeparatorBefore { get; init; }
    public bool ShowAspectIcon { get; init; }
    public double AspectIconWidth { get; init; }
    public double AspectIconHeight { get; init; }
}
