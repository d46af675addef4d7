namespace ZalvoTo.Core.Models;

/// <summary>
/// One canvas node. Boards store it as JSON and as contractless MessagePack, so every persisted
/// value is a public read/write property.
/// </summary>
public class NodeModel
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? ParentId { get; set; }
    public string ContentType { get; set; } = "text";
    public string Prompt { get; set; } = string.Empty;
    public string Response { get; set; } = string.Empty;
    public string? RenderedHtml { get; set; }
    public string CachedContextString { get; set; } = string.Empty;
    public int TokenCount { get; set; }

    public double PositionX { get; set; }
    public double PositionY { get; set; }
    public double PositionZ { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool IsExpanded { get; set; } = true;
    /// <summary>Height before the node was collapsed; restored when it expands again.</summary>
    public int OriginalHeight { get; set; }

    public bool IsLoading { get; set; }
    public bool IsAiEnabled { get; set; } = true;
    public bool IsWordWrap { get; set; } = true;

    public bool IsChunkedText { get; set; }
    public int TotalLineCount { get; set; }
    public string? SourceFilePath { get; set; }
    public double ScrollOffset { get; set; }
    public double MaxScroll { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    public Dictionary<string, string> Metadata { get; set; } = new();
    public NodeImageStack? ImageStack { get; set; }
    public List<NodeModel> Children { get; set; } = new();

    /// <summary>
    /// Copy with its own Metadata, ImageStack and Children list; the child nodes themselves are
    /// shared, since a board may list the same node at the top level and under a parent.
    /// </summary>
    public NodeModel Clone()
    {
        var copy = (NodeModel)MemberwiseClone();
        copy.Metadata = Metadata == null ? new() : new Dictionary<string, string>(Metadata);
        copy.ImageStack = ImageStack?.Clone();
        copy.Children = Children == null ? new() : new List<NodeModel>(Children);
        return copy;
    }

    public static NodeModel? Clone(NodeModel? node) => node?.Clone();
}
