namespace ZalvoTo.Shared.Services;

/// <summary>
/// The canvas page injects this service for template cards; no member of it is called yet, so it
/// holds nothing.
/// </summary>
public sealed class CanvasTemplateCardService
{
}
