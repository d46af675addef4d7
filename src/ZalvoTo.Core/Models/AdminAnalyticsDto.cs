/*
 * Immutable records carrying admin analytics data: payments, heavy users, cohort retention points,
 * anomaly alerts and live activity entries. Records compare by value, so instances with equal
 * fields are equal.
 */
using System;

namespace ZalvoTo.Core.Models
{
    /// <summary>
    /// Id is a string while UserId is a nullable Guid, so a payment can exist without a linked
    /// user.
    /// </summary>
    public record PaymentDto(
        string Id,
        Guid? UserId,
        string Email,
        decimal Amount,
        string Currency,
        string Status,
        string? PlanType,
        string? RefundReason,
        string? Country,
        DateTime CreatedAt,
        string? Provider
    );

    public record HeavyUserDto(
        Guid UserId,
        string Email,
        int NodesCount,
        int BoardsCount,
        int AiUsageCount,
        DateTime LastActiveAt
    );
    
    public record CohortDataDto(
        string CohortMonth,
        int Week,
        decimal RetentionRate
    );

    public record AnomalyAlertDto(
        string AlertType,
        string Message,
        string Severity
    );
    
    public record LiveActivityDto(
        string Type,
        string Email,
        string Description,
        DateTime Timestamp
    );
}
