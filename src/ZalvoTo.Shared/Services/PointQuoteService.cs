/*
 * Turns an AI request's mode, provider, model and optional vendor price snapshot into a
 * ModelPointInfo point quote. BuildQuote dispatches by mode: text goes through a provider switch
 * where local and CLI runs are free, BYOK pays a flat service fee and other providers are priced
 * from per-token catalog rates, while image and video are priced from per-output catalog ranges.
 * Each priced path applies a margin multiplier, platform fee and risk buffer, converts dollars to
 * points, enforces a minimum and rounds up to a step. Missing or unusable pricing yields an
 * Unavailable quote labelled "Preparing".
 */
using System;
using System.Globalization;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services
{
    public sealed class PointQuoteService
    {
        /// <summary>
        /// Both are default-constructed per instance, so every quote uses their default settings.
        /// </summary>
        private readonly PricingPolicyOptions _policy = new();
        private readonly TextBillingProfile _textProfile = new();

        public ModelPointInfo? BuildQuote(
            GlobalAiInputMode mode,
            AiProvider provider,
            string? modelId,
            string? reasoningEffort,
            VendorPricingSnapshot? vendorPricing,
            int? estimatedInputTokens = null,
            int? reservedOutputTokens = null)
        {
            // Effort only matters for text quotes with no reservedOutputTokens, where it selects
            // the output token budget.
            var normalizedEffort = AiReasoningEffort.Normalize(reasoningEffort, "medium");

            return mode switch
            {
                GlobalAiInputMode.Text => BuildTextQuote(provider, modelId, normalizedEffort, vendorPricing, estimatedInputTokens, reservedOutputTokens),
                GlobalAiInputMode.Image => provider == AiProvider.OpenAiCodex && AiSettings.IsCodexImageModel(modelId)
                    ? BuildFixedQuote(BillingKind.Free, 0, "Codex image generation", null, "codex")
                    : BuildImageQuote(vendorPricing),
                GlobalAiInputMode.Video => BuildVideoQuote(vendorPricing),
                _ => BuildUnavailableQuote("Preparing")
            };
        }

        private ModelPointInfo BuildTextQuote(
            AiProvider provider,
            string? modelId,
            string reasoningEffort,
            VendorPricingSnapshot? vendorPricing,
            int? estimatedInputTokens,
            int? reservedOutputTokens)
        {
            return provider switch
            {
                AiProvider.LocalOllama => BuildFixedQuote(
                    BillingKind.Free,
                    0,
                    "Local execution",
                    null,
                    "ollama"),
                AiProvider.BYOK => BuildFixedQuote(
                    BillingKind.ServiceFeeOnly,
                    _policy.ByokTextServiceFeePoints,
                    "BYOK service fee",
                    null,
                    "byok"),
                AiProvider.OpenAiCodex => BuildFixedQuote(
                    BillingKind.Free,
                    0,
                    "Codex CLI local execution",
                    null,
                    "codex"),
                AiProvider.GoogleGeminiCli => BuildFixedQuote(
                    BillingKind.Free,
                    0,
                    "Gemini CLI local execution",
                    null,
                    "gemini-cli"),
                _ => BuildManagedTextQuote(reasoningEffort, vendorPricing, estimatedInputTokens, reservedOutputTokens)
            };
        }

        private ModelPointInfo BuildManagedTextQuote(
            string reasoningEffort,
            VendorPricingSnapshot? vendorPricing,
            int? estimatedInputTokens,
            int? reservedOutputTokens)
        {
            var promptUsdPerToken = vendorPricing?.PromptUsdPerToken;
            var completionUsdPerToken = vendorPricing?.CompletionUsdPerToken;
            if (promptUsdPerToken == null || completionUsdPerToken == null)
                return BuildUnavailableQuote("Preparing");

            // Missing counts fall back to the profile's defaults, and negative counts are clamped
            // to zero.
            var inputTokens = Math.Max(estimatedInputTokens ?? _textProfile.IncludedInputTokens, 0);
            var outputTokens = Math.Max(reservedOutputTokens ?? GetIncludedOutputTokens(reasoningEffort), 0);
            // The null-forgiving operator holds because non-null per-token prices above imply a
            // non-null snapshot; a missing per-request fee counts as zero.
            var requestUsd = vendorPricing!.RequestUsd ?? 0m;
            var estimatedVendorCostUsd = requestUsd +
                                         (promptUsdPerToken.Value * inputTokens) +
                                         (completionUsdPerToken.Value * outputTokens);
            var marginAdjustedUsd = estimatedVendorCostUsd * _policy.TextMarginMultiplier +
                                    _policy.TextPlatformFeeUsd +
                                    _policy.TextRiskBufferUsd;
            // Example: if the margin-adjusted cost divides to 12.3 points with a round step of 5,
            // the result is 15; anything below the minimum is raised to MinimumTextPoints first.
            var points = RoundUpToStep(
                Math.Max(marginAdjustedUsd / _policy.UsdPerPoint, _policy.MinimumTextPoints),
                _policy.TextPointRoundStep);

            return BuildFixedQuote(
                BillingKind.FixedPoints,
                points,
                $"Token reserve ({inputTokens:N0} in / {outputTokens:N0} out cap)",
                estimatedVendorCostUsd,
                vendorPricing.Source,
                isEstimatedFromCatalog: true,
                estimatedInputTokens: inputTokens,
                reservedOutputTokens: outputTokens);
        }

        private ModelPointInfo BuildImageQuote(VendorPricingSnapshot? vendorPricing)
        {
            if (vendorPricing == null)
                return BuildUnavailableQuote("Preparing");

            // Prefers the average price, then the maximum, then the minimum.
            var baseCost = vendorPricing.AverageUsd ?? vendorPricing.MaxUsd ?? vendorPricing.MinUsd;
            if (baseCost == null)
                return BuildUnavailableQuote("Preparing");

            if (vendorPricing.MinUsd != null)
            {
                // Raises the base to at least 115% of the minimum price; with only MinUsd = 0.02,
                // the base becomes 0.023.
                baseCost = Math.Max(baseCost.Value, vendorPricing.MinUsd.Value * 1.15m);
            }

            var marginAdjustedUsd = baseCost.Value * _policy.ImageMarginMultiplier +
                                    _policy.ImagePlatformFeeUsd +
                                    _policy.ImageRiskBufferUsd;
            var points = RoundUpToStep(
                Math.Max(marginAdjustedUsd / _policy.UsdPerPoint, _policy.MinimumImagePoints),
                _policy.PointRoundStep);

            return BuildFixedQuote(
                BillingKind.FixedPoints,
                points,
                "Image generation 1 output",
                baseCost,
                vendorPricing.Source,
                isEstimatedFromCatalog: true);
        }

        private ModelPointInfo BuildVideoQuote(VendorPricingSnapshot? vendorPricing)
        {
            if (vendorPricing == null)
                return BuildUnavailableQuote("Preparing");

            decimal selectedCost;
            // Null prices stay null through the lifted multiplication, so a missing average adds
            // no candidate.
            var costs = new decimal?[]
            {
                vendorPricing.MaxUsd,
                vendorPricing.AverageUsd * 1.25m,
                vendorPricing.MinUsd
            };

            // Picks the highest candidate; e.g. Max null, Average 0.4, Min 0.3 gives 0.5. With no
            // prices at all it yields 0.
            selectedCost = costs.Where(cost => cost != null).Select(cost => cost!.Value).DefaultIfEmpty(0m).Max();
            // Zero or negative catalog costs are treated as having no price.
            if (selectedCost <= 0)
                return BuildUnavailableQuote("Preparing");

            var marginAdjustedUsd = selectedCost * _policy.VideoMarginMultiplier +
                                    _policy.VideoPlatformFeeUsd +
                                    _policy.VideoRiskBufferUsd;
            // Video uses a fixed step of 10, so 23.1 points becomes 30.
            var points = RoundUpToStep(
                Math.Max(marginAdjustedUsd / _policy.UsdPerPoint, _policy.MinimumVideoPoints),
                10);

            return BuildFixedQuote(
                BillingKind.FixedPoints,
                points,
                "Video generation 1 clip",
                selectedCost,
                vendorPricing.Source,
                isEstimatedFromCatalog: true);
        }

        private int GetIncludedOutputTokens(string reasoningEffort)
            => _textProfile.GetOutputTokenBudget(reasoningEffort);

        /// <summary>
        /// Steps of 1 or less just round up to the next whole point; 12.3 with step 1 gives 13.
        /// </summary>
        private static int RoundUpToStep(decimal value, int step)
        {
            if (step <= 1)
                return (int)Math.Ceiling(value);

            return (int)(Math.Ceiling(value / step) * step);
        }

        /// <summary>
        /// The label is derived from points, and CalculatedAt records when the quote was built.
        /// </summary>
        private static ModelPointInfo BuildFixedQuote(
            BillingKind billingKind,
            int points,
            string basisLabel,
            decimal? vendorCostUsd,
            string pricingSource,
            bool isEstimatedFromCatalog = false,
            int? estimatedInputTokens = null,
            int? reservedOutputTokens = null)
        {
            return new ModelPointInfo
            {
                BillingKind = billingKind,
                DisplayPoints = points,
                DisplayLabel = FormatPointLabel(points),
                BasisLabel = basisLabel,
                IsEstimatedFromCatalog = isEstimatedFromCatalog,
                VendorCostUsdSnapshot = vendorCostUsd,
                VendorPricingSource = pricingSource,
                EstimatedInputTokens = estimatedInputTokens,
                ReservedOutputTokens = reservedOutputTokens,
                CalculatedAt = DateTimeOffset.UtcNow
            };
        }

        /// <summary>
        /// Points are 0 and vendor cost, source and token fields stay unset, so callers must check
        /// BillingKind before using the numbers.
        /// </summary>
        private static ModelPointInfo BuildUnavailableQuote(string label)
        {
            return new ModelPointInfo
            {
                BillingKind = BillingKind.Unavailable,
                DisplayPoints = 0,
                DisplayLabel = label,
                BasisLabel = "Pricing unavailable",
                IsEstimatedFromCatalog = false,
                CalculatedAt = DateTimeOffset.UtcNow
            };
        }

        /// <summary>
        /// Invariant culture keeps the grouping separator a comma whatever the user's locale, e.g.
        /// 1234 becomes "1,234P".
        /// </summary>
        private static string FormatPointLabel(int points)
            => points.ToString("N0", CultureInfo.InvariantCulture) + "P";
    }
}
