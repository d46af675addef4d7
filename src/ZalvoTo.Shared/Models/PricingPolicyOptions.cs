namespace ZalvoTo.Shared.Models;

/// <summary>
/// How vendor cost becomes points: cost times the margin, plus the platform fee and a risk buffer,
/// divided by the point price, at least the minimum, rounded up to the step.
/// </summary>
public sealed class PricingPolicyOptions
{
    public decimal UsdPerPoint { get; set; } = 0.01m;
    public int ByokTextServiceFeePoints { get; set; } = 1;

    public decimal TextMarginMultiplier { get; set; } = 1.7m;
    public decimal TextPlatformFeeUsd { get; set; } = 0.002m;
    public decimal TextRiskBufferUsd { get; set; } = 0.001m;
    public int MinimumTextPoints { get; set; } = 1;
    public int TextPointRoundStep { get; set; } = 1;

    public decimal ImageMarginMultiplier { get; set; } = 1.7m;
    public decimal ImagePlatformFeeUsd { get; set; } = 0.01m;
    public decimal ImageRiskBufferUsd { get; set; } = 0.005m;
    public int MinimumImagePoints { get; set; } = 5;
    public int PointRoundStep { get; set; } = 5;

    public decimal VideoMarginMultiplier { get; set; } = 1.7m;
    public decimal VideoPlatformFeeUsd { get; set; } = 0.05m;
    public decimal VideoRiskBufferUsd { get; set; } = 0.02m;
    public int MinimumVideoPoints { get; set; } = 50;
}

/// <summary>Token allowances a managed text run is quoted with.</summary>
public sealed class TextBillingProfile
{
    /// <summary>Input tokens assumed when the caller gives no estimate.</summary>
    public int IncludedInputTokens { get; } = 8000;

    public int GetOutputTokenBudget(string? reasoningEffort) => GetDefaultOutputTokenBudget(reasoningEffort);

    /// <summary>The output cap per reasoning level; a deeper level reserves more room for reasoning.</summary>
    public static int GetDefaultOutputTokenBudget(string? reasoningEffort) =>
        AiReasoningEffort.Normalize(reasoningEffort) switch
        {
            "minimal" => 1024,
            "low" => 2048,
            "high" => 8192,
            "xhigh" => 16384,
            _ => 4096
        };
}
