namespace ZalvoTo.Shared.Models;

/// <summary>
/// The product this deployment presents: names and sign-in texts, the features and routes it
/// shows, its checkout catalogs, and the per-host variants it can switch to.
/// </summary>
public sealed class AppProductProfile
{
    /// <summary>"platform", "mini-tool", "launch-saas" or "content-studio".</summary>
    public string VariantKey { get; set; } = "platform";
    public string Slug { get; set; } = "vellelin";
    public string BrandName { get; set; } = "VelleLin";
    public string ProductName { get; set; } = "MindCanvas";
    public string AppTitle { get; set; } = "VelleLin";
    public string WorkspaceNounSingular { get; set; } = "Canvas";
    public string WorkspaceNounPlural { get; set; } = "Canvases";
    public string SignInTitle { get; set; } = "Sign in to VelleLin";
    public string SignUpTitle { get; set; } = "Create your VelleLin account";
    public string SignInSubtitle { get; set; } = "Continue to your canvases.";
    public string SignUpSubtitle { get; set; } = "Start free. No subscription is required.";
    public string PrimaryCheckoutProvider { get; set; } = "dodo";
    /// <summary>The host the app runs on, lower-cased without scheme or path; empty when unknown.</summary>
    public string RuntimeHost { get; set; } = string.Empty;
    public string CanonicalHost { get; set; } = string.Empty;

    public AppFeatureProfile Features { get; set; } = new();
    public AppCatalogVisibilityProfile CatalogVisibility { get; set; } = new();
    public AppMarketingToolProfile MarketingTool { get; set; } = new();
    public AppCheckoutCatalogProfile DodoCatalog { get; set; } = new();
    public AppCheckoutCatalogProfile PaddleCatalog { get; set; } = new();
    public List<AppHostProfileMapping> HostProfiles { get; set; } = [];
}

/// <summary>Which workspaces and tools the product shows; all on for the platform variant.</summary>
public sealed class AppFeatureProfile
{
    public bool EnableAgentWorkspace { get; set; } = true;
    public bool EnableCodeWorkspace { get; set; } = true;
    public bool EnablePlanWorkspace { get; set; } = true;
    public bool EnableCompanyCore { get; set; } = true;
    public bool EnableExecutionTest { get; set; } = true;
    public bool EnableTemplateStudio { get; set; } = true;
    public bool EnableProjectPopup { get; set; } = true;
    public bool EnablePromptDebugger { get; set; } = true;
    public bool EnablePointBadge { get; set; } = true;
    public bool EnableResetData { get; set; } = true;
}

/// <summary>Allow lists of launcher and sidebar ids; an empty list allows all.</summary>
public sealed class AppCatalogVisibilityProfile
{
    public List<string> EnabledLauncherIds { get; set; } = [];
    public List<string> EnabledSidebarItemIds { get; set; } = [];
}

/// <summary>A single free tool presented on its own home page instead of the full app.</summary>
public sealed class AppMarketingToolProfile
{
    public bool Enabled { get; set; }
    public bool HideAppChrome { get; set; }
    public bool AllowMindCanvasRoute { get; set; }
    public string HomeRoute { get; set; } = "/";
    public string ToolKey { get; set; } = string.Empty;
    public string HeroEyebrow { get; set; } = string.Empty;
    public string HeroTitle { get; set; } = string.Empty;
    public string HeroSubtitle { get; set; } = string.Empty;
    public string PrimaryCtaText { get; set; } = string.Empty;
    public string PrimaryCtaHref { get; set; } = string.Empty;
    public string SecondaryCtaText { get; set; } = string.Empty;
    public string SecondaryCtaHref { get; set; } = string.Empty;
    public string PublicUrl { get; set; } = string.Empty;
    public string PrivacyNote { get; set; } = string.Empty;
}

/// <summary>A checkout provider's price ids per sales stage.</summary>
public sealed class AppCheckoutCatalogProfile
{
    public string StandardPriceId { get; set; } = string.Empty;
    public string EarlyPriceId { get; set; } = string.Empty;
    public string LtdPriceId { get; set; } = string.Empty;
}

/// <summary>
/// A variant chosen by the host the app runs on: exact hosts or host suffixes, and the texts and
/// marketing tool it switches to. Blank texts keep the profile's own.
/// </summary>
public sealed class AppHostProfileMapping
{
    public List<string> Hosts { get; set; } = [];
    public List<string> HostSuffixes { get; set; } = [];
    public string VariantKey { get; set; } = string.Empty;
    public string Slug { get; set; } = string.Empty;
    public string BrandName { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string AppTitle { get; set; } = string.Empty;
    public string SignInTitle { get; set; } = string.Empty;
    public string SignUpTitle { get; set; } = string.Empty;
    public string SignInSubtitle { get; set; } = string.Empty;
    public string SignUpSubtitle { get; set; } = string.Empty;
    public AppMarketingToolProfile MarketingTool { get; set; } = new();
}

/// <summary>One entry of the /tools directory.</summary>
public sealed class AppMarketingToolDirectoryEntry
{
    public string ToolKey { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string PublicUrl { get; init; } = string.Empty;
}
