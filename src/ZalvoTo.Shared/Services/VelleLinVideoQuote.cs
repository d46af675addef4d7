namespace ZalvoTo.Shared.Services;

/// <summary>
/// A priced video request the account service holds for the user: its request id and owner, the
/// points it costs, the clip length and frame size, and when the offer lapses.
/// </summary>
public sealed record VelleLinVideoQuote(
    Guid RequestId,
    string UserId,
    int Points,
    int Seconds,
    string Size,
    DateTimeOffset ExpiresAt);
