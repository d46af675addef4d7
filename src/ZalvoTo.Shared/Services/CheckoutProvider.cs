/*
 * Declares two internal enumerations: one for Codex reasoning effort levels and one for the
 * checkout provider.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace ZalvoTo.Shared.Services;

internal enum CodexReasoningEffort
{
    Low,
    Medium,
    High,
    XHigh
}

internal enum CheckoutProvider
{
    Paddle,
    Dodo
}
