namespace ZalvoTo.Shared.Services;

/// <summary>A node found by the search index, with its relevance score.</summary>
public sealed record NodeSearchHit(Guid NodeId, double Score);
