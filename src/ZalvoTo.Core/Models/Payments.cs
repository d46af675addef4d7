/*
 * Declares two immutable positional records that carry payment-event and entitlement data as plain
 * values, with no logic of their own.
 */
namespace ZalvoTo.Core.Models;

/// <summary>
/// Record equality compares every listed field, and the nullable fields here can hold null.
/// </summary>
public record PaymentEventDto(
    string EventId,
    string Provider,
    string EventType,
    string ProcessingStatus,
    string? ProcessingError,
    DateTime ReceivedAt,
    DateTime? ProcessedAt,
    Guid? UserId,
    string? Email,
    string? PaymentId,
    string? SubscriptionId,
    decimal? Amount,
    string? Currency,
    string? PlanKey,
    bool EntitlementUpdated,
    int CreditsDelta,
    bool RequiresManualReview
);

/// <summary>
/// The board counts and Can flags are stored as given, and nothing here derives them from one
/// another.
/// </summary>
public record EntitlementDto(
    Guid UserId,
    string? Email,
    string PlanKey,
    string Status,
    string Source,
    string? SourceRef,
    DateTime StartsAt,
    DateTime? EndsAt,
    int CloudBoardLimit,
    int CurrentBoards,
    int LockedBoards,
    bool CanCreateBoard,
    bool CanSaveBoard,
    bool CanUseManagedAi,
    bool CanGenerateImage,
    string ContextPackAccess,
    string? CapabilitiesJson,
    DateTime UpdatedAt
);
