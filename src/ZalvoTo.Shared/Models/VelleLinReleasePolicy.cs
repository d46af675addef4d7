namespace ZalvoTo.Shared.Models;

/// <summary>
/// What this release offers. It is a Codex-first build: the app is free, text and images run on
/// the user's own Codex, and no paid offer, point purchase or managed video is open. Settings and
/// product profiles pass through it last, so nothing configured can switch these on.
/// </summary>
public static class VelleLinReleasePolicy
{
    /// <summary>Only the Codex connection is offered; the Agent and System settings tabs are hidden.</summary>
    public static bool CodexOnly { get; } = true;

    /// <summary>Every text run uses the Codex provider, whatever the stored settings say.</summary>
    public static bool ForceCodexProvider => CodexOnly;

    /// <summary>Whether the settings may choose between Codex and VelleLin AI.</summary>
    public static bool ConnectionProviderSelectionEnabled => !CodexOnly;

    /// <summary>VelleLin AI points (managed text, image and video paid with points).</summary>
    public static bool CalsaVexPointsEnabled { get; } = false;

    /// <summary>Subscriptions, lifetime deals and credit packs.</summary>
    public static bool PaidOffersEnabled { get; } = false;

    public static bool ImageGenerationEnabled { get; } = true;
    public static bool VideoGenerationEnabled { get; } = false;

    public static bool IsInputModeEnabled(GlobalAiInputMode mode) => mode switch
    {
        GlobalAiInputMode.Image => ImageGenerationEnabled,
        GlobalAiInputMode.Video => VideoGenerationEnabled,
        _ => true
    };

    /// <summary>Forces the Codex provider when the release requires it; returns the same object.</summary>
    public static AiSettings NormalizeSettings(AiSettings settings)
    {
        if (ForceCodexProvider) settings.Provider = AiProvider.OpenAiCodex;
        return settings;
    }

    /// <summary>Without paid offers or points there is no balance to show, so the point badge goes.</summary>
    public static void ApplyTo(AppProductProfile profile)
    {
        if (!PaidOffersEnabled && !CalsaVexPointsEnabled) profile.Features.EnablePointBadge = false;
    }
}
