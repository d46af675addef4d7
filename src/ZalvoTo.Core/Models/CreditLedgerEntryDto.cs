namespace ZalvoTo.Core.Models;

/// <summary>
/// One change to a user's credit balance; Delta is negative for spending. Provider and
/// ProviderRef name the payment behind a grant and are null for other entries.
/// </summary>
public record CreditLedgerEntryDto(
    long Id,
    Guid UserId,
    string Email,
    int Delta,
    string Reason,
    string? Provider,
    string? ProviderRef,
    DateTime CreatedAt
);
