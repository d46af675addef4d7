namespace ZalvoTo.Plugins.Admin.Models;

public record DailyStatDto(DateOnly Date, int Count);
/// <summary>
/// Decimal keeps revenue sums exact in base ten, unlike double.
/// </summary>
public record DailyRevenueDto(DateOnly Date, decimal Revenue, int TransactionCount);
public record ReferrerStatDto(string? Referrer, int VisitCount);
public record CountryStatDto(string? Country, int VisitCount, int UniqueUsers);
public record AuditLogDto(Guid Id, string? AdminEmail, string? Action, string? TargetKey, string? OldValue, string? NewValue, DateTime CreatedAt);
