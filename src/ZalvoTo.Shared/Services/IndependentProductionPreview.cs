/*
 * Immutable pre-approval summary of an independent production run: its token, limits, models,
 * image settings and expiry.
 */
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services;

public sealed record IndependentProductionPreview(
    string Token,
    string Goal,
    string Workspace,
    int ReferenceCount,
    int MaxImageRequests,
    TaskAiRunModels Models,
    string ImageModel,
    string ImageQuality,
    DateTimeOffset ExpiresAt,
    TaskProjectMemorySnapshot? Memory = null);
