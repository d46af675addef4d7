/*
 * Record holding a board id, an epoch number and a plan id.
 */
namespace ZalvoTo.Shared.Services;

public sealed record CanvasBusinessControlsSelection(string BoardId,
    long Epoch, Guid PlanId);
