/*
 * One profile row per account, keyed by the account id. It holds the contact fields, plan,
 * lifetime flag and the subscription and billing columns: provider ids, status, period and trial
 * ends, and next bill date. Only updated_at defaults to the build time, and created_at stays null
 * unless it is set.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace ZalvoTo.Shared.Models.Supabase;

/// <summary>One row per account: contact, plan and the billing state the payment webhooks keep.</summary>
[Table("profiles")]
public class ProfileDto : BaseModel
{
    [PrimaryKey("id", false)]
    [Column("id")]
    public Guid Id { get; set; }

    [Column("email")]
    public string? Email { get; set; }

    [Column("full_name")]
    public string? FullName { get; set; }

    /// <summary>"FREE", "PRO", "LTD" and the like; null when never set.</summary>
    [Column("plan_type")]
    public string? PlanType { get; set; }

    /// <summary>
    /// Non-nullable, so a row that never set it reads false.
    /// </summary>
    [Column("is_lifetime")]
    public bool IsLifetime { get; set; }

    [Column("subscription_status")]
    public string? SubscriptionStatus { get; set; }

    [Column("subscription_id")]
    public string? SubscriptionId { get; set; }

    [Column("customer_id")]
    public string? CustomerId { get; set; }

    [Column("billing_provider")]
    public string? BillingProvider { get; set; }

    [Column("first_paid_at")]
    public DateTime? FirstPaidAt { get; set; }

    [Column("current_period_ends_at")]
    public DateTime? CurrentPeriodEndsAt { get; set; }

    [Column("trial_ends_at")]
    public DateTime? TrialEndsAt { get; set; }

    [Column("next_bill_date")]
    public DateTime? NextBillDate { get; set; }

    [Column("created_at")]
    public DateTime? CreatedAt { get; set; }

    [Column("updated_at")]
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
