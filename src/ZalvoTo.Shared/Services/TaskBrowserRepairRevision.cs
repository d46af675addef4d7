/*
 * Declares two positional records for repair data: a preview with a token, step ids and expiry
 * time, and a view with revise and recheck ids and a status.
 */
using System;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Files is an array, so record equality compares its reference and not its elements, in both
/// records.
/// </summary>
public sealed record TaskBrowserRepairPreview(
    string Token,
    Guid RootId,
    Guid FailedStepId,
    string Directory,
    string Entry,
    string[] Files,
    string Actions,
    string Findings,
    int PreservedSteps,
    DateTimeOffset ExpiresAt);

public sealed record TaskBrowserRepairView(
    Guid ReviseId,
    Guid RecheckId,
    string Directory,
    string Entry,
    string[] Files,
    string Actions,
    string Status);
