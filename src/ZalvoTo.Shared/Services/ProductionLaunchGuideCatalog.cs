namespace ZalvoTo.Shared.Services;

/// <summary>One launch guide: what to do, what shows it is done, and the official source.</summary>
public sealed record ProductionLaunchGuide(
    string Id,
    string Title,
    IReadOnlyList<string> Steps,
    string Evidence,
    string Source);

/// <summary>
/// The latest check of a guide's official source: when it was checked (UTC), whether it changed
/// since the last check, and its status ("checked" or "check-unavailable").
/// </summary>
public sealed record ProductionGuideCheck(string Id, string Status, DateTime? CheckedAt, bool Changed);

/// <summary>
/// The guides behind the project-launch stages (ProjectLaunchPolicy.Steps name them by GuideId).
/// Guides that only retired stages use stay listed so saved records still resolve.
/// </summary>
public static class ProductionLaunchGuideCatalog
{
    public static IReadOnlyList<ProductionLaunchGuide> Guides { get; } = Array.AsReadOnly(new ProductionLaunchGuide[]
    {
        new("plan", "Write the product plan",
            new[] { "Name the customer and the problem you solve.", "Cut the first version to the smallest useful scope.", "List the features, resources and acceptance checks.", "Mark every assumption and keep legal text as a draft for review." },
            "A saved product brief with customer, scope, features and acceptance checks.",
            "https://www.sba.gov/business-guide/plan-your-business/write-your-business-plan"),
        new("build", "Build and check the product",
            new[] { "Inspect the existing project before changing it.", "Implement the agreed scope in the project.", "Run the project's build and tests and keep their output.", "Review the result against the acceptance checks." },
            "A build and test run that passed on this project, with its output saved.",
            "https://docs.github.com/en/actions/about-github-actions/about-continuous-integration-with-github-actions"),
        new("payments", "Set up accounts and payments",
            new[] { "Check which accounts already exist before signing up again.", "Complete the payment provider's verification.", "Create the products and prices in test mode first.", "Run a test checkout before taking real payments." },
            "A successful test-mode checkout for the product.",
            "https://developer.paddle.com/build/onboarding/overview"),
        new("deploy", "Publish the website",
            new[] { "Build the release output.", "Deploy a preview and check it.", "Connect the domain and check HTTPS.", "Write down how to roll back." },
            "The public URL loads over HTTPS and the rollback steps are written down.",
            "https://docs.github.com/en/pages/getting-started-with-github-pages/creating-a-github-pages-site"),
        new("marketing", "Promote the launch",
            new[] { "Pick the channels for this product.", "Check each channel's current advertising rules.", "Prepare channel-specific copy and a demo outline.", "Publish yourself, after review." },
            "Reviewed launch copy per channel and a publication checklist.",
            "https://www.ftc.gov/business-guidance/advertising-marketing")
    });

    /// <summary>The guides of the stages the launch desk shows, in catalog order.</summary>
    public static IEnumerable<ProductionLaunchGuide> VisibleGuides =>
        Guides.Where(guide => ProjectLaunchPolicy.VisibleSteps.Any(step => step.GuideId == guide.Id));
}
