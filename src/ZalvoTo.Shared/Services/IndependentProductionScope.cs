/*
 * Immutable record of an approved grant, fixing workspace, references, request limit and image
 * settings.
 */
namespace ZalvoTo.Shared.Services;

public sealed record IndependentProductionScope(
    Guid GrantId,
    DateTimeOffset ApprovedAt,
    string WorkspaceToken,
    string ReferenceHash,
    int MaxImageRequests,
    string ImageModel,
    string ImageQuality);
