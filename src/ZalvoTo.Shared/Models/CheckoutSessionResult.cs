using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Models;

/// <summary>
/// What the checkout function answered: a page to send the buyer to (Dodo) or a transaction for
/// the overlay (Paddle).
/// </summary>
internal sealed class CheckoutSessionResult
{
    public CheckoutProvider Provider { get; init; }
    public string? CheckoutUrl { get; init; }
    public string? SessionId { get; init; }
    public string? TransactionId { get; init; }
}
