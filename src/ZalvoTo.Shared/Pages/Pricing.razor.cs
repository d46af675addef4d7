/*
 * Backs the pricing page: it loads the signed-in user and the current pricing once at
 * initialization, then turns the pricing stage into headline, body, list and button text. It also
 * starts either a membership checkout or a credit top-up checkout through the pricing service. The
 * user id and email decide whether checkout runs or the visitor is sent to the login page.
 * `_checkoutBusy` and `_topUpCheckoutPriceId` stop overlapping checkouts and switch button labels
 * while one is opening. When the release policy turns paid offers off, loading is skipped and both
 * checkout methods return at once.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Components;
using ZalvoTo.Shared.Models;
using ZalvoTo.Shared.Pages.Shared;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Pages;

public partial class Pricing : ComponentBase
{
    /// <summary>
    /// Starts as a default instance, so the text getters and the structured data can read it before
    /// loading finishes, or after loading throws.
    /// </summary>
    private PricingInfo _pricing = new();
    private bool _isLoading = true;
    private bool _checkoutBusy;
    private string _checkoutMessage = string.Empty;
    private string? _userId;
    private string? _userEmail;
    /// <summary>
    /// Holds the price id of the pack whose top-up checkout is opening. It is null when no top-up
    /// is in flight.
    /// </summary>
    private string? _topUpCheckoutPriceId;

    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private IAuthService AuthService { get; set; } = null!;
    [Inject] private PricingService PricingService { get; set; } = null!;
    [Inject] private AppProductProfileService ProductProfileService { get; set; } = null!;

    /// <summary>
    /// Only the path part of the current URI is passed on, so a query or fragment is dropped. For
    /// example, ".../pricing?ref=x" maps from "/pricing".
    /// </summary>
    private string CanonicalUrl => ProductProfileService.GetCanonicalUrl(new Uri(Navigation.Uri).AbsolutePath);
    /// <summary>
    /// Builds the schema.org SoftwareApplication description with a free offer and a membership
    /// offer. The membership price uses "0.##", so 12.50 serializes as "12.5" and 10 as "10".
    /// </summary>
    private string StructuredDataJson => JsonSerializer.Serialize(new Dictionary<string, object?>
    {
        ["@context"] = "https://schema.org",
        ["@type"] = "SoftwareApplication",
        ["name"] = ProductProfileService.BrandName,
        ["applicationCategory"] = "ProductivityApplication",
        ["operatingSystem"] = "Web",
        ["description"] = "Free AI execution OS with optional Smart Managed Cloud credits for managed execution.",
        ["url"] = CanonicalUrl,
        ["offers"] = new object[]
        {
            new Dictionary<string, object?>
            {
                ["@type"] = "Offer",
                ["name"] = "VelleLin Core Free",
                ["price"] = "0",
                ["priceCurrency"] = "USD"
            },
            new Dictionary<string, object?>
            {
                ["@type"] = "Offer",
                ["name"] = "Cloud Membership",
                ["price"] = _pricing.ProMonthlyPriceUsd.ToString("0.##"),
                ["priceCurrency"] = "USD"
            }
        }
    });

    protected override async Task OnInitializedAsync()
    {
        // With paid offers off, nothing is fetched and `_pricing` keeps its defaults.
        if (!VelleLinReleasePolicy.PaidOffersEnabled)
        {
            _isLoading = false;
            return;
        }

        try
        {
            // A failed sign-in lookup is not treated as an error. Pricing is still fetched, and
            // the success flag tells the service whether a user is present.
            var authResult = await AuthService.GetCurrentUserAsync();
            if (authResult.Success)
            {
                _userId = authResult.UserId;
                _userEmail = authResult.Email;
            }

            _pricing = await PricingService.GetCurrentPricingInfoAsync(authResult.Success);
        }
        catch (Exception ex)
        {
            // The exception text is shown on the page. The finally block still clears the loading
            // flag, so the page renders with whatever pricing was set.
            _checkoutMessage = "Pricing details could not be fully loaded: " + ex.Message;
        }
        finally
        {
            _isLoading = false;
        }
    }

    private async Task StartCheckoutAsync()
    {
        if (!VelleLinReleasePolicy.PaidOffersEnabled) return;
        // Guards against a second click while a membership checkout is already opening.
        if (_checkoutBusy) return;
        // Both values are required because the checkout call takes the email and the user id.
        if (string.IsNullOrWhiteSpace(_userId) || string.IsNullOrWhiteSpace(_userEmail))
        {
            _checkoutMessage = "Sign in first to continue to secure checkout.";
            Navigation.NavigateTo("/login");
            return;
        }

        // Set before the await, so a repeat click during the await returns at the guard and the
        // button reads "Opening checkout...".
        _checkoutBusy = true;
        _checkoutMessage = string.Empty;

        try
        {
            await PricingService.OpenCheckoutAsync(_userEmail, _userId);
        }
        catch (Exception ex)
        {
            _checkoutMessage = "Checkout could not be opened: " + ex.Message;
        }
        finally
        {
            // Cleared in finally, so the button works again after a success or an exception.
            _checkoutBusy = false;
        }
    }

    private async Task StartCreditTopUpCheckoutAsync(CreditTopUpPack pack)
    {
        if (!VelleLinReleasePolicy.PaidOffersEnabled) return;
        // A top-up cannot start while the membership checkout is busy or while any pack's checkout
        // is already opening.
        if (_checkoutBusy || !string.IsNullOrWhiteSpace(_topUpCheckoutPriceId)) return;
        if (string.IsNullOrWhiteSpace(_userId) || string.IsNullOrWhiteSpace(_userEmail))
        {
            _checkoutMessage = "Sign in first to buy Smart Managed Cloud credits.";
            Navigation.NavigateTo("/login");
            return;
        }

        // Recording this pack's price id marks only that pack as busy in `IsTopUpBusy` and blocks
        // the other packs.
        _topUpCheckoutPriceId = pack.PriceId;
        _checkoutMessage = string.Empty;

        try
        {
            await PricingService.OpenCreditTopUpCheckoutAsync(pack.PriceId, _userEmail, _userId);
        }
        catch (Exception ex)
        {
            _checkoutMessage = "Credit checkout could not be opened: " + ex.Message;
        }
        finally
        {
            _topUpCheckoutPriceId = null;
        }
    }

    private string GetPrimaryCheckoutText()
    {
        if (_checkoutBusy) return "Opening checkout...";

        if (string.IsNullOrWhiteSpace(_userId) || string.IsNullOrWhiteSpace(_userEmail))
            return "Sign in to continue";

        // The stage strings are matched exactly. "CLOSED", an "LTD" stage with no lifetime
        // availability, and any unknown stage all fall to "Start membership".
        return _pricing.CurrentStage switch
        {
            "LTD" when _pricing.IsLtdAvailable => "Get the current launch offer",
            "EARLY" => "Get early access pricing",
            _ => "Start membership"
        };
    }

    /// <summary>
    /// Compares ignoring case, so the pack whose id was stored when its checkout began reports
    /// busy.
    /// </summary>
    private bool IsTopUpBusy(CreditTopUpPack pack)
        => string.Equals(_topUpCheckoutPriceId, pack.PriceId, StringComparison.OrdinalIgnoreCase);

    private string GetCreditCheckoutText(CreditTopUpPack pack)
    {
        if (IsTopUpBusy(pack)) return "Opening...";
        if (string.IsNullOrWhiteSpace(_userId) || string.IsNullOrWhiteSpace(_userEmail)) return "Sign in";
        return "Buy credits";
    }

    /// <summary>
    /// A bonus of zero or less gets the plain note. N0 adds group separators, so 5000 credits with
    /// 500 bonus reads "5,000 points including 500 bonus points." under an English culture.
    /// </summary>
    private static string GetCreditPackNote(CreditTopUpPack pack)
    {
        if (pack.BonusCredits <= 0)
            return $"{pack.Credits:N0} points for Smart Managed Cloud execution.";

        return $"{pack.Credits:N0} points including {pack.BonusCredits:N0} bonus points.";
    }

    /// <summary>
    /// The "LTD" arm with the availability check must come before the bare "LTD" arm, or a sold-out
    /// tier would show a price. An unknown stage falls back to the monthly price, e.g. 9.9 gives
    /// "$9.9 starting point".
    /// </summary>
    private string GetOfferHeadline()
        => _pricing.CurrentStage switch
        {
            "LTD" when _pricing.IsLtdAvailable => FormatPrice(_pricing.LtdPriceUsd) + " lifetime",
            "LTD" => "Launch lifetime sold out",
            "EARLY" => "Early access pricing",
            "CLOSED" => "Sales currently closed",
            _ => FormatPrice(_pricing.ProMonthlyPriceUsd) + " starting point"
        };

    /// <summary>
    /// Body copy follows the same stage order as the headline. The lifetime text includes the live
    /// count of remaining spots.
    /// </summary>
    private string GetOfferBody()
        => _pricing.CurrentStage switch
        {
            "LTD" when _pricing.IsLtdAvailable => $"A launch lifetime tier is currently active with {_pricing.LtdRemaining} spots remaining.",
            "LTD" => "The launch lifetime tier is no longer available, so the checkout should fall back to the next stage.",
            "EARLY" => "A temporary early access stage is active for buyers who want to support the product before standard pricing becomes the default.",
            "CLOSED" => "New purchases are currently disabled. Existing free tools still act as the top-of-funnel entry point.",
            _ => "Membership is for repeat execution savings. Core remains free, and one-off Smart Managed Cloud work can use credits."
        };

    /// <summary>
    /// First list line. Only the default stage and an available lifetime tier show a formatted
    /// price.
    /// </summary>
    private string GetOfferListLineOne()
        => _pricing.CurrentStage switch
        {
            "LTD" when _pricing.IsLtdAvailable => "Launch lifetime price: " + FormatPrice(_pricing.LtdPriceUsd),
            "LTD" => "The launch lifetime window has been exhausted.",
            "EARLY" => "Early-stage pricing is active right now.",
            "CLOSED" => "Checkout is intentionally disabled.",
            _ => "Cloud membership starts at " + FormatPrice(_pricing.ProMonthlyPriceUsd)
        };

    /// <summary>
    /// Second list line. An available lifetime tier shows remaining spots against the limit, e.g.
    /// "12 lifetime spots remain out of 100". The default stage shows the annual price.
    /// </summary>
    private string GetOfferListLineTwo()
        => _pricing.CurrentStage switch
        {
            "LTD" when _pricing.IsLtdAvailable => $"{_pricing.LtdRemaining} lifetime spots remain out of {_pricing.LtdLimit}",
            "LTD" => "The next available stage should be used instead of lifetime checkout.",
            "EARLY" => "Best used when you want support without keeping a lifetime offer on the homepage forever.",
            "CLOSED" => "Use the public tools and wait for the next open sales window.",
            _ => "Annual saver target is " + FormatPrice(_pricing.ProAnnualPriceUsd) + " per year"
        };

    /// <summary>
    /// Third list line. The text is fixed for every stage and reads no pricing numbers.
    /// </summary>
    private string GetOfferListLineThree()
        => _pricing.CurrentStage switch
        {
            "LTD" when _pricing.IsLtdAvailable => "Good for launch campaigns, but not a permanent lead message.",
            "LTD" => "Keep the lifetime story as a campaign, not as the evergreen homepage promise.",
            "EARLY" => "Useful for transitional launch messaging before standard pricing becomes the clean default.",
            "CLOSED" => "This page should still explain the product clearly even without an active checkout.",
            _ => "Top up credits when a specific run is worth managed execution"
        };

    /// <summary>
    /// "0.##" keeps at most two decimals and drops trailing zeros: 29.00 gives "$29", 4.5 gives
    /// "$4.5" and 4.567 rounds to "$4.57".
    /// </summary>
    private static string FormatPrice(decimal value) => $"${value:0.##}";
}
