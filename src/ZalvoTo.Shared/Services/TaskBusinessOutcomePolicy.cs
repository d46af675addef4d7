/*
 * Normalizes and validates the business outcome kind and value a user records, builds an entry id
 * by hashing a versioned, newline-joined key, and maps kinds to display labels. UserValue runs the
 * kind through UserKind first, so an empty or blank kind makes the value empty whatever was
 * passed. A kind outside lead, sale, refund and cost throws instead of being stored.
 */
using System.Security.Cryptography;
using ZalvoTo.Core;

namespace ZalvoTo.Shared.Services
{
    internal static class TaskBusinessOutcomePolicy
    {
        public const int MaxValue = 160;
        public static string UserKind(string value)
        {
            // Null counts as empty, and " Sale " becomes "sale" before the set lookup.
            var kind = (value ?? "").Trim().ToLowerInvariant();
            // An empty kind is allowed and means no outcome. It is returned before the set check.
            if (kind.Length == 0) return "";
            if (!UserKinds.Contains(kind))
                throw new InvalidOperationException("Business outcome type must be lead, sale, refund, cost, or empty.");
            return kind;
        }
        /// <summary>
        /// Unlike UserKind, this returns false for an empty kind and never throws.
        /// </summary>
        public static bool IsUserKind(string value)
            => UserKinds.Contains((value ?? "").Trim().ToLowerInvariant());
        public static string UserValue(string kind, string value)
        {
            kind = UserKind(kind);
            if (kind.Length == 0) return "";
            var amount = (value ?? "").Trim();
            // The length limit applies after trimming, and any NUL character is rejected under the
            // same message.
            if (amount.Length > MaxValue || amount.IndexOf('\0') >= 0)
                throw new InvalidOperationException($"Business outcome value must be at most {MaxValue} characters.");
            // Only lead may carry an empty value. For example, kind "sale" with value "  " throws
            // here.
            if ((kind == "sale" || kind == "refund" || kind == "cost") && amount.Length == 0)
                throw new InvalidOperationException("Sales, refunds, and costs need the actual amount/value that was observed.");
            return amount;
        }
        /// <summary>
        /// The prefix and the "D" Guid format fix the key's layout, so changing either changes
        /// every derived id.
        /// </summary>
        public static string EntryId(Guid rootId, Guid stepId, string kind, string evidenceHash) =>
            CanvasBusinessPolicy.Hash("business-outcome-v1\n" + rootId.ToString("D") + "\n" +
                stepId.ToString("D") + "\n" + kind + "\n" + evidenceHash);
        /// <summary>
        /// Artifact, external-action and unknown have labels but UserKind rejects them. Unmatched
        /// kinds get "Outcome".
        /// </summary>
        public static string KindLabel(string kind) => kind switch
        {
            "artifact" => "Artifact completed",
            "external-action" => "External action completed",
            "lead" => "Lead",
            "sale" => "Sale",
            "refund" => "Refund",
            "cost" => "Cost",
            "unknown" => "Outcome uncertain",
            _ => "Outcome"
        };
        /// <summary>
        /// The comparison is ordinal and case-sensitive, which is why callers lowercase first.
        /// </summary>
        private static readonly HashSet<string> UserKinds = new(StringComparer.Ordinal)
        { "lead", "sale", "refund", "cost" };
    }
}
