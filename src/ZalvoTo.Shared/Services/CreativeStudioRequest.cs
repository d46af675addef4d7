/*
 * Bundles a studio purpose with the user's prompt and the model prompt.
 */
namespace ZalvoTo.Shared.Services;

public sealed record CreativeStudioRequest(
    CreativeStudioPurpose Purpose,
    string UserPrompt,
    string ModelPrompt);
