/*
 * Immutable record joining a user's id and email with integer balance and plan details.
 */
namespace ZalvoTo.Core.Models;

public record UserCreditLookupDto(
    Guid UserId,
    string Email,
    int Balance,
    string PlanType,
    bool IsLifetime,
    string SubscriptionStatus
);
