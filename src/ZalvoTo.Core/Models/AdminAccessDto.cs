/*
 * Immutable value-equal record pairing an email with an allowed flag, role and note.
 */
namespace ZalvoTo.Core.Models;

public record AdminAccessDto(
    string Email,
    bool IsAllowed,
    string Role,
    string Note
);
