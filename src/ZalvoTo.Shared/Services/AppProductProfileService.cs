/*
 * Builds one product profile from configuration when the service is created, then answers
 * branding, routing, feature, catalog-visibility and price-id questions from that profile. The
 * build runs in layers: built-in profile defaults, then variant defaults, then explicit
 * configuration keys, then the host profile matching the runtime host (which can reapply variant
 * defaults and override text and marketing fields), then the release policy. The query methods
 * only read `Current` and do not change it. Route paths pass through `NormalizeRoutePath`, so
 * comparisons ignore surrounding whitespace and trailing slashes, and a blank path counts as "/".
 */
using ZalvoTo.Shared.Models;
using Microsoft.Extensions.Configuration;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// All configuration reading happens in the constructor, so later calls do no configuration
/// lookups.
/// </summary>
public sealed class AppProductProfileService
{
    public const string SectionName = "ProductProfile";

    public AppProductProfileService(IConfiguration configuration)
    {
        // `Current` is get-only and set only here, so configuration changes after construction are
        // not reflected.
        Current = BuildProfile(configuration);
    }

    public AppProductProfile Current { get; }

    public string Slug => Current.Slug;
    public string CurrentHost => Current.RuntimeHost;
    public string CanonicalHost => Current.CanonicalHost;
    public string BrandName => Current.BrandName;
    public string ProductName => Current.ProductName;
    public string AppTitle => Current.AppTitle;
    public string PrimaryCheckoutProvider => Current.PrimaryCheckoutProvider;
    public string VariantKey => Current.VariantKey;
    public AppFeatureProfile Features => Current.Features;
    public AppMarketingToolProfile MarketingTool => Current.MarketingTool;

    /// <summary>
    /// Picks the sign-up text when `isSignUp` is true and the sign-in text otherwise; the texts may
    /// come from a matching host profile.
    /// </summary>
    public string GetAuthTitle(bool isSignUp) => isSignUp ? Current.SignUpTitle : Current.SignInTitle;
    public string GetAuthSubtitle(bool isSignUp) => isSignUp ? Current.SignUpSubtitle : Current.SignInSubtitle;

    public bool IsMarketingToolMode() => Current.MarketingTool.Enabled;
    public bool IsTemplateStudioEnabled() => Current.Features.EnableTemplateStudio;
    public bool IsPointBadgeEnabled() => Current.Features.EnablePointBadge;
    public bool IsPromptDebuggerEnabled() => Current.Features.EnablePromptDebugger;

    /// <summary>
    /// Outside marketing-tool mode the home route is always "/". Inside it, the configured route is
    /// normalized again, so a blank value also gives "/".
    /// </summary>
    public string GetHomeRoute()
        => NormalizeRoutePath(Current.MarketingTool.Enabled ? Current.MarketingTool.HomeRoute : "/");

    /// <summary>
    /// Disabled routes send the user to the same place as the home route, so both follow
    /// marketing-tool mode.
    /// </summary>
    public string GetDisabledRouteFallback()
        => GetHomeRoute();

    public string GetCanonicalUrl(string path)
    {
        // Both hosts were normalized during the build to bare lowercase host names, so no scheme
        // is added twice. The canonical host wins when set; otherwise the runtime host is used.
        var host = string.IsNullOrWhiteSpace(Current.CanonicalHost) ? Current.RuntimeHost : Current.CanonicalHost;
        if (string.IsNullOrWhiteSpace(host))
        {
            // With neither host configured, no absolute URL can be formed, so callers get an empty
            // string rather than a relative path.
            return string.Empty;
        }

        return $"https://{host}{NormalizeRoutePath(path)}";
    }

    public bool ShouldRenderMarketingHome(string path)
    {
        // Only marketing-tool mode has a marketing home, so every path is rejected when the mode
        // is off.
        if (!Current.MarketingTool.Enabled)
        {
            return false;
        }

        // The comparison ignores case and trailing slashes. With home route "/tools", the path
        // "/Tools/" matches.
        return NormalizeRoutePath(path).Equals(GetHomeRoute(), StringComparison.OrdinalIgnoreCase);
    }

