namespace ZalvoTo.Core.Interfaces;

/// <summary>
/// One feature of the project as the code map shows it: the files under ScopePath, the graph
/// nodes that make it up and the evidence for the summary. Confidence runs from 0 to 1.
/// </summary>
public class ProjectAiFeatureCard
{
    public string FeatureId { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Feature { get; set; }
    public string ScopePath { get; set; } = "";
    public string? ScopeKindLabel { get; set; }
    public string Summary { get; set; } = "";
    public string Status { get; set; } = "";
    public string Icon { get; set; } = "";
    public double Confidence { get; set; }
    public List<string> Highlights { get; set; } = [];
    public List<string> DetailItems { get; set; } = [];
    public List<string> NodeIds { get; set; } = [];
    public List<AiEvidence> Evidence { get; set; } = [];
}

/// <summary>
/// An insight card of the code map: a titled finding with its lines, items and actions, or a
/// feature summary with its responsibility, dependencies and impact. Priority runs from 0 to 100,
/// Confidence from 0 to 1; UpdatedAt is an ISO-8601 string.
/// </summary>
public class ProjectAiInsightCard
{
    public string Id { get; set; } = "";
    public string CardType { get; set; } = "";
    public string Title { get; set; } = "";
    public string Severity { get; set; } = "info";
    public int Priority { get; set; }
    public double Confidence { get; set; }
    public string UpdatedAt { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Query { get; set; } = "";
    public List<string> Lines { get; set; } = [];
    public List<ProjectAiInsightItem> Items { get; set; } = [];
    public List<ProjectAiInsightCardAction> Actions { get; set; } = [];

    public string? FeatureId { get; set; }
    public string? Feature { get; set; }
    public string? ScopePath { get; set; }
    public string? ScopeKindLabel { get; set; }
    public string? Responsibility { get; set; }
    public string? Functions { get; set; }
    public string? Dependencies { get; set; }
    public string? Modules { get; set; }
    public string? Impact { get; set; }
    public List<string> RelatedFiles { get; set; } = [];
    public List<string> RelatedSymbols { get; set; } = [];
    public List<string> FunctionNames { get; set; } = [];
    public List<string> DependencyHighlights { get; set; } = [];
    public int ImpactPercent { get; set; }
    public int RiskPercent { get; set; }
    public List<AiEvidence>? Evidence { get; set; }
}

/// <summary>A row of an insight card, optionally pointing at a graph node or a file's lines.</summary>
public class ProjectAiInsightItem
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string Value { get; set; } = "";
    public string Note { get; set; } = "";
    public string NodeId { get; set; } = "";
    public string FilePath { get; set; } = "";
    public int StartLine { get; set; }
    public int EndLine { get; set; }
    public double Score { get; set; }
    public string Kind { get; set; } = "";
    public string Level { get; set; } = "";
    public string ChangeType { get; set; } = "";
    public string Timestamp { get; set; } = "";
    public List<string> Tags { get; set; } = [];
}

/// <summary>Something the user can do from an insight card: focus a node, open a file, run a query.</summary>
public class ProjectAiInsightCardAction
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string Kind { get; set; } = "";
    public string NodeId { get; set; } = "";
    public string Lens { get; set; } = "";
    public string FilePath { get; set; } = "";
    public int StartLine { get; set; }
    public int EndLine { get; set; }
    public string Query { get; set; } = "";
    public bool Force { get; set; }
    public string Level { get; set; } = "";
}
