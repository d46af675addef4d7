/*
 * Holds one fixed launch step whose instruction confines the package to a self-contained site, six
 * PNG images and promotional copy, with no installs, CDNs, deployment, account changes or
 * payments.
 */
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.Services;

/// <summary>Project launch: the launch package stage, prepared by id beside the visible launch steps.</summary>
public partial class MindMapStateService : IMindMapService
{
    /// <summary>
    /// Static and readonly, so every service instance shares this one step with the id launch-kit
    /// and the category marketing.
    /// </summary>
    private static readonly ProjectLaunchStep LaunchPackageStep = new("launch-kit", "Launch package",
        "Create a static launch package for this product in a new isolated Task folder: a responsive self-contained index.html with inline CSS/JavaScript, " +
        "6 distinct promotional PNG images and channel-ready promotional copy based on the agreed product brief. " +
        "Preserve existing approved work, run local checks before final delivery, and report what was verified. " +
        "No package installs, external CDNs, deployment, account changes or payments.",
        "marketing", true);
}