    public bool ShouldHideAppChrome(string path)
    {
        var normalized = NormalizeRoutePath(path);

        // "/tools" hides chrome in every mode and is checked before the mode branch.
        if (normalized.Equals("/tools", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // In marketing-tool mode, chrome is hidden only on the marketing home and only when
        // `HideAppChrome` is set. The "/" and "/pricing" rule below does not apply here.
        if (Current.MarketingTool.Enabled)
        {
            return Current.MarketingTool.HideAppChrome
                   && ShouldRenderMarketingHome(normalized);
        }

        // Outside marketing-tool mode, the landing and pricing pages render without app chrome.
        return normalized.Equals("/", StringComparison.OrdinalIgnoreCase)
               || normalized.Equals("/pricing", StringComparison.OrdinalIgnoreCase);
    }

    public string GetMarketingToolPublicUrl(string toolKey)
    {
        // A null or blank key yields an empty URL; the key is trimmed and lowercased before the
        // lookup.
        var normalizedToolKey = (toolKey ?? string.Empty).Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(normalizedToolKey))
        {
            return string.Empty;
        }

        // Scans every host profile in configuration order, whether or not its marketing tool is
        // enabled. The first mapping whose trimmed `ToolKey` matches case-insensitively wins, so
        // duplicates later in the list are ignored.
        var mapping = Current.HostProfiles.FirstOrDefault(candidate =>
            string.Equals(candidate.MarketingTool.ToolKey?.Trim(), normalizedToolKey, StringComparison.OrdinalIgnoreCase));

        if (mapping is null)
        {
            return string.Empty;
        }

        // An explicit public URL takes priority over anything derived from the mapping's hosts,
        // and only its surrounding whitespace is removed.
        if (!string.IsNullOrWhiteSpace(mapping.MarketingTool.PublicUrl))
        {
            return mapping.MarketingTool.PublicUrl.Trim();
        }

        var host = mapping.Hosts
            .Select(NormalizeHost)
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));

