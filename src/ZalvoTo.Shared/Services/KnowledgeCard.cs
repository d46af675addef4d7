/*
 * Immutable record describing one knowledge card, with value equality across all ten fields.
 */
namespace ZalvoTo.Shared.Services;

public sealed record KnowledgeCard(
    string Id,
    string Version,
    string Section,
    string Title,
    string Summary,
    string Category,
    string SourceLabel,
    int? SourceCount,
    string UpdatedAt,
    bool ClaimsOnly);
