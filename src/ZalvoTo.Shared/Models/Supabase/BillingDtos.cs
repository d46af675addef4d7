/*
 * Row shapes for billing: entitlements, received payment webhooks, the older webhook table that
 * PaddleEventSupabaseDto maps, payments and point wallets, each bound to its table and columns
 * through the Postgrest attributes. Entitlements and wallets are keyed by user_id, so each account
 * has at most one row of each. Webhook events are keyed by the provider's event id string, so a
 * repeated delivery maps to the same key. The generic event row keeps both the raw body and what
 * processing derived from it, while the older table holds only its status columns. Money amounts
 * use decimal.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace ZalvoTo.Shared.Models.Supabase;

/// <summary>An account's entitlement as the billing webhooks set it.</summary>
[Table("entitlements")]
public class EntitlementSupabaseDto : BaseModel
{
    [PrimaryKey("user_id", false)]
    [Column("user_id")]
    public Guid UserId { get; set; }

    [Column("plan_key")]
    public string? PlanKey { get; set; }

    /// <summary>
    /// Free text; this class fixes no set of status values.
    /// </summary>
    [Column("status")]
    public string? Status { get; set; }

    /// <summary>Where it came from ("dodo_payment", "dodo_subscription", "manual") and its reference.</summary>
    [Column("source")]
    public string? Source { get; set; }

    [Column("source_ref")]
    public string? SourceRef { get; set; }

    [Column("starts_at")]
    public DateTime? StartsAt { get; set; }

    /// <summary>
    /// Both bounds are nullable, and this class sets neither of them.
    /// </summary>
    [Column("ends_at")]
    public DateTime? EndsAt { get; set; }

    /// <summary>
    /// Capabilities are kept as one JSON string and are not parsed here.
    /// </summary>
    [Column("capabilities_json")]
    public string? CapabilitiesJson { get; set; }

    /// <summary>
    /// Unlike most timestamps in these models, it has no default, so it stays null unless it is
    /// set.
    /// </summary>
    [Column("updated_at")]
    public DateTime? UpdatedAt { get; set; }
}

/// <summary>A payment provider's webhook as received, with what processing made of it.</summary>
[Table("payment_webhook_events")]
public class PaymentWebhookEventSupabaseDto : BaseModel
{
    [PrimaryKey("event_id", false)]
    [Column("event_id")]
    public string EventId { get; set; } = string.Empty;

    [Column("provider")]
    public string Provider { get; set; } = string.Empty;

    [Column("event_type")]
    public string? EventType { get; set; }

    /// <summary>
    /// Required string with an empty default; the status values are not fixed in this class.
    /// </summary>
    [Column("processing_status")]
    public string ProcessingStatus { get; set; } = string.Empty;

    [Column("processing_error")]
    public string? ProcessingError { get; set; }

    /// <summary>
    /// No default, so an unset value stays DateTime.MinValue.
    /// </summary>
    [Column("received_at")]
    public DateTime ReceivedAt { get; set; }

    [Column("processed_at")]
    public DateTime? ProcessedAt { get; set; }

    /// <summary>The raw webhook JSON.</summary>
    [Column("body")]
    public string? Body { get; set; }

    [Column("related_user_id")]
    public Guid? RelatedUserId { get; set; }

    [Column("email")]
    public string? Email { get; set; }

    [Column("related_payment_id")]
    public string? RelatedPaymentId { get; set; }

    [Column("related_subscription_id")]
    public string? RelatedSubscriptionId { get; set; }

    /// <summary>
    /// Amount, currency, plan key and credit change are all nullable, so an event that names none
    /// of them leaves these columns null.
    /// </summary>
    [Column("amount")]
    public decimal? Amount { get; set; }

    [Column("currency")]
    public string? Currency { get; set; }

    [Column("plan_key")]
    public string? PlanKey { get; set; }

    /// <summary>
    /// A signed int, so the change can add points or remove them; null when unset.
    /// </summary>
    [Column("credits_delta")]
    public int? CreditsDelta { get; set; }

    /// <summary>
    /// bool? holds "no answer" as well as true or false, and the same goes for review_required.
    /// </summary>
    [Column("entitlement_updated")]
    public bool? EntitlementUpdated { get; set; }

    [Column("review_required")]
    public bool? ReviewRequired { get; set; }
}

/// <summary>The older Paddle-only webhook table, read when the generic one cannot be.</summary>
[Table("paddle_events")]
public class PaddleEventSupabaseDto : BaseModel
{
    [PrimaryKey("event_id", false)]
    [Column("event_id")]
    public string EventId { get; set; } = string.Empty;

    [Column("event_type")]
    public string EventType { get; set; } = string.Empty;

    [Column("processing_status")]
    public string ProcessingStatus { get; set; } = string.Empty;

    [Column("processing_error")]
    public string? ProcessingError { get; set; }

    [Column("received_at")]
    public DateTime ReceivedAt { get; set; }

    [Column("processed_at")]
    public DateTime? ProcessedAt { get; set; }
}

/// <summary>A recorded payment or refund.</summary>
[Table("payments")]
public class PaymentSupabaseDto : BaseModel
{
    /// <summary>
    /// A string key, not a Guid like the other ids here.
    /// </summary>
    [PrimaryKey("id", false)]
    [Column("id")]
    public string Id { get; set; } = string.Empty;

    [Column("user_id")]
    public Guid? UserId { get; set; }

    [Column("email")]
    public string Email { get; set; } = string.Empty;

    [Column("amount")]
    public decimal Amount { get; set; }

    /// <summary>
    /// A new payment defaults to USD unless the caller sets a currency.
    /// </summary>
    [Column("currency")]
    public string Currency { get; set; } = "USD";

    [Column("status")]
    public string Status { get; set; } = string.Empty;

    [Column("provider")]
    public string? Provider { get; set; }

    [Column("plan_type")]
    public string? PlanType { get; set; }

    [Column("refund_reason")]
    public string? RefundReason { get; set; }

    [Column("country")]
    public string? Country { get; set; }

    [Column("created_at")]
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>An account's point balance, kept by the service.</summary>
[Table("credit_wallets")]
public class CreditWalletSupabaseDto : BaseModel
{
    [PrimaryKey("user_id", false)]
    [Column("user_id")]
    public Guid UserId { get; set; }

    /// <summary>
    /// The balance is counted in whole points.
    /// </summary>
    [Column("balance")]
    public int Balance { get; set; }
}
