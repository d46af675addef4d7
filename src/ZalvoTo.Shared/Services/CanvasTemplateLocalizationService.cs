namespace ZalvoTo.Shared.Services;

/// <summary>
/// Registered with the template services for localizing catalog texts; no member of it is called
/// yet, so it holds nothing.
/// </summary>
public sealed class CanvasTemplateLocalizationService
{
}
