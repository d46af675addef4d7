using System;

namespace ZalvoTo.Core.Models;

/// <summary>
/// Operator-facing read model for user billing status.
/// </summary>
public record BillingUserStatusDto(
    Guid UserId,
    string Email,
    string? PlanKey,
    string SubscriptionStatus,
    string EntitlementStatus,
    int CreditBalance,
    int CloudBoardCount,
    int CloudBoardLimit,
    int LockedBoardCount,
    decimal TotalPaid,
    DateTime? LastPaymentAt,
    DateTime? LastActiveAt);

/// <summary>
/// Operator-facing read model for refund review.
/// </summary>
public record RefundReviewDto(
    string RefundId,
    string PaymentId,
    Guid? UserId,
    string? Email,
    decimal Amount,
    string Currency,
    string Status,
    int CreditsGranted,
    int CreditsSpent,
    int CreditsRevoked,
    string RevocationStatus,
    bool RequiresManualReview,
    DateTime CreatedAt);
