using System;

namespace ZalvoTo.Core.Models;

/// <summary>
/// Feature-limit status of a user's plan.
/// </summary>
public record FeatureLimitStatusDto(
    Guid UserId,
    string Email,
    string PlanKey,
    string EntitlementStatus,
    int CloudBoardCount,
    int CloudBoardLimit,
    int LockedBoardCount,
    bool CanCreateBoard,
    bool CanSaveBoard,
    bool CanUseManagedAi,
    bool CanGenerateImage,
    DateTime? LastBlockedAt);
