/*
 * Immutable event record; ProcessedAt is nullable, unlike ReceivedAt, so it may be absent.
 */
namespace ZalvoTo.Core.Models;

public record WebhookEventDto(
    string EventId,
    string EventType,
    string ProcessingStatus,
    string ProcessingError,
    DateTime ReceivedAt,
    DateTime? ProcessedAt
);
