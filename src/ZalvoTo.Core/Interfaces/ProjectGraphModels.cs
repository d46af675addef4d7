namespace ZalvoTo.Core.Interfaces;

/// <summary>A directed link between two graph nodes; Type is "contains", "calls", "imports", ...</summary>
public class ProjectGraphEdge
{
    public string Id { get; set; } = "";
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public string Type { get; set; } = "";
}

/// <summary>How the bridge suggests laying out the graph: the groups it sorted nodes into.</summary>
public class ProjectGraphLayoutHint
{
    public List<string> Groups { get; set; } = [];
}

/// <summary>A span of source text from Start to End, both inclusive and 1-based.</summary>
public class SourceRange
{
    public SourcePosition Start { get; set; } = new();
    public SourcePosition End { get; set; } = new();
}

/// <summary>One symbol of a file as the bridge indexed it, with the symbols declared inside it.</summary>
public class SymbolInfo
{
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public int Line { get; set; }
    public List<SymbolInfo> Children { get; set; } = [];
}