        return string.IsNullOrWhiteSpace(host)
            ? string.Empty
            : $"https://{host}/";
    }

    /// <summary>
    /// Lists one entry per distinct tool key among enabled mappings. Keys are grouped
    /// case-insensitively after trimming, so "Resizer" and "resizer " merge, and the first mapping
    /// of each group in configuration order supplies the fields. The entries are sorted by title,
    /// ignoring case.
    /// </summary>
    public IReadOnlyList<AppMarketingToolDirectoryEntry> GetMarketingToolDirectoryEntries()
        => Current.HostProfiles
            .Where(mapping => mapping.MarketingTool.Enabled && !string.IsNullOrWhiteSpace(mapping.MarketingTool.ToolKey))
            .GroupBy(mapping => mapping.MarketingTool.ToolKey.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                var first = group.First();

                // The title falls back from `HeroTitle` to `AppTitle` to `BrandName`. It can still
                // be empty if all three are blank, because mapping text fields default to empty.
                var title = FirstNonEmpty(
                    first.MarketingTool.HeroTitle,
                    FirstNonEmpty(first.AppTitle, first.BrandName));

                // A mapping without a hero subtitle gets the fixed description text.
                var description = FirstNonEmpty(
                    first.MarketingTool.HeroSubtitle,
                    "Free local tool from VelleLin.");

                // `PublicUrl` goes through the general lookup, which also considers disabled
                // mappings. An earlier disabled mapping with the same key therefore supplies the
                // URL instead of this group's first mapping.
                return new AppMarketingToolDirectoryEntry
                {
                    ToolKey = first.MarketingTool.ToolKey.Trim(),
                    Title = title,
                    Description = description,
                    PublicUrl = GetMarketingToolPublicUrl(first.MarketingTool.ToolKey)
                };
            })
            .OrderBy(entry => entry.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();

    public IReadOnlyList<CanvasLauncherManifest> FilterLaunchers(IEnumerable<CanvasLauncherManifest> launchers)
    {
        // An empty allow-list means no restriction, so every launcher passes. Otherwise ids must
        // match the trimmed configured ids, ignoring case.
        var allowedIds = BuildIdSet(Current.CatalogVisibility.EnabledLauncherIds);
        return launchers
            .Where(launcher => allowedIds.Count == 0 || allowedIds.Contains(launcher.Id))
            .ToList();
    }

    public IReadOnlyList<CanvasSidebarItemManifest> FilterSidebarItems(IEnumerable<CanvasSidebarItemManifest> items)
    {
        // Sidebar items must pass the allow-list and their per-id feature flag. See
        // `IsSidebarItemEnabled` for the order of those checks.
        var allowedIds = BuildIdSet(Current.CatalogVisibility.EnabledSidebarItemIds);
        return items
            .Where(item => IsSidebarItemEnabled(item, allowedIds, Current.Features))
            .ToList();
    }

    public bool IsRouteEnabled(string path)
    {
        var normalized = NormalizeRoutePath(path);

        // In marketing-tool mode, both mind-canvas paths are turned off unless the profile
        // explicitly allows them. This check runs before the feature switch below.
        if (Current.MarketingTool.Enabled
            && !Current.MarketingTool.AllowMindCanvasRoute
            && (normalized.Equals("/mindmap", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("/mindcanvas", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        // Only these exact lowercase paths are gated, by ordinary string equality. Any other path,
        // including one that differs only in case, is reported as enabled.
        return normalized switch
        {
            "/agent" => Current.Features.EnableAgentWorkspace,
            "/code" => Current.Features.EnableCodeWorkspace,
            "/planmaster" => Current.Features.EnablePlanWorkspace,
            "/planagent" => Current.Features.EnablePlanWorkspace,
            "/company-core" => Current.Features.EnableCompanyCore,
            "/execution-mode" => Current.Features.EnableExecutionTest,
            _ => true
        };
    }

    public string GetDodoPriceIdForStage(string stage)
    {
        // A null stage counts as "STANDARD". Input is trimmed and uppercased, so "ltd " maps to
        // "LTD". Unknown stages get the standard price id.
        var normalized = (stage ?? "STANDARD").Trim().ToUpperInvariant();

        // LTD and EARLY fall back to the standard id when their own id is blank. Example: stage
        // "early" with an empty early id returns the standard id.
        return normalized switch
        {
            "LTD" => FirstNonEmpty(Current.DodoCatalog.LtdPriceId, Current.DodoCatalog.StandardPriceId),
            "EARLY" => FirstNonEmpty(Current.DodoCatalog.EarlyPriceId, Current.DodoCatalog.StandardPriceId),
            _ => Current.DodoCatalog.StandardPriceId
        };
    }

    public string GetPaddlePriceIdForStage(string stage)
    {
        // Same stage rules as the first catalog. This catalog's defaults are empty strings, so the
        // result is empty unless configuration supplies ids.
        var normalized = (stage ?? "STANDARD").Trim().ToUpperInvariant();

        return normalized switch
        {
            "LTD" => FirstNonEmpty(Current.PaddleCatalog.LtdPriceId, Current.PaddleCatalog.StandardPriceId),
            "EARLY" => FirstNonEmpty(Current.PaddleCatalog.EarlyPriceId, Current.PaddleCatalog.StandardPriceId),
            _ => Current.PaddleCatalog.StandardPriceId
        };
    }

    /// <summary>
    /// The order of steps matters: each layer uses the previous value as its fallback, and the
    /// host-profile step runs after the explicit keys, so a matching host mapping can overwrite
    /// them.
    /// </summary>
    private static AppProductProfile BuildProfile(IConfiguration configuration)
    {
        var profile = new AppProductProfile();

        // The variant key is read first because `ApplyVariantDefaults` overwrites feature flags
        // and lists. The explicit feature keys below then override those defaults. Example:
        // variant "mini-tool" with `EnableCodeWorkspace` set to "true" keeps the code workspace
        // on.
        profile.VariantKey = Read(configuration, "ProductProfile:VariantKey", profile.VariantKey);
        ApplyVariantDefaults(profile, profile.VariantKey);

        profile.Slug = Read(configuration, "ProductProfile:Slug", profile.Slug);
        profile.BrandName = Read(configuration, "ProductProfile:BrandName", profile.BrandName);
        profile.ProductName = Read(configuration, "ProductProfile:ProductName", profile.ProductName);
        profile.AppTitle = Read(configuration, "ProductProfile:AppTitle", profile.AppTitle);
        profile.WorkspaceNounSingular = Read(configuration, "ProductProfile:WorkspaceNounSingular", profile.WorkspaceNounSingular);
        profile.WorkspaceNounPlural = Read(configuration, "ProductProfile:WorkspaceNounPlural", profile.WorkspaceNounPlural);
        profile.SignInTitle = Read(configuration, "ProductProfile:SignInTitle", profile.SignInTitle);
        profile.SignUpTitle = Read(configuration, "ProductProfile:SignUpTitle", profile.SignUpTitle);
        profile.SignInSubtitle = Read(configuration, "ProductProfile:SignInSubtitle", profile.SignInSubtitle);
        profile.SignUpSubtitle = Read(configuration, "ProductProfile:SignUpSubtitle", profile.SignUpSubtitle);
        profile.PrimaryCheckoutProvider = Read(configuration, "ProductProfile:PrimaryCheckoutProvider", profile.PrimaryCheckoutProvider);
        profile.RuntimeHost = NormalizeHost(Read(configuration, "ProductProfile:RuntimeHost", profile.RuntimeHost));
        profile.CanonicalHost = NormalizeHost(Read(configuration, "ProductProfile:CanonicalHost", profile.CanonicalHost));

        profile.Features.EnableAgentWorkspace = ReadBool(configuration, "ProductProfile:Features:EnableAgentWorkspace", profile.Features.EnableAgentWorkspace);
        profile.Features.EnableCodeWorkspace = ReadBool(configuration, "ProductProfile:Features:EnableCodeWorkspace", profile.Features.EnableCodeWorkspace);
        profile.Features.EnablePlanWorkspace = ReadBool(configuration, "ProductProfile:Features:EnablePlanWorkspace", profile.Features.EnablePlanWorkspace);
        profile.Features.EnableCompanyCore = ReadBool(configuration, "ProductProfile:Features:EnableCompanyCore", profile.Features.EnableCompanyCore);
        profile.Features.EnableExecutionTest = ReadBool(configuration, "ProductProfile:Features:EnableExecutionTest", profile.Features.EnableExecutionTest);
        profile.Features.EnableTemplateStudio = ReadBool(configuration, "ProductProfile:Features:EnableTemplateStudio", profile.Features.EnableTemplateStudio);
        profile.Features.EnableProjectPopup = ReadBool(configuration, "ProductProfile:Features:EnableProjectPopup", profile.Features.EnableProjectPopup);
        profile.Features.EnablePromptDebugger = ReadBool(configuration, "ProductProfile:Features:EnablePromptDebugger", profile.Features.EnablePromptDebugger);
        profile.Features.EnablePointBadge = ReadBool(configuration, "ProductProfile:Features:EnablePointBadge", profile.Features.EnablePointBadge);
        profile.Features.EnableResetData = ReadBool(configuration, "ProductProfile:Features:EnableResetData", profile.Features.EnableResetData);

        // A configured list replaces the variant's list only when it has at least one non-blank
        // entry. Otherwise the variant list is kept.
        profile.CatalogVisibility.EnabledLauncherIds = ReadList(configuration, "ProductProfile:CatalogVisibility:EnabledLauncherIds", profile.CatalogVisibility.EnabledLauncherIds);
        profile.CatalogVisibility.EnabledSidebarItemIds = ReadList(configuration, "ProductProfile:CatalogVisibility:EnabledSidebarItemIds", profile.CatalogVisibility.EnabledSidebarItemIds);
        profile.MarketingTool.Enabled = ReadBool(configuration, "ProductProfile:MarketingTool:Enabled", profile.MarketingTool.Enabled);
        profile.MarketingTool.HideAppChrome = ReadBool(configuration, "ProductProfile:MarketingTool:HideAppChrome", profile.MarketingTool.HideAppChrome);
        profile.MarketingTool.AllowMindCanvasRoute = ReadBool(configuration, "ProductProfile:MarketingTool:AllowMindCanvasRoute", profile.MarketingTool.AllowMindCanvasRoute);
        // `HomeRoute` is normalized at read time, so a blank or slash-terminated value becomes a
        // clean path such as "/" or "/tools".
        profile.MarketingTool.HomeRoute = NormalizeRoutePath(Read(configuration, "ProductProfile:MarketingTool:HomeRoute", profile.MarketingTool.HomeRoute));
        profile.MarketingTool.ToolKey = Read(configuration, "ProductProfile:MarketingTool:ToolKey", profile.MarketingTool.ToolKey);
        profile.MarketingTool.HeroEyebrow = Read(configuration, "ProductProfile:MarketingTool:HeroEyebrow", profile.MarketingTool.HeroEyebrow);
        profile.MarketingTool.HeroTitle = Read(configuration, "ProductProfile:MarketingTool:HeroTitle", profile.MarketingTool.HeroTitle);
        profile.MarketingTool.HeroSubtitle = Read(configuration, "ProductProfile:MarketingTool:HeroSubtitle", profile.MarketingTool.HeroSubtitle);
        profile.MarketingTool.PrimaryCtaText = Read(configuration, "ProductProfile:MarketingTool:PrimaryCtaText", profile.MarketingTool.PrimaryCtaText);
        profile.MarketingTool.PrimaryCtaHref = Read(configuration, "ProductProfile:MarketingTool:PrimaryCtaHref", profile.MarketingTool.PrimaryCtaHref);
        profile.MarketingTool.SecondaryCtaText = Read(configuration, "ProductProfile:MarketingTool:SecondaryCtaText", profile.MarketingTool.SecondaryCtaText);
        profile.MarketingTool.SecondaryCtaHref = Read(configuration, "ProductProfile:MarketingTool:SecondaryCtaHref", profile.MarketingTool.SecondaryCtaHref);
        profile.MarketingTool.PublicUrl = Read(configuration, "ProductProfile:MarketingTool:PublicUrl", profile.MarketingTool.PublicUrl);
        profile.MarketingTool.PrivacyNote = Read(configuration, "ProductProfile:MarketingTool:PrivacyNote", profile.MarketingTool.PrivacyNote);
        // Both catalogs are rebuilt from scratch with literal fallbacks, not from the earlier
        // profile values, and host profiles never override them.
        profile.DodoCatalog = new AppCheckoutCatalogProfile
        {
            StandardPriceId = Read(configuration, "ProductProfile:DodoCatalog:StandardPriceId", "dodo_pro_monthly_v1"),
            EarlyPriceId = Read(configuration, "ProductProfile:DodoCatalog:EarlyPriceId", "dodo_pro_monthly_v1"),
            LtdPriceId = Read(configuration, "ProductProfile:DodoCatalog:LtdPriceId", "dodo_ltd_launch_v1")
        };
        profile.PaddleCatalog = new AppCheckoutCatalogProfile
        {
            StandardPriceId = Read(configuration, "ProductProfile:PaddleCatalog:StandardPriceId", string.Empty),
            EarlyPriceId = Read(configuration, "ProductProfile:PaddleCatalog:EarlyPriceId", string.Empty),
            LtdPriceId = Read(configuration, "ProductProfile:PaddleCatalog:LtdPriceId", string.Empty)
        };
        // Host profiles must be loaded before `ApplyRuntimeHostProfile`, which searches them for
        // the runtime host.
        profile.HostProfiles = ReadHostProfiles(configuration.GetSection("ProductProfile:HostProfiles"));
        ApplyRuntimeHostProfile(profile);

        // The release policy runs last, so it receives the profile after configuration and host
        // overrides have both been applied.
        VelleLinReleasePolicy.ApplyTo(profile);

        return profile;
    }

    private static string Read(IConfiguration configuration, string key, string fallback)
    {
        var value = configuration[key];
        // Missing or whitespace-only values keep the fallback, so configuration cannot set a text
        // field to empty. Any other value is trimmed.
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }

    private static bool ReadBool(IConfiguration configuration, string key, bool fallback)
    {
        // `bool.TryParse` accepts "true" or "false" in any case. Values such as "1", "yes" or a
        // missing key keep the fallback.
        return bool.TryParse(configuration[key], out var value) ? value : fallback;
    }

    private static List<string> ReadList(IConfiguration configuration, string key, IReadOnlyList<string> fallback)
    {
        // Reads array-style children (Key:0, Key:1, …). Entries without a scalar value, or blank
        // after trimming, are dropped.
        var values = configuration.GetSection(key)
            .GetChildren()
            .Select(child => child.Value?.Trim())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Cast<string>()
            .ToList();

        // An empty result returns a copy of the fallback, so the caller never shares the fallback
        // list instance.
        return values.Count > 0 ? values : fallback.ToList();
    }

    /// <summary>
    /// Whitespace-only counts as empty. The chosen primary value is returned without trimming.
    /// </summary>
    private static string FirstNonEmpty(string primary, string fallback)
        => string.IsNullOrWhiteSpace(primary) ? fallback : primary;

    /// <summary>
    /// Feature flags are only ever turned off here, never back on. Applying a second variant on top
    /// of a first keeps flags the first one disabled. Marketing mode is switched on only by
    /// "mini-tool".
    /// </summary>
    private static void ApplyVariantDefaults(AppProductProfile profile, string variantKey)
    {
        // Example: " Mini-Tool " becomes "mini-tool", and a null or blank key becomes "platform".
        var normalized = (variantKey ?? "platform").Trim().ToLowerInvariant();
        profile.VariantKey = string.IsNullOrWhiteSpace(normalized) ? "platform" : normalized;

        switch (profile.VariantKey)
        {
            case "mini-tool":
                profile.Features.EnableAgentWorkspace = false;
                profile.Features.EnableCodeWorkspace = false;
                profile.Features.EnablePlanWorkspace = false;
                profile.Features.EnableCompanyCore = false;
                profile.Features.EnableExecutionTest = false;
                profile.Features.EnableTemplateStudio = false;
                profile.Features.EnableProjectPopup = false;
                profile.Features.EnablePromptDebugger = false;
                profile.Features.EnablePointBadge = false;
                profile.Features.EnableResetData = false;
                profile.MarketingTool.Enabled = true;
                profile.MarketingTool.HideAppChrome = true;
                profile.MarketingTool.HomeRoute = "/";
                break;

            case "launch-saas":
                profile.Features.EnableCompanyCore = false;
                profile.Features.EnableExecutionTest = false;
                profile.Features.EnableTemplateStudio = false;
                profile.Features.EnableResetData = false;
                profile.Features.EnablePointBadge = false;
                profile.CatalogVisibility.EnabledLauncherIds = new List<string> { "blank", "business", "build", "launch" };
                profile.CatalogVisibility.EnabledSidebarItemIds = new List<string> { "project", "mindcanvas", "agent", "code" };
                break;

            case "content-studio":
                profile.Features.EnableAgentWorkspace = false;
                profile.Features.EnableCodeWorkspace = false;
                profile.Features.EnablePlanWorkspace = false;
                profile.Features.EnableCompanyCore = false;
                profile.Features.EnableExecutionTest = false;
                profile.Features.EnableTemplateStudio = false;
                profile.Features.EnableResetData = false;
                profile.Features.EnablePointBadge = false;
                profile.CatalogVisibility.EnabledLauncherIds = new List<string> { "blank", "launch", "more" };
                profile.CatalogVisibility.EnabledSidebarItemIds = new List<string> { "project", "mindcanvas" };
                break;

            default:
                // Unknown keys such as "foo" are rewritten to "platform" and change no flags or
                // lists.
                profile.VariantKey = "platform";
                break;
        }
    }

    /// <summary>
    /// Blank ids are dropped and the rest are trimmed into a case-insensitive set. An empty set is
    /// how callers tell that no allow-list is configured.
    /// </summary>
    private static HashSet<string> BuildIdSet(IEnumerable<string> source)
        => source.Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    private static void ApplyRuntimeHostProfile(AppProductProfile profile)
    {
        // Without a runtime host there is nothing to match, so the profile keeps its configured
        // values.
        if (string.IsNullOrWhiteSpace(profile.RuntimeHost))
        {
            return;
        }

        // The first mapping in configuration order that matches wins, so place more specific
        // mappings earlier.
        var mapping = profile.HostProfiles.FirstOrDefault(candidate => HostMatches(candidate, profile.RuntimeHost));
        if (mapping is null)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(mapping.VariantKey))
        {
            // Reapplying variant defaults after the explicit feature keys means a host mapping's
            // variant overrides flags set under `ProductProfile:Features`.
            ApplyVariantDefaults(profile, mapping.VariantKey);
        }

        // Each text field takes the mapping's value when it is non-blank and otherwise keeps the
        // configured one.
        profile.Slug = FirstNonEmpty(mapping.Slug, profile.Slug);
        profile.BrandName = FirstNonEmpty(mapping.BrandName, profile.BrandName);
        profile.ProductName = FirstNonEmpty(mapping.ProductName, profile.ProductName);
        profile.AppTitle = FirstNonEmpty(mapping.AppTitle, profile.AppTitle);
        profile.SignInTitle = FirstNonEmpty(mapping.SignInTitle, profile.SignInTitle);
        profile.SignUpTitle = FirstNonEmpty(mapping.SignUpTitle, profile.SignUpTitle);
        profile.SignInSubtitle = FirstNonEmpty(mapping.SignInSubtitle, profile.SignInSubtitle);
        profile.SignUpSubtitle = FirstNonEmpty(mapping.SignUpSubtitle, profile.SignUpSubtitle);
        // Replaced whenever a mapping matches, so a configured `CanonicalHost` is discarded in
        // that case.
        profile.CanonicalHost = ResolveCanonicalHost(mapping, profile.RuntimeHost);
        ApplyMarketingToolOverride(profile.MarketingTool, mapping.MarketingTool);
    }

    /// <summary>
    /// Keeps the runtime host when the mapping lists no hosts, lists it exactly, or lists a
    /// ".pages.dev" base it is a preview of. Otherwise the first listed host becomes canonical.
    /// Example: `Hosts` ["app.example.com"] with runtime "eu.app.example.com" matched through a
    /// suffix gives "app.example.com".
    /// </summary>
    private static string ResolveCanonicalHost(AppHostProfileMapping mapping, string runtimeHost)
    {
        var configuredHosts = mapping.Hosts
            .Select(NormalizeHost)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToList();

        if (configuredHosts.Count == 0)
        {
            return runtimeHost;
        }

        if (configuredHosts.Any(host => string.Equals(host, runtimeHost, StringComparison.OrdinalIgnoreCase)))
        {
            return runtimeHost;
        }

        if (configuredHosts.Any(host => HostMatchesConfiguredHost(host, runtimeHost)))
        {
            return runtimeHost;
        }

        var configuredProductionHost = configuredHosts
            .FirstOrDefault(host => !host.EndsWith(".pages.dev", StringComparison.OrdinalIgnoreCase));

        if (!string.IsNullOrWhiteSpace(configuredProductionHost)
            && string.Equals(configuredProductionHost, runtimeHost, StringComparison.OrdinalIgnoreCase))
        {
            return configuredProductionHost;
        }

        // Reached when the runtime host matched only through `HostSuffixes`; the first listed host
        // is treated as canonical.
        return configuredHosts[0];
    }

    private static void ApplyMarketingToolOverride(AppMarketingToolProfile target, AppMarketingToolProfile source)
    {
        // Enabled is OR-ed, so a mapping can switch marketing-tool mode on but cannot switch it
        // off.
        target.Enabled = source.Enabled || target.Enabled;
        // These two flags are copied outright, so a mapping that omits them still overwrites the
        // target with its own model values.
        target.HideAppChrome = source.HideAppChrome;
        target.AllowMindCanvasRoute = source.AllowMindCanvasRoute;
        // The mapping's `HomeRoute` was normalized when it was read, so it is never blank. The
        // matched mapping's route, at least "/", therefore always replaces the target's.
        target.HomeRoute = NormalizeRoutePath(FirstNonEmpty(source.HomeRoute, target.HomeRoute));
        // The remaining text fields follow the same rule: a non-blank mapping value wins and a
        // blank one leaves the target unchanged.
        target.ToolKey = FirstNonEmpty(source.ToolKey, target.ToolKey);
        target.HeroEyebrow = FirstNonEmpty(source.HeroEyebrow, target.HeroEyebrow);
        target.HeroTitle = FirstNonEmpty(source.HeroTitle, target.HeroTitle);
        target.HeroSubtitle = FirstNonEmpty(source.HeroSubtitle, target.HeroSubtitle);
        target.PrimaryCtaText = FirstNonEmpty(source.PrimaryCtaText, target.PrimaryCtaText);
        target.PrimaryCtaHref = FirstNonEmpty(source.PrimaryCtaHref, target.PrimaryCtaHref);
        target.SecondaryCtaText = FirstNonEmpty(source.SecondaryCtaText, target.SecondaryCtaText);
        target.SecondaryCtaHref = FirstNonEmpty(source.SecondaryCtaHref, target.SecondaryCtaHref);
        target.PublicUrl = FirstNonEmpty(source.PublicUrl, target.PublicUrl);
        target.PrivacyNote = FirstNonEmpty(source.PrivacyNote, target.PrivacyNote);
    }

    private static List<AppHostProfileMapping> ReadHostProfiles(IConfigurationSection section)
    {
        var results = new List<AppHostProfileMapping>();

        // Each child section becomes one mapping, kept in configuration order, which later decides
        // first-match priority.
        foreach (var child in section.GetChildren())
        {
            // Text fields are trimmed and default to empty when missing, which lets the later
            // `FirstNonEmpty` merges fall back to profile values.
            var mapping = new AppHostProfileMapping
            {
                Hosts = ReadList(child, "Hosts", Array.Empty<string>()),
                HostSuffixes = ReadList(child, "HostSuffixes", Array.Empty<string>()),
                VariantKey = child["VariantKey"]?.Trim() ?? string.Empty,
                Slug = child["Slug"]?.Trim() ?? string.Empty,
                BrandName = child["BrandName"]?.Trim() ?? string.Empty,
                ProductName = child["ProductName"]?.Trim() ?? string.Empty,
                AppTitle = child["AppTitle"]?.Trim() ?? string.Empty,
                SignInTitle = child["SignInTitle"]?.Trim() ?? string.Empty,
                SignUpTitle = child["SignUpTitle"]?.Trim() ?? string.Empty,
                SignInSubtitle = child["SignInSubtitle"]?.Trim() ?? string.Empty,
                SignUpSubtitle = child["SignUpSubtitle"]?.Trim() ?? string.Empty
            };

            // Marketing fields use the mapping's own model values as fallbacks, not the top-level
            // profile's values.
            mapping.MarketingTool.Enabled = ReadBool(child, "MarketingTool:Enabled", mapping.MarketingTool.Enabled);
            mapping.MarketingTool.HideAppChrome = ReadBool(child, "MarketingTool:HideAppChrome", mapping.MarketingTool.HideAppChrome);
            mapping.MarketingTool.AllowMindCanvasRoute = ReadBool(child, "MarketingTool:AllowMindCanvasRoute", mapping.MarketingTool.AllowMindCanvasRoute);
            mapping.MarketingTool.HomeRoute = NormalizeRoutePath(Read(child, "MarketingTool:HomeRoute", mapping.MarketingTool.HomeRoute));
            mapping.MarketingTool.ToolKey = Read(child, "MarketingTool:ToolKey", mapping.MarketingTool.ToolKey);
            mapping.MarketingTool.HeroEyebrow = Read(child, "MarketingTool:HeroEyebrow", mapping.MarketingTool.HeroEyebrow);
            mapping.MarketingTool.HeroTitle = Read(child, "MarketingTool:HeroTitle", mapping.MarketingTool.HeroTitle);
            mapping.MarketingTool.HeroSubtitle = Read(child, "MarketingTool:HeroSubtitle", mapping.MarketingTool.HeroSubtitle);
            mapping.MarketingTool.PrimaryCtaText = Read(child, "MarketingTool:PrimaryCtaText", mapping.MarketingTool.PrimaryCtaText);
            mapping.MarketingTool.PrimaryCtaHref = Read(child, "MarketingTool:PrimaryCtaHref", mapping.MarketingTool.PrimaryCtaHref);
            mapping.MarketingTool.SecondaryCtaText = Read(child, "MarketingTool:SecondaryCtaText", mapping.MarketingTool.SecondaryCtaText);
            mapping.MarketingTool.SecondaryCtaHref = Read(child, "MarketingTool:SecondaryCtaHref", mapping.MarketingTool.SecondaryCtaHref);
            mapping.MarketingTool.PublicUrl = Read(child, "MarketingTool:PublicUrl", mapping.MarketingTool.PublicUrl);
            mapping.MarketingTool.PrivacyNote = Read(child, "MarketingTool:PrivacyNote", mapping.MarketingTool.PrivacyNote);

            results.Add(mapping);
        }

        return results;
    }

    /// <summary>
    /// Host entries are checked first, by exact match or ".pages.dev" preview match. Suffixes are
    /// then compared as plain string endings with no dot boundary, so give suffixes such as
    /// ".example.com" with a leading dot to require a subdomain.
    /// </summary>
    private static bool HostMatches(AppHostProfileMapping mapping, string runtimeHost)
    {
        if (mapping.Hosts.Any(host => HostMatchesConfiguredHost(NormalizeHost(host), runtimeHost)))
        {
            return true;
        }

        foreach (var suffix in mapping.HostSuffixes.Select(NormalizeHost).Where(value => !string.IsNullOrWhiteSpace(value)))
        {
            if (runtimeHost.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Blank input on either side never matches.
    /// </summary>
    private static bool HostMatchesConfiguredHost(string configuredHost, string runtimeHost)
    {
        if (string.IsNullOrWhiteSpace(configuredHost) || string.IsNullOrWhiteSpace(runtimeHost))
        {
            return false;
        }

        if (string.Equals(configuredHost, runtimeHost, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Beyond exact equality, only two ".pages.dev" hosts can match, by comparing their bases.
        if (!configuredHost.EndsWith(".pages.dev", StringComparison.OrdinalIgnoreCase)
            || !runtimeHost.EndsWith(".pages.dev", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Strips the suffix to get the base name. Example: "site.pages.dev" gives "site".
        var configuredBase = configuredHost[..^".pages.dev".Length];
        var runtimeBase = runtimeHost[..^".pages.dev".Length];

        if (string.Equals(configuredBase, runtimeBase, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Matches preview hosts whose base is the configured base plus a hyphen. Example:
        // "site-abc.pages.dev" matches "site.pages.dev", but "abc.site.pages.dev" does not.
        return runtimeBase.StartsWith(configuredBase + "-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Null becomes empty.
    /// </summary>
    private static string NormalizeHost(string host)
    {
        var value = host?.Trim() ?? string.Empty;
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            return uri.Host.Trim().ToLowerInvariant();
        }

        // Non-URL input is trimmed of whitespace and slashes and lowercased. Example:
        // "App.Example.com/" gives "app.example.com".
        return value.Trim().Trim('/').ToLowerInvariant();
    }

    private static bool IsSidebarItemEnabled(
        CanvasSidebarItemManifest item,
        HashSet<string> allowedIds,
        AppFeatureProfile features)
    {
        // The allow-list is checked first, so even "mindcanvas" is hidden when a non-empty list
        // omits it.
        if (allowedIds.Count > 0 && !allowedIds.Contains(item.Id))
        {
            return false;
        }

        // Ids are matched exactly and case-sensitively. Ids not listed here, and "mindcanvas", are
        // shown whenever the allow-list admits them.
        return item.Id switch
        {
            "project" => features.EnableProjectPopup,
            "mindcanvas" => true,
            "agent" => features.EnableAgentWorkspace,
            "companycore" => features.EnableCompanyCore,
            "code" => features.EnableCodeWorkspace,
            "execution-test" => features.EnableExecutionTest,
            "prompt-debugger" => features.EnablePromptDebugger,
            "reset-data" => features.EnableResetData,
            _ => true
        };
    }

    /// <summary>
    /// Blank input becomes "/". The path is trimmed, and trailing slashes are removed unless the
    /// path is a single character. Example: "/tools/" gives "/tools", and "///" trims to "" and
    /// then gives "/". No leading slash is added and case is preserved.
    /// </summary>
    private static string NormalizeRoutePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "/";
        }

        var normalized = path.Trim();
        if (normalized.Length > 1)
        {
            normalized = normalized.TrimEnd('/');
        }

        return string.IsNullOrWhiteSpace(normalized) ? "/" : normalized;
    }
}
