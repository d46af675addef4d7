/*
 * Holds marketing menu actions with paired Korean and English texts, plus a choice linking a menu
 * id to an action id.
 */
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services;

public sealed record MarketingMenuAction(
    string Id,
    string LabelKo,
    string LabelEn,
    string DescriptionKo,
    string DescriptionEn,
    GlobalAiInputMode Mode,
    CreativeStudioPurpose Purpose,
    string RequestKo,
    string RequestEn)
{
    /// <summary>
    /// Picks the Korean text when MarketingNavigationCatalog.Korean(language) returns true,
    /// otherwise the English one.
    /// </summary>
    public string Label(string language) => MarketingNavigationCatalog.Korean(language) ? LabelKo : LabelEn;
    public string Description(string language) => MarketingNavigationCatalog.Korean(language) ? DescriptionKo : DescriptionEn;
    public string Request(string language) => MarketingNavigationCatalog.Korean(language) ? RequestKo : RequestEn;
    /// <summary>
    /// Not a positional parameter, so it stays false unless set in an initializer.
    /// </summary>
    public bool StartsInTaskMode { get; init; }
}

public sealed record MarketingMenuChoice(string MenuId, string ActionId);
