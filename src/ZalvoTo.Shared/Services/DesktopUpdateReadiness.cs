/*
 * Immutable record pairing a readiness flag with a Reason string, compared by value.
 */
namespace ZalvoTo.Shared.Services;

public sealed record DesktopUpdateReadiness(bool Ready, string Reason);
