/*
 * Holds one user's profile, subscription and entitlement details, wallet and payment totals,
 * activity counts, board usage limits, permission flags, tags, boards and timeline events in one
 * immutable record. Properties are init-only, so a value is filled in through an object
 * initializer or a `with` expression. The three lists start empty, so they are never null unless a
 * caller sets them to null.
 */
using System;
using System.Collections.Generic;

namespace ZalvoTo.Core.Models
{
    /// <summary>
    /// Record equality compares each property, but the lists compare by reference, so two copies
    /// holding equal list contents are still unequal.
    /// </summary>
    public record UserExplorerDto
    {
        public Guid UserId { get; init; }
        /// <summary>
        /// Defaults to "unknown" rather than null, which keeps this property non-nullable when no
        /// email is set.
        /// </summary>
        public string Email { get; init; } = "unknown";
        public string? FullName { get; init; }
        public DateTime? CreatedAt { get; init; }
        public DateTime? LastActiveAt { get; init; }
        public string? Country { get; init; }
        public string? Referrer { get; init; }

        // Subscription
        public string? PlanType { get; init; }
        public string? SubscriptionStatus { get; init; }
        public string? BillingProvider { get; init; }
        public string? CustomerId { get; init; }

        public string? EntitlementPlanKey { get; init; }
        public string? EntitlementStatus { get; init; }
        public string? EntitlementSource { get; init; }
        public string? EntitlementSourceRef { get; init; }
        public DateTime? EntitlementStartsAt { get; init; }
        public DateTime? EntitlementEndsAt { get; init; }
        /// <summary>
        /// Kept as raw JSON text; nothing here parses it or checks it against the Can* flags.
        /// </summary>
        public string? EntitlementCapabilitiesJson { get; init; }
        public bool IsLifetime { get; init; }

        // Wallet & Credits
        public int WalletBalance { get; init; }
        public int TotalCreditsGranted { get; init; }
        public int TotalCreditsSpent { get; init; }
        public decimal TotalPaymentsUsd { get; init; }
        public int RefundCount { get; init; }

        // Behavioral
        public int BoardsCreated { get; init; }
        public int ActiveBoards { get; init; }
        public int TotalNodes { get; init; }
        public int TextNodes { get; init; }
        public int ImageNodes { get; init; }
        public int ClipboardPastes { get; init; }
        public int AiAsks { get; init; }
        public int ImageGenerations { get; init; }
        public int AiResultNodes { get; init; }
        public decimal AverageBoardSize { get; init; }

        // Usage & Locking (Metrics)
        public int CloudBoardCount { get; init; }
        public int CloudBoardLimit { get; init; }
        public int LockedBoardCount { get; init; }

        // Policy & Permissions (Capabilities)
        public bool CanCreateBoard { get; init; }
        public bool CanSaveBoard { get; init; }
        public bool CanUseManagedAi { get; init; }
        public bool CanGenerateImage { get; init; }
        public bool CanUseContextPack { get; init; }
        /// <summary>
        /// The setter is init-only, but the list itself stays mutable, so callers can still add or
        /// remove tags afterwards.
        /// </summary>
        public List<string> Tags { get; init; } = new();

        // Boards
        public List<UserBoardSummaryDto> Boards { get; init; } = new();

        // Timeline
        public List<UserTimelineEventDto> Timeline { get; init; } = new();
    }
}
