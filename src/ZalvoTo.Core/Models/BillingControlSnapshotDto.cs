/*
 * Holds a fixed set of billing figures as a record. Every property is init-only, so values can be
 * set only when the object is created, and a changed snapshot needs a copy made with a `with`
 * expression. Two records are equal when all their fields match.
 */
using System;

namespace ZalvoTo.Core.Models
{
    public record BillingControlSnapshotDto
    {
        /// <summary>
        /// If the creator leaves these unset, the mode reads as "Simulation" and the currency as
        /// "USD", never null.
        /// </summary>
        public string BillingMode { get; init; } = "Simulation";
        public string CurrencyCode { get; init; } = "USD";

        /// <summary>
        /// Counters default to zero, so a count that was never filled in looks the same as a real
        /// zero.
        /// </summary>
        public int DodoWebhookReceived24h { get; init; }
        public int DodoWebhookFailed24h { get; init; }
        public int DodoWebhookPendingCount { get; init; }
        /// <summary>
        /// This is nullable, so it stays null rather than DateTime.MinValue when no value is given.
        /// </summary>
        public DateTime? DodoLastSuccessAt { get; init; }

        public int ProActiveUsers { get; init; }
        public int FounderUsers { get; init; }
        public int CreditOnlyUsers { get; init; }
        
        public int ActiveEntitlements { get; init; }
        public int GraceEntitlements { get; init; }
        public int SuspendedEntitlements { get; init; }
        public int RevokedEntitlements { get; init; }
        
        public int TotalWalletBalance { get; init; }
        public int CreditsGrantedToday { get; init; }
        public int CreditsSpentToday { get; init; }
        public int NegativeBalanceUsers { get; init; }
        
        public int RefundsToday { get; init; }
        public int RevocationsCompletedToday { get; init; }
        public int RevocationFailuresToday { get; init; }
        public int ManualReviewsOpen { get; init; }
        
        public int FreeUsersOverBoardLimit { get; init; }
        public int LockedBoards { get; init; }
        public int BoardCreateBlockedToday { get; init; }
        public int ProUsersWithUnlimitedBoards { get; init; }
        public int UsersNearFreeLimit { get; init; }
    }
}
