/*
 * Positional records with value equality, carrying visit counts per referrer or country and audit
 * entries holding old and new values.
 */
namespace ZalvoTo.Core.Models;

public record ReferrerStatDto(string? Referrer, int VisitCount);
public record CountryStatDto(string? Country, int VisitCount, int UniqueUsers);
public record AuditLogDto(Guid Id, string? AdminEmail, string? Action, string? TargetKey, string? OldValue, string? NewValue, DateTime CreatedAt);
