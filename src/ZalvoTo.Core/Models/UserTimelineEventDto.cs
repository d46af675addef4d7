/*
 * Immutable positional record for one timestamped user event, whose Detail may be null.
 */
namespace ZalvoTo.Core.Models;

public record UserTimelineEventDto(
    DateTime Timestamp,
    string EventType,
    string Description,
    string? Detail);
