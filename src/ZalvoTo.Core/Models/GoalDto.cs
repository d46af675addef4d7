/*
 * Holds a goal's name, target, current value and deadline as an immutable record.
 */
namespace ZalvoTo.Core.Models;

/// <summary>
/// Id and Deadline may be null, and two instances are equal when all their fields match.
/// </summary>
public record GoalDto(Guid? Id, string Name, string TargetType, decimal TargetValue, decimal CurrentValue, DateOnly? Deadline, bool IsActive);
