namespace ZalvoTo.Shared.Models;

/// <summary>An open canvas in the tab row.</summary>
public sealed class TabItem
{
    public Guid BoardId { get; set; }
    public string Title { get; set; } = string.Empty;
    /// <summary>The canvas has changes not saved yet.</summary>
    public bool IsDirty { get; set; }
}
