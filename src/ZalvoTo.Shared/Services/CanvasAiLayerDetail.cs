/*
 * Immutable value-compared record holding board id, epoch, node Guid, title, text and two flags.
 */
using System;

namespace ZalvoTo.Shared.Services;

public sealed record CanvasAiLayerDetail(
    string BoardId,
    long Epoch,
    Guid NodeId,
    string Title,
    string Text,
    bool Task,
    bool Truncated);
